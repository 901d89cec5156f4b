/*
 * Lists state stock by goods and, on a row click, shows the related orders for that row's state in
 * the order list. States 2–6 and 8, states 30–33 and state 17 each go to their own query, and any
 * other state clears the list. A double-click opens the log window for the row's id, but only when
 * the log config switch read at load is on.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using LorreZo.Model;

    [Window(Title = "状态库存", View = "stock/stock_query/stock_state_num_query.html",
         Width = 1024, Height = 768, Style = Style.WS_MINIMIZEBOX)]
    internal class StockStateNumQueryWindow : BaseWindow<object>
    {
        // 状态库存操作日志追溯开关
        private bool stateStockLog;

        override protected void OnLoad()
        {
            // Read once at load with a default of false, so a config change takes effect only when
            // the window is reopened.
            stateStockLog = DB.Cfg.Get("sys_state_stock_log", false);
            // The order list is attached to the order query here, though each click binds it again
            // with the query that fits the row's state.
            Q("#order_list").Xcall("attach", "wms.StockStateNum.queryOrderList");
            OnClickSearch();
        }

        override protected void OnUnload()
        {
        }

        /* 查询商品 */
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("wms.StockStateNum.query", qps);
        }

        /* 双击查看日志 */
        [DblClickTR("#all_goods_list")]
        void OnDbClickGoodsList()
        {
            // With the switch off, a double-click does nothing.
            if (!stateStockLog)
            {
                return;
            }
            int id = Q("#all_goods_list > tr:checked").RecId();
            // The checked row's record id becomes the log window's argument and its only query
            // parameter.
            DoModal<StockStateNumLogWindow, int>(null, id);
        }

        /* 单击显示关联订单明细 */
        [ClickTR("#all_goods_list")]
        void OnClickGoodsList()
        {
            var tr = Q("#all_goods_list > tr:checked");
            if (tr == null)
            {
                return;
            }

            int state = tr.GetData("state", 0);
            // These states query by warehouse and spec only. The stock-order and other-out
            // branches below also pass the defect value.
            if (state == 2 || state == 3 || state == 4 || state == 5 || state == 6 || state == 8)
            {
                Q("#order_list").DbBind("wms.StockStateNum.queryOrderList",
                     tr.GetData("warehouse_id", 0), tr.GetData("spec_id", 0), state);
            }
            else if (state == 30 || state == 31 || state == 32 || state == 33)
            {
                Q("#order_list").DbBind("wms.StockStateNum.queryStockOrderList",
                                tr.GetData("warehouse_id", 0), tr.GetData("spec_id", 0), tr.GetData("defect", 0), state);
            }
            else if (state == 17)
            {
                Q("#order_list").DbBind("wms.StockStateNum.queryOtherOutList",
                                tr.GetData("warehouse_id", 0), tr.GetData("spec_id", 0), tr.GetData("defect", 0), state);
            }
            else
            {
                // States not listed clear the list, so it never keeps orders from a previously
                // clicked row.
                Q("#order_list").ListViewClear();
                return;
            }
        }
    }
}
