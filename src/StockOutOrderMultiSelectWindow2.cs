/*
 * Picks a stock-out order from a list that opens filtered by the caller's warehouse and the last
 * 90 days. OK or a row double-click copies the checked row's id, number, warehouse, logistics and
 * source-order fields into args and closes with 1. When args.Multiple is set it also stores all
 * selected ids.
 */
using System.IO.Compression;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control {
    [Window (View = "stock/stock_out/stockout_multi_select2.html", Title = "选择出库单", Style = Style.WS_THICKFRAME, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class StockOutOrderMultiSelectWindow2 : BaseWindow<StockOutOrderSelectParams> {
        public StockOutOrderMultiSelectWindow2 () { }
        protected override void OnLoad () {
            // A warehouse id of 0 leaves the warehouse filter as the page defines it.
            if (args.WarehouseId != 0) {
                Q ("[qp=warehouse_id]").SetValue (args.WarehouseId);
            }

            // 初始化时间筛选
            var now = Session.Now;
            // The range runs from 00:00:00 ninety days back to 23:59:59 today, and each bound is
            // written both to the field and to its defval attribute.
            var ct_from = now.AddDays (-90).ToString ("yyyy-MM-dd") + " 00:00:00";
            var ct_to = now.ToString ("yyyy-MM-dd") + " 23:59:59";
            Q ("#ct_from").SetValue (ct_from).SetAttr ("defval", ct_from);
            Q ("#ct_to").SetValue (ct_to).SetAttr ("defval", ct_to);
            OnClickSearch ();
        }
        [Click ("#btn_search")]
        void OnClickSearch () {
            var qps = this.ToQueryParam (".flat_bar", "[qp]");
            Q ("#stockout_order_list").DbPageBind ("wms.stockout.Base.query2", qps);
        }

        [Click ("#btn_ok"), DblClickTR ("#stockout_order_list")]
        void OnClickOK () {
            var tr = Q ("#stockout_order_list>tr:checked");
            if (tr == null) {
                Alert("请选择出库单");
                return;
            }
            args.stockOutId = tr.RecId ();
            args.stockOutNo = tr.Field ("stockout_no").StringValue;
            args.WarehouseId = tr.GetData ("warehouse_id",0);
            args.WarehouseName = tr.Field ("warehouse_name").StringValue;
            args.logisticsId = tr.GetData ("logistics_id",0);
            args.logisticsName = tr.Field ("logistics_name").StringValue;
            args.srcOrderType = tr.GetData ("src_order_type", 0);
            args.srcOrderTypeString = tr.Field ("src_order_type").StringValue;
            args.srcOrderNo = tr.Field ("src_order_no").StringValue;
            // 多选
            if (args.Multiple) {
                args.stockOutIds = Q ("#stockout_order_list").SelectedRowsId (false);
            }

            EndDialog(1);
        }
    }
}
