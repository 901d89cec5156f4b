/*
 * Shows inventory sync records for a date range, paged by the filter bar's `[qp]` fields. On load
 * the range defaults to the last seven days and the list is attached to its query, but no search
 * runs until the button is clicked.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using static LorreZo.Model.DB;

namespace LorreZo.Control
{
    /// <summary>
    /// 库存同步记录
    /// </summary>
    [Window(Title = "库存同步记录", View = "sales/stock_syn_record.html", Width = 900, Height = 700,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class StockSynRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {  
            DateTime now = Session.Now;
            
            // If the current session time falls on day D, the range starts at D minus 7 at
            // 00:00:00 and ends at D at 23:59:59.
            string from = now.AddDays(-7).ToString("yyyy-MM-dd");
            from = from + " 00:00:00";
            // The same value is also stored as the field's default, alongside its displayed value.
            Q("#syn_from").SetValue(from).SetAttr(Fields.DEFVAL, from);

            string last = now.ToString("yyyy-MM-dd");
            last = last + " 23:59:59";
            Q("#syn_to").SetValue(last).SetAttr(Fields.DEFVAL, last);

            //初始化所有绑定在#goods_list上的行为
            Q("#goods_list").Xcall(Elements.ATTACH, "sales.StockSync.query");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", qpselector: "[qp]");
            Q("#goods_list").DbPageBind("sales.StockSync.query", param);
        }
    }
}
