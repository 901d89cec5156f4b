/*
 * Shows the current session id and either displays the authorization code that already exists or
 * generates one for it. On load it fetches the employee id later passed to the employee-auth
 * dialog, then beforeGenerate checks for an existing code. Once a code exists, whether found or
 * just generated, the window shows it, swaps the generate button for the copy button and locks the
 * expiry choice.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Sent to setting.LoginAccount.generateAccount; fillData sets only sid and expireType, leaving
    /// accountName and authCode null.
    /// </summary>
    public class AuthInfo
    {
        public string sid;
        public int expireType;
        public string accountName;
        public string authCode;
    }

    [Window(Title = "登录授权", View = "setting/auth_account.html", Style = Style.WS_OVERLAPPED, Width = 480, Height = 370)]
    class AuthAccountWindow : BaseWindow<object>
    {
        private int employeeId;

        protected override void OnLoad()
        {
            employeeId = (int)DB.Call("setting.LoginAccount.getInnerEmplyoeeId");
            Q("#sid").SetValue(Session.SID());
            beforeGenerate();
        }

        private void beforeGenerate()
        {
            // A non-null result means a code already exists; null leaves the window in its
            // generate state.
            var res = (IDictionary<string, object>)DB.Call("setting.LoginAccount.beforeGenerate");
            if (res != null)
            {
                Q("#auth_code").SetValue(res["auth_code"]);
                Q("#auth_code").RemoveAttr("style");
                Q("#generate").SetAttr("style", "display:none;");
                Q("#copy").RemoveAttr("style");
                // The employee-auth button is disabled only in this existing-code case, not after
                // OnGenerate.
                Q("#edit_employee_auth").SetState(ElementState.STATE_DISABLED,0);
                Q("#expire_type > caption").SetValue(res["expire_type"]).SetAttr("title", res["expire_type"]);
                Q("#expire_type").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        [Click("#generate")]
        private void OnGenerate()
        {
            var frontExpireType = Q("#expire_type").IntegerValue;
            var afterExpireType = Q("#expire_type").IntegerValue;
            // The session id shown in #sid goes into AuthInfo.sid together with the selected
            // expiry value.
            AuthInfo authInfo = fillData(Q("#sid").StringValue, afterExpireType);
            var res = (IDictionary)DB.Call("setting.LoginAccount.generateAccount", authInfo);
            Q("#auth_code").SetValue(res["auth_code"]);
            Q("#auth_code").RemoveAttr("style");
            Q("#generate").SetAttr("style", "display:none;");
            Q("#copy").RemoveAttr("style");
            Q("#expire_type").SetState(ElementState.STATE_DISABLED, 0);
        }

        /// <summary>
        /// Its accountName argument is stored as sid, not as AuthInfo.accountName.
        /// </summary>
        public AuthInfo fillData(string accountName, int expireType)
        {
            return new AuthInfo()
            {
                sid = accountName,
                expireType = expireType
            };
        }

        [Click("#copy")]
        private void OnCopy()
        {
            // Hands the displayed code to FenxiaoInviteWindow.SetText before confirming with an
            // alert.
            FenxiaoInviteWindow.SetText(Q("#auth_code").StringValue);
            Alert("成功复制到粘贴板");
        }

        [Click("#edit_employee_auth")]
        private void OnEditEmployeeAuth()
        {
            DoModal<AuthEmployeeWindow, int>(null, employeeId);
        }
    }
}
