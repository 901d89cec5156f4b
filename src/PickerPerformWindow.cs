/*
 * Shows picker performance in three modes picked by #order_type: stockout orders, pick lists, or a
 * summary. OnLoad restores the saved warehouses and records the list's original class. It sets the
 * fixed header row count and then schedules a search. Changing the order type resets which filter
 * areas are visible and switches the table between one and two header rows. It then refreshes
 * fixedrows and searches again. OnClickSearch chooses a statement from the order type, the stat
 * type, the by-date flag and the presence of pick_group and shop_id.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;
using Debug = System.Diagnostics.Debug;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(Title = "拣货员绩效(旧)",View = "statistic/sta_performance/picker_performance.html",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 960, Height = 640)]
    class PickerPerformWindow : BaseWindow<object>
    {
        /// <summary>
        /// These values are compared with #order_type's integer value in every method that branches
        /// on order type. Any value other than 1 or 2 falls into the summary branch.
        /// </summary>
        public const int ORDER_TYPE_STOCKOUT = 1; //统计出库单
        public const int ORDER_TYPE_PICKLIST = 2; //统计拣货单
        public const int ORDER_TYPE_PERFORMANCE_RULE = 3; //统计综合绩效

        /// <summary>
        /// Holds the list's class exactly as loaded, so OnSelectChanged can restore it or append "
        /// double_header" without stacking suffixes. For example, "grid" becomes "grid
        /// double_header" in summary mode and "grid" again otherwise.
        /// </summary>
        string pickerPerformListClassAttr = string.Empty;

        protected override void OnLoad()
        {
            // 初始化时间
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#pick_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#pick_end").SetValue(now, true).SetAttr("defval", now, true);

            //仓库ids
            string warehouse_Ids = LDB.Cfg.Get("picker_performance_warehouse_ids", string.Empty);
            List<string> selecetedWarehouseIds = new List<string>(warehouse_Ids.Split(','));
            Q("#sel_warehouse").SetValue(selecetedWarehouseIds);
            // Hides the pick-date option at start, the same thing OnSelectChanged does for the
            // stockout type.
            Q("#pick_by_date").SetStyleAttr("display", "none", true);

            // Captured before OnSelectChanged has a chance to add the double_header suffix.
            pickerPerformListClassAttr = Q("#picker_perform_list").Attr("class");

            // Called before the first search so fixedrows matches the order type selected at load.
            ChangeTableFixedDrows();

            Window.SetTimeout(() => {
                OnClickSearch();
            }, 10);
        }

        /// <summary>
        /// The summary table has two header rows, as set up in OnClickSearch and OnSelectChanged,
        /// so it keeps two rows fixed. The other order types keep one.
        /// </summary>
        void ChangeTableFixedDrows()
        {
            int order_type = Q("#order_type").IntegerValue;
            if(order_type != ORDER_TYPE_PERFORMANCE_RULE)
            {
                Q("#picker_perform_list").SetAttr("fixedrows", 1, true);
            }
            else
            {
                Q("#picker_perform_list").SetAttr("fixedrows", 2, true);
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool pickingByDate = (bool)Q("#chk_by_date").Value; //按拣货日期查询
            // stat_type is read through its qp attribute; only the stockout branch uses it.
            int statType = Q("[qp=stat_type]").IntegerValue; //统计类型
            int orderType = Q("#order_type").IntegerValue; //统计类型：出库单、拣货单、综合绩效

            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 300000))
            {
                // This window passes 300000 to DB.Protect, where the other performance windows
                // pass 180000.
                if (orderType == ORDER_TYPE_STOCKOUT)
                {
                    // Stockout statements do not use pick_by_date; the date basis for them comes
                    // from statType instead.
                    initParma.Remove("pick_by_date");
                    if (statType == 0) // 按拣货数量
                    {
                        // Both keys are tested first, before either alone. With shop_id and
                        // pick_group both present, the result is
                        // pickerPerformByPickGroupAndShopIds; testing shop_id alone first would
                        // send that case to the ByShopIds statement.
                        if (initParma.ContainsKey("pick_group") && initParma.ContainsKey("shop_id"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByPickGroupAndShopIds", initParma);
                        else if (initParma.ContainsKey("shop_id"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByShopIds", initParma);
                        else if (initParma.ContainsKey("pick_group"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByPickGroup", initParma);
                        else
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerform", initParma);
                    }
                    else if (statType == 2) //按拣货日期
                    {
                        // Same four-way order as above. For example, pick_group alone selects
                        // pickerPerformByDateAndPickGroup.
                        if (initParma.ContainsKey("pick_group") && initParma.ContainsKey("shop_id"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByDateAndPickGroupAndShopIds", initParma);
                        else if (initParma.ContainsKey("shop_id"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByDateAndShopIds", initParma);
                        else if (initParma.ContainsKey("pick_group"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByDateAndPickGroup", initParma);
                        else
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByDate", initParma); 
                    }
                    else //按发货时间
                    {
                        // Every statType other than 0 and 2 lands here, so an unexpected value
                        // still runs a consign-time query.
                        if (initParma.ContainsKey("pick_group") && initParma.ContainsKey("shop_id"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByConsignTimeAndPickGroupAndShopIds", initParma);
                        else if(initParma.ContainsKey("shop_id"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByConsignTimeAndShopIds", initParma);
                        else if (initParma.ContainsKey("pick_group"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByConsignTimeAndPickGroup", initParma);
                        else
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByConsignTime", initParma);
                    }
                }
                else if (orderType == ORDER_TYPE_PICKLIST)
                {
                    // Pick-list statements are never chosen by shop_id; only pick_group and the
                    // by-date flag decide.
                    if (!pickingByDate)
                    {
                        if (initParma.ContainsKey("pick_group"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByPickOrderAndPickGroup", initParma);
                        else
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByPickOrder", initParma);
                    }
                    else
                    {
                        if (initParma.ContainsKey("pick_group"))
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByPickOrderByDateAndPickGroup", initParma);
                        else
                            Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformByPickOrderByDate", initParma);
                    }
                }
                else
                {
                    // The summary statement depends only on the by-date flag, but the full
                    // parameter set is still passed.
                    if (!pickingByDate)//不按拣货日期
                    {
                        Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformSummary", initParma);
                    }
                    else
                    {
                        Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickerPerformSummaryByDate", initParma);
                    }

                    //第一行表头
                    Element element = Q("#picker_perform_list > tr[class='header'] > td[hf='strategy_total_score']");
                    // A fresh icon is built here for the strategy total score header, which the
                    // selector above finds by its hf attribute.
                    Element image = new Element("img", string.Empty);
                    image.SetAttr("src", "/theme/question_mask.png", true);
                    image.SetAttr("style", "width: 1.05em; float:left; ", true);
                    element.Insert(image, 0, true);
                    element.SetAttr("title", "策略汇总积分=单据积分+波次积分+阶梯积分", true);
                    // The fixed 100px width leaves room for the icon inserted beside the header
                    // text.
                    element.SetStyleAttr("width", "100px", true);

                    //第二行表头
                    Element element_2 = Q("#picker_perform_list > tr[class='header'] > td[hf='']");// 必须开都浏览器看结构，左侧列表选甲的只有一个td,选择乙的由两个td，因为用hf表头
                    // A second icon, with a left margin, goes to the header cell with an empty hf
                    // in the second header row.
                    Element image_2 = new Element("img", string.Empty);
                    image_2.SetAttr("src", "/theme/question_mask.png", true);
                    image_2.SetAttr("style", "width: 1.05em; float:left; margin-left: 6px;", true);
                    element_2.Insert(image_2, 0, true);
                    // The tooltip tells the user that rejected orders were removed and that all
                    // fields except strategy score are summed per order.
                    element_2.SetAttr("title", "为了数据更加准确，我们已经删除被驳回的订单数据！\n\r\n\r 除策略积分外其他统计字段均按照订单维度进行累加。", true);
                }
            }
        }

        [SelectChanged("#order_type")]
        void OnSelectChanged(Element e)
        {
            // Stat type and shop filters are hidden and the pick-date option and time span are
            // shown first, so each branch below only changes what differs for its type.
            int order_type = Q("#order_type").IntegerValue;
            // 重置一些基本状态
            Q("#stat_type").SetStyleAttr("display", "none", true);
            Q("#pick_by_date").SetStyleAttr("display", "block", true);

            Q("#shop_type").SetStyleAttr("display", "none", true);
            Q("#span_time").SetStyleAttr("display", "block", true);

            if(order_type == ORDER_TYPE_STOCKOUT)
            {
                Q("#type").SetStyleAttr("display", "block", true);
                Q(".more_search").SetStyleAttr("display", "block", true);

                Q("#stat_type").SetStyleAttr("display", "block", true);
                // Stockout mode swaps the pick-date option for the stat type selector, which
                // matches OnClickSearch removing pick_by_date for this type.
                Q("#pick_by_date").SetStyleAttr("display", "none", true);

                Q("#shop_type").SetStyleAttr("display", "block", true);

                // Restores the class captured at load, which drops any double_header added by the
                // summary mode.
                Q("#picker_perform_list").SetAttr("class", pickerPerformListClassAttr, true);
            }
            else if (order_type == ORDER_TYPE_PICKLIST)
            {
                Q("#type").SetStyleAttr("display", "none", true);
                Q(".more_search").SetStyleAttr("display", "block", true);

                Q("#picker_perform_list").SetAttr("class", pickerPerformListClassAttr, true);
            }
            else
            {
                Q("#type").SetStyleAttr("display", "none", true);
                Q(".more_search").SetStyleAttr("display", "none", true);

                // The summary mode appends double_header to the original class, matching the two
                // fixed header rows set by ChangeTableFixedDrows.
                Q("#picker_perform_list").SetAttr("class", pickerPerformListClassAttr + " double_header", true);

                // A null DateTime clears both time fields and their defval, and the span is then
                // hidden. As a result, summary searches run without these time values.
                DateTime? temp = null;
                Q("#start_time").SetValue(temp).SetAttr("defval", temp);
                Q("#end_time").SetValue(temp).SetAttr("defval", temp );

                Q("#span_time").SetStyleAttr("display", "none", true);
            }

            // fixedrows is updated before the search so the new header layout is already in place
            // when the list is bound.
            ChangeTableFixedDrows();
            OnClickSearch();

        }

        [SelectChanged("#sel_warehouse")]
        void OnWarehouseChanged()
        {
            // The warehouse_id parameter is saved as a string under
            // "picker_performance_warehouse_ids", or as an empty string when absent. The search is
            // not re-run.
            IDictionary<string, object> qry_params = this.ToQueryParam();
            string warehouse_ids = qry_params.GetValue("warehouse_id", string.Empty).ToString();
            LDB.Cfg.Set("picker_performance_warehouse_ids", warehouse_ids);
        }
    }
}
