/*
 * Lists archived order detail rows through the hisDetailQuery query. On open it either runs the
 * search or, when a setting says not to, only attaches the query to the list. Two import buttons
 * let the user bring in a column of order ids or numbers. Those entries are checked for count and
 * length, then passed with an id type to the same paged query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(
        View = "sales/trade_history/trade_detail_history.html",
        Title = "历史订单明细",
        Style = Style.WS_OVERLAPPED,
        Width = 1024,
        Height = 768
    )]
    class TradeDetailHistoryWindow : BaseWindow<Object> {
        public TradeDetailHistoryWindow() {
        }
        protected override void OnLoad() {
            // Loads custom property names into #trade_type_prop before any rows are loaded.
            ControlUtils.LoadCustomPropName(this,
                 CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", String.Empty, true
            );
            // load data
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                Q("#trade_list").Xcall("attach", "sales.HisTradeQuery.hisDetailQuery");
            } else {
                OnClickSearch();
            }
        }

        protected override void OnUnload() {
        }

        [MouseClick("#btn_search_tid,#btn_search_trade_no")]
        void OnClickBatchSearch(Element e) {
            // The button id picks the type: "1" or "2" for the two known buttons; any other id
            // keeps "0" and an empty column name.
            string searchType = "0";
            string showName = string.Empty;
            string id = e.Attr("id");
            if (id == "btn_search_tid") {
                showName = "原始单号";
                searchType = "1";
            } else if (id == "btn_search_trade_no") {
                showName = "订单编号";
                searchType = "2";
            }
            var importParams = new ExcelColumnImportParams();
            importParams.Title = "导入" + showName;
            importParams.ColumnName = showName;
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams, null) == IDOK) {
                // More than 3000 entries, or any entry over 40 characters, stops with an alert and
                // runs no query; the length message points at the separator used when splitting.
                if (importParams.ColumnData.Length > 3000) {
                    Alert("查询数量不能大于3000");
                    return;
                }
                foreach (String tradeNo in importParams.ColumnData) {
                    if (tradeNo.Length > 40) {
                        Alert(showName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }
                Dictionary<String, object> cond = new Dictionary<String, object>();
                cond.Add("id_type", searchType);
                // The imported list goes as an extra argument beside cond, which holds only
                // id_type, so the [qp] filters are not sent here.
                Q("#trade_list").DbPageBind("sales.HisTradeQuery.hisDetailQuery", cond, importParams.ColumnData);
            }
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch() {
            Dictionary<string, object> vars = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 5 * 60 * 1000)) {
                Q("#trade_list").DbPageBind("sales.HisTradeQuery.hisDetailQuery", vars);
            }
        }
    }
}
