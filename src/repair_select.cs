/*
 * Lets the user search repair orders in a paged list, optionally prefiltered by status, and pick
 * one. The chosen row's ids, numbers and logistics details are written back into the caller's
 * params object before the dialog ends with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The caller can set repairStatus as a filter; the other fields are filled by OnClickOK.
    /// </summary>
    public class RepairSelectParams
    {
        public int[] repairStatus;
        public int repairId;
        public string repairNo;
        public int repairerId;
        public int rcvWarehouseId;
        public int fromLogisticsId;
        public string fromLogisticsNo;              //物流单号
    }

    [Window(View = "aftersales/repair/repair_select.html", Title = "保修单选择", Style = Style.WS_OVERLAPPED, Width = 1000, Height = 810)]
    class RepairSelectWindow : BaseWindow<RepairSelectParams>
    {
        public RepairSelectWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            Q("#repair_order_goods_list").Xcall("attach", "aftersales.repair.TradeRepairQ.getRepairGoods");

            // The status filter is applied only when a non-empty array is given; a search then
            // runs at once.
            if (args != null && args.repairStatus != null && args.repairStatus.Length > 0)
                Q("[qp=repair_status]").SetValue(args.repairStatus, true);
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters come from [qp] elements inside .flat_bar.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#repair_order_list").DbPageBind("wms.stockrepair.StockRepairQ.query", queryParams);
        }

        [ClickTR("#repair_order_list")]
        private void OnClickRepairOrderList()
        {
            Element tr = Q("#repair_order_list>tr:checked");
            // Without a checked row the goods list keeps its last contents.
            if (tr == null) return;
            Q("#repair_order_goods_list").DbBind("aftersales.repair.TradeRepairQ.getRepairGoods", tr.RecId());
        }

        [Click("#btn_ok")]
        [DblClickTR("#repair_order_list")]
        private void OnClickOK()
        {
            // Hidden rows are excluded, so a checked row that is hidden counts as no selection.
            Element tr = Q("#repair_order_list > tr:checked:not([hidden])");
            if (null == tr)
            {
                Alert("请选择保修单");
                return;
            }
            args.repairId = tr.RecId();
            args.repairNo = tr.Field("repair_no").StringValue;
            args.repairerId = tr.GetData("repairer_id", 0).ToInteger();
            args.rcvWarehouseId = tr.GetData("rcv_warehouse_id", 0).ToInteger();
            args.fromLogisticsId = tr.GetData("from_logistics_id", 0).ToInteger();
            args.fromLogisticsNo = tr.Field("from_logistics_no").StringValue;//获取物流单号
            EndDialog(1);
        }
    }
}
