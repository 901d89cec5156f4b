/*
 * Shows gift trial results. args["gift_result"] holds a list of dictionaries, one per gift, and
 * each becomes a cloned template row in #gift_list with the goods, spec, quantity, suite flag and
 * matched rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Htmlayout;

using LorreZo.Model;

using fastJSON;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_trial.html", Title = "赠品试算",
            Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
            Width = 1200, Height = 600)]
    class GiftTrial : BaseWindow<Dictionary<string, Object>>
    {
        public GiftTrial()
            : base()
        {
        }

        protected override void OnLoad()
        {
            Element el = Q("#gift_list_temp > tr");
            IList result = (IList)args["gift_result"];
            foreach (Object o in result)
            {
                // Every key read below must be present in each entry, and is_suite must hold a
                // bool; otherwise the indexer or the cast throws. The bool is shown as 是 or 否.
                IDictionary<string, object> giftInfo = (IDictionary<string, object>)o;
                Dictionary<string, Object> row = Q("#gift_list").Fields(true, "goods_no", "goods_name", "spec_no", "spec_name"
                    , "num", "is_suite", "rule_no", "rule_name");

                // Cloning leaves the template row untouched for the next entry.
                Element e = el.Clone();
                Q("#gift_list").Append(e);
                // 货品编码
                e.Field("goods_no").SetValue(giftInfo["goods_no"]);
                // 货品名称
                e.Field("goods_name").SetValue(giftInfo["goods_name"]);
                // 规格编码
                e.Field("spec_no").SetValue(giftInfo["spec_no"]);
                // 规格名称
                e.Field("spec_name").SetValue(giftInfo["spec_name"]);
                // 赠送数量
                e.Field("num").SetValue(giftInfo["num"]);
                // 是否是组合装
                e.Field("is_suite").SetValue((bool)giftInfo["is_suite"]?"是":"否");
                // 命中的规则编码
                e.Field("rule_no").SetValue(giftInfo["rule_no"]);
                // 命中的规则名
                e.Field("rule_name").SetValue(giftInfo["rule_name"]);
            }
        }
    }
}
