/*
 * Picks one or more outer outbound orders. The caller's StockOuterOutSelectParams can fix the
 * status and order type filters. Clicking an order lists its details, and confirming copies the
 * checked rows as StockOuterOutOrderInfo into the same params object before closing with 1.
 * Multiple chooses between the single result field and the list field.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;
namespace LorreZo.Control
{
    class StockOuterOutOrderInfo
    {
        public int OuterOutOrderId;
        public string OuterOutOrderNo;
        public int WarehouseId;
        public int LogisticsId;
        public string LogisticsNo;
        public string Remark;
        public int versionId;
    }

    /// <summary>
    /// Status and OrderType act as fixed filters when not null. The two result fields are set only
    /// just before EndDialog(1).
    /// </summary>
    class StockOuterOutSelectParams
    {
        public int[] Status;
        public int[] OrderType;
        public bool Multiple;
        public StockOuterOutOrderInfo stockOuterOutOrderInfo;
        public List<StockOuterOutOrderInfo> stockOuterOutOrderList;
    }

    [WindowAttribute(View = "finance/settle/stock_outer_out_select.html",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Title = "选择业务单",
        Width = 960,
        Height = 640)]
    class StockOuterOutSelectWindow : BaseWindow<StockOuterOutSelectParams>
    {
        public StockOuterOutSelectWindow() { }

        protected override void OnLoad()
        {
            if (args.Status != null)
            {
                // A caller-given status disables the status filter's parent element, and the
                // search below replaces the status query value with the caller's list.
                this.QP("status").Parent.SetState(ElementState.STATE_DISABLED, 0, true);
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            if (args.Status != null)
            {
                // The arrays are sent as comma lists, for example {2,4} becomes "2,4".
                qp["status"] = string.Join(",", args.Status);
            }

            if (args.OrderType != null)
            {
                qp["order_type"] = String.Join(",", args.OrderType);
            }
            Q("#order_list").DbPageBind("wms.outer.OuterOut.query", qp);
        }

        [ClickTR("#order_list")]
        void OnSelectOrderList()
        {
            var tr = Q("#order_list>tr:checked");
            if (tr == null)
                return;
            var orderId = tr.RecId();
            Q("#outer_out_detail_list").DbBind("wms.outer.OuterOut.getDetail", orderId);
        }

        /// <summary>
        /// Missing warehouse, logistics or version data fall back to 0, and a missing logistics_no
        /// falls back to an empty string.
        /// </summary>
        StockOuterOutOrderInfo RowToOrderInfo(Element tr)
        {
            return new StockOuterOutOrderInfo()
            {
                OuterOutOrderId= tr.RecId(),
                OuterOutOrderNo=tr.Field("outer_out_no").StringValue,
                WarehouseId = tr.GetData("warehouse_id", 0),
                LogisticsId=tr.GetData("logistics_id", 0),
                LogisticsNo=tr.GetData("logistics_no", ""),
                versionId=tr.GetData("version_id",0),
                Remark=tr.Field("remark").StringValue,
            };
        }

        [Click("#btn_ok")]
        [DblClickTR("#order_list")]
        void OnSelectedDClick()
        {
            // Single mode reads the checked row that Q returns. Multiple mode collects every
            // checked row in the order ForEach visits them.
            if (!args.Multiple)
            {
                var tr = Q("#order_list > tr:checked");
                if (tr == null)
                {
                    // Unlike the inbound picker, no alert is shown here; the dialog simply stays
                    // open.
                    return;
                }
                args.stockOuterOutOrderInfo = RowToOrderInfo(tr);
            }
            else
            {
                var orderList = new List<StockOuterOutOrderInfo>();
                ForEach(tr =>
                {
                    orderList.Add(RowToOrderInfo(tr));
                }, "#order_list > tr:checked");
                if (orderList.Count == 0)
                {
                    // An empty multi-selection also returns silently without closing the dialog.
                    return;
                }
                args.stockOuterOutOrderList = orderList;
            }
            EndDialog(1);
        }
    }
}
