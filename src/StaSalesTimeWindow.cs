/*
 * Shows sales-over-time statistics as a paged table and as a chart in an embedded web control. A
 * search stores its filter dictionary in chartParams. Row clicks, column-type changes and clicks
 * on #table_chart then call addCharts, which adds the checked rows' ids and points the web control
 * at an internal chart URL. Only one chart load runs at a time: isOver is false while a chart
 * loads and is set back by the callback handed out by GetExternal. A request made in the meantime
 * is remembered in nextSpec and retried by a one-second timer.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "销售统计", View = "statistic/sta_sell/sta_sales_time.html", Style = Style.WS_CAPTION, Width = 960, Height = 640)]
    internal class StaSalesTimeWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Non-null when a chart request arrived while another was still loading; the timer calls
        /// addCharts again once isOver is true.
        /// </summary>
        private Element nextSpec;
        private int timeId;
        private Dictionary<string,object> chartParams;
        /// <summary>
        /// 1 groups rows by spec and 2 by goods.
        /// </summary>
        private int type = 1;
        private bool isOver = true;

        protected override void OnLoad()
        {
            var today = Session.Now;
            string datevalue = today.ToString("yyyy-MM-dd");
            Q("#find_date").SetValue(datevalue).SetAttr("defval", datevalue);
            var updateTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_statsales_per_shop_date", 0));
            Q("#span_time").SetValue(updateTime.ToString("yyyy-MM-dd HH:mm:ss"));

            // The mode comes from local config, saved by OnClickQueryMode, so the window reopens
            // in the last chosen mode.
            type = LDB.Cfg.Get("sta_sales_time_type", 1);
            changeType();
            switch (type)
            {
                case 1:
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesTimeBySpec"); break;
                case 2:
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesTimeByGoods"); break;
                default:
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesTimeBySpec"); break;
            }

            // Polls every 1000 ms; the handle is kept so OnUnload can stop the timer when the
            // window closes.
            timeId = Window.SetInterval(() =>
            {
                if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
                {
                    return;
                }

                if (nextSpec == null)
                {
                    return;
                }

                if (!isOver)
                {
                    return;
                }

                addCharts();
            },1000);
        }

        protected override void OnUnload()
        {
            Window.ClearTimer(timeId);
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            type = e.AttrInt("mode");
            LDB.Cfg["sta_sales_time_type"] = type;
            changeType();
            OnClickSearch();
        }

        private void changeType()
        {
            // Only modes 1 and 2 change the button text; any other value leaves it as it was.
            switch (type)
            {
                case 1:
                    Q("#btn_query_type").SetText("按单品统计");
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按货品统计");
                    break;
            }
        }

        private void showPromptText()
        {
            Q("#goods_sell_list").SetAttr("style", "border-bottom:0px;");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // A shop_id of -1 stops the search with an alert asking the user to choose a shop.
            if (param["shop_id"].ToInteger() == -1)
            {
                Alert("请选择店铺");
                return;
            }
            // chartParams is the same dictionary as param, so the added type is also sent with the
            // paged query, and the chart keys added later go into it too.
            chartParams = param;
            chartParams["type"] = type;

            using (DB.Protect(true, 180 * 1000))
            {
                switch (type)
                {
                    case 1:
                        Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesTimeBySpec", param);
                        break;
                    case 2:
                        Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesTimeByGoods", param);
                        break;
                    default:
                        Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesTimeBySpec", param);
                        break;
                }
            }
        }

        [ClickTR("#goods_sell_list")]
        [SelectChanged("[qp=columns1_type],[qp=columns2_type]")]
        private void OnClickList()
        {
            if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
            {
                return;
            }

            var chkGoods = Q("#goods_sell_list > tr:checked");
            if (chkGoods == null)
            {
                return;
            }

            addCharts();
        }

        [Click("#table_chart")]
        private void OnSwitchChartTable(Element tableChart)
        {
            // Nothing happens while #table_chart is checked. Otherwise, if no row is checked, the
            // row matched by tr:not(.header) is checked so the chart has data to show.
            if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
            {
                return;
            }

            var chkGoods = Q("#goods_sell_list > tr:checked");
            if (chkGoods == null)
            {
                chkGoods = Q("#goods_sell_list > tr:not(.header)");
                if (chkGoods != null)
                {
                    chkGoods.SetState(ElementState.STATE_CHECKED);
                }
            }
            addCharts();
        }

        private void addCharts()
        {
            // No chart can be drawn before the first search that passes the shop check, because
            // only that search sets chartParams.
            if (chartParams == null)
            {
                return;
            }

            // A chart is still loading, so remember the currently checked row and let the timer
            // retry.
            if (!isOver)
            {
                nextSpec = Q("#goods_sell_list > tr:checked");
                return;
            }

            nextSpec = null;
            List<int> goodsspecIds = new List<int>();
            dynamic xCtrl = AxCtrl("#web_ctrl");
            var goods_sell_lists = A("#goods_sell_list > tr:checked");
            if (goods_sell_lists.Count > 0)
            {
                goods_sell_lists.ForEach(delegate (Element o)
                {
                    // Example: in mode 1, two checked rows with spec_id data 12 and 40 give
                    // goodsspec_ids "12,40". A row without the data adds 0, and with no checked
                    // rows the string is empty.
                    goodsspecIds.Add(o.GetData(type == 1 ? "spec_id" : "goods_id", 0));
                });
            }

            // Set before navigating. In this class, only the GetExternal callback sets it back to
            // true, so later calls are queued until that callback runs.
            isOver = false;
            chartParams["goodsspec_ids"] = string.Join(",", goodsspecIds);
            chartParams["columns1_type"] = Q("[qp=columns1_type]").IntegerValue;
            chartParams["columns2_type"] = Q("[qp=columns2_type]").IntegerValue;
            xCtrl.Navigate(ControlUtils.GetInternalUrl("/stat/sales_send/sales_time", chartParams));
        }
        //class中用于递归调用图像绘制的方法
        protected override object GetExternal()
        {
            return new StaSpecSalesRankObj(() => isOver = true);
        }
    }
}
