/*
 * Shows the service charge state and the top-up records. OnLoad turns the charge settings into a
 * key-to-value map and shows either the remaining order count (mode 1) or the expiry date. The
 * charge list pages through its records. Double-clicking a record tags the body with show and
 * binds that record's detail list, until #btn_return removes the tag and clears the list. After
 * each search, a prompt box takes the place of an empty list.
 */
using Htmlayout;
using CommonUtil;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo {
    namespace Control {
        [Window(View = "statistic/charge_info.html", Title = "服务状态", Style = Style.WS_SYSMENU | Style.WS_CAPTION | Style.WS_VISIBLE, Width = 1024, Height = 768)]
        class SysChargeInfoWindow : BaseWindow<object>
        {


            protected override void OnLoad()
            {
                var bookinfo = DB.Rows("setting.SysSetting.queryByClass", "charge");
                // ToDictionary throws on a repeated key. The lookups below throw
                // KeyNotFoundException if sys_charge_mode, or the key needed for the chosen mode,
                // is missing from the charge class.
                var bookinfoDic = bookinfo.ToDictionary(o => (string)o["key"], o => o["value"]);

                // Any mode other than 1 is treated as time-based.
                var mode = bookinfoDic["sys_charge_mode"].ToInteger();
                if (mode == 1) // 按单量计费
                {
                    Q("#charge_name").SetText("剩余单量:");
                    Q("#charge_value").SetText(bookinfoDic["sys_charge_balance"]);
                }
                else // 按时间计费
                {
                    Q("#charge_name").SetText("到期时间:");
                    Q("#charge_value").SetText(bookinfoDic["sys_charge_todate"]);
                    Q("#btn_return").SetStyleAttr("display", "none");

                }

                // 初始化充值详情列表
                OnClickSearch();
                // 初始化物流详情表
                Q("#logistics_list").Xcall("attach", "system.Service.queryRecordDetail");
            }

            [Click("#btn_search")]
            void OnClickSearch()
            {
                var param = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#charge_list").DbPageBind("system.Service.chargeRecord", param);
                closeAndShowPromptText();
            }

            [DblClickTR("#charge_list")]
            void DblClickTr(Element el)
            {
                // Uses the checked data row of the list. A double click with no checked row does
                // nothing.
                var row = el.Q("tr:checked:not(.header)");
                if (row == null) return;
                var rec_id = row.RecId();
                // OnClickReturn removes this same show attribute, so the two switch between the
                // record list and its detail.
                Q("body").SetAttr("show", string.Empty);
                Q("#logistics_list").DbPageBind("system.Service.queryRecordDetail", rec_id);
            }


            [Click("#btn_return")]
            void OnClickReturn()
            {
                Q("body").RemoveAttr("show");
                Q("#logistics_list").ListViewClear();

            }
            private void closeAndShowPromptText()
            {
                // Any non-header row counts as data. With none, the list loses its bottom border
                // and the prompt box is shown; otherwise the inline style is removed and the
                // prompt is hidden.
                var row = Q("#charge_list > tr:not(.header)");
                if (row == null)
                {
                    showPromptText();
                }
                else
                {
                    Q("#charge_list").RemoveAttr("style");
                    Q("#prompt_box").SetStyleAttr("display", "none");
                }
                
            }
            private void showPromptText()
            {
                Q("#charge_list").SetAttr("style", "border-bottom:0px;");
                Q("#prompt_box").SetStyleAttr("display", "inline");
            }

        }




    }
}
