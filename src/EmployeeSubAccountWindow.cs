/*
 * Starts sub-account authorization for the employee row checked in #sub_employee_list. After
 * confirmation it builds a state string from session and row values, adds its MD5 digest, and
 * opens the resulting address either through the system shell or in the embedded #web_ctrl
 * browser, depending on which control fired.
 */
using System;
using Htmlayout;

using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/employee_sub_account.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME,
        Title = "子账号授权管理", Width = 900, Height = 600)]
    class EmployeeSubAccountWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {

            dynamic WebCtrl = AxCtrl("#web_ctrl");


            // The embedded browser is set not to accept dropped items and, through Silent, to
            // suppress its own dialogs.
            WebCtrl.RegisterAsDropTarget = false;
            WebCtrl.Silent = true;
        }

        int shopType = 1;

        [Click("#btn_master_auth")]
        [Command("#mnu_auth,#mnu_auth_win")]
        void OnClickAuthGuide(Element te)
        {
            Element selectedElem = Q("#sub_employee_list > tr:checked");
            if (selectedElem == null)
            {
                Alert("选择的员工子账号列表无效,请重新选择!");
                return;
            }

            if (!Confirm("确认对店铺【" + selectedElem.Field("shop_name").Value + "】,员工【" + Session.Username() + "】的淘宝子账号进行授权？"))
            {
                return;
            }

            int shoptId = selectedElem.GetData("shop_id", 0);

            int proPlatformid = selectedElem.GetData("sub_platform_id", 0);

            // State joins session ID, shop ID, shopType and user ID with hyphens, e.g.
            // "S-12-1-34-". The token is its MD5 and follows the escaped state in the query.
            string state = Session.SID() + "-" + shoptId + "-" + shopType + "-" + Session.UID() + "-";

            string token = CommonUtil.Utils.MD5String(state);

            int uid = Session.UID();

            string url = "http://auth.example/sub_auth_forward.php?p=" + shopType + "&sp=" + proPlatformid +
                "&state=" + Uri.EscapeDataString(state) + token + "-sub" + uid + "-v3";

            // Only the #mnu_auth_win menu item leaves this window; the button and #mnu_auth
            // navigate the embedded browser instead.
            if (te.Attr("id") == "mnu_auth_win")
            {
                Utils.ShellExec(url);
            }
            else
            {
                dynamic WebCtrl = AxCtrl("#web_ctrl");
                WebCtrl.Navigate(url);
            }
        }

    }
}
