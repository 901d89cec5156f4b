/*
 * Shows the log of one state-stock record. The window's int argument, the record id from the
 * state-stock window's double-click, is the only parameter of the paged log query, both on load
 * and on search.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using LorreZo.Model;

    [Window(Title = "状态库存日志", View = "stock/stock_query/stock_state_num_log.html",
        Width = 1200, Height = 600,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    public class StockStateNumLogWindow : BaseWindow<int>
    {

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var el = Q("#stock_state_num_log_list");
            el.DbPageBind("wms.StockStateNum.getLogAdapter", args);
        }
    }
}
