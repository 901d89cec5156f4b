/*
 * Runs a refund logistics register: a list window that filters records by date and other search
 * fields, binds paged results from named database queries, and lets the user enable or disable
 * rows, set flags and edit remarks, plus a small dialog that edits one remark. Each change is
 * written with DB.Call. Afterwards the code either rebinds one row through RefreshTr, or clears
 * the list and reruns the current search through RefreshSelectedStockinOrder. That keeps the grid
 * matching the stored data, and every reload reuses the search bar's current values.
 */
namespace LorreZo.Control {
    using Control;
    using Htmlayout;
    using Model;
    using System;
    using System.Collections.Generic;
    using Service;
    using System.Linq;
    using CommonUtil;

    /// <summary>
    /// Main register window; new entries are made in RefundLogisticsEditWindow and the whole list
    /// is reloaded when it closes.
    /// </summary>
    [Window(Title = "退货物流登记", View = "stock/stock_in/sales_refund/refund_logistics_mgr.html",
     Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    internal class RefundLogisticsWindow : BaseWindow<object> {
        protected override void OnLoad() {
            //初始化查询条件时间段
            DateTime now = Session.Now;
            // The default range runs from 30 days before today, with no time part, up to the last
            // second of today. Both values are also kept in a defval attribute on their fields.
            var end_date = now.ToString("yyyy-MM-dd 23:59:59");
            Q("#end_date").SetValue(end_date).SetAttr("defval", end_date);
            var start_date = now.AddDays(-30).ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(start_date).SetAttr("defval", start_date);
            // Registers the paging query on the list; rows are bound only when OnClickSearch runs.
            Q("#refund_logistics_list").Xcall("attach", "wms.stockin.RefundLogistics.query");
        }

        //查询处理
        [Click("#btn_search")]
        void OnClickSearch() {
            // Gathers every [qp] field inside .flat_bar into one name/value map, which both the
            // list query and the package count below use.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            if (param.ContainsKey("stockin_status")) {
                // The status value -2 is expanded into the comma list "20,30" before querying; any
                // other status value is passed through unchanged.
                if (param["stockin_status"].ToInteger() == -2) {
                    param["stockin_status"] = string.Join(",", new[] { 20, 30 });
                }
            }
            Q("#refund_logistics_list").DbPageBind("wms.stockin.RefundLogistics.query", param);
            // The total package count comes from a separate query on the same filters; the cast
            // expects the call to return an int.
            var totalPackage = (int)DB.Call("wms.stockin.RefundLogistics.queryPackageNum", param);
            Q("#total_package").SetValue(totalPackage, true);
        }

        //物流单号查询
        [MouseClick("#btn_search_by_logistics")]
        void OnClickSearchByLogistics(Element e) {
            //导入物流单号窗口
            var excel = new ExcelColumnImportParams() {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxRowCount = 3000
            };
            // The import dialog fills excel.ColumnData with up to 3000 numbers. Only a result of 1
            // rebinds the list, with empty filters and the imported numbers as the extra argument,
            // so the date range and the other search fields do not apply here.
            var rslt = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, excel);
            if (rslt == 1) {
                Q("#refund_logistics_list").DbPageBind("wms.stockin.RefundLogistics.query", new Dictionary<string, object>(), excel.ColumnData);
            }
        }

        //气泡事件
        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e) {
            // The disable entry is disabled when the checked row has a non-zero is_disabled; with
            // no checked row the menu keeps its current state.
            if (Q("#refund_logistics_list>tr:checked") != null) {
                var disable = Q("#refund_logistics_list>tr:checked").GetData("is_disabled", 0).ToInteger();
                e.ForEach(o => o.ChangeState(disable != 0, ElementState.STATE_DISABLED), "#mnu_disable");
            }
        }

        /// <summary>
        /// 定义刷新订单行
        /// </summary>
        protected void RefreshTr(int recId)
        {
            // Reloads one record by id and rebinds only the tr with that rec_id, leaving the other
            // rows untouched.
            var row = DB.Row("wms.stockin.RefundLogistics.get", recId);
            var tr = Q(string.Format("#refund_logistics_list > tr[rec_id={0}]", recId));
            tr.Bind(row, "rec_id", "wms.stockin.RefundLogistics.query");
        }

