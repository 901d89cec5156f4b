/*
 * Shows one stock-count order's profit-and-loss rows, taking the order id as args, tints each
 * row's yk_num cell by sign, and on apply calls the server with that id and closes with 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 盘点执行情况界面
    /// </summary>
    [Window(View = "stock/stock_pd/stock_pd_execute.html", Title = "盘点盈亏", Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class StockPdExecuteWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q("#pd_execute_list").DbPageBind("wms.StockPd.getExecuteDetail", args);
            fillYkNumColor();
        }

        [Click("#btn_apply")]
        void OnClickApply()
        {
            DB.Call("wms.StockPd.apply", args);
            EndDialog(1);
        }

        void fillYkNumColor()
        {
            ForEach((td) =>
            {
                // Zero matches neither branch and keeps its background; e.g. 3 turns green and -2
                // red, while the selector skips header rows.
                if (td.DecimalValue > 0)
                {
                    td.SetStyleAttr("background-color", "green");
                }
                else if (td.DecimalValue < 0)
                {
                    td.SetStyleAttr("background-color", "red");
                }
            }, "#pd_execute_list > tr:not(.header) > td[field=yk_num]");
        }
    }
}
