/*
 * Asks the backend for a redirect address through a procedure named from the window argument,
 * opens that address with the system shell and closes. A null result, a nonzero status or any
 * exception shows an alert instead, and every path ends the dialog with 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Reflection.Emit;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using CommonUtil;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using Utils = CommonUtil.Utils;

namespace LorreZo.Control
{
    [Window(View = "finance/redirect_hjy_page.html", Title = "跳转窗口",
         Width = 540, Height = 320, Style = Style.WS_OVERLAPPED)]
    class RedirectPageWindow : BaseWindow<string>
    {
        protected override void OnLoad()
        {

            try
            {
                string api = getApi();
                // The cast throws if the call returns something other than a dictionary, and that
                // lands in the catch below.
                var data = (IDictionary<string, object>)DB.Call(api);
                if (data == null)
                {
                    Alert("跳转发生异常", false, "示例商务系统");
                    EndDialog(1);
                    return;
                }
                // 根据不同的返回来判断展示的数据
                var status = data["status"].ToInteger();
                // A nonzero status is reported with the backend's own message text.
                if (status != 0)
                {
                    Alert(data["message"].ToString(), false, "示例商务系统");
                    EndDialog(1);
                    return;
                }
                var url = data["url"].ToString();

                Utils.ShellExec(url, null);
                EndDialog(1);

            }
            catch (Exception)
            {
                Alert("登陆异常", false, "示例商务系统");
                EndDialog(1);
                return;
            }
        }
        public String getApi()
        {
            // The window argument becomes the procedure suffix, so "x" gives "finance.Redirect.x".
            return "finance.Redirect." + args;
        }
    }
}
