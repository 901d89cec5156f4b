/*
 * Shows a popup list of records that failed to sync for the tid passed in as a window parameter,
 * and lets the user resync them or mark them as needing no sync. The search binds the grid to a
 * paged database query chosen by the sync_fail_type selector, and it runs once on load and again
 * on the search button. Both menu commands send the selected row ids to a database procedure, then
 * refresh the grid with its current binding.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/sales_refund/stockin_sync_fail_refund.html",
        Title = "回传失败退换单", Style = Style.WS_POPUP, Width = 900, Height = 600)]
    class StockinSyncFailRefundWindow : BaseWindow<int>
    {
        ErrorListWindow errorWin;

        public StockinSyncFailRefundWindow() : base() { }

        /// <summary>
        /// Runs the search right away, so the list fills on open using the selector's initial
        /// value.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// 查找退换单
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            int sync_fail_type = Q("#sync_fail_type").IntegerValue;
            string tid = QP("tid").StringValue;
            // Only type 6 has a query here; any other selector value leaves the grid's current
            // binding and rows untouched.
            if (sync_fail_type == 6)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.queryFxStockinFail", tid);
            }
        }

        /// <summary>
        /// 重新回传
        /// </summary>
        [Command("#mnu_resync")]
        void OnCommandResync()
        {
            int sync_fail_type = Q("#sync_fail_type").IntegerValue;
            if (sync_fail_type == 6)
            {
                var selected = Q("#refund_list").SelectedRowsId();
                if (selected.Count == 0)
                {
                    Alert("请选择重新回传记录");
                    return;
                }
                // All selected ids go to the procedure as one list, so a single call handles the
                // batch; DbRefresh then re-runs the query bound in OnClickSearch.
                DB.Call("aftersales.refund.RawRefund.resyncFenxiaoStockin", selected);
                Q("#refund_list").DbRefresh();
            }
        }

        /// <summary>
        /// 标记为无需同步
        /// </summary>
        [Command("#mnu_set_handled")]
        void OnCommandSetHandled()
        {
            var selected = Q("#refund_list").SelectedRowsId();
            if (selected.Count == 0)
            {
                Alert("请选择退换单");
                return;
            }
            // The empty-selection check comes first, so the user is never asked to confirm
            // nothing; declining the prompt returns before the database call.
            if (!Confirm("标记无需同步后将无法再次回传，是否继续？"))
            {
                return;
            }
            DB.Call("aftersales.refund.RawRefund.stockinSetHandled", selected);
            Q("#refund_list").DbRefresh();
        }

    }
}
