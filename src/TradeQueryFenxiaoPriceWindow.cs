/*
 * Shows the distribution prices of a trade's goods, one row per record returned by
 * queryFenxiaoPrice. A row whose tiered_price is not the text 未设置 gets a button that holds the
 * tier JSON as data. Moving the mouse over that cell parses the JSON with jsonToPrice and fills
 * the popup list with one line per tier.
 */
using Htmlayout;
using CommonUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Fastjson = fastJSON.JSON;
using fastJSON;

namespace LorreZo.Control
{
    internal class TradeQueryFenxiaoPriceParams
    {
        /// <summary>
        /// Id of the trade whose prices are listed, passed to the window as args.
        /// </summary>
        public int TradeId;
    }

    [Window(View = "sales/trade_check/trade_query_fenxiao_price.html", Title = "查看货品分销价", Style = Style.WS_MAXIMIZEBOX, Width = 970, Height = 500)]
    internal class TradeQueryFenxiaoPriceWindow : BaseWindow<TradeQueryFenxiaoPriceParams>
    {
        protected override void OnLoad()
        {
            var detailList = Q("#fenxiao_price_list");
            var records = (IList<object>)DB.Call("fenxiao.sales.TradeDealFenxiao.queryFenxiaoPrice", args.TradeId);
            foreach (Row rec in records)
            {
                var tr = Q("#fenxiao_price_list_temp > tr").Clone();
                tr.AppendTo(detailList);
                tr.Bind(rec);

                //绑定阶梯价
                if (!rec["tiered_price"].Equals("未设置"))
                {
                    // The bound text is swapped for a button; the raw JSON travels in the button's
                    // data and is read back by OnClickTieredPrice.
                    tr.Field("tiered_price").Clear();
                    tr.SetAttr("class", "tiered_price_tr");
                    var button = new Element("button", "查看阶梯价");
                    tr.Field("tiered_price").Append(button);
                    button.SetText("查看阶梯价");
                    button.SetData("tiered_price", rec["tiered_price"]);
                    button.SetAttr("class", "btn_tiered_price");
                }
            }
        }

        [MouseMove("#fenxiao_price_list > tr > td[field=tiered_price]")]
        void OnClickTieredPrice(Element e)
        {
            // Cells still showing the 未设置 text have no button, so there is nothing to show.
            if (e.GetText().Equals("未设置"))
            {
                return;
            }
            else
            {
                // The handler fires on every mouse move, so the list is cleared each time to keep
                // tiers from piling up.
                Q("#tiered_price_detail").ListViewClear();
                string details = e.Q(".btn_tiered_price").GetData("tiered_price", string.Empty);
                var oldPriceList = jsonToPrice(details);
                foreach (var newPrice in oldPriceList)
                {
                    var nMin = newPrice.min;
                    var nMax = newPrice.max;
                    var nPrice = newPrice.value;
                    var dic = new Dictionary<string, object>();
                    // Example: min 1 and max 10 show as "\t1\t-\t10".
                    dic["num"] = string.Format("\t{0}\t-\t{1}", nMin, nMax);
                    dic["value"] = nPrice;
                    var leve = Q("#tiered_price_detail_temp > tr").Clone().AppendTo(Q("#tiered_price_detail")).Bind(dic);
                }
                // Popup height follows the JSON length: a 100-character string gives 120px.
                Q("#tiered_popup").SetStyleAttr("height", details.Length + 20 + "px");
                Q("#tiered_price_detail").SetStyleAttr("height", details.Length + 20 + "px");
            }
        }

        private List<TieredPrice> jsonToPrice(string details)
        {
            List<object> jsonList = new List<object>();
            // A null or empty string yields an empty list. Each parsed item must be an object with
            // min, max and value keys.
            if (!String.IsNullOrEmpty(details))
            {
                jsonList = (List<object>)Fastjson.Parse(details);
            }
            List<TieredPrice> oldPriceList = new List<TieredPrice>();
            jsonList.ForEach(delegate (object o)
            {
                var paraDict = (IDictionary<string, object>)o;
                var price = new TieredPrice();
                price.min = paraDict["min"].ToInteger();
                price.max = paraDict["max"].ToInteger();
                price.value = paraDict["value"].ToDecimal();
                oldPriceList.Add(price);
            });
            return oldPriceList;
        }
    }
}
