/*
 * Builds a batch goods-replacement: the user fills an old list with goods to take out and a new
 * list with goods to put in. Rows come from selector dialogs, barcode entry, suites, or saved
 * replacement strategies. Adding or deleting rows re-runs ComputeSharePrice, which spreads the old
 * rows' share-price total across the new rows. OnSave turns both lists into dictionaries and
 * checks quantities and totals. It then either hands the lists back through args, runs a batch
 * server call over a query, or replaces goods on the given trade ids. HeaderType picks the new
 * list's header and row template, and HeaderType 1 turns share pricing off.
 */
#region

using Htmlayout;
using fastJSON;
using System.Collections;
using System.Collections.Generic;
using System;
using CommonUtil;
using LorreZo.Model;

#endregion

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_batch_replace.html", Title = "订单批量换货", Style = Style.WS_VISIBLE, Width = 1024, Height = 768)]
    internal class TradeBatchReplaceGoodsWindow : BaseWindow<TradeReplaceGoodsParams>
    {
        /// <summary>
        /// Cached in OnLoad. Old rows are the goods taken out of each trade, and new rows are the
        /// goods put in.
        /// </summary>
        protected Element oldGoodsList;
        protected Element newGoodsList;

        protected override void OnLoad()
        {
            oldGoodsList = Q("#old_goods_list");
            newGoodsList = Q("#new_goods_list");

            // Must run before any row is added, because it clears the new list and sets the row
            // template that later clones rely on.
            CreateHeader();

            // Only when ChangeType is 0 does the barcode box get focus and the saved-strategy list
            // get bound here.
            if (args.ChangeType == 0)
            {
                Q("#edt_confirm").SetState(ElementState.STATE_FOCUS, 0, true);
                Q("#strategy_list").DbBind("sales.TradeEdit.allBatchReplaceStrategy");
            }

            // Batch-by-query mode shows how many trades the operation will touch.
            if (args.isBatchOperate)
            {
                Q("#message").SetStyleAttr("display", "block");
                Q("#count_num").SetText(args.Count);
            }

            // The flag is written by OnClickMax. When it is absent, the default false makes the
            // window open maximized.
            if (!LDB.Cfg.Get("trade_replace_window_min", false))
                this.Maximize();
        }
        [MouseClick(".sys_btn_max")]
        void OnClickMax(Element e)
        {
            // The stored value follows the "maxed" attribute at click time. If it is present, true
            // is stored and the next OnLoad skips Maximize; if it is absent, false is stored and
            // the next load maximizes.
            if (AttrExists("maxed"))
            {
                LDB.Cfg["trade_replace_window_min"] = true;
            }
            else
            {
                LDB.Cfg["trade_replace_window_min"] = false;
            }
        }

        void CreateHeader()
        {
            // fixedrows is removed before Clear and set again afterwards, so the cloned header row
            // becomes the single fixed row. With HeaderType 1 the header comes from
            // "#new_goods_list_header1 >tr" and new rows from "#goods_spec_temp1 >tr".
            newGoodsList.RemoveAttr("fixedrows");
            newGoodsList.Clear();
            var clone = Q("#new_goods_list_header" + args.HeaderType + " >tr").Clone();
            newGoodsList.Append(clone);
            newGoodsList.SetAttr("fixedrows", "1");
            newGoodsList.SetAttr("row_template", "#goods_spec_temp" + args.HeaderType + " >tr");
        }

        [Click("#btn_add_spec,#btn_add_spec_old")]
        protected void OnAddSpec(Element e)
        {
            // This local args hides the window's args field, which is why the warehouse is read
            // through this.args.
            var args = new OmsGoodsSpecSelectParams
            {
                Multiple = true,
                WarehouseId = this.args.WarehouseId,
                WithNumber = true,
                LockWarehouse = false
            };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, args) != IDOK)
                return;
            var specIds = args.SpecIds;
            var numbers = args.Numbers;
            // "btn_add_spec" fills the new list (isSrc false), and "btn_add_spec_old" fills the
            // old list.
            var isSrc = e.Attr("id") == "btn_add_spec" ? false : true;
            // SpecIds and Numbers are read by the same index, so entry i of each belongs to the
            // same selected spec.
            for (var i = 0; i < specIds.Count; i++)
                AddTradeGoods(specIds[i], numbers[i], isSrc);

            ComputeSharePrice();
        }

        [Click("#btn_add_virtual_spec_old,#btn_add_virtual_spec")]
        protected void OnAddVirtualSpec(Element e)
        {
            var args = new VirtualGoodsSelectParams
            {
                Multiple = true,
                WithNumber = true,
                LockWarehouse = false
            };
            if (DoModal<VirtualGoodsSelectWindow, VirtualGoodsSelectParams>(null, args) != IDOK)
                return;
            var specIds = args.SpecIds;
            var numbers = args.Numbers;
            // "btn_add_virtual_spec" targets the new list, and the "_old" button targets the old
            // list.
            var isSrc = e.Attr("id") == "btn_add_virtual_spec" ? false : true;
            for (var i = 0; i < specIds.Count; i++)
                AddTradeGoods(specIds[i], numbers[i], isSrc);
            ComputeSharePrice();
        }
        [Click("#btn_add_virtual_spec_bycheck")]
        protected void OnAddVirtualSpecByCheck(Element e)
        {
            // Only the first trade id is looked up. A null or empty result means that trade is not
            // a virtual-warehouse order.
            var virtualWarehouseInfo = (IDictionary<string, object>)DB.Call("setting.strategy.VirtualWarehouse.getVirtualWarehouseInfo", args.TradeIds[0]);
            if (virtualWarehouseInfo == null || virtualWarehouseInfo.Count <= 0)
            {
                Alert("该订单不是虚拟仓订单，无法添加虚拟仓货品");
                return;
            }
            // The selector is locked to the main and virtual warehouses of that trade. Picked
            // specs always go into the new list.
            var selectParams = new VirtualGoodsSelectParams
            {
                Multiple = true,
                WarehouseId = (int)virtualWarehouseInfo.GetValue("main_warehouse_id"),
                VirtualWarehouseId = (int)virtualWarehouseInfo.GetValue("warehouse_id"),
                WithNumber = true,
                LockWarehouse = true
            };
            if (DoModal<VirtualGoodsSelectWindow, VirtualGoodsSelectParams>(null, selectParams) != IDOK)
                return;
            var specIds = selectParams.SpecIds;
            var numbers = selectParams.Numbers;
            for (var i = 0; i < specIds.Count; i++)
                AddTradeGoods(specIds[i], numbers[i], false);
            ComputeSharePrice();
        }

        void ComputeSharePrice()
        {
            // Header type 1 has no share_price column to fill.
            if (args.HeaderType == 1)
            {
                return;
            }
            decimal oldTotal = 0, retailTotal = 0, totalNum = 0, goodsSum = 0, num, price, finalGoodsPrice = 0;
            // Quantities weight only the old side; the new side below is split by unit retail
            // price or by quantity.
            foreach (var item in oldGoodsList.Rows())
            {
                // Unit share prices of the old rows are multiplied by num and summed. This is
                // the total that gets shared out.
                oldTotal += item.Field("share_price").DecimalValue * item.Field("num").DecimalValue;
            }
            // retailTotal sums unit retail prices without multiplying by num, and totalNum sums
            // the new quantities.
            foreach (var item in newGoodsList.Rows())
            {
                retailTotal += item.Field("retail_price").Value.ToDecimal(0m);
                totalNum += item.Field("num").DecimalValue;
            }
            var i = 1;
            // ChildrenCount includes the header row, so count is the number of data rows, and the
            // row with i == count takes the remainder.
            var count = newGoodsList.ChildrenCount - 1;
            foreach (var item in newGoodsList.Rows())
            {
                num = item.Field("num").DecimalValue;
                // A zero-quantity row gets share price 0 and adds nothing to goodsSum, which
                // avoids dividing by num.
                if (num == 0)
                {
                    item.Field("share_price").SetValue((0m).ToAmount());
                }
                else if (i < count)
                {
                    price = item.Field("retail_price").Value.ToDecimal(0m);
                    // With no positive retail total, the old total is split by quantity: oldTotal
                    // 90, num 1 of totalNum 3 gives a row total of 30.
                    if (retailTotal <= 0)
                    {
                        finalGoodsPrice = oldTotal * num / totalNum;
                    }
                    else
                    {
                        // Otherwise each row's total is its share of the summed unit retail
                        // prices. With oldTotal 100 and rows priced 30 and 70, the first row's
                        // total is 30.
                        finalGoodsPrice = price * oldTotal / retailTotal;
                    }
                    // The row total is turned into a rounded unit price. goodsSum reads that
                    // rounded value back, so earlier rounding feeds into the last row.
                    item.Field("share_price").SetValue((finalGoodsPrice / num).ToAmount());
                    goodsSum += item.Field("share_price").DecimalValue * num;
                }
                else
                {
                    // The last row takes whatever is left. In the 30/70 example with num 2 on that
                    // row, it gets 100 - 30 = 70, a unit price of 35. This keeps the sums close
                    // for the equality check in OnSave.
                    finalGoodsPrice = (oldTotal - goodsSum);
                    item.Field("share_price").SetValue((finalGoodsPrice / num).ToAmount());
                }
                i++;
            }
        }

        [Click("#btn_confirm")]
        protected void OnClickConfirm()
        {
            var key = Q("#edt_confirm");
            var barcode = key.StringValue;
            // Empty input only alerts and leaves the box as it is.
            if (String.IsNullOrEmpty(barcode))
            {
                Alert("请输入内容");
                return;
            }
            // The result may hold a list of matches, and every match is added.
            var result = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true, 0, true);
            if (result == null)
            {
                // An unknown barcode clears and refocuses the box so the next scan can follow.
                Alert("没有找到相应的货品");
                key.SetState(ElementState.STATE_FOCUS).SetValue(string.Empty);
                return;
            }
            if (result.isList)
            {
                // Barcode entries always go into the new list with quantity 1. A suite is added as
                // one suite row, and anything else as a spec row.
                result.GoodsInfos.ForEach(item =>
                {
                    if (item.IsSuite)
                    {
                        AddTradeSuite(item.TargetId, 1);
                    }
                    else
                    {
                        AddTradeGoods(item.TargetId, 1, false);
                    }
                });
            }
            else
            {
                if (result.IsSuite)
                {
                    AddTradeSuite(result.TargetId, 1);
                }
                else
                {
                    AddTradeGoods(result.TargetId, 1, false);
                }
            }

            // After a successful add, the box is cleared and refocused for the next scan.
            key.SetState(ElementState.STATE_FOCUS).SetValue(string.Empty);
        }

        [Click("#btn_add_suite,#btn_add_suite_old")]
        protected void OnAddSuite(Element e)
        {
            var suiteParams = new GoodsSuiteSelectParams();
            suiteParams.Multiple = true;
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteParams) != IDOK)
                return;
            var suiteInfoList = suiteParams.SuiteInfoList;
            // In the new list a suite is one row. The old list holds only specs, so a suite chosen
            // for it is expanded into its component specs.
            switch (e.Attr("id"))
            {
                case "btn_add_suite":
                    for (var i = 0; i < suiteInfoList.Count; i++)
                        this.AddTradeSuite(suiteInfoList[i].SuiteId, 1);
                    break;
                case "btn_add_suite_old":
                    for (var i = 0; i < suiteInfoList.Count; i++)
                        AddTradeSuiteDetail(suiteInfoList[i].SuiteId, true);
                    break;
            }
        }

        void AddTradeSuiteDetail(int suiteId, bool isSrc)
        {
            // Each component is added with its detail quantity, which covers exactly one suite.
            // Components already present merge into the existing rows.
            var rows = DB.Rows("goods.Suite.getDetail", suiteId);
            foreach (var row in rows)
            {
                AddTradeGoods((int)row["spec_id"], row["num"].ToDecimal(0), isSrc);
            }
        }
        [Click("#btn_delete,#btn_del_old")]
        protected void OnDelSpec(Element e)
        {
            if (!Confirm("删除所选货品?"))
                return;

            // Only checked rows of the list matching the button are destroyed, and the share
            // prices are recomputed afterwards.
            switch (e.Attr("id"))
            {
                case "btn_delete":
                    newGoodsList.A(":root>tr:checked").ForEach(o => o.Destroy(delete: true));
                    break;
                case "btn_del_old":
                    oldGoodsList.A(":root>tr:checked").ForEach(o => o.Destroy(delete: true));
                    break;
            }
            ComputeSharePrice();
        }

        [DblClickTR("#new_goods_list")]
        protected void OnDblClickSpecList(Element e)
        {
            // Removes whatever rows are checked in the new list.
            newGoodsList.A(":root > tr:checked").ForEach(o => o.Destroy(delete: true));
            ComputeSharePrice();
        }

        /// <summary>
        /// Does nothing here and can be overridden. It is called for merged rows in either list and
        /// for newly added new-list rows.
        /// </summary>
        protected virtual void SelectRow(Element list, Element row)
        {
        }

        protected void AddTradeGoods(int specId, decimal selNum, bool isSrc)
        {
            Element row = null;
            // A spec already in the target list is not added twice. Its quantity is added onto the
            // existing row instead, matched by rec_id (and in the new list by is_suite). rec_id comes from binding on spec_id.
            if (isSrc)
            {
                row = oldGoodsList.Q(string.Format(":root > tr[rec_id={0}]", specId));
            }
            else
            {
                row = newGoodsList.Q(string.Format(":root > tr[rec_id={0}][data-is_suite=0]", specId));
            }
            if (row != null)
            {
                // Merging adds quantities, so an existing 2 plus a selected 3 gives 5.
                var itemNum = row.Field("num").Value.ToDecimal(0m);
                var newSelNum = selNum.ToDecimal(0m);
                row.Field("num").SetValue((itemNum + newSelNum).ToGoodsNum());
                SelectRow(isSrc ? oldGoodsList : newGoodsList, row);
                ComputeSharePrice();
                return;
            }
            if (isSrc)
            {
                // Old-list rows always use the single old template and get an empty edit
                // attribute. New-list rows use the template for the current HeaderType.
                row = Q("#old_goods_spec_temp > tr").Clone();
                row.AppendTo(oldGoodsList).SetAttr("edit", string.Empty);
            }
            else
            {
                row = Q("#goods_spec_temp" + args.HeaderType + " >tr").Clone();
                row.AppendTo(newGoodsList);
                SelectRow(newGoodsList, row);
            }
            // The spec's data row gets the requested quantity and the non-suite label before it is
            // bound, keyed by spec_id.
            var data = DB.Row("goods.GoodsSpec.get", specId);
            data["num"] = selNum.ToGoodsNum();
            data["is_suite"] = "否";
            row.Bind(data, "spec_id");
            // data-is_suite is what the duplicate lookup and OnSave read, not the displayed label.
            row.SetData("is_suite", 0);
            ComputeSharePrice();
        }

        protected void AddTradeSuite(int suiteId, decimal num)
        {
            // Suites live only in the new list. Matching on data-is_suite=1 keeps a suite apart
            // from a spec that happens to share its id.
            var row = newGoodsList.Q(string.Format(":root > tr[rec_id={0}][data-is_suite=1]", suiteId));
            if (row != null)
            {
                row.Field("num").SetValue((row.Field("num").DecimalValue + num).ToGoodsNum());
                // A merged suite row is marked checked, so a later delete or double-click acts on
                // it.
                row.SetState(ElementState.STATE_CHECKED);
                ComputeSharePrice();
                return;
            }

            row = Q("#goods_spec_temp" + args.HeaderType + " >tr").Clone();
            row.AppendTo(newGoodsList);

            var data = DB.Row("goods.Suite.get", suiteId);
            // Suite fields are copied under spec names, so the shared row template and the spec_id
            // binding key work for suites too.
            data["spec_id"] = suiteId;
            data["spec_no"] = data["suite_no"];
            data["goods_name"] = data["suite_name"];
            data["num"] = num.ToGoodsNum();
            data["is_suite"] = "是";
            row.Bind(data, "spec_id");
            row.SetData("is_suite", 1);
            ComputeSharePrice();
        }
        /// <summary>
        /// 保存换货订单
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            var fromGoodsList = new List<Dictionary<string, object>>();
            var toGoodsList = new List<Dictionary<string, object>>();
            // An AlertException thrown inside the loop aborts the whole save, so one row with num
            // 0 or less stops everything.
            oldGoodsList.ForEach((element) =>
            {
                var info = new Dictionary<string, object>();
                info["spec_id"] = element.RecId();
                var num = element.Field("num").DecimalValue;
                if (num <= 0)
                {
                    throw new AlertException("原货品数量必须大于0");
                }
                info["num"] = num;
                // Names are collected only in justCollect mode, where the caller receives the
                // lists instead of a server call.
                if (args.justCollect)
                {
                    info["goods_name"] = element.Field("goods_name").StringValue;
                    info["spec_name"] = element.Field("spec_name").StringValue;
                }
                fromGoodsList.Add(info);
            }, "tr:not(.header):not(.lv_filter)");
            if (fromGoodsList.Count == 0)
            {
                Alert("原货品不能为空");
                return;
            }

            newGoodsList.ForEach((element) =>
            {
                var info = new Dictionary<string, object>();
                info["spec_id"] = element.RecId();
                var num = element.Field("num").DecimalValue;
                if (num <= 0)
                {
                    throw new AlertException("更换货品数量必须大于0");
                }
                info["num"] = num;
                // is_suite comes from row data and defaults to 0, so the server can tell suite
                // rows from spec rows.
                info["is_suite"] = element.GetData("is_suite", 0);
                if (args.justCollect)
                {
                    info["goods_name"] = element.Field("goods_name").StringValue;
                    info["spec_name"] = element.Field("spec_name").StringValue;
                }
                // share_price is sent only when the header has that column.
                if (args.HeaderType != 1)
                {
                    info["share_price"] = element.Field("share_price").DecimalValue;
                }
                toGoodsList.Add(info);
            }, "tr:not(.header):not(.lv_filter)");

            if (toGoodsList.Count == 0)
            {
                Alert("更换货品不能为空");
                return;
            }
            // The two share totals must match exactly as decimals. Any gap left after the last-row
            // rounding in ComputeSharePrice blocks the save.
            if (args.HeaderType != 1)
            {
                var oldShareTotal = 0m;
                var newShareTotal = 0m;
                foreach (var item in oldGoodsList.Rows())
                {
                    oldShareTotal += item.Field("share_price").Value.ToDecimal(0m) * item.Field("num").Value.ToDecimal(0m);
                }
                foreach (var item in newGoodsList.Rows())
                {
                    newShareTotal += item.Field("share_price").Value.ToDecimal(0m) * item.Field("num").Value.ToDecimal(0m);
                }
                if (!newShareTotal.Equals(oldShareTotal))
                {
                    Alert("新货品的分摊总价之和:" + newShareTotal.ToString(4) + "不等于旧货品的分摊总价之和:" + oldShareTotal.ToString(4));
                    return;
                }
            }

            // When equal-price replacement is switched on, the retail totals (num × retail_price)
            // of both lists must also be exactly equal.
            var replace_goods_equal_price = DB.Cfg.Get("replace_goods_equal_price", false);
            if (replace_goods_equal_price)
            {
                decimal oldTotal = 0;
                decimal newTotal = 0;
                oldGoodsList.ForEach((element) =>
                {
                    var num = element.Field("num").DecimalValue;
                    oldTotal += num * element.Field("retail_price").DecimalValue;
                }, "tr:not(.header):not(.lv_filter)");

                newGoodsList.ForEach((element) =>
                {
                    var num = element.Field("num").DecimalValue;
                    newTotal += num * element.Field("retail_price").DecimalValue;
                }, "tr:not(.header):not(.lv_filter)");
                if (newTotal != oldTotal)
                {
                    Alert("系统开启了等价换货，换出总价：" + oldTotal.ToString(4) + "   和换入货品总价：" + newTotal.ToString(4) + "   的总零售价不相等，不能进行换货。");
                    return;
                }
            }

            var strategyType = Q("#replace_type").IntegerValue;
            // In collect mode the data goes back through args and the dialog closes with 1,
            // without any server call.
            if (args.justCollect)
            {
                args.fromGoodsList = fromGoodsList;
                args.toGoodsList = toGoodsList;
                args.strategyType = strategyType;
                EndDialog(1);
                return;
            }
            if (args.isBatchOperate)
            {
                string password = null;
                // Batches of 10000 or more trades need a password. Cancelling the prompt returns
                // without closing the window.
                if (args.Count >= 10000)
                {
                    var tiParams = new TextInput() { Title = "请输入筛选批量处理密码:", Password = true };
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { tiParams }) != IDOK)
                    {
                        return;
                    }
                    password = tiParams.Value;
                }

                // The asynchronous call passes true and returns at once. The synchronous path
                // passes false and waits under DB.Protect, whose delay is configurable with a
                // default of 300000.
                if (args.isAsync)
                {
                    DB.Call("sales.TradeEdit.batchOperateReplaceGoods", args.queryParams, fromGoodsList, toGoodsList, strategyType, args.Count, true, password);
                    Alert("开始执行批量换货");
                }
                else
                {
                    SyncBatchOperateTaskWindow.Show(this, "0", "处理中...");
                    try
                    {
                        using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
                        {
                            DB.Call("sales.TradeEdit.batchOperateReplaceGoods", args.queryParams, fromGoodsList, toGoodsList, strategyType, args.Count, false, password);
                        }
                        Alert("操作完成");
                        SyncBatchOperateTaskWindow.Show(this, "100", "处理中...");
                    }
                    finally
                    {
                        SyncBatchOperateTaskWindow.close();
                    }
                }
                EndDialog(1);
            }
            else
            {
                // In trade-id mode, per-trade failures come back as a list. It is stored for the
                // caller only when it has entries.
                var errorList = DB.Call("sales.TradeEdit.batchReplaceGoods", args.TradeIds, fromGoodsList, toGoodsList, strategyType) as IList;
                if (errorList != null && errorList.Count > 0)
                {
                    args.ErrorList = errorList;
                }
                EndDialog(1);
            }
        }

        [Click("#btn_modify")]
        void OnClickBtnClean()
        {
            // Both goods lists are emptied and the strategy list is reloaded from the server.
            Q("#old_goods_list").ListViewClear();
            Q("#new_goods_list").ListViewClear();
            Q("#strategy_list").ListViewClear();
            Q("#strategy_list").DbBind("sales.TradeEdit.allBatchReplaceStrategy");
        }
        [ClickTR("#strategy_list")]
        void OnClickTaskListTr()
        {
            var tr = Q("#strategy_list >tr:checked");
            if (tr == null)
            {
                return;
            }

            // Both lists are cleared first, so the loaded strategy replaces the current rows
            // instead of merging quantities into them.
            Q("#old_goods_list").ListViewClear();
            Q("#new_goods_list").ListViewClear();
            // Strategy rows of type 1 fill the old list, and rows of type 2 fill the new list.
            var fromList = DB.Rows("sales.TradeEdit.getTradeReplaceStrategy", tr.RecId(), 1);
            var toList = DB.Rows("sales.TradeEdit.getTradeReplaceStrategy", tr.RecId(), 2);
            foreach (var row in fromList)
            {
                AddTradeGoods(row["spec_id"].ToInteger(), row["num"].ToDecimal(), true);
            }
            foreach (var row in toList)
            {
                if (row["is_suite"].ToBool())
                {
                    AddTradeSuite(row["spec_id"].ToInteger(), row["num"].ToDecimal());

                }
                else
                {
                    AddTradeGoods(row["spec_id"].ToInteger(), row["num"].ToDecimal(), false);
                }
            }

            // The strategy's sub_type restores the replacement type selector.
            Q("#replace_type").SetValue(tr.GetData("sub_type", 0));
        }

        [Click("#btn_save_strategy")]
        void SaveReplaceStrategy()
        {
            if (!oldGoodsList.Exists(":root > tr:not(.header)"))
            {
                Alert("原货品不能为空");
                return;
            }

            if (!newGoodsList.Exists(":root > tr:not(.header)"))
            {
                Alert("更换货品不能为空");
                return;
            }

            // Both lists go into one list, told apart by type: 1 for old rows and 2 for new rows.
            // Old rows are always stored as non-suite.
            var goodsList = new List<Dictionary<string, object>>();

            oldGoodsList.ForEach((element) =>
            {

                var info = new Dictionary<string, object>();
                info["spec_id"] = element.RecId();
                info["num"] = element.Field("num").DecimalValue;
                info["type"] = 1;
                info["is_suite"] = 0;
                goodsList.Add(info);
            }, "tr:not(.header)");

            newGoodsList.ForEach((element) =>
            {
                var info = new Dictionary<string, object>();
                info["spec_id"] = element.RecId();
                info["num"] = element.Field("num").DecimalValue;
                info["type"] = 2;
                info["is_suite"] = element.GetData("is_suite", 0);
                goodsList.Add(info);
            }, "tr:not(.header)");

            // The name must be non-empty and at most 40 characters. Cancelling saves nothing.
            var strategyName = new TextInput() { Title = "换货策略名称", AllowEmpty = false, MaxLength = 40 };

            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { strategyName }) != IDOK)
            {
                return;
            }

            var name = strategyName.Value;

            var replaceType = Q("#replace_type").GetValue();
            DB.Call("sales.TradeEdit.insertBatchReplaceStrategy", goodsList, name, replaceType);
            Alert("保存成功");
            Q("#strategy_list").ListViewClear();
            Q("#strategy_list").DbBind("sales.TradeEdit.allBatchReplaceStrategy");

        }

        [Click("#btn_import_strategy")]
        void ImportReplaceStrategy()
        {
            // This local args hides the window's args field. Imported rows are added on top of the
            // current lists, so a spec already present gets its quantity increased.
            var args = new TradeRepalceStrategyParams();
            if (DoModal<TradeReplaceStrategyWindow, TradeRepalceStrategyParams>(null, args) != IDOK)
                return;
            foreach (var info in args.fromGoodsList)
            {
                AddTradeGoods(info.TargetId, info.TargetNum, true);
            }
            foreach (var info in args.toGoodsList)
            {
                if (info.IsSuite)
                {
                    AddTradeSuite(info.TargetId, info.TargetNum);
                }
                else
                {
                    AddTradeGoods(info.TargetId, info.TargetNum, false);
                }
            }
            Q("#replace_type").SetValue(args.strategyType);
        }

        [MouseClick("#strategy_list > tr > td[field=strategy_name]")]
        void OnDeleteStrategy(Element e, MouseArguments evt)
        {

            // Clicks on the name cell delete only when they land on its icon.
            if (!evt.IsOnIcon)
                return;
            // The row deleted is the checked row of the strategy list, and the list is rebound
            // afterwards.
            var tr = Q("#strategy_list >tr:checked");
            if (!Confirm("确认要删除" + tr.Field("strategy_name").Value + "吗?"))
                return;
            DB.Call("sales.TradeEdit.delSalesCustomStrategy", tr.RecId());
            Q("#strategy_list").ListViewClear();
            Q("#strategy_list").DbBind("sales.TradeEdit.allBatchReplaceStrategy");
        }
    }
}
