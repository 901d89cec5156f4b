/*
 * Creates, edits or views an outer stock count order. With args 0 the window is a standalone
 * editor: the user picks a warehouse, searches goods specs in it and copies the checked specs into
 * the selected-goods list. A nonzero args loads that order, which is read-only unless its status
 * equals STATUS_EDITING. Save, submit and import all go through Save, which creates the order on
 * the first call and updates it afterwards. pdOrderId is the state shared by Save, import, reload
 * and reset.
 */
using System;
using System.Collections.Generic;

using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_outer/stock_outer_pd.html", Title = "盘点开单", Width = 1200, Height = 640,
        Style = Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    public class StockOuterPdWindow : BaseWindow<int>
    {
        /// <summary>
        /// Zero means no warehouse is chosen, and Save refuses to run in that case.
        /// </summary>
        private int warehouseId = 0;
        /// <summary>
        /// Zero until the first successful create, and OnReset sets it back to zero.
        /// </summary>
        private int pdOrderId = 0;
        /// <summary>
        /// True when the window is opened with an order id; save and submit then close it with IDOK
        /// instead of staying open.
        /// </summary>
        private bool isPopup = false;
        public static int STATUS_EDITING = 20;
        /// <summary>
        /// If set, it is closed with IDOK when this window unloads.
        /// </summary>
        private ErrorListWindow errorWin;

        public StockOuterPdWindow()
        {
        }

        protected override void OnLoad()
        {
            warehouseId = Q("#sel_warehouse_list").IntegerValue;
            Q("#stock_goods_list").Xcall("attach", "wms.StockSpec.query");
            if (args != 0) // 进入编辑/查看页面
            {
                isPopup = true;
                pdOrderId = args;
                Q("#basic_info").DbBind("wms.outer.OuterPd.get", pdOrderId);
                Q("#select_goods_list").DbBind("wms.outer.OuterPd.getPdGoods", pdOrderId);
                // The loaded order's warehouse replaces the dropdown value read above, so searches
                // and saves use the order's warehouse.
                warehouseId = Q("#basic_info").GetData("warehouse_id");
                var status = Q("#basic_info").GetData("status");
                if (status != STATUS_EDITING)  // 查看
                {
                    SetTitle("查看盘点单");
                    Q("body").SetAttr("show_mode", "show_view");
                    ForEach(el =>
                    {
                        el.SetState(ElementState.STATE_DISABLED, 0, true);
                    }, "#basic_info,btn,[import_code],.edit_with_btn");
                }
                else
                {
                    SetTitle("编辑盘点单");
                    OnClickSearch();
                }
                // Reset is hidden here because it would zero pdOrderId and turn the next save into
                // a new order.
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();// 弹出框窗口最大化
            }
            // Add stays hidden until a stock row is checked; see OnClickStockGoodsList.
            Q("#btn_add").SetAttr("not_show", string.Empty);
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar");
            // The warehouse is set after the toolbar values, so it takes the place of any toolbar
            // field with the same key.
            qp["warehouse_id"] = warehouseId;
            Q("#stock_goods_list").DbPageBind("wms.StockSpec.query", qp);
            Q("#btn_add").SetAttr("not_show", string.Empty);
        }

        [SelectChanged("#sel_warehouse_list")]
        private void OnWarehouseChange(Element e)
        {
            warehouseId = Q("#sel_warehouse_list").IntegerValue;
            OnClickSearch();
        }

        [MouseClick("#stock_goods_list")]
        private void OnClickStockGoodsList()
        {
            var element = Q("#stock_goods_list > tr:checked");
            if (element != null)
            {
                Q("#btn_add").RemoveAttr("not_show");
            }
        }

        [Command("#mnu_refresh")]
        private void OnClickRefresh()
        {
            Q("#stock_goods_list").DbRefresh();
            Q("#btn_add").SetAttr("not_show", string.Empty);
        }

        [DblClickTR("#stock_goods_list"), Click("#btn_add"), Command("#mnu_add")]
        private void OnClickAdd()
        {
            var element = Q("#stock_goods_list > tr:checked");
            if (element == null)
            {
                return;
            }
            var selectGoodsList = Q("#select_goods_list");
            var tempTr = Q("#select_goods_list_template > tr");
            bool marked = false;
            // A spec that is already in the selected list is never added again, and only the first
            // such duplicate is checked and scrolled into view. For example, checking specs 5 and
            // 7 when 5 is already listed highlights row 5 and appends only 7.
            ForEach(el =>
            {
                int specId = el.GetData("spec_id");
                var exist = selectGoodsList.Q(String.Format("tr[data-spec_id={0}]", specId));
                if (exist != null)
                {
                    if (!marked)
                    {
                        exist.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
                        marked = true;
                    }
                    return;
                }
                // 根据输入域克隆TR并绑定值
                var data = el.Inputs("[field]:not([not_update]):not([not_insert])");
                var addEl = tempTr.Clone().AppendTo(selectGoodsList);
                // spec_id is stored on the row so the duplicate check above finds it on later
                // adds.
                addEl.Bind(data).SetData("spec_id", specId);
            }, "#stock_goods_list > tr:checked");
        }

        [Click("[import_code='outer_pd_goods1'] button")]
        private void OnImportGoods(Element btn)
        {
            // The order is saved as a draft first so that pdOrderId exists, and the import is then
            // sent with that id and the warehouse.
            if (!Save(false))
            {
                return;
            }
            LoadPdOrder(pdOrderId);
            var data = new Dictionary<string, Object>();
            data["pd_id"] = pdOrderId;
            data["warehouse_id"] = warehouseId;
            data.Add("import_type", 1);
            var ret = Q("[import_code=outer_pd_goods1]").Import(data);
            // A dictionary result is an error to show, and an int of 0 ends here; any other result
            // reloads the goods list from the server.
            if (ret is Dictionary<string, Object>)
            {
                ShowException(ret);
                return;
            }
            if ((int)ret == 0)
            {
                return;
            }
            Q("#select_goods_list").DbBind("wms.outer.OuterPd.getPdGoods",
             pdOrderId);
        }

        [DblClickTR("#select_goods_list"), Click("#btn_delete"), Command("#mnu_delete")]
        private void OnClickDelete()
        {
            if (!Confirm("确定删除所选货品？"))
            {
                return;
            }
            // Rows are removed only on screen, and the server sees the removal on the next Save,
            // which sends the rows that remain.
            Q("#select_goods_list").A(":root > tr:checked").ForEach(e => e.Destroy());
            Q("#select_goods_list").Update(true).Xcall("fix_seq");
        }

        [Click("#btn_clear_remark")]
        private void OnClearRemark()
        {
            var els = Q("#select_goods_list").A(":root > tr:checked");
            if (els.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            els.ForEach(e => e.Field("remark").SetValue(string.Empty));
        }

        [Click("#btn_reset")]
        private void OnReset()
        {
            // Re-enables the buttons and import controls, except reset, and the warehouse selector
            // that LoadPdOrder disables.
            ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, true),
                "[import_code],btn:not(#btn_reset),#sel_warehouse_list");
            Q("[field=pd_no]").SetValue(string.Empty);
            Q("[field=creator_name]").SetValue(string.Empty);
            Q("[field=remark]").SetValue(string.Empty);
            Q("#select_goods_list").ListViewClear();
            // With the id back at zero, the next Save creates a new order.
            pdOrderId = 0;
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Save(false))
            {
                return;
            }
            Alert("保存成功");
            
            // A popup returns IDOK to its opener, while the standalone window reloads the saved
            // order and locks its warehouse.
            if (isPopup)
            {
                EndDialog(IDOK);
            }
            else
            {
                LoadPdOrder(pdOrderId);
            }
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (!Save(true))
            {
                return;
            }
            Alert("提交成功");

            if (isPopup)
            {
                EndDialog(IDOK);
            }
            else
            {
                // After a submit, the standalone window is cleared for a fresh order.
                OnReset();
            }
        }

        /// <summary>
        /// Sends the header fields plus spec_id and remark from every non-header row to DB.Call,
        /// passing isSubmit through. It returns false after an alert or a shown DbException, and
        /// callers stop at that point.
        /// </summary>
        private bool Save(bool isSubmit)
        {
            if (warehouseId == 0)
            {
                Alert("请选择盘点仓库");
                return false;
            }
            var basicInfo = Q("#basic_info").Fields(false, "warehouse_id", "defect_mode", "remark");
            var detailParams = new List<Object>();
            Q("#select_goods_list").ForEach(element =>
            {
                var spec = element.Fields(true, "spec_id", "remark");
                detailParams.Add(spec);
            }, "tr:not(.header)");
            try
            {
                if (pdOrderId == 0)
                {
                    // The new id is kept so that later saves update this order instead of creating
                    // another one.
                    pdOrderId = (int)DB.Call("wms.outer.OuterPd.create", basicInfo, detailParams, isSubmit);
                }
                else
                {
                    // rec_id tells the update call which order it is changing.
                    basicInfo["rec_id"] = pdOrderId;
                    DB.Call("wms.outer.OuterPd.update", basicInfo, detailParams, isSubmit);
                }
                return true;
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }
        }

        /// <summary>
        /// Rebinds the header and goods list for the given id, which here is always the field's
        /// current value.
        /// </summary>
        protected void LoadPdOrder(int pdOrderId)
        {
            Q("#basic_info").DbBind("wms.outer.OuterPd.get", pdOrderId);
            Q("#select_goods_list").DbBind("wms.outer.OuterPd.getPdGoods", pdOrderId);
            // Locks the warehouse selector once an order exists, and only OnReset unlocks it.
            ForEach(e => e.SetState(ElementState.STATE_DISABLED, 0, true), "#sel_warehouse_list");
        }
    }

}
