/*
 * Shows virtual warehouse forecast sales numbers over a day range. OnLoad attaches #account_list
 * to the query and sets both start and end day to today. The search button binds the list with the
 * form's parameters. The relationOrderParams argument is never read here.
 */
using System;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/virtual_warehouse_stock_account.html",
        Title = "虚拟仓库存分配查询",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 900, Height = 600)]
    class VirtualWarehouseStockAccountWindow : BaseWindow<relationOrderParams>
    {
        public VirtualWarehouseStockAccountWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            Q("#account_list").Xcall("attach", "setting.strategy.VirtualWarehouse.queryForecastSalesNum");
            // Uses the local DateTime.Now rather than Session.Now, so the default day follows the
            // client machine's clock.
            var now = DateTime.Now;
            var start = now.ToString("yyyy-MM-dd");
            var end = now.ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(start, true).SetAttr("defval", start, true);
            Q("#end_day").SetValue(end, true).SetAttr("defval", end, true);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = this.ToQueryParam();
            Q("#account_list").DbPageBind("setting.strategy.VirtualWarehouse.queryForecastSalesNum",qp);
        }
    }
}
