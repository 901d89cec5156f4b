/*
 * Applies a rule set and a date range to a batch of gift rules, either copying them or updating
 * them in place depending on isCopy. Save sends the rule ids with the #rule_set, #start_date and
 * #end_date values to one of two backend calls. It stores the returned list as errorList for the
 * caller and closes with result 1.
 */
using System;
using System.Collections.Generic;

using LorreZo.Model;

using Htmlayout;

namespace LorreZo.Control
{
    class GiftRuleBatchProcessParams
    {
        public List<int> ruleIds;
        public Boolean isCopy;            //是否是复制
        public System.Collections.IList errorList; //错误信息列表
    }

    [Window(View = "setting/strategy/gift_rule_batch_process.html", Title = "批量设置赠品策略",
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Width = 500, Height = 300)]
    class GiftRuleBatchProcessWindow : BaseWindow<GiftRuleBatchProcessParams>
    {
        [Click("#btn_save")]
        void OnSave()
        {
            if (args.isCopy)
            {
                args.errorList = (System.Collections.IList)DB.Call("setting.strategy.GiftRule.giftRuleBacthCopyProcess",
                    args.ruleIds, Q("#rule_set").GetValue(), Q("#start_date").GetValue(), Q("#end_date").GetValue());
            }
            else
            {
                args.errorList = (System.Collections.IList)DB.Call("setting.strategy.GiftRule.giftRuleBacthUpdateProcess",
                    args.ruleIds, Q("#rule_set").GetValue(),
                    Q("#start_date").GetValue(), Q("#end_date").GetValue());
            }
            EndDialog(1);
        }
    }
}
