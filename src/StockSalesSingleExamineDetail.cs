/*
 * Window that shows the trades of a pick order and, depending on args.Type, offers print and
 * revert actions or a goods list that filters the trades. Printing groups the checked, visible
 * trade rows by logistics_id and calls BatchPrintUtils.PrintOrders once per group. Reverting asks
 * for a reason and sends the selected orders to wms.stockout.Sales.revertToCheck. It then opens an
 * error list whose force button gets a password from GetForceRevertPwd and calls
 * MakeStockoutOrderRevert again for the chosen failed rows.
 */
using LorreZo.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    class StockSalesSingleExamineDetailParams
    {
        public int PickOrderId;
        public int Type;
        public int packagerId = -1;
        public bool ExecutePrint = false;
        public int noExamine = 0;
        public int revert = 0;
        public bool immediateConsign;
        public bool registerPackager;
        public int examine;
    }

    [Window(View = "stock/stock_sales/stock_sales_single_examine_detail.html", Title = "一单一货验货详情", Style = Style.WS_OVERLAPPED, Width = 1300, Height = 600)]
    class StockSalesSingleExamineDetailWindow : BaseWindow<StockSalesSingleExamineDetailParams>
    {
        [Bind(Key = "#trade_list")]
        private Element tradeList;
        [Bind(Key = "#goods_list")]
        private Element goodsList;
        private ErrorListWindow errorWin;
        private BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// Null until GetForceRevertPwd first reads the order_force_revert_pwd setting; after that
        /// the value is reused for the life of the window.
        /// </summary>
        protected bool? forceRevertPwdOpen = null;
        /// <summary>
        /// Set by GetForceRevertPwd and read by the error window's click handler right after that
        /// call, to decide whether to go on.
        /// </summary>
        private bool doRevert = false;
        /// <summary>
        /// True only for the SingleGoodsExaminedGoods view; passed to BatchPrintUtils.PrintOrders
        /// as its third argument.
        /// </summary>
        private bool repaint = false;

        protected override void OnLoad()
        {
            printContext = BatchPrintUtils.BatchPrintContext.getRef("single_examine");

            // Only the SingleGoodsExamined and SingleGoodsExaminedGoods types change the layout;
            // any other type shows just the trade list.
            if (args.Type == (int)StockoutOrder.OrderType.SingleGoodsExamined)
            {
                Q("#mnu_revert").SetStyleAttr("display", "block");
                Q("#mnu_print").SetStyleAttr("display", "block");
                Q("#print").SetStyleAttr("display", "block");
            }
            else if (args.Type == (int)StockoutOrder.OrderType.SingleGoodsExaminedGoods)
            {
                Q("#examine_print").SetStyleAttr("display", "block");
                Q("#list").SetStyleAttr("display", "block");
                goodsList.DbBind("wms.stockout.Sales.getSingleExamineGoodsDetail", args.PickOrderId, 0, (int)ExamineListDetail.ExamineGoodsTradeDetail);
                Q("td[hf=order_count]").SetText("已验货单量");
                repaint = true;
            }
            // Loads trades for the whole pick order with 0 as the last argument; OnClickGoodsList
            // rebinds with a goods RecId in its place.
            tradeList.DbBind("wms.stockout.Sales.getSingleGoodsExamineDetail", args.PickOrderId, args.Type, 0);
            int block_reason = 0;
            // Rows with a positive block_reason get a tooltip; the selector leaves out the header
            // row.
            tradeList.ForEach(delegate (Element trade)
            {
                block_reason = trade.GetData("block_reason", 0);
                if (block_reason > 0)
                {
                    trade.SetAttr("title", "被拦截出库");
                }
            }, "tr:not(.header)");
        }

        protected override void OnUnload()
        {
            // Ends an open error list together with this window.
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
            }
        }

        [ClickTR("#goods_list>tr:not(.header)")]
        void OnClickGoodsList()
        {
            Element goods_list = Q("#goods_list");
            Element selectedGoods = goods_list.SelectedRow();
            if (selectedGoods == null)
                return;
            // Always uses the SingleGoodsExaminedGoods type, whatever args.Type is.
            tradeList.DbBind("wms.stockout.Sales.getSingleGoodsExamineDetail", args.PickOrderId, (int)StockoutOrder.OrderType.SingleGoodsExaminedGoods, selectedGoods.RecId());
        }

        [Command(Selector = "#mnu_print"), Click(Key = "#btn_print")]
        void OnPrint()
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
            // Printing runs from a 1 ms timer, after the click handler has returned.
            Window.SetTimeout(delegate
            {
                PrintOrders();
            }, 1, false);
        }

        private void PrintOrders()
        {
            // Example: checked rows (stockout 11, logistics 3), (12, 5) and (13, 3) give {3: [11,
            // 13], 5: [12]}, which leads to two PrintOrders calls. Rows without a logistics_id are
            // grouped under 0.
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
                string e = BatchPrintUtils.PrintOrders(this, printContext, repaint, BatchType.ONCE_ONE, new BatchPrintUtils.SomeStockoutAdapter(stockout_list, logisticsId, tradeList), null, false, true, string.Empty, 0, 0, false);
                // The first error text is shown and the remaining groups are not printed.
                if (e != null)
                {
                    Alert(e);
                    return;
                }
            }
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
            // This local hides the window's args field; the reason dialog fills ReasonID,
            // RevertToType and IsReleaseReserve.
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
        }

        void MakeStockoutOrderRevert(List<int> orders, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            // The returned list holds one row per order that failed; the first call passes no
            // force password.
            IList ret = DB.Call("wms.stockout.Sales.revertToCheck", orders, reasonId, forcePwd, revertToType, isReleaseReserve) as IList;
            // Refreshed before any error list is shown, so reverted orders drop out whether or not
            // some failed.
            tradeList.DbRefresh();
            if (ret.Count == 0)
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
                // Each failing call reassigns errorWin to the window returned by
                // ErrorListWindow.Show.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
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
                    Rows = ret,
                    Buttons = buttons,
                    Click = delegate (Window self, string btnSource)
                    {
                        List<int> selectedErrRows = self.Q("#error_list").SelectedRowsId(true);
                        if (selectedErrRows.Count == 0)
                        {
                            self.Alert("选择要驳回的订单");
                            return;
                        }
                        // If the password prompt is cancelled, doRevert becomes false and nothing
                        // is sent.
                        string forcePwd2 = GetForceRevertPwd();
                        if (!doRevert)
                        {
                            return;
                        }
                        // The recursive call reuses this call's reason, revert type and release
                        // flag, so a forced revert keeps the options chosen in the first dialog.
                        MakeStockoutOrderRevert(selectedErrRows, reasonId, forcePwd2, revertToType, isReleaseReserve);

                    }
                });
            }
        }


        protected string GetForceRevertPwd()
        {
            if (!forceRevertPwdOpen.HasValue)
            {
                forceRevertPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_revert_pwd");
            }
            // When the setting is off, doRevert is set and the string "1" is returned without a
            // prompt.
            if (!forceRevertPwdOpen.Value)
            {
                doRevert = true;
                return "1";
            }
            TextInput input = new TextInput
            {
                Title = "请输入强制驳回密码:",
                Password = true
            };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] {
                input
            }, null) == 1)
            {
                doRevert = true;
                return input.Value;
            }
            // Cancelling the prompt clears doRevert and returns an empty string.
            doRevert = false;
            return string.Empty;
        }

        private void HideErrorList()
        {
            if (this.errorWin != null)
            {
                this.errorWin.Hide();
            }
        }
    }
}
