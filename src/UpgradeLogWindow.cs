/*
 * Shows the current version and loads the upgrade log for it in an embedded browser control. Its
 * buttons open further notes externally or, with the right permission, the upgrade-request window.
 */
using CommonUtil;
using Htmlayout;
using System.Runtime.InteropServices.ComTypes;
using LorreZo.Model;
using EH = LorreZo.Control.ElementExtension;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
    View = "help/upgrade_log.html",
    Title = "升级日志",
    Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CLIPCHILDREN,
    Width = 960,
    Height = 640)]
    class UpgradeLogWindow : BaseWindow<object>
    {
        public UpgradeLogWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            string version = Session.GetVersion();
            Q("#version").SetValue(version);
            dynamic wbCtrl = AxCtrl("#web_ctrl");

            wbCtrl.RegisterAsDropTarget = false;
            wbCtrl.Silent = true;
            // The same version string shown in #version is appended unescaped as the query value.
            string url = "https://www.vendor.example/upgrade/upgrade_v3_new.php?version=" + version;
            wbCtrl.Navigate(url);
        }


        [Click("#btn_more")]
        void OnClickBtnMore()
        {
            string str = "https://docs.vendor.example/upgrade-notes";
            Utils.ShellExec(str);
        }

        [Click("#btn_upgrade")]
        void OnClickBtnUpgrade()
        {
            // Without the other_register_upgrade right only an alert appears; with it,
            // UpdateLogWindow opens modally and its result is ignored.
            if (ModelUtils.HasRight("other_register_upgrade"))
            {
                DoModal<UpdateLogWindow, bool>(null);
            }
            else
            {
                Alert("没有权限");
            }
            
        }

    }
}