        //相应气泡菜单事件：开启
        [Command("#mnu_enable")]
        void updateEnable() {
            var tr = Q("#refund_logistics_list").SelectedRow();
            if (tr == null) {
                return;
            }
            // Only a row whose is_disabled is exactly 1 is re-enabled; any other row is left as it
            // is, with no message.
            if (tr.GetData("is_disabled", 0) == 1) {
                DB.Call("wms.stockin.RefundLogistics.updateDisableEnable", 0, tr.RecId());
                RefreshTr(tr.RecId());
            }
        }
        //相应气泡菜单事件：禁用
        [Command("#mnu_disable")]
        void updateDisabled() {
            var currentTr = Q("#refund_logistics_list >tr:checked ");
            if (currentTr == null) {
                return;
            }
            var reId = currentTr.RecId();
            // A row is disabled only when it is enabled and has no refund_no, so an already
            // disabled row also ends up in the alert branch.
            if (currentTr.GetData("is_disabled", 0) == 0 && string.IsNullOrEmpty(currentTr.Field("refund_no").StringValue)) {
                DB.Call("wms.stockin.RefundLogistics.updateDisableDisable", 1, currentTr.RecId());
                RefreshTr(reId);
            } else {
                Alert("存在正在使用的物流单");
            }
        }

        //入库标志
        [Click("#btn_flag")]
        protected void OnClickFlag() {
            // After the flag dialog closes, the flag dropdown and the flag context menu are
            // reloaded so that added or renamed flags appear in both.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.REFUND_LOGISTICS);
            Q("#refund_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// 录入退入物流
        /// </summary>
        [Click("#btn_new")]
        void OnClickAdd() {
            if (DoModal<RefundLogisticsEditWindow, int>(null, 0) == IDOK) {
            }
            // The list is reloaded whatever the edit window returns, because its auto-save may
            // already have stored entries.
            RefreshSelectedStockinOrder();

        }

        /// 标记功能
        [SelectChanged("#refund_flag")]
        [Command("#mnu_chg_flag > li")]
        protected void OnChgFlag(Element e) {
            // Shared by the flag dropdown and the menu items; choosing a dropdown option marked
            // unuse resets the dropdown to 0 without changing any row.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0);
                return;
            }

            var recIdList = Q("#refund_logistics_list").SelectedRowsId(false); //获取选中的行
            var selectCount = recIdList.Count;
            if (selectCount == 0) {
                Alert("请选择要修改的订单");
                return;
            }
            if (!Confirm("确定要修改标记吗?")) {
                return;
            }
            // A menu item carries the flag id in its value attribute, the dropdown in its current
            // value. For example, an li with value 3 writes flag 3 to every selected row.
            var flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Call("wms.stockin.RefundLogistics.changeFlag", recIdList, flagId);
            RefreshSelectedStockinOrder();
        }

        //单击行时同步显示该行的标记
        [ClickTR("#refund_logistics_list")]
        private void OnClickStockOrderList() {
            var select = Q("#refund_logistics_list>tr:checked");
            if (select == null || !select.IsValid()) {
                return;
            }
            // Keeps the flag dropdown in step with the clicked row, so a change made there starts
            // from that row's current flag.
            var ogFlagId = select.GetData("flag_id", 0);
            Q("#refund_flag").SetValue(ogFlagId);
        }

        /// <summary>
        /// 刷新选中物流退货订单
        /// </summary>
        public void RefreshSelectedStockinOrder() {
            var refund_logistics = Q("#refund_logistics_list");
            // Reruns OnClickSearch with the current search values, so the whole filtered list is
            // reloaded, not only the selected rows.
            refund_logistics.Clear();
            OnClickSearch();
        }

        /// <summary>
        /// 触发修改备注事件
        /// </summary>
        [Command("#mnu_update_remark")]
        void OnCommandUpdateRemark(Element e) {
            var id = Q("#refund_logistics_list").SelectedRow();
            if (id == null) {
                Alert("请选择订单");
                return;
            }
            var args = new TradeRemarkParams() {
                TradeId = id.RecId(),
                Remark = id.Field("remark").StringValue
            };
            // The dialog writes the remark itself; the list is reloaded only when it returns IDOK.
            if (DoModal<LogisticsRemarkWindow, TradeRemarkParams>(null, args) == IDOK) {
                RefreshSelectedStockinOrder();
            }
        }
    }




    /// <summary>
    /// 修改备注窗口
    /// </summary>
    [Window(View = "common/note.html", Title = "修改备注", Width = 600, Height = 400,
     Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX)]
    internal class LogisticsRemarkWindow : BaseWindow<TradeRemarkParams> {

        /// <summary>
        /// Fills the editor with the remark passed in by the caller.
        /// </summary>
        protected override void OnLoad() {
            Q("#message").SetValue(args.Remark);
        }

        [Click("#btn_save")]
        void OnSave() {
            var message = Q("#message").StringValue;
            // Text longer than 255 characters is rejected and the dialog stays open; a null value
            // passes this check.
            if (message?.Length > 255) {
                Alert("备注长度超过了255个字符，请重新输入!");
                return;
            }
            // With a TradeId of 0 or less nothing is written, and the text goes back to the caller
            // only through args.Remark.
            if (args.TradeId > 0) {
                DB.Call("wms.stockin.RefundLogistics.changeRemark", args.TradeId, message);
            }
            args.Remark = message;
            EndDialog(1);
        }
    }
}
