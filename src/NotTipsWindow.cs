/*
 * Shows a small tips dialog whose only action is the confirm button. That button saves the
 * checkbox state as the persistent config flag is_alert_batch_tips and closes with IDOK.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;
namespace LorreZo.Control
{
    class TradeAddBatchExpireParams
    {
        public List<int> TradeIdList;
        public int WarehouseId;
    }
    [Window(View = "sales/trade_check/not_tips.html",
        Title = "提示", Style = Style.WS_DLGFRAME, Width = 700, Height = 390)]
    class NotTipsWindow : BaseWindow<TradeAddBatchExpireParams>
    {
        #region 窗口初始化
        public NotTipsWindow()
            : base()
        {

        }

       
        protected override void OnUnload()
        {
        }

        protected override void OnLoad()
        {
        }
        #endregion
        #region 点击确定
        [Click("#btn_operate")]
        private void OnClickSave()
        {
            bool isAlertAgain = this.Q("#is_alert_again").BoolValue;
            // The flag is written on confirm only, so closing the dialog any other way leaves the
            // stored setting unchanged.
            LorreZo.Model.LDB.Cfg.Set("is_alert_batch_tips", isAlertAgain);
            this.EndDialog(IDOK);
        }
        #endregion
    }
}
