/*
 * Manages sorting baskets and sorting walls for the warehouse chosen in the filter bar. A search
 * pages the basket list and loads the wall list for that warehouse. Clicking a wall row narrows
 * the baskets to that wall, and clicking a basket row fills its order and goods detail lists. The
 * wall buttons read the checked row of #sc_pick_wall_list and then open the summary dialog,
 * release the wall, refresh it, or print its logistics orders; the split button acts on the
 * checked basket. Release and split failures returned by the backend are shown in an error list
 * window.
 */
using CommonUtil;
using fastJSON;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {

    [Window(View = "stock/sc/sc_pick_basket.html", Style = Style.WS_OVERLAPPED, Title = "分拣筐管理", Width = 900, Height = 600)]
    public class ScPickBasketWindow : BaseWindow<object> {
        /// <summary>
        /// Holds the last error list window opened by release or split; each new failure list
        /// replaces this reference.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Print context fetched once in OnLoad and passed to every PrintOrders call in PrintOrder.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;

        /// <summary>
        /// Stock-out ids gathered for the latest print run; PrintOrder swaps in a fresh list on
        /// each call before filling it.
        /// </summary>
        private List<int> stockoutIdList = new List<int>();

        public ScPickBasketWindow() {
        }

        protected override void OnLoad() {
            // Each list is attached to the same query name that the handlers below later bind it
            // with.
            Q("#sc_pick_basket_list").Xcall("attach", "wms.sc.StockoutScPickBasket.queryBasketBaseInfo");
            Q("#sc_pick_wall_list").Xcall("attach", "wms.sc.StockoutScPickWall.queryEasy");
            Q("#order_detail_list").Xcall("attach", "wms.sc.StockoutScPickBasket.getBasketOrderDetail");
            Q("#goods_detail_list").Xcall("attach", "wms.sc.StockoutScPickBasket.getBasketGoodsDetail");
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_inspection");
        }

        protected override void OnUnload() {
        }
         
        [Click("#btn_search")]
        void OnClickSearch() {
            var warehouseId = Q("#sel_warehouse").IntegerValue;
            // An IntegerValue of 0 means no warehouse is chosen, so the search stops before any
            // query runs.
            if (warehouseId == 0) {
                Alert("请选择仓库"); return;
            }
            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#sc_pick_basket_list").DbPageBind("wms.sc.StockoutScPickBasket.queryBasketBaseInfo", queryParam);
            // The wall query takes only the warehouse id, not the filter bar. If it throws, the
            // wall list is re-attached to its query and the message is shown, while the basket
            // list bound above keeps its new result.
            try{
                Q("#sc_pick_wall_list").DbBind("wms.sc.StockoutScPickWall.queryEasy", warehouseId);
            }catch(Exception e){
                Q("#sc_pick_wall_list").Xcall("attach", "wms.sc.StockoutScPickWall.queryEasy");
                Alert(e.Message);
            }
        }
        [Click("#btn_sorting_summary")]
        void OnClickSummary() {
            // Each wall action starts from the checked wall row; with none checked, an
            // AlertException aborts the handler before any call.
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            if (currRow == null) {
                throw new AlertException("请选择右侧分拣墙");
            }
            var wallId = currRow.RecId();

            // Opens the summary dialog modally with the wall id as its argument; its return value
            // is not used.
            this.DoModal<ScPickSummaryWindow, int>(null, wallId);
        }

        [Click("#btn_release_wall")]
        void OnClickReleaseWall() {
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            if (currRow == null) {
                throw new AlertException("请选择右侧分拣墙");
            }
            var wallId = currRow.RecId();

            // The release call returns the failed orders; each row is read through the no and
            // error keys named in the error window's head.
            var errorList = (IList)LorreZo.Model.DB.Call("wms.sc.StockoutScPickWall.releaseWall", wallId);
            if (errorList != null && errorList.Count > 0) {
                errorWin = ErrorListWindow.Show(
                    this,
                    new ErrorListParams() {
                        Title = "释放墙失败列表",
                        Head = new TupleList() {
                            { "no", "订单编号" },
                            { "error", "错误原因" },
                        },
                        Rows = errorList
                    }
                );
            }

            // The basket list is refreshed and the completion alert shown even when some orders
            // failed, so the error window and the alert can both appear.
            Q("#sc_pick_basket_list").DbRefresh();
            Alert("分拣墙释放完成");
        }

        [Click("#btn_refresh")]
        void OnClickRefresh() {
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            if (currRow == null) {
                throw new AlertException("请选择右侧分拣墙");
            }
            var wallId = currRow.RecId();

            // Unlike release, this call's result is not inspected; only the basket list is
            // refreshed afterwards.
            DB.Call("wms.sc.StockoutScPickWall.clearWallException", wallId);

            Q("#sc_pick_basket_list").DbRefresh();
            Alert("分拣墙刷新完成");
        }

        [ClickTR("#sc_pick_wall_list > tr:not(.header)")]
        void OnClickWallList() {
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            if (currRow == null) {return;}

            var wallId = currRow.RecId();

            var queryParam = this.ToQueryParam(".flat_bar");
            // The current filter bar is reused with wall_id added, so the basket list shows only
            // the clicked wall's baskets under the same filters.
            queryParam["wall_id"] = wallId;
            Q("#sc_pick_basket_list").DbPageBind("wms.sc.StockoutScPickBasket.queryBasketBaseInfo", queryParam);
        }

        [ClickTR("#sc_pick_basket_list > tr:not(.header)")]
        void OnClickOrderList1() {
            var currRow = Q("#sc_pick_basket_list > tr:checked");
            if (currRow == null) {return;}

            var basketId = currRow.RecId();
            var queryParam = this.ToQueryParam(".flat_bar");
            queryParam["basket_id"] = basketId;
            // Both detail lists are bound with the basket id alone, so the filter bar does not
            // affect them.
            Q("#order_detail_list").DbBind("wms.sc.StockoutScPickBasket.getBasketOrderDetail", basketId);
            Q("#goods_detail_list").DbBind("wms.sc.StockoutScPickBasket.getBasketGoodsDetail", basketId);
        }

        [Click("#btn_split")]
        void OnClickOrderSplit() {
            var currRow = Q("#sc_pick_basket_list > tr:checked");
            if (currRow == null) {
                throw new AlertException("请选择分拣筐");
            }
            var basketId = currRow.RecId();

            // Split failures are listed the same way as release failures, and the completion alert
            // follows either way.
            var errorList = (IList)LorreZo.Model.DB.Call("wms.sc.StockoutScPickBasket.splitBasketSalesTrade", basketId);
            if (errorList != null && errorList.Count > 0) {
                errorWin = ErrorListWindow.Show(
                    this,
                    new ErrorListParams() {
                        Title = "拆分失败列表",
                        Head = new TupleList() {
                            { "no", "订单编号" },
                            { "error", "错误原因" },
                        },
                        Rows = errorList
                    }
                );
            }
            Alert("订单拆分完成");
        }

        [Click("#btn_print")]
        void OnClickPrint() {
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            if (currRow == null) {
                throw new AlertException("请选择右侧分拣墙");
            }
            var wallId = currRow.RecId();

            PrintOrder(wallId);
        }

        /// <summary>
        /// Prints a wall's logistics orders grouped by logistics id. It fetches the printable
        /// stock-out ids, maps each one to its logistics id and asks before reprinting. Printing is
        /// then deferred so that each group goes through its own PrintOrders call and is marked
        /// printed only when that call returns no error.
        /// </summary>
        void PrintOrder(int wallId) {
            // 1.选择分拣墙子订单集合
            stockoutIdList = new List<int>();
            var stockoutList = (IList)DB.Call("wms.sc.StockoutScPickWall.getPrintOrder", wallId);
            // The foreach casts each element of the result to int; an empty result raises an alert
            // before any grouping or printing.
            foreach(int stockoutId in stockoutList){
                stockoutIdList.Add(stockoutId);
            }
            if(stockoutIdList.Count == 0) {
                throw new AlertException("无可打印的物流单"); 
            }

            // 2.分组，同一物流的组成组
            var orderList = (IList<object>)DB.Call("wms.stockout.Sales.getMultiLogisticsMap", stockoutIdList);
            
            var logisticsToOrderMap = new Dictionary<int, List<int>>();

            // Groups stock-out ids by logistics id, keeping query order within each group. For
            // example, rows (10, 5), (11, 7), (12, 5) as (rec_id, logistics_id) give {5: [10, 12],
            // 7: [11]}.
            foreach (IDictionary<string, object> row in orderList) {
                int stockoutId = row["rec_id"].ToInteger();
                int logisticsId = row["logistics_id"].ToInteger();
                List<int> listOrders;
                if (!logisticsToOrderMap.ContainsKey(logisticsId)) {
                    listOrders = new List<int>();
                    logisticsToOrderMap[logisticsId] = listOrders;
                } else {
                    listOrders = logisticsToOrderMap[logisticsId];
                }
                listOrders.Add(stockoutId);
            }

            // 已经打印的提醒重复打印
            var isAllPrinted = (bool)DB.Call("wms.stockout.Sales.isAllLogisticsOrder", stockoutIdList);
            // When the backend returns true, the user must confirm; declining ends the run with
            // nothing printed or marked.
            if (isAllPrinted && !Confirm("存在已经打印的物流单，是否重复打印？")) {
                return;
            }


            // 3.差异化打印
            Window.SetTimeout(() => {
                // Printing runs from a timer callback after this handler returns. Each group is
                // printed and marked on its own, so a failing group raises an alert and the loop
                // carries on with the next one.
                foreach (var entry in logisticsToOrderMap) {
                    var logisticsId = entry.Key;
                    var soList = entry.Value;
                    var errorMsg = BatchPrintUtils.PrintOrders(this, printContext, true, 1, new BatchPrintUtils.SomeStockoutAdapter(soList, logisticsId), new BatchPrintUtils.MultiLogisticsPrintDataFetchAdapter());

                    // A null error message means the group printed; only then are its stock-outs
                    // marked.
                    if (errorMsg == null) {
                        int flag = 0;
                        flag |= 2; //标记已经打印物流单
                        DB.Exec("wms.stockout.Sales.markPrinted", soList, flag, 1, 0);
                    } else {
                        Alert("打印失败:" + errorMsg);
                    }
                }
            },1);
        }
    }
}
