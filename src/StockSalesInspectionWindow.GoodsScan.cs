/*
 * Handles the scan-driven inspection of a sales stock-out in the window. ScanTradeNo loads an
 * order by logistics or trade number. ScanGoods then resolves each scanned barcode or unique code
 * to a goods row and raises its checked count. Suite scans fan out to their component rows, and
 * weak serial numbers go through ScanWeakSn. Shared state holds the current spec (curSpecId),
 * serial numbers and barcodes per spec (snMap, forceSnMap, barcodeMap), the unique-code lists, and
 * sets that stop the same pick error from being registered twice. The operator-desk name must be
 * set first when desk mode is on. Voice and subtitle helpers read their settings from local
 * config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Media;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using Element = Htmlayout.Element;
using Converter = System.Converter<int, object>;

namespace LorreZo.Control
{
    internal partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// 扫描订单
        /// </summary>
        /// <param name="logisticsOrtradeNo">物流单号或交易单号</param>
        private bool ScanTradeNo(string logisticsOrtradeNo, int controlType = 2)
        {
            // In operator-desk mode nothing can be scanned until OnBtnOperateTable has stored a
            // non-empty desk name. That method resets the name to null when the input is blank.
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, controlType, true, false, false);
                return false;
            }
            if (string.IsNullOrEmpty(logisticsOrtradeNo))
            {
                ShowErrorMsg("输入不能为空", false, controlType, true, false, false);
                return false;
            }
            /* 如果已经验货完成，则里面包含之前已验货完成的验货单，屏蔽重新输入 */
            if (reuseLogisticsNo)
            {
                // When logistics numbers may be reused, the server first returns any
                // already-printed, completed stock-outs for this number. ShowCheckErrorList
                // decides whether they block the scan; a true result stops here.
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", logisticsOrtradeNo);
                if (ShowCheckErrorList(this, errorList))
                    return false;
            }
            // Assigned only inside the try. Every catch path returns, so the compiler accepts its
            // use in the final loadTrade call.
            IDictionary<string, object> tradeInfo;
            // 允许的种类, 此处验货不限制出库单类型跟单据品名类型等
            int scanSpecId = 0;
            // Clears the checked flag before a new order is loaded, so state from the previous
            // order cannot carry over into this one.
            isChecked = false;
            try
            {
                // Fetches the order header and details in one call, passing the suite info and the
                // identical-examine flag along with the scanned number. Any failure, including a
                // server-side rejection, is caught below and shown as an error.
                tradeInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getTradeAndDetailForExamine",
                    logisticsOrtradeNo, suiteInfo, IdenticalExamine, false);
                // A missing status defaults to 0, which lets the order continue loading.
                int tradeStatus = (int)tradeInfo.GetValue("status", 0);
                // Status 110 shows "already completed" and the scan stops without loading.
                if (tradeStatus == 110)
                {
                    /* 物流单号重复使用，验单成功后加微信/钉钉通知 */
                    if (sendMsg)
                        DB.Call("setting.SysSetting.sendMessageToBot", "ScanTradeNo : \r\nisAllExamined:" + isAllExamined + "\r\n" + Q("#stockout_list").Html);
                    // The control-type argument used here and below picks 5 or 3 in picklist mode,
                    // depending on whether everything is examined, and otherwise keeps the
                    // caller's controlType.
                    ShowErrorMsg("单据已完成", false, examineByPicklist ? isAllExamined ? 5 : 3 : controlType);
                    // Puts focus back on the scan box so the operator can scan the next number
                    // straight away.
                    Q("#edt_scan_no").SetState(Htmlayout.ElementState.STATE_FOCUS);
                    return false;
                }
                int packageId = (int)tradeInfo.GetValue("packager_id", 0);
                // The packer is preselected only when the order carries one and the packer-id
                // option is on. A zero id leaves the current selection alone.
                if (packageId != 0 && isOpenPackageId)
                {
                    Q("#packager_list").SetValue(packageId);
                }
                if (tradeInfo.ContainsKey("current_user_name"))
                {
                    this.currentUserName = (string)tradeInfo["current_user_name"];
                }
                if (isScOpen)
                {

                    // All four unique-code collections are reset on every order load. Otherwise
                    // codes and remaining counts from the previous order would still match in
                    // ScanGoods.
                    allScCodeList.Clear();
                    scanScCodeList.Clear();
                    allScCode2Spec.Clear();
                    barcode2numInSc.Clear();
                    var scCodeList = (IList)tradeInfo["sc_code_list"];
                    this.isScCode = (bool)tradeInfo["is_sc_code"];
                    // Unique-code orders are refused in picklist, identical and fast examine
                    // modes. This applies if the order lists any code or is flagged as a
                    // unique-code order, even with an empty list.
                    if (examineByPicklist || IdenticalExamine || fastExamine)
                    {
                        if (scCodeList.Count > 0 || this.isScCode)
                        {
                            ShowErrorMsg("该单据包含唯一码，不支持波次验货、爆款验货、快速验货，请关闭重试", false, controlType);
                            return false;
                        }
                    }
                    foreach (IDictionary dic in scCodeList)
                    {
                        string scCode = dic["sc_code"].ToString();
                        int specId = dic["spec_id"].ToInteger();
                        // Codes are stored upper-cased, and ScanGoods upper-cases every scan
                        // before lookup, so matching ignores case.
                        allScCodeList.Add(scCode.ToUpper());
                        allScCode2Spec.Add(scCode.ToUpper(), specId);
                    }
                    logisticsPrintStatus = (int)tradeInfo["logistics_print_status"];
                    logisticsId = (int)tradeInfo["logistics_id"];
                    // Only for unique-code orders whose logistics label is not yet printed does
                    // the code check that a logistics template is configured.
                    if (logisticsPrintStatus == 0 && isScCode)
                    {
                        // The printer type is read from local config keyed by logistics id. Its
                        // name then forms part of the template key, so both settings must exist
                        // for the template to be found.
                        var printType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0); //物流打印机类型
                        var logisticsTemp = LDB.Cfg.Get("print_temp_logistics_" + BatchPrintUtils.GetNameFromType(printType, false) + "_" + logisticsId); //物流单模板
                        // A missing template, or one that parses to 0, counts as not configured.
                        // The operator is asked whether to open the settings now. The order still
                        // loads whatever the answer.
                        if (logisticsTemp == null || logisticsTemp.ToInteger() == 0)
                        {
                            if (Confirm("物流单未打印，是否马上设置物流单模板？", "旺店通ERP旗舰版"))
                                OnClickSetting();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ShowErrorMsg(e.Message, false, examineByPicklist ? isAllExamined ? 5 : 3 : controlType);
                Q("#edt_scan_no").SetState(Htmlayout.ElementState.STATE_FOCUS);
                return false;
            }
            // The load result becomes the scan result. A false return tells the caller the order
            // was not accepted.
            return loadTrade(tradeInfo, examineByPicklist ? isAllExamined ? 5 : 3 : controlType, scanSpecId, logisticsOrtradeNo);
        }

        /// <summary>
        /// Replaces the receiver name, address and buyer nick in the order data with masked copies
        /// made by FuzzyInfo. Each key is removed before being re-added, so Add does not hit an
        /// existing key. Missing keys end up as empty strings.
        /// </summary>
        private void Fuzzy(IDictionary<string, object> tradeInfo)
        {
            string receiverName = (string)tradeInfo.GetValue("receiver_name", string.Empty);
            string receiverAddress = (string)tradeInfo.GetValue("receiver_address", string.Empty);
            string buyerNick = (string)tradeInfo.GetValue("buyer_nick", string.Empty);
            receiverName = FuzzyInfo(receiverName, "receiver_name");
            receiverAddress = FuzzyInfo(receiverAddress, "receiver_address");
            buyerNick = FuzzyInfo(buyerNick, "buyer_nick");
            tradeInfo.Remove("receiver_name");
            tradeInfo.Remove("receiver_address");
            tradeInfo.Remove("buyer_nick");
            tradeInfo.Add("receiver_name", receiverName);
            tradeInfo.Add("receiver_address", receiverAddress);
            tradeInfo.Add("buyer_nick", buyerNick);
        }

        /// <summary>
        /// 模糊信息
        /// </summary>
        private string FuzzyInfo(string value, string field)
        {
            // Null and empty both give an empty string. A one-character value is returned
            // unmasked.
            if (value == null || value == string.Empty) return string.Empty;
            int valueLength = value.Length;
            if (valueLength <= 1) return value;

            // Names and nicks keep only their first character, for example a five-letter name
            // becomes its first letter plus three asterisks. Other fields keep the first
            // two-thirds, rounded down: a 10-character address keeps 6 characters (10*2/3 = 6)
            // followed by five asterisks.
            if ("receiver_name".Equals(field) || "buyer_nick".Equals(field)) return value.Substring(0, 1) + "***";
            int preLength = valueLength * 2 / 3;
            return value.Substring(0, preLength) + "*****";
        }

        /// <summary>
        /// 收件人昵称查看完整信息
        /// </summary>
        [Htmlayout.Event(Target = "#customer_nickname,#edt_sendto,#edt_adrr", Code = 1, Cmd = 0x8003)]
        void OnShowPhone(Element e, Htmlayout.MouseArguments evt)
        {
            // After an order is finished stockoutId can be 0. The previous stock-out id is then
            // used, so the last order's receiver can still be revealed.
            int decryptStockoutId = this.stockoutId;
            if (this.stockoutId == 0)
            {
                decryptStockoutId = this.prevStockoutId;
            }
            // A positive report type means a decryption reason must be filed. The operator fills
            // it in a modal dialog, and cancelling aborts the reveal. With type 0 the plain text
            // is requested with decrypt type and expiry both 0.
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", decryptStockoutId);
            int decryptType = 0;
            int expireDate = 0;
            if (reportType > 0)
            {
                var param = new DecryptSettingParam { ReportType = reportType };
                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param, null) == ModalResult.MRES_OK)
                {
                    decryptType = param.DecryptType;
                    expireDate = param.ExpireDate;
                }
                else
                    return;
            }
            PddVirtualUtil.OnShowStockoutPlain(e, evt, decryptStockoutId, 1, decryptType, expireDate);
        }

        /// <summary>
        /// 声音播报复选框事件
        /// </summary>
        [Htmlayout.SelectChanged("#goods_label")]
        void OnSelectChangeGoodsLabels()
        {
            // An empty selection stores an empty string, which clears the saved label list.
            string speakType = string.Empty;
            if (this.Q("#goods_label").Value != null)
            {
                object value = this.Q("#goods_label").Value;
                // The control's value can come back as an int array or an object array. Both are
                // joined with commas, so the saved text is the same either way.
                if (value is int[])
                {
                    speakType = string.Join(",", (int[])value);
                }
                else
                {
                    speakType = string.Join(",", (object[])value);
                }
            }
            LDB.Cfg.Set("stockout_sales_examine_labels", speakType);
        }

        /// <summary>
        /// 语音预加载
        /// </summary>
        /// <param name="mask"></param>
        private void prePlayVoice(long mask)
        {
            /* 掩码值为0，不播报 */
            if (mask <= 0) return;
            List<object> speakGoodsValue;
            if (this.Q("#goods_label").Value != null)
            {
                object value = this.Q("#goods_label").Value;
                if (value is int[])
                {
                    // Boxes each int into an object so both value shapes end in the same
                    // List<object>.
                    speakGoodsValue = new List<object>(Array.ConvertAll((int[])value, new Converter(delegate (int i)
                    {
                        return i;
                    })));
                }
                else
                {
                    speakGoodsValue = new List<object>((object[])value);
                }
            }
            else
            {
                return;
            }

            if (speakGoodsValue.Count <= 0)
                return;

            for (int i = 0; i < speakGoodsValue.Count; i++)
            {
                long labelValue = speakGoodsValue[i].ToLong();
                // A label value missing from allGoodsLabels maps to an empty string. The Contains
                // check lets that empty entry be added at most once.
                if ((mask & labelValue) >= 1 && !speakInfo.Contains(this.allGoodsLabels.GetValue(labelValue, string.Empty)))
                {
                    this.speakInfo.Add(this.allGoodsLabels.GetValue(labelValue, string.Empty));
                }
            }
        }

        /// <summary>
        /// 声音播报
        /// </summary>
        /// <param name="speakStr"></param>
        /// <returns></returns>
        private bool playVoice(string speakStr)
        {
            try
            {
                // The speech engine is created lazily on first use, with the configured rate
                // applied. If creation or speaking throws, the alert tells the operator to install
                // a speech engine and the method returns false.
                if (tts == null)
                {
                    tts = new TTS();
                    tts.SetRate(voiceSpeakRate);
                }
                tts.Speak(speakStr);
                return true;
            }
            catch
            {
                this.Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                return false;
            }
        }

        /// <summary>
        /// 播报设置
        /// </summary>
        [Htmlayout.Click("#btn_voice_setting")]
        void OnClickVoiceSetting()
        {
            // The rate is reloaded from config only after the settings dialog returns OK. It is
            // applied to the existing engine, or to a new one created here.
            int result = this.DoModal<CheckVoiceSettingWindow, bool>(null, false);
            if (result == ModalResult.MRES_OK)
            {
                this.voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);
                try
                {
                    if (tts == null)
                    {
                        tts = new TTS();
                    }
                    tts.SetRate(voiceSpeakRate);
                }
                catch
                {
                    this.Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                }
            }
        }

        /// <summary>
        /// 点击确定操作台按钮
        /// </summary>
        [Htmlayout.Click("#btn_operate_table")]
        void OnBtnOperateTable()
        {
            // Whitespace is trimmed. A blank result is stored as null, not as an empty string,
            // because the scan guards test for null.
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
                Q("#edt_operate_table").SetState(Htmlayout.ElementState.STATE_FOCUS);
                ShowErrorMsg("操作台号为空，请重新扫描/输入", false, 0);
                return;
            }
            // A valid desk name locks the input read-only and moves focus to the order scan box.
            // OnBtnRevertOperateTable reverses this.
            Q("#edt_operate_table").SetState(Htmlayout.ElementState.STATE_READONLY);
            Q("#edt_scan_no").SetState(Htmlayout.ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// 点击修改操作台按钮
        /// </summary>
        [Htmlayout.Click("#btn_revert_operate_table")]
        void OnBtnRevertOperateTable()
        {
            // Clears read-only, focuses and empties the input. operateTableName is set back to
            // null, so scanning is blocked until a desk is confirmed again.
            Q("#edt_operate_table")
                .SetState(0, Htmlayout.ElementState.STATE_READONLY)
                .SetState(Htmlayout.ElementState.STATE_FOCUS)
                .Clear();
            operateTableName = null;
        }

        /// <summary>
        /// 核对货品
        /// </summary>
        /// <param name="scanNo"></param>
        private bool ScanGoods(string scanNo)
        {
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 3);
                return false;
            }
            if (string.IsNullOrEmpty(scanNo))
            {
                ShowErrorMsg("扫描码不能为空", false, 3);
                return false;
            }
            if (stockoutId == 0)
            {
                // The control type for this message is 5 in picklist mode before any pick order is
                // set. Otherwise it is 3 in picklist or unique-code mode, and 2 if neither
                // applies.
                ShowErrorMsg("请先扫描订单", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return false;
            }
            // The universal barcode submits the examine at once and paints every non-header goods
            // row green. It returns false, so it is not counted as a normal goods scan.
            if (scanNo == universalBarcode)
            {
                SubmitExamine(true);
                Q("#goods_list").ForEach(delegate (Element element)
                {
                    element.SetStyleAttr("background", "green");
                }, "tr:not(.header)");
                return false;
            }
            // A scan is treated as a unique code only when the order has unique codes, the scan is
            // 12 characters long and it starts with the two letters checked here. It must belong
            // to this order and must not have been scanned before. Codes of other shapes fall
            // through to barcode handling.
            if (isScOpen && allScCodeList.Count > 0 && scanNo.Length == 12 && scanNo.StartsWith("SC"))
            { //唯一码
                if (!allScCodeList.Contains(scanNo.ToUpper()))
                {
                    ShowErrorMsg("扫描的条码不是当前订单的唯一码", false, 3);
                    return false;
                }
                if (scanScCodeList.Contains(scanNo.ToUpper()))
                {
                    ShowErrorMsg("当前唯一码已扫描过", false, 3);
                    return false;
                }
            }
            // For barcodes tracked in barcode2numInSc, a remaining count of 0 or less rejects the
            // scan. The count is decremented further down after each accepted scan.
            if (isScOpen && barcode2numInSc.Count > 0 && barcode2numInSc.ContainsKey(scanNo.ToUpper()))
            {//可验数判断
                int remainingNum = barcode2numInSc.GetValue(scanNo.ToUpper(), 0);
                if (remainingNum <= 0)
                {
                    ShowErrorMsg("该条码不可验！", false, 0);
                    return false;
                }
            }

            string voiceStr = string.Empty;
            StockGoodsBriefInfo stockGoodsBriefInfo = null;
            try
            {
                // Resolution order: an order unique code maps directly to its spec with quantity
                // 1. Next comes a local barcode match, then the server's scanGoods rows, and last
                // the goods facade. Each later step runs only if the earlier ones left
                // stockGoodsBriefInfo null.
                if (allScCodeList.Contains(scanNo.ToUpper()))
                {
                    stockGoodsBriefInfo = new StockGoodsBriefInfo()
                    {
                        IsSuite = false,
                        TargetId = allScCode2Spec.GetValue(scanNo.ToUpper(), 0),
                        SnType = GoodsSnType.NONE,
                        SnId = 0,
                        SnNo = string.Empty,
                        TargetNum = 1
                    };
                }
                else if (!forbidAutoSelectGoods)
                {
                    // Local matching is skipped for orders with serial numbers, because those
                    // scans need the server to return the serial details.
                    if (!orderContainsSn)
                    {
                        int matchNum = 0;
                        foreach (var dic in barcodeAndSpecAndNum)
                        {
                            string barcode = (string)dic["barcode"];
                            int uncheckNum = (int)dic["uncheck_num"];
                            if (barcode.Trim().Equals(scanNo.Trim()) && uncheckNum > 0)
                            {
                                matchNum++;
                            }
                        }
                        // The local shortcut is used only when exactly one barcode entry with
                        // unchecked quantity matches. With two or more matching entries, the
                        // server or facade must choose between specs.
                        if (matchNum == 1)
                        {
                            IDictionary<string, object> targetDic = null;
                            // No break, so if several entries share the barcode, the last one in
                            // barcode2spec2targetNum is used.
                            foreach (var dic in barcode2spec2targetNum)
                            {
                                string barcode = (string)dic["barcode"];
                                if (barcode.Trim().Equals(scanNo.Trim()))
                                {
                                    targetDic = dic;
                                }
                            }
                            if (targetDic != null)
                            {
                                stockGoodsBriefInfo = new StockGoodsBriefInfo()
                                {
                                    IsSuite = false,
                                    TargetId = targetDic["target_id"].ToInteger(),
                                    SnType = GoodsSnType.NONE,
                                    SnId = 0,
                                    SnNo = string.Empty,
                                    TargetNum = targetDic["target_num"].ToInteger(),
                                    Defect = false
                                };
                            }
                        }
                    }
                    if (stockGoodsBriefInfo == null)
                    {
                        RowSet set = DB.Rows("wms.stockout.Base.scanGoods", stockoutId, scanNo);
                        // Only a single server row is taken directly. Zero or several rows go to
                        // the facade, together with the specs still short of their required count.
                        if (set.Count == 1)
                        {
                            Row row = set.CurrentRow;
                            GoodsSnType goodsSnType = (GoodsSnType)row["sn_type"].ToInteger();
                            stockGoodsBriefInfo = new StockGoodsBriefInfo()
                            {
                                IsSuite = row["is_suite"].ToBool(),
                                TargetId = row["target_id"].ToInteger(),
                                SnType = goodsSnType,
                                SnId = row["sn_id"].ToInteger(),
                                SnNo = row["sn_no"].ToString(),
                                TargetNum = row["target_num"].ToInteger(),
                                Defect = row["defect"].ToBool()
                            };
                        }
                        else
                        {
                            List<int> specIdList = new List<int>();
                            foreach (Element tr in Q("#goods_list").Rows())
                            {
                                // Rows flagged as not needing examination are left out, so the
                                // facade cannot pick a spec whose scans would be ignored.
                                if (tr.Field("num").IntegerValue > tr.Field("check_num").IntegerValue && !tr.GetData("is_not_need_examine", 0).ToBool())
                                    specIdList.Add(tr.GetData("spec_id", 0));
                            }
                            stockGoodsBriefInfo = StockGoodsFacade.stockoutScanNo(this, this.warehouseId, scanNo, specIdList, autoSelectOneGoods);
                        }
                    }
                }
                else
                {
                    // With auto-select forbidden, the facade gets every row still short of its
                    // count, including rows not needing examination. The auto-select argument is
                    // false.
                    List<int> specIdList = new List<int>();
                    foreach (Element tr in Q("#goods_list").Rows())
                    {
                        if (tr.Field("num").IntegerValue > tr.Field("check_num").IntegerValue)
                            specIdList.Add(tr.GetData("spec_id", 0));
                    }
                    stockGoodsBriefInfo = StockGoodsFacade.stockoutScanNo(this, this.warehouseId, scanNo, specIdList, false);
                }
            }
            catch (DbException e)
            {
                ShowErrorMsg(e.ToString(), false, 3);
                return false;
            }
            if (stockGoodsBriefInfo == null)
            {
                // An unknown code both shows an error and is registered as a pick error through
                // RegisterPickError.
                ShowErrorMsg(autoPickErr ? "条码不存在，自动登记拣货出错!" : "该输入码: " + scanNo + " 不存在!", false, 3, autoPickErr, true);
                RegisterPickError(scanNo + " 不存在,");
                return false;
            }
            Q("#error_tip").SetValue(string.Empty);


            /*  扫描组合装货品后进入的流程 */
            if (stockGoodsBriefInfo.IsSuite)
            {
                // Suites update several component rows and are handled entirely by ScanSuite.
                return ScanSuite(stockGoodsBriefInfo, scanNo);
            }
            // A row with suite_id 0 (a standalone line) is preferred. Any row of that spec is used
            // otherwise, so a spec that appears only inside a suite can still be counted.
            Element goodsTr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-suite_id=0]", stockGoodsBriefInfo.TargetId));
            if (goodsTr == null)
            {
                goodsTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", stockGoodsBriefInfo.TargetId));
                if (goodsTr == null)
                {
                    // A spec that is not in the order becomes a pick error. MarkGoodsSpecPickError
                    // registers it only once per spec.
                    MarkGoodsSpecPickError(stockGoodsBriefInfo.TargetId, scanNo);
                    return false;
                }
            }
            goodsTr.ScrollToView();

            /*  当前使用的让弱序列号验货框以及小对话框指针移动到此处 */
            if (stockGoodsBriefInfo.TargetId != curSpecId)
            {
                curSpecId = stockGoodsBriefInfo.TargetId;
                switchSnList();
            }

            // Strong-serial goods need a concrete serial id. A plain barcode resolving to id 0 is
            // rejected, and so is a serial marked defective.
            if (stockGoodsBriefInfo.SnType == GoodsSnType.STRONG)
            {
                /*  不存在可用的强序列号 */
                if (stockGoodsBriefInfo.SnId == 0)
                {
                    ShowErrorMsg("所选货品为强序列号货品，请扫描序列号", false, 3);
                    return false;
                }
                /*  存在强序列号，但是是残次品不允许出库 */
                if (stockGoodsBriefInfo.Defect)
                {
                    ShowErrorMsg("所选强序列号货品为残次品，不可出库", false, 3);
                    return false;
                }
            }


            /*  自动将有效的强序列号设置到主窗口的SN列表框中 */
            if (stockGoodsBriefInfo.SnId != 0)
            {
                // The serial is stored under the current spec, after the duplicate check and, if
                // enabled, the weight check. A refusal there also refuses the scan.
                if (!AppendSN(stockGoodsBriefInfo.SnNo, 0))
                    return false;
            }
            /*  弱序列号，切换到弱序列号控制条 */
            else if (stockGoodsBriefInfo.SnType == GoodsSnType.WEAK)
            {
                // Weak-serial goods switch the control bar to 4 and do not count anything here.
                // The count rises in ScanWeakSn. If this same scan already carried a serial
                // number, it is validated at once. Completion moves on to the next order, and
                // anything else goes back to control 3.
                controlList.SetValue(4);
                if (string.IsNullOrEmpty(stockGoodsBriefInfo.SnNo) == false)
                {
                    if (ScanWeakSn(scanNo))
                    {
                        scanNextTrade();
                    }
                    else
                    {
                        controlList.SetValue(3);
                    }
                }
                return false;
            }

            // Rows flagged as not needing examination keep their count unchanged. They still get
            // the subtitle and refresh steps below.
            if (goodsTr.GetData("is_not_need_examine", 0) == 0)
            {
                Element editCheckNum = goodsTr.Q("td>edit[field='check_num']");
                int checkNum = editCheckNum.IntegerValue;
                int num = goodsTr.Field("num").IntegerValue;
                int boundNum = stockGoodsBriefInfo.TargetNum;
                // If the quantity fits, this row takes it. If it would overflow, chooseOtherSpec
                // tries another row of the same spec, and this row is left alone when one is
                // found. If none has room, this row is overfilled. Example: num 2, checked 2,
                // quantity 1 with no other row gives 3 here.
                if (checkNum + boundNum <= num || (checkNum + boundNum > num && !chooseOtherSpec(stockGoodsBriefInfo.TargetId, boundNum)))
                {
                    editCheckNum.SetValue(checkNum + boundNum, true);
                    // Keeps the edit's oldval attribute equal to the new count.
                    editCheckNum.SetAttr("oldval", checkNum + boundNum);
                    // The barcode is recorded only when this row's count changed, not when the
                    // quantity went to another row.
                    AppendBarcode(scanNo, stockGoodsBriefInfo.TargetId);
                }

                //是否可以编辑
                if (autoEditable)
                {
                    editCheckNum.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                }

                // 扫描一个唯一码，记录唯一码到已扫描订单详情中
                if (allScCodeList.Count > 0)
                {
                    // Recorded upper-cased so the earlier already-scanned check on unique codes
                    // matches.
                    scanScCodeList.Add(scanNo.ToUpper());
                }

                // 唯一码判断可验数
                if (isScOpen)
                {
                    // The barcode extracted from the scan is decremented if present. Otherwise the
                    // raw scan is decremented when tracked, for example 3 becomes 2. An extracted
                    // barcode that is not tracked starts from 0 and is stored as -1.
                    if (stockGoodsBriefInfo.ExtractedBarcode != null && stockGoodsBriefInfo.ExtractedBarcode != string.Empty)
                    {
                        int remainingNum = barcode2numInSc.GetValue(stockGoodsBriefInfo.ExtractedBarcode.ToUpper(), 0);
                        barcode2numInSc[stockGoodsBriefInfo.ExtractedBarcode.ToUpper()] = --remainingNum;
                    }
                    else if (barcode2numInSc.ContainsKey(scanNo.ToUpper()))
                    {
                        int remainingNum = barcode2numInSc.GetValue(scanNo.ToUpper(), 0);
                        barcode2numInSc[scanNo.ToUpper()] = --remainingNum;
                    }
                }
            }

            /*  只有在核对列表中的货品，才需要一定要复查是否扫描完成 */
            if (openSubtitleShowType.Contains("0"))
            {
                voiceStr = goodsTr.Field("barcode").StringValue;
            }
            if (openSubtitleShowType.Contains("1"))
            {
                voiceStr = voiceStr + "&" + goodsTr.Field("spec_no").StringValue;
            }
            if (openSubtitleShowType.Contains("2"))
            {
                voiceStr = voiceStr + "&" + goodsTr.Field("goods_name").StringValue;
            }
            if (openSubtitleShowType.Contains("3") && !stockGoodsBriefInfo.SnNo.Equals(string.Empty))
            {
                voiceStr = voiceStr + "&" + stockGoodsBriefInfo.SnNo;
            }
            this.SetSubtitleVideo(voiceStr);
            RefreshRowColor(goodsTr);
            RefreshGoodsCount();
            RefreshUncheckNum();
            this.isStartExamine = true;
            // The scan's return value is whether the whole order is now fully examined.
            return CheckIfExamineComplete();
        }

        /// <summary>
        /// 扫描组合装条码
        /// </summary>
        private bool ScanSuite(StockGoodsBriefInfo briefInfo, string scanNo)
        {
            /*  当前序列号指针还原成0 */
            curSpecId = 0;

            /*  切换到全局的SN列表 */
            switchSnList();

            // First pass: every component must have a row before any count changes. A missing
            // component leaves the order untouched and registers a pick error.
            foreach (SpecIdNumPair specInfo in briefInfo.SuiteDetailList)
            {
                //旧方法会出现相同SpecId的Tr判定为同一个元素，导致包含组合装元素的订单报错
                Element goodsTr = Q(string.Format(@"#goods_list>tr[data-spec_id={0}][data-suite_id={1}]", specInfo.SpecId, specInfo.SuiteId));
                if (goodsTr == null)
                {
                    goodsTr = Q(string.Format(@"#goods_list>tr[data-spec_id={0}]", specInfo.SpecId));
                }
                if (goodsTr == null)
                {
                    string specNo = (string)DB.Call("goods.Goods.getSpecNo", specInfo.SpecId);
                    // suiteIdArr records suites already registered as pick errors, so scanning the
                    // same bad suite again only shows a message.
                    if (suiteIdArr.Contains(briefInfo.TargetId))
                    {
                        string errMsg = "组合装中单品在订单中不存在,已经登记过拣货出错! 商家编码：" + specNo + " 条码：" + scanNo;
                        ShowErrorMsg(errMsg, false, 3, false);
                        return false;
                    }
                    string openErrMsg = "组合装中单品在订单中不存在! 商家编码：" + specNo + " 条码：" + scanNo;
                    ShowErrorMsg(autoPickErr ? "组合装单品不存在，自动登记拣货出错!" : openErrMsg, false, 3, autoPickErr, true);
                    RegisterPickError(openErrMsg);
                    suiteIdArr.Add(briefInfo.TargetId);
                    return false;
                }
            }

            foreach (SpecIdNumPair specInfo in briefInfo.SuiteDetailList)
            {
                // Second pass: the lookup is repeated, and is now known to find a row. A row with
                // the suite's own suite_id is preferred over any row of the spec, so a spec that
                // appears both alone and in a suite is counted on the right line.
                Element goodsTr = Q(string.Format(@"#goods_list>tr[data-spec_id={0}][data-suite_id={1}]", specInfo.SpecId, specInfo.SuiteId));
                if (goodsTr == null)
                {
                    goodsTr = Q(string.Format(@"#goods_list>tr[data-spec_id={0}]", specInfo.SpecId));
                }
                /*  如果为不可验的补充商品则跳过 */
                if (goodsTr.GetData("is_not_need_examine", 0) != 0) continue;

                int checkNum = goodsTr.Field("check_num").IntegerValue;//验货框
                int num = goodsTr.Field("num").IntegerValue;//需验数
                int boundNum = specInfo.Num.ToInteger();//货品组合装数量
                // Same overflow rule as single goods. Each component's quantity goes to this row
                // if it fits, otherwise to another row of the spec that has room, otherwise this
                // row is overfilled.
                if (checkNum + boundNum <= num || (checkNum + boundNum > num && !chooseOtherSpec(specInfo.SpecId, boundNum)))
                {
                    goodsTr.Q("td > edit[field='check_num']").SetValue(checkNum + specInfo.Num.ToInteger());
                }
                //把当前组合装的货品验货编辑框禁用
                if (autoEditable)
                {
                    goodsTr.Field("check_num").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                }
                RefreshRowColor(goodsTr);
            }
            RefreshGoodsCount();

            // Like ScanGoods, the suite scan returns whether the whole order is now complete.
            return CheckIfExamineComplete();
        }

        /// <summary>
        /// 重新选择其他对应规格
        /// </summary>
        private bool chooseOtherSpec(int specId, int num)
        {
            // Looks at non-deleted, non-header rows of the given spec and adds the whole quantity
            // to a row where it fits without exceeding num. There is no splitting. For example, a
            // row with num 3 and checked 1 accepts a quantity of 2 but not 3. Returns whether such
            // a row was found.
            bool hasSpec = false;
            Q("#goods_list").ForEach(delegate (Element element)
            {
                if (element.GetData("spec_id", 0) == specId)
                {
                    int rowNum = element.Field("num").IntegerValue;//需验数
                    int rowCheckNum = element.Field("check_num").IntegerValue;//验货框
                    if (rowCheckNum + num <= rowNum)
                    {
                        element.Q("td > edit[field='check_num']").SetValue(rowCheckNum + num);
                        RefreshRowColor(element);
                        hasSpec = true;
                        return true;
                    }
                }
                return false;
            }, ":root > tr:not([deleted]):not(.header)");
            return hasSpec;
        }

        /// <summary>
        /// 核对序列号
        /// </summary>
        /// <param name="scanNo"></param>
        private bool ScanWeakSn(string scanNo)
        {

            /*  声音及字幕初始变量 */
            string voiceStr = string.Empty;
            // Checks the same desk precondition as the other scans, but reports it on control 4.
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 4);
                return false;
            }
            /*  清空错误信息 */
            Q("#error_tip").SetValue(string.Empty);

            /*  找获取上n个扫描的条码，如果没有任何商品已经扫描，则提示错误 */
            Element recentTr = Q(string.Format(@"#goods_list>tr[data-spec_id={0}]", curSpecId));
            if (recentTr == null)
            {
                ShowErrorMsg("扫弱序列号前请先扫货品条码", false, 3);
                return false;
            }

            /* 如果该规格强序列号异常,禁止扫描弱序列号 */
            if (recentTr.GetData("sn_type", 0) != (int)GoodsSnType.WEAK)
            {
                ShowErrorMsg("商家编码:" + recentTr.Field("spec_no").Value + "条码: " + recentTr.Field("barcode").Value + "没开启弱序列号管理货品禁止扫描弱序列号验货", false, 3);
                return false;
            }

            /*  安全性检查该序列号是否可用 */
            string snNo = (string)DB.Call("wms.stockout.Base.checkWeakSnValid", scanNo, curSpecId);

            /*  此时已经扫描的弱序列号条码有误，如果未扫描任何弱序列号条码，会覆盖 SPEC_ID */
            if (string.IsNullOrEmpty(snNo))
            {
                ShowErrorMsg(scanNo + " 序列号状态/类型/货品不正确或者和条码冲突", false, 4);
                return false;
            }

            if (!AppendSN(snNo, 0))
                return false;

            if (openSubtitleShowType.Contains("0"))
            {
                voiceStr = recentTr.Field("barcode").StringValue;
            }
            if (openSubtitleShowType.Contains("1"))
            {
                voiceStr = voiceStr + "&" + recentTr.Field("spec_no").StringValue;
            }
            if (openSubtitleShowType.Contains("2"))
            {
                voiceStr = voiceStr + "&" + recentTr.Field("goods_name").StringValue;
            }
            if (openSubtitleShowType.Contains("3"))
            {
                voiceStr = voiceStr + "&" + snNo;
            }
            /*  将扫描的弱序列号与条码信息放到字幕及声音文本中 */
            SetSubtitleVideo(voiceStr);

            /*  当前规格已验货数量加1 */
            Element editCheckNum = recentTr.Field("check_num");
            // Each valid weak serial counts exactly one unit, whatever quantity the goods barcode
            // resolved to.
            int checkNum = editCheckNum.IntegerValue + 1;
            editCheckNum.SetValue(checkNum);

            /*  刷新货品列表及数量总计 */
            RefreshRowColor(recentTr);
            RefreshGoodsCount();
            int num = recentTr.Field("num").IntegerValue;

            // Returns true only when this row just reached its required count and the whole order
            // is complete. A full row in an unfinished order puts the control bar back to goods
            // scanning (3).
            if (num != checkNum)
            {
                return false;
            }

            if (CheckIfExamineComplete())
            {
                return true;
            }

            controlList.SetValue(3);

            return false;
        }

        /// <summary>
        /// 追加SN号
        /// </summary>
        private bool AppendSN(string snNo, int specId, bool checkSnWeight = true)
        {
            // A spec id of 0 means the current spec.
            specId = specId == 0 ? curSpecId : specId;

            /*  允许重复扫描序列号 */
            List<string> snList = null;
            // The same serial scanned twice for one spec is registered as a pick error instead of
            // being counted again. The per-spec list is created on first use.
            if (snMap.ContainsKey(specId))
            {
                snList = snMap[specId];
                if (snList.Contains(snNo))
                {
                    MarkGoodsSpecPickErrorBySn(specId, 4);
                    return false;
                }
            }
            else
            {
                snList = new List<string>();
                snMap[specId] = snList;
            }

            /*  出库单序列号称重 */
            if (checkSnWeight)
            {
                // The weight check sends the record id of the checked goods row, or 0 when no row
                // is checked. A server exception refuses the serial.
                Element selectedTr = Q("#goods_list>tr:checked");
                int recId = 0;
                if (selectedTr != null)
                {
                    recId = selectedTr.RecId();
                }

                string weightWarn = string.Empty;
                try
                {
                    weightWarn = (string)DB.Call("wms.stockout.Sales.checkSNWeight", snNo, stockoutId, recId);
                }
                catch (Exception x)
                {
                    this.Alert(x.Message);
                    return false;
                }
                // A weight warning needs the operator to confirm. A confirmed serial is also
                // recorded in forceSnMap, and declining refuses the serial.
                if (!string.IsNullOrEmpty(weightWarn))
                {
                    if (!Confirm(weightWarn + "是否提交"))
                    {
                        return false;
                    }
                    AppendForceSNToMap(snNo, specId);
                }
            }
            snList.Add(snNo);

            /*  追加到序列号列表 */
            Element resultTable = Q("#stockout_sn_list");

            // The new row is tagged with its spec id and appended to the on-screen serial table,
            // which is then made visible by ShowSnList.
            resultTable.Append(new Element("tr").SetAttr("spec_id", specId).Append(new Element("td", snNo)), true);
            ShowSnList();
            return true;
        }

        /// <summary>
        /// 追加强制超重SN号
        /// </summary>
        private void AppendForceSNToMap(string sn, int specId)
        {
            // Collects serial numbers accepted despite a weight warning, per spec, with no
            // duplicates.
            List<string> snList = null;
            if (forceSnMap.ContainsKey(specId))
            {
                snList = forceSnMap[specId];
                if (!snList.Contains(sn))
                {
                    snList.Add(sn);
                }
            }
            else
            {
                forceSnMap.Add(specId, new List<string> { sn });
            }
        }

        /// <summary>
        /// 追加条码
        /// </summary>
        private void AppendBarcode(string scanNo, int specId)
        {
            // Unlike serial numbers, barcodes are not deduplicated. Every counted scan is
            // appended, so one list can hold the same barcode once per unit.
            specId = specId == 0 ? curSpecId : specId;

            /*  允许重复扫描条码 */
            List<string> barcodeList = null;
            if (barcodeMap.ContainsKey(specId))
            {
                barcodeList = barcodeMap[specId];
            }
            else
            {
                barcodeList = new List<string>();
                barcodeMap[specId] = barcodeList;
            }
            barcodeList.Add(scanNo);
        }

        /// <summary>
        /// 将当前显示的sn列表数据变更
        /// </summary>
        private void switchSnList()
        {
            // The display is always cleared, then refilled from snMap for the current spec. It
            // stays empty when no spec is selected (0), as after a suite scan, or when the spec
            // has no serials yet.
            Element stockoutSnList = Q("#stockout_sn_list");
            stockoutSnList.ListViewClear();
            if (curSpecId == 0 || !snMap.ContainsKey(curSpecId)) return;
            List<string> snList = snMap[curSpecId];
            foreach (string sn in snList)
            {
                /*  追加到序列号列表 */
                stockoutSnList.Append(new Element("tr").SetAttr("spec_id", curSpecId).Append(new Element("td", sn)), true);
            }
        }

        /*  登记拣货出错 */
        private bool MarkGoodsSpecPickError(int specId, string scanNo)
        {
            // specIdArr makes pick-error registration happen once per spec. Repeated scans only
            // show a message. This set is shared with MarkGoodsSpecPickErrorBySn.
            if (specIdArr.Contains(specId))
            {
                ShowErrorMsg("订单不包含该货品,已经登记拣货出错! 条码：" + scanNo, false, 3);
                return false;
            }
            ShowErrorMsg(autoPickErr ? "不包含该货品，自动登记拣货出错!" : "订单不包含该货品条码：" + scanNo + "!"
                , false, 3, autoPickErr, true);

            RegisterPickError("订单不包含该货品,条码：" + scanNo);
            specIdArr.Add(specId);
            return false;
        }

        /*  登记拣货出错 */
        private bool MarkGoodsSpecPickErrorBySn(int specId, int type)
        {
            if (specIdArr.Contains(specId))
            {
                ShowErrorMsg("订单不包含该货品,已经登记拣货出错!", false, type);
                return false;
            }
            // The spec's row supplies the spec no and barcode for the message and the pick-error
            // text.
            Element recentTr = Q(string.Format(@"#goods_list>tr[data-spec_id={0}]", specId));
            ShowErrorMsg(autoPickErr ? "序列号已扫描，自动登记拣货出错!" : "商家编码:" + recentTr.Field("spec_no").StringValue + "条码: " +
                recentTr.Field("barcode").StringValue + "订单该货品序列号已经扫描!", false, type, autoPickErr, true);

            RegisterPickError("商家编码:" + recentTr.Field("spec_no").StringValue + "条码: " +
                recentTr.Field("barcode").StringValue + "订单该货品序列号已经扫描,");
            specIdArr.Add(specId);
            return false;
        }

        /// <summary>
        /// 双击货品列表
        /// </summary>
        [Htmlayout.DblClickTR("#goods_list > tr:not(.header)")]
        void OnDclickGoodsSpec(Element e)
        {
            // Double-clicking a row makes its spec current for weak-serial scans and shows that
            // spec's serial numbers.
            int specId = e.GetData("spec_id", 0);
            if (specId != curSpecId)
            {
                curSpecId = specId;
            }
            /*  将对话框指当前控制行，并切换到该控制行的sn列表 */
            switchSnList();
        }
    }
}
