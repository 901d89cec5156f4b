/*
 * Shows the missing-validation trade rows in #trade_list, loaded through the
 * wms.stockout.Sales.getMissingValidationData binding. Delete and print remove rows both on the
 * server and in the view. Clean wipes all server data and then the view. Printing groups the
 * checked rows by logistics id, prints each group through BatchPrintUtils with the context fetched
 * in OnLoad, and removes a group's rows and server data only if its print succeeded. The
 * scanner-list modal receives this window's args.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 漏扫验货统计
    /// </summary>
    [Window(
        View = "stock/stock_sales/missing_validation.html",
        Title = "漏单数据统计",
        Style = Style.WS_OVERLAPPED,
        Width = 960,
        Height = 640
    )]
    class StockSalesMissingValidationWindow : BaseWindow<MissingValidation>
    {
        /// <summary>
        /// Fetched once in OnLoad under the key identical_goods_print, and used by every print run.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;

        [Bind("#trade_list")]
        private Element tradeList = null;

        protected override void OnLoad()
        {
            this.Maximize();
            this.OnClickRefreshList();
            printContext = BatchPrintUtils.BatchPrintContext.getRef("identical_goods_print");
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Q returns null when no row is checked, which stops the delete before any server
            // call.
            if (this.Q("#trade_list >tr:checked") == null)
            {
                Alert("请选择需要删除的单据", false, "仓储管理系统");
                return;
            }

            List<string> needDeleteLogistics = new List<string>();
            // Collects the logistics_no of each checked data row, sends them with origin
            // LogisticsNO, and then removes the same checked rows from the view.
            this.tradeList.ForEach(trade =>
            {
                needDeleteLogistics.Add(trade.Field("logistics_no").StringValue);
            }, "tr:not(.header):checked");

            DB.Call("wms.stockout.Sales.deleteMissingValidationDataByLogisticsNo", needDeleteLogistics, (int)StockOutOriginEnum.LogisticsNO);

            this.tradeList.A(":root > tr:checked").ForEach(e =>
            {
                e.Destroy();
            });
        }

        [Click("#btn_clean")]
        private void OnClickClean()
        {
            // Server data is cleaned without arguments, and then the whole list is cleared locally
            // without reloading.
            DB.Call("wms.stockout.Sales.cleanMissingValidationData");
            this.tradeList.ListViewClear();
        }

        [Click("#btn_history_data")]
        private void OnClickHistoryData()
        {
            var args = new Dictionary<string, string>();

            // Same query as refresh, but without the isnowdate key.
            this.Q("#trade_list").DbBind("wms.stockout.Sales.getMissingValidationData", args);
        }

        [Click("#btn_refresh")]
        private void OnClickRefreshList()
        {
            var args = new Dictionary<string, string>();
            // Only the presence of the key is set here; it is what separates this query from the
            // history button's.
            args["isnowdate"] = String.Empty;

            this.Q("#trade_list").DbBind("wms.stockout.Sales.getMissingValidationData", args);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#trade_list", true);
        }

        [Click("#btn_barcode_scanner_list")]
        private void OnClickMissingStatistics()
        {
            // Passes this window's args, so the scanner list opens with the same
            // openMissingValidation flag.
            DoModal<StockSalesBarcodeScannerUsbComList, MissingValidation>(null, args);
        }

        [Click("#btn_print")]
        private void OnClickPrint()
        {
            // Maps each logistics_id to the stockout ids of the checked rows that carry it; each
            // key becomes one print job.
            Dictionary <int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            if (this.Q("#trade_list >tr:checked") == null)
            {
                Alert("请选择需要打印的单据", false, "仓储管理系统");
                return;
            }

            //根据第一个单据的分拣汇总ID设定所有的打印任务条件
            var pickListNo = this.Q("#trade_list >tr:checked").Field("picklist_no").StringValue;
            bool isMixture = false;
            List<string> needDeleteStockoutId = new List<string>();
            // Every checked row's picklist_no is compared with the first checked row's, and a
            // mismatch sets isMixture and skips that row. Example: pick lists A, A, B set
            // isMixture, and nothing is printed.
            this.tradeList.ForEach(trade =>
            {
                var pickListNoTemp = trade.Field("picklist_no").StringValue;
                if (!pickListNoTemp.Equals(pickListNo))
                {
                    isMixture = true;
                    return;
                }
                // Rows without these data values default to 0, so they group together under
                // logistics id 0.
                int stockoutId = trade.GetData("stockout_id", 0);
                int logisticsId = trade.GetData("logistics_id", 0);
                needDeleteStockoutId.Add(stockoutId.ToString());
                List<int> stockoutList;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    stockoutList = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, stockoutList);
                }
                else
                {
                    stockoutList = logistics2Stockout2Map[logisticsId];
                }

                stockoutList.Add(stockoutId);

            }, "tr:not(.header):checked");

            if (isMixture)
            {
                Alert("所选单据分拣波次不一致", false, "仓储管理系统");
                return;
            }

            // Guards against the case where no checked data row was collected, even though a
            // checked row was found above.
            if (logistics2Stockout2Map.Count == 0)
            {
                Alert("请选择需要打印的单据", false, "仓储管理系统");
                return;
            }

            // Printing is scheduled through Window.SetTimeout rather than run inline in the click
            // handler.
            Window.SetTimeout(() =>
            {
                foreach (KeyValuePair<int, List<int>> item in logistics2Stockout2Map)
                {

                    int logisticsNo = item.Key;
                    List<int> stockoutList = item.Value;

                    // One print call per logistics group, with an adapter built from that group's
                    // stockout ids, the logistics id and the list; a non-null return is the error
                    // text.
                    string printErrorMessage = BatchPrintUtils.PrintAllOrders(this, printContext, true, 1, 
                                              new BatchPrintUtils.SomeStockoutAdapter(stockoutList, logisticsNo, tradeList), 
                                              null, false, true, String.Empty, 0, 0, 0);
                    if (printErrorMessage != null)
                    {
                        Alert(printErrorMessage, false, "仓储管理系统");
                        // A failed group keeps its rows and server data, and the remaining groups
                        // still print.
                        continue;
                    }
                    // After each successful group, only that group's checked rows and stockout ids
                    // are removed.
                    this.tradeList.A(":root > tr:checked").ForEach(e =>
                    {
                        // A row must match both the logistics id and one of the group's stockout
                        // ids, so checked rows from other groups stay in the list.
                        if (e.GetData("logistics_id", 0) == logisticsNo && stockoutList.Contains(e.GetData("stockout_id", 0)))
                        {
                            e.Destroy();
                        }
                    });
                    // Server data is deleted by that group's stockout ids, converted to strings.
                    DB.Call("wms.stockout.Sales.deleteMissingValidationDataByStockOutId", stockoutList.ConvertAll(id => id.ToString()));

                }

            }, 1, false);
        }
    }

    /// <summary>
    /// 出库单的查找来源: 漏单数据按物流单号删除时送出
    /// </summary>
    enum StockOutOriginEnum
    {
        /// <summary>
        /// Sent as the origin argument when the delete button removes data by logistics number.
        /// </summary>
        LogisticsNO = 1
    }
}
