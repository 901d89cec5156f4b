/*
 * Edits the electronic scale connection settings in LDB.Cfg: device type, serial port and baud
 * rate. Saving requires all three to be non-zero and then writes them together before closing with
 * 1. Picking a device type fills in that model's baud rate.
 */
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control {
    [Window(View = "setting/escale.html"
        , Style = Style.WS_POPUPWINDOW | Style.WS_BORDER | Style.WS_SYSMENU
        , Title = "电子秤设置", Width = 400, Height = 250)]
    class EScaleSettingWindow : BaseWindow<bool> {
        protected override void OnLoad() {
            Q("#device_type").SetValue(LDB.Cfg["weight_escale_type"]);
            Q("#com_port").SetValue(LDB.Cfg["weight_com_port"]);
            // The baud rate falls back to 7200 when no value has been stored yet.
            Q("#bandrate").SetValue(LDB.Cfg.Get("weight_com_bandrate", 7200));
        }

        protected override void OnUnload() {
        }

        [Click("#btn_save")]
        void OnClickSave() {
            Element deviceType = Q("#device_type");
            int deviceIdx = deviceType.IntegerValue;
            if(deviceIdx == 0) {
                Alert("请选择电子称型号");
                return;
            }
            int comPort = Q("#com_port").IntegerValue;
            if(comPort == 0) {
                Alert("请选择串口");
                return;
            }
            int bandrate = Q("#bandrate").IntegerValue;
            if(bandrate == 0) {
                Alert("请设置波特率");
                return;
            }
            LDB.Cfg["weight_escale_type"] = deviceIdx;
            LDB.Cfg["weight_com_port"] = comPort;
            LDB.Cfg["weight_com_bandrate"] = bandrate;
            EndDialog(1);
        }

        [SelectChanged("#device_type")]
        void OnSelectDeviceType(Element e) {
            // Reads the bandrate data of the checked option, defaulting to 0. A model without one
            // therefore clears the field, and save refuses it until a rate is typed.
            int bandrate = Q("#device_type option:checked").GetData("bandrate", 0);
            Q("#bandrate").SetValue(bandrate);
        }
    }
}
