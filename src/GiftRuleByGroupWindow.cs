/*
 * Lists the gift rules in the same group, binding #gift_list on load to a backend query that takes
 * args as its only parameter.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_by_group.html", Title = "相同分组下的赠品策略",
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
         Width = 1200, Height = 600)]
    class GiftRuleByGroupWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q("#gift_list").DbBind("setting.strategy.GiftRule.queryByRuleGroup", args);
        }
    }
}
