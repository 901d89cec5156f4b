/*
 * A dialog that only shows its HTML view; neither the constructor nor OnLoad adds behavior, and it
 * binds no handlers.
 */
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/new_setting_toys/logistics_print_notice.html", Title = "打印提示", Style = Style.WS_OVERLAPPED, Width = 1134, Height = 521, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class LogisticsPrintNotice : BaseWindow<IDictionary<string, object>>
    {
        public LogisticsPrintNotice()
        {

        }

        protected override void OnLoad()
        {

        }
    }
}
