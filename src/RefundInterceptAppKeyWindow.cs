/*
 * Holds the parameter type for InsaleRefundWindow and a small window that edits two config values
 * for refund waybill interception. The window reads both keys into its inputs on load and writes
 * the inputs back under the same keys on save. It also offers a link that opens a fixed help
 * address.
 */
using System;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// Restore selects cancelling instead of creating the in-sale refund; orderList is the set of
    /// order ids that both the table query and the refund call receive.
    /// </summary>
    class InsaleRefundParams
    {
        public bool Restore;
        public System.Collections.Generic.List<int> orderList;
    }

    /// <summary>
    /// 设置中通拦截配置
    /// </summary>
    [WindowAttribute(
        View = "aftersales/refund/refund_Intercept_setting.html",
        Title = "中通物流拦截设置",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME | Style.WS_POPUP,
        Width = 400,
        Height = 230
    )]
    class InsaleRefundInterceptAppKeyWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            // Unset keys show as empty inputs.
            string ztoAppKey = DB.Cfg.Get("waybill_intercept_for_refund_app_key", string.Empty);
            string ztoAppSecret = DB.Cfg.Get("waybill_intercept_for_refund_app_secret", string.Empty);

            Q("#waybill_intercept_for_refund_app_key").SetValue(ztoAppKey);
            Q("#waybill_intercept_for_refund_app_secret").SetValue(ztoAppSecret);
        }

        [Click("#btn_save")]
        void btnSave()
        {
            string s = (string)Q("#waybill_intercept_for_refund_app_key").Value;
            // Each input is saved under the key it was loaded from, and the dialog then closes
            // with 1.
            DB.Cfg.SetNoSaveLog("waybill_intercept_for_refund_app_key", s);

            string t = (string)Q("#waybill_intercept_for_refund_app_secret").Value;
            DB.Cfg.SetNoSaveLog("waybill_intercept_for_refund_app_secret", t);
            Alert("保存成功");
            EndDialog(1);
        }

        [MouseClick("#waybill_intercept_for_refund_jump")]
        void jump()
        {
            string url = "https://docs.example/refund/intercept-setting";
            if (string.IsNullOrEmpty(url))
            {
                Alert("未设置");
                return;
            }
            CommonUtil.Utils.ShellExec(url);
        }
    }
}
