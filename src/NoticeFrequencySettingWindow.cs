/*
 * Edits the notification send time window and three frequency values stored in the config. OnLoad
 * fills each keyed field from the config, falling back to "00:00:00" for the times and "1" for the
 * frequencies, and save checks the two system frequencies, writes all five values back and closes
 * the dialog with code 1.
 */
using LorreZo.Model;
using Htmlayout;
using Html = Htmlayout.Element;
using TupleList = CommonUtil.TupleList;
using CommonUtil;

namespace LorreZo.Control {
    [WindowAttribute(View = "setting/notice_frequency_setting.html",
                   Title = "通知频率设置",
                   Style = Style.WS_VISIBLE | Style.WS_TABSTOP,
                   Width = 400,
                   Height = 300)]
    class NoticeFrequencySettingWindow : BaseWindow<object> {
        public NoticeFrequencySettingWindow() {
        }
        protected override void OnLoad() {
            Q("[key=third_auto_send_message_start_time]").SetValue(DB.Cfg.Get("third_auto_send_message_start_time", "00:00:00"), true);
            Q("[key=third_auto_send_message_end_time]").SetValue(DB.Cfg.Get("third_auto_send_message_end_time", "00:00:00"), true);
            Q("[key=sys_notice_frequency]").SetValue(DB.Cfg.Get("sys_notice_frequency", "1"), true);
            Q("[key=pop_notice_frequency]").SetValue(DB.Cfg.Get("pop_notice_frequency", "1"), true);
            Q("[key=third_notice_frequency]").SetValue(DB.Cfg.Get("third_notice_frequency", "1"), true);
        }
        [Click("#btn_save")]
        void OnClickModifyDD() {

            int sysFre = Q("[key=sys_notice_frequency]").IntegerValue;
            int popFre = Q("[key=pop_notice_frequency]").IntegerValue;
            // Saving is refused when the popup value is below the system value; for example, sys 5
            // and pop 3 shows the alert and writes nothing.
            if (popFre < sysFre) {
                Alert("系统弹窗频率不能大于系统消息频率", false, "旺店通ERP旗舰版");
                return;
            }

            DB.Cfg.Set("third_auto_send_message_start_time", Q("[key=third_auto_send_message_start_time]").StringValue);
            DB.Cfg.Set("third_auto_send_message_end_time", Q("[key=third_auto_send_message_end_time]").StringValue);
            DB.Cfg.Set("sys_notice_frequency", sysFre);
            DB.Cfg.Set("pop_notice_frequency", popFre);
            DB.Cfg.Set("third_notice_frequency", Q("[key=third_notice_frequency]").IntegerValue);
            Alert("保存成功", false, "旺店通ERP旗舰版");
            // The dialog closes with code 1 only after all five values have been written.
            this.EndDialog(1);
            
        }
    }
}
