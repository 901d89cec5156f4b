using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Static notice window. All of its content comes from the HTML view.
    /// </summary>
    [Window(View = "setting/logistics/new_setting_toys/logistics_print_notice.html", Title = "打印提示", Style = Style.STYLE_APP_WINDOW, Width = 1134, Height = 521)]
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
