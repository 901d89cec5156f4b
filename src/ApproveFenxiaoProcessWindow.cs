/*
 * Dialog that takes an integer argument and, on load, colors red the element whose field attribute
 * equals that number, so the caller picks which part stands out.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
     View = "fenxiao/provider/account/approve_fenxiao_process.html",
     Title = "邀请分销商",
     Style = Style.WS_DLGFRAME,
     Width = 658,
     Height = 330
 )]
    public class ApproveFenxiaoProcessWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q($"[field='{args.ToString()}']").SetStyleAttr("color", "red");
        }

    }
}
