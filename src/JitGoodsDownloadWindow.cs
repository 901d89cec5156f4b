/*
 * Downloads platform goods for the cooperation picked in the dialog. The shop field is disabled
 * and is filled only from the shop_id data of the chosen cooperation. Saving passes the filter-bar
 * values and the cooperation id to downloadApiGoods inside DB.Protect, then closes with result 1.
 */
using System.Collections.Generic;

using Htmlayout;

using LorreZo.Control;
using LorreZo.Model;

using CommonUtil;

using hg = System.Collections.Generic.Dictionary<string, object>;
using System.Data;
using System.Windows.Forms;


namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_goods_download.html",
            Title = "货品下载",
            Width = 400, Height = 300)]

    class JitGoodsDownloadWindow : BaseWindow<object>
    {
        public JitGoodsDownloadWindow()
        {
        }

        protected override void OnLoad()
        {
            this.Field("shop_id").SetState(ElementState.STATE_DISABLED);
        }

        [SelectChanged("#cooperation_id")]
        private void CooperationSel(Element e)
        {
            // The shop id is read from the data of the select's first child and defaults to 0.
            int shopId = e.Child(0).GetData("shop_id", 0);
            Q("#shop_id").DbBindSelect("setting.Shop.getShopById", shopId);
        }

        [Click("#btn_save")]
        private void ApiGoodsDownload()
        {
            object cooperationId = Q("#cooperation_id").GetValue();
            hg queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            using (DB.Protect(true, 180000))
            {
                DB.Call("sales.jit.JitApiGoods.downloadApiGoods", queryParam, cooperationId);
            }

            Alert("下载成功");
            this.EndDialog(1);
        }
    }
}
