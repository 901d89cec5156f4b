/*
 * Opens an upgrade-request web page in an embedded browser control, passing the session's id,
 * version and user, plus a time and signature issued by the server, in the query string.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using System.Runtime.InteropServices.ComTypes;
using LorreZo.Model;
using EH = LorreZo.Control.ElementExtension;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
    View = "help/dz_update.html",
    Title = "我要升级",
    Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CLIPCHILDREN,
    Width = 1000,
    Height = 700)]
    class UpdateLogWindow : BaseWindow<bool>
    {
        public UpdateLogWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            string edition = "旗舰版";
            int uid = Session.UID();
            string sid = Session.SID();
            string username = Session.Username();
            string version = Session.GetVersion();
            // The server result must be a dictionary with time and secret keys; the indexer throws
            // if either is missing.
            IDictionary<string, object> urlInfo = (IDictionary<string, object>)DB.Call("setting.SysUpgradeLog.getUpgradeApplyURLInfo");
            // Only the username and the fixed edition text are URL-escaped; the other values are
            // appended as they are.
            string url = "https://api.vendor.example/client_help/upgrade/erp_update.html?"
                + "sid=" + sid
                + "&version=" + version
                + "&uid=" + uid
                + "&uname=" + Uri.EscapeDataString(username)
                + "&time=" + urlInfo["time"]
                + "&sign=" + urlInfo["secret"]
                + "&pl=" + Uri.EscapeDataString(edition);

            // The control is dynamic, so these member names are resolved only at runtime;
            // drop-target registration is turned off and Silent is set before Navigate is called.
            dynamic wbCtrl = AxCtrl("#web_ctrl");

            wbCtrl.RegisterAsDropTarget = false;
            wbCtrl.Silent = true;
            wbCtrl.Navigate(url);
        }
    }
}
