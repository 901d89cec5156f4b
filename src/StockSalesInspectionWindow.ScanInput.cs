/*
 * Handles the scan box of a sales stockout inspection window. One scan handler sends each scanned
 * text to the current step held in the control list: picker, order, goods, weighed serial, or pick
 * order or cart. Remote-control codes can switch the step before that happens. Helpers look up
 * pickers, load an order from an sc code, show coloured status messages with sound or alerts,
 * check customer labels and print goods labels through BarTender automation. Fields such as
 * stockoutId, lastPickOrderId, toScanPackage and the sc code collections are shared and changed
 * across these methods, and switching to step 5 clears the wave state.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using System.Linq;
using System.Data;
using System.Collections;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CommonUtil;

namespace LorreZo.Control
{
    partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        #region 私有方法       
        /// <summary>
        /// 调用打印模板打印商品标签
        /// </summary>
        /// <param name="goodsList"></param>
        private void OnBarTenderPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
        {
            // Gets the BarTender automation object. When it is null, an error is shown and nothing
            // is printed.
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                // The step passed here is chosen from the mode. In pick-list mode it is 5 when no
                // pick order is loaded and 3 when one is. Otherwise it is 3 in sc code mode and 2
                // in any other mode.
                ShowErrorMsg("请打开BarTender条码打印软件！", false, examineByPicklist ? (lastPickOrderId == 0 ? 5 : 3) : (useScCode ? 3 : 2));
                return;
            }

            dynamic formats, printFormat, printSetup;
            // A failure while opening the template, setting the printer or turning off the
            // database source stops the method before any label is printed. With the database off,
            // every label value comes from the named substrings set below.
            try
            {
                formats = btApp.Formats;
                printFormat = formats.GetFormat(selectedPrintTemplate);
                printSetup = printFormat.PrintSetup;
                printSetup.Printer = selectedPrinter;
                printFormat.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowErrorMsg("BarTender调用失败！", false, examineByPicklist ? (lastPickOrderId == 0 ? 5 : 3) : (useScCode ? 3 : 2));
                return;
            }

            // The first row is the header. Its cell texts become the substring names, matched to
            // data cells by column index.
            Element titles = goodsList.Child(0);
            List<string> titleList = new List<string>();
            for (int i = 0; i < titles.ChildrenCount; i++)
            {
                titleList.Add(titles.Child(i).Text);
            }

            // Starts at 1 so the header row is skipped.
            for (int j = 1; j < goodsList.ChildrenCount; j++)
            {
                Element goods = goodsList.Child(j);

                #region 不打印逻辑
                //1.商品特殊标记【无需打印】
                if (isAutoPrint && autoPrintTags && (goods.GetData("wms_process_mask", 0) & NO_AUTO_PRINT_TAG) != 0) //货品特殊标记无需打印商品标签
                { continue; }
                #endregion

                // The num field is the copy count for the row. A row with 0 or a negative count
                // prints nothing.
                int printNum = goods.Field("num").Value.ToInteger();
                if (printNum < 1) { continue; }

                // Cell i is written to the substring named by header cell i. When the template has
                // no substring of that name, the call throws and only that cell is skipped.
                for (int i = 0; i < goods.ChildrenCount; i++)
                {
                    string valueText = goods.Child(i).Text;
                    try
                    {
                        printFormat.SetNamedSubStringValue(titleList[i], valueText);
                    }
                    catch (Exception) { continue; }
                }

                //解析类目json
                ControlUtils.AddCateJson(goods, printFormat, "cat_json", "类目", "类目属性值");

                try
                {
                    // All copies of one row print in a single PrintOut call, so a num of 3 gives
                    // three identical labels. A print failure shows an error and stops the
                    // remaining rows through the break below.
                    printFormat.IdenticalCopiesOfLabel = printNum;
                    printFormat.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowErrorMsg("BarTender调用失败！", false, examineByPicklist ? (lastPickOrderId == 0 ? 5 : 3) : (useScCode ? 3 : 2));
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true only when the number belongs to an employee with the picker role. It then
        /// stores pickerId and pickerEmployeeNo, selects the picker in the list, shows the number
        /// and clears the error tip. Failures pass step 1, so the window stays on picker scanning.
        /// </summary>
        private bool ScanPicker(string pickerNo)
        {
            if (string.IsNullOrEmpty(pickerNo))
            {
                ShowErrorMsg("拣货员不能为空", false, 1, true, false, false, string.Empty);
                return false;
            }

            Employee picker = EmployeeModel.GetEmployee(pickerNo, EmployeeRole.PICKER);
            if (picker != null)
            {
                pickerId = picker.Id;
                pickerEmployeeNo = picker.NO;
                Q("#picker_list").SetValue(picker.Id);
                Q("#edt_user_no_picker").SetValue("工号:" + picker.NO);
            }
            else
            {
                ShowErrorMsg("工号不存在或不是拣货员", false, 1, true, false, false, string.Empty);
                return false;
            }

            Q("#error_tip").SetValue(string.Empty);
            return true;
        }

        //检查订单客服标签是否与用户标签一致
        private void CheckCustomerLabel(List<int> tradeIds)
        {
            //重置
            Q("#customer_label_div").SetValue(string.Empty);
            // The label div is cleared first so an old message does not remain. The check is
            // skipped when no customer label is set, the check is turned off, or there are no
            // trade ids.
            if (string.IsNullOrEmpty(customerLabel) || !isCheckCustomerLabel || tradeIds == null || tradeIds.Count == 0)
                return;

            // The server returns a message string. Only a non-empty result is shown, and it also
            // plays the customer-label voice prompt.
            string msg = (string)DB.Call("wms.stockout.Sales.checkCustomerLabelForExamine", tradeIds);
            if (!string.IsNullOrEmpty(msg))
                ShowCustomerLabelMsg(msg);
        }

        private void ShowCustomerLabelMsg(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return;

            Q("#customer_label_div").SetValue(msg);
            playVoice("客户标签提醒");
        }

        /// <summary>
        /// 搜索单据、验货成功和失败的状态提示显示
        /// </summary>
        private void ShowErrorMsg(string msg, bool isSucceed = false, int type = 0,
            bool isAlert = true, bool isRegPickError = false, bool playTTS = false, string ttsMsg = "")
        {
            // On success the tip is blue and the step list is always set to type, even when type
            // is 0. On failure the tip is red and the step changes only when type is greater than
            // 0.
            Element errorTip = Q("#error_tip");
            errorTip.SetValue(msg);
            if (isSucceed)
            {
                errorTip.SetStyleAttr("color", "blue");
                controlList.SetValue(type); //type 1 2 3           
            }
            else
            {
                errorTip.SetStyleAttr("color", "red");
                // The short failure sound is skipped when a spoken message will play instead.
                if (openVoicePrompt && audio != null && !playTTS) audio.Play("f");
                // isExamAlert suppresses alerts. A pick-error message shows as a tip that
                // disappears after 1500 ms instead of a modal alert.
                if (isAlert && !isExamAlert)
                {
                    if (isRegPickError)
                    {
                        Q("#spec_no_tip > div").SetValue(msg);
                        Q("#spec_no_tip").SetAttr("show", string.Empty);
                        Window.SetTimeout(() =>
                        {
                            Q("#spec_no_tip").RemoveAttr("show");
                        }, 1500, false);
                    }
                    else
                         Alert(msg);
                }
                if (playTTS)
                {
                    // When no separate speech text is given, the displayed message is spoken.
                    if (ttsMsg == string.Empty)
                        ttsMsg = msg;
                    playVoice(ttsMsg);
                }
                if (type > 0)
                    controlList.SetValue(type);
            }
        }
        #endregion

        #region 全局快捷键
        /// <summary>
        /// Handles each scan. Remote codes are checked first, then the current step is handled, and
        /// finally focus goes either to the package barcode box or back to the cleared scan box.
        /// </summary>
        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            Element exam_no = Q("#edt_scan_no");
            string scanText = exam_no.StringValue.Trim();
            #region 遥控验货
            // The trimmed scan is compared exactly with each configured remote code. Matching the
            // picker, trade, scan, hang or pick-error code switches the step or runs the action
            // and returns. The package code returns only when package registration is on;
            // otherwise its text falls through to the step switch.
            if (openRemotePicking)
            {
                // The picker code moves to step 1 only when picker registration is on. Otherwise
                // it just clears the box.
                if (scanText == pickerRemoteNo)
                {
                    if (examineRegPicker)
                    {
                        //如果当前模式直接为选择拣货员，则直接进入扫单模式，不再跳转
                        controlList.SetValue(1);
                        exam_no.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                    exam_no.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanText == tradeRemoteNo)
                {
                    controlList.SetValue(2);
                    exam_no.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanText == scanRemoteNo)
                {
                    controlList.SetValue(3);
                    exam_no.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanText == hangRemoteNo)
                {
                    exam_no.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    OnClickHang();
                    return;
                }
                else if (scanText == pickErrorRemoteNo)
                {
                    exam_no.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    OnClickPickError();
					// After a pick error is marked, scanning restarts at picker selection when
					// pickers are registered, otherwise at order scanning.
					if(examineRegPicker)
						controlList.SetValue(1);
					else
                        controlList.SetValue(2);
                    return;
                }
                else if (scanText == packageIdRemoteNo)
                {
                    if(registerPackage == true)
                    {
                        exam_no.SetValue(string.Empty);
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        return;
                    }                  
                }
            }
            #endregion
            switch (controlList.IntegerValue)
            {
                case 1: //扫描拣货员
                    // Once a picker is valid, the window goes to order scanning with an empty
                    // goods list if no stockout is loaded. If one is loaded, it returns to goods
                    // scanning for that order.
                    if (examineRegPicker && ScanPicker(scanText))
                    {
                        if (stockoutId == 0)
                        {
                            controlList.SetValue(2);
                            Q("#goods_list").ListViewClear();
                            Q("#txt_scan_goodscount").SetValue(0);
                        }
                        else
                            controlList.SetValue(3);
                    }
                    break;
                case 2: //扫描订单编号
                    if (ScanTradeNo(scanText, 2))
                    {
                        // Decides whether package scanning follows, in priority order. With
                        // scan-after-examine on, it follows only in fast mode. With a recommended
                        // package already set (packageId above 0), it does not. Otherwise it
                        // follows only when fast mode is off. Without package registration,
                        // toScanPackage keeps its earlier value.
                        if (registerPackage && scanPackagerAfterExamin)
                        {
                            toScanPackage = fastExamine;
                        }
                        else if (registerPackage && useRecommendPackage && packageId > 0)
                        {
                            toScanPackage = false;
                        }
                        else if (registerPackage)
                            toScanPackage = !fastExamine;

                        // Fast mode stays on order scanning for the next order. Otherwise the
                        // window moves to goods scanning and clears the tip.
                        if (fastExamine)
                            controlList.SetValue(2);
                        else
                        {
                            controlList.SetValue(3);
                            Q("#error_tip").SetValue(string.Empty);
                        }
                    }
                    break;
                case 3: //扫描货品条码
                    // In pick-list mode with no order loaded, the goods scan first finds the order
                    // and is then applied to it. When that scan finishes, the step goes to 5 if no
                    // pick order is set and to 3 if one is.
                    if (stockoutId == 0 && examineByPicklist)
                    {
                        if (scanGoodsFindTrade(scanText))
                        {
                            if (ScanGoods(scanText))
                            {
                                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                                //恰巧验完时，把消息发送给聊天机器人
                                if (sendMsg)
                                    DB.Call("setting.SysSetting.sendMessageToBot", "恰巧验完，重新进入扫货找单步骤 : \r\n" +
                                                                                   "isAllExamined:" + isAllExamined + "\r\n" + "lastPickOrderId:" + lastPickOrderId + "\r\n" +
                                                                                  Q("#stockout_list").Html);

                                controlList.SetValue(lastPickOrderId == 0 ? 5 : 3);
                            }
                        }
                    }
                    else if (stockoutId == 0 && useScCode)
                    {
                        // An sc code must find an order and must not already be in the scanned
                        // list. The comparison uses upper case, matching how the codes are stored.
                        if (scanScCodeFindTrade(scanText) && !scanScCodeList.Contains(scanText.ToUpper()))
                        {
                            if (ScanGoods(scanText))
                            {
                                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                                controlList.SetValue(3);
                            }
                        }
                    }
                    else
                    {
                        // In normal goods scanning, a successful scan hands over to scanNextTrade.
                        if (ScanGoods(scanText))
                        {
                            scanNextTrade();
                        }
                    }
                    break;
                case 4: //扫描称重商品明细条码
                    {
                        // Same pattern for step 4: a successful weighed serial scan hands over to
                        // scanNextTrade.
                        if (ScanWeakSn(scanText))
                        {
                            scanNextTrade();
                        }
                    }
                    break;
                case 5:  //扫描波次单或拣货车
                    {
                        // A pick order or cart that loads moves the window to goods scanning.
                        if (ScanPickOrderOrCart(scanText))
                        {
                            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                            controlList.SetValue(3);
                        }
                    }
                    break;
            }

            //扫描快递单
            if (toScanPackage)
            {
                // With multiple packages, a dialog receives the current stockout ids. On OK its
                // barcode is put into the barcode box and submitted. The return skips the final
                // refocus of the scan box.
                if (scanMutilPackage)
                {
                    exam_no.SetValue(string.Empty);

                    var param = new StockSalesMutilPackageParams
                    {
                        StockoutId = stockoutId,
                        StockoutIdList = stockoutIdList
                    };
                    if (DoModal<StockSalesMutilPackageWindow, StockSalesMutilPackageParams>(null, param) == IDOK)
                    {
                        Q("#edt_barcode").SetValue(param.Barcode);
                        OnClickInputBarcode();
                    }
                    else
                    {
                        exam_no.SetValue(string.Empty);
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    }
                    return;
                }

                exam_no.SetValue(string.Empty);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                // With no package step, the scan box is cleared and refocused for the next scan.
                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
            }
        }
        #endregion

        #region 获取订单方法

        /// <summary>
        /// Checks the checks in order: operate table, empty code, sc codes already loaded or sc
        /// mode off, universal barcode, then incompatible modes. It then loads the order for this
        /// sc code from the server. scanSpecId stays 0 when passed to loadTrade.
        /// </summary>
        private bool scanScCodeFindTrade(string scCode)
        {
            var scanSpecId = 0;
            if (operateTable)
            {
                if (operateTableName == null)
                {
                    ShowErrorMsg("请先扫描操作台号", false, 3);
                    return false;
                }
            }
            if (string.IsNullOrEmpty(scCode))
            {
                ShowErrorMsg("扫描码不能为空", false, 3);
                return false;
            }

            // A non-empty code list means an order was already loaded from an sc code, so a second
            // first scan is rejected.
            if (allScCodeList.Count > 0 || useScCode == false)
            {
                ShowErrorMsg("非唯一码验货（非唯一码验货的首次扫唯一码）", false, 3);
                return false;
            }

            if (scCode == universalBarcode)//首次扫描唯一码不支持万能条码
            {
                ShowErrorMsg("唯一码验货不支持使用万能条码", false, 3);
                return false;
            }
            if (examineByPicklist || fastExamine || IdenticalExamine || lastPickOrderId != 0)
            {
                ShowErrorMsg("唯一码验货不支持按波次验货、快速验货、爆款验货", false, 3);
                return false;
            }
            IDictionary<string, object> outputParam = null;
            try
            {
                outputParam = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getTradeForScCodeExamine", scCode);
                if (outputParam.ContainsKey("current_user_name"))
                    currentUserName = (string)outputParam["current_user_name"];
                isScCode = true;
                // All four sc code collections are reset before they are filled from the server
                // result.
                allScCodeList.Clear();
                scanScCodeList.Clear();
                allScCode2Spec.Clear();
                barcode2numInSc.Clear();
                // Codes are stored in upper case so later lookups ignore case. A duplicate code
                // makes the dictionary Add throw, which the catch below shows as an error.
                IList sc_code_list = (IList)outputParam["sc_code_list"];
                foreach (IDictionary one in sc_code_list)
                {
                    var sc_code = one["sc_code"].ToString();
                    var spec_id = one["spec_id"].ToInteger();
                    allScCodeList.Add(sc_code.ToUpper());
                    allScCode2Spec.Add(sc_code.ToUpper(), spec_id);
                }
                logisticsPrintStatus = (int)outputParam["logistics_print_status"];
                logisticsId = (int)outputParam["logistics_id"];
                // When the logistics label is not printed, the method looks up the local template
                // stored under the print service type and logistics id. If none is set, it offers
                // to open settings. The order still loads either way.
                if (logisticsPrintStatus == 0)
                {
                    var printType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                    var printTemplate = LDB.Cfg.Get("print_temp_logistics_" + BatchPrintUtils.GetNameFromType(printType, false) + "_" + logisticsId);
                    if (printTemplate == null || printTemplate.ToInteger() == 0)
                    {
                        if (Confirm("物流单未打印，是否马上设置物流单模板？"))
                        {
                            OnClickSetting();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether a server error, a missing key or a bad cast, is shown with
                // step 3 and stops before loadTrade.
                ShowErrorMsg(ex.Message, false, 3);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return false;
            }
            // Loads the order with step 3, so goods scanning follows.
            return loadTrade(outputParam, 3, scanSpecId);
        }

        #endregion

        /// <summary>
        /// 处理波次
        /// </summary>
        #region 获取波次上的所有订单

        [Htmlayout.SelectChanged("#control_list")]
        private void OnControlListSelectChanged(Element e)
        {
            // Entering step 5 checks every non-header row of the stockout list. Unexamined rows or
            // recorded error stockouts need confirmation. Declining keeps step 5 and leaves the
            // wave state untouched.
            int currentIndex = Q("#control_list").IntegerValue;
            if (currentIndex == 5)
            {
                bool isAllExamineTmp = true;
                ForEach((element) =>
                {
                    bool hasExamined = element.Attr("has_examined").ToBool();
                    if (isAllExamineTmp && !hasExamined)
                    {
                        isAllExamineTmp = false;
                    }
                }, "#stockout_list>tr:not(.header)");
                //如果第一个单据明细单扫描完成完成不进行提示，直接进入下一个波次
                if (!isAllExamineTmp || errorStockoutIdList.Count > 0)
                {
                    if (!Confirm("当前波次存在未验货完成或标记拣缺拣错的单据，是否要验新的波次？"))
                    {
                        controlList.SetValue(5);
                        return;
                    }
                }

                // Clears the current stockout, pick order, cart text and error list so the next
                // scan starts a new wave.
                stockoutId = 0;
                lastPickOrderId = 0;
                isAllExamined = true;
                lastPickOrderOrCart = string.Empty;
                errorStockoutIdList.Clear();

                Q("#stockout_list").ListViewClear();
                Q("#goods_list").ListViewClear();
            }
        }
        #endregion
    }

}
