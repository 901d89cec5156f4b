/*
 * Hosts the management dashboard page in an embedded browser control and gives the page a
 * script-callable object. OnLoad navigates with no query parameters, and GetExternal supplies an
 * object whose callback asks the main window to open the notification management window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Reflection.Emit;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using Utils = CommonUtil.Utils;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "statistic/sta_schedules/new_dashboard.html", Title = "管理看板",
    Width = 1024, Height = 768, Style = Style.WS_VISIBLE | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class NewSysDashboardWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();

            // The browser control is accessed dynamically, so a missing Navigate member fails only
            // at run time.
            dynamic obj = AxCtrl("#web1");

            IntPtr disp = Utils.GetIDispatchForObject(new WebBrowserEvent());
            obj.Navigate(ControlUtils.GetInternalUrl("/new/stat/dashboard/show", param, true));
            Marshal.Release(disp);
        }

        protected override object GetExternal()
        {
            // The callback opens the window through the main window's Open call rather than
            // creating it here.
            return new TestObj(() =>
            {
                var mainWin = Window.FromName("MainWindow");
                mainWin.Xcall("Open", "NotificationManageWindow");
                return;
            });
        }
    }
}
