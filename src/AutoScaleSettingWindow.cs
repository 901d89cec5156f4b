/*
 * Edits the automatic weighing machine settings kept in LDB.Cfg: a network port (default 10001),
 * the field names used for the logistics number and the weight, and a machine name. OnLoad fills
 * the form from the config. Saving checks the port and both field names, writes all four keys
 * together and closes with 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "setting/auto_scale.html"
        , Style = Style.WS_POPUPWINDOW | Style.WS_BORDER | Style.WS_SYSMENU
        , Title = "自动称重机设置", Width = 400, Height = 250)]
    class AutoScaleSettingWindow : BaseWindow<bool> {
        protected override void OnLoad() {
            Q("#web_post").SetValue(LDB.Cfg.Get("auto_scale_web_post", 10001));
            Q("#logistics_no").SetValue(LDB.Cfg.Get("auto_scale_web_logistics_no", "logisticsno"));
            Q("#weight").SetValue(LDB.Cfg.Get("auto_scale_web_weight", "weight"));
            Q("#machine_name").SetValue(LDB.Cfg.Get("auto_scale_web_machine_name", string.Empty));
        }

        protected override void OnUnload() {
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave() {
            // The checks run in order, and the first failure alerts and returns, so a partly valid
            // form writes nothing.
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
            var weight = Q("#weight").StringValue;
            if(string.IsNullOrEmpty(weight)) {
                Alert("请填写重量字段名称");
                return;
            }
            // The machine name is not validated, so an empty value is stored as is, matching its
            // empty default in OnLoad.
            var machineName = Q("#machine_name").StringValue;
            LDB.Cfg["auto_scale_web_post"] = post;
            LDB.Cfg["auto_scale_web_logistics_no"] = logisticsNo;
            LDB.Cfg["auto_scale_web_weight"] = weight;
            LDB.Cfg["auto_scale_web_machine_name"] = machineName;
            EndDialog(1);
        }
    }
}
