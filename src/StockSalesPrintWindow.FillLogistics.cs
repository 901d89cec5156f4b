/*
 * Previews, batches and fills logistics numbers for the sales stockout print window, all from the
 * rows checked in the trade list. Each menu or button handler first gathers and checks the checked
 * rows, often through GetSelectedOrders, then either calls a server procedure through DB or opens
 * a modal dialog that receives a SelectOrders or dictionary object and writes its outcome back
 * into it. Print previews share GetBillPrintData, which fetches compressed print data page by page
 * and raises a shared RefValue sequence to the highest picklist_seq seen. After a change the
 * handlers refresh the selected rows or the whole trade list so the grid matches the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Media;
using LorreZo.Service;
using LorreZo.Control;

namespace LorreZo.Control
{
    partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Previews print output once per warehouse in selectOrders.warehouse2StockoutId and
        /// returns true only if every warehouse passes; an empty map returns true at once.
        /// Component-based template types are queued for printing instead of opened in the preview
        /// window, a second group of types is refused with an alert, and any other type opens
        /// PrintPreviewWindow. The orderMask passed here is used for data fetching in both the
        /// queued and the windowed paths.
        /// </summary>
        private bool PreviewPrint(Window owner, SelectOrders selectOrders, PrintOrderCfg pars, int orderMask)
        {

            Dictionary<int, List<int>> warehouse2StockoutId = selectOrders.warehouse2StockoutId;
            foreach (KeyValuePair<int, List<int>> kv in warehouse2StockoutId)
            {
                List<int> stockoutIds = kv.Value;

                // These template types are handed to the printing component: the pending job is
                // added and RunPrintTask starts it, then the loop moves on to the next warehouse
                // without opening the preview window.
                if (pars.TemplateType == PrintTemplateType.CAINIAO || pars.TemplateType == PrintTemplateType.PDD || pars.TemplateType == PrintTemplateType.JD || pars.TemplateType == PrintTemplateType.DOUYIN || pars.TemplateType == PrintTemplateType.MEITUAN || pars.TemplateType == PrintTemplateType.XIAOHONGSHU || pars.TemplateType == PrintTemplateType.YOUZAN || pars.TemplateType == PrintTemplateType.DEWU)
                {
                    // The limit counts every selected order across all warehouses, not only this
                    // warehouse's stockout ids, so 6 orders split 3 and 3 are still refused.
                    if (selectOrders.orders.Count > 5)
                    {
                        Alert("组件打印预览最多支持5单");
                        return false;
                    }

                    // printNum and cacheNum are both this warehouse's stockout count; if queuing
                    // fails the whole preview stops and returns false.
                    if (!AddPending(pars.PrinterName, orderMask, stockoutIds, String.Empty, new PendingPars(){templateType = pars.TemplateType,templateId=pars.TemplateId,copies = pars.Copies,printNum = stockoutIds.Count, cacheNum=stockoutIds.Count}))
                    {
                        return false;
                    }
                    RunPrintTask(pars.PrinterName, true, false);
                    continue;
                }
                else if (pars.TemplateType == PrintTemplateType.YUNJI || pars.TemplateType == PrintTemplateType.KUAISHOU || pars.TemplateType == PrintTemplateType.WXVIDEO || pars.TemplateType == PrintTemplateType.WEIPINHUI || pars.TemplateType == PrintTemplateType.TXHJ || pars.TemplateType == PrintTemplateType.HUAWEI || pars.TemplateType == PrintTemplateType.AKC)
                {
                    // Builds the platform name shown in the alert; WXVIDEO is in the condition but
                    // has no case, so for it the name stays empty.
                    string tmTemplateTypeStr = String.Empty;
                    switch (pars.TemplateType)
                    {
                        case PrintTemplateType.YUNJI:
                            tmTemplateTypeStr = "云集";
                            break;
                        case PrintTemplateType.KUAISHOU:
                            tmTemplateTypeStr = "快手";
                            break;
                        case PrintTemplateType.WEIPINHUI:
                            tmTemplateTypeStr = "唯品会";
                            break;
                        case PrintTemplateType.TXHJ:
                            tmTemplateTypeStr = "荟聚";
                            break;
                        case PrintTemplateType.HUAWEI:
                            tmTemplateTypeStr = "华为";
                            break;
                        case PrintTemplateType.AKC:
                            tmTemplateTypeStr = "爱库存";
                            break;
                        default:
                            break;
                    }
                    Alert("" + tmTemplateTypeStr + "打印组件暂不支持预览!");
                    return false;
                }

                // One sequence holder is shared by every call the preview window makes to the
                // getter, so picklist_seq keeps rising across pages and repeated fetches of this
                // warehouse.
                RefValue<int> seq = new RefValue<int>(0);
                var printDataGetter = new Func<PrintTemplate, List<int>, object, List<PrintData>>((template, orders, other) =>
                {
                    return GetBillPrintData(orders, template, seq, orderMask, true);
                });
                // Only a dialog result of 1 lets the loop go on to the next warehouse; any other
                // result ends the preview with false.
                switch (DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null, new PrintPreviewParams()
                {
                    TemplateId = IsNumberic(pars.TemplateId) ? pars.TemplateId.ToInteger() : 0,
                    Orders = stockoutIds,
                    More = true,
                    PrepareTemplate = templates.PrepareTemplate,
                    printTemplateType = pars.TemplateType,
                    imgUrls = imgUrls,
                    GetPrintData = printDataGetter
                }))
                {
                    case 1:
                        break;
                    default:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports whether the text converts to a 32-bit integer with Convert.ToInt32; text that is
        /// not a number or is out of int range throws and gives false, while a null string converts
        /// to 0 and gives true.
        /// </summary>
        private bool IsNumberic(string oText)

        {

            try

            {

                Convert.ToInt32(oText);

                return true;

            }

            catch

            {

                return false;

            }

        }

        /// <summary>
        /// Fetches print data for the stockout ids in pages of pageSize and joins the decompressed
        /// pages in order. The current seq value is sent with each page request and
        /// UncompressPrintData then raises seq, so a later page starts from the highest
        /// picklist_seq returned so far. The page index i is passed as the order sequence offset so
        /// numbering continues across pages.
        /// </summary>
        public List<PrintData> GetBillPrintData(List<int> stockoutIds, object template, RefValue<int> seq, int orderMask, bool preview, bool needPrintTemplate = true)
        {

            int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
            int skipNum = pageSize;
            List<PrintData> datas = new List<PrintData>();
            for (int i = 0; i < stockoutIds.Count; i += pageSize)
            {
                List<int> stockoutSubList = new List<int>();
                // Take then Skip cuts out the window [i, i + pageSize): with pageSize 50 and 120
                // ids the passes take 0–49, 50–99 and 100–119, because skipNum grows to 100 and
                // then 150 while i grows to 50 and then 100.
                stockoutSubList = stockoutIds.Take(skipNum).Skip(i).ToList();
                skipNum = skipNum + pageSize;
                // The print mode argument is 2 when isFreePrint is set and 0 otherwise;
                // stockoutZoneId and preview come from the window state and the caller.
                IDictionary<string, object> printData = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedPrintData", stockoutSubList, seq.Value, orderMask, fieldsMask, stockoutZoneId, preview, isFreePrint ? 2 : 0, true);
                datas = datas.Concat(UncompressPrintData(printData, seq, i)).ToList();
            }
            return datas;

        }

        /// <summary>
        /// Converts each order dictionary to PrintData with its "details" list, and when seq is
        /// given raises seq.Value to the largest picklist_seq among the orders; seq never goes
        /// down.
        /// </summary>
        private List<PrintData> ListMapToPrintData(IList orders, RefValue<int> seq)
        {
            List<PrintData> datasList = new List<PrintData>();
            foreach (IDictionary<string, object> order in orders)
            {
                datasList.Add(PrintTemplate.DictionaryToPrintData(order, "details", "details"));
                if (seq != null && (int)order["picklist_seq"] > seq.Value)
                {
                    seq.Value = (int)order["picklist_seq"];
                }
            }
            return datasList;
        }

        /// <summary>
        /// Expands one compressed page into PrintData and, when seq is given, raises it to the
        /// highest picklist_seq in the page; orders with no picklist_seq count as 0 and leave seq
        /// unchanged.
        /// </summary>
        private List<PrintData> UncompressPrintData(IDictionary<string, object> printData, RefValue<int> seq, int orderSeqAdd)
        {
            List<PrintData> datasList = PrintTemplate.UnCompressPrintData(printData, null, orderSeqAdd);
            if (seq != null)
            {
                foreach (PrintData pd in datasList)
                {
                    int tSeq = (int)pd.Order.GetValue("picklist_seq", 0);
                    if (tSeq > seq.Value)
                    {
                        seq.Value = tSeq;
                    }
                }
            }
            return datasList;
        }

        [Command("#mnu_clear_print_batch")]
        [Click("#mnu_clear_print_batch")]
        void OnClearPrintBatch()
        {
            // Clears the print batch of the selected trade rows after the user confirms, then
            // reloads both the trade list and the batch list so neither shows the removed batch.
            List<int> stockoutIds = tradeList.SelectedRowsId();
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定清除所选订单打印批次？"))
            {
                return;
            }
            DB.Exec("wms.stockout.Sales.clearPrintBatch", stockoutIds);         
            Q("#trade_list").DbRefresh();
            Q("#batch_list").DbRefresh();
        }

        /// <summary>
        /// Returns true on the first element of a1 found in a2; an empty a1 gives false.
        /// </summary>
        private bool IsIntersect(List<int> a1, List<int> a2)
        {
            foreach (var item in a1)
            {
                if (a2.Contains(item.ToInteger()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes items from a1 in place, one occurrence for each element of a2, since List.Remove
        /// drops only the first match; if a1 holds 3 twice and a2 holds it once, one 3 stays.
        /// </summary>
        private void Subtract(List<int> a1, List<int> a2)
        {
            foreach (var item in a2)
            {
                a1.Remove(item);
            }
        }

        [Command("#mun_get_recipient_parent_waybill")]
        void OnFillRecipientParentWaybill()
        {
            // The -1 values mean no logistics company or warehouse has been seen yet, so the first
            // checked row sets them and every later row must match. printBtn starts false so the
            // refresh below runs only when the dialog sets it.
            SelectOrders selectedOrders = new SelectOrders();
            selectedOrders.orders = new List<int>();
            selectedOrders.logisticsId = -1;
            selectedOrders.warehouseId = -1;
            selectedOrders.printBtn = false;
            // Configured cap on how many rows one request may cover, 1000 by default.
            int onceGetCount= DB.Cfg.Get("once_get_recipient_parent_waybill_count", 1000);

            // Checks each checked, visible row and throws an AlertException on the first rule it
            // breaks, so nothing is collected once a row fails.
            tradeList.ForEach(element =>
            {
                int logisticsId = element.GetData("logistics_id", 0);
                int status = element.GetData("status", 0);
                string logisticsNo = element.Field("logistics_no").StringValue;
                int waerhouseId = element.GetData("warehouse_id", 0);
                if (!string.IsNullOrEmpty(logisticsNo))
                {
                    throw new AlertException("所选订单已获取物流单号，请重新选择");
                }
                // Only rows whose status equals 65 are accepted here.
                if (status != 65)
                {
                    throw new AlertException("存在出库单状态不是待处理，请重新操作");
                }
                if (selectedOrders.logisticsId != -1 && selectedOrders.logisticsId != logisticsId)
                {
                    throw new AlertException("所选单据存在多个物流公司，请重新操作");
                }
                // With the default cap of 1000, the 1001st row finds Count at 1000, which is above
                // 999, and is refused, so at most onceGetCount rows are collected.
                if (selectedOrders.orders.Count > onceGetCount - 1)
                {
                    throw new AlertException(string.Format("选择单据数量超过:{0} 单, 请重新选择", onceGetCount));
                }
                if (selectedOrders.warehouseId != -1 && selectedOrders.warehouseId != waerhouseId)
                {
                    throw new AlertException("选中多个仓库，禁止该操作! 请单选重试");
                }
                selectedOrders.logisticsId = logisticsId;
                selectedOrders.warehouseId = waerhouseId;
                selectedOrders.orders.Add(element.RecId());
            }, "tr:checked:not([hidden])");
            if (selectedOrders.orders.Count == 0)
            {
                throw new AlertException("未选择单据");
            }
            // The electronic bill API setting of the one shared logistics company is read from the
            // cache; a missing entry defaults to "0" and is refused the same as an explicit 0.
            int logisticsApi = Cache.GetItem("setting.Logistics.salesAll:ebill_api", selectedOrders.logisticsId, "0").ToInteger();
            if (logisticsApi == 0)
            {
                throw new AlertException("该单据所选物流不支持子母单业务");
            }

            DoModal<StockSalesRecipientParentWaybillWindow, SelectOrders>(null, selectedOrders);

            if (selectedOrders.printBtn)
            {
                tradeList.DbRefresh();
            }
        }

        [Command("#mun_get_raw_parent_waybill")]
        void OnFillRawParentWaybill()
        {
            // Unlike the recipient variant, this handler records each rule broken in a flag while
            // walking the rows and checks the flags afterwards in a fixed order, so only the first
            // failing rule's alert is shown.
            SelectOrders selectedOrders = new SelectOrders();
            int logisticsId = 0;
            int status = 0;
            string logisticsNo = string.Empty;
            List<int> ids = new List<int>();
            List<int> logisticsIdList = new List<int>();

            bool isMultiLogistics = false;
            bool noLogistics = false;
            bool hasLogisticsNo = false;
            bool errorStatus = false;

            tradeList.ForEach(element =>
            {
                // logisticsId keeps the last row's value after the loop; the multi-company check
                // below ensures it equals every other row's value before it is used.
                logisticsId = element.GetData("logistics_id", 0);
                status = element.GetData("status", 0);
                logisticsNo = element.Field("logistics_no").StringValue;
                logisticsNo = element.Field("logistics_no").StringValue;
                // The list only ever holds the first row's logistics id, which each later row is
                // compared with.
                if (logisticsIdList.Count() == 0)
                {
                    logisticsIdList.Add(logisticsId);
                }
                else if (logisticsIdList[0] != logisticsId)
                {
                    isMultiLogistics = true;
                }
                if (logisticsId <= 0)
                {
                    noLogistics = true;
                }
                if (!string.IsNullOrEmpty(logisticsNo))
                {
                    hasLogisticsNo = true;
                }
                // Waiting-processing and both send-waiting statuses are accepted; any other status
                // sets the flag.
                if (status != (int)PicklistStatus.WAITING_PROCESSING && status != (int)PicklistStatus.SEND_WAITING_LACK && status != (int)PicklistStatus.SEND_WAITING_UPDATE)
                {
                    errorStatus = true;
                }
                ids.Add(element.RecId());
            }, "tr:checked:not([hidden])");

            if (isMultiLogistics)
            {
                Alert("所选单据存在多个物流公司");
                return;
            }
            if (noLogistics)
            {
                Alert("请选择物流公司");
                return;
            }
            if (hasLogisticsNo)
            {
                Alert("所选订单已获取物流单，请重新选择");
                return;
            }
            if (errorStatus)
            {
                Alert("所选订单状态不是待处理或缺货状态，请重新选择");
                return;
            }
            // With no checked rows none of the flags is set, so the dialog opens with an empty id
            // list and logistics id 0. The trade list is reloaded after the dialog whatever it
            // returns.
            selectedOrders.orders = ids;
            selectedOrders.logisticsId = logisticsId;
            DoModal<StockSalesRawParentWaybillWindow, SelectOrders>(null, selectedOrders);

            tradeList.DbRefresh();

        }

        [Command("#mnu_repick")]
        void OnRePick()
        {
            // getWarehouseId(true) has to succeed before any selection is read; when it returns
            // false the handler stops without another message.
            if (!getWarehouseId(true))
            {
                return;
            }
            List<int> stockoutIds = tradeList.SelectedRowsId();
            if (stockoutIds.Count == 0)
            {
                Alert("请选择单据");
                return;
            }
            SelectOrdersForRepick selectedOrders = new SelectOrdersForRepick() { stockoutIds = stockoutIds };

            // On result 1, failures written back into selectedOrders.Errorlist are listed in an
            // error window; only when there are none are the selected rows refreshed.
            switch (DoModal<StockSalesRePickWindow, SelectOrdersForRepick>(null, selectedOrders))
            {
                case 1:
                    if (selectedOrders.Errorlist != null && selectedOrders.Errorlist.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "失败列表",
                            Head = new TupleList { { "no", "出库单" }, { "error", "错误原因" } },
                            Rows = selectedOrders.Errorlist,
                            RowTemplate = "#no_temp"
                        });
                    }
                    else
                    {
                        RefreshSelectedTrades(stockoutIds);
                    }
                    break;
                default:
                    break;
            }
        }


        [Command("#mnu_logistics_sjzps")]
        void MnuLogisticsSjzps()
        {
            List<int> stockoutIds = tradeList.SelectedRowsId();
            if (stockoutIds.Count == 0)
            {
                Alert("请选择单据");
                return;
            }

            // GetSelectedOrders returns null when the selection is rejected, here when the rows
            // use different logistics companies.
            SelectOrders selectedOrders = GetSelectedOrders("物流公司不一致，请重新选择！");
            if (selectedOrders == null)
            {
                return;
            }
            // The cached logistics_type of the shared company must contain the text "2152"; a
            // missing entry defaults to "0" and is refused.
            if (!Cache.GetItem("setting.Logistics.salesAll:logistics_type", selectedOrders.logisticsId, "0").Contains("2152"))
            {
                Alert("仅支持商家配送的订单，请重新选择！");
                return;
            }
            IDictionary<string, object> reqData = new Dictionary<string, object>();
            reqData.Add("stockoutIds", selectedOrders.orders);
            reqData.Add("logistics_id", selectedOrders.logisticsId);
            int success = 0;
            // The dialog writes its outcome back into reqData; the list is reloaded only on result
            // 1 with a nonzero "success".
            switch (DoModal<SJZPSTypeGetLogistics, IDictionary<string, object>>(null, reqData))
            {
                case 1:
                    success = (int)reqData.GetValue("success", 0);
                    if (success != 0)
                    {
                        Q("#trade_list").DbRefresh();
                    }
                    break;
            }
        }

        [Command("#mnu_fill_all_logistics")]
        [Click("#mnu_fill_all_logistics")]
        void MnuFillAllLogistics()
        {
            // Each checked row is either refused into errorList with a reason or added to reqList,
            // and all of reqList is then sent in one batchAllocLogisticsNo call.
            List<Dictionary<string, object>> errorList = new List<Dictionary<string, object>>();
            List<int> reqList = new List<int>();
     
            int onceGetCount = DB.Cfg.Get("sys_ebill_manual_to_auto", 100);//一次获取单号小于设置时同步获取  大于设置时异步获取
            int total = 0;
            List<int> totalIds = new List<int>();
            // Inside the callback, return only skips to the next row, so a refused row never
            // reaches the later checks.
            ForEach(element =>
            {
                total++;
                string logisticsNo = element.GetData("logistics_no", string.Empty);
                string stockoutNo = element.GetData("stockout_no", string.Empty);
                int stockoutId = element.RecId();
                totalIds.Add(stockoutId);
                if (logisticsNo != null && !logisticsNo.Equals(string.Empty))
                {
                    errorList.Add(new Dictionary<string, object>() { { "stockout_no", stockoutNo }, { "stockout_id", stockoutId }, { "error_msg", "出库单已存在物流单号" } });
                    return;
                }
                int logisticsId = element.GetData("logistics_id", 0);

                // A company whose ebill_api setting is "0" or missing is treated as paper waybills
                // and refused.
                string ebillApi = Cache.GetItem("setting.Logistics.salesAll:ebill_api", logisticsId, "0");
                string logisticsType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", logisticsId, "0");
                if (ebillApi.Equals("0"))
                {
                    errorList.Add(new Dictionary<string, object>() { { "stockout_no", stockoutNo }, { "stockout_id", stockoutId }, { "error_msg", "纸质面单物流不能获取电子面单" } });
                    return;
                }
                int status = element.GetData("status", 0);
                if (status != (int)PicklistStatus.WAITING_PROCESSING && status != (int)PicklistStatus.SEND_WAITING_LACK)
                {
                    errorList.Add(new Dictionary<string, object>() { { "stockout_no", stockoutNo }, { "stockout_id", stockoutId }, { "error_msg", "出库单状态不是待处理或缺货" } });
                    return;
                }
                reqList.Add(stockoutId);
            }, "#trade_list > tr:checked:not([hidden])");

            // The server fetches numbers in the background when the valid count is above the
            // setting: with the default 100, 150 valid rows run asynchronously while 100 run
            // synchronously.
            bool isAsync = onceGetCount < reqList.Count;
            if (reqList.Count > 0)
            {
                IList rsps = (IList)DB.Call("wms.stockout.Sales.batchAllocLogisticsNo", reqList, isAsync);
                // Each row the server returns is treated as a failure and added to errorList with
                // its order number and error text.
                foreach (IDictionary<string, object> item in rsps)
                {
                    errorList.Add(new Dictionary<string, object>() { { "stockout_no", item.GetValue("order_no", string.Empty).ToString() }, { "stockout_id", item.GetValue("order_id", -1).ToString() }, { "error_msg", item.GetValue("error", string.Empty).ToString() } });
                }
                // In async mode with errors, a blank separator row and a summary row saying how
                // many orders are being fetched in the background are added to the error table.
                if (isAsync && errorList.Count > 0)
                {
                    errorList.Add(new Dictionary<string, object>() { { "stockout_no", string.Empty }, { "stockout_id", string.Empty }, { "error_msg", string.Empty } });
                    errorList.Add(new Dictionary<string, object>() { { "stockout_no", ">>>"}, { "stockout_id", "-1" }, { "error_msg", "" + reqList.Count + " 单出库单正在后台自动获取单号" } });
                }
                //refresh
                if (isAsync)
                {
                    Q("#trade_list").DbRefresh();
                }
            }
            // Outcome order: any errors open the error window, otherwise a success message gives
            // the count, and with no valid rows at all the user is asked to select orders.
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题出库单列表",
                    Head = new TupleList { { "stockout_no", "出库单号" }, { "error_msg", "错误原因" } },
                    Rows = errorList
                });
            }
            else if(reqList.Count > 0)
            {
                Alert((isAsync ? "操作成功！正在后台自动获取单号！" : "批量获取电子面单成功！") + "  [单量："+ reqList.Count + "]");
            }
            else
            {
                Alert("请选择单据!");
            }


        }

        [Click("#btn_fill_logistics")]
        [Command("#mnu_fill_logistics")]
        void OnFillLogistics()
        {
            // The selection must use a single logistics company; a null result means it was
            // rejected and a message was already handled.
            SelectOrders result = GetSelectedOrders("物流公司不一致，请重新选择！");
            if (result == null)
            {
                return;
            }

            // The same "2152" logistics_type test as the delivery-person handler, here used to
            // refuse filling logistics numbers for those orders.
            if (Cache.GetItem("setting.Logistics.salesAll:logistics_type", result.logisticsId, "0").Contains("2152"))
            {
                Alert("商家配送的订单禁止填写物流单号，请在订单-右键-输入配送员信息处，填写配送员信息!");
                return;
            }

            // Creates a print batch for one warehouse's stockout ids. Server errors open an error
            // window and return null; otherwise the batch is looked up by the first stockout id,
            // and a rec_id of 0 also returns null. A found batch is added to the window with
            // addBatch and its batch number returned.
            Func<int, string> createBatch = new Func<int, string>(onceWarehouseId =>
            {
                string batchNo;
                List<int> stockoutId = result.warehouse2StockoutId[onceWarehouseId];
                IList errData = (IList)DB.Call("wms.stockout.Sales.makePrintBatch", onceWarehouseId, stockoutId, 0, 1, result.logisticsId, stockoutZoneId, false, false);
                if (errData.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "问题订单列表",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }, { "error", "错误原因" } },
                        Rows = errData,
                    });
                    return null;
                }
                else
                {
                    Row row = DB.Row("wms.stockout.Sales.getPrintBatchAdapter", stockoutId[0]);
                    int rec_id = row["rec_id"].ToInteger();
                    if (rec_id == 0)
                    {
                        return null;
                    }
                    batchNo = (string)row["batch_no"];
                    addBatch(row);
                    return batchNo;
                }
            });

            // printBtn and printCb go to the fill dialog inside result; printCb is not run here,
            // only whoever calls it from the dialog runs it.
            result.printBtn = true;
            result.printCb = () =>
            {
                // Groups the queried stockouts as warehouse, then logistics company, then stockout
                // ids, the shape PrintOrdersMix takes.
                Dictionary<int, Dictionary<int, List<int>>> warehouse2Logistics2StockoutMap = new Dictionary<int, Dictionary<int, List<int>>>();
                // 按仓库分批
                Dictionary<int, List<int>> kvList = result.warehouse2StockoutId;
                foreach (var kv in kvList)
                {
                    int warehouseId = kv.Key;
                    string batchNo = createBatch(warehouseId);

                    // A warehouse whose batch could not be created is skipped, and the other
                    // warehouses are still batched and printed.
                    if (batchNo == null || batchNo.Count() <= 0)
                    {
                        continue;
                    }
                    Dictionary<string, object> reqPars = new Dictionary<string, object>() { { "batch_no", batchNo }, { "warehouse_id", warehouseId } };
                    LDB.Cfg["sales_print_is_query"] = 1;//避免打印预览时， 连续发送两个请求，从而产生多个波次
                    RowSet rowSet = DB.Rows("wms.stockout.Sales.query", reqPars);
                    rowSet.ForEach<Row>(trade =>
                    {
                        int stockoutId = (int)trade.GetValue("stockout_id", 0);
                        int logisticsId = (int)trade.GetValue("logistics_id", 0);
                        int wId = (int)trade.GetValue("warehouse_id", 0);
                        Dictionary<int, List<int>> logistics2StockoutId;
                        List<int> stockoutIds;
                        // The first row for a warehouse creates both map levels; a later row
                        // creates only the inner list when its logistics company is new, so every
                        // stockout id is added exactly once to its warehouse and company list.
                        if (!warehouse2Logistics2StockoutMap.ContainsKey(wId))
                        {
                            stockoutIds = new List<int>();
                            logistics2StockoutId = new Dictionary<int, List<int>>();
                            logistics2StockoutId.Add(logisticsId, stockoutIds);
                            warehouse2Logistics2StockoutMap.Add(wId, logistics2StockoutId);
                        }
                        else
                        {
                            logistics2StockoutId = warehouse2Logistics2StockoutMap[wId];
                            if (!logistics2StockoutId.ContainsKey(logisticsId))
                            {
                                stockoutIds = new List<int>();
                                logistics2StockoutId.Add(logisticsId, stockoutIds);
                            }
                            else
                            {
                                stockoutIds = logistics2StockoutId[logisticsId];
                            }
                        }
                        stockoutIds.Add(stockoutId);
                    });
                }
                // 打印
                try
                {
                    // AlertException is rethrown unchanged so its message reaches the user; any
                    // other exception is logged locally and replaced with a generic alert.
                    PrintOrdersMix(warehouse2Logistics2StockoutMap, null, 1, isFreePrint ? 2 : 0, result.orders);
                }
                catch (AlertException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    LocalLog.ErrorLog(e);
                    throw new AlertException("未知错误");
                }
            };
            DoModal<StockSalesFillLogisticsWindow, SelectOrders>(null, result);
            // The refresh threshold is 100 unless auto_sys_ebill_manual_to_auto is nonzero, in
            // which case sys_ebill_manual_to_auto supplies it, again 100 by default.
            int ebillAutoToManual = DB.Cfg.Get("auto_sys_ebill_manual_to_auto", 0);
            int onceGetCount = 100;
            if (ebillAutoToManual != 0)
            {
                onceGetCount = DB.Cfg.Get("sys_ebill_manual_to_auto", 100);
            }
            // At or below the threshold only the affected rows are refreshed with their print
            // state; above it the whole trade list is reloaded, so 120 orders with a threshold of
            // 100 reload the full list.
            if (result.orders.Count <= onceGetCount)
            {
                RefreshSelectedTradesForPrint(result.orders);
            }
            else
            {
                Q("#trade_list").DbRefresh();
            }
        }

        /// <summary>
        /// Returns the single warehouse shared by every trade row whose id is in orders; several
        /// distinct warehouses, no matching rows or no trade list return the warehouseId passed in.
        /// Repeated rows from the same warehouse still count as one.
        /// </summary>
        private int findOnlyOneWarehouse(int warehouseId, List<int> orders)
        {
            List<int> warehouseList = new List<int>();
            if (tradeList != null)
            {
                tradeList.ForEach(tr =>
                {
                    if (orders.IndexOf(tr.RecId()) >= 0)
                    {
                        warehouseList.Add(tr.GetData("warehouse_id", 0));
                    }
                }, "tr:not(.header)");
            }
            if (warehouseList.Distinct().Count() == 1)
            {
                return warehouseList[0];
            }
            return warehouseId;
        }


        [MouseClick("#btn_print_logistics_preview_mix,#btn_print_sendbill_preview_mix")]
        void OnPreviewPrintMix(Element btn)
        {
            // Passing null makes previewPrintMix load the printer and template settings itself.
            previewPrintMix(btn, null);
        }

        private void previewPrintMix(Element btn, PrintOrderCfg pars)
        {
            // Two masks are derived from the button: the logistics button gives orderMask 1 and
            // printMask 2, the send-bill button gives orderMask 2 and printMask 1. orderMask
            // filters the selection, while printMask picks the settings and is passed to
            // PreviewPrint as its orderMask.
            int orderMask = 1; //物流单

            if (btn.Test("#btn_print_sendbill_preview_mix"))
            {
                orderMask = 2;
            }
            SelectOrders result = GetSelectedOrders("预览物流公司必须一致", true, orderMask);
            if (result == null)
            {
                return;
            }

            int printMask = 2;
            if (btn.Test("#btn_print_sendbill_preview_mix"))
            {
                printMask = 1;
            }

            if (pars == null)
            {
                // Settings are loaded for the selected orders' logistics company when the caller
                // did not supply them; a null result means nothing is configured.
                pars = StockoutSalesPostPrintSettingWindow.GetPrintOrderCfg("stockout_print", this, printContext, result.logisticsId, printMask);
            }

            if (pars == null)
            {
                Alert("请设定打印机及模板信息");
                return;
            }
            try
            {
                // Actual printing through OnPrintOrders starts only after every warehouse's
                // preview succeeded; any exception from the preview or the print is shown as an
                // alert.
                bool isPreSuccess = PreviewPrint(this, result, pars, printMask);
                if (isPreSuccess)
                {
                    OnPrintOrders(btn);
                }
            }
            catch (Exception e)
            {
                Alert(e.Message);
            }
        }


        [MouseClick("#btn_print_picklist_preview_mix")]
        public void PreviewPickList(Element btn)
        {
            // Previews the picklist of the selected orders, which must all belong to a single
            // non-blank pick number; confirming the preview prints it.
            if (!getWarehouseId(true))
            {
                return;
            }

            var result = GetSelectedOrdersForMixPrint();
            if (result == null)
            {
                return;
            }

            if (result.pickListNoSet.Count() > 1)
            {
                Alert("所选单据波次号不一致");
                return;
            }

            // The warehouse is the first entry of the warehouse set; only the pick number set is
            // checked for more than one value.
            var pickListNo = result.pickListNoSet.First();
            int warehouseId = result.warehouseIdSet.First();

            if (pickListNo.Trim().Length == 0)
            {
                Alert("所选单据无波次");
                return;
            }

            Dictionary<string, object> reqData = new Dictionary<string, object>() {
                { "pick_no", pickListNo },
                { "warehouse_id", warehouseId },
            };

            // Only the first pick order found is previewed, as a one-item id list holding its
            // rec_id.
            RowSet pickOrders = DB.Rows("wms.stockout.Sales.queryPickOrder", reqData);
            if (pickOrders.Count > 0)
            {
                var pick_list_order = pickOrders.First();
                int picklistId = (int)pick_list_order.GetValue("rec_id", 0);
                List<int> ids = new List<int>(1);
                ids.Add(picklistId);

                var printDataGetter = new Func<PrintTemplate, List<int>, object, List<PrintData>>((template, orders, ext) =>
                {
                    // 拣货单
                    return BatchPrintUtils.GetPicklistData(warehouseId, orders, template);
                });

                // Picklist settings are read with logistics id 0 and the picklist order mask; the
                // template id from them must exist as a template row before the preview opens.
                PrintOrderCfg picklistQueue = StockoutSalesPostPrintSettingWindow.GetPrintOrderCfg("stockout_print", this, printContext, 0, PrintConstants.ORDER_MASK_PICKLIST);

                if (picklistQueue == null)
                {
                    Alert("请设定打印机及模板信息");
                    return;
                }

                int templateId = picklistQueue.TemplateId.ToInteger();

                Row template = DB.Row("setting.PrintTemplate.get", templateId);
                if (template == null)
                {
                    Alert("模板不存在");
                    return;
                }
                // Dialog result 1 prints the picklist with OnPrintPicklistNew; any other result
                // closes without printing.
                switch (DoModal<PrintPreviewWindow, PrintPreviewParams>(this, null, new PrintPreviewParams()
                {
                    TemplateId = templateId,
                    Orders = ids,
                    PrepareTemplate = templates.PrepareTemplate,
                    GetPrintData = printDataGetter,
                }))
                {
                    case 1:
                        OnPrintPicklistNew(btn);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                Alert("波次单不存在");
                return;
            }
        }

    }
}
