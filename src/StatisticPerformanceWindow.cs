/*
 * Two statistics windows load today's date from Session.Now into their from/end fields and then
 * schedule a first query. Each search rebinds one result list from a server query, and a "by date"
 * checkbox picks which of two queries is used. Every query runs inside a DB.Protect scope. The
 * inspector window also restores the last warehouse from LDB.Cfg on load, writes the current
 * selection back after each search, and searches again when the warehouse changes.
 */
using Htmlayout;
using fastJSON;

using LorreZo.Model;

using LorreZo.Service;
using LorreZo.Control;

namespace LorreZo.Control {
    /// <summary>
    /// 包装员绩效
    /// </summary>
    [WindowAttribute(Title = "分装员绩效", View = "statistic/sta_performance/packing_staff_performance.html", Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
         Width = 960, Height = 640)]
    class PackingStaffPerformWindow : BaseWindow<object> {
        /// <summary>
        /// 缺省构造
        /// </summary>
        public PackingStaffPerformWindow() : base() {
        }

        /// <summary>
        /// 加载完成事件
        /// </summary>
        protected override void OnLoad() {
            // 北京时间
            var date = Session.Now.ToString("yyyy-MM-dd");
            // Today's date is set both as the shown value and as the field's defval attribute.
            Q("#packing_staff_from").SetValue(date, true).SetAttr("defval", date, true);
            Q("#packing_staff_end").SetValue(date, true).SetAttr("defval", date, true);
            // The first search waits 10 ms through SetTimeout instead of running inside OnLoad, so
            // it runs after OnLoad has returned.
            Window.SetTimeout(() => { OnClickSearch(); }, 10);
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch() {
            // The checkbox picks which of the two queries fills the same list.
            var isByDate = Q("#packing_staff_by_date").BoolValue;
            // Collects the [qp] fields inside .flat_bar into the query parameters, so the date
            // range set in OnLoad is part of the first query.
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            // 使用数据保护，以便于查询大量数据后不会导致系统冻结的情况
            using (DB.Protect(true, 180000)) {
                if (!isByDate) {
                    // 分装人员绩效
                    Q("#packing_staff_perform_list").DbBind("statistic.PerformStatistic.packingStaffPerform", queryParam);
                }
                else {
                    // 按日统计分装人员绩效
                    Q("#packing_staff_perform_list").DbBind("statistic.PerformStatistic.packingStaffPerformByDate", queryParam);
                }

            }
        }
    }
    /// <summary>
    /// 质检员绩效
    /// </summary>
    [WindowAttribute(Title = "质检员绩效", View = "statistic/sta_performance/inspector_performance.html", Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
         Width = 960, Height = 640)]
    public class InspectorPerformWindow : BaseWindow<object> {
        /// <summary>
        /// 缺省构造
        /// </summary>
        public InspectorPerformWindow() : base() {
        }

        /// <summary>
        /// 加载完成事件
        /// </summary>
        protected override void OnLoad() {
            // 北京时间
            var date = Session.Now.ToString("yyyy-MM-dd");
            Q("#inspect_from").SetValue(date, true).SetAttr("defval", date, true);
            Q("#inspect_end").SetValue(date, true).SetAttr("defval", date, true);
            // Restores the warehouse that OnClickSearch saved, or -1 when nothing has been saved
            // yet.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("warehouse_id", -1), true);
            Window.SetTimeout(() => { OnClickSearch(); }, 10);
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch() {
            // Reads Value and casts it, where the packing window uses BoolValue; a Value that is
            // not a bool throws InvalidCastException.
            var isByDate = (bool)Q("#chk_by_date").Value;
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            //使用数据保护，以便于查询大量数据后不会导致系统冻结的情况
            using (DB.Protect(true, 180000)) {
                if (!isByDate) {
                    Q("#inspector_perform_list").DbBind("statistic.PerformStatistic.inspectorPerform", queryParam);
                }else {
                    Q("#inspector_perform_list").DbBind("statistic.PerformStatistic.inspectorPerformByDate", queryParam);
                }
                
            }
            // Saved after the query so the next OnLoad preselects this warehouse.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value; 
        }

        /// <summary>
        /// 仓库发生变更
        /// </summary>
        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChanged() {
            // A warehouse change runs the full search, and that search also stores the new
            // warehouse.
            this.OnClickSearch();
        }
    }

    /// <summary>
    /// 出库单窗口参数
    /// </summary>
    class StockOutWindowParam {
        public int stockoutId;
        public int stockoutType;
        public int orderType;
    }
}
