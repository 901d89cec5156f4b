/*
 * Shows delivery statistics either as a paged table or as a chart in an embedded web control, with
 * one column per weight section built from two stored settings. OnLoad builds the column header
 * map custHeaders once and attaches the table to a query. Every later search, mode switch or
 * table/chart toggle goes through OnClickSearch, which picks one of four queries or chart pages
 * from the current mode in type. When the width is not positive or the count is below 2,
 * custHeaders stays empty and OnClickSearch does nothing.
 */
using Htmlayout;

namespace LorreZo.Control
{
    [WindowAttribute(Title = "发货物流分析",
        View = "statistic/sta_advance/delivery_logistics_analyse.html",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    class DeliveryLogisticsAnalysisWindow : BaseWindow<object>
    {
        /// <summary>
        /// Query mode taken from the clicked option's mode attribute: 0 is by weight, 1 by
        /// logistics, 2 by logistics and warehouse, and any other value by logistics and shop. It
        /// starts at 0.
        /// </summary>
        private int type;
        /// <summary>
        /// Maps generated column keys such as package_num1 to header text; only createHeader fills
        /// it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> custHeaders = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Parallel to fieldNames: entry i of each array describes the same column group.
        /// </summary>
        private string[] fields = { "package_num", "postage_cost", "postage_cost_percent" };
        private string[] fieldNames = { "kg包裹数量", "kg邮费成本", "kg邮费成本占比" };
        protected override void OnLoad()
        {
           Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", this.type)).GetText(), true);
            var originalWeightValue = decimal.Parse(Model.DB.Cfg.Get("original_weight_section_value"));
            var originalWeightNum = Model.DB.Cfg.Get("original_weight_section_num", 0);
            // Columns are built only for at least two sections of positive width; otherwise the
            // window loads without a bound table and later searches are skipped.
            if (originalWeightValue > 0 && originalWeightNum > 1)
            {
                createHeader(originalWeightValue, originalWeightNum);
                if (this.type == 0)
                {
                    this.Q("#logistics_list").Xcall("attach2", new object[] { "statistic.DeliveryLogisticsAnalysis.getResultByWeight", this.custHeaders });
                }
                else
                {
                    this.Q("#logistics_list").Xcall("attach2", new object[] { "statistic.DeliveryLogisticsAnalysis.getResultByLogistic", this.custHeaders });

                }
                hideUnNecessaryColumn();
            }
        }

        protected override void OnUnload()
        {
            
        }
        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            this.type = e.AttrInt("mode");
            Q("#btn_query_type").SetText(e.GetText(), true);
            //仓库/店铺下拉筛选
            if (this.type ==0)
            {
                Q("#shop_is_hide").SetStyleAttr("display", "block", true);
                Q("#warehouse_is_hide").SetStyleAttr("display", "block", true);
            }
            else if(this.type == 1)
            {
                Q("#shop_is_hide").SetStyleAttr("display", "none", true);
                Q("#warehouse_is_hide").SetStyleAttr("display", "none", true);
            }else if(this.type == 2)
            {
                Q("#shop_is_hide").SetStyleAttr("display", "none", true);
                Q("#warehouse_is_hide").SetStyleAttr("display", "block", true);
            }else {
                Q("#shop_is_hide").SetStyleAttr("display", "block", true);
                Q("#warehouse_is_hide").SetStyleAttr("display", "none", true);
            }
            // Changing the mode reloads the results straight away.
            this.OnClickSearch();
        }
        
    
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // An empty custHeaders means createHeader never ran, so there are no section columns
            // to query and the search is skipped.
            if (this.custHeaders.Count != 0)
            {
                // Switches visibility between the table and the chart before either one is loaded.
                this.ChooseTable();
                var selector = "#logistics_list";
                var param = this.ToQueryParam();
                // When the toggle is on, the same query parameters are passed to an internal chart
                // page in the web control instead of being used to bind the table.
                if (this.Q("#table_chart").BoolValue)
                {
                    dynamic web = this.AxCtrl("#web_ctrl");
                    if (this.type == 0)
                    {
                        web.Navigate(Control.ControlUtils.GetInternalUrl("/delivery/logistic/analyse/show_delivery_chart", param));
                    }
                    else if (this.type == 1)
                    {
                        web.Navigate(Control.ControlUtils.GetInternalUrl("/delivery/logistic/analyse/show_other_delivery_chart", param));
                    }else if(this.type == 2)
                    {
                        web.Navigate(Control.ControlUtils.GetInternalUrl("/delivery/logistic/analyse/show_logistic_warehouse_delivery_chart", param));
                    }
                    else {
                        web.Navigate(Control.ControlUtils.GetInternalUrl("/delivery/logistic/analyse/show_logistic_shop_delivery_chart", param));
                    }
                }
                else
                {
                    if (this.type == 0)
                    {
                        this.Q("#logistics_list").DbPageBind2("statistic.DeliveryLogisticsAnalysis.getResultByWeight", this.custHeaders, param);
                    }
                    else if(this.type == 1)
                    {
                        this.Q("#logistics_list").DbPageBind2("statistic.DeliveryLogisticsAnalysis.getResultByLogistic", this.custHeaders, param);
                    }else if(this.type == 2)
                    {
                        this.Q("#logistics_list").DbPageBind2("statistic.DeliveryLogisticsAnalysis.getResultByLogisticAndWarehouse", this.custHeaders, param);
                    }
                    else
                    {
                        this.Q("#logistics_list").DbPageBind2("statistic.DeliveryLogisticsAnalysis.getResultByLogisticAndShop", this.custHeaders, param);
                    }
                    // Runs after every table bind so that header cells reading "--" are hidden in
                    // the newly bound table.
                    this.hideUnNecessaryColumn();
                }
                // Runs in chart mode too, setting the table border from whether any data row is
                // present.
                this.closeAndShowPromptText(selector);
            }
       
        }

        private void closeAndShowPromptText(string selector)//关闭边框，不显示行；提示文字出现
        {
            // Selects any row other than the header; a null result means the table is empty, which
            // gets a zero bottom border, while a table with rows has its inline style removed.
            var rowEl = this.Q(selector + " > tr:not(.header)");
            if (rowEl == null)
            {
                this.showPromptText(selector);
            }
            else
            {
                this.Q(selector).RemoveAttr("style", true);
            }
        }

        private void showPromptText(string selector)//提示文字出现
        {
            this.Q(selector).SetAttr("style", "border-bottom:0px;", true);
        }

        [Click("#table_chart")]
        private void OnSwitchChartTable(Element tableChart)
        {
            
            this.OnClickSearch();
        }

        /// <summary>
        /// 展示表格或者图表
        /// </summary>
        private void ChooseTable()
        {
            if(Q("#table_chart").BoolValue)
            {
                // An empty no_table attribute on body marks table-hidden mode; removing the
                // attribute shows the table again.
                Q("body").SetAttr("no_table", string.Empty, true);//表格不显示
                Q("#chart_body").SetStyleAttr("display", "block", true);//图表显示
            }
            else
            {
                Q("body").RemoveAttr("no_table", true);//表格显示
                Q("#chart_body").SetStyleAttr("display", "none", true);//图表不显示
            }
        }

        [Click("#btn_custom_section")]
        private void OnClickEditLabel()
        {
            // Opens the section settings dialog modally; its result is ignored and nothing is
            // reloaded here.
            this.DoModal<CustomSectionSettingWindow, object>(null, new object());
        }

        /// <summary>
        /// 动态创建表头
        /// </summary>
        private void createHeader(decimal originalWeightValue, int originalWeightNum)
        {
            
            // For each of the three field groups, builds one key per section: fields[i] plus the
            // 1-based section number. With width 5 and count 3, the package_num group gets "0--5",
            // "5--10" and ">=10", each followed by the field name, for keys package_num1 to
            // package_num3.
            for (int i = 0; i < fields.Length; i++)
            {
                var fieldName = fieldNames[i];
                var min = 0M;
                var max = originalWeightValue;
                for (int j = 1; j <= originalWeightNum; j++)
                {
                    // The last section has no upper bound, so its label uses only the lower limit.
                    if(j == originalWeightNum)
                    {
                        var key = ">=" + min + fieldName;
                        // Dictionary.Add throws on a duplicate key, so this method can run only
                        // once per window.
                        custHeaders.Add(fields[i] + j, key);
                    }
                    else
                    {
                        var key = min + "--" + max + fieldName;
                        custHeaders.Add(fields[i] + j, key);
                    }
                  
                    // Both limits advance by one width per section, so section j spans (j-1)*width
                    // to j*width.
                    min += originalWeightValue;
                    max += originalWeightValue;
                }
               
            }
           

        }

        /// <summary>
        /// 不需要显示的列隐藏
        /// </summary>
        private void hideUnNecessaryColumn()
        {
            this.ForEach(it =>
            {
                // Only header cells whose text is exactly "--" are hidden; all other cells are
                // left as they are.
                if (it.StringValue == "--")
                {
                    it.SetStyleAttr("display", "none", true);
                }
              

            }, "#logistics_list >tr.header >td");
        }


    }
}
