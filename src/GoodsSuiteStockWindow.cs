/*
 * Dialog showing warehouse stock for a set of suite goods: loading attaches the stock query to the
 * table, each search rebinds it with the caller's suite IDs and the chosen warehouse, and exit
 * closes it.
 */
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    class GoodsSuiteStockParams
    {
        /// <summary>
        /// Suite IDs supplied when the window opens, sent unchanged with every search.
        /// </summary>
        public List<int> suiteIds;
    }

    [Window(View = "goods/goods_suite/goods_suite_stock.html", Title = "组合装库存查询", Width = 1000, Height = 600)]
    class GoodsSuiteStockWindow : BaseWindow<GoodsSuiteStockParams>
    {
        protected override void OnLoad()
        {
            Q("#goods_suite_stock").Xcall("attach", "goods.Suite.batchQueryStockByWarehouseId");
        }

        [Click("#btn_search")]
        void OnWarehouseChange()
        {
            object warehouseId = Q("[qp=warehouse_id]").Value;
            // The warehouse is read at click time, so each search uses the current selection.
            Q("#goods_suite_stock").DbBind("goods.Suite.batchQueryStockByWarehouseId", args.suiteIds, warehouseId);
        }

        [Click("#btn_exit")]
        void OnClickExit()
        {
            EndDialog(1);
        }

    }
}
