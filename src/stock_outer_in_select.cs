/*
 * Picks one or more outer inbound adjustment orders. The caller's StockOuterInSelectParams can fix
 * the status and order type filters. Clicking an order shows its details, and confirming copies
 * the checked rows as StockOuterInInfo into the same params object before closing with 1. Multiple
 * decides whether one row goes into stockOuterInInfo or every checked row goes into
 * stockOuterInInfoList.
 */
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    class StockOuterInInfo
    {
        public int OuterRecId;
        public string OuterOrderNo;
        public int warehouseId;
        public int LogisticsId;
        public string LogisticsNo;
        public string Remark;
        public int versionId;
    }

    /// <summary>
    /// Filters come in through Status and OrderType. Results go out through the last two fields,
    /// which are set here only just before the dialog closes with 1.
    /// </summary>
    class StockOuterInSelectParams
    {
        public int[] Status;
        public int[] OrderType;
        public bool Multiple;
        public StockOuterInInfo stockOuterInInfo;
        public List<StockOuterInInfo> stockOuterInInfoList;
    }

    [WindowAttribute(View = "finance/settle/stock_outer_in_select.html",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Title = "外仓入库调整单",
        Width = 960,
        Height = 640)]
    class StockOuterInSelectWindow : BaseWindow<StockOuterInSelectParams>
    {
        public StockOuterInSelectWindow() { }

        protected override void OnLoad()
        {
            if (args.Status != null)
            {
                // A caller-given status disables the status filter's parent element, and
                // OnClickSearch then overwrites the status query value with the caller's list.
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
                // The arrays become comma lists, so {1,3} gives "1,3"; an empty array gives an
                // empty string.
                qp["status"] = string.Join(",", args.Status);
            }
            if (args.OrderType != null)
            {
                qp["order_type"] = string.Join(",", args.OrderType);
            }
            Q("#order_list").DbPageBind("wms.outer.OuterIn.query", qp);
        }

        [ClickTR("#order_list")]
        void OnSelectOrderList()
        {
            var tr = Q("#order_list>tr:checked");
            if (tr == null)
                return;
            var orderId = tr.RecId();
            Q("#outer_in_detail_list").DbBind("wms.outer.OuterIn.getDetail", orderId);
        }

        /// <summary>
        /// Builds the result from the row's data and visible fields. Missing data values fall back
        /// to 0 or an empty string.
        /// </summary>
        StockOuterInInfo rowOrderInfo(Element tr)
        {
            return new StockOuterInInfo()
            {
                OuterRecId = tr.RecId(),
                OuterOrderNo = tr.Field("outer_in_no").StringValue,
                warehouseId = tr.GetData("warehouse_id", 0),
                LogisticsId = tr.GetData("logistics_id", 0),
                LogisticsNo = tr.GetData("logistics_no", ""),
                versionId = tr.GetData("version_id", 0),
                Remark = tr.Field("remark").StringValue,
            };
        }

        [Click("#btn_ok")]
        [DblClickTR("#order_list")]
        void OnSelectedClick()
        {
            // Single mode takes the checked row that Q returns. Multiple mode takes every checked
            // row. Both alert and keep the dialog open when nothing is checked.
            if (!args.Multiple)
            {
                var tr = Q("#order_list >tr:checked");
                if (tr == null)
                {
                    Alert("请选择单据");
                    return;
                }
                args.stockOuterInInfo = rowOrderInfo(tr);
            }
            else
            {
                var orderList = new List<StockOuterInInfo>();
                ForEach(tr =>
                {
                    orderList.Add(rowOrderInfo(tr));
                }, "#order_list >tr:checked");
                if (orderList.Count == 0)
                {
                    Alert("请选择单据");
                    return;
                }
                args.stockOuterInInfoList = orderList;
            }
            EndDialog(1);
        }
    }


    
}
