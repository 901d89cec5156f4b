/*
 * Dialog for picking a block reason: on save it writes the integer value of #block_id into the
 * caller's RefValue and closes with result 1.
 */
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(
        View = "sales/trade_query/block_reason.html",
        Title = "拦截原因选择",
        Width = 400,
        Height = 150
    )]
    class TradeBlockReasonWindow : BaseWindow<RefValue<int>>
    {
        public TradeBlockReasonWindow()
        {
        }

        protected override void OnLoad()
        {

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var ret = Q("#block_id").IntegerValue;
            args.Value = ret;
            EndDialog(1);
        }

    }
}
