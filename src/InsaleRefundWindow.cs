/*
 * Confirms an in-sale refund for a list of order ids, or reverses it when Restore is set. The same
 * flag changes the title on load and picks cancelInsaleRefund over createInsaleRefund on save.
 * Both calls take the same id list that fills the table.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;


namespace LorreZo.Control
{
    [WindowAttribute(
        View = "aftersales/refund/quick_refund.html",
        Title = "确认退款",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME | Style.WS_POPUP,
        Width = 900,
        Height = 600
    )]
    class InsaleRefundWindow : BaseWindow<InsaleRefundParams>
    {

        protected override void OnLoad()
        {
            if (args.Restore)
            {
                SetTitle("恢复退款");
            }
            Q("#return_list").DbBind("sales.TradeQuery.getTradeOrdersOfSameOid", args.orderList);
        }

        [Click("#btn_save")]
        void OnNewRefund()
        {
            if (args.Restore)
            {
                DB.Call("aftersales.refund.Refund.cancelInsaleRefund", args.orderList);
            }
            else
            {
                DB.Call("aftersales.refund.Refund.createInsaleRefund", args.orderList);
            }
            EndDialog(1);
        }
    }
}
