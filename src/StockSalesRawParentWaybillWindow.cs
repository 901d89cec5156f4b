/*
 * Shows the selected orders for the chosen carrier and requests original parent/child waybills for
 * the rows the user checks. The fill button works only when the carrier's cached `ebill_api`
 * setting is positive. The selected rows are sent to the service as pairs of `tid` (taken from
 * `data-src_tids`) and stock-out id. The reply holds number pairs and error messages; every
 * returned number is written into its row, which is then disabled and grayed. Errors are listed in
 * a separate window in place of the success alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "stock/stock_sales/stock_sales_raw_parent_waybill.html",
        Title = "获取原始子母单",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900,
        Height = 600)]

    class StockSalesRawParentWaybillWindow : BaseWindow<SelectOrders>
    {
        /// <summary>
        /// Cached in OnLoad so that later calls can query rows without looking the table up again.
        /// </summary>
        private Element tradeList;

        public StockSalesRawParentWaybillWindow() { }

        protected override void OnLoad()
        {
            string logistics_name = Cache.GetItem("setting.Logistics.salesAll:logistics_name", args.logisticsId, "无");
            Q("#logisitcs_name").SetValue(logistics_name);
            tradeList = Q("#trade_list");
            Q("#trade_list").DbBind("wms.stockout.Sales.getRawParentTradeList", args.orders);
        }

        [Click("#btn_fill")]
        void OnFillLogisticsNO()
        {
            // Despite the variable name, this reads the carrier's `ebill_api` setting; only a
            // positive value supports parent/child waybills.
            int logistics_type = Cache.GetItem("setting.Logistics.salesAll:ebill_api", args.logisticsId, "0").ToInteger();
            if (logistics_type > 0)
            {    
                AllocELogisticsNO();
            }
            else //不支持分配子母单
            {
                Alert("该单据所选物流不支持子母单业务");
            }
        }

        void AllocELogisticsNO()
        {
            List<Dictionary<string, object>> order_ids = new List<Dictionary<string, object>>();
            foreach (var tr in tradeList.SelectedRows())
            {
                // A single checked row that already has a waybill number cancels the whole request
                // before anything is sent.
                if (!string.IsNullOrEmpty(tr.Attr("data-stockout_logistics_no")))
                {
                    Alert("不允许勾选已经获取过物流的订单");
                    return;
                }

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("tid", tr.Attr("data-src_tids"));

                dict.Add("stockout_id", tr.RecId());

                order_ids.Add(dict);
            }

            using (DB.Protect(true, 180000))
            {
                // The empty-selection check runs inside the protected block, so with no rows
                // checked the service is never called.
                if (order_ids.Count < 1)
                {
                    Alert("选择单据的数量不能小于1");
                    return;
                }
                IDictionary<string, object> res = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getRawParentWaybill", order_ids, args.logisticsId);
                IList<object> order_id_no_pairs = (IList<object>)res["order_id_no_pairs"];
                IList<object> error_messages = (IList<object>)res["error_messages"];

                // Numbers that were returned are applied even when some orders fail, so a partial
                // result fills and locks its rows while the error window lists the others.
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
                    if (order_id_no_pairs.Count > 0)
                    {
                        foreach (IDictionary<string, object> row in order_id_no_pairs)
                        {
                            int order_id = row["order_id"].ToInteger();
                            tradeList.Q(string.Format(":root > tr[rec_id={0}]", order_id)).Field("stockout_logistics_no").SetValue(row["order_no"]);
                            // Disabling and graying a filled row keeps it from being picked for
                            // another request.
                            tradeList.Q(string.Format(":root > tr[rec_id={0}]", order_id)).SetState(ElementState.STATE_DISABLED, 0);
                            tradeList.Q(string.Format(":root > tr[rec_id={0}]", order_id)).SetStyleAttr("background", "gray");
                        }
                        tradeList.Update();
                    }
                    Q("#trade_list").Refresh();
                }
                else
                {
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
                    }
                    Alert("获取成功");
                    Q("#trade_list").Refresh();
                }
            }
        }
    }
}
