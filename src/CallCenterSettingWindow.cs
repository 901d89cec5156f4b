/*
 * Lets the user edit the call-center listening port and telkey stored in LDB.Cfg. On save both
 * values are written and, if startup is enabled and the port differs from the one loaded, the main
 * window's call center is restarted on the new port before the dialog closes with result 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/call_center/call_setting.html", Title = "呼叫中心监听服务设置", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 400, Height = 200)]
    class CallCenterSettingWindow : BaseWindow<object>
    {
        /// <summary>
        /// Port read at load time and compared on save to detect a change; 0 when nothing is
        /// configured.
        /// </summary>
        private int port;
        public CallCenterSettingWindow()
        {
        }

        protected override void OnLoad()
        {
            port = LDB.Cfg.Get("cfg_crm_callcenter_port", 0);
            Q("#port").SetValue(port,true);
            Q("#telkey").SetValue(LDB.Cfg.Get("cfg_crm_callcenter_telkey", string.Empty), true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var p = Q("#port").IntegerValue;
            LDB.Cfg["cfg_crm_callcenter_port"] = p;
            LDB.Cfg["cfg_crm_callcenter_telkey"] = Q("#telkey").Value;
            var startup = LDB.Cfg.Get("cfg_crm_callcenter_startup", false);
            if (port != p && startup)
                Window.FromName("MainWindow").Xcall("RestartCallCenter", p);
            EndDialog(1);
        }
    }
}
