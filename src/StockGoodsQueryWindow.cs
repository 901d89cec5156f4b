/*
 * Drives a stock statistics window that lists stock either per SKU or per SPU. The choice is held
 * in the type field, which is read from and written back to the LDB.Cfg key
 * stock_goods_query_type_config. Each search reads the [qp] filters in .flat_bar and binds
 * #stock_goods_list or #stock_goods_spu_list to the matching wms.StockSpec query with its custom
 * header map, so the header maps built in OnLoad must exist before any search. RefTotal clears the
 * totals after each search, and totals are only fetched when #total_click is pressed. Warning
 * counters load on a thread-pool thread and are written to the page through the
 * SynchronizationContext captured in OnLoad.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(View = "stock/stock_query/stock_goods_query.html", Title = "货品库存统计", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockGoodsQueryWindow : BaseWindow<object> {
        /// <summary>
        /// Query mode: 0 lists per SKU and 1 lists per SPU; any other value matches no switch case,
        /// so no list is attached or searched.
        /// </summary>
        private int type;
        /// <summary>
        /// Column header map for the SKU list, built from spec custom property names plus the two
        /// custom price keys.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        private Dictionary<string, string> goodsCustHeaders;
        /// <summary>
        /// UI-thread context captured in OnLoad; InitStockWarning posts back through it and stops
        /// when OnUnload has set it to null.
        /// </summary>
        private SynchronizationContext currentContext;
        protected override void OnLoad() {
            // Restores the last mode chosen, defaulting to 0 (SKU), and shows the text of the
            // option whose mode attribute equals it.
            type = LDB.Cfg.Get("stock_goods_query_type_config", 0);
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", type)).GetText(), true);
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", String.Empty, true);
            // custom_price1 and custom_price2 reuse the labels of prop7 and prop8, or empty text
            // if those are absent; Dictionary.Add throws if the loaded map already contains either
            // key.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", String.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", String.Empty));
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "goods_prop", "#goods_prop", String.Empty, true);
            String props = DB.Cfg.Get("stock_sell_out_refund_user_props", "{}");
            // Any stored value other than the literal {} disables every delay_fill widget.
            if (!props.Equals("{}")) {
                ForEach(e => {
                    e.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "widget[delay_fill]");
            }
            // Attaches only the list of the current mode to its query and headers; the other list
            // is left unattached.
            switch (type) {
                case 0: //按单品查询
                    OnSkuMode();
                    Q("#stock_goods_list").Xcall("attach2", "wms.StockSpec.queryStockGoodsForSku", specCustHeaders);
                    break;
                case 1: //按商品查询
                    OnSpuMode();
                    Q("#stock_goods_spu_list").Xcall("attach2", "wms.StockSpec.queryStockGoodsForSpu", goodsCustHeaders);
                    break;
            }
            RefTotal();

            // Captured here on the UI thread because a thread-pool thread has no UI context of its
            // own. The timer defers the warning load so OnLoad returns first, and alert=true
            // allows the return-rate prompt.
            currentContext = SynchronizationContext.Current;
            Window.SetTimeout(() => {
                ThreadPool.QueueUserWorkItem(s1 => {
                    InitStockWarning(true);
                });
            }, 10);
        }

        [GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsSpecProp(Element e) {
            // Fills the widget on focus with spec custom properties, using its src attribute (0 if
            // missing).
            e.FillDelay(CustomAttrType.SPEC_PROP, e.AttrInt("src", 0));
        }

        /// <summary>
        /// Clears the header maps and the context; the null context makes a pending
        /// InitStockWarning return before posting.
        /// </summary>
        protected override void OnUnload() {
            goodsCustHeaders = null;
            specCustHeaders = null;
            currentContext = null;
        }

        #region 查询
        [Click("#btn_search")]
        private void OnClickSearch(Element e) {
            // A non-null element means a user search, which resets the warning filter to 0.
            // Warning jumps call with null so the filter they set survives, and OnClickQueryMode
            // passes a dummy span to get the reset.
            if (e != null) {
                //重置预警查询条件
                Q("[qp='stock_goods_warning']").SetValue(0, true);
            }
            switch (type) {
                case 0: //按单品查询
                    OnSkuMode();
                    // Switches the visible columns first, then rebinds with the current filters;
                    // RefTotal afterwards hides totals that belong to the previous result.
                    Q("#stock_goods_list").DbPageBind2("wms.StockSpec.queryStockGoodsForSku", specCustHeaders, Q(".flat_bar").ToQueryParam("[qp]"));
                    break;
                case 1: //按商品查询
                    OnSpuMode();
                    Q("#stock_goods_spu_list").DbPageBind2("wms.StockSpec.queryStockGoodsForSpu", goodsCustHeaders, Q(".flat_bar").ToQueryParam("[qp]"));
                    break;
            }
            RefTotal();
        }
        #endregion

        #region 布局
        /// <summary>
        /// Shows .sku_mode elements and hides .spu_mode ones; OnSpuMode does the reverse.
        /// </summary>
        private void OnSkuMode() {
            A(".spu_mode").ForEach(e => e.SetStyleAttr("display", "none", true));
            A(".sku_mode").ForEach(e => e.SetStyleAttr("display", "block", true));
        }
        private void OnSpuMode() {
            // Sort values 13 and 14 are reset to 0 before the SPU columns are shown; any other
            // sort value is kept.
            int lastSortPatter = Q("[qp='sort_pattern']").IntegerValue;
            // 以sku为单位排序选项
            if (lastSortPatter == 13 || lastSortPatter == 14) {
                Q("[qp='sort_pattern']").SetValue(0, true);
            }
            A(".spu_mode").ForEach(e => e.SetStyleAttr("display", "block", true));
            A(".sku_mode").ForEach(e => e.SetStyleAttr("display", "none", true));
        }
        #endregion

        #region 合计
        /// <summary>
        /// Returns the totals panel to its collapsed state, with only #total_click visible and the
        /// three total fields emptied, so values from an earlier search never stay on screen.
        /// </summary>
        private void RefTotal() {
            Q("#total_click").SetStyleAttr("display", "inline", true);
            Q("#total_info").SetStyleAttr("display", "none", true);
            Q("#more").SetStyleAttr("display", "none", true);
            Q("#total_stock").SetValue(string.Empty, true);
            Q("#total_price_cost").SetValue(string.Empty, true);
            Q("#total_retail_price").SetValue(string.Empty, true);
        }

        /// <summary>
        /// 计算统计项
        /// </summary>
        [MouseUp("#total_click")]
        private void OnClickTotal() {
            // Expands the totals panel, then fills it; with zero rows (#total_count is 0) it
            // writes formatted zeros without calling the service.
            Q("#total_click").SetStyleAttr("display", "none", true);
            Q("#total_info").SetStyleAttr("display", "inline", true);
            Q("#more").SetStyleAttr("display", "inline", true);
            if (Q("#total_count").IntegerValue == 0) {
                Q("#total_stock").SetValue(ModelUtils.ToGoodsNum(0), true);
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(0), true);
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(0), true);
                return;
            }
            // Uses the SKU totals query with the same .flat_bar filters in either mode.
            IDictionary<string, Object> d = (IDictionary<string, Object>)DB.Call("wms.StockSpec.queryStockGoodsStockInfoForSku", Q(".flat_bar").ToQueryParam("[qp]"));
            // A null total_stock_num is treated like an empty result and shows zeros.
            if (d["total_stock_num"] == null) {
                Q("#total_stock").SetValue(ModelUtils.ToGoodsNum(0), true);
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(0), true);
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(0), true);
                return;
            }
            Q("#total_stock").SetValue(ModelUtils.ToAmount(d["total_stock_num"]), true);
            // A null cost or retail total shows the fixed text 无权限 in place of a number; the three
            // in-transit costs below follow the same rule.
            if (d["total_stock_cost"] != null) {
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(d["total_stock_cost"]), true);
            } else {
                Q("#total_price_cost").SetValue("无权限", true);
            }
            if (d["total_stock_retail_price"] != null) {
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(d["total_stock_retail_price"]), true);
            } else {
                Q("#total_retail_price").SetValue("无权限", true);
            }
            string total_purchase_cost = d["total_purchase_cost"] != null ? ModelUtils.ToAmount(d["total_purchase_cost"]) : "无权限";
            string total_transfer_cost = d["total_transfer_cost"] != null ? ModelUtils.ToAmount(d["total_transfer_cost"]) : "无权限";
            string total_refund_onway_cost = d["total_refund_onway_cost"] != null ? ModelUtils.ToAmount(d["total_refund_onway_cost"]) : "无权限";
            // The volume goes through ToDecimal with default 0 and is divided by 1,000,000 before
            // formatting; for example, 2500000 is passed on as 2.5.
            Q("#more_total_info").SetValue(String.Format("采购在途:{0} 采购在途总成本:{1} 采购在途总零售价:{2} \r\r调拨在途:{3} 调拨在途总成本:{4} 调拨在途总零售价:{5} \r\r退货在途:{6} 退货在途总成本:{7} 退货在途总零售价:{8} \r\r总体积:{9}",
                             ModelUtils.ToGoodsNum(d["total_purchase_num"]), total_purchase_cost, ModelUtils.ToAmount(d["total_purchase_retail_price"]),
                             ModelUtils.ToGoodsNum(d["total_transfer_num"]), total_transfer_cost, ModelUtils.ToAmount(d["total_transfer_retail_price"]),
                             ModelUtils.ToGoodsNum(d["total_refund_onway_num"]), total_refund_onway_cost, ModelUtils.ToAmount(d["total_refund_onway_retail_price"]),
                             ModelUtils.ToAmount(d["total_volume"].ToDecimal(0) / 1000000)), true);
        }
        #endregion

        #region 头部工具条
        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e) {
            // Reads the clicked option's mode (0 if missing) and saves it so the next OnLoad
            // restores it. It then updates the button text and searches with the warning filter
            // reset.
            type = e.AttrInt("mode", 0);
            LDB.Cfg["stock_goods_query_type_config"] = type;
            Q("#btn_query_type").SetText(e.GetText(), true);
            OnClickSearch(new Element("span"));
        }
        #endregion

        #region 库存预警
        [SelectChanged("#stock_num_type,#subscribe_num_type,#available_num_type")]
        private void OnSelectChange(Element e) {
            // Only value 6 shows the companion element whose id is the select's id plus _div, e.g.
            // #stock_num_type shows #stock_num_type_div; any other value hides it.
            int v = e.IntegerValue;
            string id = e.Attr("id").ToString();
            string divId = id + "_div";
            if (v != 6) {
                Q("#" + divId).SetAttr("hidden", string.Empty, true);
            } else {
                Q("#" + divId).RemoveAttr("hidden", true);
            }
        }
        /// <summary>
        /// 初始化库存预警
        /// </summary>
        private void InitStockWarning(bool alert) {
            IDictionary<string, object> stockGoodsWarningDict;
            try {
                // Runs on a thread-pool thread; a DbException ends the refresh silently and leaves
                // the counters as they were.
                stockGoodsWarningDict = (IDictionary<string, object>)DB.BackLockCall("wms.StockSpec.queryStockGoodsWarning");
            } catch (DbException) {
                return;
            }
            // Null once the window has unloaded, so nothing is posted.
            if (currentContext == null) {
                return;
            }
            //回到主线程
            currentContext.Post(state => {
                // The posted callback runs later on the UI thread, so it looks up the window by
                // name and stops if it is gone.
                Element e = Window.FromName("StockGoodsQueryWindow");
                if (e == null) {
                    return;
                }
                // The three return-rate settings are read on the UI thread inside the callback;
                // missing rates default to 0 and the alert flag to false.
                IDictionary<string, object> settingDict = (IDictionary<string, object>)DB.BackLockCall("setting.SysSetting.getBatch", new List<string>() { 
                    "refresh_stat_goods_class_return_rate_alarm_red_rate", "refresh_stat_goods_class_return_rate_alarm_alert_rate", "refresh_stat_goods_class_return_rate_alarm_alert" //预警参数
			    });
                int dangerRate = settingDict.GetValue("refresh_stat_goods_class_return_rate_alarm_red_rate", 0).ToInteger();
                int alertRate = settingDict.GetValue("refresh_stat_goods_class_return_rate_alarm_alert_rate", 0).ToInteger();
                bool isAlert = settingDict.GetValue("refresh_stat_goods_class_return_rate_alarm_alert", false).ToBool();
                Q("#thl_red_rate").SetValue(dangerRate, true);
                Q("#thl_alert_rate").SetValue(alertRate, true);
                Q("#ysqh_num").SetValue(stockGoodsWarningDict["presale_shortage_num"], true);
                Q("#kcjy_num").SetValue(stockGoodsWarningDict["inventory_backlog_num"], true);
                Q("#sq_num").SetValue(stockGoodsWarningDict["sell_out_num"], true);
                Q("#thl_red").SetValue(stockGoodsWarningDict["class_return_rate_red"], true);
                Q("#thl_alert").SetValue(stockGoodsWarningDict["class_return_rate_alert"], true);
                Q("#cc_num").SetValue(stockGoodsWarningDict["overtime_sku_count"], true);
                Q("#cc_lack_num").SetValue(stockGoodsWarningDict["overtime_and_lack_sku_count"], true);
                // The prompt appears only when the caller asked for it and the alert setting is
                // on. OnLoad passes true and the sell-out settings path passes false; choosing
                // ignore just leaves the counters shown.
                if (alert && isAlert) {
                    //弹出预警确认
                    Object thlAlert = stockGoodsWarningDict["class_return_rate_alert"];
                    if (!ConfirmTwoBtn(string.Format("检测到您有{0}个单品的退货率已经超出所在分类的平均退货率的{1}%，请及时处理！", thlAlert, alertRate), 
                                       "示例系统", "查看异常货品", "忽略")) {
                        return;
                    }
                    // Accepting sets warning filter 5, forces SKU mode, saves it and searches with
                    // null so the filter is not reset.
                    Q("[qp='stock_goods_warning']").SetValue(5, true);
                    this.type = 0;
                    LDB.Cfg["stock_goods_query_type_config"] = type;
                    Q("#btn_query_type").SetText(Q("[mode='0']").GetText(), true);
                    OnClickSearch(null);
                }
            }, null);
        }

        [MouseClick("#cqdd_refresh")]
        private void OnRefreshOvertimeOrderWarn() {
            // Submits the refresh and confirms it; the counters on screen are not reloaded here.
            DB.Call("statistic.OperatorAnalyze.refSpuStockTimoutAlarmLock");
            Alert("刷新任务已提交");
        }

        /// <summary>
        /// 打开库存预警配置
        /// </summary>
        [Click("#ysqh_config,#kcjy_config,#sq_config,#thl_config,#cqdd_config")]
        private void OnClickStockGoodsWarningConfig(Element e) {
            // Each button opens its own settings dialog. Only the sell-out dialog, when closed
            // with IDOK, reloads the counters, on a thread-pool thread and with alert false so no
            // prompt appears; every other outcome just returns.
            switch (e.Attr("id")) {
                case "ysqh_config"://预售缺货
                    if(DoModal<PresaleShortageSettingWindow, int>(default(PresaleShortageSettingWindow), default(int)) == IDOK) {
                        return;
                    }
                    break;
                case "kcjy_config"://库存积压
                    if (DoModal<InventoryBacklogSettingWindow, int>(default(InventoryBacklogSettingWindow), default(int)) == IDOK) {
                        return;
                    }
                    break;
                case "sq_config"://实际超卖
                    if (DoModal<SellOutSettingWindow, int>(default(SellOutSettingWindow), default(int)) == IDOK) {
                        ThreadPool.QueueUserWorkItem(s1 => {
                            InitStockWarning(false);
                        });
                        return;
                    }
                    break;
                case "thl_config"://退货率
                    if (DoModal<StatGoodsClassReturnRateSettingWindow, string>(default(StatGoodsClassReturnRateSettingWindow), string.Empty) == IDOK) {
                        return;
                    }
                    break;
                case "cqdd_config"://超期滞销
                    if (DoModal<SpuStockTimoutSettingWindow, int>(default(SpuStockTimoutSettingWindow), default(int)) == IDOK) {
                        return;
                    }
                    break;
            }
        }

        /// <summary>
        /// 库存预警跳转
        /// </summary>
        [MouseClick("#dashboards >td> div")]
        private void OnClickStockGoodsWarning(Element e) {
            // Maps each dashboard id to a warning filter value (1 to 4, and 6 for cqdd), then
            // forces SKU mode, saves it, relabels the button and searches with null so the filter
            // is kept. An unknown id returns before any search.
            this.type = 0;//按单品
            switch (e.Attr("id")) {
                case "ysqh":
                    Q("[qp='stock_goods_warning']").SetValue(1, true);
                    break;
                case "kcjy":
                    Q("[qp='stock_goods_warning']").SetValue(2, true);
                    break;
                case "sq":
                    Q("[qp='stock_goods_warning']").SetValue(3, true);
                    break;
                case "thl":
                    Q("[qp='stock_goods_warning']").SetValue(4, true);
                    break;
                case "cqdd":
                    Q("[qp='stock_goods_warning']").SetValue(6, true);
                    break;
                default:
                    return;
            }
            this.type = 0;
            LDB.Cfg["stock_goods_query_type_config"] = type;
            Q("#btn_query_type").SetText(Q("[mode='0']").GetText(), true);
            OnClickSearch(null);
        }
        #endregion

        #region 导出
        [MouseClick("#sku_export")]
        private void ExportSku() {
            // Hands the current filters to the export dialog; the dialog result changes nothing
            // here.
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");
            if (DoModal<StockGoodsSkuExportWindow, Dictionary<string, object>>(default(StockGoodsSkuExportWindow), queryParam) == IDOK) {
                return;
            }
        }

        [MouseClick("#spu_export")]
        private void ExportSpu() {
            // Same as ExportSku, but opens the SPU export dialog.
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");
            if (DoModal<StockGoodsSpuExportWindow, Dictionary<string, object>>(default(StockGoodsSpuExportWindow), queryParam) == IDOK) {
                return;
            }
        }
        #endregion

        #region 批量商家编码
        [MouseClick("#sku_batch_filter")]
        private void OnClickSearchBySpecNo() {
            // The import dialog is limited to 39 characters per value and 3000 rows.
            var param = new ExcelColumnImportParams {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 3000,
            };
            // After IDOK, the imported column is read from param and sent as spec_nos alongside
            // the current filters; Add throws if the filters already hold that key. Only the list
            // of the current mode is rebound, without switching layout or resetting totals.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(default(ExcelColumnImportWindow), param) == IDOK) {
                //按商家编码查询
                Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                queryParam.Add("spec_nos", param.ColumnData);
                switch (type) {
                    case 0: //按单品查询
                        Q("#stock_goods_list").DbPageBind2("wms.StockSpec.queryStockGoodsForSku", specCustHeaders, queryParam);
                        break;
                    case 1: //按商品查询
                        Q("#stock_goods_spu_list").DbPageBind2("wms.StockSpec.queryStockGoodsForSpu", goodsCustHeaders, queryParam);
                        break;
                }
            }
        }
        #endregion

        #region 批量货品编码
        [MouseClick("#btn_search_by_goods_no")]
        private void OnClickSearchByGoodsNo() {
            // Same flow as the spec-code import, but the values are sent as goods_nos.
            var param = new ExcelColumnImportParams {
                Title = "导入货品编号",
                ColumnName = "货品编号",
                MaxCharCount = 39,
                MaxRowCount = 3000,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(default(ExcelColumnImportWindow), param) == IDOK) {
                //按货品编号查询
                Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                queryParam.Add("goods_nos", param.ColumnData);
                switch (type) {
                    case 0: //按单品查询
                        Q("#stock_goods_list").DbPageBind2("wms.StockSpec.queryStockGoodsForSku", specCustHeaders, queryParam);
                        break;
                    case 1: //按商品查询
                        Q("#stock_goods_spu_list").DbPageBind2("wms.StockSpec.queryStockGoodsForSpu", goodsCustHeaders, queryParam);
                        break;
                }
            }
        }
        #endregion
    }
}
