/*
 * Creates pick lists from the checked, visible rows of the trade list and prints pick lists,
 * logistics bills and send bills for them. CreatePickList validates the selection through
 * GetSelectedOrdersForMixPrint and calls the batch creation procedure. When the server reports an
 * unfinished run, it asks for a force password and calls itself again; forceCreatePwd,
 * selectedStockoutIds, lastZoneId and succeedCreatedPickOrderList carry state across that retry.
 * OnPrintPicklist goes through GetSelectedOrders and PrintPicklist, which may first preview data
 * built by GetPicklistData. CreateBatchAndPrint then makes a print batch, splits the orders into
 * chunks queued by AddPending, and starts RunPrintTask.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using JSON = CommonUtil.JSON;
using DB = LorreZo.Model.DB;
using Row = LorreZo.Model.Row;
using Cache = LorreZo.Model.Cache;
using PrintData = LorreZo.Service.PrintData;
using PrintTemplate = LorreZo.Service.PrintTemplate;

namespace LorreZo.Control
{
    partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Handles three buttons: a plain create button, a batch create button that reads zone,
        /// picker and size inputs, and a batch-print button that also reads which documents to
        /// print once the pick lists exist. Success, cancellation and database errors all end in
        /// the finally block, which resets the shared retry state.
        /// </summary>
        [Htmlayout.Click("#btn_create_pick_list_mix,#btn_create_pick_list_batch_mix,#btn_create_pick_list_batch_print_mix")]
        public void CreatePickList(Element btn)
        {
            // A false result ends the handler before any selection is read.
            if (!getWarehouseId(true))
                return;

            bool isPrintPickList = false;
            bool isPrintLogistics = false;
            bool isPrintSendbill = false;

            // Only the batch-print button reads the three print checkboxes. The other buttons keep
            // all flags false, so printMask stays 0 and nothing is printed afterwards.
            if (btn.Test("#btn_create_pick_list_batch_print_mix"))
            {
                isPrintPickList = Q("#print_picklist").BoolValue;
                isPrintLogistics = Q("#print_logistics").BoolValue;
                isPrintSendbill = Q("#print_sendbill").BoolValue;
            }

            // Bit 1 is logistics bills, bit 2 send bills and bit 4 pick lists, so logistics plus
            // pick list gives 5. GetSelectedOrdersForMixPrint decodes the same bits, and a mask of
            // 0 makes it apply its warehouse and batch checks.
            int printMask = 0;
            if (isPrintLogistics)
                printMask |= 1;
            if (isPrintSendbill)
                printMask |= 2;
            if (isPrintPickList)
                printMask |= 4;

            // null means the selection was rejected or a confirmation was declined, and the helper
            // has already shown any message.
            var selectOrders = GetSelectedOrdersForMixPrint(printMask);
            if (selectOrders == null)
                return;

            // Refuses the request only when every checked visible row has status 73. One row with
            // another status lets creation go on.
            bool isAllBaokuan = true;
            tradeList.ForEach((element) =>
            {
                if (element.GetData("status", 0) != 73)
                    isAllBaokuan = false;
            }, ":root > tr:checked:not([hidden])");
            if (isAllBaokuan)
            {
                Alert("不允许手工创建爆款波次");
                return;
            }

            // 本次选中订单是否已经创建分拣波次
            if (forceCreatePwd == null || forceCreatePwd.Length == 0)
            {
                // On a first attempt the selected rows must share one pick list number, and the
                // next check then requires that shared value to be blank after trimming, so any
                // row already in a pick list blocks creation. The set is never empty here because
                // the helper returns null when no row was collected. A forced retry, where
                // forceCreatePwd is set, skips both checks.
                var pickListNoCount = selectOrders.pickListNoSet.Count();
                if (pickListNoCount > 1)
                {
                    Alert("所选单据已存在波次");
                    return;
                }
            }
            if (forceCreatePwd == null || forceCreatePwd.Length == 0)
            {
                var onlyValue = selectOrders.pickListNoSet.First().Trim();
                if (onlyValue.Length != 0)
                {
                    Alert("所选单据已存在波次");
                    return;
                }
            }

            // The print context checks run only for the documents being printed, and the send-bill
            // check is skipped once the pick-list check has produced an error. The first message
            // found is shown and nothing is created.
            string printErrMsg = null;
            if (isPrintPickList)
                printErrMsg = BatchPrintUtils.CheckPickListPrintContext("stockout_print");
            if (printErrMsg == null && isPrintSendbill)
                printErrMsg = BatchPrintUtils.CheckSendbillPrintContext("stockout_print");
            if (printErrMsg != null)
            {
                Alert(printErrMsg);
                return;
            }

            // 默认货区从个性设置进行读取
            int zoneId = this.stockoutZoneId;
            // Non-batch buttons create one pick list holding all selected stockouts: with 30
            // selected rows the count is 1, the size 30 and the minimum 30, which passes the size
            // checks below. Batch buttons overwrite these values from the inputs and record the
            // chosen zone in lastZoneId.
            int pickerId = 0;
            pickListCount = 1;
            pickListSize = selectOrders.stockoutIdSet.ToList().Count;
            pickListMinOrder = pickListSize;
            if (btn.Test("#btn_create_pick_list_batch_mix") || btn.Test("#btn_create_pick_list_batch_print_mix"))
            {
                zoneId = Q("#pick_list_zone_id_mix").IntegerValue;
                lastZoneId = zoneId;
                pickerId = Q("#pick_list_picker_id_mix").IntegerValue;
                pickListCount = Q("#pick_list_count").IntegerValue;
                pickListSize = Q("#pick_list_size").IntegerValue;
                pickListMinOrder = Q("#pick_list_min_order").IntegerValue;
            }

            // When positionAllocationMode is 2, all zone and size validation is skipped and zoneId
            // is passed on as read.
            if (positionAllocationMode != 2)
            {
                if(forceCreatePwd == null || forceCreatePwd.Length == 0)
                {
                    // With no zone chosen, the zone comes from the rows. Two different queued
                    // zones are rejected, a single zone is adopted, and no zone gives 0. Rows with
                    // zone 0 are not in zoneIdSet, so a mix of zone 5 and unzoned rows adopts 5.
                    // lastZoneId keeps the result for a forced retry.
                    if (zoneId <= 0)
                    {
                        if (selectOrders.zoneIdSet.Count > 1)
                        {
                            Alert("所选单据排队货区不一致/无效，请选择出库货区!");
                            return;
                        }
                        else if (selectOrders.zoneIdSet.Count > 0)
                        {
                            zoneId = selectOrders.zoneIdSet.ToList()[0];
                            lastZoneId = zoneId;
                        }
                        else
                        {
                            zoneId = 0;
                            lastZoneId = zoneId;
                        }
                    }
                    else
                        if (selectOrders.zoneIdSet.Count > 1 || selectOrders.zoneIdSet.Count == 1 && selectOrders.zoneIdSet.ToList()[0] != zoneId)
                        {
                            // A chosen zone that differs from the rows' single queued zone, or
                            // rows queued in several zones, needs confirmation, and declining ends
                            // the handler.
                            if (!Confirm("所选单据已有排队货区，是否用选择的货区进行波次创建？"))
                                return;
                        }

                    // The size rules hold only on a first attempt: size and minimum must be
                    // positive, and the minimum may not exceed the size. For example, size 20 with
                    // minimum 25 is rejected.
                    if (pickListSize <= 0)
                    {
                        Alert("请输入波次大小");
                        return;
                    }
                    if (pickListMinOrder <= 0)
                    {
                        Alert("请输入最小订单数");
                        return;
                    }
                    if (pickListMinOrder > pickListSize)
                    {
                        Alert("最小订单数不可超过波次大小");
                        return;
                    }
                }
                else
                {
                    // On a forced retry the inputs are not validated again. A missing zone falls
                    // back to the zone settled on the first attempt, which lastZoneId still holds
                    // because the first call's finally block has not run yet.
                    if (zoneId <= 0)
                    {
                        zoneId = lastZoneId;
                    }
                }
            }

            // Only one warehouse can be present here: GetSelectedOrdersForMixPrint rejects
            // mixed warehouses when the mask is 0 or includes pick lists, and other masks are
            // rejected below.
            if (selectOrders.warehouseIdSet.Count > 1)
            {
                Alert("所选单据仓库不一致");
                return;
            }
            // warehouseIdSet is non-empty because at least one row was collected, so First()
            // yields the single warehouse.
            int warehouseId = selectOrders.warehouseIdSet.First();

            // The first attempt records the stockout ids and empties the success list. A forced
            // retry keeps both, so it sends the original ids and the pick lists already returned
            // back to the procedure.
            if (forceCreatePwd == null || forceCreatePwd.Length == 0)
            {
                selectedStockoutIds = selectOrders.stockoutIdSet.ToList();
                succeedCreatedPickOrderList.Clear();
            }

            try
            {
                // Besides the batch settings, the call receives the current success list, the
                // stored ids and the force password, which is null or empty on a first attempt.
                IDictionary result = (IDictionary)DB.Call("wms.stockout.Sales.batchCreatePickOrderWithAvailableOrders", succeedCreatedPickOrderList, selectedStockoutIds, warehouseId, pickListCount, pickListSize, pickListMinOrder, pickerId, zoneId, isPrintPickList, forceCreatePwd);
                // When pick_order_list is present, it replaces the success list. Each item must be
                // an IDictionary<string, object>, or the foreach cast throws.
                if (result.Contains("pick_order_list"))
                {
                    succeedCreatedPickOrderList.Clear();
                    IList pickOrderList = (IList)result["pick_order_list"];
                    foreach (IDictionary<string, object> pickOrder in pickOrderList)
                    {
                        succeedCreatedPickOrderList.Add(pickOrder);
                    }
                }

                // A finish value of false means the run stopped short. When present, the stock_num
                // JSON is decoded into the error list shown with the password prompt.
                if (result.Contains("finish") && (bool)result["finish"] == false)
                {
                    List<object> stockErrorList = null;
                    if (result.Contains("stock_num"))
                        stockErrorList = (List<object>)JSON.Decode((String)result["stock_num"]);

                    TextInput passwordText = new TextInput
                    {
                        heighTitle = " 请输入强制创建波次密码 ",
                        Title = "请输入强制创建波次密码",
                        Password = true,
                        ErrorList = stockErrorList
                    };

                    int ret = DoModal<TextInputWindow, InputField[]>(null, new InputField[] { passwordText });
                    // Any result other than 1 clears the password and returns, and the finally
                    // block still reports and prints whatever pick lists were already created.
                    if (ret != 1)
                    {
                        forceCreatePwd = string.Empty;
                        return;
                    }

                    // The retry runs inside this try block, so its own finally block reports,
                    // refreshes, prints and empties the success list first. This call's finally
                    // block then runs with an empty list, so it only repeats the resets and list
                    // refreshes.
                    forceCreatePwd = passwordText.Value;
                    CreatePickList(btn);
                    return;
                }
            }
            catch (LorreZo.Model.DbException ex)
            {
                // A database error is shown as its message. Because a return inside catch still
                // runs the finally block, pick lists created before the error are still reported
                // and printed.
                forceCreatePwd = string.Empty;
                selectedStockoutIds.Clear();

                Alert(ex.Message);
                return;
            }
            finally
            {
                // These resets run after success, cancellation and errors alike, so the next click
                // starts a fresh first attempt with no password, stored ids or remembered zone.
                forceCreatePwd = string.Empty;
                selectedStockoutIds.Clear();
                lastZoneId = 0;

                if (succeedCreatedPickOrderList.Count > 0)
                {
                    // Rows are keyed by rec_id and show pick_no and order_num through the
                    // #pick_temp row template.
                    var etp = new ErrorListParams
                    {
                        Title = "成功创建波次",
                        Key = "rec_id",
                        Head = new CommonUtil.TupleList{
                            {"pick_no","分拣波次号"},
                            {"order_num","波次订单数"}
                        },
                        Rows = succeedCreatedPickOrderList,
                        RowTemplate = "#pick_temp",
                    };

                    errorWin = ErrorListWindow.Show(this, etp);
                }

                // Refreshes the rows selected in this call, then rebinds the recent pick order
                // list for the warehouses in warehouseList.
                RefreshSelectedTrades(selectOrders.stockoutIdSet.ToList(), true);

                Q("#sorting_list").DbBind("wms.stockout.Sales.queryRecentPickOrder", warehouseList);

                if (printMask > 0)
                {
                    // Each created pick order with a nonzero rec_id is printed by pick id with the
                    // documents chosen in printMask; entries without rec_id are skipped.
                    foreach (IDictionary<string, object> pickOrder in succeedCreatedPickOrderList)
                    {
                        int pickId = (int)pickOrder.GetValue("rec_id", 0);
                        if (pickId == 0)
                            continue;

                        // In async mode each print is deferred with SetTimeout, and the closure
                        // captures its own pickId and flags, so emptying the success list
                        // afterwards does not affect queued prints. Otherwise prints run in turn,
                        // with a 2000 ms sleep that blocks the current thread after each one.
                        if (asyncPrint)
                        {
                            Htmlayout.Window.SetTimeout(() =>
                            {
                                var error = BatchPrintUtils.PrintOrdersByPickId(this,printContext,templates,0, pickId, isPrintPickList, isPrintLogistics, isPrintSendbill, tradeList);
                                if (error != null)
                                    Alert(error);
                            }, 1, true);
                        }
                        else
                        {
                            var error = BatchPrintUtils.PrintOrdersByPickId(this,printContext,templates,0, pickId, isPrintPickList, isPrintLogistics, isPrintSendbill, tradeList);
                            if (error != null)
                                Alert(error);
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                }

                succeedCreatedPickOrderList.Clear();
            }
        }

        /// <summary>
        /// Both buttons print pick lists for the checked rows. Only #btn_print_picklist_more passes
        /// slient as false, and a null btn counts as silent.
        /// </summary>
        [Htmlayout.Click("#btn_print_picklist,#btn_print_picklist_more")]
        void OnPrintPicklist(Element btn)
        {
            // The string is the confirmation shown when rows use different logistics, and
            // declining returns null. More than 500 selected orders are refused.
            var selectOrders = GetSelectedOrders("物流公司不一致，是否继续打印分拣波次？");
            if (selectOrders == null)
                return;

            if (selectOrders.orders.Count > 500)
            {
                Alert("所选订单数不能超过500");
                return;
            }
            var slient = btn == null || !btn.Test("#btn_print_picklist_more");
            PrintPicklist(selectOrders, slient, this);
        }

        /// <summary>
        /// Requests settings of type 4 from StockSalesPrintSettingWindow, and a null result
        /// cancels. Preview falls through to print only when the preview window returns IDOK. Print
        /// creates the batch with order mask 4 and logistics id 0, passing this method as the
        /// reprint callback.
        /// </summary>
        public void PrintPicklist(SelectOrders selectOrders, bool slient, Htmlayout.Window owner)
        {
            var pars = StockSalesPrintSettingWindow.Get(owner, 4, 0, slient);
            if (pars == null)
                return;

            switch (pars.Action)
            {
                case "preview":
                    // The preview loader builds one PrintData covering every order it is given,
                    // with preview set to true.
                    Func<PrintTemplate, List<int>, object, List<PrintData>> getPrintData = (template, orders, ext) =>
                    {
                        var pdata = GetPicklistData(orders, template, true);
                        return new List<PrintData> { pdata };
                    };

                    PrintPreviewParams prams = new PrintPreviewParams
                    {
                        TemplateId = pars.TemplateId.ToInteger(),
                        Orders = selectOrders.orders,
                        PrepareTemplate = templates.PrepareTemplate,
                        GetPrintData = getPrintData
                    };
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null, prams, null) != IDOK)
                        break;
                    goto case "print";

                case "print":
                    CreateBatchAndPrint(owner, selectOrders, pars, 4, 0, PrintPicklist);
                    break;
            }
        }

        [Htmlayout.Click("#btn_print_tags_more")]
        void OnPrintTagsTemplate()
        {
            if (!getWarehouseId(true))
                return;

            if (this.DoModal("StockSalesPrintTagsTemplateWindow") == IDOK)
                return;
        }

        [Htmlayout.Click("#btn_print_tags")]
        void OnPrintTags()
        {
            if (!getWarehouseId(true))
                return;

            // Uses the selected row ids of #trade_list; an empty selection shows an alert and
            // opens no window.
            var stockoutIds = Q("#trade_list").SelectedRowsId(false).ToList();
            if (stockoutIds.Count() == 0)
            {
                Alert("请选择订单,重新打印");
                return;
            }

            if (this.DoModal<StockSalesPrintTagsWindow, List<int>>(null, stockoutIds) == IDOK)
                return;
        }

        /// <summary>
        /// Returns null to stop printing when ShowErrorList returns true, or when the print batch
        /// read for the first order has rec_id 0. Otherwise it adds that batch through addBatch and
        /// returns its row. orders must be non-empty because orders[0] is read.
        /// </summary>
        Row ShowPrintBatch(Htmlayout.Window owner, SelectOrders selectOrders, Action<SelectOrders, bool, Htmlayout.Window> reprintFunction, IList errorList)
        {
            if (ShowErrorList(owner, errorList, reprintFunction, new object[] { selectOrders, true }))
                return null;

            // 重新获取打印批次信息
            Row pbrow = DB.Row("wms.stockout.Sales.getPrintBatchAdapter", selectOrders.orders[0]);
            int pb_id = pbrow["rec_id"].ToInteger();
            if (pb_id == 0)
                return null;
            addBatch(pbrow);
            return pbrow;
        }

        void CreateBatchAndPrint(Htmlayout.Window owner,
            SelectOrders selectOrders, PrintOrderCfg pars, int orderMask, int logisticsId,
            Action<SelectOrders, bool, Htmlayout.Window> reprintFunction)
        {
            // Free printing skips batch creation and queues with an empty batch number. Otherwise
            // a batch is made for the single warehouse found by findOnlyOneWarehouse, and its
            // batch_no is used.
            string batchNO;
            if (isFreePrint)
            {
                batchNO = string.Empty;
            }
            else
            {
                int wid = findOnlyOneWarehouse(warehouseId, selectOrders.orders);

                IList errorList = (IList)DB.Call("wms.stockout.Sales.makePrintBatch", wid, selectOrders.orders, 0, orderMask, logisticsId, stockoutZoneId, false, false);
                // 是否存在打印批次错误
                Row pbrow = ShowPrintBatch(owner, selectOrders, reprintFunction, errorList);
                if (pbrow == null)
                    return;

                batchNO = (String)pbrow["batch_no"];
            }

            // 分批打印,每批次数量为
            int bulkSize = externalPrintSize > 0 ? externalPrintSize : selectOrders.orders.Count;
            for (int i = 0; i < selectOrders.orders.Count; i += bulkSize)
            {
                List<int> orders = selectOrders.orders.Skip(i).Take(bulkSize).ToList();

                PendingPars tpars = new PendingPars
                {
                    templateType = pars.TemplateType,
                    templateId = pars.TemplateId,
                    copies = pars.Copies,
                    printNum = orders.Count,
                    cacheNum = orders.Count,
                };

                // A failed AddPending ends the method before RunPrintTask, so this call starts no
                // task.
                if (!AddPending(pars.PrinterName, orderMask, orders, batchNO, tpars, i))
                    return;
            }

            // Starts the print task for the printer after every chunk is queued, then hides the
            // error list.
            RunPrintTask(pars.PrinterName, false);
            HideErrorList();
        }

        /// <summary>
        /// Does nothing for previews. Otherwise it reads the print batch of the first stockout.
        /// Only when #batch_list has no row with that rec_id yet does it insert one at index 1,
        /// bind it and make it the only checked row.
        /// </summary>
        void RefreshTradeList(List<int> stockoutIds, bool preview)
        {
            if (preview)
                return;

            Row pbrow = DB.Row("wms.stockout.Sales.getPrintBatchAdapter", stockoutIds[0]);
            int pb_id = pbrow["rec_id"].ToInteger();
            Element batchList = Q("#batch_list");
            Element el = batchList.Q(string.Format("tr[rec_id={0}]", pb_id));
            if (el == null)
            {
                el = batchList.RowTemplate();
                batchList.Insert(el, 1);
                el.Bind(pbrow, "rec_id", "wms.stockout.Sales.recentPrintBatch");

                batchList.UnselectAll();
                el.SetState(ElementState.STATE_CHECKED, 0, true);

                // 要查看的不刷新, 避免翻页/查询状态影响已打印状态
                int status = Q("[qp=status]").IntegerValue;
                // With the status filter at 65 or -2, fewer than 100 ids hide the checked rows in
                // place, while 100 or more reload the whole trade list.
                if (status == 65 || status == -2)
                {
                    // 已选中的打印状态已经标识，刷新部分
                    if (stockoutIds.Count < 100)
                    {
                        tradeList.A(":root>tr:checked:not([hidden])").ForEach(o =>
                        {
                            o.SetAttr("hidden", string.Empty);
                        });
                    }
                    else
                        tradeList.DbRefresh();
                }
            }
        }

        /// <summary>
        /// Resolves the local template by id and printer name, then builds the data through the
        /// overload below.
        /// </summary>
        PrintData GetPicklistData(List<int> stockoutIds, string templateId, string printerName, bool preview)
        {
            object template = templates.Get(PrintTemplateType.LOCAL, templateId, printerName);
            return GetPicklistData(stockoutIds, template, preview);
        }

        PrintData GetPicklistData(List<int> stockoutIds, object template, bool preview)
        {
            // The field mask taken from the template goes to the database call, together with the
            // warehouse chosen by findOnlyOneWarehouse for these stockout ids.
            int itemFieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
            int wid = findOnlyOneWarehouse(warehouseId, stockoutIds);

            var map = (IDictionary<String, Object>)DB.Call("wms.stockout.Sales.getPickListPrintData", wid, stockoutIds, itemFieldsMask, stockoutZoneId, preview);
            // details becomes a table. summary_details and summary_details_line_feed arrive as
            // order fields and are moved below into Tables under the same names.
            PrintData pdata = PrintTemplate.DictionaryToPrintData(map, "details", "details");

            // 特殊处理打印商品明细
            String key = "summary_details";
            String lineFeedKey = "summary_details_line_feed";
            IList originalData = (IList)pdata.Order[key];
            IList lineFeedData = (IList)pdata.Order[lineFeedKey];

            IList<IDictionary<string, object>> lst = null;
            IList<IDictionary<string, object>> lineFeedLst = null;
            // Each list is reused when it is already typed as IList<IDictionary<string, object>>.
            // Otherwise its elements are copied with a cast that throws for any element that is
            // not such a dictionary. A null value fails in the foreach, so both keys must carry
            // lists.
            if(originalData is IList<IDictionary<string, object>>)
            {
                lst = (IList<IDictionary<string, object>>)originalData;
            }
            else
            {
                lst = new List<IDictionary<string, object>>();
                foreach (IDictionary<string, object> d in originalData)
                {
                    lst.Add(d);
                }
            }
            if (lineFeedData is IList<IDictionary<string, object>>)
            {
                lineFeedLst = (IList<IDictionary<string, object>>)lineFeedData;
            }
            else
            {
                lineFeedLst = new List<IDictionary<string, object>>();
                foreach (IDictionary<string, object> d in lineFeedData)
                {
                    lineFeedLst.Add(d);
                }
            }
            // The keys are removed from Order before the lists are added to Tables, so each list
            // appears in one place only.
            pdata.Order.Remove(key);
            pdata.Order.Remove(lineFeedKey);
            pdata.Tables.Add("summary_details", lst);
            pdata.Tables.Add("summary_details_line_feed", lineFeedLst);
            return pdata;
        }

        /// <summary>
        /// Collects checked, visible rows in display order into orders and per-warehouse lists.
        /// type 1 and 2 matter under free printing, where they add a confirmation and a reprint
        /// warning based on logistics_print_status or sendbill_print_status. type 2 also turns off
        /// the logistics comparison.
        /// </summary>
        SelectOrders GetSelectedOrders(string tip, bool forceLogisticsSame = false, int type = -1)
        {
            List<int> orders = new List<int>();
            Dictionary<int, List<int>> warehouse2StockoutId = new Dictionary<int, List<int>>();
            int logisticsId = 0;
            string logisticsType = string.Empty;

            bool quit = false, check = true, allow = allowSameLogisticsType;
            bool logiFlag = false;
            bool sendFlag = false;

            if (isFreePrint)
            {
                if (type == 1 || type == 2)
                {
                    if (!Confirm("您正在使用自由打印，是否继续？")) return null;
                }

                // 检查已打印物流单
                if (type == 1)
                {
                    tradeList.ForEach((element) =>
                    {
                        int count = element.GetData("logistics_print_status", 0);
                        if (count > 0)
                            logiFlag = true;
                    }, ":root > tr:checked:not([hidden])");
                    if (logiFlag && !Confirm("订单已打印物流单，确定重新打印吗？"))
                        return null;
                }

                // 检查已打印发货单
                if (type == 2)
                {
                    tradeList.ForEach((element) =>
                    {
                        int count = element.GetData("sendbill_print_status", 0);
                        if (count > 0)
                            sendFlag = true;
                    }, ":root > tr:checked:not([hidden])");
                    if (sendFlag && !Confirm("订单已打印发货单，确定重新打印吗？"))
                        return null;
                }
            }

            tradeList.ForEach((element) =>
            {
                int lid = element.GetData("logistics_id", 0);
                int wid = element.GetData("warehouse_id", 0);
                // The first row with a positive logistics_id becomes the reference, and rows
                // before it are not compared. With allowSameLogisticsType, rows match on
                // logistics_type and ebill_api joined by "-", so ids 3 and 7 with the same pair
                // still match; otherwise the ids must be equal.
                if (logisticsId > 0)
                {
                    bool isSameLogistics = false;
                    if (allow)
                    {
                        string curLogisticsType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", lid, "0") + "-" + Cache.GetItem("setting.Logistics.salesAll:ebill_api", lid, "0");
                        isSameLogistics = logisticsType == curLogisticsType;
                    }
                    else
                    {
                        isSameLogistics = logisticsId == lid;
                    }
                    // A mismatch with forceLogisticsSame alerts and aborts. Otherwise the tip is
                    // confirmed only once, because check turns false after the first acceptance,
                    // and the mismatching row is still added.
                    if (!isSameLogistics && type != 2)
                    {
                        if (forceLogisticsSame)
                        {
                            quit = true;
                            Alert(tip);
                            return true;
                        }
                        if (check && !Confirm(tip))
                        {
                            quit = true;
                            return true;
                        }
                        check = false;
                    }
                }
                else if (lid > 0)
                {
                    logisticsId = lid;
                    logisticsType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", lid, "0") + "-" + Cache.GetItem("setting.Logistics.salesAll:ebill_api", lid, "0");
                }

                // Every row that reaches this point is added, including rows without logistics,
                // and is also filed under its warehouse_id, which is 0 when absent.
                int recId = element.RecId();
                orders.Add(recId);

                List<int> curOrders;
                if (!warehouse2StockoutId.ContainsKey(wid))
                {
                    curOrders = new List<int>();
                    warehouse2StockoutId.Add(wid, curOrders);
                }
                else
                    curOrders = warehouse2StockoutId[wid];
                curOrders.Add(recId);
                return false;
            }, ":root > tr:checked:not([hidden])");

            // quit, set inside the loop by an alert or a declined confirmation, makes the method
            // return null.
            if (quit)
                return null;

            if (orders.Count == 0)
            {
                Alert("请选择订单");
                return null;
            }

            // forceLogisticsSame also requires at least one row with a logistics company.
            if (forceLogisticsSame && logisticsId == 0)
            {
                Alert("订单未设置物流公司");
                return null;
            }

            // 打印批次仓库与当前保持一直, 否则引发打印数据错误
            bool success = getWarehouseId(false);
            // The window's current warehouse is used only when getWarehouseId(false) succeeds;
            // otherwise 0 is used.
            int selectedWarehouseId = success ? warehouseId : 0;

            return new SelectOrders
            {
                orders = orders,
                logisticsId = logisticsId,
                warehouseId = selectedWarehouseId,
                warehouse2StockoutId = warehouse2StockoutId
            };
        }

        /// <summary>
        /// Gathers checked, visible rows into sets and maps keyed by warehouse, logistics, batch,
        /// pick list and zone, then rejects mixes that the print mask does not allow. The bits
        /// follow CreatePickList: 1 logistics, 2 send bill, 4 pick list.
        /// </summary>
        SelectOrdersForMixPrint GetSelectedOrdersForMixPrint(int printMask = 0)
        {
            bool logiFlag = false;
            bool sendFlag = false;

            bool isNoLogisticsNo = false;
            bool isPrintLogistics = (printMask & 1) != 0;
            bool isPrintSendbill = (printMask & 2) != 0;
            bool isPrintPickList = (printMask & 4) != 0;
            // stock_print_logistics_allow_mix sets the rule for printing logistics bills: 0
            // forbids different logistics ids, 1 forbids different logistics types, and any other
            // value allows both. stockout_print_sendbill_without_logistics is read only when send
            // bills are printed.
            var allowPrintMask = DB.Cfg.Get("stock_print_logistics_allow_mix", 0);
            bool printSendbillFree = false;
            if (isPrintSendbill)
                printSendbillFree = DB.Cfg.Get("stockout_print_sendbill_without_logistics", false);

            // Free printing asks for confirmation before logistics or send-bill printing, and
            // warns again when a checked row was already printed.
            if (isFreePrint)
            {
                // 提示检查已打印单据
                if (isPrintLogistics || isPrintSendbill)
                {
                    if (!Confirm("您正在使用自由打印，是否继续？")) return null;
                }

                // 检查已打印物流单
                if (isPrintLogistics)
                {
                    tradeList.ForEach((element) =>
                    {
                        int count = element.GetData("logistics_print_status", 0);
                        if (count > 0)
                            logiFlag = true;
                    }, ":root > tr:checked:not([hidden])");
                    if (logiFlag && !Confirm("订单已打印物流单，确定重新打印吗？"))
                        return null;
                }

                // 检查已打印发货单
                if (isPrintSendbill)
                {
                    tradeList.ForEach((element) =>
                    {
                        int count = element.GetData("sendbill_print_status", 0);
                        if (count > 0)
                            sendFlag = true;
                    }, ":root > tr:checked:not([hidden])");
                    if (sendFlag && !Confirm("订单已打印发货单，确定重新打印吗？"))
                        return null;
                }
            }

            HashSet<string> logisticsTypeList = new HashSet<string>();
            HashSet<string> batchNoList = new HashSet<string>();
            HashSet<string> pickListNoList = new HashSet<string>();
            HashSet<int> warehouseIdSet = new HashSet<int>();
            HashSet<int> stockoutIdSet = new HashSet<int>();
            List<int> selectedStockoutIdList = new List<int>();
            Dictionary<int, List<int>> warehouse2StockoutId = new Dictionary<int, List<int>>();
            Dictionary<int, HashSet<string>> warehouse2BatchNoSet = new Dictionary<int, HashSet<string>>();
            List<int> sequenceStockoutList = new List<int>();
            Dictionary<int, Dictionary<int, List<int>>> warehouse2logistics2StockoutMap = new Dictionary<int, Dictionary<int, List<int>>>();
            HashSet<int> logisticsIdSet = new HashSet<int>();
            HashSet<int> zoneIdSet = new HashSet<int>();
            tradeList.ForEach((element) =>
            {
                var logisticsNo=element.Field("logistics_no").StringValue;
                // A row without logistics_no is left out of every collection and flags the
                // selection. The selection is then rejected as a whole below, unless send bills
                // may be printed without logistics.
                if (string.IsNullOrEmpty(logisticsNo) && !printSendbillFree)
                {
                    isNoLogisticsNo = true;
                    return;
                }

                int recId = element.RecId();
                int wid = element.GetData("warehouse_id", 0);
                int zoneId = element.GetData("zone_id", 0);
                int lid = element.GetData("logistics_id", 0);
                string batchNo = element.Field("batch_no").Value.ToString();
                string pickListNo = element.Field("picklist_no").Value.ToString();

                List<int> curOrders;
                Dictionary<int, List<int>> curLidOrders;
                // Builds the warehouse to logistics to stockout map, creating the inner dictionary
                // and list on first sight. sequenceStockoutList keeps the rows in display order.
                if (!warehouse2logistics2StockoutMap.ContainsKey(wid))
                {
                    curOrders = new List<int>();
                    curLidOrders = new Dictionary<int, List<int>>();
                    curLidOrders.Add(lid, curOrders);
                    warehouse2logistics2StockoutMap.Add(wid, curLidOrders);
                }
                else
                {
                    curLidOrders = warehouse2logistics2StockoutMap[wid];
                    if (!curLidOrders.ContainsKey(lid))
                    {
                        curOrders = new List<int>();
                        curLidOrders.Add(lid, curOrders);
                    }
                    else
                        curOrders = curLidOrders[lid];
                }
                curOrders.Add(recId);
                sequenceStockoutList.Add(recId);

                List<int> curWareHouseOrders;
                if (!warehouse2StockoutId.ContainsKey(wid))
                {
                    curWareHouseOrders = new List<int>();
                    warehouse2StockoutId.Add(wid, curWareHouseOrders);
                }
                else
                    curWareHouseOrders = warehouse2StockoutId[wid];
                curWareHouseOrders.Add(recId);
                stockoutIdSet.Add(recId);

                warehouseIdSet.Add(wid);

                // The logistics type key joins logistics_type and ebill_api from the cache with
                // "-", each defaulting to "0".
                string lType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", lid, "0") + "-" + Cache.GetItem("setting.Logistics.salesAll:ebill_api", lid, "0");

                logisticsTypeList.Add(lType);
                batchNoList.Add(batchNo);

                HashSet<string> curBatchNoSet;
                if (!warehouse2BatchNoSet.ContainsKey(wid))
                {
                    curBatchNoSet = new HashSet<string>();
                    warehouse2BatchNoSet.Add(wid, curBatchNoSet);
                }
                else
                    curBatchNoSet = warehouse2BatchNoSet[wid];
                curBatchNoSet.Add(batchNo);

                pickListNoList.Add(pickListNo);
                logisticsIdSet.Add(lid);

                // Only positive zone ids are recorded, so unzoned rows do not count as a different
                // zone.
                if (zoneId > 0)
                {
                    zoneIdSet.Add(zoneId);
                }

            }, ":root > tr:checked:not([hidden])");

            // Without print bits, or when pick lists are printed, all rows must be in one
            // warehouse. This check runs before the missing logistics number check, so its message
            // is shown first.
            if (printMask == 0 || isPrintPickList)
            {
                if (warehouseIdSet.Count > 1)
                {
                    Alert("所选单据仓库不一致");
                    return null;
                }
            }

            if (isNoLogisticsNo && !printSendbillFree)
            {
                Alert("存在出库单无物流单号");
                return null;
            }
            // An empty map means no checked row was collected, which guarantees non-empty sets for
            // callers such as CreatePickList.
            if (warehouse2logistics2StockoutMap.Count == 0)
            {
                Alert("请选择单据");
                return null;
            }
            if (isPrintLogistics && allowPrintMask == 0 && logisticsIdSet.Count > 1)
            {
                Alert("不允许多物流混合打印");
                return null;
            }
            if (isPrintLogistics && allowPrintMask == 1 && logisticsTypeList.Count > 1)
            {
                Alert("不允许多物流类型混合打印");
                return null;
            }

            // Batch numbers must match across the whole selection under the same condition as the
            // warehouse rule, and the loop below requires one batch number within each warehouse.
            // Mixed batches are therefore allowed only across warehouses, when printing logistics
            // or send bills without pick lists.
            if (printMask == 0 || isPrintPickList)
            {
                if (batchNoList.Count > 1)
                {
                    Alert("所选单据打印批次不一致");
                    return null;
                }
            }

            foreach (KeyValuePair<int, HashSet<string>> kvp in warehouse2BatchNoSet)
            {
                if (kvp.Value.Count > 1)
                {
                    Alert("（某仓库的）单据打印批次不一致");
                    return null;
                }
            }

            return new SelectOrdersForMixPrint
            {
                logisticsTypeSet = logisticsTypeList,
                batchNoSet = batchNoList,
                pickListNoSet = pickListNoList,
                warehouse2logistics2StockoutMap = warehouse2logistics2StockoutMap,
                warehouseIdSet = warehouseIdSet,
                stockoutIdSet = stockoutIdSet,
                warehouse2StockoutId = warehouse2StockoutId,
                warehouse2BatchNoSet = warehouse2BatchNoSet,
                logisticsIdSet = logisticsIdSet,
                zoneIdSet = zoneIdSet,
                selectedStockoutIdList = selectedStockoutIdList,
                sequenceStockoutList = sequenceStockoutList,
            };
        }

        /// <summary>
        /// Returns false without a message for an empty chunk, and with an alert when the printer
        /// has no print context. Otherwise it appends a pending entry carrying the mask, orders,
        /// batch number and settings, with seq wrapped in a RefValue and leftData and cacheData
        /// starting as null.
        /// </summary>
        private bool AddPending(string printerName, int orderMask, List<int> orders,
                                string batchNO, PendingPars pars, int seq = 0)
        {
            var len = orders.Count;
            if (len == 0)
                return false;

            PrintContext pcontext = GetPrinterContext(printerName);
            if (pcontext == null)
            {
                Alert("访问打印机出错");
                return false;
            }

            pcontext.pending.Add(new PendingData()
            {
                orderMask = orderMask,
                orders = orders,
                leftData = null,
                batchNO = batchNO,
                copies = pars.copies,
                pars = pars,
                seq = new CommonUtil.RefValue<int>(seq),
                cacheData = null
            });
            return true;
        }
    }
}
