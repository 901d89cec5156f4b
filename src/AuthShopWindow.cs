/*
 * Runs shop authorization and passes the result through a results dialog. auth disables its button
 * during the DB call and wraps the returned map under "data_map" together with its "error" text.
 * It then opens AuthorizeLogisticsWindow modally on that map. The child writes its results into
 * the same map, and auth copies them into this window's args before closing.
 */
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/new_setting_toys/auth_shop.html", Title = "授权店铺", Style = Style.WS_OVERLAPPED, Width = 500, Height = 300, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class AuthShopWindow : BaseWindow<IDictionary<string, object>>
    {
        public AuthShopWindow()
        {

        }
        protected override void OnLoad()
        {
        }
        [Click("#auth")]
        void auth()
        {
            // A disabled button means a run is in progress, so extra clicks are ignored.
            if (Q("#auth").GetState() == ElementState.STATE_DISABLED)
            {
                return;
            }
            Q("#notice_info").SetStyleAttr("display", "block");
            Q("#auth").SetState(ElementState.STATE_DISABLED).SetText("正在授权");
            IDictionary<string, object> result = (IDictionary<string, object>)DB.Call("setting.LogisticsSetting.authShopAutoGetLogistics");
            Q("#notice_info").SetStyleAttr("display", "none");
            Q("#auth").SetState(0, ElementState.STATE_DISABLED).SetText("点击授权");
            // An empty result closes the dialog with code 1 and leaves no "success" in args.
            if (result.Count == 0)
            {
                Alert("无可用授权店铺");
                EndDialog(1);
                return;
            }
            //返回值存在错误
            string error = (string)result.GetValue("error", "");
            IDictionary<string, object> data = new Dictionary<string, object>();
            data = NewSettingConfig.getMap(null, "data_map", result);
            data.Add("error", error);
            // The child dialog writes "errorList" and "authErrorMsg" into data on its normal path.
            // Either may be missing when the dialog is closed early, so both default to null.
            int gid = DoModal<AuthorizeLogisticsWindow, IDictionary<string, object>>(null, data);
            args.Add("errorList", data.GetValue("errorList", null));
            args.Add("authErrorMsg", data.GetValue("authErrorMsg", null));
            // Both keys come from the child's save. "firstLogisticsNo" is read only when "success"
            // is non-zero.
            if (gid == 1 && (int)data.GetValue("success", 0) != 0)
            {
                args.Add("firstLogisticsNo", data["firstLogisticsNo"]);
                args.Add("success", 1);
            }
            EndDialog(1);
        }
    }
}
