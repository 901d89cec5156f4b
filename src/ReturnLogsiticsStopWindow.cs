/*
 * Processes returned packages. It lists stock-out orders found by query or by imported logistics
 * numbers, and shows the detail and trade list of the checked one. It then stocks the selected
 * ones back in with batchReturnLogisticsStop. The print path also stocks them in, then prints one
 * trade from the trade list grouped by logistics, picks it against the first stock-out order and
 * consigns it. The chosen position type is stored in local config and restored on the next load.
 * printContext is shared between the print settings and the actual printing.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(Title = "退回件批量入库", View = "stock/stock_in/sales_refund/return_logistics_stop.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 640)]
    class ReturnLogsiticsStopWindow : BaseWindow<int> {
        /// <summary>
        /// Read from config in OnClickSearch. When true, an imported-number search also sends the
        /// current form fields.
        /// </summary>
        private bool usePageParam = false;
        protected ErrorListWindow errorWin = null;
        private BatchPrintUtils.BatchPrintContext printContext;

        [Bind("#trade_list")]
        private Element tradeList;

        public ReturnLogsiticsStopWindow()
            : base() {
        }

        protected override void OnLoad() {
            // The print context is fetched under the return_logistics key, the same key the
            // settings dialog receives as sendbill.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("return_logistics");
            int defaultType = LDB.Cfg.Get("return_logistics_stop_position_type", 0);
            Q("#position_type").SetValue(defaultType);
            OnClickSearch();
            if (LDB.Cfg.Get("trade_list_show", false)) {
                // The trade list container is shown when the remembered setting is on and the
                // switch is still true. The switch is set to false in that case.
                if (Q("#trade_list_switch").BoolValue) {
                    Q("#trade_list_switch").SetValue(false);
                    Q("#trade_list_container").SetStyleAttr("display", "block");
                }
            }
        }

        [SelectChanged("#return_warehouse")]
        private void OnWarehouseChanged() {
            int wid = Q("#return_warehouse").IntegerValue;
            // Choosing -1 as the return warehouse changes #position_type's disabled state in the
            // opposite way from any other warehouse. Any other warehouse also resets it to 0.
            if (wid == -1) {
                Q("#position_type").SetState(0, ElementState.STATE_DISABLED);
            }
            else {
                Q("#position_type").SetValue(0);
                Q("#position_type").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            var QueryParams = this.ToQueryParam();
            Q("#stockout_order_list").DbPageBind("wms.stockout.Sales.returnLogisticsStopQuery", QueryParams, null);
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            // After a new search, the detail area is refreshed for whatever row is checked, or
            // cleared when none is.
            OnClickStockOrderList();
        }

        [MouseClick("#btn_search_by_logisticsnos")]
        private void OnClickSearchByTradenos(Element e) {
            var param = new ExcelColumnImportParams() { Title = "导入物流单号", ColumnName = "物流单号", MaxCharCount = 39, MaxRowCount = 1000 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                // Without usePageParam, the imported logistics numbers are the only filter sent.
                Dictionary<string, object> queryParams = usePageParam ? this.ToQueryParam() : new Dictionary<string, object>();
                Q("#stockout_order_list").DbPageBind("wms.stockout.Sales.returnLogisticsStopQuery", queryParams, param.ColumnData);
            }
        }

        [ButtonStateChanged("#trade_list_switch")]
        private bool OnTradeListShow(Element e) {
            // Only a switch value of false stores anything, and what it stores is true. A value of
            // true returns early without saving.
            if (e.BoolValue) {
                return false;
            }
            LDB.Cfg["trade_list_show"] = !e.BoolValue;
            return false;
        }

        [ClickTR("#stockout_order_list")]
        private void OnClickStockOrderList() {
            Q("#error_tip").SetValue(string.Empty);
            var e = Q("#stockout_order_list>tr:checked");
            if (e == null) {
                Q("#stockin_order_detail_list").ListViewClear();
                return;
            }

            var stockoutId = e.RecId();
            Q("#stockin_order_detail_list").DbBind("wms.stockout.Sales.returnLogisticsStopDetailQuery", stockoutId);

            // A failure loading the trade list is shown in red in #error_tip instead of
            // propagating, so the stock-out details stay visible.
            try {
                tradeList.DbBind("wms.stockout.Sales.fetchOrdersByReturnStockoutId", stockoutId);
            }
            catch (Exception ex) {
                Element tipElement = Q("#error_tip");
                tipElement.SetValue(ex.Message);
                tipElement.SetStyleAttr("color", "red");
            }
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            List<int> idList = Q("#stockout_order_list").SelectedRowsId();
            if (idList.Count == 0) {
                this.Alert("请选择需要退回的订单");
                return;
            }
            object position_type = Q("#position_type").GetValue();
            // The chosen position type is saved to local config before the call, so OnLoad
            // restores it next time even if the call reports failures.
            LDB.Cfg["return_logistics_stop_position_type"] = position_type;
            IList rows = null;
            // The batch call runs inside a DB.Protect scope opened with true and 300000.
            using (DB.Protect(true,300000)) {
                rows = (IList)DB.Call("wms.stockout.Sales.batchReturnLogisticsStop", idList, position_type, Q("#return_warehouse").IntegerValue);
            }
            // Any returned rows are failures, shown by logistics number and reason, and the window
            // stays open. An empty or null result closes the dialog with 1.
            if (rows != null && rows.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = "退回失败列表", 
                    Head = new TupleList() {
                        {"no", "物流单号"},
                        {"error", "错误原因"},
                    },
                    Rows = rows
                });
            }
            else {
                this.Alert("操作成功");
                EndDialog(1);
            }
        }

        [Click("#btn_print")]
        private void OnClickPrint() {
            List<int> idList = Q("#stockout_order_list").SelectedRowsId();
            if (idList.Count == 0) {
                this.Alert("请选择需要打印的出库单");
                return;
            }
            // Exactly one trade must be selected, because the pick call later uses only its id.
            List<int> someIdList = tradeList.SelectedRowsId();
            if (someIdList.Count == 0) {
                this.Alert("请选择需要打印的出库单");
                return;
            }
            if (someIdList.Count > 1) {
                this.Alert("只能打印一个出库单信息");
                return;
            }
            int returnWid = Q("#return_warehouse").IntegerValue;
            // The print path is only allowed when the return warehouse is -1.
            if (returnWid != -1) {
                this.Alert("使用该功能时入库仓库必须为发出仓库");
                return;
            }

            // Only the first selected stock-out order is checked for weak serial numbers.
            bool containsWeakSn = (bool)DB.Call("wms.stockout.Sales.checkStockoutOrderContainsWeakSn", idList[0]);
            if (containsWeakSn) {
                this.Alert("出库单中包含弱序列号的货品,不能打印物流单");
                return;
            }
            if (!Confirm("点击该按钮将对退回包裹进行入库，并将选中的同结构出库单打印出库，是否执行该操作？")) {
                return;
            }
            object position_type = Q("#position_type").GetValue();
            LDB.Cfg["return_logistics_stop_position_type"] = position_type;
            // Unlike the save path, this call is not wrapped in DB.Protect. The stock-in is done
            // before printing, so a failed print leaves the return processed but skips the pick
            // and consign steps.
            IList rows = (IList)DB.Call("wms.stockout.Sales.batchReturnLogisticsStop", idList, position_type, returnWid);
            if (rows != null && rows.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = "退回失败列表",
                    Head = new TupleList() {
                        {"no", "物流单号"},
                        {"error", "错误原因"},
                    },
                    Rows = rows
                });
            }
            else if (print()) {
                int someId = someIdList[0];
                int stockId = idList[0];
                // The single trade id is picked against the first selected stock-out order, then
                // consigned. Afterwards all lists and the logistics number filter are cleared.
                DB.Call("wms.stockout.SalesPick.returnLogisticsQuickPickOrder",someId,stockId);
                DB.Rows("wms.stockout.Sales.consign", someIdList, string.Empty);
                this.Alert("操作成功");
                Q("#stockout_order_list").Clear();
                Q("[qp=logistics_no]").SetValue(string.Empty);
                Q("#stockin_order_detail_list").Clear();
                tradeList.Clear();
            }
        }

        private bool print() {
            // Re-checks the trade selection before any print job is started.
            int count = tradeList.SelectedRowsId().Count;
            if (count == 0) {
                this.Alert("请选择要打印的单据");
                return false;
            }
            bool result = PrintOrders();
            return result;
        }

        [Click("#btn_setting")]
        private void OnClickSetting() {
            StockoutSalesPostPrintSettingParams param = new StockoutSalesPostPrintSettingParams();
            param.sendbill = "return_logistics";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, param);
            // The shared print context is cleared after the settings dialog closes, whatever the
            // dialog returned.
            this.printContext.Clear();
        }

        bool PrintOrders() {
            // 按物流方式分组,打印物流单。
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            // Checked rows that are visible and not headers are grouped by logistics_id. Example:
            // rows A and B with logistics 5 and row C with logistics 7 give {5: [A, B], 7: [C]}.
            tradeList.ForEach(trade => {
                var tradeId = trade.RecId();
                var logisticId = trade.GetData("logistics_id", 0);
                List<int> stockout2List;
                if (!logistics2Stockout2Map.ContainsKey(logisticId)) {
                    stockout2List = new List<int>();
                    logistics2Stockout2Map.Add(logisticId, stockout2List);
                }
                else {
                    stockout2List = logistics2Stockout2Map[logisticId];
                }
                stockout2List.Add(tradeId);
            }, "tr:checked:not([hidden]):not(.header)");


            // Each logistics group is printed separately. The first non-null result string is
            // shown as an alert and stops the loop, so later groups are not printed.
            foreach (var item in logistics2Stockout2Map) {
                var logisticsId = item.Key;
                var tradeIds = item.Value;
                var result = BatchPrintUtils.PrintOrders(this, printContext, false, 1, new BatchPrintUtils.SomeStockoutAdapter(tradeIds, logisticsId, tradeList), null, true, true, string.Empty, 0, 0);
                if (result != null) {
                    this.Alert(result);
                    return false;
                }
            }
            return true;
        }
    }
}
