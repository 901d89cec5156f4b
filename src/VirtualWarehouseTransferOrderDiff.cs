/*
 * Shows quantity differences for the records in args.recIds and lets the user choose how to go on.
 * Both buttons end the dialog with 1, so the choice is carried only by args.isUpdateStockMethod:
 * false for reset, true for save.
 */
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
    [Window(View = "setting/strategy/virtual_warehouse_transfer_order_diff.html",
       Title = "审核提示",
       Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP,
       Width = 900, Height = 600)]
    class VirtualWarehouseTransferOrderDiff : BaseWindow<VirtualWarehouseOrderObj>
    {
        public VirtualWarehouseTransferOrderDiff() : base()
        {
        }

        protected override void OnLoad()
        {
            Q("#order_list").DbBind("setting.strategy.VirtualWarehouse.findDiffNum", this.args.recIds);
        }

        [Click("#btn_reset")]
        void OnReset()
        {
            this.args.isUpdateStockMethod = false;
            EndDialog(1);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            this.args.isUpdateStockMethod = true;
            EndDialog(1);
        }

    }
}
