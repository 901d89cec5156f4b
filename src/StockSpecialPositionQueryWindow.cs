/*
 * Lists stock that has not been shelved yet for the warehouse passed as args. The window maximizes
 * on load, searches at once, and searches again whenever the warehouse or the special position
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_query/stock_special.html", Title = "未上架库存", Style = Style.WS_OVERLAPPED, Width = 800, Height = 600)]
    class StockSpecialPositionQueryWindow : BaseWindow<Int32>
    {
        protected override void OnLoad()
        {
            // args goes into the warehouse field before the first search so that the query uses
            // it.
            Q("[qp='warehouse_id']").SetValue(args, true);
            this.Maximize();
            OnSearch();
        }

        [SelectChanged("[qp=warehouse_id],[qp=special_position_id]")]
        void OnConditionChanged()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("wms.StockPd.queryQcNotShelf", queryParam);
        }
    }
}
