/*
 * A one-button notice dialog about toolbar settings; clicking #ok goes through OnUnload, which
 * closes the dialog with result 1.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "工具栏自定义设置更新通知", View = "common/menubar_update_notice.html", Style = Style.WS_VISIBLE, Width = 500, Height = 280)]
    class MenubarUpdateNoticeWindow : BaseWindow<string>
    {
        protected override void OnLoad()
        {
            base.OnLoad();
        }

        [Click("#ok")]
        void ok()
        {
            OnUnload();
        }

        protected override void OnUnload()
        {
            EndDialog(1);
        }
    }
}
