/*
 * Shows stock details for one spec in one warehouse and lets the user pick a row. The caller's
 * args choose what is listed; a double-click writes the picked row into the same args object and
 * closes with IDOK, so the caller reads the result from its own instance.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_query/stock_details_choose.html", Title = "货品库存明细", Style = (Htmlayout.Style)0x10010000u, Width = 800, Height = 500)]
    /*===================================================================================================
     * 货品库存明细 窗口
    ===================================================================================================*/
    class StockDetailsWindow : BaseWindow<StockDetailsParmas>
    {
        /*===================================================================================================
         * 窗口加载完毕
        ===================================================================================================*/
        protected override void OnLoad()
        {
            var warehouse_id = args.warehouseID.ToString();
            var spec_id = args.specID;
            var defect = args.defect;
            Q("#sel_warehouse_list").SetValue(warehouse_id);
            // Locks the warehouse selector on the caller's warehouse, so the list and the selector
            // cannot drift apart.
            Q("#sel_warehouse_list").SetState(ElementState.STATE_DISABLED, 0);
            Q("#spec_info").Bind("goods.GoodsSpec.get", spec_id);
            // Arguments go in the order spec, warehouse, defect; the warehouse id is passed as the
            // string set on the selector.
            Q("#stock_spec_details_list").DbBind("wms.StockSpec.detailStockGetPositionAdapter", new object[] { spec_id, warehouse_id, defect });
        }

        [DblClickTR("#stock_spec_details_list")]
        void OnDoubleClickList()
        {
            // Fields are read from the checked row; attributes missing on the row come back as
            // whatever Attr yields, and GetData falls back to 0.
            var self = Q("#stock_spec_details_list>tr:checked");
            args.positionID = self.GetData("position_id", 0);
            args.positionNO = self.Field("position_no").StringValue;
            args.expireDate = self.Attr("data-expire_date");
            args.day = self.Attr("data-day");
            args.batchID = self.GetData("batch_id", 0);
            args.batchNO = self.Field("batch_no").StringValue;
            args.productionDate = self.Attr("data-production_date");
            // Only this path returns IDOK; closing any other way leaves the output fields at their
            // defaults.
            EndDialog(IDOK);
        }
    }
}
