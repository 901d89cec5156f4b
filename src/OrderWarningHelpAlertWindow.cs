/*
 * Popup that only shows the field-explanation view; OnLoad does nothing, so all content comes from
 * the HTML page.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "字段解释", View = "statistic/sta_sell/order_warning_help_alert.html", Width = 700, Height = 400, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX)]
    class OrderWarningHelpAlertWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
           
        }
    
    }
}
