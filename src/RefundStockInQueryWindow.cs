/*
 * Main window for refund stock-in orders. It pages the order list and shows the checked order's
 * detail tabs. It also runs batch status actions from buttons and the context menu, plus printing,
 * export, the sync-fail count and the adjusted-quantity editor. OnLoad sets the detail API through
 * LoadPlugin before the tabs are attached. Row clicks route through BindTab into OnBindTab, which
 * picks the API for the open tab. Single rows or selected rows are rebound after an edit so the
 * list stays current without a full search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control {
    /// <summary>
    /// 退货入库记录
    /// </summary>
    [Window(View = "stock/stock_in/sales_refund/refund_stockin_query.html", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_SYSMENU, Title = "退货入库管理", Width = 700, Height = 350)]
    class RefundStockInQueryWindow : StockInQueryEditableWindow {
        /// <summary>
        /// 查询入库单明细接口
        /// </summary>
        private string stockInDetailApi = "wms.stockin.Base.getDetail";

        public RefundStockInQueryWindow() : base() {
        }

        protected override void OnLoad() {
            // With sys_not_show_bigdata_onload true, the order list is only attached to its API
            // and stays empty until a search. Otherwise it searches at once.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                Q("#stockin_order_list").Xcall("attach", "wms.stockin.Refund.query");
            }
            else {
                this.OnClickSearch();
            }
            // The 10 ms delay lets the page finish loading before focus moves to the stock-in
            // number query field.
            Window.SetTimeout(() => {
                Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS);
            }, 10);

            // LoadPlugin must run before BindAttach, because it decides which detail API the
            // detail list is attached to.
            LoadPlugin();
            this.BindAttach(new Dictionary<string, string> { 
                { "#stockin_order_detail_list", stockInDetailApi },
                { "#stockin_order_log_list", "wms.StockLog.getInOutLog" },
                { "#note_list", "setting.CommonNote.queryByOrder" },
                { "#stock_goods_sn_detail_list", "wms.GoodsSN.getStockInDetailSnByStockinId" }
            });

            LoadLocalConfiguration();
            RefreshSyncFailNum();
        }

        private void LoadPlugin() {
            stockInDetailApi = "wms.stockin.Base.getDetail";
            // The setting must equal 1. With any other value, the adjusted-quantity menu and field
            // are hidden and the adjusted_num cells are removed from the header and template rows,
            // so the column cannot come back until the window is reopened.
            if (DB.Cfg.Get("wms_is_show_stockin_adjusted_num", 0) == 1) {
                Q("#mnu_stockin_adjust_num_edit").SetStyleAttr("display", "inline");
                Q("#stockin_adjusted_num_field").SetStyleAttr("display", "inline");
                stockInDetailApi = "wms.stockin.Base.getDetailWithAdjustedNum";
            }
            else {
                Q("#mnu_stockin_adjust_num_edit").SetStyleAttr("display", "none");
                Q("#stockin_adjusted_num_field").SetStyleAttr("display", "none");
                Q("#stockin_order_detail_list > tr > td[hf='adjusted_num']").Destroy();
                Q("#stockin_order_detail_list_temp > tr > td[field='adjusted_num']").Destroy();
            }
        }


        [Click("#btn_search")]
        private void OnClickSearch() {
            var QueryParams = this.ToQueryParam();
            // The status filter -2 is widened to the list "20,30" before querying. Any other
            // status value is passed through unchanged.
            if (QueryParams.ContainsKey("status")) {
                var status = QueryParams["status"].ToInteger();
                if (status == -2) {
                    QueryParams["status"] = string.Join(",", new int[] { 20, 30 });
                }
            }
            Q("#stockin_order_list").DbPageBind("wms.stockin.Refund.query", QueryParams);
            // A new search clears the note badge and re-attaches the note and SN lists, so they no
            // longer show data for a previously checked order.
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stock_goods_sn_detail_list").Xcall("attach", "wms.GoodsSN.getStockInDetailSnByStockinId");
        }

        private void LoadLocalConfiguration() {
            bool NotShowPic = LDB.Cfg.Get("refundstockin_goodspic_show", false);
            // The body gets the nopic attribute unless the local setting
            // refundstockin_goodspic_show is true.
            if (!NotShowPic) {
                Q("body").SetAttr("nopic", true);
            }
        }

        [ClickTR("#stockin_order_list")]
        private void OnClickStockOrderList() {
            var e = Q("#stockin_order_list>tr:checked");
            // With no checked row, only the note badge is cleared, and the bottom tabs keep
            // whatever they last showed.
            if (e == null) {
                Q("#note_count").SetValue(string.Empty);
                return;
            }

            var stockinId = e.RecId();
            var noteCount = e.GetData("note_count", 0);
            var refundid = e.GetData("src_order_id", 0);
            var flagId = e.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flagId);
            // A note count of 0 or less shows an empty badge instead of "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount + "" : string.Empty);
            // BindTab hands the stock-in id and the refund id from src_order_id to OnBindTab for
            // the open tab.
            this.BindTab("#bottom_tabs", OnBindTab, stockinId, refundid);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            // Switching tabs reruns the row-click handler so the newly opened tab binds to the
            // currently checked order.
            OnClickStockOrderList();
        }

        /// <summary>
        /// The detail tab uses stockInDetailApi, so it follows the adjusted-quantity choice made in
        /// LoadPlugin. The log and note tabs query through the window, not through el, and pass 30
        /// ahead of the stock-in id. After the refund info binds, masked fields are marked as
        /// fuzzy.
        /// </summary>
        private void OnBindTab(string name, Element el, int stockinId, int refundId) {
            switch (name) {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind(stockInDetailApi, stockinId);
                    break;
                case "refund_order_info":
                    el.Bind("aftersales.refund.Refund.get", refundId);
                    this.UpdatePhoneFuzzy();
                    break;
                case "stock_goods_sn_detail":
                    el.Q("#stock_goods_sn_detail_list").DbBind("wms.GoodsSN.getStockInDetailSnByStockinId", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
            }
        }

        private void UpdatePhoneFuzzy() {
            Element buyerNick = Q("#refund_order_info").Field("buyer_nick");
            var sBuyerNick = buyerNick.StringValue;
            // A value containing "*" gets an empty fuzzy attribute. OnShowPhone removes that
            // attribute again once the real value is fetched.
            if (sBuyerNick.Contains("*")) {
                buyerNick.SetAttr("fuzzy", string.Empty);
            }

            Element receiverName = Q("#refund_order_info").Field("receiver_name");
            var sReceiverName = receiverName.StringValue;
            if (sReceiverName.Contains("*")) {
                receiverName.SetAttr("fuzzy", string.Empty);
            }
        }

        [MouseUp("#buyer_nick,#receiver_name")]
        private void OnShowPhone(Element e, MouseArguments evt) {
            // Only a click on the field's icon triggers decryption. A click elsewhere in the field
            // does nothing.
            if (!evt.IsOnIcon) {
                return;
            }

            // The id comes from the tab_key attribute of the nearest refund_order_info ancestor. A
            // positive report value first requires the decrypt settings dialog.
            var report = DB.Call("sales.Decrypt.getDecryptReportInfo", "stockin", e.P("[name=refund_order_info]", 0).Attr("tab_key").ToInteger()).ToInteger();
            int decryptType = 0;
            int expireDate = 0;
            if (report > 0) {
                DecryptSettingParam param = new DecryptSettingParam();
                param.ReportType = report;
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param) == IDOK) {
                    decryptType = param.DecryptType;
                    expireDate = param.ExpireDate;
                }
                else {
                    // Cancelling the settings dialog aborts the fetch. When no dialog is needed,
                    // decryptType and expireDate stay 0.
                    return;
                }
            }
            var logNo = Utils.CallFxgEventId();
            var filterKey = e.Attr("field");
            // The field attribute of the clicked element names which value to unmask, so one
            // handler serves both buyer_nick and receiver_name.
            var phoneNo = (string)DB.Call("wms.stockin.Base.getUnFuzzyInfo", e.P("[name=refund_order_info]", 0).Attr("tab_key").ToInteger(), filterKey, decryptType, expireDate, logNo);
            e.SetValue(phoneNo).RemoveAttr("fuzzy");
        }

        [DblClickTR("#stockin_order_list")]
        private void OnDoubleClickList() {
            var e = Q("#stockin_order_list>tr:checked");
            // Uses the checked row's id. After the edit dialog returns OK, only that row is
            // refetched and rebound, not the whole list.
            var id = e.RecId();
            StockinOrderParams param = new StockinOrderParams(){ StockinOrderId = id };
            if (DoModal<SaleReturnStockInWindow, StockinOrderParams>(null, param) == IDOK) {
                RefreshStockinOrder(id);
            }
        }

        [Click("#btn_check")]
        [Command("#mnu_stockin_check")]
        private void OnClickCheck() {
            // Check, cancel, return-to-edit and submit all delegate to the base class batch
            // helpers, passing the API, a confirm text and an error-list title. Submit passes an
            // empty confirm text.
            BatchProcessCheck("wms.stockin.Refund.batchCheck", "确定审核入库单嘛?", "退货入库单审核失败列表");
        }

        [Command("#mnu_stockin_cancel")]
        private void OnClickStockinCancel() {
            BatchProcess("wms.stockin.Refund.batchCancel", "确定要取消入库单吗?", "退货入库单取消错误列表");
        }

        [Click("#btn_edit")]
        [Command("#mnu_stockin_edit")]
        private void OnClickStockinEdit() {
            BatchProcess("wms.stockin.Refund.returnEdit", "确定要返回编辑入库单吗?", "退货入库单返回编辑错误列表");
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        private void OnInitPopupMenu(Element e) {
            Element stockinOrderList = Q("#stockin_order_list>tr:checked");
            // Example: a checked row with status 30 enables edit and check and disables cancel and
            // submit. Status 20 does the reverse. Any other status disables all four. With no
            // checked row, the menu states are left as they were.
            if (stockinOrderList != null) {
                int status = Q("#stockin_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(status != 20, ElementState.STATE_DISABLED), "#mnu_stockin_cancel,#mnu_stockin_submit");
                e.ForEach(o => o.ChangeState(status != 30, ElementState.STATE_DISABLED), "#mnu_stockin_edit,#mnu_stockin_check");
            }
        }

        [Command("#mnu_stockin_submit")]
        private void OnStockinSubmit() {
            BatchProcess("wms.stockin.Refund.batchSubmit", string.Empty, "递交错误列表");
        }

        [Command("#mnu_add_remark")]
        private void OnClickAddRemark() {
            var ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                this.Alert("请选择退换单");
                return;
            }

            var input = new TextInput() { Title = "请输入追加备注:" };
            // Cancelling the input dialog or entering only whitespace leaves the orders unchanged.
            // The remark is trimmed before it is sent.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK) return;

            var addCount = input.Value.Trim();
            if (string.IsNullOrEmpty(addCount)) return;
            
            DB.Exec("wms.stockin.Refund.addRemark", ids, addCount);
            // Only the selected rows are refreshed after the remark is added.
            RefreshSelectedStockinOrder(ids);
        }

        public override void RefreshSelectedStockinOrder(List<int> ids, bool force=true) {
            // Rebinds just the given ids in place using the batch query keyed by stockin_id. The
            // list's own query API is passed along, and the force flag defaults to true.
            this.RebindSelected("#stockin_order_list", "wms.stockin.Refund.batchQuery", "stockin_id", ids, "wms.stockin.Refund.query", force);
        }

        /// <summary>
        /// Refetches one order by id and rebinds the matching tr with rec_id equal to that id.
        /// </summary>
        private void RefreshStockinOrder(int stockinId) {
            var row = DB.Row("wms.stockin.Refund.get", stockinId);
            Element ele = Q(string.Format("#stockin_order_list > tr[rec_id={0}]", stockinId));
            ele.Bind(row, "stockin_id", "wms.stockin.Refund.query");
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn) {
            var ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                this.Alert("请选择要打印的退货入库单");
                return;
            }
            // The sort type is read once here and captured by the lambda, so the print data uses
            // the value at the moment of the click.
            int sortType = Q("#print_stockin_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> printDataFunc = (template, orderIds, ext) => {
                return (IList)DB.Call("wms.stockin.Base.getSalesRefundStockinPrintData", orderIds, sortType);
            };
            var defalutLayout = true;
            // btn_print_more turns off the default layout. Both buttons otherwise share the same
            // print path.
            if (btn.Test("#btn_print_more")) {
                defalutLayout = false;
            }
            var printSuccess = PrintHelper.Print(this, "销退入库单", "sales_refund_stockin", ids, printDataFunc, defalutLayout);
            // A print log for the ids is written only when PrintHelper.Print reports success.
            if (printSuccess) {
                DB.Call("wms.StockLog.addPrintLog", ids, "打印销退入库单", 30);
            }
        }

        [Click("#btn_export")]
        private void OnClickExport() {
            this.DoModal("ExportRefundStockInWindow", null);
        }

        [Click("#btn_sync_fail")]
        private void OnQuerySyncFail() {
            DoModal<StockinSyncFailRefundWindow, int>(null, 0);
            // The badge is refreshed after the sync-fail dialog closes, whatever the dialog
            // returned.
            RefreshSyncFailNum();
        }

        protected void RefreshSyncFailNum() {
            Int64 num = DB.Call("aftersales.refund.RawRefund.getStockinSyncFailCount").ToInteger();
            // A count of 0 shows an empty badge.
            Q("#sync_fail_num").SetValue(num > 0 ? num + "" : string.Empty);
        }

        [MouseClick("#btn_search_refund_stockin_no,#btn_search_refund_logistics_no")]
        private void OnClickBatchSearch(Element e) {
            string columnName = "入库单号";
            string id_type = "1";
            string status = Q("[qp='status']").StringValue;
            string id = e.Attr("id");
            if (id == "btn_search_refund_logistics_no") {
                columnName = "物流单号";
                id_type = "2";
            }

            ExcelColumnImportParams param = new ExcelColumnImportParams();
            param.Title = "导入" + columnName;
            param.ColumnName = columnName;
            param.MaxRowCount = 1000;
            param.MaxCharCount = 39;
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                foreach (string item in param.ColumnData) {
                    // Any imported value longer than 40 characters stops the whole search with a
                    // warning, and nothing is queried.
                    if (item.Length > 40) {
                        Alert(columnName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }

                // Status -2 becomes "20,30" and -1 becomes empty, so -1 applies no status filter.
                // Only status and id_type are sent with the imported numbers, so other form
                // filters are ignored.
                if ("-2".Equals(status)) {
                    status = string.Join(",", new int[] {20, 30} );
                }
                else if ("-1".Equals(status)) {
                    status = string.Empty;
                }
                Q("#stockin_order_list").DbPageBind("wms.stockin.Refund.query", new Dictionary<string, object>() { { "status", status },{"id_type",id_type} }, param.ColumnData);
            }
        }

        [Click("#btn_package_return")]
        private void OnBtnPackageReturn(Element e) {
            int id = 0;
            // Opens the return-package window with 0. Nothing here depends on its result.
            if (DoModal<ReturnLogsiticsStopWindow, int>(null, id) != IDOK) {
                return;
            }
        }

        [Command("#mnu_stockin_adjust_num_edit")]
        private void OnClickEditAdjustedNum() {
            List<int> editRowsid = Q("#stockin_order_list").SelectedRowsId();
            if (editRowsid.Count == 0) {
                this.Alert("请选择入库单");
                return;
            }
            // Only the first selected order is edited, even if several rows are selected.
            int selectedRecId = editRowsid.First();

            if (DoModal<StockInDetailListEditWindow, int>(null, selectedRecId) != IDOK) {
                return;
            }

            // After a successful edit, the detail and log lists are refreshed so they show the new
            // adjusted quantities and the log entries.
            Q("#stockin_order_detail_list").DbRefresh();
            Q("#stockin_order_log_list").DbRefresh();
        }
    }
}
