/*
 * Lets the user choose the template used when sharing purchase orders, stored as user config item
 * 5. OnLoad reads the saved template id into the module_id control. Saving writes the selected id
 * back under the same item and closes with IDOK.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Windows;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购单印图配置
    /// </summary>
    [Htmlayout.Window(View = "purchase/purchase_order/purchase_order_share_setting.html", Title = "分享内容配置",
        Style = Htmlayout.Style.WS_VISIBLE, Width = 450, Height = 170)]
    class PurchaseOrderShareSettingWindow : BaseWindow<bool>
    {

        protected override void OnLoad()
        {
            // The cast expects getUserCfg to return an int for item 5. Any other result type
            // throws here.
            int module_id = (int)DB.Call("setting.UserCfgData.getUserCfg", 5);
            Q("[qp=module_id]").SetValue(module_id, true);
        }
        /// <summary>
        /// 确定
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnClickConfirm()
        {
            //打印模板id
            int templateId = Q("[qp=module_id]").IntegerValue;
            //保存用户配置模板
            DB.Call("setting.UserCfgData.insertSimpleUserCfg", 5, templateId);

            // Closes only after the insert call returns, so a failed save leaves the dialog open.
            EndDialog(IDOK);
        }



    }
}
