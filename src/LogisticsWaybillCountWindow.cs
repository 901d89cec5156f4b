/*
 * Shows the remaining electronic waybill counts. On load it binds the table of the current tab and
 * fills two summary counts from one query. Switching tabs rebinds that tab's table for its
 * ebill_api value and highlights flagged rows.
 */
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;

namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/logistics/logistics_balance_count.html", Title = "电子面单余量", Style = Style.WS_POPUP | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX, Width = 900, Height = 650)]
    class LogisticsWaybillCountWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.ChangeBottonTabs();
            IDictionary<string, object> ldic = (IDictionary<string, object>)DB.Call("setting.Logistics.queryLogisticsCount");
            Q("#logistics_count").SetValue(ldic["logistics_count"]);
            Q("#autocheckwaybillbalance_num").SetValue(ldic["autocheckwaybillbalance_num"]);
        }

        private void BindTab(string name, Element el, int ebillApi)
        {
            el.Q("table").DbBind("setting.Logistics.queryTotalWaybillBalance", ebillApi);
        }

        [Expanded("#ebill_tab")]
        private void ChangeBottonTabs()
        {
            // Reads ebill_api from the current tab panel, or uses 0 when the attribute is absent.
            int ebillApi = this.Q("#ebill_tab .strip > [panel]:current").AttrInt("ebill_api", 0);
            this.BindTab("#ebill_tab", this.BindTab, ebillApi);
            this.ForEach(element =>
            {
                // Rows whose flag_type data is 1 get a light-blue background, and other rows keep
                // their style.
                if (element.GetData("flag_type", 0) == 1)
                {
                    element.SetStyleAttr("background", "#86D1FC");
                }
            }, "table > tr:not(.header)");
        }
    }
}
