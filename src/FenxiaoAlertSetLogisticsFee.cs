/*
 * A notice popup that offers a switch to the new distribution logistics-fee window. The operate
 * button sets the local "display_fenxiao_logisticsfee_new_switch_old" flag to false, asks the main
 * window to open that window, and closes. The other button only closes.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/provider/account/fenxiao_alert_set_fenxiao_logistics_fee.html",
        Title = "提示",
        Style = Style.WS_SYSMENU | Style.WS_POPUP | Style.WS_BORDER,
        Width =470,
        Height = 220
    )]
    class FenxiaoAlertSetLogisticsFee : BaseWindow<string>
    {
        protected override void OnLoad()
        {
        }

        [Click("#operate")]
        void OnClickOperate()
        {
            LDB.Cfg.Set("display_fenxiao_logisticsfee_new_switch_old", false);
            Window.FromName("MainWindow").Xcall("Open", "FenxiaoLogisticsFeeNewWindow");
            EndDialog(1);
        }

        [Click("#btn_stop_set")]
        void OnClicStopSet() {
            EndDialog(1);
        }

    }
}
