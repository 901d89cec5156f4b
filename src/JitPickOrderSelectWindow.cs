/*
 * Lets the user pick a pick order from a paged list and returns that order's details through args.
 * OnLoad runs one search straight away. OK or a double-click reads the checked row and asks the
 * database for a related main order. When one comes back, args is filled from it instead of the
 * row. It then fetches the related order-number string for the final id and closes with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class JitPickOrderSelectParams
    {
        public int status;
        public int orderId;
        public string orderNo;
        public int warehouseId;
        public string warehouseName;
        public string remark;
        public string totalOrderNoStr;
    }

    [Window(View = "sales/jit/sales_jit_order_select.html", Title = "选择拣货单", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class JitPickOrderSelectWindow : BaseWindow<JitPickOrderSelectParams>
    {       

        protected override void OnLoad()
        {
            OnClickSearch();         
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // The fixed status list "20,30" is always sent, so only orders in those two states are
            // listed.
            queryParams.Add("status","20,30");
            Q("#stockout_order_list").DbPageBind("sales.jit.JitPo.queryOrderList", queryParams);
        }

        [Htmlayout.Click("#btn_ok")]
        [Htmlayout.DblClickTR("#stockout_order_list")]
        void OnClickOK()
        {
            var e = Q("#stockout_order_list > tr:checked");
            if (e == null) { Alert("请选择拣货单"); return; }
            args.orderId = e.RecId();
            // The row id is stored first so it remains the chosen id when no related main order
            // exists; otherwise it is replaced below by the main order's rec_id.
            var order = (CommonUtil.OrderedDictionary<string, object>)Model.DB.Call("wms.stockout.JitOrder.returnRelationMainOrder", args.orderId);
            if(order != null)
            {
                args.orderId = (int)order.GetValue("rec_id", 0);
                args.orderNo = (string)order.GetValue("order_no", string.Empty);
                args.warehouseId = (int)order.GetValue("warehouse_id", 0);
                args.warehouseName = (string)order.GetValue("warehouse_name", string.Empty);
                args.remark = (string)order.GetValue("stockout_remark", string.Empty);
            }
            else
            {
                // Without a related main order, every field comes from the checked row and orderId
                // stays the row id.
                args.orderNo = e.Field("order_no").StringValue;
                args.warehouseId = e.GetData("warehouse_id", 0);
                args.warehouseName = e.Field("warehouse_name").StringValue;
                args.remark = e.Field("stockout_remark").StringValue;
            }
            
            // Uses args.orderId after the branch, so the string is looked up for the main order
            // when one was found: a row with id 7 that maps to main order 3 queries with 3.
            var totalOrderNoStr = (string)Model.DB.Call("wms.stockout.JitOrder.returnRelationOrderStr", args.orderId);
            args.totalOrderNoStr = totalOrderNoStr;
            EndDialog(1);
        }
    }
}
