/*
 * Lets the user pick several stock-out orders from a list that is searched on load and on the
 * search button. OK or a row double-click writes the selected ids into args.stockoutIdList and
 * closes with 1.
 */
using System.IO.Compression;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control {
    [Window (View = "stock/stock_out/stockout_multi_select.html", Title = "选择出库单", Style = Style.WS_THICKFRAME, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class StockOutOrderMultiSelectWindow : BaseWindow<StockOutOrderSelectParams> {
        public StockOutOrderMultiSelectWindow () { }
        protected override void OnLoad () {
            OnClickSearch ();
        }

        [Click ("#btn_search")]
        void OnClickSearch () {
            var qps = this.ToQueryParam (".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind ("wms.stockout.Base.querySnSend", qps);
        }

        [Click ("#btn_ok"), DblClickTR ("#stockout_order_list")]
        void OnClickOK () {
            // 取出选中的值
            var ids = Q("#stockout_order_list").SelectedRowsId(false);
            // 检查是否已经选择
            if (ids == null || ids.Count == 0) {
                Alert("请选择出库单");
                return;
            }

            // 赋值
            args.stockoutIdList = ids;

            EndDialog(1);
        }
    }
}
