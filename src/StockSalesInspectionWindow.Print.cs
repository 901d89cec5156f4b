/*
 * Handles the steps after a sales stock-out inspection is submitted: it resets or disables the
 * scan lists, prints tags automatically, prints logistics labels and send bills, and, in pick-list
 * mode, marks each stock-out row as inspected. It also resubmits failed batch inspections through
 * a reopening error window and performs split-and-inspect for a single order. SplitAndExamine and
 * the normal submit path both end in SubmitExaminePostHandle, which calls PrintTags and then
 * PrintOrder. PrintOrder runs printActions at once or through SetTimeout. Printing shares
 * stockoutIdList, printContext and the lock BatchPrintUtils.lockProtect with the manual print
 * button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;
using System.Threading;

namespace LorreZo.Control
{
    partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        #region 验货完后提交请求的回调，用于处理验货成功后界面的修改
        /// <summary>
        /// Printing must happen before stockoutId is cleared near the end. PrintOrder refuses to
        /// run when both stockoutId and prevStockoutId are 0, and prevStockoutId is set only after
        /// the PrintOrder call. So on the first order of a session, clearing stockoutId earlier
        /// would block printing.
        /// </summary>
        private void SubmitExaminePostHandle()
        {
            // When this setting is on, both lists are emptied. Otherwise the rows stay visible but
            // are disabled, and goods rows lose their is_checked mark, so the finished order
            // cannot be scanned again.
            bool isOpenGoodsListClear = LDB.Cfg.Get("stockout_open_goods_list_clear", false);
            if (isOpenGoodsListClear)
            {
                Q("#goods_list").ListViewClear();
                Q("#stockout_sn_list").ListViewClear();
            }
            else
            {
                ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED, 0, true).SetAttr("is_checked", string.Empty, true);
                }, "#goods_list >tr:not(.header)");

                ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#stockout_sn_list >tr:not(.header)");
            }

            //自动打印吊牌，要求自动打印吊牌配置打开才自动打印
            if (autoPrintTags)
            {
                PrintTags(true);
            }

            // In stall-code mode the decision comes from logisticsPrintStatus: 0 prints, and any
            // other value prints nothing. For example, the -1 that the end of this method resets
            // it to gives no print. Outside that mode, the #open_examine_print checkbox decides.
            bool isPrintLogistic = false;
            if (isScOpen && isScCode)
            {
                if (logisticsPrintStatus == 0)
                {
                    isPrintLogistic = true;
                }
                else if (logisticsPrintStatus > 0)
                {
                    isPrintLogistic = false;
                }
            }
            else
            {
                isPrintLogistic = Q("#open_examine_print").BoolValue;
            }

            // This lock is shared with OnClickPrint and printActions. A C# lock can be re-entered
            // by the thread that holds it, so printActions taking it again on a synchronous call
            // does not deadlock.
            lock (BatchPrintUtils.lockProtect)
            {
                //验货成功后打印物流单
                PrintOrder(false, isPrintLogistic, Q("#open_examine_print_sendbill").BoolValue);
                // Keeping the last submitted id lets the manual print button pass PrintOrder's
                // guard after stockoutId is cleared. stockoutIdList is not cleared here, so a
                // manual print reprints the same orders.
                prevStockoutId = stockoutId;
                warehouseId = 0;
                specIdArr.Clear();
                suiteIdArr.Clear();
                snMap.Clear();

                Q("#txt_scan_goodscount").SetValue(0, true);
                // The counter grows by the number of orders just submitted, so a two-order batch
                // adds 2. Only the clear button resets it to 0.
                tradeCount = tradeCount + stockoutIdList.Count;
                Q("#txt_tradecount").SetValue(Convert.ToString(tradeCount), true);

                //验货成功后重置包裹号
                if (registerPackage && scanPackagerAfterExamin)
                {
                    Q("[field='package_id']").SetValue(-1, true); //重置上次包裹号
                    packageId = -1;
                    lastPackageId = packageId;
                }

                // Packaging is re-armed for the next order: when package registration is on, a
                // package must be scanned again before the next submit.
                needCheckPackageBeforeSubmit = registerPackage;  //是否需要先扫描打包才能提交
                toScanPackage = false;
                lastPackageId = 0; //打开开启包裹，修改包裹号为0，上面是-1只做为包裹的判断

                //按照拣货单验货，赋值
                if (examineByPicklist)
                {
                    // Pick-list mode recalculates isAllExamined from every row below, starting
                    // from true.
                    isStartExamine = false;
                    isHangUp = false;
                    isAllExamined = true;

                    ForEach(tr =>
                    {
                        // Each row carries its stock-out id in an attribute, which is compared
                        // with the order just inspected.
                        int rowStockoutId = tr.Attr("stockout_id").ToInteger();
                        var bgcolor = tr.StyleAttr("background-color");
                        // The colour is lowercased so that both named and hex forms match the
                        // comparison below.
                        if (bgcolor != null) bgcolor = bgcolor.ToLower();
                        if (rowStockoutId == stockoutId)  //设置当前验货的出库单为已验货
                        {
                            bgcolor = "green";
                            // The status text gets the inspected prefix. An existing status "X"
                            // becomes "已验货,X", and an empty or blank status becomes just "已验货".
                            tr.Field("consign_status_str").SetValue("已验货" + (tr.Field("consign_status_str").Value.ToString().Trim().Length > 0 ? "," + tr.Field("consign_status_str").Value : string.Empty), true);
                            tr.SetStyleAttr("background-color", bgcolor, true);
                        }
                        // A row counts as examined when it is green or red, in either named or hex
                        // form. Rows listed in errorStockoutIdList still count as not examined.
                        var hasExamined = (bgcolor == "green" || bgcolor == "red" || bgcolor == "#008000" || bgcolor == "#ff0000") ? true : false;//验货成功的订单是否存在
                        //验货成功和测试验货成功的订单
                        if (hasExamined && !errorStockoutIdList.Contains(rowStockoutId))
                        {
                            tr.SetAttr("has_examined", true, true);
                        }
                        else
                        {
                            tr.SetAttr("has_examined", false, true);
                        }

                        // Once one row fails, the flag stays false for the rest of the loop. With
                        // three rows where only the second is uncoloured, the result is false.
                        if (isAllExamined)
                        {
                            isAllExamined = hasExamined && !errorStockoutIdList.Contains(rowStockoutId);
                        }
                    }, "#stockout_list>tr:not(.header)");

                    Q("#stockout_list").UnselectAll();
                    // This is diagnostic output only. It sends the flag, the pick order id and the
                    // list HTML through a server call.
                    if (sendMsg)
                    {
                        DB.Call("setting.SysSetting.sendMessageToBot", "SubmitExaminePostHandle : \r\n" +
                            "isAllExamined:" + isAllExamined + "\r\n" +
                            "lastPickOrderId:" + lastPickOrderId + "\r\n" +
                            Q("#stockout_list").Html);
                    }
                    // Only when every row is examined are the pick-order state and the error list
                    // cleared and the list refreshed. Otherwise the same pick order stays loaded
                    // for further scans.
                    if (isAllExamined)
                    {
                        refreshStockoutListAfterExamine(lastPickOrderId);
                        lastPickOrderId = 0; //验货完成后，波次信息清空 
                        lastPickOrderOrCart = string.Empty;
                        errorStockoutIdList.Clear();
                    }

                    controlList.SetValue(lastPickOrderId == 0 ? 5 : 3, true); //按拣货单验货设置拣货单号为不可编辑，设置选中波次
                }
            }
            
            // The id is cleared only now, after printing has used it. The stall-code collections
            // and logisticsPrintStatus are also reset, so the next order starts with no stall
            // codes and no print decision carried over.
            stockoutId = 0; //验货成功后清空当前出库单
            if (isScOpen)
            {
                allScCodeList.Clear();
                scanScCodeList.Clear();
                allScCode2Spec.Clear();
                barcode2numInSc.Clear();
                isScCode = false;
                controlList.SetValue(useScCode ? 3 : 2, true);
            }
            logisticsPrintStatus = -1;
        }
        #endregion

        #region 验货失败窗体
        /// <summary>
        /// Resubmits the given ids through batchExamine. The mode argument is chosen by priority:
        /// fast inspection gives 1, universal gives 2, no-check gives 3, and anything else gives 0.
        /// No-check applies only when the config is on, the user has the checkbox right and
        /// isChecked is true. For example, with fast and universal off and no-check allowed, the
        /// mode is 3.
        /// </summary>
        private void ShowExaminErrorList(IList<int> ids,List<Dictionary<string, object>> detailList, int tmpPickerId, bool isUniversal)
        {
            bool hasCheckbox = ModelUtils.HasRight("stock_salesout_check_out_check_checkbox", true);
            bool exmNoCheck = LDB.Cfg.Get("stockout_exam_nocheck", false);
            if (!hasCheckbox || !isChecked)
            {
                exmNoCheck = false;
            }

            string weightStr = Q("[field='weight']").StringValue;
            // An empty weight field sends -1 as the weight, instead of whatever weight held
            // before.
            if (weightStr == string.Empty)
            {
                weight = new decimal(-1);
            }

            int packagerId = 0;
            if (isOpenPackageId)
            {
                packagerId = Q("#packager_list").IntegerValue;
            }

            IList result = (IList)DB.Call("wms.stockout.Sales.batchExamine", ids, detailList, tmpPickerId, (fastExamine) ? 1 : (isUniversal ? 2 : (exmNoCheck ? 3 : 0)), operateTableName, packageId, IdenticalExamine, weight, packagerId);

            // Errors returned by the server go back into the error window. This loops through
            // button, callback, resubmit and window until no errors remain.
            ShowErrorList(result, detailList, tmpPickerId, isUniversal);
        }

        private void ShowErrorList(IList rows,List< Dictionary<string, object>> detailList, int tmpPickerId, bool isUniversal)
        {
            // An empty result closes the window from the previous round. errorWin can be null when
            // the first submit had no errors.
            if (rows.Count == 0)
            {
                if (errorWin != null) errorWin.Hide();
                return;
            }

            // Each round opens a new window and replaces errorWin. Key names order_id as the row
            // key, and the row-id helpers in the callback read those keys.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "验货失败列表",
                Key = "order_id",
                Head = new TupleList { { "order_no", "出库单信息" }, { "error", "错误原因" } },
                Rows = rows,
                Buttons = new TupleList { { "btn_all_examine", "全部验货" }, { "btn_choose_examine", "选中验货" } },
                Click = new Action<Window, string>((self, btn) => ExamineErrorListCallback(self, btn, detailList, tmpPickerId, isUniversal))
            });
        }

        private void ExamineErrorListCallback(Window self, string btnId, List<Dictionary<string, object>> detailList, int tmpPickerId, bool isUniversal)
        {
            // Without a detail list there is nothing to resubmit, so the button does nothing.
            if (detailList == null || detailList.Count <= 0)
            {
                return;
            }
            switch (btnId)
            {
                case "btn_all_examine":
                    // "All" silently ignores an empty list. "Selected" asks the user to pick
                    // orders before resubmitting.
                    var all_rows = self.Q("#error_list").AllRowsId();
                    if (all_rows.Count == 0) return;
                    ShowExaminErrorList(all_rows, detailList, tmpPickerId, isUniversal);
                    break;
                case "btn_choose_examine":
                    var selected_rows = self.Q("#error_list").SelectedRowsId(true);
                    if (selected_rows.Count == 0)
                    {
                        self.Alert("选择订单");
                        return;
                    }
                    ShowExaminErrorList(selected_rows, detailList, tmpPickerId, isUniversal);
                    break;
            }
        }
        #endregion

        #region 验货按钮及事件响应
        /// <summary>
        /// 拆分验货按钮   订单失效原因：订单拆分
        /// </summary>
        [Click("#btn_split_and_examine")]
        private void SplitAndExamine()
        {
            // Splitting works on one order only, so batches of several orders and pick-list mode
            // are both rejected.
            if (stockoutIdList.Count > 1)
            {
                Alert("爆款验货，无法拆分未验货");
                return;
            }
            if (examineByPicklist)
            {
                Alert("按波次验货，无法拆分验货");
                return;
            }
            // In stall-code mode with codes scanned, the user must confirm, because unique codes
            // for the uninspected part cannot be reused after the split.
            if (isScOpen && allScCodeList.Count > 0)
            {
                if (!Confirm("开启档口模式验货时，拆分验货后，未验货部分订单的唯一码将不能再被使用，是否要进行拆分验货"))
                {
                    return;
                }
            }
            //提交前检查基本条件
            if (!SubmitExamineCheck())
            {
                // The scan box gets focus only when no order is loaded, so the user can scan one.
                if (stockoutId == 0)
                {
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                }
                return;
            }

            List<Dictionary<string, object>> detailList = SubmitExamineFillDetailList(false);
            var hasCheckbox = ModelUtils.HasRight("stock_salesout_check_out_check_checkbox", true);
            bool exmNoCheck = LDB.Cfg.Get("stockout_exam_nocheck", false);
            // Unlike ShowExaminErrorList, isChecked is not consulted here. Only the config and the
            // checkbox right decide no-check mode.
            if (!hasCheckbox)
            {
                exmNoCheck = false;
            }

            int tmpPickerId = Q("#picker_list").IntegerValue;
            var packagerId = Q("#packager_list").IntegerValue;
            // Only the first stock-out id is sent; the check above guarantees the list holds one.
            // Any returned row means failure, and the first row's error is shown.
            IList result = (IList)DB.Call("wms.stockout.Sales.splitRevertAndExamine", stockoutIdList[0], detailList, tmpPickerId, (fastExamine) ? 1 : (exmNoCheck ? 3 : 0), operateTableName, packageId, scanScCodeList, packagerId);
            if (result.Count > 0)
            {
                ShowErrorMsg(((IDictionary<string, object>)result[0])["error"].ToString());
                return;
            }
            else
            {
                bool voiceSucc = false;
                // The beep plays only when spoken prompts are off, because voiceSucc is still
                // false in the else branch.
                if (speakVoiceAfterExamine)
                {
                    voiceSucc = playVoice(currentUserName + " 拆分验货完成");
                }
                else if (openVoicePrompt && audio != null && !voiceSucc)
                {
                    audio.Play("s");
                }
                ShowErrorMsg("拆分验货完成", true, useScCode ? 3 : 2);
                // After a successful split, the normal post-submit handling runs: lists reset,
                // tags print, orders print and state clears.
                SubmitExaminePostHandle();
            }
        }

        /// <summary>
        /// 清零按钮
        /// </summary>
        [Click("#btn_clear_zero")]
        private void OnclickClearZero()
        {
            // Resets the session order counter that SubmitExaminePostHandle accumulates.
            Q("#txt_tradecount").SetValue(0, true);
            tradeCount = 0;
        }
        /// <summary>
        /// 设置按钮
        /// </summary>
        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, new StockoutSalesPostPrintSettingParams() { sendbill = "sales_inspection" });
            // printContext is discarded after the settings dialog, so later prints start from a
            // fresh context.
            printContext.Clear();
        }

        /// <summary>
        /// print button  : for manual print button sender
        /// </summary>
        [Click("#btn_print")]
        private void OnClickPrint()
        {
            // The manual button forces both the logistics label and the send bill, under the same
            // lock as automatic printing.
            lock (BatchPrintUtils.lockProtect)
            {
                PrintOrder(true, true, true);
            }
        }

        /// <summary>
        /// Runs one of three paths: nothing when both flags are false, send bill only for the whole
        /// stockoutIdList, or logistics printing grouped by logistics company.
        /// </summary>
        private void PrintOrder(bool force, bool printLogistic, bool printSendBill)
        {
            if (stockoutId == 0 && prevStockoutId == 0)
            {
                Alert("请扫描订单");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (!printSendBill && !printLogistic) return;
            if (printSendBill && !printLogistic)
            {
                //打印发货单
                string lastErr = BatchPrintUtils.PrintSendBill(printContext, 2, new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId), force);

                if (lastErr != null)
                {
                    ShowErrorMsg("打印失败:" + lastErr, false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2, false);
                }
                return;
            }
            //根据物流Id分类，以物流Id为单位取一组出库单
            IList<object> rows = (IList<object>)DB.Call("wms.stockout.Sales.getMultiLogisticsMap", stockoutIdList);
            Dictionary<int, List<int>> logisticsToOrderMap = new Dictionary<int, List<int>>();
            Dictionary<int, int> logisticsOrderIdOutOrderIdMap = new Dictionary<int, int>();
            foreach (IDictionary<string, object> row in rows)
            {
                int recId = row["rec_id"].ToInteger();
                int logisticsId = row["logistics_id"].ToInteger();
                int stockoutId = row["stockout_id"].ToInteger();
                List<int> recIdList;
                if (!logisticsToOrderMap.ContainsKey(logisticsId))
                {
                    recIdList = new List<int>();
                    logisticsToOrderMap[logisticsId] = recIdList;
                }
                else
                {
                    recIdList = logisticsToOrderMap[logisticsId];
                }
                recIdList.Add(recId);

                // Dictionary.Add throws ArgumentException if the same rec_id comes back twice.
                logisticsOrderIdOutOrderIdMap.Add(recId, stockoutId);
            }
            // If the server reports printed logistics orders, the user must confirm a reprint, and
            // declining aborts all printing.
            bool allPrinted = (bool)DB.Call("wms.stockout.Sales.isAllLogisticsOrder", stockoutIdList);
            if (allPrinted)
            {
                if (!Confirm("存在已经打印的物流单，是否重复打印？"))
                    return;
            }

            // A setting chooses between printing immediately and printing through SetTimeout.
            if (printOrderNotUseSetTimeout)
            {
                printActions(logisticsToOrderMap, logisticsOrderIdOutOrderIdMap, force, printSendBill, printLogistic);
            }
            else
            {
                printActionsSetTimeout(logisticsToOrderMap, logisticsOrderIdOutOrderIdMap, force, printSendBill, printLogistic);
            }

        }

        private void printActionsSetTimeout(Dictionary<int, List<int>> logisticsToOrderMap, Dictionary<int, int> logisticsOrderIdOutOrderIdMap, bool force, bool printSendBill, bool printLogistic)
        {
            // The maps and flags are captured by the closure. The lock is taken only when the
            // callback runs, not here.
            SetTimeout(() => {
                printActions(logisticsToOrderMap, logisticsOrderIdOutOrderIdMap, force, printSendBill, printLogistic);
            }, 1);
        }

        private void printActions(Dictionary<int, List<int>> logisticsToOrderMap, Dictionary<int, int> logisticsOrderIdOutOrderIdMap, bool force, bool printSendBill, bool printLogistic)
        {
            lock (BatchPrintUtils.lockProtect)
            {
                // Each logistics company is printed as its own batch, with its rec_ids and its id.
                foreach (var kv in logisticsToOrderMap)
                {
                    int logisticsId = kv.Key;
                    List<int> recIdList = kv.Value;

                    string lastErr = BatchPrintUtils.PrintOrders(this, printContext, force, 1, new BatchPrintUtils.SomeStockoutAdapter(recIdList, logisticsId), new BatchPrintUtils.MultiLogisticsPrintDataFetchAdapter(), !printSendBill, true, string.Empty);

                    // Only the "operation busy" error is retried, once, after sleeping 100 ms. The
                    // sleep blocks this thread while it still holds the lock.
                    if (lastErr != null && lastErr.Equals("operation busy"))
                    {

                        LocalLog.ErrorLog("出库验货打印错误信息：" + lastErr);
                        Thread.Sleep(100);//休眠100ms再次打印
                        LocalLog.ErrorLog("出库验货打印错误信息 休眠100ms后重试：" + lastErr);
                        lastErr = BatchPrintUtils.PrintOrders(this, printContext, force, 1, new BatchPrintUtils.SomeStockoutAdapter(recIdList, logisticsId), new BatchPrintUtils.MultiLogisticsPrintDataFetchAdapter(), !printSendBill, true, string.Empty);
                    }
                    // Turns the batch's rec_ids into distinct stock-out ids and skips any rec_id
                    // with no mapping (0). For example, [11,12] becomes [100,101].
                    List<int> dstOrderIdList = new List<int>();
                    foreach (int recId in recIdList)
                    {
                        int outOrderId = logisticsOrderIdOutOrderIdMap.GetValue(recId, 0);
                        if (outOrderId != 0 && !dstOrderIdList.Contains(outOrderId))
                            dstOrderIdList.Add(outOrderId);
                    }
                    if (lastErr == null)
                    {
                        // The mask sets 0x2 when logistics printing was requested. It sets 0x1
                        // only when a send bill was requested and printContext has a send-bill
                        // template printer. Both together give 3.
                        int printMask = 0;
                        if (printLogistic)
                        {
                            printMask |= 0x2;
                        }
                        if (printContext.SendbillTemplatePrinter != null)
                        {
                            if (printSendBill)
                            {
                                printMask |= 0x1;
                            }
                        }
                        
                        // Orders are marked printed only when their batch succeeded. A failed
                        // batch is logged and shown, and the loop goes on to the next company.
                        DB.Exec("wms.stockout.Sales.markPrinted", dstOrderIdList, printMask, 1, 0);
                    }
                    else
                    {

                        LocalLog.ErrorLog("出库验货打印错误信息：" + lastErr);
                        ShowErrorMsg("打印失败:" + lastErr, false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2, false);

                    }
                }
            }
        }
        #endregion

        #region 吊牌打印配置及吊牌打印方法
        /// <summary>
        /// 吊牌模板设置
        /// </summary>
        [Click("#btn_tags_setting")]
        private void OnPrintTagsTemplate()
        {
            if (DoModal("StockSalesPrintTagsTemplateWindow", null, null) == IDOK)
                return;
        }

        /// <summary>
        /// Prints each goods row with the locally loaded template. Rows are read from index 1,
        /// skipping the first child, which matches PrintTags treating fewer than two children as no
        /// data.
        /// </summary>
        private void OnLocalPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
        {
            PrintTemplate printTemplate = PrintTemplate.Load(selectedPrintTemplate, selectedPrinter);
            int childrenCount = goodsList.ChildrenCount;
            int current = 1;
            while (current < childrenCount)
            {
                Element tempChild = goodsList.Child(current);
                if (isAutoPrint)
                {
                    
                    // For automatic printing, rows whose process mask has the NO_AUTO_PRINT_TAG
                    // bit set are skipped. Manual printing prints every row.
                    if (autoPrintTags && (tempChild.GetData("wms_process_mask", 0) & NO_AUTO_PRINT_TAG) != 0)
                    {
                        current++;
                        continue;
                    }
                }
                
                int num = tempChild.Field("num").IntegerValue;
                current++;
                // getPrintData returns a single-entry list, so each row leads to one SimplePrint
                // call that passes the row's num.
                List<PrintData> list = PrintHelper.ListMapToPrintData(getPrintData(tempChild));
                foreach (PrintData item in list)
                {
                    PrintTemplate.SimplePrint(printTemplate, "吊牌", item, num);
                }
            }
        }

        /// <summary>
        /// Copies the listed columns of one row into a dictionary. Each column's name is the key
        /// and its string value is the value, wrapped in a one-element list for ListMapToPrintData.
        /// </summary>
        private IList getPrintData(Element tempChild)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("shop_name", tempChild.Field("shop_name").StringValue);
            dictionary.Add("goods_name", tempChild.Field("goods_name").StringValue);
            dictionary.Add("short_name", tempChild.Field("short_name").StringValue);
            dictionary.Add("spec_name", tempChild.Field("spec_name").StringValue);
            dictionary.Add("goods_no", tempChild.Field("goods_no").StringValue);
            dictionary.Add("spec_code", tempChild.Field("spec_code").StringValue);
            dictionary.Add("spec_no", tempChild.Field("spec_no").StringValue);
            dictionary.Add("num", tempChild.Field("num").StringValue);
            dictionary.Add("provider_name", tempChild.Field("provider_name").StringValue);
            dictionary.Add("address", tempChild.Field("address").StringValue);
            dictionary.Add("provider_no", tempChild.Field("provider_no").StringValue);
            dictionary.Add("class_id", tempChild.Field("class_id").StringValue);
            dictionary.Add("brand_id", tempChild.Field("brand_id").StringValue);
            dictionary.Add("retail_price", tempChild.Field("retail_price").StringValue);
            dictionary.Add("market_price", tempChild.Field("market_price").StringValue);
            dictionary.Add("barcode", tempChild.Field("barcode").StringValue);
            dictionary.Add("cat_string", tempChild.Field("cat_string").StringValue);
            dictionary.Add("washing_label", tempChild.Field("washing_label").StringValue);
            dictionary.Add("prop1", tempChild.Field("prop1").StringValue);
            dictionary.Add("prop2", tempChild.Field("prop2").StringValue);
            dictionary.Add("prop3", tempChild.Field("prop3").StringValue);
            dictionary.Add("prop4", tempChild.Field("prop4").StringValue);
            dictionary.Add("prop5", tempChild.Field("prop5").StringValue);
            dictionary.Add("prop6", tempChild.Field("prop6").StringValue);
            dictionary.Add("p1", tempChild.Field("p1").StringValue);
            dictionary.Add("p2", tempChild.Field("p2").StringValue);
            dictionary.Add("p3", tempChild.Field("p3").StringValue);
            dictionary.Add("p4", tempChild.Field("p4").StringValue);
            dictionary.Add("p5", tempChild.Field("p5").StringValue);
            dictionary.Add("p6", tempChild.Field("p6").StringValue);
            dictionary.Add("src_tid", tempChild.Field("src_tid").StringValue);
            dictionary.Add("position_no", tempChild.Field("position_no").StringValue);
            list.Add(dictionary);
            return list;
        }

        /// <summary>
        /// print tags
        /// </summary>
        /// <param name="isAutoPrint">是否自动打印</param>
        private void PrintTags(bool isAutoPrint = false)
        {
            Element goodsList = Q("#tags_goods_list");
            // Loads tag details for every order in stockoutIdList into the hidden tag list before
            // any printer checks run.
            goodsList.DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, stockoutIdList, 2);
            if (goodsList.ChildrenCount < 2)
            {
                ShowErrorMsg("吊牌打印失败", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return;
            }
            string selectedPrinter = LDB.Cfg.Get("cfg_print_tags_printer", string.Empty);
            if (selectedPrinter == string.Empty)
            {
                ShowErrorMsg("请选择吊牌打印机！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return;
            }
            // The template setting key combines the app type and the shop id. For example, app 1
            // and shop 8 read "print_temp_tags_1_8". A template value of 0 stops printing.
            int selectedApp = LDB.Cfg.Get("print_type_" + shopId).ToInteger();
            int selectedPrintTemplate = LDB.Cfg.Get("print_temp_tags_" + selectedApp + "_" + shopId).ToInteger();
            if (selectedPrintTemplate == 0)
            {
                ShowErrorMsg("请选择吊牌打印模板！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return;
            }
            // App type 0 sends the print to OnBarTenderPrint, and any other value uses local
            // template printing.
            if (selectedApp == 0)
            {
                OnBarTenderPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);
                return;
            }
            OnLocalPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);

        }
        #endregion
    }
}
