/*
 * Lets the user pick one JIT refund for a box number and returns its refund number, warehouse,
 * color and record id in the params object. The list is paged from the refund query on load, and a
 * selection must be exactly one visible checked row.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class SmartJitStockinSelectRefundParams
    {
        public string jitRefundNo=string.Empty;
        public string color = string.Empty;
        public string boxNo;
        public int warehouseId;
        public int refundId;
    }

    [Window(Title = "JIT退货单选择", Style = Style.WS_SYSMENU, View = "stock/stock_in/jit/smart_jit_stockin_select_refund.html", Width = 860, Height = 460)]
    class SmartJitStockinSelectRefund : BaseWindow<SmartJitStockinSelectRefundParams>
    {
        protected override void OnLoad()
        {
            Q("#refund_order_list").DbPageBind("wms.stockin.JitRefund.queryUnAllInRefundListByBoxNo",args.boxNo);

        }

        [Click("#btn_select")]
        [DblClickTR("#refund_order_list>tr")]
        void OnClickSelect()
        {
            // Hidden rows are excluded, so only visible checked rows count. Zero or several rows
            // stop with an alert and keep the dialog open.
            var trChecked = A("#refund_order_list > tr:checked:not([hidden])");
            if (trChecked.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            if (trChecked.Count > 1)
            {
                Alert("不支持多选单据！", false, "旺店通ERP旗舰版");
                return;
            }

            // This picks the visible checked row counted above.
            var tr = Q("#refund_order_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择箱号", false, "旺店通ERP旗舰版");
                return;
            }
            args.jitRefundNo = tr.Field("jit_refund_no").StringValue;
            args.warehouseId = tr.GetData("warehouse_id", 0);
            args.color = tr.GetData("color", string.Empty);
            // RecId is returned as refundId. The dialog closes with result 1 only after all four
            // fields are set.
            args.refundId = tr.RecId();
            EndDialog(1);
        }

    }
}
