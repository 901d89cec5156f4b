/*
 * Sets the send-bill, logistics and picklist print status for the order ids passed in args.
 * OnClickOK reads the checked radio value for each status, using 0 when none is checked. It
 * refuses when all three values are negative. Otherwise it passes the ids and all three values to
 * one database call.
 */
using Htmlayout;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(View = @"stock/stock_sales/stock_sales_print_status.html", Title = "打印状态设置", Width = 600, Height = 300, Style = Style.WS_BORDER | Style.WS_DLGFRAME)]
    class StockSalesPrintStatusWindow : BaseWindow<List<int>>
    {
        protected override void OnLoad()
        {

        }


        [Click("#btn_ok")]
        void OnClickOK()
        {
            int sendbillStatus = Q("[name=sendbill_status]:checked").AttrInt("value", 0);
            int logisticsStatus = Q("[name=logistics_status]:checked").AttrInt("value", 0);
            int picklistStatus = Q("[name=picklist_status]:checked").AttrInt("value", 0);
            if (sendbillStatus < 0 && logisticsStatus < 0 && picklistStatus < 0)
            {
                Alert("至少要修改一种单据打印状态");
                return;
            }
            LorreZo.Model.DB.Call("wms.stockout.Sales.setPrintStatus", args, sendbillStatus, logisticsStatus, picklistStatus);
            EndDialog(1);
        }
    }
}
