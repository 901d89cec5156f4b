/*
 * Strategy window for remarks and uploads, with three buttons that each open a modal template
 * editor for one case: reissue orders, return and intercepted-refund stock-in, and
 * refund-without-return stock-in. Each editor is opened without arguments, and after it closes the
 * state of #btn_save is updated.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/remark_upload_rule.html", Title = "备注和回传策略", Style = Style.WS_THICKFRAME, Width = 800, Height = 600)]
    class RemarkUploadWindow : SimpleConfigWindow
    {
        public RemarkUploadWindow()
        {
        }

        // 补发单自动回传备注
        [Click("#btn_sales_reissue_auto_upload_remark_template")]
        void OnClickReSalesRemarkTemplate()
        {
            this.DoModal<ReSalesRemarkTemplateEditWindow, object>();
            // The save button's state is set the same way after each of the three editors closes.
            Q("#btn_save").SetState(0, STATE_DISABLED);
        }

        // 设置退货入库和拦截退款入库回传备注
        [Click("#btn_set_refund_remark_template")]
        void OnClickRefuneRemarkTemplate()
        {
            this.DoModal<RefundRemarkTemplateEditWindow, object>();
            Q("#btn_save").SetState(0, STATE_DISABLED);
        }

        // 设置退款不退货入库回传备注
        [Click("#btn_set_refund_not_return_remark_template")]
        void OnClickRefundNotReturnRemarkTemplate()
        {
            this.DoModal<RefundNotReturnRemarkTemplateEditWindow, object>();
            Q("#btn_save").SetState(0, STATE_DISABLED);
        }
    }
}
