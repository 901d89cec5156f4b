/*
 * Lists orders that received gifts from the rule whose id is args. On load it loads custom spec
 * property names, runs the first search and attaches the goods list to the order detail query.
 * Search adds rule_id to the filter bar's query parameters and binds #trade_list page by page.
 * Clicking a trade row fills #goods_list with that trade's order lines.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_trade_order.html", Title = "查看已送订单（最近14天赠送）",
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
         Width = 1200, Height = 600)]
    class GiftRuleTradeOrderWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP);
            OnClickSearch();
            Q("#goods_list").Xcall("attach", "sales.TradeQuery.queryOrdersAdapter");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> qps = Q(".flat_bar").ToQueryParam();
            // Add throws if the filter bar already yields a rule_id key.
            qps.Add("rule_id", args);
            Q("#trade_list").DbPageBind("setting.strategy.GiftRule.querySendGiftTradeOrder", qps);
        }

        [ClickTR("#trade_list > tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            Q("#goods_list").ListViewClear();
            List<object> ret = (List<object>)DB.Call("sales.TradeQuery.queryOrdersAdapter", tr.RecId());
            // The lines are sorted by gift_type in descending order, so for example type 2 lines
            // come before 1 and 1 before 0.
            ret.Sort((object o1, object o2) =>
            {
                Int32 type1 = ((IDictionary<string, object>)o1)["gift_type"].ToInteger();
                Int32 type2 = ((IDictionary<string, object>)o2)["gift_type"].ToInteger();
                return type2.CompareTo(type1);
            });
            foreach (Row one in ret)
            {
                // Each line gets its own clone of the template row, bound by rec_id to the detail
                // query.
                Q("#goods_list_temp > tr").Clone().AppendTo(Q("#goods_list")).Bind(one,
                    "rec_id", "sales.TradeQuery.queryOrdersAdapter");
            }
        }
    }
}
