/*
 * Shows a reminder about syncing logistics for offline orders, with a checkbox that turns the
 * reminder off.
 */
using Htmlayout;
using sys = System;

namespace LorreZo.Control
{
    using Model;
    using CommonUtil;

    [WindowAttribute(View = "stock/stock_sales/sales_logistics_sync_offline_alert.html", Title = "线下订单物流同步提醒", Style = Style.WS_POPUP, Width = 650, Height = 300)]
    internal class SalesLogisticsSyncOfflineAlertWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_ok")]
        void OnClickBtnOk()
        {
            // When the box is checked, the setting is stored as no_alert before closing with OK.
            // The cancel button closes without touching the setting.
            bool offlineAlert = (bool)Q("#offline_alert").Value;
            if (offlineAlert)
            {
                DB.Cfg.SetNoSaveLog("logistics_sync_offline_alert", "no_alert");
            }
            EndDialog(ModalResult.RR_OK);
        }

        [Click("#btn_cancle")]
        void OnClickBtnCancle()
        {
            EndDialog(ModalResult.RR_CANCEL);
        }
    }
}
