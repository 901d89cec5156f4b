/*
 * Window that lists the goods and trades of a pick order still waiting for examination, in one of
 * two modes chosen by #show_type. In mode 1 a goods list drives the trade list; in mode 2 the
 * trade list drives a second goods list. Selected trades can be examined, printed or reverted;
 * each action goes through a wms.stockout.Sales call, refreshes the trade list and updates the
 * noExamine, examine or revert counters kept on args. In mode 1, examining and reverting also
 * lower the order_count shown on the selected goods row. Printing and forced revert follow the
 * same path as in the single examine detail window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_single_examine_goods_detail.html", Title = "一单一货未验货货品详情", Style = Style.WS_OVERLAPPED, Width = 1300, Height = 600)]
    class StockSalesSingleExamineGoodsDetailWindow : BaseWindow<StockSalesSingleExamineDetailParams>
    {
        [Bind(Key = "#trade_list")]
        private Element tradeList;
        [Bind(Key = "#goods_list")]
        private Element goodsList;
        [Bind(Key = "#goods_list2")]
        private Element goodsList2;
        private ErrorListWindow errorWin;

        private BatchPrintUtils.BatchPrintContext printContext;

        [LocalConfig("single_examine_detail_show_type")]
        int showType = 1;

        protected bool? forceRevertPwdOpen = null;
        private bool doRevert = false;

        protected override void OnLoad()
        {
            printContext = BatchPrintUtils.BatchPrintContext.getRef("single_examine");
            tradeList.Xcall("attach", "wms.stockout.Sales.getSingleGoodsExamineDetail");
            // OnLoad runs the mode switch once, so the first lists shown follow the current
            // #show_type value.
            OnShowTypeChanged();
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
            }
        }

        [SelectChanged(Key = "#show_type")]
        void OnShowTypeChanged()
        {
            showType = this.Q("#show_type").IntegerValue;
            // All three lists are cleared so that no rows from the previous mode remain.
            tradeList.ListViewClear();
            goodsList.ListViewClear();
            goodsList2.ListViewClear();
            if (showType == 1)
            {
                this.Q("#list").SetStyleAttr("display", "block");
                this.Q("#list2").SetStyleAttr("display", "none");
                goodsList.DbBind("wms.stockout.Sales.getSingleExamineGoodsDetail", args.PickOrderId, 0, (int)ExamineListDetail.UnhandledExamineGoodsDetail);
            }
            else
            {
                this.Q("#list").SetStyleAttr("display", "none");
                this.Q("#list2").SetStyleAttr("display", "block");
                // Loads trades for the whole pick order with 0 as the last argument; goodsList2
                // stays empty until a trade is clicked.
                tradeList.DbBind("wms.stockout.Sales.getSingleGoodsExamineDetail", args.PickOrderId, (int)StockoutOrder.OrderType.UnHandledExamineGoods, 0);
            }
        }

        [ClickTR("#goods_list>tr:not(.header)")]
        void OnClickGoodsList()
        {
            if (showType != 1)
                return;
            Element selectedGoods = goodsList.SelectedRow();
            if (selectedGoods == null)
                return;
            // Filters the trades by the RecId of the clicked goods row.
            tradeList.DbBind("wms.stockout.Sales.getSingleGoodsExamineDetail", args.PickOrderId, (int)StockoutOrder.OrderType.UnHandledExamineGoods, selectedGoods.RecId());
        }

        [ClickTR("#trade_list>tr:not(.header)")]
        void OnClickTradeList()
        {
            if (showType != 2)
                return;
            Element selectedTrade = tradeList.SelectedRow();
            if (selectedTrade == null)
                return;
            // Loads goods for the clicked trade and passes 0 as the last argument, where mode 1
            // passes UnhandledExamineGoodsDetail.
            goodsList2.DbBind("wms.stockout.Sales.getSingleExamineGoodsDetail", args.PickOrderId, selectedTrade.RecId(), 0);
        }

        [Command(Selector = "#mnu_examine"), Click(Key = "#btn_examine")]
        void Examine()
        {
            List<int> selectedTradeIds = tradeList.SelectedRowsId(false);
            // Count() here is the LINQ extension over the list and gives the same value as Count.
            int count = selectedTradeIds.Count();
            if (count == 0)
            {
                this.Alert("请选择要验货的单据");
                return;
            }
            // packagerId defaults to -1, so registering a packager needs the caller to set a
            // positive id.
            if (args.registerPackager && args.packagerId <= 0)
            {
                this.Alert("已勾选登记打包员，打包员不能为空");
                return;
            }
            // immediateConsign and packagerId are passed unchanged to the server call.
            DB.Call("wms.stockout.Sales.manExamineSingleGoodsPickOrder", args.PickOrderId, selectedTradeIds, args.immediateConsign, args.packagerId);
            // Example: with noExamine 10, examine 4 and 3 selected trades, both counters become 7.
            args.noExamine -= count;
            args.examine += count;

            if (showType == 1)
            {
                Element selectedGoods = goodsList.SelectedRow();
                // The order_count on the selected goods row drops by the same count, for example
                // from 5 to 2.
                selectedGoods.Field("order_count").SetValue(selectedGoods.Field("order_count").IntegerValue - count);
            }
            // Without ExecutePrint the list is refreshed at once; otherwise PrintOrders refreshes
            // it after printing the trades that are still checked.
            if (!args.ExecutePrint)
            {
                tradeList.DbRefresh();
                return;
            }

            Window.SetTimeout(delegate
            {
                PrintOrders();
            }, 1, false);
        }

        [Command(Selector = "#mnu_print"), Click(Key = "#btn_print")]
        void print()
        {
            if (tradeList.SelectedRowsId(false).Count == 0)
            {
                this.Alert("请选择要打印的单据");
                return;
            }
            if (!Confirm("确定要打印所选订单吗?"))
            {
                return;
            }
            Window.SetTimeout(delegate
            {
                PrintOrders();
            }, 1, false);
        }

        private void PrintOrders()
        {
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            tradeList.ForEach(delegate (Element trade)
            {
                int stockout_id = trade.RecId();
                int logistics_id = trade.GetData("logistics_id", 0);

                List<int> stockout_id_list;
                if (!logistics2Stockout2Map.ContainsKey(logistics_id))
                {
                    stockout_id_list = new List<int>();
                    logistics2Stockout2Map.Add(logistics_id, stockout_id_list);
                }
                else
                {
                    stockout_id_list = logistics2Stockout2Map[logistics_id];
                }
                stockout_id_list.Add(stockout_id);
            }, "tr:checked:not([hidden]):not(.header)");
            foreach (KeyValuePair<int, List<int>> pair in logistics2Stockout2Map)
            {
                int logisticsId = pair.Key;
                List<int> stockout_list = pair.Value;
                // Unlike the other window, the third argument is always false here.
                string e = BatchPrintUtils.PrintOrders(this, printContext, false, BatchType.ONCE_ONE, new BatchPrintUtils.SomeStockoutAdapter(stockout_list, logisticsId, tradeList), null, false, true, string.Empty, 0, 0, false);
                if (e != null)
                {
                    Alert(e);
                    return;
                }
            }

            // Reached only when every group printed without error text.
            tradeList.DbRefresh();
        }

        [Command(Selector = "#mnu_revert"), Click(Key = "#btn_revert")]
        void OnRevertCheck()
        {
            List<int> orders = tradeList.SelectedRowsId(false);
            if (orders.Count == 0)
            {
                Alert("请选择要驳回的单据");
                return;
            }
            RejectedCheckParams args = new RejectedCheckParams
            {
                Type = OPER_REASON_TYPE.SALES_REVERT,
                AllowZero = true
            };
            if (this.DoModal<RejectedCheckWindow, RejectedCheckParams>(null, args, null) != IDOK)
            {
                return;
            }
            MakeStockoutOrderRevert(orders, args.ReasonID, null, args.RevertToType, args.IsReleaseReserve);
            tradeList.DbRefresh();
        }

        void MakeStockoutOrderRevert(List<int> orders, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            // Each returned row stands for an order that failed to revert; the first call passes
            // no force password.
            IList errorRows = DB.Call("wms.stockout.Sales.revertToCheck", orders, reasonId, forcePwd, revertToType, isReleaseReserve) as IList;
            tradeList.DbRefresh();
            if (errorRows.Count == 0)
            {
                HideErrorList();
            }
            else
            {
                TupleList buttons = new TupleList {
                    {
                        "btn_force_revert",
                        "强制驳回"
                    }
                };
                // Each failing call reassigns errorWin, so OnUnload and HideErrorList act on the
                // most recent error list.
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "出库单驳回失败列表",
                    Key = "order_id",
                    Head = new TupleList {
                        {
                            "order_no",
                            "出库单"
                        },
                        {
                            "error",
                            "错误原因"
                        }
                    },
                    Rows = errorRows,
                    Buttons = buttons,
                    Click = delegate (Window self, string btnSource)
                    {
                        List<int> selectedErrRows = self.Q("#error_list").SelectedRowsId(true);
                        if (selectedErrRows.Count == 0)
                        {
                            self.Alert("选择要驳回的订单");
                            return;
                        }
                        string forceRevertPwd = GetForceRevertPwd();
                        // If the password prompt is cancelled, doRevert stays false and nothing is
                        // sent.
                        if (doRevert)
                        {
                            MakeStockoutOrderRevert(selectedErrRows, reasonId, forceRevertPwd, revertToType, isReleaseReserve);
                        }
                    }
                        
                });
            }
            // Example: 5 orders sent with 2 error rows give 3, which is added to args.revert and,
            // in mode 1, taken off order_count. A forced retry counts again for its own orders.
            int revertTradeCount = orders.Count - errorRows.Count;
            args.revert += revertTradeCount;
            if (showType == 1)
            {
                // Uses the checked goods row, while Examine uses goodsList.SelectedRow().
                Element selectedGoods = Q("#goods_list > tr:checked");
                selectedGoods.Field("order_count").SetValue(selectedGoods.Field("order_count").IntegerValue - revertTradeCount);
            }
        }

        protected string GetForceRevertPwd()
        {
            if (!forceRevertPwdOpen.HasValue)
            {
                // Read once per window and cached, so later calls skip the database.
                forceRevertPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_revert_pwd");
            }
            if (!forceRevertPwdOpen.Value)
            {
                doRevert = true;
                // With the setting off, the string "1" is sent as the password and no prompt
                // appears.
                return "1";
            }
            TextInput input = new TextInput
            {
                Title = "请输入强制驳回密码:",
                Password = true
            };
            // Only an IDOK result accepts the typed password; any other result clears doRevert and
            // returns an empty string.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] {
                        input
                    }, null) == IDOK)
            {
                doRevert = true;
                return input.Value;
            }
            doRevert = false;
            return string.Empty;
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }


    }
}
