/*
 * Handles the stock sales print window's actions: plan printing, pick waves, position release,
 * print batches, notes, sub-waybills, the problem-order list and send-bill printing. Plan printing
 * runs PrintPlan, which builds a server batch and hands it to PrintPlanOrders, which queues jobs
 * with AddPending and starts each printer with RunPrintTask. ShowErrorList opens an error window
 * whose buttons go to ErrorListHandle, and its reprint button calls back a method with PrintPlan's
 * signature. The handlers share the tradeList element, the warehouseId field set through
 * getWarehouseId, the errorWin field and LDB.Cfg values. Most handlers check the selection, open a
 * modal dialog, call the database and reload the affected lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    internal partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Builds a print batch for the selected orders and queues it by the chosen plan. Nothing
        /// is printed when no plan is returned or the action is not "print".
        /// </summary>
        private void PrintPlan(SelectOrders selectOrders, bool slient, Window owner)
        {
            // The set drops duplicates, so ten checked orders on two carriers pass just two ids to
            // the balance reminder.
            HashSet<int> logisticsIdSet = new HashSet<int>();
            tradeList.ForEach(element =>
            {
                int logisticsId = element.GetData("logistics_id", 0);
                logisticsIdSet.Add(logisticsId);
            }, ":root > tr:checked:not([hidden])");
            waybillBalanceReminderBeforePrinting(logisticsIdSet);
            // slient is passed through to the plan window, and a null plan ends the method before
            // any batch exists.
            PrintPlanCfg plan = StockSalesPrintPlanWindow.Get(this, selectOrders.logisticsId, slient);
            if (plan == null)
                return;
            // Runs only inside the "print" case, so no batch is created for other actions. It
            // needs the selected orders to resolve to one warehouse. It asks the server for pick
            // lists and shows them through ShowPrintBatch, with PrintPlan itself as the callback.
            // It yields the batch_no of the returned row, or null when no row comes back.
            Func<string> makePrintBatch = delegate
            {
                int warehouseId = findOnlyOneWarehouse(this.warehouseId, selectOrders.orders);
                IList pickLists = (IList)DB.Call("wms.stockout.Sales.makePrintBatch", warehouseId, selectOrders.orders, plan.planId, 0, selectOrders.logisticsId, stockoutZoneId, false, false);
                Row printBatch = ShowPrintBatch(owner, selectOrders, this.PrintPlan, pickLists);
                return printBatch == null ? null : (string)printBatch["batch_no"];
            };

            // Any action other than "print" matches no case and leaves the method without queuing
            // jobs.
            switch (plan.action)
            {
                case "print":
                    string batchNO = makePrintBatch();
                    // A null batch number stops here, so no jobs are queued without a batch.
                    if (batchNO == null)
                        return;
                    PrintPlanOrders(selectOrders, plan, batchNO);
                    break;
            }
        }

        /// <summary>
        /// Walks plan.queues and plan.printers in step, so queue n goes to printer n. For each
        /// queue it splits the orders into chunks, adds pending jobs per chunk and then starts that
        /// printer. A failed AddPending returns at once, which skips RunPrintTask for this printer
        /// and for every later queue.
        /// </summary>
        private void PrintPlanOrders(SelectOrders result, PrintPlanCfg plan, string batchNO)
        {
            int i = 0;
            foreach (List<int> queue in plan.queues)
            {
                string printer = plan.printers[i++];
                // orders restarts from the full selection for each queue, because the chunk loop
                // below replaces it with shorter ranges.
                List<int> orders = result.orders;
                int leftCount = orders.Count;
                int mask = 0;
                int passMask = PrintPlanPorcess.BOTH_PASS;
                // mask becomes the OR of all entries in the queue; for example, entries 1 and 4
                // give 5.
                queue.ForEach(m => mask |= m);
                // With this setting off, mask is forced to 0, so the combined pass never matches
                // and each entry is queued on its own.
                if (!PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false))
                    mask &= 0;
                // Splits the orders into chunks of pickBillSize. For example, 25 orders with size
                // 10 give chunks of 10, 10 and 5. The last chunk reuses the remaining list and
                // sets leftCount to 0 to end the loop.
                while (leftCount > 0)
                {
                    List<int> batchOrders;
                    if (!(leftCount > plan.pickBillSize))
                    {
                        batchOrders = orders;
                        leftCount = 0;
                    }
                    else
                    {
                        batchOrders = orders.GetRange(0, plan.pickBillSize);
                        orders = orders.GetRange(plan.pickBillSize, orders.Count - plan.pickBillSize);
                        leftCount = orders.Count;
                    }
                    // The combined pass runs only when mask holds every bit of passMask. The job
                    // uses the logistics, send-bill and pick-list templates of the plan together.
                    if ((mask & passMask) == passMask)
                    {
                        if (!AddPending(printer, passMask, batchOrders, batchNO, new PendingPars()
                        {
                            templateType = (PrintTemplateType)plan.logisticsTemplateType,
                            sendbillTemplateId = plan.sendbillTemplateId,
                            logisticsTemplateId = plan.logisticsTemplateId.ToString(),
                            picklistTemplateId = plan.picklistTemplateId,
                            printNum = plan.pickBillSize,
                            cacheNum = plan.pickBillSize
                        }))
                            return;
                        // Entries sharing any bit with passMask are removed from the plan's own
                        // queue list, so the loop below does not queue them twice. mask is not
                        // recomputed, so later chunks still take the combined pass, and this
                        // removal then finds nothing.
                        queue.RemoveAll(m => (m & passMask) != 0);
                    }
                    // One entry may carry several flags, and each flag that is set adds its own
                    // pending job for the same chunk and printer.
                    foreach (int m in queue)
                    {
                        if ((m & PrintPlanPorcess.SEND_PRINT) != 0)
                        {
                            // Send bills always use a LOCAL template type with the plan's
                            // sendbillTemplateId.
                            if (!AddPending(printer, PrintPlanPorcess.SEND_PRINT, batchOrders, batchNO, new PendingPars()
                            {
                                templateType = PrintTemplateType.LOCAL,
                                templateId = plan.sendbillTemplateId.ToString(),
                                printNum = plan.pickBillSize,
                                cacheNum = plan.pickBillSize
                            }))
                                return;
                        }
                        if ((m & PrintPlanPorcess.LOGISTICS_PRINT) != 0)
                        {
                            // Logistics labels take their template type from the plan, unlike the
                            // other two kinds.
                            if (!AddPending(printer, PrintPlanPorcess.LOGISTICS_PRINT, batchOrders, batchNO, new PendingPars()
                            {
                                templateType = (PrintTemplateType)plan.logisticsTemplateType,
                                templateId = plan.logisticsTemplateId.ToString(),
                                printNum = plan.pickBillSize,
                                cacheNum = plan.pickBillSize
                            }))
                                return;
                        }
                        if ((m & PrintPlanPorcess.GOODS_PRINT) != 0)
                        {
                            // Goods pick lists use a LOCAL template type with the plan's
                            // picklistTemplateId.
                            if (!AddPending(printer, PrintPlanPorcess.GOODS_PRINT, batchOrders, batchNO, new PendingPars()
                            {
                                templateType = PrintTemplateType.LOCAL,
                                templateId = plan.picklistTemplateId.ToString(),
                                printNum = plan.pickBillSize,
                                cacheNum = plan.pickBillSize
                            }))
                                return;
                        }
                    }
                }
                // Runs once per printer after all its chunks are queued, and a false result skips
                // the remaining queues.
                if (!RunPrintTask(printer, false, false, passMask))
                    break;
            }
        }

        [Command("#mnu_search_orders")]
        void OnShowBatchOrders()
        {
            // Only the first checked, visible batch row is used.
            Element li = Q("#batch_list > tr:checked:not([hidden])");
            if (li == null)
            {
                Alert("请选择批次");
                return;
            }
            string batchNO = li.Field("batch_no").StringValue;
            Dictionary<string, object> qp = new Dictionary<string, object> {
                { "batch_no", batchNO }, { "status", 0 }
            };
            // The query flag is set before the trade list is bound to the batch's orders with
            // status 0, and then every bound row is selected.
            LDB.Cfg["sales_print_is_query"] = 1;
            tradeList.DbPageBind("wms.stockout.Sales.query", qp);
            tradeList.Xcall("select_all");
        }

        [Click("#btn_new_print_pick")]
        [MouseClick("#btn_batch_new_print_pick")]
        void OnClickCreatePick(Element el)
        {
            // getWarehouseId(true) must succeed before any other check, and on failure the method
            // returns with no further alert here.
            if (!getWarehouseId(true))
            {
                return;
            }
            // This local tradeList hides the field of the same name inside this method.
            Element tradeList = Q("#trade_list");
            List<int> tradeIds = tradeList.SelectedRowsId(false);
            if (tradeIds.Count == 0)
            {
                Alert("请选创建分拣波次的订单");
                return;
            }
            // The first non-zero warehouse_id among the checked rows becomes the reference, and
            // every later row must match it. Rows with 5, 5, 7 fail the check. Rows with 0, 5, 5
            // pass, because the leading 0 leaves the reference unset. lastWarehouseId also feeds
            // the zone list and the wave creation call.
            int lastWarehouseId = 0;
            bool warehouseFlag = true;
            tradeList.ForEach(element => {
                if (lastWarehouseId == 0)
                    lastWarehouseId = element.GetData("warehouse_id", 0);
                else if (lastWarehouseId != element.GetData("warehouse_id", 0))
                    warehouseFlag = false;
            }, "tr:checked:not([hidden])");
            if (!warehouseFlag)
            {
                Alert("所选订单仓库不一致,请重新选择!!!");
                return;
            }
            // multi is true only for #btn_batch_new_print_pick, and only that button shows the
            // count field.
            bool multi = el.Test("#btn_batch_new_print_pick");
            // The last accepted count is loaded from LDB.Cfg, defaulting to 1.
            int count = LDB.Cfg.Get("print_make_pick_num", 1);
            TextInput inputCount = new TextInput
            {
                Title = "需要生成的分拣波次数:",
                NoValue = "1",
                Value = count.ToString(),
                Filter = "0~9",
                PersistKey = "wms_stockout_sales_po_count"
            };
            SelectInput inputPicker = new SelectInput
            {
                Title = "拣货员:",
                BindSQL = "setting.Employee.getByRole",
                BindArgs = new object[] { "picker" },
                Options = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "无") },
                Value = 0,
                PersistKey = "wms_stockout_sales_po_picker"
            };
            // Zone types 2, 3 and 6 filter the zone list of lastWarehouseId.
            List<int> filterTypes = new List<int> { 2, 3, 6 };
            SelectInput zoneSel = new SelectInput
            {
                Title = "货区(仓库非智能拣货不用指定):",
                BindSQL = "setting.WarehousePosition.getZoneListByTypes",
                BindArgs = new object[] { lastWarehouseId, filterTypes },
                Options = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "无") },
                Value = 0,
                PersistKey = "wms_stockout_sales_po_zone"
            };
            InputField[] inputs = null;
            if (multi)
            {
                inputs = new InputField[] { inputCount, inputPicker, zoneSel };
            }
            else
            {
                inputs = new InputField[] { inputPicker, zoneSel };
            }
            // Any result other than 1 returns without creating waves.
            int ret = DoModal<HeighTextInputWindow, InputField[]>(null, inputs);
            if (ret == 1)
            {
                if (multi)
                {
                    // The count must lie between 1 and the number of selected orders. With 8
                    // orders, 0 and 9 are rejected, while 8 is accepted and saved to LDB.Cfg for
                    // next time.
                    count = inputCount.Value.ToInteger();
                    if (count == 0)
                    {
                        Alert("请输入有效的分拣波次个数");
                        return;
                    }
                    if (count > tradeIds.Count)
                    {
                        Alert("分拣波次个数不能大于所选单数");
                        return;
                    }
                    LDB.Cfg.Set("print_make_pick_num", count);
                }
                else
                {
                    // The single button always creates one wave, whatever count is stored.
                    count = 1;
                }
            }
            else
            {
                return;
            }
            // The picker and zone ids come from the dialog, where 0 is the "无" option. The trade
            // list is reloaded after the call.
            DB.Call("wms.stockout.Sales.batchCreatePickOrder", tradeIds, lastWarehouseId, count, inputPicker.Value, zoneSel.Value, false);
            tradeList.DbRefresh();
        }

        [Click("#btn_pick_list_smurfs")]
        void OnClickPickListSmurfs()
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            // getWarehouseId can succeed with no concrete warehouse, so 0 is rejected separately
            // here.
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return;
            }
            // The sorting, trade and batch lists are reloaded whatever the dialog returns.
            DoModal<StockoutPickListSmurfsWindow, int>(null, warehouseId);
            Q("#sorting_list").DbRefresh();
            Q("#trade_list").DbRefresh();
            Q("#batch_list").DbRefresh();
        }

        [MouseClick("#btn_collect_hot_spec_order")]
        void OnClickHotSpecCollect()
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return;
            }
            // Unlike the pick-list dialog, nothing is reloaded after this dialog closes.
            DoModal<CollectHotSpecOrderWindow, int>(null, warehouseId);
        }

        [DblClickTR("#batch_list")]
        void OnDclickPrintBatch()
        {
            // A double click on a batch row behaves like the search menu command.
            OnShowBatchOrders();
        }

        [Command("#mnu_mark_print")]
        [Click("#mnu_mark_print")]
        void OnMarkPrintStatus()
        {
            List<int> ids = tradeList.SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // Only the selected rows are refreshed, and only when the dialog returns IDOK.
            if (DoModal<StockSalesPrintStatusWindow, List<int>>(null, ids) == IDOK)
            {
                RefreshSelectedTrades(ids);
            }
        }
        void ClearAllTask(PrintContext ctx)
        {
            // Empties the context's pending job list; nothing else in the context changes.
            ctx.pending.Clear();
        }

        [Command("#mnu_clear_position")]
        [Click("#mnu_clear_position")]
        void OnClearOrderPosition()
        {
            if (!getWarehouseId(true))
                return;
            List<int> ids = tradeList.SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定要清除所选货位占用吗？"))
                return;
            // The call returns one row per order that could not be released. Any failures open an
            // error window stored in errorWin. Every selected order is refreshed, failed ones
            // included.
            RowSet errors = DB.Rows("wms.stockout.Sales.releasePosition", ids);
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "order_id",
                    Head = new TupleList {
                        { "order_no", "订单编号" },
                        { "error", "错误原因" }
                    },
                    Rows = errors,
                });
            }
            RefreshSelectedTrades(ids);
        }

        [Command("#mnu_rob_position")]
        [Click("#mnu_rob_position")]
        void OnRobOrderPosition()
        {
            if (!getWarehouseId(true))
                return;
            List<int> ids = tradeList.SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // The same confirmation text as clearing is shown before the rob call.
            if (!Confirm("确定要清除所选货位占用吗？"))
                return;
            RowSet errors;
            // The robPosition call runs inside the scope returned by DB.Protect, which the using
            // block disposes once the rows are read, even if the call throws.
            using (DB.Protect(true, 300000))
            {
                errors = DB.Rows("wms.stockout.Sales.robPosition", ids);
            }
            if (errors.Count > 0)
            {
                // Same error window as clearing, except that order_no is headed as the stockout
                // number.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "order_id",
                    Head = new TupleList {
                        { "order_no", "出库单编号" },
                        { "error", "错误原因" }
                    },
                    Rows = errors,
                });
            }
            RefreshSelectedTrades(ids);
        }

        [Command("#mnu_batch_delete")]
        void OnDeleteBatch()
        {
            Element li = Q("#batch_list > tr:checked:not([hidden])");
            if (li == null)
            {
                Alert("请选择批次");
                return;
            }
            if (!Confirm("确定删除批次？"))
            {
                return;
            }
            // The row is destroyed in place after the delete instead of reloading the batch list.
            DB.Exec("wms.stockout.Sales.deletePrintBatch", li.RecId());
            li.Destroy(true, true);
        }

        [Click("#btn_add_note")]
        void OnAddNote()
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            // The note tab's tab_key holds a trade row's rec_id, and 0 means no row is current.
            int logisticsId = Q("[name=note_list]").AttrInt("tab_key", 0);
            if (logisticsId == 0)
            {
                Alert("请选择订单");
                return;
            }
            // The lookup matches rec_id anywhere in the window, not only inside #trade_list.
            Element logistics = Q(String.Format("[rec_id={0}]", (logisticsId)));
            if (logistics == null)
            {
                Alert("请选择订单");
                return;
            }
            int orderId = logistics.GetData("src_order_id", 0);
            if (orderId == 0)
            {
                Alert("请选择订单");
                return;
            }
            // Type 1 with an OrderId is the form used for adding, while OnModifyNote passes
            // NoteRecId and Message instead.
            NoteEditParams parameter = new NoteEditParams
            {
                Type = 1,
                OrderId = orderId
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, parameter) == IDOK)
            {
                // NoteCount is read back from the parameters after the dialog. It updates the
                // first trade row with that src_order_id and the #note_count field, and then the
                // note list is reloaded.
                Q(String.Format("#trade_list > tr[data-src_order_id={0}]", orderId)).SetData("note_count", parameter.NoteCount, true);
                Q("#note_count").SetValue(parameter.NoteCount, true);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            Element li = Q("#note_list > tr:checked:not([hidden])");
            if (li == null)
            {
                Alert("请选择便签");
                return;
            }
            NoteEditParams parameter = new NoteEditParams
            {
                NoteRecId = li.RecId(),
                Message = li.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, parameter) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_add_logistics")]
        void OnAddLogistics()
        {
            // tab_key here is the stockout id, which is the trade row's rec_id, and that row
            // supplies the main logistics id and number.
            int logisticsId = Q("[name=logistics_list]").AttrInt("tab_key", 0);
            if (logisticsId == 0)
            {
                Alert("请选择订单");
                return;
            }
            Element logistics = Q(String.Format("#trade_list > tr[rec_id={0}]", (logisticsId)));
            if (logistics == null)
            {
                Alert("请选择订单");
                return;
            }
            int mainLogisticsId = logistics.GetData("logistics_id", 0);
            string mainLogisticsNo = logistics.Field("logistics_no").StringValue;

            // Sub-waybills are added only under an existing main number, so an empty logistics_no
            // stops here.
            if (String.IsNullOrEmpty(mainLogisticsNo))
            {
                Alert("尚未填写主物流单号");
                return;
            }
            StockSalesMultiLogisticsInfo args = new StockSalesMultiLogisticsInfo()
            {
                logisticsID = mainLogisticsId,
                stockoutID = logisticsId,
                freeMode = true,
            };
            if (DoModal<StockSalesMultiLogisticsWindow, StockSalesMultiLogisticsInfo>(null, args) == IDOK)
            {
                // The count is reloaded from the server by source order. A count of 1 leaves
                // #logistic_count empty, while 3 shows "3".
                int logisticCount = (int)DB.Call("sales.TradeQuery.getLogisticsNum", logistics.GetData("src_order_id", 0));
                Q("#logistic_count").SetValue(logisticCount > 1 ? logisticCount.ToString() : String.Empty, true);
                Q("#logistics_list").DbRefresh();
                RefreshSelectedTrades(new List<int> { logisticsId });
                RefreshTradeInfo(null);
            }
        }

        [Command("#mun_get_multi_waybill")]
        [Click("#mun_get_multi_waybill")]
        void OnMultiLogisticsNo(Element e)
        {
            // This local list of ids hides the tradeList field, so the element is reached through
            // this.tradeList below.
            List<int> tradeList = this.tradeList.SelectedRowsId(false);
            if (tradeList == null || tradeList.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            int firstLogisticsID = 0;
            IList noLogisticsList = new ArrayList();
            int index = 0;
            // firstLogisticsID comes from the first checked row only and is used for the whole
            // batch. noLogisticsList only counts rows whose logistics_no is empty, and any count
            // above 0 blocks the dialog.
            this.tradeList.ForEach(element =>
            {
                if (index == 0)
                {
                    firstLogisticsID = element.GetData("logistics_id", 0);
                }
                string logisticsNo = element.Field("logistics_no").StringValue;
                if (String.IsNullOrEmpty(logisticsNo))
                {
                    noLogisticsList.Add(1);
                }
                index += 1;
            }, "tr:checked:not([hidden])");
            if (noLogisticsList.Count > 0)
            {
                Alert("请先填写主物流单号");
                return;
            }

            BatchGetMultiLogisticsArgs args = new BatchGetMultiLogisticsArgs()
            {
                stockoutIdList = tradeList,
                logisticsID = firstLogisticsID,
            };

            if (DoModal<BatchGetMultiLogisticsWindow, BatchGetMultiLogisticsArgs>(null, args) == IDOK)
            {
                // With IDOK, a non-empty errorList opens an error window that is not stored in
                // errorWin. Otherwise a success message is shown.
                if (args.errorList != null && args.errorList.Count > 0)
                {
                    ErrorListWindow listWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "批量多物流获取错误信息",
                        Head = new TupleList {
                            { "no", "出库单号" },
                            { "error", "错误原因" }
                        },
                        RowTemplate = "#no_temp",
                        Rows = args.errorList
                    });
                }
                else
                {
                    Alert ("批量获取多物流成功");
                }
            }
            // The lists and trade info are reloaded even when the dialog is cancelled.
            Q("#logistics_list").DbRefresh();
            RefreshSelectedTrades(tradeList);
            RefreshTradeInfo(null);
        }

        [MouseDown("#btn_add_parent_logistics")]
        void AddParentLogisticsWaybill()
        {
            int logisticsId = Q("[name=logistics_list]").AttrInt("tab_key", 0);
            if (logisticsId == 0)
            {
                Alert("请选择订单");
                return;
            }
            Element logistics = Q(String.Format("#trade_list > tr[rec_id={0}]", (logisticsId)));
            if (logistics == null)
            {
                Alert("请选择订单");
                return;
            }
            int mainLogisticsId = logistics.GetData("logistics_id", 0);
            string mainLogisticsNo = logistics.Field("logistics_no").StringValue;

            if (String.IsNullOrEmpty(mainLogisticsNo))
            {
                Alert("尚未填写主物流单号");
                return;
            }
            StockSalesMultiLogisticsInfo args = new StockSalesMultiLogisticsInfo()
            {
                logisticsID = mainLogisticsId,
                stockoutID = logisticsId,
                freeMode = true,
            };
            if (DoModal<StockSalesMultiLogisticsWindow, StockSalesMultiLogisticsInfo>(null, args) == IDOK)
            {
                int logisticCount = (int)DB.Call("sales.TradeQuery.getLogisticsNum", logistics.GetData("src_order_id", 0));
                Q("#logistic_count").SetValue(logisticCount > 1 ? logisticCount.ToString() : String.Empty, true);
                Q("#logistics_list").DbRefresh();
            }
        }

        [Click("#btn_del_logistics")]
        void OnDeleteLogistics()
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            int logisticsId = Q("[name=logistics_list]").AttrInt("tab_key", 0);
            if (logisticsId == 0)
            {
                Alert("请选择订单");
                return;
            }
            // These are rec_ids of the checked sub-waybill rows, and more than ten in one call are
            // refused.
            List<int> ids = Q("#logistics_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择多物流单号信息");
                return;
            }
            if (ids.Count > 10)
            {
                Alert("一次最多删除十条记录");
                return;
            }
            if (!Confirm("确认删除多物流单号？"))
            {
                return;
            }
            // The delete is scoped by the stockout id from tab_key together with the row ids.
            DB.Exec("wms.stockout.Sales.deleteLogisticsOrder", logisticsId, ids);
            Q("#logistics_list").DbRefresh();
        }

        [DblClickTR("#logistics_list")]
        [Click("#btn_chg_logistics_package")]
        void OnChgPackageId()
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            int stockoutId = Q("[name=logistics_list]").AttrInt("tab_key", 0);
            if (stockoutId == 0)
            {
                Alert("请选择订单");
                return;
            }
            Element li = Q("#logistics_list > tr:checked:not([hidden])");
            if (li == null)
            {
                Alert("请选择物流单");
                return;
            }
            int recId = li.RecId();
            // The current package preselects the dialog, and choosing the same package returns
            // without a call.
            int oldPackageID = li.GetData("package_id", 0);
            SelectInput packageInput = new SelectInput
            {
                Title = "包装:",
                BindSQL = "goods.Goods.allPackage",
                Options = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "无") },
                Value = oldPackageID
            };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { packageInput }) == IDOK)
            {
                if (oldPackageID == packageInput.Value)
                    return;
                // Choosing 0, the "无" option, clears the package and needs a confirmation first.
                if (packageInput.Value == 0 && !Confirm("确定清除包装物？"))
                {
                    return;
                }
                // logistics_id carries the sub-waybill row's rec_id, paired with the new package
                // id.
                Dictionary<string, object> logistics = new Dictionary<string, object>();
                logistics.Add("logistics_id", recId);
                logistics.Add("package_id", packageInput.Value);
                DB.Call("wms.stockout.Sales.updateLogisticsOrderPackage", stockoutId, logistics);
                Q("#logistics_list").DbRefresh();
            }
        }

        [Click("#btn_chg_logistics_detail_spec")]
        void OnChgDetailSpec()
        {
            // tab_key of the detail tab is the stockout id, and exactly one detail row must be
            // selected.
            int stockoutId = Q("[name=logistics_detail_list]").AttrInt("tab_key", 0);
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return;
            }
            List<int> recId = Q("#logistics_detail_list").SelectedRowsId(false);
            if (recId.Count == 0)
            {
                Alert("请选择物流单货品");
                return;
            }
            if (recId.Count > 1)
            {
                Alert("请选择单一物流单货品");
                return;
            }
            // Any logistics_print_status above 0 blocks the move, so only unprinted rows can give
            // quantity.
            int status = Q("#logistics_detail_list").SelectedRow().GetData("logistics_print_status", 0);
            if (status > 0)
            {
                Alert("该物流单货品不是未打印状态,不能移动!");
                return;
            }
            //table的记录id，非子单id
            int destTableId = recId[0];
            // Reads rec_id, logistics_no and print status from every non-header row. A row becomes
            // a target option only when it is not the selected row, is still unprinted, and its
            // logistics_no has not been seen yet. For example, rows (11, A, 0), (12, A, 0) and
            // (13, B, 1) with row 11 selected offer only (12, A).
            List<Dictionary<string, object>> specs = Q("#logistics_detail_list").Fields("tr:not(.header)", "rec_id", new string[] { "logistics_no", "logistics_print_status" });
            HashSet<string> set = new HashSet<string>();
            List<KeyValuePair<int, string>> sonOrder = new List<KeyValuePair<int, string>>();
            foreach (Dictionary<string, object> row in specs)
            {
                string tmpNo = row["logistics_no"].ToString();
                int tmpTableId = row["rec_id"].ToInteger();
                int tmpStatus = row["logistics_print_status"].ToInteger();
                if (tmpTableId != destTableId && !set.Contains(tmpNo) && tmpStatus == 0)
                {
                    set.Add(tmpNo);
                    sonOrder.Add(new KeyValuePair<int, string>(tmpTableId, tmpNo));
                }
            }
            set = null;
            DecimalInput numInput = new DecimalInput
            {
                heighTitle = "货品移动",
                Title = "请选择移动数量",
                Value = 0
            };
            SelectInput sonSel = new SelectInput
            {
                Title = "请选择想移动到的子单:",
                Options = sonOrder,
                Value = 0
            };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { numInput, sonSel }) == IDOK)
            {
                decimal moveNum = numInput.Value;
                // A zero quantity aborts without any call.
                if (moveNum == 0)
                {
                    Alert("请输入数量");
                    return;
                }
                int son = sonSel.Value;
                // sonSel starts at 0, and that value aborts without a call.
                if (son == 0)
                {
                    Alert("请选择子单");
                    return;
                }
                string sonOrderNo = string.Empty;
                // The chosen rec_id is mapped back to its logistics_no. moveSpecNum receives that
                // number together with the selected row's rec_id and the quantity.
                foreach (KeyValuePair<int, string> kvp in sonSel.Options)
                {
                    if (kvp.Key == son)
                    {
                        sonOrderNo = kvp.Value;
                    }
                }
                DB.Call("wms.stockout.Waybill.moveSpecNum", stockoutId, destTableId, sonOrderNo, moveNum);
                Q("#logistics_detail_list").DbRefresh();
            }
        }

        /// <summary>
        /// ShowErrorList installs this as the click handler of the error window. btnId picks the
        /// action, cb is the reprint callback and ps carries the pars given there. An unknown btnId
        /// does nothing.
        /// </summary>
        private void ErrorListHandle(Action<SelectOrders, bool, Window> cb, object[] ps, Window self, string btnId)
        {
            switch (btnId)
            {
                case "btn_force_checkout":
                    TextInput input = new TextInput()
                    {
                        Title = "强制签出密码:",
                        Password = true
                    };
                    string password = String.Empty;
                    // If the password dialog is not confirmed, password keeps String.Empty and the
                    // checkout call is still made.
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
                    {
                        password = input.Value;
                    }
                    // ids come from the error window's selected rows. Further errors open a new
                    // window owned by that error window and replace errorWin.
                    List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                    IList errors = (IList)DB.Call("wms.stockout.Sales.checkout", ids, password);
                    if (errors.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(self, new ErrorListParams()
                        {
                            Title = "强制签出错误列表",
                            Key = "order_id",
                            Head = new TupleList {
                                { "order_no", "出库单号" },
                                { "error", "错误原因" }
                            },
                            Rows = errors,
                        });
                    }
                    break;
                case "btn_mark_print":
                    List<int> oids = self.Q("#error_list").SelectedRowsId(true);
                    if (oids.Count == 0)
                    {
                        self.Alert("请选择订单");
                        return;
                    }
                    // The status dialog is owned by the error window, and on IDOK those orders are
                    // refreshed with false as the second argument.
                    if (DoModal<StockSalesPrintStatusWindow, List<int>>(self, null, oids, null) == IDOK)
                    {
                        RefreshSelectedTrades(oids, false);
                    }
                    break;
                case "btn_print":
                    if (cb != null)
                    {
                        if (ps != null)
                        {
                            // Appends self to the stored arguments so they follow the
                            // SelectOrders, bool, Window order of the callback. For example, ps
                            // {orders, true} becomes {orders, true, self}.
                            object[] args = new object[ps.Length + 1];
                            Array.Copy(ps, args, ps.Length);
                            args[ps.Length] = self;
                            cb.DynamicInvoke(args);
                        }
                        else
                        {
                            cb.DynamicInvoke(self);
                        }
                    }
                    break;
            }
        }

        private void OnDblClickErrorList(Window self, Element tr)
        {
            // The row's order_no is used as the trade_no filter, and a row without one is ignored.
            string tid = tr.Field("order_no").Text;
            if (String.IsNullOrEmpty(tid))
                return;
            Dictionary<string, object> qp = new Dictionary<string, object> {
                { "trade_no", tid }, { "status", 0 }
            };
            LDB.Cfg["sales_print_is_query"] = 1;
            tradeList.DbPageBind("wms.stockout.Sales.query", qp);
        }

        private bool ShowErrorList(Window owner, IList errorList, Action<SelectOrders, bool, Window> cb, object[] pars)
        {
            // An empty list hides any open error window and returns false. Otherwise the window is
            // shown and true is returned.
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            // Force checkout is always offered. Reprint appears only with a callback, and setting
            // the print status only with the stock_salesout_print_mark_print right.
            TupleList buttons = new TupleList { { "btn_force_checkout", "强制签出" } };
            if (cb != null)
            {
                buttons.Add("btn_print", "重新打印");
            }
            if (ModelUtils.HasRight("stock_salesout_print_mark_print"))
            {
                buttons.Add("btn_mark_print", "设置打印状态");
            }
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "问题订单列表",
                Key = "order_id",
                Head = new TupleList {
                    { "order_no", "订单编号" },
                    { "error", "错误原因" }
                },
                Rows = errorList,
                Buttons = buttons,
                Click = new Action<Action<SelectOrders, bool, Window>, object[], Window, string>(this.ErrorListHandle),
                Params = new object[] { cb, pars },
                DblClick = this.OnDblClickErrorList
            });
            return true;
        }

        [Click("#btn_print_sendbill,#btn_print_sendbill_more")]
        void OnPrintSendBill(Element btn)
        {
            // A null result from GetSelectedOrders ends the method with nothing printed.
            SelectOrders selectOrders = GetSelectedOrders("物流公司不一致，是否继续打印发货单？", false, 2);
            if (selectOrders == null)
            {
                return;
            }
            // slient is false only for #btn_print_sendbill_more; a null btn or the plain button
            // prints silently.
            PrintSendBill(selectOrders, btn == null || !btn.Test("#btn_print_sendbill_more"), this);
        }

        public void PrintSendBill(SelectOrders selectOrders, bool slient, Window owner)
        {
            // The settings window returns the action to run, and a null config means nothing
            // happens.
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, 1, 0, slient, false, false);
            if (cfg == null)
                return;
            switch (cfg.Action)
            {
                case "preview":
                    // "preview" goes on to printing only when PreviewPrint returns true.
                    if (!PreviewPrint(owner, selectOrders, cfg, 1))
                        break;
                    goto case "print";
                case "print":
                    // PrintSendBill passes itself as the callback, with the same signature as
                    // PrintPlan.
                    CreateBatchAndPrint(owner, selectOrders, cfg, 1, 0, PrintSendBill);
                    break;
            }
        }
    }
}
