/*
 * Lists trades that received gifts under the rule id given as the window argument, and shows the
 * order lines of whichever trade is clicked. The trade list is page-bound on load and on each
 * search. Each row click runs a fresh query for that one trade and rebuilds the lower list from a
 * template row.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using fastJSON;
using System.Web;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_trade_order.html", 
        Title = "查看已送订单（最近14天赠送）",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1200, Height = 600)]
    class LadderGiftRuleTradeOrderWindow : BaseWindow<int>
    {       
        protected override void OnLoad()
        {
            Control.ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, "#specprop", string.Empty, true);
            this.OnClickSearch();
            Q("#goods_list").Xcall("attach", "sales.TradeQuery.queryOrdersAdapter");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = Q(".flat_bar").ToQueryParam();
            // The rule id from the window argument is added to whatever filters the toolbar
            // supplies.
            param.Add("rule_id", args);
            Q("#trade_list").DbPageBind("setting.strategy.LadderGiftRule.querySendGiftTradeOrder", param);
        }

        [ClickTR("#trade_list > tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            Q("#goods_list").ListViewClear();
            List<object> items = (List<object>)DB.Call("sales.TradeQuery.queryOrdersAdapter", tr.RecId());
            // Sorts by gift_type in descending order because the comparison puts o2 before o1, so
            // types 0, 2, 1 come out as 2, 1, 0. List.Sort is not stable, so lines with equal
            // types may change order.
            items.Sort(
                delegate(object o1, object o2)
                {
                    var o1Detail = (IDictionary<string, object>)o1;
                    var o2Detail = (IDictionary<string, object>)o2;
                    int gift_type_base = o1Detail["gift_type"].ToInteger();
                    return o2Detail["gift_type"].ToInteger().CompareTo(gift_type_base);

                });
            foreach (Row r in items)
            {
                // Each line gets a new clone of the hidden template row, bound by rec_id with the
                // same query name that was attached on load.
                Q("#goods_list_temp > tr").Clone().AppendTo(Q("#goods_list"))
                    .Bind(r, "rec_id", "sales.TradeQuery.queryOrdersAdapter");
            }
        }
    }
}
