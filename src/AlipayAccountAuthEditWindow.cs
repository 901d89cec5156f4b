/*
 * Edits one account-authorization record whose id arrives as the dialog argument. OnLoad fills
 * #account_auth_info from the database, and OnSave writes the form back and closes the dialog with
 * result 1.
 */
using Htmlayout;

using System.Collections.Generic;

using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/payment/alipay_account_auth_edit.html",
     Title = "支付宝账号设置", Style = Style.WS_DLGFRAME,
     Width = 360, Height = 200
    )]
    class AlipayAccountAuthEditWindow : BaseWindow<int>
    {
        [Bind("#account_auth_info")]
        Element authInfo;

        public AlipayAccountAuthEditWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            if (args <= 0)
                EndDialog();

            authInfo.DbBind("finance.AlipayAccountCheck.getAccountAuth", args);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            // Collects only inputs marked [field] that carry neither not_update nor not_insert.
            // The indexer below needs the result to hold a shop_ids key, and Add below needs it to
            // hold no rec_id key.
            Dictionary<string, object> inputValues = authInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            //radio frame special
            if (inputValues["shop_ids"] == null)
                inputValues["shop_ids"] = 0;

            inputValues.Add("rec_id", args);

            DB.Call("finance.AlipayAccountCheck.updateAccountAuth", inputValues);
            Alert("保存成功");
            EndDialog(1);
        }
    }
}
