/*
 * Popup that edits one config value, the presell trade time type: OnLoad shows the stored value,
 * defaulting to 1, and Save writes it back with SetNoSaveLog, then closes with result 1.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "时间类型配置", View = "statistic/sta_sell/order_warning_time_type.html", Width = 600, Height = 330, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX)]
    class OrderWarningTimeTypeWindow : BaseWindow<object>
    {
        /// <summary>
        /// Load and save both use this key, so they always refer to the same entry.
        /// </summary>
        string PRESELL_TIME_TYPE_KEY = "overdue_warning_presell_time_type";
        protected override void OnLoad()
        {
            Q("[field=presell_trade]").SetValue(DB.Cfg.Get(PRESELL_TIME_TYPE_KEY, 1));
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        private void ClickSaveBtn()
        {
            DB.Cfg.SetNoSaveLog(PRESELL_TIME_TYPE_KEY, Q("[field=presell_trade]").GetValue());
            Alert("设置成功！");
            EndDialog(1);
        }
    }
}
