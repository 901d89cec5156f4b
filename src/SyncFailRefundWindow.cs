/*
 * Shows a popup list of refund records that failed to sync for the tid window parameter. The
 * integer value of a selector picks which failure query fills the grid and which database
 * procedure each menu command calls. Searching runs on load and on the search button, and the
 * popup menu shows the remark item only for type 4. The commands read the selector when clicked,
 * not the type the grid was last bound with. Remark failures open an error list window, which is
 * kept in a field so that unloading this window closes it.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "aftersales/refund/sync_fail_refund.html",
        Title = "回传失败退换单", Style = Style.WS_POPUP, Width = 900, Height = 600)]
    class SyncFailRefundWindow : BaseWindow<int>
    {
        ErrorListWindow errorWin;

        public SyncFailRefundWindow() : base() { }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        /// <summary>
        /// Closes the error list opened by the remark command, if one was shown, so it does not
        /// outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// 弹出菜单前 按回传失败类型显示或隐藏回传备注菜单
        /// </summary>
        [UpdatePopupUI("#refund_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Runs each time the menu is about to pop up, so the remark item follows the
            // selector's current value rather than its value at load.
            var sync_fail_type = Q("#sync_fail_type").IntegerValue;
            if (sync_fail_type != 4)
            {
                // 回传备注菜单
                Q("#mnu_resync_remark").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#mnu_resync_remark").SetStyleAttr("display", "block");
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
            // Types 1, 4, 6, 7, 8 and 9 each bind their own paged query with the tid as its one
            // argument; any other value leaves the grid as it was.
            if (sync_fail_type == 1)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.querySyncFail", tid);
            }
            else if (sync_fail_type == 4)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.querySyncRemarkFail", tid);
            }
            else if (sync_fail_type == 6)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.queryFxStopWaitFail", tid);
            }
            else if (sync_fail_type == 8)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.queryFxRefundCancelFail", tid);
            }
            else if (sync_fail_type == 7)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.queryFenxiaoSettleFail", tid);
            }
            else if (sync_fail_type == 9)
            {
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.queryStockinFail", tid);
            }
        }

        /// <summary>
        /// 重新回传
        /// </summary>
        [Command("#mnu_resync")]
        void OnCommandResync()
        {
            int sync_fail_type = Q("#sync_fail_type").IntegerValue;
            if (sync_fail_type == 1)
            {
                // Type 1 resyncs by platform and oid instead of by row id. Each checked data row
                // gives one dictionary: its platform_id data attribute (defaulting to 0) and the
                // text of its oid field.
                List<Dictionary<string, object>> platformOidList = new List<Dictionary<string, object>>();
                Q("#refund_list").ForEach(e =>
                {
                    var platform_id = e.GetData("platform_id", 0);
                    var oid = e.Field("oid").StringValue;
                    Dictionary<string, object> model = new Dictionary<string, object>();
                    model["platform_id"] = platform_id;
                    model["oid"] = oid;
                    platformOidList.Add(model);
                }, "tr:not(.header):checked");
                // The row filter skips the header and keeps only checked rows, so an empty list
                // means no data row was checked and the call is skipped.
                if (platformOidList.Count == 0)
                {
                    Alert("请选择退换单");
                    return;
                }

                DB.Call("aftersales.refund.RawRefund.resync", platformOidList);
                Q("#refund_list").DbRefresh();
            }
            else if (sync_fail_type == 7)
            {
                // Type 7 reads the selected ids as longs and calls a procedure in the fenxiao
                // module, unlike the other types here.
                var selected = Q("#refund_list").SelectedLongRowsId();
                if (selected.Count == 0)
                {
                    Alert("请选择重新回传记录");
                    return;
                }
                DB.Call("fenxiao.refund.Refund.resyncSettle", selected);
                Q("#refund_list").DbRefresh();
            }
            else if (sync_fail_type == 6)
            {
                var selected = Q("#refund_list").SelectedRowsId();
                if (selected.Count == 0)
                {
                    Alert("请选择重新回传记录");
                    return;
                }
                DB.Call("aftersales.refund.RawRefund.resyncFenxiaoStockin", selected);
                Q("#refund_list").DbRefresh();
            }
            else if (sync_fail_type == 8)
            {
                var selected = Q("#refund_list").SelectedRowsId();
                if (selected.Count == 0)
                {
                    Alert("请选择重新回传记录");
                    return;
                }
                DB.Call("aftersales.refund.RawRefund.resyncFenxiaoRefundCancel", selected);
                Q("#refund_list").DbRefresh();
            }
            else if (sync_fail_type == 9)
            {
                var selected = Q("#refund_list").SelectedRowsId();
                if (selected.Count == 0)
                {
                    Alert("请选择重新回传记录");
                    return;
                }
                DB.Call("aftersales.refund.RawRefund.resyncStockin", selected);
                Q("#refund_list").DbRefresh();
            }
        }

        /// <summary>
        /// 回传备注
        /// </summary>
        [Command("#mnu_resync_remark")]
        void OnCommandResyncRemark()
        {
            int sync_fail_type = Q("#sync_fail_type").IntegerValue;
            // The type is checked again here, so the remark procedure runs only for type 4,
            // whatever the menu showed.
            if (sync_fail_type != 4)
            {
                return;
            }
            {
                var selected = Q("#refund_list").SelectedRowsId();
                if (selected.Count == 0)
                {
                    Alert("请选择要回传的原始单");
                    return;
                }
                // The procedure returns a list of failed rows. A null or empty result opens no
                // window; otherwise the rows are shown with order_no and error columns, keyed by
                // order_id.
                IList result = (IList)DB.Call("aftersales.refund.RawRefund.resyncRemark", selected);
                if (result != null && result.Count > 0)
                {
                    // The window is stored in errorWin so OnUnload can close it; a later failing
                    // call replaces the reference.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "备注回传失败",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "原始单号" }, { "error", "错误原因" } },
                        Rows = result
                    });
                }
                // The refresh runs whether or not errors came back.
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
            if (!Confirm("标记无需同步后将无法再次回传，是否继续？"))
            {
                return;
            }

            // Unlike the other commands, this one reads the type only after the selection and
            // confirmation checks. Types 6 and 8 use the stockin procedure, and every other value,
            // including 1, 4, 7 and 9, uses setHandled.
            int sync_fail_type = Q("#sync_fail_type").IntegerValue;
            if (sync_fail_type == 8 || sync_fail_type == 6)
            {
                DB.Call("aftersales.refund.RawRefund.stockinSetHandled", selected);
                Q("#refund_list").DbRefresh();
            }
            else
            {
                DB.Call("aftersales.refund.RawRefund.setHandled", selected);
                Q("#refund_list").DbRefresh();
            }
        }

    }
}
