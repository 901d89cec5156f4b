/*
 * A prompt dialog whose content depends on type. OnLoad reveals the #typeN block. Save reads the
 * checked radio named extractN inside #extractN, converts its value to an integer into extract,
 * and closes with result 1.
 */
using LorreZo.Model;
using CommonUtil;

using Htmlayout;

namespace LorreZo.Control
{
    class tradeSplitNeedExtractParams
    {
        public int type;
        public int extract;
    }

    [Window(View = "sales/trade_check/trade_split_need_extract.html", Title = "提示", Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_SYSMENU, Width = 500, Height = 300)]
    class TradeSplitNeedExtractWindow : BaseWindow<tradeSplitNeedExtractParams>
    {
        public TradeSplitNeedExtractWindow() { }
        protected override void OnLoad()
        {
            Q("#type" + args.type).SetStyleAttr("display", "block");
        }

        [Click("#btn_save")]
        void OnSave()
        {
            string field = "extract" + args.type;
            string sel = string.Format("[name={0}]:checked", field);
            // For type 2 this queries [name=extract2]:checked within #extract2.
            string val = Q("#extract" + args.type).Q(sel).Attr("value");
            args.extract = val.ToInteger();
            
            EndDialog(1);
        }
    }
}
