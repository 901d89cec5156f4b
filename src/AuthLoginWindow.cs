/*
 * Asks for the password and, once setting.LoginAccount.checkPassword accepts it, opens the
 * authorization window modally, then closes itself with result 1 after that window returns.
 */
using CommonUtil;
using Htmlayout;
using System.CodeDom;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "登录授权", View = "setting/auth_login.html", Style = Style.WS_OVERLAPPED, Width = 350, Height = 235)]
    class AuthLoginWindow : BaseWindow<Dictionary<string, object>>
    {
        private int failCount;
        protected override void OnLoad()
        {
            
        }

        [Click("#next1")]
        private void OnNext()
        {
            if (!Validate())
            {
                return;
            }
            var res = (bool)DB.Call("setting.LoginAccount.checkPassword", Q("#password").StringValue);
            if (!res)
            {
                // A failed check counts the attempt and keeps the window open for a retry.
                failCount++;
                Alert("验证失败，请重试");
                return;
            }
            DoModal<AuthAccountWindow, object>(null, new object());
            EndDialog(1);
        }
    }
}
