/*
 * Creates or edits a purchase-platform account in a dialog, where args is the account id and 0
 * means a new account. OnLoad fills the form for an existing id, and OnSave adds or updates the
 * account through the database, then closes with result 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/provider/purchase_account_edit.html", Title = "采购平台帐号", Style = Style.WS_OVERLAPPED, Width = 450, Height = 300)]
    class PurchaseAccountEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // For an existing account the platform cannot be changed, so its field is disabled
            // after binding.
            if (args != 0)
            {
                Element info = Q("#info");
                info.DbBind("setting.PurchasePlatform.getAccount", args);
                info.Field("platform_id").SetState(ElementState.STATE_DISABLED, 0, true);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            Element info = Q("#info");
            string name = info.Field("name").StringValue;
            // A new account takes its platform from the form; an update sends only the name, keyed
            // by args.
            if (args == 0)
            {
                int platformId = info.Field("platform_id").IntegerValue;
                DB.Call("setting.PurchasePlatform.addAccount", platformId, name);
            }
            else
            {
                DB.Call("setting.PurchasePlatform.updateAccount", args, name);
            }
            Alert("保存成功！");
            EndDialog(1);
        }
    }

}
