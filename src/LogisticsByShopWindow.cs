/*
 * Lets each shop have its own logistics choice. On load, earlier overrides in args.Values, keyed
 * by shop id, are applied to the bound rows. On save, only rows whose choice differs from the
 * row's def attribute are collected, and they replace args.Values before the dialog closes with 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    using Model;

    [Window(View = "setting/logistics/logistics_by_shop.html", Title = "店铺指定物流", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 840, Height = 600)]
    internal class LogisticsByShopWindow : BaseWindow<FlowChartJsonOptionParams>
    {
        public LogisticsByShopWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#shop_list").DbBind("setting.Shop.logisticsByShop");
            // Without earlier values, each row keeps the logistics bound from the query.
            if (args.Values != null)
            {
                A("#shop_list tr:not(.header)").ForEach((Element e) =>
                {
                    string shopId = e.GetData("shop_id", string.Empty);
                    if (args.Values.ContainsKey(shopId))
                    {
                        e.Q("button[field=logistics_id]").SetValue(args.Values[shopId].ToInteger());
                    }
                });
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            var Values = new Dictionary<string, object>();
            var tabel = Q("#shop_list");
            foreach (Element tr in tabel.Rows())
            {
                string shopId = tr.GetData("shop_id", string.Empty);
                var defLogisticsId = tr.AttrInt("def", 0);
                var logisticsId = tr.Q("button[field=logistics_id]").IntegerValue;
                // A choice equal to the row's default is left out, so Values holds only overrides
                // and may be empty.
                if (defLogisticsId == logisticsId)
                {
                    continue;
                }

                Values[shopId] = logisticsId;
            }

            this.args.Values = Values;
            EndDialog(1);
        }
    }
}
