/*
 * Lets the user pick a stockout order from a paged list and returns its fields through args. The
 * caller can preset srcOrderType and status; non-zero values are written into the matching toolbar
 * inputs before every search. A preset source type also disables its input. OK or a double-click
 * copies the checked row's fields into args and ends with 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class StockOutJitOrderSelectParams
    {
        public int stockOutId;
        public string stockOutNo;
        public int WarehouseId;
        public string WarehouseName;
        public int logisticsId;
        public string logisticsName;
        public int srcOrderType;
        public int srcOrderId;
        public string srcOrderNo;
        public string remark;
        public int status;    
    }

    [Window(View = "stock/stock_out/stockout_select.html", Title = "选择出库单", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class StockOutJitOrderSelectWindow : BaseWindow<StockOutJitOrderSelectParams>
    {
        
        /// <summary>
        /// Zero means no preset; the same constant is used for both the source-type and the status
        /// checks.
        /// </summary>
        public const int ORDER_TYPE_ALL = 0;

        protected override void OnLoad()
        {
            OnClickSearch();           
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            if (args.srcOrderType != ORDER_TYPE_ALL)
            {
                // Re-applied on every search, so the preset source type cannot be changed; the
                // status preset stays editable, but each search resets it.
                Q("[qp='src_order_type']").SetValue(args.srcOrderType, true).SetState(ElementState.STATE_DISABLED);
            }
            if (args.status != ORDER_TYPE_ALL)
            {
                Q("[qp='status']").SetValue(args.status, true);
            }
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind("wms.stockout.Base.query", queryParams);
        }

        [Htmlayout.Click("#btn_ok")]
        [Htmlayout.DblClickTR("#stockout_order_list")]
        void OnClickOK()
        {
            var e = Q("#stockout_order_list > tr:checked");
            if (e == null) { Alert("请选择出库单"); return; }
            // srcOrderType and status keep the caller's values; only the row fields below are
            // filled.
            args.stockOutId = e.RecId();
            
            args.stockOutNo = e.Field("stockout_no").StringValue;
            args.WarehouseId = e.GetData("warehouse_id", 0);
            args.srcOrderId = e.GetData("src_order_id",0);
            args.WarehouseName = e.Field("warehouse_name").StringValue;
            args.logisticsId = e.GetData("logistics_id", 0);
            args.logisticsName = e.Field("logistics_name").StringValue;
            args.remark = e.Field("remark").StringValue;
            args.srcOrderNo = e.Field("src_order_no").StringValue;

            EndDialog(1);
        }
    }
}
