/*
 * Shows a paged customer sales analysis for the plan id passed in as `args`, and adds customers to
 * that plan. The grid is filtered by the `.flat_bar` fields. On load both date fields are set to
 * `Session.Now` and a search runs at once. One button sends the current filter so the server adds
 * every matching customer. The other sends only the checked row ids. Both close the dialog with
 * IDOK after the server call.
 */
using System.Dynamic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 客户选择数据挖掘
    /// </summary>
    [Window(Title = "数据挖掘", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX,
        View = "crm/marketing/data_analysis.html", Width = 900, Height = 600)]
    class DataMiningWindow : BaseWindow<int>
    {
        #region OnLoad 页面加载后调用
        /// <summary>
        /// 页面加载后调用
        /// </summary>
        protected override void OnLoad()
        {
            {
                // Both `shop_from` and `shop_to` get the same `yyyy-MM-dd` day, so the first query
                // covers only the current session date.
                var now = Session.Now;
                {
                    Q("[qp=shop_from]").SetValue(now.ToString("yyyy-MM-dd"));
                }
                {
                    Q("[qp=shop_to]").SetValue(now.ToString("yyyy-MM-dd"));
                }
            }
            // The search must come after the two dates are set, or the first query would run
            // without them.
            OnSearch();
        }
        #endregion

        #region btn_search 搜索按钮
        /// <summary>
        /// 点击搜索按钮
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar");
            Q("#customer_sales").DbPageBind("crm.marketingcenter.MarketingManage.queryAnalysis", queryParams);
        }
        #endregion

        #region btn_search_to_plan 加入营销方案按钮
        /// <summary>
        /// 点击加入营销方案按钮
        /// </summary>
        [Click("#btn_search_to_plan")]
        void OnSearchToPlan()
        {
            // The filter is read again at click time. If the bar was edited after the last search,
            // the server adds customers by the new filter, not by the rows on screen.
            var queryParams = this.ToQueryParam(".flat_bar");
            int planId = args;
            using (DB.Protect(true, 180000))
            {
                DB.Call("crm.marketingcenter.MarketingManage.addAllCustomer", planId, queryParams);
            }
            EndDialog(IDOK);
        }
        #endregion

        #region btn_chosen_to_plan 加入营销方案按钮
        /// <summary>
        /// 点击加入营销方案按钮
        /// </summary>
        [Click("#btn_chosen_to_plan")]
        void OnChosenToPlan()
        {
            var customerIds = Q("#customer_sales").SelectedRowsId();
            // With no checked rows the dialog stays open and no server call is made.
            if (customerIds.Count == 0)
            {
                Alert("请选择要添加的客户！");
                return;
            }
            int planId = args;
            DB.Exec("crm.marketingcenter.MarketingManage.addCustomer", planId, customerIds);
            EndDialog(IDOK);
        }
        #endregion
    }
}
