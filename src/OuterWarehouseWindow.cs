/*
 * Shows a small child dialog for picking a warehouse. On load, the list is bound only when the
 * passed parameters ask for it. On save, the selected id is written back into those same
 * parameters and the dialog closes with result 1.
 */
using Htmlayout;

namespace LorreZo.Control
{
    [Window(Title = "选择入库仓库", View = "stock/stock_outer/stock_outer_select_warehouse.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 300, Height = 250)]
    public class OuterWarehouseWindow : BaseWindow<SelectWarehouseParams>
    {
      
        public OuterWarehouseWindow()
            : base()
        {
            
        }

        protected override void OnLoad()
        {
            
            // When isOuter is false, nothing is bound here, so the list keeps whatever the view
            // markup supplies.
            if (args.isOuter)
            {
                Q("#warehouse_list").DbBindSelect("setting.Warehouse.outerMine");
            }
        }


        [Click("#btn_save")]
        private void OnClickSave()
        {
            // The choice goes back through args, so the caller reads WarehouseId after the dialog
            // ends.
            args.WarehouseId = Q("#warehouse_list").IntegerValue;
            EndDialog(1);
        }

 

    }
    public class StockOuterInParam
    {
        public bool isOpen;//强制进入编辑或查看状态
        public int orderId;//订单主键

    }
}
