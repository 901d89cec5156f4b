/*
 * A notice dialog with two buttons: #cancel only closes it with result 1, while #go closes it and
 * then asks the window named MainWindow to run Open with the clicked element's target attribute.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "开启阶梯库存模式消息通知", View = "common/start_echelon_notice.html", Style = Style.WS_VISIBLE, Width = 500, Height = 250)]
    class StartEchelonNoticeWindow : BaseWindow<string>
    {
        protected override void OnLoad()
        {
            base.OnLoad();
        }

        [Click("#cancel")]
        void Cancel()
        {
            OnUnload();
        }

        [Click("#go")]
        void go(Element e)
        {
            OnUnload();
            Window.FromName("MainWindow").Xcall("Open", e.Attr("target"));
        }

        protected override void OnUnload()
        {
            EndDialog(1);
        }
    }
}
