/*
 * Shows an export view of thermogram data, prefilled from the dictionary passed in by the opening
 * window: warehouse, zone, date range and show type. OnLoad fills the filter inputs and attaches
 * the list to the query that getUrlByShowType picks. Searching and changing the show type rebind
 * the list through the same mapping, and export writes out whatever the list currently holds.
 */
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Service;
using Htmlayout;
using System.Windows.Forms;
using System.Data;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/zone_map_thermogram_export.html", Title = "拣货区热力图导出", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 1024, Height = 600)]
    public class ExportZoneMapThermogramWindow : BaseWindow<Dictionary<string, object>>
    {
        public ExportZoneMapThermogramWindow()
        {
        }
        protected override void OnLoad()
        {
            object warehouseId = args.GetValue("warehouse_id", null);
            // Zone options depend on the warehouse, so the zone list is bound and its value set
            // only when a warehouse id was passed in.
            if (warehouseId != null)
            {
                Q($"#warehouse_id").SetValue(warehouseId);
                var zoneE = Q("#zone_id");
                zoneE.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
                zoneE.SetValue(args.GetValue("zone_id", null));
            }
            object startDate = args.GetValue("start_date", null);
            Q("[qp=start_date]").SetValue(startDate, true).SetAttr("defval", startDate);
            object endDate = args.GetValue("end_date", null);
            Q("[qp=end_date]").SetValue(endDate, true).SetAttr("defval", endDate);
            var showTypeE = Q("[qp=show_type]");
            // The value is cast straight to int, so a passed show_type must be a boxed int; a
            // missing key gives 0, which selects the trade query.
            int showType = (int)args.GetValue("show_type", 0);
            showTypeE.SetValue(showType);
            Q("#zone_thermogram_list").Xcall("attach", getUrlByShowType(showType));
        }

        /// <summary>
        /// Maps 1 to the supply query, 2 to the pick query and any other value, 0 included, to the
        /// trade query.
        /// </summary>
        private string getUrlByShowType(int showType)
        {
            string url = string.Empty;
            switch (showType)
            {
                case 1:
                    url = "statistic.AdvanceAnalysisStatistic.exportThermogramDataSupply";
                    break;
                case 2:
                    url = "statistic.AdvanceAnalysisStatistic.exportThermogramDataPick";
                    break;
                default:
                    url = "statistic.AdvanceAnalysisStatistic.exportThermogramDataTrade";
                    break;
            }
            return url;
        }

        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e)
        {
            int warehouseId = e.IntegerValue;
            var zoneE = Q("#zone_id");
            zoneE.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
            // A zone id saved per warehouse under zone_thermogram_ plus the id is reselected; 0
            // means none was saved.
            int savedZoneId = LDB.Cfg.Get("zone_thermogram_" + warehouseId, 0);
            if (savedZoneId != 0) { zoneE.SetValue(savedZoneId); }
        }

        [SelectChanged("#show_type")]
        void OnShowTypeChange(Element e)
        {
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Reads every [qp] input inside .flat_bar as a query parameter before paging the list.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            int showType = Q("#show_type").IntegerValue;
            Q("#zone_thermogram_list").DbPageBind(getUrlByShowType(showType), queryParams);
        }

        [Click("#btn_export")]
        protected void OnClickExport()
        {
            ExportListView("#zone_thermogram_list", false);
        }
    }
}
