/*
 * Shows return-and-exchange clerk performance. A query mode chosen from a dropdown is kept in a
 * field, persisted in LDB.Cfg and appended to every search's parameters. OnLoad sets a full-day
 * time range and restores the mode label but runs no search. Picking a mode or changing the
 * warehouse triggers a search.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(
        Title = "退换员绩效",
        View = "statistic/sta_performance/replacer_performance.html",
        Style = Htmlayout.Style.WS_OVERLAPPED | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
        Width = 960, Height = 640)]
    class ReplacerPerformWindow : BaseWindow<object>
    {
        /// <summary>
        /// The selected query mode. It is loaded from "replacer_performance_type_config" on load,
        /// replaced by OnClickQueryMode, and read by every OnClickSearch.
        /// </summary>
        int mode;
        protected override void OnLoad()
        {
            // This uses the local clock through DateTime.Now rather than Session.Now.
            string now = DateTime.Now.ToString("yyyy-MM-dd");
            // The range covers the whole day, from 00:00:00 through 23:59:59.
            string start = now + " 00:00:00";
            string end = now + " 23:59:59";
            Q("#cr_from").SetValue(start, true).SetAttr("defval", start, true);
            Q("#cr_to").SetValue(end, true).SetAttr("defval", end, true);

            mode = LDB.Cfg.Get("replacer_performance_type_config",0);
            // The button label is copied from the option whose mode attribute equals the stored
            // mode. With the default 0, that is option[mode=0].
            Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={mode}]").GetText(), true);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool replceByDate = Q("#group_by_date").BoolValue;
            //查询条件
            var initParma = this.ToQueryParam();
            // mode is not a form field, so it is added to the form parameters here.
            initParma.Add("mode", mode);
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                if (!replceByDate)
                    Q("#replacer_perform_list").DbBind("statistic.PerformStatistic.queryReplacerPerform", initParma);
                else
                    Q("#replacer_perform_list").DbBind("statistic.PerformStatistic.queryReplacerPerformByDate", initParma);
            }
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            // Re-runs the search only; unlike the shared-warehouse windows, nothing is saved.
            OnClickSearch();
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // An option without a mode attribute yields 0. The mode is saved, the button label
            // updated, and the list re-queried.
            mode = e.AttrInt("mode", 0);
            LDB.Cfg["replacer_performance_type_config"] = mode;
            Q("#btn_query_type").SetText(e.GetText(), true);
            OnClickSearch();
        }
    }
}
