/*
 * Pick analysis window. It defaults the date range to yesterday through today, loads the zone list
 * for the selected warehouse, and shows paged results with a version flag that is read from
 * configuration and written back when switched. Selected positions appear in one map window, which
 * is created on first use and later reloaded and raised.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LorreZo.Model;
using LorreZo.Service;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control
{

    [Window(Title = "拣货分析", View = "statistic/sta_advance/stock_pick_analyse.html", Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockPickAnalyseWindow : BaseWindow<Object>
    {

        /// <summary>
        /// Imported from user32 to raise the existing map window above others.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool BringWindowToTop(IntPtr hWnd);

        /// <summary>
        /// Created on first use, then reused for every later request.
        /// </summary>
        private PickPositionMapWindow positionWindow;
        /// <summary>
        /// Persisted as stock_pick_analyse_version; when true the button offers '切换旧版'.
        /// </summary>
        bool version = false;

        public StockPickAnalyseWindow() { }

        protected override void OnLoad()
        {
            //默认为前一天00：00：00  至当前日期
            DateTime date = Session.Now;
            string startDate = date.AddDays(-1).ToString("yyyy-MM-dd");
            // The field value and its defval attribute get the same date.
            Q("#start_date").SetValue(startDate, true).SetAttr("defval", startDate);
            string endDate = date.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(endDate, true).SetAttr("defval", endDate);
            //初始化列表属性
            Q("#position_list").Xcall("attach", new object[] { "statistic.AdvanceAnalysisStatistic.pickAnalysis" });
            //取配置信息
            version = LDB.Cfg.Get("stock_pick_analyse_version", false);
            string needChangeVersion = version ? "切换旧版" : "切换新版";
            Q("#switch").SetText(needChangeVersion);

            // Runs the warehouse handler once so the zone list matches the starting warehouse.
            OnWarehouseChange(Q("#warehouse_id"));
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange(Element el)
        {
            int warehouseId = el.IntegerValue;
            //warehouse changed,so update the areaid
            Q("#zone_id").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, -2);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> queryParams = Q(".flat_bar").ToQueryParam("[qp]");
            // The version flag goes into the query so the server can pick which analysis to run.
            queryParams.Add("version", version);
            //请求数据
            Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.pickAnalysis", queryParams);
        }

        [Command("#mnu_pos_dist")]
        private void OnPositionDist(Element e)
        {
            List<int> pos = Q("#position_list").SelectedRowsId(false);
            int posLen = pos.Count;
            if (posLen == 0)
            {
                Alert("请选择货位");
                return;
            }
            Dictionary<string, Object> param = new Dictionary<string, Object>();
            param["warehouse_id"] = Q("#warehouse_id").IntegerValue;
            param["zone_id"] = Q("#zone_id").IntegerValue;
            param["position_list"] = pos;
            // Only the first request builds the window; later ones reload it with LoadPickOrder
            // and bring it to the top after 500 ms.
            if (positionWindow == null)
            {
                positionWindow = (PickPositionMapWindow)MakeWindow(IntPtr.Zero, "PickPositionMapWindow", param, null, false, null);
            }
            else
            {
                positionWindow.LoadPickOrder(param);
                SetTimeout(() =>
                {
                    var hwnd = positionWindow.Hwnd();
                    BringWindowToTop(hwnd);
                }, 500, false);
            }
        }

        [Click("#switch")]
        private void OnClickSwitch()
        {
            //切换版本
            version = !version;
            //写到配置文件,以后默认使用这个版本了
            LDB.Cfg["stock_pick_analyse_version"] = version;
            // The new choice is saved right away, but the list is not queried again until the next
            // search.
            string needChangeVersion = version ? "切换旧版" : "切换新版";
            Q("#switch").SetText(needChangeVersion);
        }
    }
}
