/*
 * Lists cloud-warehouse documents, retries failed ones and exports the list. Retry checks every
 * checked row, sends the selected ids in one call, and then either shows the returned failures in
 * an error list window or reports success and refreshes. The error window reference is kept, so
 * unloading this window also closes it.
 */
using Htmlayout;
using LorreZo.Model;
using System.Collections;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(Title = "云仓单据查询",
           View = "statistic/sta_wms/wms_order_query.html",
            Style = Style.WS_OVERLAPPED,
            Width = 960,
            Height = 640)]
    class WmsOrderQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the latest error list window. Each retry with failures replaces the reference, and
        /// OnUnload closes whichever window it points to.
        /// </summary>
        private ErrorListWindow errorWin = null;

        protected override void OnLoad() 
        {
            Q("#wms_order_list").Xcall("attach", "wms.StockCollect.wmsOrderQuery");
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(AppConst.RetOk);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                var qps = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#wms_order_list").DbPageBind("wms.StockCollect.wmsOrderQuery", qps);
            }
        }

        [Command("#menu_retry"), Click("#btn_retry")]
        void OnClickRetry()
        {
            var rowList = A("#wms_order_list > tr:checked");
            if (rowList.Count == 0)
            {
                Alert("请选择要重试的单据！", false, CommonUtils.DefaultCaption);
                return;
            }

            // If any single row fails a check, the whole retry stops, so nothing is sent for a
            // mixed selection.
            foreach(var Element in rowList)
            {
                if (!"失败".Equals(Element.GetData("status", string.Empty)))
                {
                    Alert("请选择失败状态的单据！", false, CommonUtils.DefaultCaption);
                    return;
                }

                // The order_type value must contain .1. or .2.; other types are refused.
                if (!(Element.GetData("order_type", string.Empty).Contains(".1.") || Element.GetData("order_type", string.Empty).Contains(".2.")))
                {
                    Alert("仅能对ERP发起的推送或取消操作进行重试！", false, CommonUtils.DefaultCaption);
                    return;
                }
            }

            var ids = Q("#wms_order_list").SelectedRowsId(false);
            // A non-empty result is shown as rows with order_no and error columns.
            var retList = (IList)DB.Call("wms.StockCollect.wmsRetry", ids);

            if (retList != null && retList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "重试失败原因",
                    Head = new CommonUtil.TupleList {
                    { "order_no", "业务单号/源单号" },
                    { "error", "错误原因" }
                },
                    Rows = retList
                });
            }
            else
            {
                // The list is refreshed only on full success; after failures it keeps the rows as
                // they were.
                Alert("重试操作完成！", false, CommonUtils.DefaultCaption);
                Q("#wms_order_list").DbRefresh();
            }
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            ExportListView("#wms_order_list", false);
        }
    }
}
