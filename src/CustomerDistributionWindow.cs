/*
 * Lists per-province daily sales for a chosen shop and can show the same query as a map page in an
 * embedded web control. On load the list is attached to its query and the first shop option is
 * preselected. Search clears the list, reads the filter bar's [qp] fields, rebinds the list, and
 * navigates the web control unless the #table_chart toggle is checked. checkParams guards both the
 * search and the chart paths: a missing shop or date forces the table view, hides the map and
 * aborts with an alert.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Reflection.Emit;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using CommonUtil;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using Utils = CommonUtil.Utils;

namespace LorreZo.Control
{
    [Window(Title = "客户分布", View = "statistic/sta_sell/customer_distribution.html", Width = 960, Height = 640, Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class CustomerDistributionWindow : BaseWindow<object>
    {
        [Bind("#table_chart")]
        private Element tableChart;

        [Bind("#div_map")]
        private Element map;

        protected override void OnLoad()
        {
            // The same query name is passed to DbBind on search, so the attachment and the later
            // binding must keep matching names.
            Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statProvinceDaySellQueryByShop");
            // Takes the first option of the shop popup; if the popup has no options the shop stays
            // unset and the first search alerts.
            var firstShopElement = Q("[qp=shop_id] > popup > widget > option");
            if (null != firstShopElement)
            {
                Q("[qp=shop_id]").SetValue(firstShopElement.Attr("value").ToInteger(), true);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Cleared before validation, so a failed search still leaves an empty list.
            Q("#goods_sell_list").ListViewClear();

            Dictionary<string, object> param = Q(".flat_bar").ToQueryParam("[qp]");
            // checkParams throws before DbBind, so a missing shop or date never reaches the query.
            checkParams(param);

            Q("#goods_sell_list").DbBind("statistic.StatSalesStatistic.statProvinceDaySellQueryByShop", param);
            // A checked toggle means the table view is showing, so the map navigation is skipped.
            if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
            {
                return;
            }
            
            dynamic obj = AxCtrl("#web_ctrl");
            obj.Navigate(ControlUtils.GetInternalUrl("/stat/customerDistribution/show", param, true));
        }

        [Click("#table_chart")]
        void OnSwitchChartTable(Element tableChart)
        {
            if (Q("#table_chart").GetState(ElementState.STATE_CHECKED))
            {
                return;
            }

            // With no checked row, the first non-header row is checked so the chart opens with a
            // row selected; an empty list leaves nothing checked.
            var chosenElement = Q("#goods_sell_list > tr:checked");
            if (chosenElement == null)
            {
                chosenElement = Q("#goods_sell_list > tr:not(.header)");
                if (chosenElement!=null)
                {
                    chosenElement.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                }
            }
            
            addCharts();
        }

        /// <summary>
        /// Shop is checked before date, so with both missing only the shop alert appears; the
        /// thrown AlertException stops the caller's remaining steps.
        /// </summary>
        private void checkParams(Dictionary<string, object> param)
        {
            if (!param.ContainsKey("shop_id"))
            {
                // The view is switched only if it is not already on the table, so the toggle state
                // is not flipped back.
                if (!tableChart.GetState(ElementState.STATE_CHECKED))
                {
                    tableChart.ChangeState(true, ElementState.STATE_CHECKED, true);
                    map.SetStyleAttr("display", "none", true);
                }
                throw new AlertException("请选择店铺");
            }

            if (!param.ContainsKey("consign_time"))
            {
                if (!tableChart.GetState(ElementState.STATE_CHECKED))
                {
                    tableChart.ChangeState(true, ElementState.STATE_CHECKED, true);
                    map.SetStyleAttr("display", "none", true);
                }
                throw new AlertException("请选择日期");
            }
        }

        private void addCharts()
        {
            // Parameters are read again here rather than reused from the last search, so the map
            // reflects the current filter inputs.
            Dictionary<string, object> param = Q(".flat_bar").ToQueryParam("[qp]");
            checkParams(param);
            
            dynamic obj = AxCtrl("#web_ctrl");
            obj.Navigate(ControlUtils.GetInternalUrl("/stat/customerDistribution/show", param, true));
        }
    }
}
