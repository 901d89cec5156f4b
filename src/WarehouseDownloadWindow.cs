/*
 * WarehouseDownloadWindow downloads warehouses of a chosen type from a chosen shop. The warehouse
 * type select drives both the shop list, which is rebound for each type, and whether the seller
 * number block is shown. Download sends shop, type and seller number in one call.
 */
using LorreZo;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "setting/warehouse/warehouse_download.html", Title = "仓库下载", Width = 400, Height = 300, Style = Htmlayout.Style.WS_VISIBLE
        | Htmlayout.Style.WS_CAPTION
        | Htmlayout.Style.WS_SYSMENU
        | Htmlayout.Style.WS_MAXIMIZEBOX)]
    class WarehouseDownloadWindow : BaseWindow<int>
    {
        private void refreshShop() {
            int warehouseType = Q("#warehouse_type_list").IntegerValue;
            // Type 4 lists shops of platform 3, and type 6 lists shops of platform 69. Any other
            // type leaves the current shop options unchanged.
            if (warehouseType == 4) {
                Q("#platform_shop_list").DbBindSelect("setting.Shop.queryByPlatform", new object[]{3});
            }
            else if (warehouseType == 6) {
                Q("#platform_shop_list").DbBindSelect("setting.Shop.queryByPlatform", new object[] { 69 });
            }
        }

        override protected void OnLoad()
        {
            refreshShop();
        }

        override protected void OnUnload()
        {
        }

        [Htmlayout.SelectChanged("#warehouse_type_list")]
        private void OnChangeType()
        {
            int warehouseType = Q("#warehouse_type_list").IntegerValue;
            if (warehouseType == 4)
            {
                // The seller number block is shown for type 4 and hidden for type 6. Other types
                // keep its current visibility.
                Q("#seller_no_div").RemoveAttr("style", true);
            }
            else if (warehouseType == 6) {
                Q("#seller_no_div").SetAttr("style", "display:none", true);
            }
            refreshShop();
        }

        [Htmlayout.Click("#btn_download")]
        private void OnClickDownload()
        {
            int warehouseType = Q("#warehouse_type_list").IntegerValue;
            int platformId = Q("#platform_shop_list").IntegerValue;
            string sellerNo = Q("#seller_no").StringValue;
            // An empty seller code is rejected only for type 3. The success alert follows the call
            // without checking its result.
            if (warehouseType == 3 && string.IsNullOrEmpty(sellerNo))
            {
                Alert("商家编码不能为空", false);
                return;
            };
            DB.Call("setting.Warehouse.downloadWarehouse", new object[]{platformId, warehouseType, sellerNo});
            Alert("下载成功", false);
        }
    }
}
