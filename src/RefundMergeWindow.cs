/*
 * Merges several refund orders into one chosen main order. The caller supplies the refunds keyed
 * by id, and each entry needs a refund_no. The ids become options of the main selector, and the
 * chosen entry is shown in the info panel. Confirming sends the main id with every key to the
 * merge call.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class RefundMergeParams
    {
        /// <summary>
        /// MainRefundId is filled in by the window on confirm.
        /// </summary>
        public IDictionary<int, Dictionary<string, object>> RefundList;
        public bool LockMainRefund;
        public int MainRefundId;
    }

    [WindowAttribute(
        View    = "aftersales/refund/refund_merge.html",
        Title   = "退货单合并",
        Style   = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME | Style.WS_POPUP,
        Width   = 600,
        Height  = 400
    )]
    class RefundMergeWindow : BaseWindow<RefundMergeParams>
    {
        protected override void OnLoad()
        {
            Element main = Q("#main_refund");
            Element popup = main.Q("popup");
            foreach (KeyValuePair<int, Dictionary<string, object>> kv in args.RefundList) {
                popup.Append(new Element("option", kv.Value["refund_no"])
                    .SetAttr("value", kv.Key), true);
            }
            main.SelectFirstOption();
            // Called directly so the info panel shows the first option without waiting for a
            // selection change.
            OnSelectMainRefund(main);
        }

        [SelectChanged("#main_refund")]
        void OnSelectMainRefund(Element e)
        {
            int mainId = e.IntegerValue;
            Dictionary<string, object> mainRefund = args.RefundList[mainId];
            Q("#merge_info").Bind(mainRefund, (string)null);
            // Locking happens after the first bind, so a locked window keeps the first option as
            // the main refund.
            if (args.LockMainRefund) {
                Q("#main_refund").SetState(ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_ok")]
        void OnClickMerge()
        {
            args.MainRefundId = Q("#main_refund").IntegerValue;
            // The key list includes the main id itself.
            DB.Call("aftersales.refund.Refund.merge", args.MainRefundId, args.RefundList.Keys);
            EndDialog(1);
        }
    }
}
