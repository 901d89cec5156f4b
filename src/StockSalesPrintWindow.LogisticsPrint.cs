/*
 * Adds the logistics-label and delivery-note print actions to the stock sales print window. Each
 * action validates the selection and configuration, then groups the selected stockout records by
 * warehouse and by logistics id. OnPrintMcOrders then prints those groups directly, merging
 * records that share a parent logistics number. OnPrintOrders first ensures each warehouse has a
 * print batch, creating one through CreateBatch and re-reading its rows when none exists, and then
 * hands the maps to PrintOrdersMix. OnPrintLogisticsOrdersSequence follows the same batch rule for
 * a single warehouse and prints in sequence through BatchPrintUtils.
 */
using CommonUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using System.Linq;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;

namespace LorreZo.Control
{
    internal partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Prints logistics labels for the selected sales stockouts in one pass per warehouse and
        /// logistics id. It optionally puts the records containing a chosen spec first, and
        /// otherwise merges records by parent logistics number. After each group it marks the
        /// stockouts printed and records a print batch.
        /// </summary>
        [Command("#mnu_print_mclogistics"), Click("#mnu_print_mclogistics")]
        void OnPrintMcOrders(Element btn)
        {
            // Both switches come from the server config, and only the value 1 counts as on; the
            // spec-based ordering and the single-warehouse rule below apply only when both are on.
            bool allocLogisticSpecSwitch = (DB.Cfg.Get("alloc_logistics_spec_switch", 0) == 1);
            bool stockoutPrintWithSpec = (DB.Cfg.Get("stockout_print_with_spec", 0) == 1);

            // With both switches on, a false result from getWarehouseId(false) stops the action
            // before any order is read.
            if (allocLogisticSpecSwitch && stockoutPrintWithSpec && !getWarehouseId(false))
            {
                Alert("开启子母单聚合打印功能，禁止选中多个仓库！请单选重试");
                return;
            }

            var isSales = 1;
            // The value 1 passed here is the same print-type value OnPrintOrders uses for
            // logistics labels; a null result means the selection was rejected, and nothing is
            // done.
            var selectOrders = GetSelectedOrdersForMixPrint(isSales);
            if (selectOrders == null)
            {
                return;
            }
            List<int> stockoutIds = selectOrders.stockoutIdSet.ToList();
            var breakOperation = false;
            // The server reports whether any of these stockouts already has a printed logistics
            // label; the user must confirm before they are printed again.
            var is_print = (bool)DB.Call("wms.stockout.Sales.isAllLogisticsOrder", new Object[] { stockoutIds });
            if (is_print && !Confirm("存在已经打印的物流单，是否重复打印？"))
            {
                breakOperation = true;
            }
            if (breakOperation)
            {
                return;
            }

            // A value of 0 means no spec was chosen, for example when the dialog is cancelled, and
            // the merge-by-parent path is then used instead of the spec sort.
            int selectedSpecId = 0;
            if (allocLogisticSpecSwitch && stockoutPrintWithSpec)
            {
                SelectInput selectInput = new SelectInput
                {
                    heighTitle = "聚合打印",
                    Title = "请选择聚合打印单品:",
                    BindSQL = "wms.stockout.Sales.getLogisticsSpec",
                    Value = 0,
                    BindArgs = new Object[] { stockoutIds }
                };
                if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { selectInput }) == IDOK)
                {
                    selectedSpecId = selectInput.Value;
                }
            }

            // Shared by the preview window and the print path, so both load the same data. The
            // fields mask of the template limits the columns fetched, and the last argument is 2
            // in free-print mode and 0 otherwise. The third parameter is not used.
            System.Func<Object, List<int>, Object, List<PrintData>> fGetPrintData = delegate(Object template, List<int> orderIds, Object ext)
            {
                var fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);

                return PrintHelper.ListMapToPrintData(
                    (IList)DB.Call("wms.stockout.Sales.getAllLogisticsPrintData", orderIds, fieldsMask, false, (isFreePrint ? 2 : 0)),
                    null
                );
            };
            var warehouse2logistics2StockoutMap = selectOrders.warehouse2logistics2StockoutMap;
            foreach (KeyValuePair<int, Dictionary<int, List<int>>> warehoues2logistics2StockoutMap in warehouse2logistics2StockoutMap)
            {
                int warehouseId = warehoues2logistics2StockoutMap.Key;
                var logistics2StockoutMap = warehoues2logistics2StockoutMap.Value;
                // Holds one print setting per logistics id for this warehouse. All settings are
                // gathered before anything is printed, so the user answers every setting dialog
                // first.
                var cfgCacheLocal = new Dictionary<int, PrintOrderCfg>();
                foreach (KeyValuePair<int, List<int>> logistics2StockouIdMap in logistics2StockoutMap)
                {
                    if (cfgCacheLocal.ContainsKey(logistics2StockouIdMap.Key))
                    {
                        continue;
                    }
                    var printCfg = StockSalesPrintSettingWindow.Get(this, 2, logistics2StockouIdMap.Key, true, false, false);
                    if (printCfg == null)
                    {
                        // Cancelling leaves the whole handler, including the final list refresh,
                        // while groups of warehouses handled earlier stay printed.
                        return; // 用户取消或失败
                    }
                    cfgCacheLocal.Add(logistics2StockouIdMap.Key, printCfg);
                }
                foreach (KeyValuePair<int, List<int>> logistics2StockouIdMap in logistics2StockoutMap)
                {
                    var logistic = logistics2StockouIdMap.Key;
                    var printOrderIdList = logistics2StockouIdMap.Value;
                    var printCfg = cfgCacheLocal[logistic];
                    switch (printCfg.Action)
                    {
                        // Preview works only with local templates. A result of 1 from the preview
                        // window falls through to print; any other result skips this logistics
                        // group without printing or marking it.
                        case "preview":
                            if (printCfg.TemplateType != PrintTemplateType.LOCAL)
                            {
                                throw new AlertException("第三方打印暂不支持预览");
                            }
                            if (BaseWindow<Object>.DoModal<PrintPreviewWindow, PrintPreviewParams>(this, null, new PrintPreviewParams
                                {
                                    TemplateId = printCfg.TemplateId.ToInteger(),
                                    Orders = printOrderIdList,
                                    More = true,
                                    PrepareTemplate = templates.PrepareTemplate,
                                    GetPrintData = fGetPrintData
                                }) != 1)
                            {
                                break;
                            }
                            goto case "print";
                        case "print":
                            var template = templates.Get(printCfg.TemplateType, printCfg.TemplateId, printCfg.PrinterName);
                            var printDataList = fGetPrintData(template, printOrderIdList, null);
                            // The default is a single chunk that covers every record, and the
                            // spec-sort branch keeps it; the merge branch replaces it with one
                            // count per parent group.
                            var incorporatingList = new List<int>() { printDataList.Count };
                            if (allocLogisticSpecSwitch && stockoutPrintWithSpec && selectedSpecId != 0)
                            {
                                printDataList = SortPrintDataList(printDataList, selectedSpecId);
                            }
                            else
                            {
                                incorporatingList = incorporateSubParentPrintDataList(printDataList); //聚合子母单
                            }
                            // Runs after the list has been reordered, so whatever sequence it
                            // assigns follows the order in which the records will be printed.
                            PrintTemplate.CalLogisticsSeq(printDataList, -1, 0);

                            // Cuts the list into consecutive chunks by the counts, one SimplePrint
                            // call per chunk. With counts {2,1}, records 0–1 go out in the first
                            // call and record 2 in the second. This works only because the counts
                            // follow the list order.
                            int skipCount = 0;
                            foreach (int takeCount in incorporatingList)
                            {
                                var printData = printDataList.Skip(skipCount).Take(takeCount).ToList();
                                BatchPrintUtils.SimplePrint(printCfg.PrinterName, template, "打印子母单", printData, 1);
                                skipCount += takeCount;
                            }

                            // On any exception the same marking call is issued once more; a second
                            // failure propagates and skips the batch record and the refresh for
                            // this group.
                            try
                            {
                                DB.Exec("wms.stockout.Sales.markstockOutPrinted", printOrderIdList);
                            }
                            catch
                            {
                                DB.Exec("wms.stockout.Sales.markstockOutPrinted", printOrderIdList);
                            }
                            // The batch is recorded per warehouse and logistics id, and only for
                            // groups that reached this point.
                            DB.Exec("wms.stockout.Sales.createPrintBatch", printOrderIdList, warehouseId, logistic);
                            RefreshSelectedTradesForPrint(printOrderIdList);
                            Alert("打印完成");
                            break;
                    }
                }
            }
            // Runs only when every warehouse finished without an early return or exception.
            Q("#logistics_list").DbRefresh();
        }

        /// <summary>
        /// 聚合子母单,按parent_logistics_no分组
        /// </summary>
        private static List<int> incorporateSubParentPrintDataList(List<PrintData> printDataList)
        {
            // Records without parent_logistics_no fall back to the empty string, so all of them
            // form one shared group.
            var subParentMap = new Dictionary<string, List<PrintData>>();
            foreach (PrintData printData in printDataList)
            {
                var parentLogisticsNo = printData.Order.GetValue("parent_logistics_no", string.Empty).ToString();
                if (!subParentMap.ContainsKey(parentLogisticsNo))
                    subParentMap.Add(parentLogisticsNo, new List<PrintData>());
                subParentMap[parentLogisticsNo].Add(printData);
            }

            // The caller's list is rebuilt in place, so the caller sees the grouped order without
            // taking a new list. The counts are added in the same pass, which keeps them aligned
            // with the list. For parents A, B, A, the two A records end up next to each other with
            // counts such as {2,1}.
            printDataList.Clear();
            var incorporatingList = new List<int>();
            subParentMap.Values.ForEach(submaps =>
            {
                printDataList.AddRange(submaps);
                incorporatingList.Add(submaps.Count);
            });
            return incorporatingList;
        }

        /// <summary>
        /// 含指定单品的订单排在前面
        /// </summary>
        private static List<PrintData> SortPrintDataList(List<PrintData> printDataList, int printSpecId)
        {
            // A stable partition: the relative order inside each half is kept.
            var specPrintDataList = new List<PrintData>();
            var nonSpecPrintDataList = new List<PrintData>();
            foreach (PrintData printData in printDataList)
            {
                var details = printData.Tables["details"];
                var hasSpec = false;
                // A record with no details table, or an empty one, counts as not containing the
                // spec and goes to the second half.
                if (null != details && details.Count > 0)
                {
                    foreach (var detail in details)
                    {
                        // spec_id is unboxed as an int, so each detail row must hold an int value
                        // there.
                        if (printSpecId == (int)detail["spec_id"])
                        {
                            hasSpec = true;
                            break;
                        }
                    }
                }
                if (hasSpec)
                    specPrintDataList.Add(printData);
                else
                    nonSpecPrintDataList.Add(printData);
            }
            // Builds a new list, so the caller's list is left in its old order and the result must
            // be taken from the return value.
            printDataList = new List<PrintData>(specPrintDataList);
            printDataList.AddRange(nonSpecPrintDataList);
            // Renumbers order_seq from 1 in the new order. For records X (no spec), Y and Z
            // (spec), the result is Y=1, Z=2, X=3.
            int orderSeq = 0;
            foreach (PrintData printData in printDataList)
            {
                printData.Order["order_seq"] = ++orderSeq;
            }
            return printDataList;
        }

        /// <summary>
        /// 顺序打印快递单
        /// </summary>
        [Click("#btn_print_logistics_sequence")]
        void OnPrintLogisticsOrdersSequence(Element btn)
        {
            // Sequence printing is limited to one warehouse, checked both by getWarehouseId here
            // and by the warehouse set of the selection below.
            if (!getWarehouseId(false))
            {
                Alert("顺序打印暂不支持多仓打印。");
                return;
            }
            var selectOrders = GetSelectedOrdersForMixPrint(1);
            if (selectOrders == null)
            {
                return;
            }
            if (selectOrders.warehouseIdSet.Count > 1)
            {
                Alert("顺序打印暂不支持多仓打印。");
                return;
            }
            int warehouseId = selectOrders.warehouseIdSet.First();
            // Only the first batch number of the selection is checked. A blank one means the
            // records have no batch yet, so a batch is created first; a null or empty return from
            // CreateBatch ends the action.
            string batchNo = selectOrders.batchNoSet.First();
            if (batchNo.Trim().Length == 0)
            {
                batchNo = CreateBatch(selectOrders, 0, isFreePrint, warehouseId);
                if (string.IsNullOrEmpty(batchNo))
                {
                    return;
                }
            }
            var tradeIds = tradeList.SelectedRowsId();
            var stockoutIds = selectOrders.logisticsIdSet;
            var orderMask = (isFreePrint) ? 2 : 0;
            // A null return means success; any other value is a message for the user, and the list
            // is then left as it is.
            var errorMsg = BatchPrintUtils.PrintLogisticsOrdersOnSequence(
                this, tradeIds, stockoutIds, printContext, orderMask, stockoutZoneId, 1, tradeIds.Count, false, 0
            );
            if (errorMsg != null)
            {
                Alert(errorMsg);
                return;
            }
            // isRefresh decides between updating the list from the server or in place and
            // refreshing only the printed trades. With isRefreshPrintTip also set, the printed
            // rows are removed locally and the sequence column is renumbered by the page script
            // "fix_seq" instead of a full reload.
            if (isRefresh)
            {
                if (isRefreshPrintTip)
                {
                    foreach (int tradeId in tradeIds)
                    {
                        //删除该行(不取消选中状态)
                        Q("#trade_list").A(string.Format("tr[rec_id={0}]", tradeId)).ForEach(tr =>
                        {
                            tr.Destroy(false, false);
                        });
                    }
                    Q("#trade_list").Update(true).Xcall("fix_seq");
                }
                else
                {
                    Q("#trade_list").DbRefresh();
                }
            }
            else
            {
                RefreshSelectedTradesForPrint(tradeIds);
            }
        }

        /// <summary>
        /// The ids are logistics ids (OnPrintOrders passes logisticsIdSet). The reminder dialog
        /// opens only when the balance check returns at least one row, and it receives them under
        /// the key "list".
        /// </summary>
        public void waybillBalanceReminderBeforePrinting(HashSet<int> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            var balanceList = RemindBeforeLogisticsPrint.checkWaybillBalance(ids);
            if (balanceList == null || balanceList.Count == 0)
            {
                return;
            }
            IDictionary<string, Object> remindArgs = new Dictionary<string, Object>();
            remindArgs.Add("list", balanceList);
            DoModal<RemindBeforeLogisticsPrint, IDictionary<string, Object>>(null, remindArgs);
        }

        /// <summary>
        /// Works only while stockPrintSkipBlock is set. It sends the record ids of the checked,
        /// visible rows to the server and shows the blocked ones in an error list. Rows whose
        /// record id matches a returned order_id then get their STATE_CHECKED state changed, which
        /// adjusts the selection before it is read.
        /// </summary>
        void OnStockPrintSkip()
        {
            if (stockPrintSkipBlock)
            {
                var unSelectIdList = new List<int>();
                var stockoutList = new List<int>();
                tradeList.ForEach(element =>
                {
                    int stockoutId = element.RecId();
                    stockoutList.Add(stockoutId);
                }, ":root > tr:checked:not([hidden])");
                // Nothing checked means nothing to ask the server about.
                if (stockoutList.Count <= 0)
                {
                    return;
                }
                var blockList = (IList)DB.Call("wms.stockout.Sales.stockPrintSkipBlockList", stockoutList);
                if (blockList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "问题订单列表",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }, { "error", "错误原因" } },
                        Rows = blockList
                    });
                    foreach (Object item in blockList)
                    {
                        var row = (IDictionary<string, Object>)item;
                        int orderId = (int)row["order_id"];
                        unSelectIdList.Add(orderId);
                    }
                    tradeList.ForEach(element =>
                    {
                        if (unSelectIdList.Contains(element.RecId()))
                        {
                            element.SetState(default(ElementState), ElementState.STATE_CHECKED, true);
                        }
                    }, ":root > tr:checked:not([hidden])");
                }
            }
        }

        [Click("#btn_print_logistics_mix,#btn_print_sendbill_mix"), Command("#mnu_print_logistics,#mnu_print_sendbill"), MouseClick("#btn_print_logistics_mix_more,#btn_print_sendbill_mix_more")]
        void OnPrintOrders(Element btn)
        {
            // When the print helper option is on and the multi-warehouse check in the local config
            // is on (the default), a false result from getWarehouseId(false) stops the action.
            bool useNorvitoPrintHelp = PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false);
            if (useNorvitoPrintHelp)
            {
                bool multiWarehouseCheck = LDB.Cfg.Get("norvito_print_help_sequence_multi_warehouse_check", true);
                if (multiWarehouseCheck && !getWarehouseId(false))
                {
                    Alert("星辰打印助手顺序打印暂不支持多仓打印。");
                    return;
                }
            }
            // Type 1 is logistics labels and type 2 is delivery notes, chosen from the clicked
            // element. Any sendbill button or menu item selects type 2.
            int printType = 1;
            if (btn.Test("#btn_print_sendbill_mix") || btn.Test("#mnu_print_sendbill") || btn.Test("#btn_print_sendbill_mix_more") || btn.Test("#btn_print_sendbill_preview_mix"))
            {
                printType = 2;
            }
            // Runs before the selection is read, so any change it makes to the checked rows is
            // already in place.
            OnStockPrintSkip();
            var result = GetSelectedOrdersForMixPrint(printType);
            if (result == null)
            {
                return;
            }
            // Opens the settings window for the logistics menu item only when the config value is
            // 1. The print context is cleared afterwards so that settings changed there are not
            // served from the cache.
            if (btn.Test("#mnu_print_logistics") && DB.Cfg.Get("templete_setting_logistic_before_print", 0) == 1)
            {
                var settingParams = new StockoutSalesPostPrintSettingParams();
                settingParams.picklist = "stockout_print_smurfs";
                settingParams.sendbill = "stockout_print_smurfs";
                settingParams.logisticsIds = result.logisticsIdSet.ToList();
                DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, settingParams);
                printContext.Clear();
            }
            if (printType == 1)
            {
                waybillBalanceReminderBeforePrinting(result.logisticsIdSet);
                if (btn.Test("#btn_print_logistics_mix_more") && result.logisticsIdSet.Count > 1)
                {
                    Alert("切换打印机时只能选择单一物流");
                    return;
                }
                // Every logistics id needs a template id stored under a key built from its
                // template type and id, for example "print_temp_logistics_" + type name + "_12"
                // for logistics 12. A missing or empty value stops the print with an alert.
                foreach (int logisticsId in result.logisticsIdSet)
                {
                    var templateType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                    string templateKey = "print_temp_logistics_" + BatchPrintUtils.GetNameFromType(templateType, false) + "_" + logisticsId;
                    string templateId = (string)LDB.Cfg[templateKey];
                    if (string.IsNullOrEmpty(templateId))
                    {
                        throw new AlertException("请使用'打单配置'设置物流单模板");
                    }
                }
            }
            else
            {
                // Delivery notes need a configured printer and a local template that can be loaded
                // from the cache; either one missing stops the print.
                var sendbillPrinter = printContext.SendbillTemplatePrinter;
                if (sendbillPrinter == null)
                {
                    throw new AlertException("请正确设置发货单打印机和打印模板");
                }
                var sendbillTemplate = (PrintTemplate)printContext.SendbillTemplateCache.Get(PrintTemplateType.LOCAL, sendbillPrinter.TemplateId, sendbillPrinter.PrinterName);
                if (sendbillTemplate == null)
                {
                    throw new AlertException("请正确设置发货单打印机和打印模板");
                }
            }
            var warehouse2logistics2StockoutMap = new Dictionary<int, Dictionary<int, List<int>>>();
            var warehouseIds = new List<int>();
            warehouseIds.AddRange(result.warehouse2logistics2StockoutMap.Keys);
            foreach (int warehouseId in warehouseIds)
            {
                var logistics2StockoutMap = result.warehouse2logistics2StockoutMap[warehouseId];
                // The "more" logistics button picks a printer for one logistics id, rebinds
                // printContext to a new "stockout_print" reference, and on a preview action hands
                // over to previewPrintMix and returns.
                if (btn.Test("#btn_print_logistics_mix_more"))
                {
                    if (logistics2StockoutMap.Count > 1)
                    {
                        Alert("切换打印机时只能选择单一物流");
                        return;
                    }
                    var logisticsCfg = StockSalesPrintSettingWindow.Get(this, 2, logistics2StockoutMap.Keys.First(), false, true, false);
                    if (logisticsCfg == null)
                    {
                        return;
                    }
                    BatchPrintUtils.BatchPrintContext.releaseRef("stockout_print");
                    printContext = BatchPrintUtils.BatchPrintContext.getRef("stockout_print");
                    if (logisticsCfg.Action.Equals("preview"))
                    {
                        previewPrintMix(Q("#btn_print_logistics_mix"), logisticsCfg);
                        return;
                    }
                }
                if (btn.Test("#btn_print_sendbill_mix_more"))
                {
                    // The sendbill printer and template keys are copied into the stockout print
                    // keys and the context is refreshed before the cancel check, so a cancelled
                    // dialog still leaves the copied values.
                    var sendbillCfg = StockSalesPrintSettingWindow.Get(this, 1, 0, false, false, false);
                    LDB.Cfg["stockout_print_printer"] = LDB.Cfg["print_printer_sendbill"];
                    LDB.Cfg["stockout_print_template"] = LDB.Cfg["print_temp_sendbill"];
                    printContext.RefreshSendbillTemplatePrinter();
                    if (sendbillCfg == null)
                    {
                        return;
                    }
                    if (sendbillCfg.Action.Equals("preview"))
                    {
                        previewPrintMix(Q("#btn_print_sendbill_preview_mix"), sendbillCfg);
                        return;
                    }
                }
                var warehouse2BatchNoSet = result.warehouse2BatchNoSet;
                var batchNoSet = warehouse2BatchNoSet[warehouseId];
                // A blank first batch number means this warehouse has no batch yet. A new batch is
                // then made in the order of warehouse2StockoutId, and its rows are re-read to
                // rebuild the map from logistics id to stockout ids.
                string batchNo = batchNoSet.First();
                if (batchNo.Trim().Length == 0)
                {
                    var sequenceList = result.warehouse2StockoutId[warehouseId];
                    batchNo = CreateBatch(result, 0, isFreePrint, warehouseId, sequenceList);
                    if (!string.IsNullOrEmpty(batchNo))
                    {
                        logistics2StockoutMap = new Dictionary<int, List<int>>();
                        var queryParams = new Dictionary<string, Object>
                        {
                            { "status", 0 },
                            { "batch_no", batchNo },
                            { "warehouse_id", string.Join(",", result.warehouseIdSet.ToArray()) }
                        };
                        LDB.Cfg["sales_print_is_query"] = 1;
                        RowSet trades = DB.Rows("wms.stockout.Sales.query", queryParams);
                        // Recreated for each warehouse that needs a new batch, so after the loop
                        // it holds only the rows of the last such warehouse.
                        result.sequenceStockoutList = new List<int>();
                        trades.ForEach(trade =>
                        {
                            int stockoutId = (int)trade.GetValue("stockout_id", 0);
                            int logisticsId = (int)trade.GetValue("logistics_id", 0);
                            List<int> stockoutList;
                            if (!logistics2StockoutMap.ContainsKey(logisticsId))
                            {
                                stockoutList = new List<int>();
                                logistics2StockoutMap.Add(logisticsId, stockoutList);
                            }
                            else
                            {
                                stockoutList = logistics2StockoutMap[logisticsId];
                            }
                            result.sequenceStockoutList.Add(stockoutId);
                            stockoutList.Add(stockoutId);
                        });
                        warehouse2logistics2StockoutMap[warehouseId] = logistics2StockoutMap;
                    }
                    else
                    {
                        // An empty batch number aborts the whole print, including warehouses not
                        // yet handled.
                        return;
                    }
                }
                else
                {
                    // Warehouses that already have a batch keep the grouping from the selection.
                    warehouse2logistics2StockoutMap[warehouseId] = result.warehouse2logistics2StockoutMap[warehouseId];
                }
            }
            var stockoutIds = new List<int>();
            stockoutIds.AddRange(result.stockoutIdSet);
            try
            {
                PrintOrdersMix(warehouse2logistics2StockoutMap, result.logisticsIdSet, printType, isFreePrint ? 2 : 0, stockoutIds, result.sequenceStockoutList);
            }
            catch (AlertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LocalLog.ErrorLog(ex);
                throw new AlertException("未知错误");
            }
        }

        /// <summary>
        /// Creates a print batch for one warehouse of the selection and returns its batch number,
        /// or null when no batch record is found. At least one stockout id is required, since the
        /// lookup reads stockoutIds[0].
        /// </summary>
        public string CreateBatch(SelectOrdersForMixPrint selectOrders, int orderMask, bool isFreePrint, int warehouseId = 0, List<int> sequenceList = null)
        {
            // A selection that spans several warehouses must name one. With exactly one warehouse
            // and warehouseId 0, that warehouse is used.
            if (selectOrders.warehouse2logistics2StockoutMap.Keys.Count > 1 && warehouseId == 0)
            {
                throw new AlertException("请指定单个仓库重试");
            }
            if (warehouseId == 0 && selectOrders.warehouse2logistics2StockoutMap.Keys.Count == 1)
            {
                warehouseId = selectOrders.warehouse2logistics2StockoutMap.Keys.First();
            }
            string batchNo = string.Empty;
            var stockoutIds = new List<int>();
            int logisticsId = 0;
            var logistics2StockoutMap = selectOrders.warehouse2logistics2StockoutMap[warehouseId];
            // A logistics id is passed only when the warehouse holds a single logistics group;
            // otherwise 0 goes to the server.
            if (logistics2StockoutMap.Count == 1)
            {
                logisticsId = logistics2StockoutMap.First().Key;
            }
            foreach (KeyValuePair<int, List<int>> logistics2StockoutIds in logistics2StockoutMap)
            {
                stockoutIds.AddRange(logistics2StockoutIds.Value);
            }
            // The warehouse sent to the server comes from findOnlyOneWarehouse, using the field
            // warehouseId and the flattened stockout ids, not from the warehouseId parameter.
            int onlyWarehouseId = findOnlyOneWarehouse(this.warehouseId, stockoutIds);
            IList errorList = null;
            // With the sequence config on and a sequence list given, the batch follows that list's
            // order; otherwise it follows the grouping order of the map.
            if (DB.Cfg.Get("stockout_make_print_batch_sequence", false) && sequenceList != null)
            {
                errorList = (IList)DB.Call("wms.stockout.Sales.makePrintBatch", onlyWarehouseId, sequenceList, 0, orderMask, logisticsId, stockoutZoneId, false, isFreePrint);
            }
            else
            {
                errorList = (IList)DB.Call("wms.stockout.Sales.makePrintBatch", onlyWarehouseId, stockoutIds, 0, orderMask, logisticsId, stockoutZoneId, false, isFreePrint);
            }
            // Problem orders are shown, but creation still goes on, and the batch is looked up
            // anyway.
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "问题订单列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            // The batch is found through the first stockout id. A rec_id of 0 means no batch
            // exists, and the method returns null, which the callers treat as failure.
            Row batch = DB.Row("wms.stockout.Sales.getPrintBatchAdapter", stockoutIds[0]);
            int batchId = batch["rec_id"].ToInteger();
            if (batchId == 0)
            {
                return null;
            }
            batchNo = (string)batch["batch_no"];
            // The new batch is passed to addBatch before its number is returned.
            addBatch(batch);
            return batchNo;
        }
    }
}
