/*
 * Shows a paged customer trade analysis list filtered by the toolbar's query inputs and by custom
 * customer property columns, and lets the user submit a server-side recompute for a date range.
 * OnLoad sets the dates and loads the custom property headers, and every later search passes those
 * headers along. An imported list of customer numbers is held in a field until the next search
 * uses it. Clicking a detail cell opens the per-customer breakdown with the current filters plus
 * that row's customer id, then refreshes the list.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
      [Window(Title = "客户订单分析",
       View = "statistic/sta_sell/customer_trade_analysis.html",
       Style = Style.WS_OVERLAPPED,
       Width = 960,
       Height = 640)]
    class CustomerTradeAnalysisWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Customer numbers from the Excel import; only the next search uses them, and it resets
        /// the field to null afterwards.
        /// </summary>
        private string[] customerNoList;

        private Dictionary< String, String> customerCustHeaders = null;

        protected override void OnLoad()
        {
            var now = Session.Now;
            // Start and end both default to the session's current day, so the first view covers a
            // single day.
            var startDate = now.ToString(ModelUtils.DateFormat);
            Q("#start_date").SetValue(startDate);
            var endDate = now.ToString(ModelUtils.DateFormat);
            Q("#end_date").SetValue(endDate);

            //根据客户自定义属性值加载自定义属性名
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#prop", string.Empty, true);

            // This second call returns the header map kept for attach2 and for every DbPageBind2
            // call, so the list columns follow the custom customer properties.
            customerCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, "prop", string.Empty, string.Empty, true);
            Q("#trade_stat_list").Xcall("attach2", "statistic.StatSalesStatistic.queryStatCustomTradeAnalysis",
                     customerCustHeaders);
        }

        protected override void OnUnload()
        {
        }

        [GotFocus("widget[delay_fill]")]
        private void OnLoadCustomerProp(Element e)
        {
            e.FillDelay(CustomAttrType.CRM_CUSTOMER_PROP, e.AttrInt("src"));
        }

        /// <summary>
        /// 刷新数据
        /// </summary>
        [Click("#btn_refresh")]
        private void refreshDate()
        {
            var startDate = Q("#start_date").StringValue;
            var endDate = Q("#end_date").StringValue;
            // An empty value and the all-zero date text both count as unset, and either one stops
            // before the server call.
            if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate) || startDate == "0000-00-00" || endDate == "0000-00-00")
            {
                Alert("时间格式异常，请检查", false, CommonUtils.DefaultCaption);
                return;
            }
            DB.Call("statistic.StatSalesStatistic.refreshStatCustomTradeAnalysis", startDate,endDate);
            Alert("刷新任务已提交，请稍后查看", false, CommonUtils.DefaultCaption);
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Q("#trade_stat_list").Clear();
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_stat_list").DbPageBind2("statistic.StatSalesStatistic.queryStatCustomTradeAnalysis",
                    customerCustHeaders, qps, customerNoList);
            // Reset after binding, so an import filters only the search it triggers and later
            // searches use the toolbar filters alone.
            customerNoList = null;
        }

        /// <summary>
        /// 导入客户编号查询
        /// </summary>
        [MouseClick("#btn_search_by_customer_no")]
        private void OnClickSearchBySpecNo()
        {
            var args = new ExcelColumnImportParams
            {
                Title = "导入客户编号",
                ColumnName = "客户编号",
                MaxCharCount = 39,
                MaxRowCount = 3000,
                showUnion=true,//显示按查询条件
                isUnion=true,//按查询条件
                unionDisabled=true//设置按查询条件按钮disabled 在导入页面做可用不可用限制
            };
            // Any result other than OK leaves the stored list as it was and runs no search.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args)
                    != AppConst.RetOk)
                return;
            customerNoList = args.ColumnData;
            OnClickSearch();
        }
        [Click("#custom_trade_detail_stat")]
        private void showCustomTradeDetailStat(Element e) {

            var item = e.SelectParent("tr", 0);
            // Falls back to 0 when the row has no customer_id; the id is added to the same toolbar
            // filters the list uses, so the detail shares their date range and criteria.
            var customerId = item.GetData("customer_id",0);
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            queryParam.Add("customer_id", customerId);
            this.DoModal<CustomerTradeDetailStatWindow, Dictionary<string, object>>(null,queryParam);
            Q("#trade_stat_list").DbRefresh();
        }

    }
}
