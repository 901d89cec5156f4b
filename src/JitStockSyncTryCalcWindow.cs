/*
 * Window that, on load, binds #syn_calc to sales.jit.JitApiGoods.tryCalcStock for the platform
 * goods id passed in args.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/stock_sync_try_calc.html", Title = "试算库存同步", Width = 1024, Height = 600)]
    class JitStockSyncTryCalcWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            Q("#syn_calc").Bind("sales.jit.JitApiGoods.tryCalcStock", args);
        }
    }
}
