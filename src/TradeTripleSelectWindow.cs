/*
 * Asks whether to split gifts during a deep split, starting from the value saved under config key
 * trade_triple_split_gift.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System.Collections.Generic;
    using LorreZo.Model;

    [WindowAttribute(View = "sales/trade_check/triple_select.html", Title = "深度拆分", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 400, Height = 200)]
    internal class TradeTripleSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            bool tripleSplitGift = LDB.Cfg.Get("trade_triple_split_gift", false);
            this.Q("#trade_triple_split_gift").SetValue(tripleSplitGift, true);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            bool tripleSplitGift = this.Q("#trade_triple_split_gift").GetValue().ToBool();
            // The choice is returned to the caller under tripleSplitGift and also saved, so the
            // next opening shows it. Cancel saves nothing.
            this.args["tripleSplitGift"] = tripleSplitGift;
            LDB.Cfg.Set("trade_triple_split_gift", tripleSplitGift);
            this.EndDialog(1);
        }

        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            this.EndDialog(IDCANCEL);
        }
    }
}
