/*
 * Shows archived JIT refund and exchange orders, with their details, box details and log in bottom
 * tabs, and unfiles selected ones. OnLoad attaches each list to its HisJitPo query and runs the
 * first search at once, so the list is filled when the window opens. Row clicks and tab switches
 * both go through OnClickRefundList. That method picks the row and hands its record id and refund
 * number to OnBindTab.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 历史唯品会退换管理
    /// </summary>
    [Window(View = "sales/jit/jit_refund_mgr_history.html", Title = "历史唯品会退换管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class JitRefundMgrHistoryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                {"#refund_list", "sales.jit.HisJitPo.queryRefundList"},
                {"#refund_detail_list", "sales.jit.HisJitPo.getRefundDetailByJitRefundNo"},
                {"#jit_refund_box_detail", "sales.jit.HisJitPo.getBoxDetailByJitRefundNo"},
                {"#jit_refund_log", "sales.jit.HisJitPo.getRefundOrderLog"}
            });

            OnClickSearch();

        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#refund_list").DbPageBind("sales.jit.HisJitPo.queryRefundList", param);
        }


        [Command("#mnu_unfile")]
        private void OnFile()
        {
            List<int> idArr = Q("#refund_list").SelectedRowsId(false);
            int num = idArr.Count;
            if (num == 0)
            {
                Alert("请选择jit退换单", false, CommonUtils.DefaultCaption);
                return;
            }
            // Unfiling needs a selection and then a confirmation. If either is missing, the
            // handler ends without a server call.
            if (!Confirm("确定反归档？", CommonUtils.DefaultCaption))
                return;

            using (DB.Protect(true, 180000))
            {
                DB.Call("sales.jit.HisJitPo.batchJitRefundUnFile", idArr);
            }

            // The success alert appears once DB.Call returns, before the list is refreshed.
            Alert("反归档成功！", false, CommonUtils.DefaultCaption);

            Q("#refund_list").DbRefresh();
        }

        [ClickTR("#refund_list>tr:not(.header)")]
        private void OnClickRefundList(Htmlayout.Element tr)
        {
            // A null row comes from the tab switch handler, so the checked row is used instead.
            if (tr == null)
                tr = Q("#refund_list > tr:checked");

            if (tr == null)
                return;

            var jit_refund_no = tr.GetData("jit_refund_no", string.Empty);

            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId(), jit_refund_no);
        }


        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            OnClickRefundList(null);
        }

        void OnBindTab(string name, Element el, int recId, string jitRefundNo)
        {
            // Details and box details are keyed by the refund number taken from the row's
            // jit_refund_no data, which defaults to an empty string. The log is keyed by record
            // id. Each lookup is scoped to the tab element el.
            switch (name)
            {
                case "refund_detail_list":
                    el.Q("#refund_detail_list").DbPageBind("sales.jit.HisJitPo.getRefundDetailByJitRefundNo", jitRefundNo);
                    break;

                case "jit_refund_log":
                    el.Q("#jit_refund_log").DbBind("sales.jit.HisJitPo.getRefundOrderLog", recId);
                    break;

                case "jit_refund_box_detail":
                    el.Q("#jit_refund_box_detail").DbBind("sales.jit.HisJitPo.getBoxDetailByJitRefundNo", jitRefundNo);
                    break;
            }
        }
    }
}
