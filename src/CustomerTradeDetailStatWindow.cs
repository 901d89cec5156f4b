/*
 * Shows a paged customer goods sales summary, bound once on load from the dictionary it receives;
 * the trade analysis window fills that dictionary with its toolbar filters and the chosen
 * customer_id.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "客户商品销售汇总表",
                                    Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
                                    View = "statistic/sta_sell/customer_trade_analysis_detail.html",
                                    Width = 1200, Height = 560)]
    public class CustomerTradeDetailStatWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            Q("#customer_trade_detail").DbPageBind("statistic.StatSalesStatistic.queryStatCustomTradeDetail", args);
        }
    }
}
