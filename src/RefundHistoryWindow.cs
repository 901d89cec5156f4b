/*
 * Lists archived refund records and shows details of the selected one in bottom tabs. OnLoad
 * attaches each list control to its history query, runs the first search unless config turns this
 * off, and reads usePageParam. Searches go through hisQuery, either with the filter bar or with an
 * imported list of tids or trade numbers. Clicking a row, or expanding the tabs, rebinds the
 * active tab through OnBindTab using that row's ID. Unfiling sends the selected IDs to the server
 * and refreshes the list.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 售后管理-历史详情
    /// </summary>
    [Window(View = "aftersales/refund/refund_history.html", Title = "历史退换单", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 600, Height = 400)]
    class RefundHistoryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Decides whether the import searches also send the filter bar's values; it is read after
        /// the initial search in OnLoad and used only by those searches.
        /// </summary>
        private bool usePageParam;
        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                {"#swapout_list","aftersales.refund.HisRefund.hisQuerySwapGoodsAdapter"},
                {"#goods_list","aftersales.refund.HisRefund.getHisOrderAdapter"},
                {"#trade_list","aftersales.refund.HisRefund.getHisSalesTradeAdapter"},
                {"#sales_trade_swap_list","aftersales.refund.HisRefund.getHisSwapAdapter"},
                {"#detail_list","aftersales.refund.HisRefund.getHisAmountDetailAdapter"},
                {"#refund_log","aftersales.refund.HisRefund.getHisLog"},
                {"#task_list","oa.Task.getHisSalesReturn"},
                {"#apitrade_detail","aftersales.refund.HisRefund.getHisRawTradeAdapter"},
                {"#refund_list","aftersales.refund.HisRefund.hisQuery"},
                {"#note_list","setting.CommonNote.queryByOrder"},
                {"#fx_detail_list","aftersales.refund.HisRefund.getRefundRawTradeOrderExtend"}
            });
            // The initial search is skipped when sys_not_show_bigdata_onload is true.
            if (!LorreZo.Model.DB.Cfg.Get("sys_not_show_bigdata_onload", false))  ///查询大数据量默认加载功能
            {
                this.OnClickSearch();
            }
            usePageParam = LorreZo.Model.DB.Cfg.Get("batch_search_use_page_param", false);
        }
        //bind list to tabs
        [ClickTR("#refund_list>tr:not(.header)")]
        private void OnClickRefundList(Element tr = null)
        {
            // A null tr means the call came from the tab expand handler, so the checked row is
            // used; with no checked row, the tabs are left as they are.
            if (tr == null)
            {
                tr = this.Q("#refund_list > tr:checked");
            }
            if (tr == null)
            {
                return;
            }
            var notecount = tr.GetData("note_count", 0);
            // The note count is shown only when it is above 0, otherwise it is blanked.
            this.Q("#note_count").SetValue(notecount > 0 ? notecount.ToString() : string.Empty);
            // BindTab calls OnBindTab for the tab with its name, its element and this row's ID.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            this.OnClickRefundList();
        }

        private void OnBindTab(string name, Element el, int refundId)
        {
            // The tab name selects which control to bind; names not listed here bind nothing.
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("aftersales.refund.HisRefund.getHisOrderAdapter", refundId);
                    break;
                case "swapout_list":
                    el.Q("#swapout_list").DbBind("aftersales.refund.HisRefund.hisQuerySwapGoodsAdapter", refundId);
                    break;
                case "apitrade_detail":
                    el.Q("#apitrade_detail").DbBind("aftersales.refund.HisRefund.getHisRawTradeAdapter", refundId);
                    break;
                case "trade_list":
                    el.Q("#trade_list").DbBind("aftersales.refund.HisRefund.getHisSalesTradeAdapter", refundId);
                    break;
                case "sales_trade_swap_list":
                    // The swap list is bound only while a refund row is checked.
                    var refundSelected = this.Q("#refund_list > tr:checked");
                    if (refundSelected == null)
                    {
                        return;
                    }
                    el.Q("#sales_trade_swap_list").DbBind("aftersales.refund.HisRefund.getHisSwapAdapter", refundId);
                    break;
                case "detail_list":
                    el.Q("#detail_list").DbBind("aftersales.refund.HisRefund.getHisAmountDetailAdapter", refundId);
                    break;
                case "refund_log":
                    el.Q("#refund_log").DbBind("aftersales.refund.HisRefund.getHisLog", refundId);
                    break;
                case "task_list":
                    // The task and note lists pass the constant 12 ahead of the refund ID.
                    el.Q("#task_list").DbBind("oa.Task.getHisSalesReturn", 12, refundId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 12, refundId);
                    break;
                // The fx_detail tab binds the #fx_detail_list element.
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("aftersales.refund.HisRefund.getRefundRawTradeOrderExtend", refundId);
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#refund_list").DbPageBind("aftersales.refund.HisRefund.hisQuery", qp);
            // The note count is cleared because no row is selected after a new search.
            this.Q("#note_count").SetValue(string.Empty);
        }

        [MouseClick("#btn_search_by_tid")]
        private void OnClickSearchByTid(Element e)
        {
            var qps = new ExcelColumnImportParams() { Title = "导入原始单号", ColumnName = "原始单号" };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, qps) == IDOK)
            {
                // After the import dialog returns IDOK, the base parameters are the current
                // filters when usePageParam is set, or an empty set; search_by tells hisQuery
                // which column the imported values match.
                var pageQueryParam = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                pageQueryParam.Add("search_by", "tid");
                this.Q("#refund_list").DbPageBind("aftersales.refund.HisRefund.hisQuery", pageQueryParam, qps.ColumnData);
            }
        }

        [MouseClick("#btn_search_by_tradenos")]
        private void OnClickSearchByTradenos(Element e)
        {
            var qps = new ExcelColumnImportParams() { Title = "导入订单编号", ColumnName = "订单编号" };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, qps) == IDOK)
            {
                // Works like the tid search, but with imported trade numbers and search_by set to
                // tradenos.
                var pageQueryParam = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                pageQueryParam.Add("search_by", "tradenos");
                this.Q("#refund_list").DbPageBind("aftersales.refund.HisRefund.hisQuery", pageQueryParam, qps.ColumnData);
            }
        }

        /// <summary>
        ///反归档 
        /// </summary>
        [Htmlayout.Command("#mnu_unfile")]
        private void OnUnFile()
        {
            var rows = this.Q("#refund_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                this.Alert("请选择需要反归档的记录");
                return;
            }
            if (!this.Confirm("确定反归档所选中的记录？"))
            {
                return;
            }
            // The batch unfile runs inside a DB.Protect scope, which is disposed once the call
            // returns; the list is refreshed afterwards.
            using (LorreZo.Model.DB.Protect(true, 300000))
            {
                LorreZo.Model.DB.Call("aftersales.refund.HisRefund.batchRefundUnFile", rows);
            }
            this.Q("#refund_list").DbRefresh();
        }
    }
}
