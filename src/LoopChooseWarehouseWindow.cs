/*
 * Settings window for the reject-and-reselect warehouse strategy, built on SimpleConfigWindow,
 * whose OnLoad and OnClickSave this window calls. Link clicks ask the main window to open related
 * warehouse and goods windows or show the logistics flow chart. The save button checks the chosen
 * reject reasons and the order label before handing over to OnClickSave.
 */
using Htmlayout;
using System;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(Width = 760, Height = 480, View = "setting/warehouse/loop_choose_warehouse.html",
        Title ="驳回重选仓库策略", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX)]
    class LoopChooseWarehouseWindow : SimpleConfigWindow
    {
        public LoopChooseWarehouseWindow()
        {
        }

        protected override void OnLoad()
        {
            base.OnLoad();

        }
        [MouseClick("#to_goods_archive")]
        void toGoodsArchive()
        {
            // Looks up the main window by name and asks it to open a window by class name; the
            // other links do the same with other names.
            Window main = Window.FromName("MainWindow");

            main.Xcall("Open", "GoodsArchiveWindow");
        }
        [MouseClick("#to_warehouse_cover")]
        void toWarehouseCover()
        {
            Window main = Window.FromName("MainWindow");
            main.Xcall("Open", "WarehouseCoverageWindow");
        }
        [MouseClick("#to_warehouse_view")]
        void toWarehouseView()
        {
            Window main = Window.FromName("MainWindow");
            main.Xcall("Open", "WarehouseManageWindow");
        }
        [MouseClick("#to_warehouse_nearest")]
        void toWarehouseNeareast()
        {
            Window main = Window.FromName("MainWindow");
            main.Xcall("Open", "WarehouseNearestWindow");
        }
        [MouseClick("#to_shop_warehouse")]
        void toShopWarehouse()
        {
            Window main = Window.FromName("MainWindow");
            main.Xcall("Open", "ShopWarehouseWindow");
        }
        [MouseClick("#to_logistics_strategy")]
        void ToLogisticsStratagy()
        {
            // Shown modally with "logistics" as its argument.
            DoModal<FlowChartWindow, string>(null, "logistics", null);
        }
        [Click("#btn_save")]
        protected void OnMergeClickSave()
        {
            if (!SaveCheck())
            {
                return;
            }
            OnClickSave();
        }
        private Boolean SaveCheck()
        {
            // The reasons come as a comma-separated string: "a,b,c" splits into 3 entries, and
            // more than 5 entries is refused.
            string tradeRevertReason = Q("[key='loop_choose_warehouse_revert_reason']").StringValue;
            string[] arrRevertReason = tradeRevertReason.Split(',');
            // An empty value is tested on its own because splitting an empty string still yields
            // one entry.
            if (string.Empty.Equals(tradeRevertReason))
            {
                Alert("请选择驳回原因", false);
                return false;
            }
            if (arrRevertReason.Length > 5)
            {
                Alert("最多选择5个驳回原因");
                return false;
            }
            string tradeLabel = Q("[key='loop_choose_warehouse_trade_label']").StringValue;
            // "-1" in the label input is treated as nothing chosen.
            if ("-1".Equals(tradeLabel))
            {
                Alert("请选择订单标签");
                return false;
            }
            return true;
        }
    }
}
