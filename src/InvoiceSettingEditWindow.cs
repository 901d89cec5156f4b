/*
 * Lets the user create or edit one shop invoice setting: a positive args is the rec_id of an
 * existing setting, which is loaded on open and sent back with the update, while zero or less
 * creates a new one. EndDialog(1) is what the list window compares with IDOK before it refreshes.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/invoice/invoice_setting_edit.html", Title = "新建店铺开票设置", Style = Style.WS_CAPTION | Style.WS_MAXIMIZEBOX, Width = 350, Height = 600)]
    public class InvoiceSettingEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            configCheck();

            if (args > 0)
            {
                // Edit mode: fill the form from the stored record and lock the shop field, so an
                // existing setting cannot be moved to another shop.
                Q("#setting_info").DbBind("finance.invoice.InvoiceSetting.get", args);
                Q("widget[field='shop_id']").SetState(ElementState.STATE_DISABLED);
                SetTitle("修改店铺开票设置");
            }
        }

        private void configCheck()
        {
            // When the config flag is off, the two ratio fields keep whatever display the view
            // gives them.
            bool freightAndInstall = DB.Cfg.Get("invoice_setting_freight_and_install", false);
            if (freightAndInstall)
            {
                Q("#freight_ratio").SetStyleAttr("display", "block");
                Q("#install_ratio").SetStyleAttr("display", "block");
            }
        }


        [Click("#btn_save")]
        void OnClickSave()
        {
            var param = Q("#setting_info").Inputs("[field]:not([not_update]):not([not_insert])");
            if (args > 0)
            {
                param.Add("rec_id", args);
                DB.Call("finance.invoice.InvoiceSetting.update", param);
            }
            else
            {
                DB.Call("finance.invoice.InvoiceSetting.create", param);
            }
            EndDialog(1);
        }
    }
}
