/*
 * Stock-in summary report with two time modes and two groupings. Time mode 1 filters by stock-in
 * time and shows reason and provider filters; mode 2 filters by statistic date and hides them.
 * OnLoad sets defaults for both ranges, shows the last refresh time and schedules the first
 * search. Each search first syncs the time mode from #sta_time_type, then picks a per-order or
 * by-warehouse query. The source-type and reason selects are kept consistent, because a reason
 * only applies to source type 20.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;
namespace LorreZo.Control
{
    [Window(
            View = "statistic/sta_stock/stock_in_collect.html",
            Title = "入库汇总账",
            Style = Style.WS_BORDER | Style.WS_THICKFRAME,
            Width = 960,
            Height = 640
        )]
    class StockinCollectWindow : BaseWindow<object>
    {
        /// <summary>
        /// Grouping from the query-mode menu. 0, the default, picks the per-order queries and any
        /// other value the by-warehouse ones. It is sent as group_type.
        /// </summary>
        int type;
        /// <summary>
        /// Value written into #reason_id to mean no reason is chosen. The reason handler compares
        /// against it.
        /// </summary>
        int OPEN_REASON_TYPE_NONE = -100;
        /// <summary>
        /// Re-read from #sta_time_type at the start of every search. Only 2 selects the
        /// statistic-time queries.
        /// </summary>
        int timeType = 1;//1.入库时间,2.统计时间

        protected override void OnLoad()
        {
            DateTime now = DateTime.Now;
            // The stock-in time range covers all of today, from 00:00:00 to 23:59:59.
            var from = now.ToString("yyyy-MM-dd") + " 00:00:00";
            var to = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#check_from").SetValue(from, true).SetAttr("defval", from, true);
            Q("#check_to").SetValue(to, true).SetAttr("defval", to, true);

            //统计时间
            var preMonthDay = now.AddMonths(-1).ToString("yyyy-MM-dd");
            var today = now.ToString("yyyy-MM-dd");
            Q("#check_from_sta").SetValue(preMonthDay, true).SetAttr("defval", preMonthDay, true);
            Q("#check_to_sta").SetValue(today, true).SetAttr("defval", today, true);

            // The last refresh time is read from config, defaulting to 0, and converted for
            // display.
            var t = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_stat_stockin_collect_datetime", 0));
            Q("#span_time").SetValue(t.ToString("yyyy-MM-dd HH:mm:ss"));

            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", type)).GetText());
            // The first search is scheduled through a 10 ms timeout instead of running inside
            // OnLoad.
            Window.SetTimeout(() => OnClickSearch(), 10);
        }

        /// <summary>
        /// 关闭窗口时做一些事
        /// </summary>
        protected override void OnUnload()
        {
        }

        [SelectChanged("#src_order_type")]
        void OnSelectChangedOrderType()
        {
            Element elem = Q("#src_order_type");
            if (elem != null)
            {
                // Any source type other than 20, including none, resets the reason to the
                // sentinel.
                if (elem.GetValue() == null || !elem.GetValue().Equals(20))//20:其他入库
                {
                    Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE);
                }
            }
        }
        [SelectChanged("#reason_id")]
        void OnSelectChangedOtherStockReason()
        {
            Element elem = Q("#reason_id");
            if (elem != null)
            {
                // Choosing a real reason forces the source type to 20.
                if (!elem.GetValue().Equals(OPEN_REASON_TYPE_NONE))//二级框选择后
                {
                    Q("#src_order_type").SetValue(20);
                }
            }
        }

        [SelectChanged("#sta_time_type")]
        void OnChangeSelect(Element e)
        {
            // Changing the time mode just reruns the search, which applies the new mode itself.
            OnClickSearch();
        }
        /// <summary>
        /// Mode 1 shows the stock-in time range plus the reason and provider filters. Any other
        /// value shows the statistic range and hides those filters. The mode is also recorded on
        /// body as blog.
        /// </summary>
        void OnChangeTimeType()
        {
            timeType = Q("#sta_time_type").IntegerValue;
  
            var now = Session.Now;
            if (timeType == 1)
            {
                Q("#other_time").SetStyleAttr("display", "block", true);
                Q("#sta_time").SetStyleAttr("display", "none");
                Q("#other_reason").SetStyleAttr("display", "block");//弹出时存在，选择统计时间时消失
                Q("#provider").SetStyleAttr("display", "block");//弹出时存在，选择统计时间时消失

                Q("body").SetAttr("blog", "1");
            }
            else
            {
                Q("#sta_time").SetStyleAttr("display", "block", true);
                Q("#other_time").SetStyleAttr("display", "none");
                Q("#other_reason").SetStyleAttr("display", "none");//弹出时存在，选择统计时间时消失
                Q("#provider").SetStyleAttr("display", "none");//弹出时存在，选择统计时间时消失

                Q("body").SetAttr("blog", "2");
            }
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Must run first, so that timeType matches the select before a query is chosen.
            OnChangeTimeType();
            Dictionary<string, object> QP = this.ToQueryParam(".flat_bar", "[qp]");
            // Dictionary.Add throws if the toolbar parameters already hold a group_type key.
            QP.Add("group_type", type);
            using (DB.Protect(true, 180000))
            {
                // Any timeType other than 2 uses the stock-in time queries.
                if (timeType != 2)
                {
                    if (type == 0)
                    {
                        Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStockinCollect", QP);
                    }
                    else
                    {
                        Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStockinCollectByWarehouse", QP);
                    }
                }
                else
                {
                    if (type == 0)
                    {
                        Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStaStockinCollect", QP);
                    }
                    else
                    {
                        Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStaStockinCollectByWarehouse", QP);
                    }
                }
            }
        }
        /// <summary>
        /// 根据单据号搜索
        /// </summary>
        [MouseClick("#btn_search_by_stockin_nos")]
        void OnClickSearchByNos(Element e)
        {
            // The import dialog accepts up to 3000 order numbers of at most 39 characters each.
            var modelParam = new ExcelColumnImportParams
            {
                Title = "导入入库单号",
                ColumnName = "入库单号",
                MaxCharCount = 39,
                MaxRowCount = 3000,
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, modelParam) == IDOK)
            {
                    // A number search always uses the stock-in time queries, whatever timeType is.
                    // The imported numbers go in as no_list with no_list_type stockin_no.
                    Dictionary<string, object> QP = this.ToQueryParam(".flat_bar", "[qp]");
                    QP.Add("group_type", type);
                    QP["no_list_type"] = "stockin_no";
                    QP["no_list"] = modelParam.ColumnData;
                    using (DB.Protect(true, 180000))
                    {
                        if (type == 0)
                        {
                            Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStockinCollect", QP);
                        }
                        else
                        {
                            Q("#stock_in_collect_list").DbPageBind("statistic.StockinCollect.queryStockinCollectByWarehouse", QP);
                        }
                    }
            }
        }
        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // Stores the grouping, updates the button label and reruns the search.
            type = e.AttrInt("mode");
            Q("#btn_query_type").SetText(e.GetText());
            OnClickSearch();
        }

    }
}
