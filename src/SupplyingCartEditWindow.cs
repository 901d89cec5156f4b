/*
 * Creates or edits one supplying cart: a positive CartId loads its data, otherwise the title
 * switches to a new cart.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/pda/supplying_cart_edit.html", Title = "编辑补货车", Width = 350, Height = 200)]
    internal class SupplyingCartEditWindow : BaseWindow<SupplyingCartEditParams>
    {
        protected override void OnLoad() {
            if (args.CartId > 0)
                Q("#cart_info").DbBind("wms.stockout.SupplyingCart.get", args.CartId);
            else
                this.SetTitle("新建补货车");
        }
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Sends cart_no, remark, the cart id and the warehouse id to one insert-or-update
            // call, then closes with result 1.
            var param = Q("#cart_info").Fields(false, "cart_no", "remark");
            param["cart_id"] = args.CartId;
            param["warehouse_id"] = args.WarehouseId;
            DB.Call("wms.stockout.SupplyingCart.insertOrUpdate", param);

            EndDialog(1);
        }
    }
}
