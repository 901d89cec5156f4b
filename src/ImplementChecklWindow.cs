/*
 * Checks the operator's identity before sensitive actions. The seller account, the password and a
 * dynamic code must all be filled in, and the account must match the current session's. The
 * database must then accept the MD5 of the password and the code. Only full success closes the
 * dialog with 1, which SysCleanWindow requires before any change.
 */
using Htmlayout;
using System;
using LorreZo.Model;
using LorreZo.Service;
using System.Security;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "implement/implement_check.html",
        Title = "验证信息", Style = Style.WS_OVERLAPPED,
        Width = 400, Height = 260)]
    internal class ImplementChecklWindow : BaseWindow<bool>
    {
        public ImplementChecklWindow()
        {
        }

        protected override void OnLoad()
        {
        }

        [Click("#btn_check")]
        void OnCheck()
        {
            string sid = Q("[field=sid]").StringValue;
            string password = Q("[field=password]").StringValue;
            string dynCode = Q("[field=dyn_code]").StringValue;

            if (string.IsNullOrEmpty(sid))
            {
                Alert("请输入卖家账号！！！");
                return;
            }


            if (string.IsNullOrEmpty(password))
            {
                Alert("请输入密码！！！");
                return;
            }

            if (string.IsNullOrEmpty(dynCode))
            {
                Alert("请输入动态验证码！！！");
                return;
            }

            // Checks the account against the session's own SID so a verification cannot be done
            // for a different seller.
            if (sid != Session.SID())
            {
                Alert("卖家账号错误，请仔细核对软件左下角的卖家账号是否是要操作的卖家！！！");
                return;
            }
            try
            {


                // Only the MD5 string of the password is sent for the check, never the entered
                // text.
                bool passCheckOk = DB.Call("setting.LoginAccount.checkPassWord", Utils.MD5String(password)).ToBool();
                if (!passCheckOk)
                {
                    throw new AlertException("登录密码不正确!");
                }
                // Any exception, including the wrong-password AlertException, is caught below and
                // shown as its full text, and the dialog stays open.
                DB.Call("system.Core.extraAuth", dynCode);


                this.EndDialog(1);
            }
            catch (Exception ex)
            {
                Alert(ex.ToString());
            }
        }
    }
}
