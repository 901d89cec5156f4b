/*
 * Lets a user pick a stock-in order from a filtered, paged list and hands the choice back through
 * the shared params object. The caller fills status, WarehouseId, Direct and Multiple to preset or
 * lock filters. On OK, the checked row's fields are copied into the same object and the dialog
 * ends with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo;
using LorreZo.Control;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Input and output for the select window: after OK the caller reads the stockIn, warehouse,
    /// logistics and source-order fields.
    /// </summary>
    public class StockInOrderSelectParams
    {
        public int stockInId;
        public string stockInNo;
        public int WarehouseId;
        public string WarehouseName;
        public int logisticsId;
        public string logisticsName;
        public int status;
        public int srcOrderType;
        public string srcOrderTypeString;
        public string srcOrderNo;
        /// <summary>是否允许多选</summary>
        public bool Multiple;
        /// <summary>
        /// When set, source order type is preset to 10, several other type options are hidden, and
        /// status is locked to 80.
        /// </summary>
        public bool Direct;
        /// <summary>入库单,当允许多选时有效</summary>
        public List<int> stockInIds;
    }

    [Window(View = "stock/stock_in/stockin_select.html", Title = "选择入库单", Width = 960, Height = 640, Style = (Htmlayout.Style)0x12010000)]
    class StockInOrderSelectWindow : BaseWindow<StockInOrderSelectParams>
    {
        protected override void OnLoad()
        {
            if (args.status != 0)
            {
                // A preset status is also disabled, so the user cannot change it.
                Q("[qp=status]").SetValue(args.status).SetState(ElementState.STATE_DISABLED);
            }

            if (args.WarehouseId != 0)
            {
                Q("[qp=warehouse_id]").SetValue(args.WarehouseId);
            }

            // Runs after the status preset, so Direct's status 80 replaces any args.status value.
            if (args.Direct)
            {
                Q("[qp='src_order_type']").SetValue(10);
                Q("[qp='src_order_type'] > popup > option[value='2']").SetStyleAttr("display", "none");
                Q("[qp='src_order_type'] > popup > option[value='4']").SetStyleAttr("display", "none");
                Q("[qp='src_order_type'] > popup > option[value='7']").SetStyleAttr("display", "none");
                Q("[qp='src_order_type'] > popup > option[value='0']").SetStyleAttr("display", "none");
                Q("[qp='src_order_type'] > popup > option[value='22']").SetStyleAttr("display", "none");
                Q("[qp='src_order_type'] > popup > option[value='-1']").SetStyleAttr("display", "none");
                Q("[qp='status']").SetValue(80).SetState(ElementState.STATE_DISABLED);
            }

            // 默认查询时段
            var now = Session.Now;
            // The range covers the 90 days before Session.Now through the end of today, with both
            // boundary days whole.
            var ct_from = now.AddDays(-90).ToString("yyyy-MM-dd") + " 00:00:00";
            var ct_to = now.ToString("yyyy-MM-dd") + " 23:59:59"; 
            Q("#ct_from").SetValue(ct_from).SetAttr("defval", ct_from);
            Q("#ct_to").SetValue(ct_to).SetAttr("defval", ct_to);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // This local args is the query parameter set, not the window's params object.
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_order_list").DbPageBind("wms.stockin.Base.query", args);
        }

        [Click("#btn_ok"), DblClickTR("#stockin_order_list")]
        void OnClickOK()
        {
            var node = Q("#stockin_order_list>tr:checked");
            if (node == null)
            {
                Alert("请选择入库单");
                return;
            }
            // The scalar fields come from the checked row only, even when several rows are
            // selected.
            args.stockInId = node.RecId();
            args.stockInNo = node.Field("stockin_no").StringValue;
            args.WarehouseId = node.GetData("warehouse_id", 0);
            args.WarehouseName = node.Field("warehouse_name").StringValue;
            args.logisticsId = node.GetData("logistics_id", 0);
            args.logisticsName = node.Field("logistics_name").StringValue;
            args.srcOrderType = node.GetData("src_order_type", 0);
            args.srcOrderTypeString = node.Field("src_order_type").StringValue;
            args.srcOrderNo = node.Field("src_order_no").StringValue;
            if (args.Multiple)
            {
                // With Multiple set, every selected row id is also returned; otherwise stockInIds
                // stays as the caller left it.
                args.stockInIds = Q("#stockin_order_list").SelectedRowsId();
            }
            EndDialog(1);
        }
    }
}
