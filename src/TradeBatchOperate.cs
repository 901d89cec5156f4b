/*
 * Lets the user pick a warehouse, a logistics choice or both for a batch change, and returns both
 * ids in TradeBatchOperateParams.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;

    [WindowAttribute(View = "sales/trade_check/trade_batch_operate.html", Title = "批量改", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 300, Height = 240)]
    internal class TradeBatchOperateWindow : BaseWindow<TradeBatchOperateParams>
    {
        [Click("#btn_save")]
        private void OnSave(Element e)
        {
            this.args.warehouseId = this.Q("[field=warehouse_list]").IntegerValue;
            this.args.logisticsId = this.Q("[field=logistics_list]").IntegerValue;
            // Both ids are written to args before this check. At least one must be non-zero, so
            // choosing only a warehouse still ends with result 1 and logisticsId 0.
            if ((this.args.warehouseId == 0) && (this.args.logisticsId == 0))
            {
                this.Alert("请选择修改项", false, "星河ERP旗舰版");
            }
            else
            {
                this.EndDialog(1);
            }
        }
    }

    internal class TradeBatchOperateParams
    {
        public int warehouseId;
        public int logisticsId;
    }
}
