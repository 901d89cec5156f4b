/*
 * Lets the user pick one supplier for a given shop and hands the choice back on the window's
 * argument object.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class DaiFaDistributeParams
    {
        public int shopId;
        public int supplierId;
    }
    [Window(View = "sales/trade_check/daifa_supplier_select.html", Title = "选择供销商", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 300, Height = 200)]
    class DistributeSelectWindow : BaseWindow<DaiFaDistributeParams>
    {
        public DistributeSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#supplier_list").DbBindSelect("setting.Shop.getShopSupplierList", args.shopId);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            int supplierId = Q("#supplier_list").IntegerValue;
            // An IntegerValue of 0 means no supplier was chosen, so the dialog stays open.
            // Otherwise the id is stored on args before EndDialog(1).
            if(supplierId == 0){
                Alert("请选择要推送的供销商");
                return;
            }
            args.supplierId = supplierId;
            EndDialog(1);
        }
    }
}
