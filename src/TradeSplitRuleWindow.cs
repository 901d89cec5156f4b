/*
 * Limits the offline split goods count to 400 on top of the shared config window. Any larger
 * entry, such as 500, is reset to 400 as soon as it is edited.
 */
using Htmlayout;
using LorreZo;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/trade_split_rule.html", Title = "订单拆分",
    Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX,
    Width = 800, Height = 600)]
    class TradeSplitRuleWindow : SimpleConfigWindow
    {
        [Htmlayout.EditValueChanged("[key='sales_split_goods_max_num_offline']")]
        void OnChangeMergeMaxCount()
        {
            int varMax = Q("[key='sales_split_goods_max_num_offline']").IntegerValue;
            if (varMax > 400)
            {
                Q("[key='sales_split_goods_max_num_offline']").SetValue(400);
            }
        }
    }
}
