/*
 * Requests parent/child waybills for visible orders that share a recipient. It groups them by
 * shop, receiver name and receiver address, then sends one shop-to-stock-out list per group
 * together with the total row count. Returned numbers are written into their rows, which are then
 * disabled and grayed. Errors, if any, are listed in a separate window instead of the success
 * alert. Any row that already has a waybill number aborts the request before grouping finishes.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "stock/stock_sales/stock_sales_recipient_parent_waybill.html",
        Title = "获取同收件人子母单",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1200,
        Height = 600)]

    class StockSalesRecipientParentWaybillWindow : BaseWindow<SelectOrders>
    {
        private Element tradeList;

        public StockSalesRecipientParentWaybillWindow() { }

        protected override void OnLoad()
        {
            string logistics_name = Cache.GetItem("setting.Logistics.salesAll:logistics_name", args.logisticsId, "无");
            Q("#logisitcs_name").SetValue(logistics_name);
            tradeList = Q("#trade_list");
            Q("#trade_list").DbBind("wms.stockout.waybill.SubParentWaybill.getRecipientParentTradeList", args.orders, args.logisticsId,args.warehouseId);
        }

        [Click("#btn_fill")]
        void OnFillLogisticsNO()
        {
            AllocELogisticsNO();

        }

        void AllocELogisticsNO()
        {
            Dictionary<string, List<int>> receiverDictionary = new Dictionary<string, List<int>>();
            int rowNumber = 0;
            // Only visible, non-header rows are grouped, so rows hidden by a filter are neither
            // sent nor counted.
            var trs = tradeList.A(":root > tr:not([hidden]):not(.header)");
            foreach (var tr in trs)
            {
                string logisticsNo = tr.GetData("stockout_logistics_no", string.Empty);
                string receiverName = tr.GetData("receiver_name", string.Empty).Trim();
                string receiverAddress = tr.GetData("receiver_address", string.Empty).Trim();
                int shopId = tr.GetData("shop_id", 0);
                var stockoutId = tr.GetData("stockout_id", 0);
                if (!string.IsNullOrEmpty(logisticsNo))
                {
                    // The AlertException stops the whole request, so a single row that already has
                    // a number means no request is sent.
                    throw new AlertException("不允许已经获取物流单号的订单再次获取子母单号");  
                }

                // The key joins shop id, name and address with no separator, for example shop 5
                // with "Li" and "Road 1" gives "5LiRoad 1".
                string key = shopId + receiverName + receiverAddress;

                // A new group's list starts with the shop id as its first element, so later rows
                // of the same group only append their stock-out ids to the stored list.
                List<int> list = receiverDictionary.GetValue(key, new List<int> { shopId });
                list.Add(stockoutId);
                if (!receiverDictionary.ContainsKey(key))
                {
                    receiverDictionary.Add(key, list);
                }
                rowNumber++;
            }
            List<Dictionary<int, List<int>>> mapList = new List<Dictionary<int, List<int>>>();
            // The leading shop id is removed to form a one-entry map; for example `[5, 11, 12]`
            // becomes `{5: [11, 12]}`.
            receiverDictionary.Values.ForEach(list =>
            {
                int shopId = list[0];
                list.RemoveAt(0);
                mapList.Add(new Dictionary<int, List<int>> { { shopId, list } });
            });
            if (receiverDictionary.Count == 0)
            {
                throw new AlertException("获取子母单的单据数量不能为0");
            }

            // Sets the `printBtn` flag, which the fill-logistics window checks to keep its print
            // buttons visible; it is set before the service call, whatever the outcome.
            args.printBtn = true;
            using (DB.Protect(true, 180000))
            {
                // `rowNumber` is the count of all grouped rows across every shop group, passed
                // along with the per-group lists.
                IDictionary<string, object> res = (IDictionary<string, object>)DB.Call("wms.stockout.waybill.SubParentWaybill.getRecipientParentWaybill", mapList, args.logisticsId,args.warehouseId,rowNumber);
                IList<object> order_id_no_pairs = (IList<object>)res["order_id_no_pairs"];
                IList<object> error_messages = (IList<object>)res["error_messages"];

                // Returned numbers are applied before errors are checked, so a partial success
                // fills and locks some rows and also shows the error list.
                if (order_id_no_pairs.Count > 0)
                {
                    foreach (IDictionary<string, object> row in order_id_no_pairs)
                    {
                        int order_id = row["order_id"].ToInteger();
                        tradeList.Q(string.Format(":root > tr[rec_id={0}]", order_id)).Field("stockout_logistics_no").SetValue(row["order_no"]);
                        tradeList.Q(string.Format(":root > tr[rec_id={0}]", order_id)).SetState(ElementState.STATE_DISABLED, 0);
                        tradeList.Q(string.Format(":root > tr[rec_id={0}]", order_id)).SetStyleAttr("background", "gray");
                    }
                    tradeList.Update();
                    Q("#trade_list").Refresh();
                }
                if (error_messages.Count > 0)
                {
                    var errorWnd = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "子母单错误信息",
                        Head = new TupleList
                    {
                        {"no", "原始单号"},
                        {"error", "错误原因"}
                    },
                        RowTemplate = "#no_temp",
                        Rows = error_messages                
                    });
                }
                else
                {
                    Alert("获取成功");
                }
            }
        }
    }
}
