/*
 * Shows per-item daily sales statistics in four grouping modes, with the chosen mode kept in the
 * `type` field. OnLoad fills both date fields and their `defval` attribute with today's date from
 * `Session.Now`, and shows the last refresh time stored in `DB.Cfg`. It then restores the mode
 * saved in `LDB.Cfg` and attaches the result list. Picking a mode saves it, relabels the mode
 * button, re-attaches the list to the matching query and runs a search at once. A search binds a
 * paged query chosen by `type` and then sets the list's border style depending on whether any data
 * rows are present.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System;
using System.Collections.Generic;
using CommonUtil;

namespace LorreZo.Control{
    [Window(Title = "单品统计", View = "fenxiao/provider/stat/sta_gx_spec_daysell.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class GxStaSpecDaySellWindow : BaseWindow<object>{
        /// <summary>
        /// Grouping mode, 1 to 4. Values outside that range leave the button and attachment
        /// unchanged in changeType, and OnClickSearch falls back to `gxStatSpecDaysellQuery`.
        /// </summary>
        private int type = 1;
        public GxStaSpecDaySellWindow(){
            
        }

        protected override void OnLoad(){
            DateTime ddate = Session.Now;
            string startDate = ddate.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(startDate).SetAttr("defval", startDate);
            string endDate = ddate.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(endDate).SetAttr("defval", endDate);
            // The stored value is converted by ModelUtils. When the key is absent, the default 0
            // is converted instead.
            DateTime dt = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_fenxiao_statsales_spec_datetime", 0));            
            Q("#span_time").SetValue(dt.ToString("yyyy-MM-dd HH:mm:ss"));
            // The mode comes from `LDB.Cfg`, not the `DB.Cfg` read above, and defaults to 1.
            type = LDB.Cfg.Get("fenxiao_gxsta_spec_daysell_type", 1);
            changeType();
            Q("#goods_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSpecDaysellQuery");
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e) {
            // The mode is taken from the clicked option's `mode` attribute. It is saved before the
            // search so that the next OnLoad restores it.
            type = e.AttrInt("mode");
            LDB.Cfg["fenxiao_gxsta_spec_daysell_type"] = type;
            changeType();
            this.OnClickSearch();
        }

        /// <summary>
        /// Sets the button label and list attachment for the current `type`. The query names here
        /// must match the ones OnClickSearch picks for the same `type`.
        /// </summary>
        private void changeType() {
            switch(type) {
                case 1:
                    Q("#btn_query_type").SetText("按日期+分销商+商品统计");
                    Q("#goods_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSpecDaysellQuery");
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按日期+商品汇总");
                    Q("#goods_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSpecDaysellQueryDate");
                    break;
                case 3:
                    Q("#btn_query_type").SetText("按商品汇总");
                    Q("#goods_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSpecDaysellQuerySpec");
                    break;
                case 4:
                    Q("#btn_query_type").SetText("按分销商+商品汇总");
                    Q("#goods_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSpecDaysellQueryFenxiao");
                    break;
            }
        }

        /// <summary>
        /// After binding, the list's inline style is removed if any non-header row exists.
        /// Otherwise showPromptText zeroes the bottom border.
        /// </summary>
        private void closeAndShowPromptText(){
            Element trEl = Q("#goods_sell_list > tr:not(.header)");
            if(trEl == null){
                showPromptText();
                return;
            }
            Q("#goods_sell_list").RemoveAttr("style");
        }

        private void showPromptText(){
            Q("#goods_sell_list").SetAttr("style", "border-bottom:0px;");
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            // Each checked option in the `fenxiao_list` field adds its `fenxiao_nick_no` data, or
            // an empty string if it has none. With no selection an empty list is passed.
            List<Element> optCheckedList = A("[field='fenxiao_list'] option:checked");
            List<object> fenxiaos = new List<object>();
            if(optCheckedList.Count > 0) {
                optCheckedList.ForEach(el => {
                    fenxiaos.Add(el.GetData("fenxiao_nick_no", string.Empty));
                });
            }
            // `Dictionary.Add` throws if ToQueryParam already produced a `group_type` key.
            qps.Add("group_type", type);
            string method = "gxStatSpecDaysellQuery";
            // Maps `type` to a query name the same way changeType does. For example, 3 gives
            // `gxStatSpecDaysellQuerySpec`, and any value other than 2, 3 or 4 keeps the default.
            switch (type){
                case 2:
                    method = "gxStatSpecDaysellQueryDate";
                    break;
                case 3:
                    method = "gxStatSpecDaysellQuerySpec";
                    break;
                case 4:
                    method = "gxStatSpecDaysellQueryFenxiao";
                    break;
            }
            Q("#goods_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic." + method, qps, fenxiaos);
            closeAndShowPromptText();
        }
    }
}
