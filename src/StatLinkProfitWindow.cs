/*
 * Shows a paged link profit report filtered by the search bar. Row actions open the shop profit
 * window in detail mode, open SKU analysis or open the platform goods page, and the bottom tabs
 * list platform and system SKU details for the checked row. OnLoad restores the local goods_ext
 * choice and sets a seven-day date range. It reads two settings in one batch and defers the first
 * search to a timer. A separate refresh button, shown only when a setting allows it, submits a
 * server-side recalculation for a date range.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "链接利润报表",
        View = "statistic/sta_operator/stat_link_profit.html",
        Style = Style.WS_THICKFRAME,
        Width = 960, Height = 640)]
    class StatLinkProfitWindow : BaseWindow<object>
    {

        public StatLinkProfitWindow()
        {

        }

        protected override void OnLoad()
        {
            // 读取本地统计配置
            LoadLocalConfiguration();

            DateTime nowTime = Session.Now;
            string beginTime = nowTime.AddDays(-7).ToString("yyyy-MM-dd");
            string endTime = nowTime.ToString("yyyy-MM-dd");

            Q("#start_date").SetValue(beginTime).SetAttr("defval", beginTime);
            Q("#end_date").SetValue(endTime).SetAttr("defval", endTime);

            //默认按照全部统计
            Q("#is_collect").SetValue(1);

            // Both settings come from one batch call; a missing refresh time reads as 0 and the
            // button flag as false.
            IDictionary<string, object> cfgDict = DB.Cfg.GetBatch("refresh_stat_operator_analyze_time", "stat_link_profit_show_refresh_btn");
            DateTime updatetimest = LorreZo.Model.ModelUtils.FromZalnozaTimestamp(cfgDict.GetValue("refresh_stat_operator_analyze_time", 0).ToInteger());
            Q("#span_time").SetValue(updatetimest.ToString("yyyy-MM-dd HH:mm:ss"));

            bool showRefreshBtn = cfgDict.GetValue("stat_link_profit_show_refresh_btn", false).ToBool();
            if (showRefreshBtn)
            {
                Q("#btn_refresh").SetStyleAttr("display", "block");
                Q("#refresh_div").SetStyleAttr("display", "block");
            }

            this.BindAttach(new Dictionary<string,string>{
                {"#platform_sku_detail_list", "statistic.OperatorAnalyze.getPlatformSkuDetail"},
                {"#system_sku_detail_list", "statistic.OperatorAnalyze.getSystemSkuDetail"}
            });

            // The first search runs from a 10 ms timeout rather than inside OnLoad itself.
            Window.SetTimeout(() =>
            {
                OnClickSearch();
            }, 10, false);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            //得到页面查询条件
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");

            // Binding runs inside a DB.Protect scope, given 10000 × 18 = 180000 as its second
            // argument, which is disposed once the bind returns.
            using (DB.Protect(true, 10000 * 18))
            {
                Q("#profit_list").DbPageBind("statistic.OperatorAnalyze.queryLinkProfits", qp);
            }
        }

        [MouseClick("#btn_search_by_goods_id")]
        void OnClickSearchByGoodsId()
        {
            ExcelColumnImportParams cip = new ExcelColumnImportParams
            {
                Title = "导入货品ID",
                ColumnName = "货品ID",
                MaxCharCount = 39
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, cip) == IDOK)
            {
                Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
                // Unlike the BOM search import, the imported goods ids are added on top of the
                // current bar filters.
                qp["query_goods_id"] = cip.ColumnData;
                using (DB.Protect(true, 10000 * 18))
                {
                    Q("#profit_list").DbPageBind("statistic.OperatorAnalyze.queryLinkProfits", qp);
                }
            }
        }

        [DblClickTR("#profit_list")]
        [Command("#link_info")]
        void OnClickMenuInfo()
        {
            //点菜单，右键事件都会被选择
            Element profitTr = Q("#profit_list").SelectedRow();
            if (profitTr == null)
            {
                this.Alert("请选择要操作的数据");
                return;
            }
            string api_goods_id = profitTr.Field("api_goods_id").StringValue;
            int shop_id = profitTr.GetData("shop_id", 0);
            // The profit type comes from the current control value, not from the row.
            int type = Q("#profit_type").IntegerValue;

            string show_date = profitTr.Field("show_date").StringValue;

            // Example: "A至B" gives from A and end B; a value without 至 uses the same day for both
            // ends.
            string[] showDateArray = System.Text.RegularExpressions.Regex.Split(show_date, "至", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            string from_date, end_date;

            if (showDateArray.Length == 1)
            {
                from_date = showDateArray[0];
                end_date = showDateArray[0];
            }
            else
            {
                from_date = showDateArray[0];
                end_date = showDateArray[1];
            }

            //参数对象
            StaShopProfitParams cas = new StaShopProfitParams
            {
                IsInfo = true,
                Type = type,
                GoodsId = api_goods_id,
                ShopId = shop_id,
                FromDate = from_date,
                EndDate = end_date
            };
            // IsInfo makes the detail window lock its filters. ShowModel and TableType keep their
            // defaults of false and 1.
            this.DoModal<StaShopProfitWindow, StaShopProfitParams>(null, cas);
        }

        [Command("#sku_analyze")]
        void OnClickSkuAnalyze()
        {
            //点菜单，右键事件都会被选择
            Element profitTr = Q("#profit_list").SelectedRow();
            if (profitTr == null)
            {
                this.Alert("请选择要操作的数据");
                return;
            }
            string api_goods_id = profitTr.Field("api_goods_id").StringValue;
            int shop_id = profitTr.GetData("shop_id", 0);
            int type = Q("#profit_type").IntegerValue;

            string show_date = profitTr.Field("show_date").StringValue;

            string[] showDateArray = System.Text.RegularExpressions.Regex.Split(show_date, "至", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            string from_date, end_date;

            if (showDateArray.Length == 1)
            {
                from_date = showDateArray[0];
                end_date = showDateArray[0];
            }
            else
            {
                from_date = showDateArray[0];
                end_date = showDateArray[1];
            }

            //参数对象
            SkuAnalyzeParam cas = new SkuAnalyzeParam
            {
                IsInfo = true,
                Type = type,
                GoodsId = api_goods_id,
                ShopId = shop_id,
                FromDate = from_date,
                EndDate = end_date
            };
            // Same date handling as OnClickMenuInfo, but it opens SKU analysis instead.
            this.DoModal<SkuAnalyzeWindow, SkuAnalyzeParam>(null, cas);
        }

        // 打开平台商品页面
        [Command("#mnu_open_page")]
        void OnOpenPlatformPage()
        {
            Element tr = Q("#profit_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择货品");
                return;
            }
            int shopId = tr.GetData("shop_id", 0);
            string api_goods_id = tr.Field("api_goods_id").StringValue;
            // A row without api_spec_id passes an empty string.
            string api_spec_id = tr.GetData("api_spec_id", string.Empty);

            GoodsFacade.LaunchGoodsPage(this, shopId, api_goods_id, api_spec_id);
        }

        // 是否显示货品链接
        [Click("#show_goods_ext")]
        void OnClickTarget(Element e)
        {
            bool result = e.BoolValue;
            // Saved in local settings, so LoadLocalConfiguration applies it when the window next
            // opens.
            LDB.Cfg["operator_analyze_show_goods_ext"] = result;
            if (result)
                this.SetAttr("goods_ext", true);
            else this.RemoveAttr("goods_ext");
        }

        void LoadLocalConfiguration()
        {
            // 从本地配置读取
            bool showGoodsExt = LDB.Cfg.Get("operator_analyze_show_goods_ext", false);
            // With the setting off, the window keeps its default look and the checkbox stays
            // unchecked.
            if (!showGoodsExt)
                return;

            this.SetAttr("goods_ext", true);
            Element checkBox = Q("#show_goods_ext");
            if (checkBox != null)
                checkBox.SetState(ElementState.STATE_CHECKED);
        }

        [ClickTR("#profit_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            Element tr = this.Q("#profit_list > tr:checked");
            if (tr == null)
                return;

            // The values are read from row data rather than visible fields and are passed
            // unchanged to whichever tab is bound.
            string showDate = tr.GetData("show_date", string.Empty);
            int shopId = tr.GetData("shop_id", 0);
            int type = tr.GetData("type", 0);
            decimal profit = tr.GetData("profit", 0.0M);
            string apiGoodsId = tr.GetData("api_goods_id", string.Empty);
            this.BindTab("#bottom_tabs", this.OnBindTab, tr.RecId(), showDate, shopId, type, apiGoodsId, profit);
        }

         void OnBindTab(string name, Element el, int recId, string showDate, int shopId, int type,string apiGoodsId,decimal profit)
        {
            // Both tabs bind with the same five arguments; only the list and the server call
            // differ.
            switch (name)
            {
                case "platform_sku_detail":
                    el.Q("#platform_sku_detail_list").DbBind("statistic.OperatorAnalyze.getPlatformSkuDetail", showDate, shopId, type, apiGoodsId, profit);
                    break;
                case "system_sku_detail":
                    el.Q("#system_sku_detail_list").DbBind("statistic.OperatorAnalyze.getSystemSkuDetail", showDate, shopId, type, apiGoodsId, profit);
                    break;
            }
        }

        #region Sku信息

        /// <summary>
        /// 导出平台SKU信息
        /// </summary>
        [Click("#btn_export_api_sku")]
        void OnClickExportApiSku()
        {
            // Both export windows get a plain object as their parameter.
            this.DoModal<ApiSkuWindow, object>(null, new object());
        }

        /// <summary>
        /// 导出系统SKU信息
        /// </summary>
        [Click("#btn_export_sys_sku")]
        void OnClickExportSysSku()
        {
            this.DoModal<SysSkuWindow, object>(null, new object());
        }

        #endregion

        /// <summary>
        /// 刷新数据
        /// </summary>
        [Click("#btn_refresh")]
        void refreshDate()
        {
            string start_date = Q("#refresh_start_date").StringValue;
            string end_date = Q("#refresh_end_date").StringValue;
            // Empty values and the all-zero date "0000-00-00" are rejected before anything is
            // submitted.
            if (string.IsNullOrEmpty(start_date) || string.IsNullOrEmpty(end_date) || start_date == "0000-00-00" || end_date == "0000-00-00")
            {
                this.Alert("时间格式异常，请检查");
                return;
            }
            // Only submits the recalculation; the report is not searched again, so the list
            // changes only after a later search.
            DB.Call("statistic.OperatorAnalyze.manualFixOperaStatistic", start_date, end_date);
            this.Alert("刷新任务已提交，请稍后查看");
        }
    }
}
