/*
 * Shows a daily per-spec sales statistics window for virtual warehouses, whose grid includes
 * columns named after custom goods properties. On load it reads those property names into
 * goodsCustHeaders, sets both date filters to today and shows the last refresh time from the
 * database config. It then attaches the grid with the headers. Searching passes the same headers
 * dictionary again, so OnLoad must run before a search. Focusing a delay-fill widget fills it with
 * goods property values.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window(Title = "虚拟仓单品销售日统计", Width = 960, Height = 640, Style = Style.WS_MAXIMIZE, View = "statistic/sta_sell/stat_virtual_spec_daysell.html", ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class StaVirtualWarehouseSpecDaySell : BaseWindow<object>
    {
        /// <summary>
        /// Assigned in OnLoad and reused by OnClickSearch; it stays null until OnLoad runs.
        /// </summary>
        private Dictionary<string, string> goodsCustHeaders;
        public StaVirtualWarehouseSpecDaySell()
        {

        }
        protected override void OnLoad()
        {
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop", "#prop", string.Empty, true);
            
            //加载时间
            DateTime now = Session.Now;
            string strDate = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(strDate, true).SetAttr("defval", strDate);
            string strDate1 = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(strDate1, true).SetAttr("defval", strDate1);
            
            
            // A missing config key gives 0, which is converted through
            // ModelUtils.FromZalnozaTimestamp before being formatted for display.
            DateTime refreshTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_statsales_per_shop_date", 0));
            Q("#span_time").SetValue(refreshTime.ToString("yyyy-MM-dd HH:mm:ss"), true);

            Q("#goods_sell_list").Xcall("attach2", "statistic.StatSalesStatistic.statVirtualSpecDaysellQuery", goodsCustHeaders);
        }
        [Htmlayout.GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsProp(Element e)
        {
            // Passes the widget's src attribute, or 0 when it is absent, to choose what FillDelay
            // loads.
            e.FillDelay(CustomAttrType.GOODS_PROP, e.AttrInt("src", 0));
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 3 * 60000))
            {
                // DbPageBind2 receives the same headers that attach2 was given, so the bound pages
                // line up with the attached columns.
                Q("#goods_sell_list").DbPageBind2("statistic.StatSalesStatistic.statVirtualSpecDaysellQuery", this.goodsCustHeaders, queryParam);
            } 
        }
    }
}
