/*
 * Shows the orders behind one salesman's performance row. On load it binds the argument dictionary
 * from the opening window as a paged query to #trade_list; SalesManPerformWindow passes its last
 * search's filters plus salesman_id.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 业务员绩效详细信息
    /// </summary>
    [Window(View = "statistic/sta_performance/salesman_performance_detail.html", Title = "业务员绩效详细-全部订单", Width = 960, Height = 640, Style = Style.WS_POPUP)]
    class SalesManPerformDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        public SalesManPerformDetailWindow() : base()
        {

        }

        protected override void OnLoad()
        {
            Q("#trade_list").DbPageBind("statistic.SalesmanPerformStatisic.salesmanPerformDetails", args);
        }

    }
}
