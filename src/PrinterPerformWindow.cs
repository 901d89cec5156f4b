/*
 * Shows printer performance. OnLoad restores the saved warehouses and attaches the printerPerform
 * statement to the list, but runs no search of its own. The search button binds either the
 * per-printer or the by-date statement. Warehouse changes are saved under
 * "printer_performance_warehouse_ids" without re-running the search.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(Title = "打单员绩效", View = "statistic/sta_performance/printer_performance.html",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 960, Height = 640)]
    class PrinterPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#consign_end").SetValue(now, true).SetAttr("defval", now, true);

            //仓库ids
            string warehouse_Ids = LDB.Cfg.Get("printer_performance_warehouse_ids", string.Empty);
            // A stored "2,7" becomes ["2", "7"]. An empty setting becomes [""].
            List<string> selecetedWarehouseIds = new List<string>(warehouse_Ids.Split(','));
            Q("#sel_warehouse").SetValue(selecetedWarehouseIds);
            // Unlike the other performance windows, load does not schedule OnClickSearch; the list
            // only gets the statement name through Xcall "attach".
            Q("#printer_perform_list").Xcall("attach", "statistic.PerformStatistic.printerPerform");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The date grouping comes from #group_by_date as BoolValue, not from a #chk_by_date
            // cast.
            bool consignByDate = Q("#group_by_date").BoolValue;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                if (!consignByDate)
                    Q("#printer_perform_list").DbBind("statistic.PerformStatistic.printerPerform", initParma);
                else
                    Q("#printer_perform_list").DbBind("statistic.PerformStatistic.printerPerformByDate", initParma);
            }
        }

        [SelectChanged("#sel_warehouse")]
        void OnWarehouseChanged()
        {
            IDictionary<string, object> qry_params = this.ToQueryParam();
            string warehouse_ids = qry_params.GetValue("warehouse_id", string.Empty).ToString();
            // Saved as a string, or as an empty string when warehouse_id is absent.
            LDB.Cfg.Set("printer_performance_warehouse_ids", warehouse_ids);
        }

    }
}
