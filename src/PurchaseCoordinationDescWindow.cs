/*
 * Shows an introduction page for purchase coordination. On load it calls a role check only when
 * the fenxiao module is switched on and a non-empty fx_nick_no is configured. Unloading always
 * reports IDOK, and clicking #yuque opens a help page through Utils.ShellExec.
 */
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "purchase/purchase_order/purchase_coordination_ad.html", Title = "采购协同功能介绍",
       Style = Htmlayout.Style.WS_VISIBLE, Width = 570, Height = 600)]
    class PurchaseCoordinationDescWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            string fxNo = DB.Cfg.Get("fx_nick_no", string.Empty);
            bool isOpenFenxiao = DB.Cfg.Get("sys_open_fenxiao_module", false);
            // Both settings must hold: a switched-on module with an empty number skips the call,
            // and so does a number with the module off.
            if (isOpenFenxiao && fxNo.Length > 0)
            {
                object auth = DB.Call("fenxiao.account.Account.checkRole");
            }
        }

        protected override void OnUnload()
        {
            // The result is set in OnUnload, so the caller sees IDOK however the window is closed.
            EndDialog(IDOK);
        }
        [Htmlayout.MouseClick("#yuque")]
        void CallYuque()
        {
            string url = "https://wiki.example/docs/purchase-coordination?singleDoc";
            Utils.ShellExec(url,null);
        }
    }
}
