/*
 * A modal picker for one JIT refund order. The list is searched with the query bar values merged
 * with the caller's args, and clicking a row shows its details below. OK or a double-click stores
 * the checked row's record id in args as orderId and closes the dialog with 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_refund_select.html",
        Style = Style.WS_OVERLAPPED,
        Title = "选择JIT退货单",
        Width = 1100, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    // 选择JIT退货单窗体
    internal class JitRefundSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // The detail list is attached to its procedure on load, before any row is clicked.
            Q("#refund_detail_list").Xcall("attach", "sales.jit.JitRefund.getRefundDetailByJitRefundNo");
            this.OnClickSearch();
        }

        /// <summary>
        /// 查询按钮事件
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> obj = this.ToQueryParam(".flat_bar", "[qp]");
            // The caller's args are merged into the query bar values, so the caller's filters are
            // applied to every search.
            IDictionary<string, object> queryObj = obj.Merge(this.args);
            Q("#refund_list").DbPageBind("sales.jit.JitRefund.queryRefundList", queryObj);
        }

        

        /// <summary>
        /// 单击行的时候显示退货明细
        /// </summary>
        [ClickTR("#refund_list")]
        private void OnSelectOrderList()
        {
            Element order = this.Q("#refund_list>tr:checked");
            if (null == order)
            {
                return;
            }
            string jitRefundNo = order.GetData("jit_refund_no",string.Empty);
            this.Q("#refund_detail_list").DbPageBind("sales.jit.JitRefund.getRefundDetailByJitRefundNo", jitRefundNo);
        }

        /// <summary>
        ///  确定按钮事件，以及双击事件处理
        /// </summary>
        [Click("#btn_ok"), DblClickTR("#refund_list")]
        private void OnSelectedDClick()
        {
            Element list = this.Q("#refund_list > tr:checked");
            if (null == list)
            {
                Alert("请选择JIT退货单");
                return;
            }
            // args is cleared first, so after OK the caller finds only orderId in it, not the
            // filters it passed in.
            this.args.Clear();
            this.args["orderId"] = list.RecId();
            EndDialog(1);
        }
    }
}
