/*
 * Submits a shared-waybill apply code entered by the user and closes with 1 once the database call
 * returns, which the opening window treats as success.
 */
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "setting/gxmd/users/gxmd_apply.html", Title = "申请加入共享面单", Width = 800, Height = 520, Style = Style.WS_MAXIMIZE | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
    class GxmdUserApplyWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
        }
        
        [Click("#btn_apply")]
        void BtnApply()
        {
            string applyCode = Q("#apply_code").Field("gxmd_apply_code").StringValue;
            // An empty code is rejected with an alert, and the dialog stays open.
            if (applyCode == string.Empty)
            {
                Alert("输入的合作码为空!");
                return;
            }
            DB.Call("setting.gxmd.GxmdRelation.userApplyShareCode",applyCode);
            EndDialog(1);
        }

    }
}
