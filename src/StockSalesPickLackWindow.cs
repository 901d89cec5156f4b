/*
 * Shows pick shortage records as a table or chart. When opened with args, it fills the warehouse
 * and dates from them and binds using the args dictionary itself; otherwise it defaults both dates
 * to today and runs a normal search. Search uses the chart URL in chart mode, and in table mode a
 * per-record or per-spec query depending on group_by_spec.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using Row = LorreZo.Model.Row;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_pick_lack.html", Title = "拣货缺货记录", Width = 1024, Height = 768)]
    public class StockSalesPickLackWindow : BaseWindow<Dictionary<String,Object>>
    {
        protected override void OnLoad()
        {
            if (args != null)
            {
                // args must contain warehouse_id, start_date and end_date.
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"].ToInteger(), true);
                Q("#start_date").SetValue(args["start_date"].ToString(), true).SetAttr("defval", args["start_date"].ToString(), true);
                Q("#end_date").SetValue(args["end_date"].ToString(), true).SetAttr("defval", args["end_date"].ToString(), true);
                // This first bind uses args as passed, not the form fields, so any other filter on
                // the bar is not applied until the next search.
                Q("#pick_lack_list").DbPageBind("wms.stockout.Sales.getPickLackDetail", args);
            }
            else
            {
                var now = Session.Now;
                string start_date = now.ToString("yyyy-MM-dd");
                Q("#start_date").SetValue(start_date, true).SetAttr("defval", start_date, true);
                string end_date = now.ToString("yyyy-MM-dd");
                Q("#end_date").SetValue(end_date, true).SetAttr("defval", end_date, true);
                OnSearch();
            }
        }

        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // group_by_spec only matters in table mode; chart mode ignores it.
            bool group_by_spec = Q("[qp='group_by_spec']").BoolValue;
            Dictionary<String, Object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (Q("#table_chart").BoolValue)
            {
                dynamic web_ctl = AxCtrl("#web_ctrl");
                web_ctl.Navigate(ControlUtils.GetInternalUrl("/stock/sales/pick_lack_detail", param));
            }
            else if (!group_by_spec)
            {
                Q("#pick_lack_list").DbPageBind("wms.stockout.Sales.getPickLackDetail", param);
            }
            else
            {
                Q("#pick_lack_list").DbPageBind("wms.stockout.Sales.getPickLackDetailBySpec", param);
            }
        }

        [Click("#table_chart")]
        void OnSwitchChartTable(Element tableChart)
        {
            // Checked shows the chart area and hides #table; the search then runs for the new
            // mode.
            if (tableChart.BoolValue)
            {
                Q("#table").SetStyleAttr("display", "none", true);
                Q(C.Body).SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#table").SetStyleAttr("display", "block", true);
                Q(C.Body).SetStyleAttr("display", "none", true);
            }
            OnSearch();
        }
    }
}
