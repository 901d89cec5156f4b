/*
 * Shows a trial calculation of reseller stock sync: on load it binds #calc_list to the database
 * result for the long argument passed in.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "goods/api_goods/area_stock_sync_try_calc.html",
        Title = "试算分销库存同步",
        Width = 1024,
        Height = 600
    )]
    class FenxiaoStockSyncTryCalcWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            Q("#calc_list").DbBind("fenxiao.sync.FenxiaoStockSyncRule.tryCalcStock", args);
        }
        protected override void OnUnload()
        {
        }
    }
}
