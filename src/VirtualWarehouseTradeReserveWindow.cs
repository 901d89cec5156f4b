/*
 * Lists virtual warehouse orders in a paged list. On open it defaults the date range to the last
 * seven days and runs the search.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
       View = "stock/stock_query/stock_virtual_warehouse_reserve.html",
       Title = "虚拟仓订单",
       Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
       Width = 1024,
       Height = 768
     )]
    public class VirtualWarehouseTradeReserveWindow : BaseWindow<object>
    {
        public VirtualWarehouseTradeReserveWindow()
        {
        }

        protected override void OnLoad()
        {
            // Session.Now sets the range: 00:00:00 seven days back through 23:59:59 today. For
            // example, on the 10th the range is the 3rd 00:00:00 to the 10th 23:59:59.
            DateTime now = Session.Now;
            string start = now.AddDays(-7).ToString("yyyy-MM-dd");
            start += " 00:00:00";
            // Each bound is also written to the field's defval attribute.
            Q("#vir_from").SetValue(start).SetAttr("defval", start);

            string end = now.ToString("yyyy-MM-dd");
            end += " 23:59:59";
            Q("#vir_to").SetValue(end).SetAttr("defval", end);

            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // Filters come only from the [qp] fields in the flat bar, including the two date
            // fields.
            Q("#vw_trade_list").DbPageBind("setting.strategy.VirtualWarehouse.queryTradeReserve", param);
        }
    }
}
