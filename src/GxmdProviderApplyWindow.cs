/*
 * Shows the provider's current invitation code when opened. After confirmation, it asks the server
 * for a new code, which the prompt says voids the old one.
 */
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/gxmd/provider/gxmd_provider_apply.html", Title = "邀请加入共享面单", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 800, Height = 520)]
    class GxmdProviderApplyWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Reads the existing code without generating one.
            var code = (string)DB.Call("setting.gxmd.GxmdRelation.searchProviderApplyCode");
            Q("#apply_code").Field("gxmd_apply_code").SetValue(code);

        }
        [Click("#btn_apply")]
        void BtnApply()
        {
            if (Confirm("生成新的合作码后，老的合作码将会作废！"))
            {
                // A different call from OnLoad's, which produces a fresh code; nothing changes if
                // the user cancels.
                var code = (string)DB.Call("setting.gxmd.GxmdRelation.getProviderApplyCode");
                Q("#apply_code").Field("gxmd_apply_code").SetValue(code);
            }
        }
    }
}
