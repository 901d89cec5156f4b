/*
 * Popup dialog for choosing a shop. On save it reads the shop_id field and refuses a missing or
 * zero value with an alert. Otherwise it stores the id in args.shopId and closes with IDOK.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View="goods/goods_spec/crm_goods_shop.html",
        Title="选择上传的crm店铺", Style=Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width=400, Height=200)]
    class CRMGoodsShop:BaseWindow<CRMShop>
    {
        [Click("#btn_save")]
        private void OnCliclBtnSave()
        {
            if (Q("[field='shop_id']").GetValue() == null)
            {
                Alert("请选择要上传的店铺");
                return;
            }

            int shopId = Q("[field='shop_id']").GetValue().ToInteger();
            if (shopId == 0)
            {
                Alert("请选择要上传的店铺");
                return;
            }

            args.shopId = shopId;
            EndDialog(IDOK);
        }
    }
}
