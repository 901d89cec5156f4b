/*
 * Shows historical order detail rows from hisDetailQueryV1. On open it runs the search, or, when
 * sys_not_show_bigdata_onload is true, only attaches the query until the user clicks search.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(
        View = "sales/trade_history/trade_detail_history_v1.html",
        Title = "标准版历史订单",
        Style = Style.WS_OVERLAPPED,
        Width = 1024,
        Height = 768
    )]
    class TradeHistoryWindowV1 : BaseWindow<Object> {
        public TradeHistoryWindowV1() {
        }
        protected override void OnLoad() {
            ControlUtils.LoadCustomPropName(this,
                 CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", String.Empty, true
            );
            // load data
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                Q("#trade_list").Xcall("attach", "sales.TradeQuery.hisDetailQueryV1");
            } else {
                OnClickSearch();
            }
        }

        protected override void OnUnload() {
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch() {
            // The search sends every [qp] input of .flat_bar and, unlike the other history
            // searches, runs without a DB.Protect scope.
            Dictionary<string, object> vars = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_list").DbPageBind("sales.TradeQuery.hisDetailQueryV1", vars);
        }
    }
}
