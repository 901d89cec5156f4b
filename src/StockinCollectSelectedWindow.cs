/*
 * On load, binds the paged list to the selected-orders summary query, passing the list of ids
 * received as args.
 */
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(
   Title = "单据汇总",
   View = "statistic/sta_stock/stock_in_collect_selected.html",
   Style = Style.WS_BORDER | Style.WS_THICKFRAME,
   Width = 960,
   Height = 640
)]
    class StockinCollectSelectedWindow : BaseWindow<List<int>>
    {
        protected override void OnLoad()
        {
            Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStockinCollectSelected", args);
        }
    }
}
