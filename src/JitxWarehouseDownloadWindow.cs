/*
 * Downloads JITX warehouses for the chosen cooperation. It reuses the goods download view, hiding
 * the begin and end time fields and showing the warehouse type field. As in the goods download,
 * the disabled shop field follows the shop_id data of the chosen cooperation. Saving calls
 * downloadJitxWarehouse with the filter values and cooperation id inside DB.Protect, then closes
 * with result 1.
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
            Title = "JITX仓库下载",
            Width = 400, Height = 300)]

    class JitxWarehouseDownloadWindow : BaseWindow<int>
    {
        public JitxWarehouseDownloadWindow()
        {
        }

        protected override void OnLoad()
        {
            this.Field("shop_id").SetState(ElementState.STATE_DISABLED);
            this.Q("#div_begin_time").SetStyleAttr("display", "none");
            this.Q("#div_end_time").SetStyleAttr("display", "none");
            this.Q("#warehouse_type").SetStyleAttr("display", "block");
        }

        [SelectChanged("#cooperation_id")]
        private void CooperationSel(Element e)
        {
            // The shop id is read from the shop_id data of the select's first child and defaults
            // to 0.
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
                DB.Call("sales.jit.JitApiGoods.downloadJitxWarehouse", queryParam, cooperationId);
            }

            Alert("下载成功");
            this.EndDialog(1);
        }
    }
}
