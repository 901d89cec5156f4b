/*
 * Displays a paged sales title statistics list. Load attaches the query method, and each search
 * clears the list and binds it again with the toolbar query parameters.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "销售主题(定制)",
        View = "statistic/sta_sell/stat_sales_title.html",
        Style = Style.WS_OVERLAPPED,
            Width = 960,
            Height = 640)]
    class StatSalesTitleWindow : BaseWindow<object>
    {

        protected override void OnLoad()
        {
          
            Q("#sales_title_list").Xcall("attach", "statistic.StatSalesStatistic.queryStatSalesTitle");
        }

       

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Clearing first removes the previous results before the new pages are bound.
            Q("#sales_title_list").Clear();
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#sales_title_list").DbPageBind("statistic.StatSalesStatistic.queryStatSalesTitle", qps);
        }
    }
}
