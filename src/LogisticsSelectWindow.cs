/*
 * Lets the user pick one logistics company from a searchable list and hands it back through the
 * dialog parameters. Loading runs the same search as the search button. Confirming, by the OK
 * button or a row double-click, copies the checked row's id, number and name into args and closes
 * with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/logistics/logistics_selected.html", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU, Title = "物流选择", Width = 900, Height = 600)]
    class LogisticsSelectWindow : BaseWindow<LogisticsSelectParams>
    {
        protected override void OnLoad()
        {
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the [qp]-marked inputs inside .flat_bar as query parameters, so the list
            // reflects the current filter values.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#logistics_list").DbBind("setting.Logistics.query", param);
        }

        [Click("#btn_ok")]
        [DblClickTR("#logistics_list")]
        private void OnSelectLogistics()
        {
            Element tr = Q("#logistics_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择物流公司！", false, "旺店通ERP旗舰版");
                return;
            }
            args.LogisticsId = tr.RecId();
            args.LogisticsNo = tr.Field("logistics_no").StringValue;
            args.LogisticsName = tr.Field("logistics_name").StringValue;
            EndDialog(1);
        }
    }
}
