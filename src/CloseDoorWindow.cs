/*
 * Ends the implementation phase. Clicking complete runs the finish routine and turns off
 * partial-consign submission. It then removes the clean-up and finish entries from the main
 * window, refreshes that window and closes with result 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "implement/verify.html",
        Title = "实施-结束实施", Style = Style.WS_OVERLAPPED,
        Width = 400, Height = 150)]
    internal class CloseDoorWindow : BaseWindow<object>
    {
        public CloseDoorWindow()
        {
        }

        protected override void OnLoad()
        {
        }

        [Click("#btn_complete")]
        void OnComplete()
        {
            // These steps run in order with no error handling, so a failing call stops every step
            // after it.
            DB.Exec("setting.SysSetting.finish");
            //实施已结束不再允许 部分发货 递交
            DB.Cfg["rawtrade_part_consign_submit"] = 0;
            Window.FromName("MainWindow").Q("#sys_clean").Destroy(true, true);
            Window.FromName("MainWindow").Q("#finish_init").Destroy(true, true);
            Window.FromName("MainWindow").Refresh();
            Alert("操作成功！");
            EndDialog(1);
        }
    }
}
