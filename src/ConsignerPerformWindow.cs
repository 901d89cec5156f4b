/*
 * Shows consigner performance with the same load-then-search flow as the checker window. It also
 * remembers the warehouse choice in LDB.Cfg under "warehouse_id". FCheckerPerformWindow and
 * SorterPerformWindow read and write that same key, so a warehouse picked in one of these windows
 * preselects it in the others.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(
        Title = "发货员绩效",
        View = "statistic/sta_performance/consigner_performance.html",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    class ConsignerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#consign_end").SetValue(now, true).SetAttr("defval", now, true);
            // -1 is the fallback when no warehouse has been saved yet.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("warehouse_id", -1));
            Window.SetTimeout(() => {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool consignByDate = (bool)Q("#chk_by_date").Value;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // A checked by-date box selects consignerPerformByDate; otherwise consignerPerform
                // runs with the same parameters.
                if (consignByDate)
                    Q("#consigner_perform_list").DbBind("statistic.PerformStatistic.consignerPerformByDate", initParma);
                else
                    Q("#consigner_perform_list").DbBind("statistic.PerformStatistic.consignerPerform", initParma);
            }
            // The save happens after the bind. The stored warehouse is therefore the one shown
            // when the search ran, and it is what the next window reading this key opens with.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;
        }
    }
}
