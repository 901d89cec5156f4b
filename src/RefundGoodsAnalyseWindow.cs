/*
 * Shows refund and exchange statistics for a time range, grouped in one of seven ways chosen in
 * #analyse_type. The range defaults to the whole of today. A search binds a paged list to the
 * procedure that matches the chosen grouping.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(Title = "退换统计分析", View = "statistic/sta_advance/refund_goods_analyse.html", Style = Style.WS_CAPTION, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class RefundGoodsAnalyseWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string today = Session.Now.ToString("yyyy-MM-dd");
            // Today's date becomes a range from 00:00:00 to 23:59:59, covering the whole day up to
            // its last second.
            string startTime = today + " 00:00:00";
            string endTime = today + " 23:59:59";
            Q("#start_date").SetValue(startTime, true).SetAttr("defval", startTime, true);
            Q("#end_date").SetValue(endTime, true).SetAttr("defval", endTime, true);
            // The list is attached to the by-shop query so paging has a procedure before any
            // search. No data loads until a search or a type change.
            Q("#position_list").Xcall("attach", "statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShop");
        }

        /// <summary>
        /// Bound to the analysis type select: each type change reruns the search.
        /// </summary>
        [SelectChanged("#analyse_type")]
        private void OnWarehouseChange()
        {
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            int analyseType = Q("#analyse_type").IntegerValue;
            string startDate = this.QP("start_date").StringValue;
            string endDate = this.QP("end_date").StringValue;
            using (DB.Protect(true, 180000))
            {
                // Values 0 to 6 each map to one procedure, and every call passes the type and both
                // dates. Any other value binds nothing, so the previous results stay on screen.
                if (analyseType == 0)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShop", analyseType, startDate, endDate);
                }
                else if (analyseType == 1)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByOperator", analyseType, startDate, endDate);
                }
                else if (analyseType == 2)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByReason", analyseType, startDate, endDate);
                }
                else if (analyseType == 3)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShopAndReason", analyseType, startDate, endDate);
                }
                else if (analyseType == 4)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByOperatorAndReason", analyseType, startDate, endDate);
                }
                else if (analyseType == 5)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShopAndOperator", analyseType, startDate, endDate);
                }
                else if (analyseType == 6)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShopAndOperatorAndReason", analyseType, startDate, endDate);
                }
            }
        }
    }
}
