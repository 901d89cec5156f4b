/*
 * Validates print setup and then prints courier labels, delivery notes, pick lists and PDF
 * shipping documents for the orders selected in the stockout list. Each print path reads a
 * selection helper's maps (warehouse → logistics id → stockout ids), checks that a printer and
 * template exist, and passes the ids to the batch print utilities. Pick-list printing first reuses
 * or creates a pick order on the server, and the PDF label path first creates a batch for orders
 * that have none. After printing, the trade list is refreshed according to the window's refresh
 * flags. The key-up handler normalises the pick-list size fields and derives the pick-list count
 * from them.
 */
namespace LorreZo.Control {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    using Htmlayout;

    using LorreZo.Model;
    using LorreZo.Service;

    using CommonUtil;

    internal partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>> {

        /// <summary>
        /// Takes a warehouse → logistics id → stockout id map and a set of logistics ids. With at
        /// most one logistics id, it schedules one deferred print per warehouse. With several ids,
        /// it prints every warehouse synchronously and then refreshes once.
        /// </summary>
        public void PrintOrdersMix(Dictionary<int, Dictionary<int, List<int>>> warehouse2logistics2StockoutMap, HashSet<int> logisticsIdSet, int printMask, int printMode, List<int> selectedStockoutIdList, List<int> sequenceStockoutList = null) {
            // printMask is tested bit by bit, so bit 1 selects courier labels and bit 2 selects
            // delivery notes; a combined mask 3 sets both flags and takes the courier-label
            // branch.
            bool printLogistics = (printMask & 0x1) != 0;
            bool printSendbill = (printMask & 0x2) != 0;
            // Shared by every deferred callback scheduled below, so a later warehouse's refresh
            // also sees the ids gathered by earlier warehouses.
            List<int> allStockoutIds = new List<int>();
            if (logisticsIdSet == null || logisticsIdSet.Count <= 1) {
                if (printLogistics) {
                    // Reads only the first key of each warehouse's inner map, stopping at the
                    // first positive one; e.g. {5:{0:[..]}, 7:{3:[..]}} gives 0 from warehouse 5,
                    // which is not positive, so the search moves on and ends with 3.
                    int logisticsId = 0;
                    foreach (KeyValuePair<int, Dictionary<int, List<int>>> entry in warehouse2logistics2StockoutMap) {
                        Dictionary<int, List<int>> logistics2StockoutMap = entry.Value;
                        foreach (KeyValuePair<int, List<int>> entry2 in logistics2StockoutMap) {
                            if (logisticsId == 0) {
                                logisticsId = entry2.Key;
                                break;
                            }
                        }
                        if (logisticsId > 0) {
                            break;
                        }
                    }
                    string error;
                    // Serves only as a precondition; the template object is discarded once it is
                    // known to be non-null.
                    object template = printContext.GetLogisticsTemplate(this, logisticsId, true, out error);
                    if (template == null) {
                        throw new AlertException("请设置物流单模板");
                    }
                } else {
                    BatchPrintUtils.TemplatePrinter tp = printContext.SendbillTemplatePrinter;
                    if (tp == null) {
                        throw new AlertException("请正确设置发货单打印机和打印模板");
                    }
                    // A delivery-note printer alone is not enough: the cache must also return a
                    // LOCAL template for that printer's template id and printer name.
                    PrintTemplate template = (PrintTemplate)printContext.SendbillTemplateCache.Get(PrintTemplateType.LOCAL, tp.TemplateId, tp.PrinterName);
                    if (template == null) {
                        throw new AlertException("请正确设置发货单打印机和打印模板");
                    }
                }
                List<int> warehouses = new List<int>();
                warehouses.AddRange(warehouse2logistics2StockoutMap.Keys);
                foreach (int warehouseId in warehouses) {
                    // Declared inside the loop, so each scheduled closure captures its own
                    // warehouse's map rather than the last one.
                    Dictionary<int, List<int>> logistics2StockoutMap = warehouse2logistics2StockoutMap[warehouseId];
                    // The work runs 10 ms later, after this method has returned, so failures are
                    // shown with Alert instead of thrown; the early return skips only that
                    // warehouse's refresh.
                    Window.SetTimeout(() => {
                        if (printLogistics) {
                            string error = BatchPrintUtils.PrintAllLogisticSendbills(this, printContext, false, printMode, logistics2StockoutMap, selectedStockoutIdList, null, !printSendbill, tradeList, true, string.Empty, stockoutZoneId, allStockoutIds, 1, sequenceStockoutList);
                            if (error != null) {
                                Alert(error, false);
                                return;
                            }
                        } else {
                            string error = BatchPrintUtils.PrintAllSendBillOnSequence(this, printContext, logistics2StockoutMap, selectedStockoutIdList, false, printMode, stockoutZoneId);
                            if (error != null) {
                                Alert(error, false);
                                return;
                            }
                            // In the delivery-note path this loop is the only place ids are added
                            // to allStockoutIds.
                            foreach (KeyValuePair<int, List<int>> entry in logistics2StockoutMap) {
                                int logisticsId = entry.Key;
                                List<int> stockoutIds = entry.Value;
                                allStockoutIds.AddRange(stockoutIds);
                            }
                        }
                        // With isRefresh off, only the given trades are refreshed; with it on, the
                        // whole list is reloaded or, when isRefreshPrintTip is set, the printed
                        // rows are removed.
                        if (refreshAfterPrintLogisticsSendbills) {
                            if (isRefresh) {
                                if (!isRefreshPrintTip) {
                                    Q("#trade_list").DbRefresh();
                                } else {
                                    // Each printed stockout row is matched by its rec_id attribute
                                    // and destroyed; the list is then updated and its fix_seq
                                    // script is called, instead of reloading from the database.
                                    foreach (int stockoutId in allStockoutIds) {//按套打刷新整个订单列表性能问题很大
                                        Q("#trade_list").A(string.Format("tr[rec_id={0}]", stockoutId)).ForEach(delegate(Element tr) {
                                            tr.Destroy(false, false);
                                        });
                                    }
                                    Q("#trade_list").Update(true).Xcall("fix_seq");
                                }
                            } else {
                                RefreshSelectedTradesForPrint(allStockoutIds);//同批打印只刷新已执行的
                            }
                        }
                    }, 10);
                }
            } else {
                // With several carriers, each one must have a template id saved under its
                // configuration key before anything is printed.
                if (printLogistics) {
                    foreach (int logisticsId in logisticsIdSet) {
                        PrintTemplateType printMethod = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                        // For logistics id 12, the key is "print_temp_logistics_", then the name
                        // derived from that carrier's configured print service type, then "_12".
                        string method = "print_temp_logistics_" + BatchPrintUtils.GetNameFromType(printMethod, false) + "_" + logisticsId;
                        string templateId = (string)LDB.Cfg[method];
                        if (string.IsNullOrEmpty(templateId)) {
                            throw new AlertException("请使用'打单配置'设置物流单模板");
                        }
                    }
                } else {
                    BatchPrintUtils.TemplatePrinter tp = printContext.SendbillTemplatePrinter;
                    if (tp == null) {
                        throw new AlertException("请正确设置发货单打印机和打印模板");
                    }
                    PrintTemplate template = (PrintTemplate)printContext.SendbillTemplateCache.Get(PrintTemplateType.LOCAL, tp.TemplateId, tp.PrinterName);
                    if (template == null) {
                        throw new AlertException("请正确设置发货单打印机和打印模板");
                    }
                }
                // Printing here is synchronous, so the first error thrown stops the remaining
                // warehouses and skips the refresh.
                if (printLogistics) {
                    foreach (KeyValuePair<int, Dictionary<int, List<int>>> entry in warehouse2logistics2StockoutMap) {
                        int warehouseId = entry.Key;
                        Dictionary<int, List<int>> logistics2StockoutMap = entry.Value;
                        string error = BatchPrintUtils.PrintAllLogisticSendbills(this, printContext, false, printMode, logistics2StockoutMap, selectedStockoutIdList, null, !printSendbill, tradeList, true, string.Empty, stockoutZoneId, allStockoutIds, 1, sequenceStockoutList);
                        if (error != null) {
                            throw new AlertException(error);
                        }
                    }
                } else {
                    foreach (KeyValuePair<int, Dictionary<int, List<int>>> entry in warehouse2logistics2StockoutMap) {
                        int warehouseId = entry.Key;
                        Dictionary<int, List<int>> logistics2StockoutMap = entry.Value;
                        string error = BatchPrintUtils.PrintAllSendBillOnSequence(this, printContext, logistics2StockoutMap, selectedStockoutIdList, false, printMode, stockoutZoneId);
                        if (error != null) {
                            throw new AlertException(error);
                        }
                       
                        foreach (KeyValuePair<int, List<int>> entry2 in logistics2StockoutMap) {
                            int logisticsId = entry2.Key;
                            List<int> stockoutIds = entry2.Value;
                            allStockoutIds.AddRange(stockoutIds);
                        }
                    }
                }

                // The refresh runs once, after all warehouses. The selected-trades refresh runs
                // whenever the refresh flag is set, whatever isRefresh is.
                if (refreshAfterPrintLogisticsSendbills) {
                    if (isRefresh) {
                        if (!isRefreshPrintTip) {
                            Q("#trade_list").DbRefresh();
                        } else {
                            //按套打刷新整个订单列表性能问题很大
                            foreach (int stockoutId in allStockoutIds) {
                                Q("#trade_list").A(string.Format("tr[rec_id={0}]", stockoutId)).ForEach(delegate(Element tr) {
                                    tr.Destroy(false, false);
                                });
                            }
                            Q("#trade_list").Update(true).Xcall("fix_seq");
                        }
                    }
                    RefreshSelectedTradesForPrint(allStockoutIds);//同批打印只刷新已执行的
                }
            }
        }
       

        /// <summary>
        /// Shared by the mix-print button, the pick-list menu command and the "more" button; the
        /// element's id and menu attribute decide which checks and preview steps apply.
        /// </summary>
        [Click("#btn_print_picklist_mix,#mnu_print_picklist")]
        [Command("#mnu_print_picklist")]
        [MouseClick("#btn_print_picklist_mix_more")]
        void OnPrintPicklistNew(Element btn) {
            // Only the menu command needs a warehouse to be chosen first; a false result aborts
            // silently.
            if (btn.Test("#mnu_print_picklist")) {
                if (!getWarehouseId()) {
                    return;
                } 
            }

            string error = null;
            // The "more" button and the menu item without the menu attribute need only the print
            // right; every other trigger must pass the pick-list print context check instead.
            if (btn.Test("#btn_print_picklist_mix_more") || (btn.Test("#mnu_print_picklist") && !btn.Test("[menu='mnu_print_picklist']"))) {
                if (!ModelUtils.HasRight("stock_salesout_print_picklist", true)) {
                    error = "无分拣单打印权限";
                }
            } else {
                error = BatchPrintUtils.CheckPickListPrintContext("stockout_print");
            }
            if (error != null) {
                Alert(error, false);
                return;
            }

            SelectOrdersForMixPrint selectOrders = GetSelectedOrdersForMixPrint(0);
            if (selectOrders == null) {
                return;
            }

            // One pick list can cover only one wave number, so orders from different waves are
            // rejected.
            if (selectOrders.pickListNoSet.Count() > 1) {
                Alert("所选单据波次号不一致", false);
                return;
            }

            // The plain menu item shows the settings dialog only when
            // templete_setting_before_print is 1; the "more" button always shows it; a true result
            // means printing stops.
            if (btn.Test("#mnu_print_picklist") && !btn.Test("[menu='mnu_print_picklist']")) {
                if(DB.Cfg.Get("templete_setting_before_print", 0) == 1) {
                    if (OnPrintPickListPreviewMix()) {
                        return;
                    }
                }
            } else if (btn.Test("#btn_print_picklist_mix_more")) {
                if (OnPrintPickListPreviewMix()) {
                    return;
                }
            }

            List<int> stockoutIds = new List<int>(selectOrders.stockoutIdSet);

            // The count check above allows at most one wave number; First() still needs the set to
            // be non-empty.
            string pickListNo = selectOrders.pickListNoSet.First();

            // Only the first warehouse in the selection is passed to pick-order creation, lookup
            // and printing.
            int warehouseId = selectOrders.warehouseIdSet.First();

            // A blank wave number means these orders have no pick order yet, so one is created
            // from the selected stockout ids.
            if (pickListNo.Trim().Length == 0) {
                IList ret = null;
                try {
                    ret = (IList)DB.Call("wms.stockout.Sales.batchCreatePickOrder", new List<int>(selectOrders.stockoutIdSet), warehouseId, 1, 0, stockoutZoneId, false, true);
                } catch (DbException ex) {
                    // The "stock_num" sub-code gets a message about insufficient zone stock; any
                    // other database error shows the server's own message.
                    if (ex.SubCode == "stock_num") {
                        Alert("货区库存不足，波次创建失败", false);
                    } else {
                        Alert(ex.Message, false);
                    }
                    return;
                }
                IDictionary<string, object> data = (IDictionary<string, object>)ret[0];
                // Uses rec_id from the first returned row as the new pick order, falling back to 0
                // if the value is missing.
                int pickOrderId = (int)data.GetValue("rec_id", 0);
                List<int> pickOrders = new List<int>(1);
                pickOrders.Add(pickOrderId);
                error = BatchPrintUtils.PrintPicklist("stockout_print", templates, warehouseId, pickOrders);

                if (error != null) {
                    Alert(error, false);
                    return;
                }
            } else {
                Dictionary<string, object> inArgs = new Dictionary<string, object>() { { "pick_no", pickListNo }, { "warehouse_id", warehouseId } };
                // An existing wave is looked up by wave number and warehouse, and only the first
                // matching pick order is printed.
                RowSet pickOrders = DB.Rows("wms.stockout.Sales.queryPickOrder", inArgs);
                if (pickOrders.Count > 0) {
                    Row data = pickOrders.First();
                    int pickOrderid = (int)data.GetValue("rec_id", 0);
                    List<int> pickOrderIds = new List<int>(1);
                    pickOrderIds.Add(pickOrderid);
                    error = BatchPrintUtils.PrintPicklist("stockout_print", templates, warehouseId, pickOrderIds);
                    if (error != null) {
                        Alert(error, false);
                        return;
                    }
                } else {
                    Alert("波次单不存在", false);
                    return;
                }
            }

            // Rebinds the recent pick-order list and refreshes the printed trades, but only after
            // a successful print.
            Q("#sorting_list").DbBind("wms.stockout.Sales.queryRecentPickOrder", warehouseList);
            RefreshSelectedTrades(stockoutIds);
        }

        /// <summary>
        /// Returns true when the caller should stop: the dialog was cancelled, or preview was
        /// chosen and has already run. Returns false to go on printing.
        /// </summary>
        private bool OnPrintPickListPreviewMix() {
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(this, 4, 0, false, false, false);
            // The picklist printer and template are copied into the stockout_print keys before the
            // cancel check, so they change even when the dialog is cancelled.
            LDB.Cfg["stockout_print_printer_picklist"] = LDB.Cfg["print_printer_picklist"];
            LDB.Cfg["stockout_print_template_picklist"] = LDB.Cfg["print_temp_picklist"];
            // The stockout_print context is released and fetched again, and the new reference
            // replaces printContext.
            BatchPrintUtils.BatchPrintContext.releaseRef("stockout_print");
            this.printContext = BatchPrintUtils.BatchPrintContext.getRef("stockout_print");
            if (cfg == null) {
                return true;
            } else if (cfg.Action.Equals("preview")) {
                this.PreviewPickList(Q("#btn_print_picklist_preview_mix"));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prints PDF courier labels. Every selected order must have logistics type "8-1", and
        /// orders without a batch are batched first.
        /// </summary>
        [Command("#mnu_pdf_print_logistics")]
        public void OnPdfPrintLogisticsOrder(Element btn) {
            SelectOrdersForMixPrint selectOrders = GetSelectedOrdersForMixPrint(1);
            if (selectOrders == null) {
                return;
            }
            bool isPdfLogistics = CheckIsPdfLogistics(selectOrders.logisticsTypeSet);
           
            if (!isPdfLogistics) {
                Alert("只能选择物流类型线下热敏-顺丰的单据打印！", false);
                return;
            }

            // Built warehouse by warehouse, from the selection or, for newly batched orders, from
            // a fresh query.
            Dictionary<int, Dictionary<int, List<int>>> warehouse2logistics2StockoutMap = new Dictionary<int, Dictionary<int, List<int>>>();
            {
                foreach (int warehouseId in selectOrders.warehouse2logistics2StockoutMap.Keys) {
                    Dictionary<int, List<int>> logistics2StockoutMap = selectOrders.warehouse2logistics2StockoutMap[warehouseId];
                    Dictionary<int, HashSet<string>> warehouse2BatchNoSet = selectOrders.warehouse2BatchNoSet;
                    HashSet<string> batchNoSet = warehouse2BatchNoSet[warehouseId];
                    // Only the first batch number recorded for the warehouse is checked.
                    string batchNo = batchNoSet.First();
                    if (batchNo.Trim().Length == 0) {
                        //创建波次
                        batchNo = CreateBatch(selectOrders, 0, isFreePrint, warehouseId);
                        // A null or empty batch number returns at once; nothing has been printed
                        // yet, because printing starts only after this loop.
                        if (batchNo != null && batchNo.Count() > 0 ) {
                            logistics2StockoutMap = new Dictionary<int, List<int>>();//清空,重新设置
                            // The query asks for status 0 orders in the new batch across every
                            // selected warehouse; for warehouses {3, 8}, warehouse_id is "3,8".
                            Dictionary<string, object> inArgs = new Dictionary<string, object> { { "status", 0 }, { "batch_no", batchNo }, { "warehouse_id", string.Join(",", new List<int> (selectOrders.warehouseIdSet ).ToArray ())} };
                            LDB.Cfg["sales_print_is_query"] = 1;//代发订单根据波次号查询时，通过此参数的判断来查询所有的波次订单
                            RowSet orders = DB.Rows("wms.stockout.Sales.query", inArgs);
                            // The queried orders are regrouped by logistics_id, replacing the
                            // selection's grouping for this warehouse.
                            orders.ForEach(delegate(Row trade) {
                                int stockoutId = (int)trade.GetValue("stockout_id", 0);
                                int logisticsId = (int)trade.GetValue("logistics_id", 0);
                                List<int> stockoutIds;
                                if (!logistics2StockoutMap.ContainsKey(logisticsId)) {
                                    stockoutIds = new List<int>();
                                    logistics2StockoutMap.Add(logisticsId, stockoutIds);
                                } else {
                                    stockoutIds = logistics2StockoutMap[logisticsId];
                                }
                                stockoutIds.Add(stockoutId);
                            });
                            warehouse2logistics2StockoutMap[warehouseId] = logistics2StockoutMap;

                        }else {
                            return;
                        }

                    } else {
                        warehouse2logistics2StockoutMap[warehouseId] = selectOrders.warehouse2logistics2StockoutMap[warehouseId];
                    }
                }
            }
           

            try {
                foreach(KeyValuePair<int, Dictionary<int, List<int>>> entry in warehouse2logistics2StockoutMap) {
                    Dictionary<int, List<int>> logistics2StockoutMap = entry.Value;
                   
                    // Free-print mode is passed as print mode 2, normal printing as 0.
                    int printMode = this.isFreePrint ? 2 : 0;
                    foreach (KeyValuePair<int, List<int>> pair in logistics2StockoutMap) {
                        // Printers and templates are looked up by the negated map key; key 12 is
                        // looked up as -12.
                        int logisticsId = -pair.Key;
                        List<int> stockoutIds = pair.Value;
                        BatchPrintUtils.TemplatePrinter tp;
                        // Once a printer is stored for an id, later groups and later calls reuse
                        // it without showing the dialog.
                        if (printContext.ExistLogisticsTemplatePrinter(logisticsId)) {
                            tp = printContext.GetLogisticsTemplatePrinter(this, logisticsId, false);
                        } else {
                            StockSalesPrintSettingParams data = new StockSalesPrintSettingParams();
                            data.LogisticsId = logisticsId;
                            data.OrderType = 1;
                            data.TemplateType = PrintTemplateType.SFPDF;
                            DoModal<StockSalesPrintSettingWindow, StockSalesPrintSettingParams>(this, null, data);
                            if (String.IsNullOrEmpty(data.PrinterName)) {
                                Alert("请选择打印机", false);
                                // Returning here leaves earlier groups already printed and
                                // flagged.
                                return;
                            } 
                            tp = new BatchPrintUtils.TemplatePrinter() { TemplateType = PrintTemplateType.SFPDF, TemplateId = data.TemplateId, PrinterName = data.PrinterName, Action = "print" };
                            printContext.SetLogisticsTemplatePrinter(tp, logisticsId);
                        }
                        // The SFPDF template is loaded from the cache with the stored template id
                        // and printer name.
                        ExternalTemplate template = (ExternalTemplate)printContext.LogisticsTemplateCache.Get(PrintTemplateType.SFPDF, tp.TemplateId, tp.PrinterName);
                        List<PrintData> dataList = new List<PrintData>();
                        var adapter = new BatchPrintUtils.LogisticsPdfPrintDataFetchAdapter();
                        // Print data is fetched, sent to the PDF printer, and only then are these
                        // stockouts flagged as printed.
                        adapter.GetPrintData(0, stockoutIds, 1, dataList, printMode, template, stockoutZoneId, true);
                        BatchPrintUtils.PrintNorviToPdfOrders(tp, template, dataList, PrintTemplateType.SFPDF);
                        adapter.SetPrintedFlag(stockoutIds, true, false, printMode);
                    }
                }
            } catch (AlertException) {
                throw;
            } catch (Exception ex) {
                LocalLog.ErrorLog(ex);
                throw new AlertException(ex.Message);
            }

        }



        /// <summary>
        /// Returns true only if every type equals "8-1"; an empty set also returns true, because
        /// the loop never runs.
        /// </summary>
        private bool CheckIsPdfLogistics(HashSet<string> logisticsTypeSet) {
            bool isAllow = true;
            string sfPdfStr = "8-1";
            logisticsTypeSet.ForEach(delegate(string type) {
                if (!type.Equals(sfPdfStr)) {
                    isAllow = false;
                }
            });
            return isAllow;
        }



        /// <summary>
        /// Prints PDF delivery orders for the selected orders after the user picks a printer of
        /// order type 2.
        /// </summary>
        [Command("#mnu_pdf_print_delivery")]
        public void OnPrintDeliveryOrder() {
            const int TYPE_DELIVERY = 2;
            SelectOrders selectOrders = GetSelectedOrders("物流公司不一致，是否继续打印？", false, -1);
            if (selectOrders == null) {
                return;
            }
            try {
                
                StockSalesPrintSettingParams data = new StockSalesPrintSettingParams();
                data.OrderType = TYPE_DELIVERY;
                data.TemplateType = PrintTemplateType.JDPDF;
                DoModal<StockSalesPrintSettingWindow, StockSalesPrintSettingParams>(this, null, data);
                if (String.IsNullOrEmpty(data.PrinterName)) {
                    Alert("请选择打印机", false);
                    return;
                }
                // This printer entry has no template id; the template below has only its type set.
                var tp = new BatchPrintUtils.TemplatePrinter() { TemplateType = PrintTemplateType.JDPDF, PrinterName = data.PrinterName, Action = "print" };
                List<int> stockoutIds = selectOrders.orders;
                
                // The server returns one data row per order. Each row becomes a PrintData with
                // that row as Order and no tables.
                List<object> printOrders = (List<object>)DB.Call("wms.stockout.Sales.getDeliveryOrderPrintData", stockoutIds);

                List<int> soIds = new List<int>();
                List<PrintData> dataList = new List<PrintData>();
                printOrders.ForEach(delegate(object rawPrintData) {
                    IDictionary<string, object> printData = (IDictionary<string, object>)rawPrintData;
                    PrintData dataItem = new PrintData {
                        Order = printData,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                    };
                    dataList.Add(dataItem);
                    // The ids to mark come from the returned rows, so a selected order with no
                    // returned row is not marked as printed.
                    soIds.Add((int)printData["stockout_id"]);
                });

                ExternalTemplate template = new ExternalTemplate { TemplateType = PrintTemplateType.JDPDF };
                
                BatchPrintUtils.PrintNorviToPdfOrders(tp, template, dataList, PrintTemplateType.JDPDF);
                
                // Orders are marked as printed only after the PDF print call returns without
                // throwing.
                DB.Call("wms.stockout.Sales.markDeliveryOrderPrinted", soIds);

                Q("#trade_list").DbRefresh();
            } catch(AlertException) {
                throw;
            } catch(Exception ex) {
                LocalLog.ErrorLog(ex);
                throw new AlertException(ex.Message);
            }
        }

        /// <summary>
        /// Runs on key-up in the three fields and when the create-pick-list popup updates. It
        /// rewrites invalid input and stores the size, minimum order and count.
        /// </summary>
        [KeyUp("#pick_list_size,#pick_list_min_order,#pick_list_count"), UpdatePopupUI("#btn_create_pick_list_condition")]
        public void CalPickListCount(Element btn) {
            // Matches a positive integer with no leading zero, e.g. "12" but not "012" or "0".
            string regix = @"^[1-9][0-9]*$";
            string sizeStr = Q("#pick_list_size").StringValue;
            if (!Regex.IsMatch(sizeStr, regix) || sizeStr.ToInteger() <= 0) {
                // Drops a single leading zero and tests again: "05" becomes 5, while "0", "007" or
                // "abc" fall back to 1.
                if (sizeStr.IndexOf("0") == 0) {
                    sizeStr = sizeStr.Substring(1, sizeStr.Length - 1);
                }
                if (!Regex.IsMatch(sizeStr, regix) || sizeStr.ToInteger() <= 0) {
                    Q("#pick_list_size").SetValue(1);
                    this.pickListSize = 1;
                } else {
                    Q("#pick_list_size").SetValue(sizeStr.ToInteger());
                    this.pickListSize = sizeStr.ToInteger();
                }
                
            } else {
                this.pickListSize = sizeStr.ToInteger();
            }

            string minOrderStr = Q("#pick_list_min_order").StringValue;
            if (!Regex.IsMatch(minOrderStr, regix) || minOrderStr.ToInteger() <= 0) {
                // Same repair as the size field: one leading zero is dropped, and anything still
                // invalid becomes 1.
                if (minOrderStr.IndexOf("0") == 0) {
                    minOrderStr = minOrderStr.Substring(1, minOrderStr.Length - 1);
                }
                if (!Regex.IsMatch(minOrderStr, regix) || minOrderStr.ToInteger() <= 0) {
                    Q("#pick_list_min_order").SetValue(1);
                    this.pickListMinOrder = 1;
                }else {
                    Q("#pick_list_min_order").SetValue(minOrderStr.ToInteger());
                    this.pickListMinOrder = minOrderStr.ToInteger();
                }
            } else {
                this.pickListMinOrder = minOrderStr.ToInteger();
            }

            // The minimum order is capped at the size; size 5 with minimum 8 sets the minimum to
            // 5.
            if (this.pickListMinOrder > this.pickListSize) {
                Q("#pick_list_min_order").SetValue(this.pickListSize);
                this.pickListMinOrder = this.pickListSize;
            }

            int totalOrder = Q("#selected_count").IntegerValue;
            // With no selected orders, the displayed count is set to 1 and the stored count is not
            // changed.
            if (totalOrder.Equals(0)) {
                Q("#pick_list_count").SetValue(1);
                return;
            }
            int pickListCount = Q("#pick_list_count").IntegerValue;

            // Otherwise the count is total / size, rounded up: 25 orders at size 10 give 2, plus 1
            // for the remainder of 5, so 3. If the total is no more than the size, only the
            // displayed count is set to 1.
            if (totalOrder.CompareTo(this.pickListSize) <= 0) {
                Q("#pick_list_count").SetValue(1);
            } else {
                this.pickListCount = totalOrder / this.pickListSize;
                if (totalOrder % this.pickListSize > 0) {
                    this.pickListCount = totalOrder / this.pickListSize + 1;
                }
                Q("#pick_list_count").SetValue(this.pickListCount);
            }
        }
    }
   
}
