/*
 * Displays a sales trend statistics list and starts purchase orders from its rows. A search or an
 * external call runs a paged query bound to the list, using header names loaded at load time, and
 * then colours every period-over-period column; the paging buttons repeat that colouring. Clicking
 * or double-clicking a row points an embedded browser at a 30-day change page for that row's spec
 * and warehouse. Purchase actions take the warehouse from the filter and the provider from a row
 * or the filter, then either open the provider and order dialogs or insert orders directly and
 * list the results. Two pieces of state are shared: the result list element, and a flag that
 * blocks bulk purchase after the warehouse changes until the next query.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using HTML = Htmlayout;

namespace LorreZo.Control
{
    [HTML.Window(Title = "销售趋势", View = "statistic/sta_sell/sta_sales_trend.html", Style = HTML.Style.WS_CHILD | HTML.Style.WS_VISIBLE | HTML.Style.WS_CLIPCHILDREN, Width = 800, Height = 580)]
    class StaSalesTrendWindow : BaseWindow<object>
    {
        /// <summary>
        /// Result window from bulk purchase, kept so that OnUnload can close it; it is null when no
        /// such window is open.
        /// </summary>
        ErrorListWindow showlist;
        /// <summary>
        /// Set when the warehouse dropdown changes and cleared by every query, so bulk purchase
        /// only runs against rows computed for the warehouse now chosen.
        /// </summary>
        bool warehouseChanged;
        /// <summary>
        /// The result list element. It stays null until a search, a row event or webExcMethod
        /// assigns it, which is why the purchase actions check it for null first.
        /// </summary>
        HTML.Element selector;
        /// <summary>
        /// Header names passed to every query binding. Custom spec property names are merged here
        /// with the custom count names.
        /// </summary>
        Dictionary<string, string> specCustHeaders;
        protected override void OnLoad()
        {
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, ".spec_prop", string.Empty, true);
            specCustHeaders.Append(ControlUtils.LoadCustomCountName(this, ".sell_count", false, true));
            //加载完，上次设置上次退出时的状态
            // The stored flag defaults to false, so product pictures are hidden until the user
            // turns them on.
            if (LDB.Cfg.Get("purchaseday_goodspic_show", false) == false)
            {
                Q("body").SetAttr("nopic", "true");
            }
        }

        [HTML.ClickTR("#sta_sales_trend_list")]
        void OnSelectOrder()
        {
            // Only a checked row drives the chart. If nothing is checked after the click, nothing
            // happens.
            var tr = Q("#sta_sales_trend_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            selector = Q("#sta_sales_trend_list");

            var param = new Dictionary<string, dynamic>();
            // Missing data attributes fall back to 0 and are sent unchanged in the URL parameters.
            var tr_spec_id = tr.GetData("spec_id", 0);
            var tr_warehouse_id = tr.GetData("warehouse_id", 0);
            param.Add("warehouse_id", tr_warehouse_id);
            param.Add("spec_id", tr_spec_id);

            //重新加载网页
            ((dynamic)AxCtrl("#web1")).Navigate(ControlUtils.GetInternalUrl("/stat/change/day30", param, true));
        }

        [HTML.DblClickTR("#sta_sales_trend_list > tr:not(.header)")]
        void OnPurchaseSpec()
        {
            var tr = Q("#sta_sales_trend_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            selector = Q("#sta_sales_trend_list");

            var param = new Dictionary<string, dynamic>();
            var tr_spec_id = tr.GetData("spec_id", 0);
            var tr_warehouse_id = tr.GetData("warehouse_id", 0);
            // Unlike a single click, a double click also shows the chart container and clears the
            // checked state of #table_chart before it loads the same 30-day page.
            Q("#div_charts").SetStyleAttr("display", "block");
            Q("#table_chart").SetState(0, HTML.ElementState.STATE_CHECKED);
            param.Add("warehouse_id", tr_warehouse_id);
            param.Add("spec_id", tr_spec_id);

            //重新加载网页
            ((dynamic)AxCtrl("#web1")).Navigate(ControlUtils.GetInternalUrl("/stat/change/day30", param, true));
        }

        protected override void OnUnload()
        {
            // Closes any open bulk-purchase result window so it does not outlive this view.
            CloseShowList();
        }

        [HTML.Click("#show_pic")]
        void OnClickTarget(HTML.Element e)
        {
            // The checkbox state is written to the same config key that OnLoad reads, so the
            // picture setting is kept between openings.
            var isChecked = e.BoolValue;

            //记录下是否选中状态
            LDB.Cfg["purchaseday_goodspic_show"] = isChecked;
            //是否选中
            if (isChecked == false)
            {
                Q("body").SetAttr("nopic", true);
            }
            else
            {
                //选中
                Q("body").RemoveAttr("nopic");
            }
        }

        [HTML.Click("#btn_search")]
        void OnClickSearch()
        {
            // The main-provider flag is forced off for every search, whatever the filter bar
            // holds.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            param["is_query_for_main_provider"] = false;
            selector = Q("#sta_sales_trend_list");
            var trade_label_default_click = Q("[qp='goods_label'] option[value='0']");
            var trade_label_default = Q("[qp='goods_label'] > caption");
            // These steps keep option "0" of the goods label selector and its caption text matched
            // to the flag in temp_goods_label before the query is sent.
            if (trade_label_default != null)
            {
                var lableLenth = trade_label_default.GetValue().ToString().Length;
                // When the flag is 1, option 0 is checked, and an empty caption is given the text
                // "无" so the choice is visible.
                if (Q("[qp='temp_goods_label']").GetValue().ToInteger()== 1)
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(HTML.ElementState.STATE_CHECKED, 0);
                    if (lableLenth == 0)
                    {
                        trade_label_default.SetText("无");
                    }
                }
                else
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(0, HTML.ElementState.STATE_CHECKED);
                    if (lableLenth > 0)
                    {
                        // When the flag is not 1, option 0 is unchecked and its leading text is
                        // removed from the caption. For example, "无,A,B" becomes "A,B".
                        trade_label_default.SetText(trade_label_default.GetText().ToString().Replace("无,", string.Empty));
                    }
                }
            }
            // The extra parameter is only added while option 0 is checked, so rows without any
            // goods label are included only then.
            if (trade_label_default_click != null && trade_label_default_click.GetState(HTML.ElementState.STATE_CHECKED) == true)
            {
                param["contain_no_goods_label"] = true;
            }

            //先加载固定的表头
            selector.DbPageBind2("statistic.StaSalesTrend.query", specCustHeaders, param);
            // The new query clears the warehouse-changed flag, which allows bulk purchase again.
            this.warehouseChanged = false;

            //加载完，将同比字段设置成不同的颜色           
           Q("#sta_sales_trend_list").ForEach((tr) =>
            {
                // The five period-over-period cells of every data row are coloured. Header rows
                // are skipped by the filter below.
                this.changeField(tr.Field("day_mom"));
                this.changeField(tr.Field("yesterday_mom"));
                this.changeField(tr.Field("day7_mom"));
                this.changeField(tr.Field("day14_mom"));
                this.changeField(tr.Field("day30_mom"));
            },
               "tr:not(.header)"
            );
        }
        /// <summary>
        /// Runs the same binding and colouring as OnClickSearch but leaves out the goods-label
        /// adjustments. The caller must assign selector first, because the binding uses it.
        /// </summary>
        void SearchImpl(Dictionary<string, dynamic> param)
        {

            //先加载固定的表头
            selector.DbPageBind2("statistic.StaSalesTrend.query", specCustHeaders, param);
            this.warehouseChanged = false;
            //加载完，将同比字段设置成不同的颜色
            
            Q("#sta_sales_trend_list").ForEach((tr) =>
            {
                this.changeField(tr.Field("day_mom"));
                this.changeField(tr.Field("yesterday_mom"));
                this.changeField(tr.Field("day7_mom"));
                this.changeField(tr.Field("day14_mom"));
                this.changeField(tr.Field("day30_mom"));
            },
                "tr:not(.header)"
            );
        }
        public override void webExcMethod(Dictionary<string, dynamic> param)
        {
            // A null argument does nothing: no query runs and no filter field changes.
            if (param == null)
            {
                return;
            }

            // Each key is copied into the filter element whose qp attribute matches it, so the
            // page shows the conditions being queried. Keys with no matching element are skipped,
            // but they are still sent to the query.
            foreach (var kv in param)
            {
                var key = kv.Key;
                var el = Q(string.Format("[qp={0}]", key));
                if (el == null)
                {
                    continue;
                }
                el.SetValue(kv.Value);
            }
            //分销商根据页面条件查询
            param["is_query_for_main_provider"] = false;
            selector = Q("#sta_sales_trend_list");
            SearchImpl(param);
        }

        [HTML.SelectChanged("[qp=goods_label]")]
        void changeTradeLable(HTML.Element e)
        {
            // Records in #temp_goods_label whether option 0 is checked, as "1" or "0", for the
            // next search to read.
            var trade_label_default = Q("[qp='goods_label'] option[value='0']");
            if (trade_label_default != null && trade_label_default.GetState(HTML.ElementState.STATE_CHECKED) == true)
            {
                Q("#temp_goods_label").SetValue("1");
            }
            else
            {
                Q("#temp_goods_label").SetValue("0");
            }
        }

        /// <summary>
        /// After a page button is used, the colours are applied again to the rows now shown.
        /// </summary>
        [HTML.Click("#btn_first_page1,#btn_next_page1,#btn_prev_page1,#btn_last_page1")]
        //前一页，后一页，首页，末页
        void OnSignDetail()
        {
            //加载完，将同比字段设置成不同的颜色
            
            Q("#sta_sales_trend_list").ForEach((tr) =>
            {
                this.changeField(tr.Field("day_mom"));
                this.changeField(tr.Field("yesterday_mom"));
                this.changeField(tr.Field("day7_mom"));
                this.changeField(tr.Field("day14_mom"));
                this.changeField(tr.Field("day30_mom"));
            },
                "tr:not(.header)"
            );
        }

        void changeField(HTML.Element td)
        {
            // The cell text must parse as a decimal, or Convert.ToDecimal throws. A zero or
            // positive rate is coloured red and a negative one green, so "0" is red and "-3.5" is
            // green.
            decimal momRate = Convert.ToDecimal(td.GetText());
            if (momRate >= 0)
            {
                td.SetStyleAttr("color", "red");
            }
            else
            {
                td.SetStyleAttr("color", "green");
            }
        }


        [HTML.SelectChanged("#warehouse_id")]
        void OnSelectChangeWarehouse()
        {
            // Only raises the flag. It is cleared again by the next query.
            warehouseChanged = true;
        }
        void CloseShowList()
        {
            if (showlist != null)
            {
                // The window is ended with result 1 and the reference is dropped, so a second call
                // does nothing.
                showlist.EndDialog(1);
                showlist = null;
            }
        }


        //智能采购
        [HTML.Click("#btn_purchase"), HTML.MouseClick("#opt_select_purchase")]
        void OnClickPurchase()
        {
            // At least one row must be checked, which also means a list has been bound.
            if (selector == null || selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品", false);
                return;
            }
            // The first selected warehouse becomes the order warehouse. All selected warehouses
            // are joined for the provider dialog, so [3,5] gives "3,5".
            var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
            var warehouse_id = 0;
            if (warehouse_ids != null)
            {
                warehouse_id = warehouse_ids[0];
            }
            else
            {
                Alert("请选择仓库", false);
                return;
            }
            // The checked row's provider is used first. If it is 0 or missing, the first provider
            // chosen in the filter is used, and if there is none the provider stays 0.
            var provider_id = selector.Q("tr:checked").GetData("provider_id", 0);
            if (provider_id <= 0)
            {
                var provider_ids = (int[])Q("[qp=provider_id]").Value;
                if (provider_ids != null && provider_ids.Length > 0)
                {
                    provider_id = provider_ids[0];
                }
            }
            var param = new PurchaseAlarmParams
            {
                providerID = provider_id,
                warehouseID = warehouse_id,
                warehouseIDs = string.Join(",", warehouse_ids)
            };
            // The order dialog opens only if the provider dialog returns IDOK. The order then uses
            // param.providerID as it stands after that dialog.
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                var specInfo = new Dictionary<int, decimal>();
                this.ForEach(element =>
                {
                    // Quantities are summed per spec id. Two checked rows for spec 12 with
                    // minimums 10 and 5 give 15.
                    var spec_id = element.RecId();
                    var purchase_num = element.Field("min_purchase_num").DecimalValue;
                    specInfo[spec_id] = purchase_num + specInfo.GetValue(spec_id, 0);
                }, "#sta_sales_trend_list > tr:checked");
                //采购
                var orderParams = new PurchaseOrderParam
                {
                    providerID = param.providerID,
                    warehouseID = param.warehouseID,
                    specInfo = specInfo
                };

                this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, orderParams);
            }
        }

        [HTML.MouseClick("#opt_all_purchase")]
        void OnClickPurchaseAll()
        {
            // Purchasing every row needs at least one data row in a bound list.
            if (selector == null || selector.Q("tr:not(.header)") == null)
            {
                Alert("请查询出要采购的货品列表", false);
                return;
            }
            var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
            var warehouse_id = 0;
            if (warehouse_ids != null)
            {
                warehouse_id = warehouse_ids[0];
            }
            // A missing selection and a first warehouse of 0 are both rejected here.
            if (warehouse_id == 0)
            {
                Alert("请选择仓库重新计算", false);
                return;
            }
            var provider_id = 0;
            // With no row checked, the first data row supplies the provider. Otherwise the checked
            // row does, with the same filter fallback as OnClickPurchase.
            if (selector.SelectedRow() == null)
            {
                provider_id = selector.Q("tr:not(.header)").GetData("provider_id", 0);
            }
            else
            {
                provider_id = selector.Q("tr:checked").GetData("provider_id", 0);
            }
            if (provider_id <= 0)
            {
                var provider_ids = (int[])Q("[qp=provider_id]").Value;
                if (provider_ids != null && provider_ids.Length > 0)
                {
                    provider_id = provider_ids[0];
                }
            }
            var param = new PurchaseAlarmParams
            {
                providerID = provider_id,
                warehouseID = warehouse_id,
                warehouseIDs = string.Join(",", warehouse_ids)
            };
            // Same flow as OnClickPurchase, but the quantities cover every data row. The order
            // takes the warehouse read here, not the one in param.
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                var specInfo = new Dictionary<int, decimal>();
                this.ForEach(element =>
                {
                    var spec_id = element.RecId();
                    var purchase_num = element.Field("min_purchase_num").DecimalValue;
                    specInfo[spec_id] = purchase_num + specInfo.GetValue(spec_id, 0);
                }, "#sta_sales_trend_list > tr:not(.header)");
                //采购
                var orderParams = new PurchaseOrderParam
                {
                    providerID = param.providerID,
                    warehouseID = warehouse_id,
                    specInfo = specInfo
                };

                this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, orderParams);
            }
        }

        //批量采购
        [HTML.Click("#btn_bulk_purchase")]
        void OnBtnBulkPurchase()
        {
            var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
            // Exactly one warehouse must be chosen, because each inserted order is tied to a
            // single warehouse.
            if (warehouse_ids == null || warehouse_ids.Length > 1)
            {
                Alert("请选择一个仓库并重新计算", false);
                return;
            }
            // Rows computed before a warehouse change are refused until the list is queried again.
            if (this.warehouseChanged == true)
            {
                Alert("请重新计算", false);
                return;
            }
            if (selector == null || selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品", false);
                return;
            }
            if (!Confirm("是否根据选中的货品批量生成采购单？"))
            {
                return;
            }

            var warehouse_id = warehouse_ids[0];

            var specInfo = new List<Dictionary<string, dynamic>>();
            this.ForEach(element =>
            {
                var spec_id = element.RecId();
                var min_purchase_num = element.Field("min_purchase_num").DecimalValue;
                var it_provider_id = element.GetData("provider_id", 0);
                //供应商信息有值的时候才加到数组中
                if (it_provider_id != 0)
                {
                    specInfo.Add(new Dictionary<string, dynamic>() { { "provider_id", it_provider_id }, 
                                                                    { "spec_id", spec_id },
                                                                    { "num", min_purchase_num },
                                                                    { "purchase_page", "purchaseDayWarning" } 
                });}
            }, "#sta_sales_trend_list > tr:checked");

            // If every checked row lacked a provider, nothing is inserted.
            if (specInfo.Count == 0)
            {
                Alert("请选择有主供应商信息的单品进行采购单生成", false);
                return;
            }

            // The call takes the warehouse and the per-row entries and returns one result row per
            // created order, which fills the columns shown below.
            var result = (System.Collections.IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", warehouse_id, specInfo);

            if (result.Count > 0)
            {
                var coloumns = new TupleList()
                {
                    {"purchase_no", "采购单编号"}, {"provider_name", "供应商名称"}, {"provider_no", "供应商编号"}, 
                    {"goods_type_count", "货品种类"}, {"goods_count", "货品总数"}, {"goods_fee", "货品总额"}
                };
                var param = new ErrorListParams
                {
                    Title = "批量生成采购单明细——结果展示",
                    Head = coloumns,
                    Rows = result
                };

                // The reference is kept so that CloseShowList can close the window when this view
                // unloads.
                showlist = ErrorListWindow.Show(this, param);
            }
        }

    }
}
