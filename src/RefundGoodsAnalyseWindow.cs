namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Model;
    using LorreZo.Service;

    /// <summary>
    /// Returns analysis window whose grid switches its query procedure by the chosen grouping.
    /// </summary>
    [Window(Title = "退换统计分析", View = "statistic/sta_advance/refund_goods_analyse.html", Style = Style.WS_CAPTION, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class RefundGoodsAnalyseWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The default range covers the whole current session day, e.g. 2024-05-01 00:00:00 to
            // 2024-05-01 23:59:59, and defval keeps these values as the reset defaults.
            string str = Session.Now.ToString("yyyy-MM-dd");
            string str2 = str + " 00:00:00";
            string str3 = str + " 23:59:59";
            Q("#start_date").SetValue(str2, true).SetAttr("defval", str2, true);
            Q("#end_date").SetValue(str3, true).SetAttr("defval", str3, true);
            // The shop grouping is attached at load, matching analyse type 0, which is also the
            // first branch of the search.
            Q("#position_list").Xcall("attach", "statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShop");
        }

        [SelectChanged("#analyse_type")]
        private void OnWarehouseChange()
        {
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Analyse types 0 to 6 each map to one procedure; any other value leaves the grid as
            // it was.
            int integerValue = Q("#analyse_type").IntegerValue;
            string stringValue = this.QP("start_date").StringValue;
            string str2 = this.QP("end_date").StringValue;
            // Statistics queries can run long, so the protected call allows up to 180000 ms.
            using (DB.Protect(true, 180000))
            {
                if (integerValue == 0)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShop", integerValue, stringValue, str2);
                }
                else if (integerValue == 1)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByOperator", integerValue, stringValue, str2);
                }
                else if (integerValue == 2)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByReason", integerValue, stringValue, str2);
                }
                else if (integerValue == 3)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShopAndReason", integerValue, stringValue, str2);
                }
                else if (integerValue == 4)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByOperatorAndReason", integerValue, stringValue, str2);
                }
                else if (integerValue == 5)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShopAndOperator", integerValue, stringValue, str2);
                }
                else if (integerValue == 6)
                {
                    Q("#position_list").DbPageBind("statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByShopAndOperatorAndReason", integerValue, stringValue, str2);
                }
            }
        }
    }
}
