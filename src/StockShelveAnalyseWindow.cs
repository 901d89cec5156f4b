/*
 * Replenishment analysis window. It defaults the range to 00:00:00 yesterday through 23:59:59
 * today, searches shortly after load and whenever the warehouse changes, and binds the full,
 * unpaged result.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control
{

    [Window(Title = "补货分析", View = "statistic/sta_advance/stock_shelve_analyse.html", Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockShelveAnalyseWindow : BaseWindow<Object>
    {

        public StockShelveAnalyseWindow() { }

        protected override void OnLoad()
        {
            //默认为前一天00：00：00  至当前日期23：59：59
            DateTime date = Session.Now;
            string fromTime = date.AddDays(-1).ToString("yyyy-MM-dd") + " 00:00:00";
            Q("#ct_from").SetValue(fromTime, true).SetAttr("defval", fromTime);
            string toTime = date.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#ct_to").SetValue(toTime, true).SetAttr("defval", toTime);

            // The first search runs 10 ms after load rather than inside OnLoad.
            SetTimeout(() => {
                OnClickSearch();
            }, 10, false);
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange() {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The bind runs inside a DB.Protect scope with 180 * 1000 = 180000 ms, or 180 seconds,
            // which ends once DbBind returns.
            Dictionary<string, object> queryParams = Q(".flat_bar").ToQueryParam("[qp]");
            //修改此查询超时时间
            using (LorreZo.Model.DB.Protect(true, 180 * 1000))
            {
                //请求数据
                Q("#position_list").DbBind("statistic.AdvanceAnalysisStatistic.shelveAnalysis", queryParams);
            }
        }
    }
}
