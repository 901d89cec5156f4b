/*
 * Opens a dialog hosting a web browser ActiveX control on #browser and navigates it to the URL
 * passed in BrowserParam, with an optional title and maximized display.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class BrowserParam
    {
        public string Title = string.Empty;
        public bool Maximize;
        public string Url;
    }
    //加载数据
    [Window(Title = "浏览器", View = "common/browser.html", Style = Style.WS_TABSTOP, Width = 760, Height = 540)]
    class BrowserWindow : BaseWindow<BrowserParam>
    {
        protected override void OnLoad()
        {
            if (!string.IsNullOrEmpty(args.Title))
            {
                SetTitle(args.Title);
            }
            // Silent suppresses the browser's own dialog boxes, and turning off
            // RegisterAsDropTarget keeps the control from handling items dropped on it.
            dynamic ax = AxCtrl("#browser");
            ax.RegisterAsDropTarget = false;
            ax.Silent = true;
            ax.Navigate(args.Url);
            // The window style lacks WS_VISIBLE, so the window is shown here, either maximized or
            // through ShowWindow.
            if (args.Maximize)
            {
                this.Maximize();
            }
            else
            {
                ShowWindow(1);
            }
        }
    }
}
