/*
 * Edits one shop-to-owner mapping. The args supply the record id, the shop and the owner number,
 * and saving sends the form with that id as rec_id and then closes with 1.
 */
using Htmlayout;

namespace LorreZo.Control
{
    using Model;

    [Window(View = "setting/shop/new_shop_owner_map.html", Title = "店铺货主设置",
        Style = Style.WS_POPUP, Width = 550, Height = 260)]
    internal class newShopOwnerMapWindow : BaseWindow<ShopOwnerParams>
    {
        private int id;

        public newShopOwnerMapWindow()
        {
        }

        protected override void OnLoad()
        {
            // With no args, the id stays 0 and the fields keep their defaults.
            if (args != null)
            {
                id = args.id;
                Q("#shop_id").SetValue(args.shopId);
                Q("#owner_no").SetValue(args.ownerNo);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave(Element e)
        {
            var shop_ids_val = Q("[qp=shop_id]").StringValue;
            if (shop_ids_val == null || shop_ids_val == string.Empty)
            {
                Alert("请选择店铺");
                return;
            }
            // A comma in the value means several shops were chosen, which is rejected.
            if (shop_ids_val.IndexOf(",") != -1)
            {
                Alert("请选择单个店铺");
                return;
            }
            var shopData = this.ToQueryParam("#shop_owner_map", "[qp]");
            shopData.Add("rec_id", id);
            DB.Call("setting.Shop.saveShopOwnerMap", new object[] { shopData });

            Alert("完成");
            EndDialog(1);
        }

    }
}
