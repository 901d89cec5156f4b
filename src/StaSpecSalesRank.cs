/*
 * Shows a paged sales ranking by spec for a date range, plus a chart page for one row in an
 * embedded browser control. The query type is kept in a local setting and picks one of two server
 * methods. Chart loads run one at a time: addCharts marks a load in progress and parks any row
 * requested meanwhile in nextSpec. The page reports completion through the external object, and a
 * one-second timer then charts the parked row.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "销售排行", View = "statistic/sta_sell/spec_sales_rank.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    internal class StaSpecSalesRank : BaseWindow<object>
    {
        /// <summary>
        /// Row waiting for a chart while another load runs; null when nothing waits.
        /// </summary>
        private Element nextSpec;

        private int timeId;

        private int type;

        private Dictionary<string, object> chartParams;

        /// <summary>
        /// False from a chart navigation until the page calls back through GetExternal.
        /// </summary>
        private bool isOver = true;

        public StaSpecSalesRank()
            : base()
        {
        }

        protected override void OnLoad()
        {
            var now = Session.Now;
            string today = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(today, true).SetAttr("defval", today, true);
            string today2 = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(today2, true).SetAttr("defval", today2, true);
            // Type 0 selects the send-based method and any other value the pay-based one. The
            // button caption is copied from the option whose mode matches.
            type = LDB.Cfg.Get("stat_spec_sales_rank_type_config", 0);
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", type)).GetText(), true);
            if (type == 0)
            {
                Q("#spec_sales_rank_list").Xcall("attach", "statistic.StatSalesStatistic.statSpecSalesRankBySend");
            }
            else
            {
                Q("#spec_sales_rank_list").Xcall("attach", "statistic.StatSalesStatistic.statSpecSalesRankByPay");
            }
            
            // Initial chart parameters come from the filter bar; type is only added by a search.
            chartParams = this.ToQueryParam(".flat_bar", "[qp]");

            timeId = Window.SetInterval(delegate
            {
                // Does nothing while the table view is checked, while nothing waits, or while a
                // load is still running.
                if (Q("#table_chart").GetState(ElementState.STATE_CHECKED) || nextSpec == null)
                {
                    return;
                }
                if (!isOver)
                {
                    return;
                }
                addCharts(nextSpec);
            }, 1000);
        }

        protected override void OnUnload()
        {
            // Stops the timer so it no longer fires after unload.
            Window.ClearTimer(timeId);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // chartParams and param are the same dictionary, so type and contain_no_goods_label
            // also reach the chart page.
            var param  = this.ToQueryParam(".flat_bar", "[qp]");
            chartParams = param;
            chartParams["type"] = type;
            var containNoGoodsLabel = Q("[qp='goods_label'] option[value='0']");
            var goodsLabelElement = Q("[qp='goods_label'] > caption");
            if (null != goodsLabelElement) {
                int goodsLabelLen = goodsLabelElement.GetValue().ToString().Length;
                // The hidden temp_goods_label value restores option 0. A value of 1 checks option
                // 0 and fills an empty caption with its text; anything else unchecks it and strips
                // that text from the caption.
                if (Q("[qp='temp_goods_label']").GetValue().ToInteger() == 1) {
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                    if (goodsLabelLen == 0) {
                        goodsLabelElement.SetText("无", true);
                    }
                } else {
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                    if (goodsLabelLen > 0) {
                        goodsLabelElement.SetText(goodsLabelElement.GetText().ToString().Replace("无,", string.Empty), true);
                    }
                }
            }
            if (null != containNoGoodsLabel && containNoGoodsLabel.GetState(ElementState.STATE_CHECKED)) {
                param["contain_no_goods_label"] = true;
            }
            // The paged bind runs inside DB.Protect with 180000 as its time value.
            using (DB.Protect(true, 180000)) {
                if (type == 0) {
                    Q("#spec_sales_rank_list").DbPageBind("statistic.StatSalesStatistic.statSpecSalesRankBySend", param);
                } else {
                    Q("#spec_sales_rank_list").DbPageBind("statistic.StatSalesStatistic.statSpecSalesRankByPay", param);
                }
            }
        }

        [SelectChanged("[qp=goods_label]")]
        private void changeTradeLable(Element e) {
            // Records whether option 0 is checked as 1 or 0, for the next search to restore.
            var containNoGoodsLabel = Q("[qp='goods_label'] option[value='0']");
            if (null != containNoGoodsLabel && containNoGoodsLabel.GetState(ElementState.STATE_CHECKED)) {
                Q("#temp_goods_label").SetValue("1", true);
            } else {
                Q("#temp_goods_label").SetValue("0", true);
            }
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // Saves the mode locally so the next open starts with it, then runs the search again.
            type = e.AttrInt("mode", 0);
            LDB.Cfg["stat_spec_sales_rank_type_config"] = type;
            Q("#btn_query_type").SetText(e.GetText(), true);
            OnClickSearch();
        }

        [ClickTR("#spec_sales_rank_list")]
        private void OnClickList()
        {
            // Row clicks draw a chart only while the table view is not checked.
            if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
            {
                return;
            }
            Element selTR = Q("#spec_sales_rank_list > tr:checked");
            if (selTR == null)
            {
                return;
            }
            addCharts(selTR);
        }

        [Click("#table_chart")]
        private void OnSwitchChartTable(Element tableChart)
        {
            // Switching to the chart charts the checked row, or checks and charts the first data
            // row. With no rows, addCharts gets null and charts spec 0.
            if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
            {
                return;
            }
            Element selTR = Q("#spec_sales_rank_list > tr:checked");
            if (selTR == null)
            {
                selTR = Q("#spec_sales_rank_list > tr:not(.header)");
                if (selTR != null)
                {
                    selTR.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                }
            }
            addCharts(selTR);
        }

        private void addCharts(Element tr)
        {
            // While a load runs, the newest request replaces any waiting one, so only the last is
            // charted later. Otherwise spec_id is set in the shared parameters and the chart URL
            // is opened.
            if (!isOver) {
                nextSpec = tr;
                return;
            }
            nextSpec = null;
            int specId = 0;
            if (tr != null)
            {
                specId = tr.RecId();
            }
            isOver = false;
            dynamic webCtrl = AxCtrl("#web_ctrl");
            chartParams["spec_id"] = specId;
            webCtrl.Navigate(ControlUtils.GetInternalUrl("/stat/sales_send/sales_rank", chartParams));
        }

        protected override object GetExternal()
        {
            // The page calls this delegate when a chart finishes, setting isOver so the timer can
            // chart a waiting row.
            return new StaSpecSalesRankObj(delegate
            {
                isOver = true;
            });
        }
    }
}
