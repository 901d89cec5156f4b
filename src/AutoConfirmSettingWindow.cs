/*
 * Edits the two automatic confirmation settings kept in LDB.Cfg: a network port and the name of
 * the logistics-number field. OnLoad fills the form from the config. Saving writes both keys back
 * only after both checks pass, then closes with 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "setting/auto_confirm.html"
        , Style = Style.WS_POPUPWINDOW | Style.WS_BORDER | Style.WS_SYSMENU
        , Title = "自动打印发货设置", Width = 400, Height = 250)]
    class AutoConfirmSettingWindow : BaseWindow<bool> {
        protected override void OnLoad() {
            Q("#web_post").SetValue(LDB.Cfg.Get("auto_confirm_web_post", 10002));
            Q("#logistics_no").SetValue(LDB.Cfg.Get("auto_confirm_web_logistics_no", "logisticsno"));
        }

        protected override void OnUnload() {
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave() {
            // A port of 0 is refused and the dialog stays open with nothing written; the empty
            // field name is refused the same way.
            int post = Q("#web_post").IntegerValue;
            if(post == 0) {
                Alert("请填写网络端口号");
                return;
            }
            var logisticsNo = Q("#logistics_no").StringValue;
            if(string.IsNullOrEmpty(logisticsNo)) {
                Alert("请填写物流单号字段名称");
                return;
            }
            LDB.Cfg["auto_confirm_web_post"] = post;
            LDB.Cfg["auto_confirm_web_logistics_no"] = logisticsNo;
            EndDialog(1);
        }
    }
}
