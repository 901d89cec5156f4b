/*
 * First step of the tuning-settings wizard. It loads four saved settings (reference indicator,
 * value range, small and large classify boundaries) into inputs that carry each setting name as
 * their key attribute. It draws a three-band bar from the two boundaries and attaches the goods
 * list to the sales or trades analysis query that the indicator picks. The boundary inputs are
 * clamped and kept in order whenever they lose focus, and the bar is redrawn each time. Next saves
 * every changed keyed input, sets buttonType to 0 and closes; OnUnload then sees 0 and opens the
 * layout step with a fresh parameter object.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    ///     调优设置窗口
    /// </summary>
    [Window(Title = "调优设置", View = "stock/position_optimize/position_optimize_setting_goods.html", Width = 750, Height = 680, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_DLGFRAME | Style.WS_SYSMENU)]
    class PositionOptimizeSettingGoodsWindow : BaseWindow<PositionOptimizeSettingParams>
    {
        /// <summary>
        /// The setting names double as the key attribute of the inputs, so Q($"[key=...]") finds
        /// the input for each setting and the Next handler can write each one back under the same
        /// key.
        /// </summary>
        private string indicatorKey = "position_optimize_hot_classify_reference_indicator";
        private string indicatorRangeKey = "position_optimize_indicator_value_range";
        private string classifySmallBoundaryKey = "position_optimize_classify_standard_small_boundary";
        private string classifyLargeBoundaryKey = "position_optimize_classify_standard_large_boundary";

        /// <summary>
        /// initData runs on a 1 ms timer instead of directly, so it executes only after OnLoad has
        /// returned.
        /// </summary>
        protected override void OnLoad()
        {
            Window.SetTimeout(new Action(() => {
                initData();
            }), 1, false);
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void initData() {
            //获取参考指标
            string sql = "wms.PositionOptimize.getGoodsABCAnalysisSales";
            // All four settings are fetched in one batch call. When the result is null, the inputs
            // keep the values the page gives them, no bar is drawn and the sales query is
            // attached.
            var cfgData = DB.Cfg.GetBatch(new string[] { indicatorKey, indicatorRangeKey, classifySmallBoundaryKey, classifyLargeBoundaryKey });
            if (cfgData != null)
            {
                // Defaults used when a setting is missing: indicator 1 (sales), range 7, small
                // boundary 70, large boundary 90.
                Q($"[key={indicatorKey}]").SetValue(cfgData.GetValue(indicatorKey, "1").ToString(), true);
                Q($"[key={indicatorRangeKey}]").SetValue(cfgData.GetValue(indicatorRangeKey, "7").ToString(), true);
                Q($"[key={classifySmallBoundaryKey}]").SetValue(cfgData.GetValue(classifySmallBoundaryKey, "70").ToString(), true);
                Q($"[key={classifyLargeBoundaryKey}]").SetValue(cfgData.GetValue(classifyLargeBoundaryKey, "90").ToString(), true);

                // The boundaries are read back from the inputs rather than from cfgData, so the
                // bar and the scale labels match exactly what the inputs now hold.
                int smallBoundary = Q($"[key={classifySmallBoundaryKey}]").GetValue().ToInteger();
                int largeBoundary = Q($"[key={classifyLargeBoundaryKey}]").GetValue().ToInteger();
                setStyleAttr(smallBoundary, largeBoundary);
                Q("#hot_classify_chart_scale_b").SetValue(smallBoundary, true);
                Q("#hot_classify_chart_scale_c").SetValue(largeBoundary, true);

                // Indicator value 2 switches the list to the trades query; any other value keeps
                // the sales query.
                if (cfgData.GetValue(indicatorKey, "1").ToInteger() == 2) {
                    sql = "wms.PositionOptimize.getGoodsABCAnalysisTrades";
                }
            }
            
            //附加查询列表
            Element goodsList = Q("#goods_sales_trades_list");
            // The list is attached to the query name chosen above. The same sales/trades choice is
            // repeated in OnHotClassifyReferenceIndicatorChange and OnClickSearch.
            goodsList.Xcall("attach", new object[] { sql });
        }

        protected override void OnUnload()
        {
            // buttonType 0 is set only by OnClickGoodsHotNext, so only the Next button leads on to
            // the layout step.
            if (args.buttonType == 0)
            {
                // The forwarded parameters carry buttonType 100, a value none of the step buttons
                // uses. The layout window therefore chains onward only when one of its own buttons
                // sets a step value.
                PositionOptimizeSettingParams enterParams = new PositionOptimizeSettingParams();
                enterParams.buttonType = 100;
                enterParams.parent = args.parent;
                enterParams.warehouseId = args.warehouseId;
                enterParams.zoneId = args.zoneId;
                DoModal<PositionOptimizeSettingLayoutWindow, PositionOptimizeSettingParams>(args.parent, null, enterParams);
            }
        }

        /// <summary>
        /// 参考指标选中切换
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='position_optimize_hot_classify_reference_indicator']")]
        private void OnHotClassifyReferenceIndicatorChange(Element e) {
            // Re-attaches the goods list as soon as the indicator changes, using trades for value
            // 2 and sales otherwise. The indicator setting itself is saved only when Next is
            // clicked.
            int value = e.IntegerValue;
            string sql = "wms.PositionOptimize.getGoodsABCAnalysisSales";
            if (value == 2) {
                sql = "wms.PositionOptimize.getGoodsABCAnalysisTrades";
            }

            //附加查询列表
            Element goodsList = Q("#goods_sales_trades_list");
            goodsList.Xcall("attach", new object[] { sql });
        }

        /// <summary>
        ///   热销边界小值失去焦点
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='position_optimize_classify_standard_small_boundary']")]
        protected void OnBoundaryValueLostFocus(Element el)
        {
            //检测边界值
            checkBoundaryValue(el);
            // The text is read after checkBoundaryValue, so the clamped value is used. If small
            // exceeds large, small is pulled down to large: small 95 with large 90 becomes 90,
            // which leaves the middle band zero pixels wide.
            int classifySmallBoundary = el.GetText().ToInteger();
            int classifyLargeBoundary = Q($"[key={classifyLargeBoundaryKey}]").GetText().ToInteger();
            if (classifySmallBoundary > classifyLargeBoundary) {
                el.SetValue(classifyLargeBoundary, true);
                classifySmallBoundary = classifyLargeBoundary;
            }
            setStyleAttr(classifySmallBoundary, classifyLargeBoundary);
            Q("#hot_classify_chart_scale_b").SetValue(classifySmallBoundary, true);
        }

        /// <summary>
        ///   热销边界大值失去焦点
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='position_optimize_classify_standard_large_boundary']")]
        protected void OnBoundaryValue2LostFocus(Element el)
        {
            //检测边界值
            checkBoundaryValue(el);
            // Mirror of the small-boundary handler. Here the large value is raised to the small
            // one, so large 60 with small 70 becomes 70, and scale label c is updated instead of
            // b.
            int classifySmallBoundary = Q($"[key={classifySmallBoundaryKey}]").GetText().ToInteger();
            int classifyLargeBoundary = el.GetText().ToInteger();
            if (classifySmallBoundary > classifyLargeBoundary) {
                el.SetValue(classifySmallBoundary, true);
                classifyLargeBoundary = classifySmallBoundary;
            }
            setStyleAttr(classifySmallBoundary, classifyLargeBoundary);
            Q("#hot_classify_chart_scale_c").SetValue(classifyLargeBoundary, true);
        }

        /// <summary>
        /// 设置样式属性
        /// </summary>
        private void setStyleAttr(int classifySmallBoundary, int classifyLargeBoundary) {
            //设置a
            int hotClassify_a = classifySmallBoundary * 350 / 100;
            // The bar is 350 px wide and the boundaries are percentages. Band a is small% of the
            // bar, band b is the gap between the two boundaries, and band c takes the rest, so
            // integer truncation never changes the total. With 70 and 90: a = 245, b = 20 * 350 /
            // 100 = 70, c = 350 - 245 - 70 = 35.
            int ssss = classifyLargeBoundary - classifySmallBoundary;
            Q("#hot_classify_chart_a").SetStyleAttr("width", hotClassify_a + "px");

            //设置b
            int hotClassify_b = ssss * 350 / 100;
            Q("#hot_classify_chart_b").SetStyleAttr("width", hotClassify_b + "px");

            //设置c
            int hotClassify_C = 350 - hotClassify_a - hotClassify_b;
            Q("#hot_classify_chart_c").SetStyleAttr("width", hotClassify_C + "px");

            //进一步调整
            Q("#hot_classify_chart_b").SetStyleAttr("margin", "0px " + hotClassify_C + "px" + " 0px " + hotClassify_a + "px");

            // Band b was placed above by margins equal to the widths of a and c (0px 35px 0px
            // 245px in the example). The scale labels are sized to band a minus 5 px (240) and to
            // band b (70).
            Q("#hot_classify_chart_scale_a").SetStyleAttr("width", (hotClassify_a - 5) + "px");
            Q("#hot_classify_chart_scale_b").SetStyleAttr("width", (hotClassify_b) + "px");
        }

        /// <summary>
        /// 检测边界值
        /// </summary>
        private void checkBoundaryValue(Element el) {
            // Clamps a boundary input to 1..100: text over 100 is set to 100, and text whose
            // ToInteger result is 0 is set to 1. Both checks use the text read here, before any
            // SetValue.
            string boundaryValue = el.GetText();
            if (!string.IsNullOrEmpty(boundaryValue))
            {
                if (boundaryValue.ToInteger() > 100)
                {
                    el.SetValue(100, true);
                }
            }
            if (boundaryValue.ToInteger() == 0)
            {
                el.SetValue(1, true);
            }
        }

        /// <summary>
        ///   点击查询按钮
        /// </summary>
        [Click("#get_goods_abc_analysis")]
        private void OnClickSearch()
        {
            // The query parameters carry the warehouse id plus the four current input values as
            // integers, each under its setting name.
            Dictionary<string, object> queryParams = new Dictionary<string, object>
            {
                {"warehouse_id", args.warehouseId},
                {indicatorKey, Q($"[key={indicatorKey}]").GetValue().ToInteger()},
                {indicatorRangeKey, Q($"[key={indicatorRangeKey}]").GetValue().ToInteger()},
                {classifySmallBoundaryKey, Q($"[key={classifySmallBoundaryKey}]").GetValue().ToInteger()},
                {classifyLargeBoundaryKey, Q($"[key={classifyLargeBoundaryKey}]").GetValue().ToInteger()}
            };

            Element goodsList = Q("#goods_sales_trades_list");
            string sql = "wms.PositionOptimize.getGoodsABCAnalysisSales";
            if (Q($"[key={indicatorKey}]").GetValue().ToInteger() == 2)
            {
                sql = "wms.PositionOptimize.getGoodsABCAnalysisTrades";
            }
            // Rows are loaded with the same sales/trades choice as in initData, driven by the
            // indicator input's current value.
            goodsList.DbBind(sql, new object[] { queryParams });

            //给热销度分类添加样式
            if (goodsList.ChildrenCount > 1)
            {
                // ChildrenCount above 1 means there are rows besides the header. In each
                // non-deleted data row, the goods_classify cell is made bold and red.
                goodsList.ForEach(tr =>
                {
                    tr.ForEach(td =>
                    {
                        td.SetStyleAttr("font-weight", "bold");
                        td.SetStyleAttr("color", "red");
                    }, "[field='goods_classify']");

                }, "tr:not([deleted]):not(.header)");
            }
        }
        
        /// <summary>
        /// 点击下一步
        /// </summary>
        [Click("#goods_hot_next")]
        private void OnClickGoodsHotNext()
        {
            // Persists only inputs flagged changed, writing each under its key attribute with
            // "system" as the third argument. Unchanged settings are not written.
            ForEach(element =>
            {
                string key = element.Attr("key");
                string value = Q($"[key={key}]").StringValue;
                DB.Call("setting.SysSetting.set", new Object[] { key, value, "system" });
            }, "[key][changed]");
            
            // 0 tells OnUnload to open the layout step once EndDialog has closed this window.
            args.buttonType = 0;
            EndDialog(1);
        }
    }
}
