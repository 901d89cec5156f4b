/*
 * Runs a trial of the gifts a rule would give for a trade, taking both ids from the argument
 * dictionary, and lists the result.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using System.Web;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_trial.html", 
        Title = "阶梯满赠赠品试算",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1200, Height = 600)]
    class LadderGiftTrial : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            Q("#gift_list").DbBind("setting.strategy.LadderGiftRule.trialGift", args["trade_id"], args["rule_id"]);
            // One child or fewer counts as no gifts, so the window alerts and closes at once with
            // result 1.
            if (Q("#gift_list").ChildrenCount <= 1)
            {
                Alert("没有赠品", false);
                EndDialog(1);
            }
        }
    }
}
