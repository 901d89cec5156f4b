/*
 * Picks one stock-out order in one of two modes chosen by args.isshow. One mode hides the filter
 * bar and binds the list only by the caller's logistics number. The other shows the normal filter
 * bar, whose source type and status the caller can lock. OK or a row double-click copies the
 * checked row's id, number, warehouse and logistics fields into args and closes with 1.
 */
using System.Collections.Generic;
using System.IO.Compression;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control {
    [Window (View = "stock/stock_out/stockout_select.html", Title = "选择出库单", Style = Style.WS_THICKFRAME, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class StockOutOrderSelectWindow : BaseWindow<StockOutOrderSelectParams> {
        public const int ORDER_TYPE_ALL = 0;
        public StockOutOrderSelectWindow () { }
        protected override void OnLoad () {
            // In this mode the search never runs, so the source-type and status locks are not
            // applied.
            if (!args.isshow) {
                Q (".flat_bar").SetStyleAttr ("display", "none");
                var qps = new Dictionary<string, object> () {
                    { "logistics_no", args.logisticsno }
                };
                Q ("#stockout_order_list").DbPageBind ("wms.stockout.Base.query", qps);
                return;
            }else{
                OnClickSearch();
            }
        }

        [Click ("#btn_search")]
        void OnClickSearch () {
            // Re-applied on every search; 0 (ORDER_TYPE_ALL) leaves the source type free to
            // change.
            if (args.srcOrderType != ORDER_TYPE_ALL) {
                Q ("[qp='src_order_type']").SetValue (args.srcOrderType).SetState (ElementState.STATE_DISABLED);
            }
            // A non-null status list turns the field into a multi-check dropdown fixed to those
            // values and disabled.
            if (args.status != null) {
                Q ("[qp='status']").SetAttr("class", "dd_checks").SetValue (args.status).SetState (ElementState.STATE_DISABLED);
            }

            var qps = this.ToQueryParam (".flat_bar", "[qp]");
            Q ("#stockout_order_list").DbPageBind ("wms.stockout.Base.query", qps);
        }

        [Click ("#btn_ok"), DblClickTR ("#stockout_order_list")]
        void OnClickOK () {
            var tr = Q ("#stockout_order_list > tr:checked");
            if (tr == null) {
                Alert ("请选择出库单");
                return;
            }
            args.stockOutId = tr.RecId ();
            args.stockOutNo = tr.Field ("stockout_no").StringValue;
            args.WarehouseId = tr.GetData ("warehouse_id",0);
            args.WarehouseName = tr.Field ("warehouse_name").StringValue;
            args.logisticsId = tr.GetData ("logistics_id",0);
            args.logisticsName = tr.Field ("logistics_name").StringValue;
            EndDialog (1);
        }
    }
}
