/*
 * Read-only log view: on load it binds #log_list to the paged stock limit log query and has no
 * handlers.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute( View = "setting/strategy/virtual_warehouse_stock_limit_log.html",
            Title = "设置商品分配上限日志", Style = Style.WS_OVERLAPPED,
            Width = 800, Height = 600 )]
    class VirtualWarehouseStockLimitLogWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q( "#log_list" ).DbPageBind( "setting.strategy.VirtualWarehouse.queryLimitLogs" );
        }
    }
}
