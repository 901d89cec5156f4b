/*
 * Spec picker driven by StockGoodsSpecSelectParams. In single mode, a double-click or the select
 * command returns the checked row through args.SpecInfo. In multiple mode, chosen specs gather in
 * #spec_select_list, which is prefilled from args.SpecIds and args.Numbers. Save copies the ids
 * and quantities back into args, requires a virtual warehouse, and adds the specs to it with one
 * DB call before closing with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
        View = "setting/strategy/virtual_goods_spec_edit.html",
        Title = "虚拟仓单品选择",
        Width = 1000,
        Height = 600
    )]
    public class VirtualWarehouseSpecSelectWindow : BaseWindow<StockGoodsSpecSelectParams>
    {
        public VirtualWarehouseSpecSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            // Queued: when args.WithNumber is false, the body gets the hidden_num attribute.
            Queue(() =>
            {
                if (!args.WithNumber)
                    Q("body").SetAttr("hidden_num", true);
            });

            if (args.Multiple)
            {
                List<int> specIds = args.SpecIds;
                if (specIds != null && specIds.Count > 0)
                {
                    // Preselected specs are fetched in one call, and each returned row is cloned
                    // from the #goods_spec_temp template into the selected list.
                    IList<object> list = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", specIds);
                    int number = 0;
                    foreach (Row row in list)
                    {
                        object specId = row["spec_id"];

                        Element goodsEl = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list"));
                        goodsEl.Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");

                        // Quantities are matched by position in the returned list, not by spec id.
                        // For example, with 3 rows and 2 numbers, the third row gets no preset
                        // quantity.
                        if (args.WithNumber && args.Numbers != null && args.Numbers.Count > number)
                            goodsEl.Field("goods_num").SetValue(args.Numbers[number].ToGoodsNum());
                        number++;
                    }
                }
            }
            else
            {
                // Single mode only marks the body with the single attribute; nothing is prefilled.
                Q("body").SetAttr("single", true);
            }

            // A nonzero GoodsType fixes the type filter: it is set and disabled here, and
            // OnClickSearch also adds it to the query.
            if (args.GoodsType != 0)
            {
                Q("#goods_type").SetValue(args.GoodsType).SetState(ElementState.STATE_DISABLED);
            }

            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // goods_id from args always replaces any goods_id the form produced.
            param["goods_id"] = args.GoodsId;
            if (args.GoodsType != 0)
            {
                param["goods_type"] = args.GoodsType;
            }
            Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", param);
        }

        [DblClickTR("#goods_list"), Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            // Single mode returns the checked row's details through args and closes; it prompts
            // when no row is checked and assumes goods_id is an int.
            if (!args.Multiple)
            {
                Element row = Q("#goods_list > tr:checked");
                if (row == null)
                {
                    Alert("请选择货品");
                    return;
                }
                args.SpecInfo = new GoodsSpecBriefInfo()
                {
                    SpecId = row.RecId(),
                    SpecNO = row.Field("spec_no").StringValue,
                    SpecName = row.Field("spec_name").StringValue,
                    SpecCode = row.Field("spec_code").StringValue,
                    Barcode = row.Field("barcode").StringValue,
                    GoodsNO = row.Field("goods_no").StringValue,
                    GoodsName = row.Field("goods_name").StringValue,
                    GoodsId = row.GetData("goods_id"),
                    ShortName = row.Field("short_name").StringValue,
                };
                EndDialog(1);
            }
            else
            {
                List<int> addSpecIdList = new List<int>();
                int lastSelectedSpecId = 0;
                // A selected spec already in the list gets its goods_num raised by 1, and new
                // specs are collected and fetched together. For example, selecting specs 5 and 8
                // while 5 is listed with 2 makes it 3 and appends 8.
                foreach (int specId in this.Q("#goods_list").SelectedRowsId())
                {
                    Element srcRow = this.Q(string.Format("#spec_select_list > tr[rec_id={0}]", specId));
                    if (srcRow == null)
                    {
                        addSpecIdList.Add(specId);
                    }
                    else
                    {
                        Element num = srcRow.Field("goods_num");
                        num.SetValue(num.DecimalValue + 1);
                    }
                    // The last id iterated is checked and scrolled into view afterwards. A value
                    // of 0 skips that step.
                    lastSelectedSpecId = specId;
                }

                if (addSpecIdList.Count > 0)
                {
                    var add = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", addSpecIdList);
                    foreach (Row row in add)
                    {
                        object specId = row["spec_id"];

                        Element goodsEl = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list"));
                        
                        goodsEl.Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");                 
                    }
                }
                if (lastSelectedSpecId != 0)
                {
                    Q("#spec_select_list").UnselectAll();
                    Element curr = Q(string.Format("#spec_select_list > tr[rec_id={0}]", lastSelectedSpecId));
                    curr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
                }
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete"), DblClickTR("#spec_select_list")]
        private void OnClickDelete()
        {
            List<int> selectedId = Q("#spec_select_list").SelectedRowsId();
            if (selectedId.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }
            // Removes the checked rows from the list only; nothing is stored until Save.
            A("#spec_select_list > tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> ids = new List<int>();
            List<decimal> nums = new List<decimal>();
            // Walks every non-header row, keeping ids and quantities in matching order.
            ForEach(element =>
            {
                ids.Add(element.RecId());
                nums.Add(element.Field("goods_num").DecimalValue);
            }, "#spec_select_list>tr:not(.header)");
            // An empty list passes only when args.AllowEmpty is set.
            if (ids.Count == 0 && !args.AllowEmpty)
            {
                Alert("请选择货品");
                return;
            }

            // args is updated before the warehouse check, so it holds the current lists even when
            // that prompt stops the save.
            args.SpecIds = ids;
            args.Numbers = nums;

            if (Q("#virtual_warehouse_id").Value == null)
            {
                Alert("请选择仓库");
                return;
            } 
            int warehouse_id = Q("#virtual_warehouse_id").IntegerValue;

            // Sends the chosen warehouse id with the spec ids. Result 1 tells the caller the specs
            // were added.
            DB.Call("setting.strategy.VirtualWarehouse.virtualWarehouseSpecAdd", warehouse_id, args.SpecIds);
            EndDialog(1);
        }
    }
}
