/*
 * Window that runs an identical-goods analysis over stockout orders of one warehouse and hands the
 * goods hashes the user picks back to a caller-supplied callback. Show reuses an open instance
 * when one exists, updating its warehouse and callback and re-running the search; otherwise it
 * creates a new window with those parameters. OnSearch runs the analysis procedure first, then
 * binds a paged query to the list. Picking rows by button or double-click collects their
 * goods_hash values and invokes the stored callback.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stockout_order_identical_goods_analyse.html", Title = "同品单据分析", Width = 800, Height = 600)]
    class StockoutOrderIdenticalGoodsAnalyseWindow : BaseWindow<IdenticalGoodsParams>
    {
        /// <summary>
        /// Callback that receives the selected goods hashes; set by Init or setSelectTrades and
        /// invoked from OnClickSelected.
        /// </summary>
        private SelectIdenticalOrders selectTrades;

        protected override void OnLoad()
        {
            // The first load goes through Init so the callback is stored before the first search
            // runs.
            Init(args.selectOrders);
        }

        [ClickAttribute("#btn_search")]
        protected void OnSearch()
        {
            Q("#trade_list").ListViewClear();

            var parm = new Dictionary<string, object>
            {
                {"warehouse_id",args.warehouseId }
            };
            // The analysis procedure runs before the page query, and both take the same
            // warehouse_id parameter.
            using (var protect = DB.Protect(true, 300000))
            {
                int tab_id = DB.Call("wms.stockout.Sales.identicalGoodsAnalyseForStockoutOrder", parm).ToInteger();
            }
            
            Q("#trade_list").DbPageBind("wms.stockout.Sales.identicalGoodsAnalyseQuery", parm);
        }

        public static StockoutOrderIdenticalGoodsAnalyseWindow Show(StockSalesPrintWindow owner, int warehouseId, SelectIdenticalOrders selectOrders)
        {
            // Looks up an already open instance by name so a second window is not created.
            var win = Window.FromName("StockoutOrderIdenticalGoodsAnalyseWindow") as StockoutOrderIdenticalGoodsAnalyseWindow;
            if (win != null)
            {
                // Only warehouseId is written into the existing args; the new callback goes
                // through Init, which also re-runs the search with the updated warehouse.
                win.args.warehouseId = warehouseId;
                win.Init(selectOrders);
                win.ShowWindow(1);
                return win;
            }
            // With no open instance, a new window owned by the print window is created; its OnLoad
            // then calls Init with args.selectOrders.
            return owner.MakeWindow<StockoutOrderIdenticalGoodsAnalyseWindow, IdenticalGoodsParams>(null, new IdenticalGoodsParams { warehouseId = warehouseId, selectOrders = selectOrders });

        }

        public void Init(SelectIdenticalOrders selectTrades)
        {
            this.selectTrades = selectTrades;
            OnSearch();
        }

        /// <summary>
        /// Replaces the callback without re-running the search, unlike Init.
        /// </summary>
        public void setSelectTrades(SelectIdenticalOrders selectTrades)
        {
            this.selectTrades = selectTrades;
        }

        [ClickAttribute("#btn_select")]
        [DblClickTR("#trade_list")]
        private void OnClickSelected()
        {
            var list = Q("#trade_list").SelectedRows();
            // A row without goods_hash data contributes an empty string instead of being skipped.
            var selected_goods = list.Select(r => r.GetData("goods_hash", string.Empty)).ToList();
            if (selected_goods.Count == 0)
            {
                Alert("请选择要操作的单据", false, DESKTOP);
                return;
            }
            // Passes the whole list in one call; this method does not close the window afterwards.
            selectTrades.Invoke(selected_goods);
        }
    }
}
