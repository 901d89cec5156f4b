/*
 * Runs a scan-to-examine window for sales stockouts. The user first scans an order or logistics
 * number, and the window loads that stockout's goods rows from the database. Each goods barcode
 * scan then adds to a row's check count until every row that needs examining matches its quantity.
 * controlList holds the scan mode, switching between order and goods scanning, and ShowErrorMsg
 * can change it too. When every row matches, the window prints through BatchPrintUtils and, if
 * enabled, consigns the stockouts in stockoutIdList. Loaded pick numbers fill a history list, and
 * double-clicking one reopens that past order for viewing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 以单找单
    /// </summary>
    [Window(View = "stock/stock_sales/stock_sales_order_find_order.html", Title = "以单找单", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX
        , Width = 700, Height = 350)]
    class StockSalesOrderFindOrderWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Print context handed to BatchPrintUtils.PrintOrders; OnLoad assigns it and
        /// OnClickSetting clears it after the settings dialog returns.
        /// </summary>
        BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// stockoutId stays 0 until loadTrade or loadHisTrade sets it, and ScanGoods refuses goods
        /// scans while it is 0. logisticsId goes with it into the print adapter. warehouseId and
        /// selectLogistic follow the two combo boxes and feed the order lookup.
        /// </summary>
        int stockoutId, warehouseId, positionId, logisticsId, selectLogistic, checkNum;
        String scanNo = String.Empty;
        /// <summary>
        /// Entries with barcode, target_id and target_num, taken from each loaded trade's
        /// spec_target_num list. ScanGoods uses them to build the scanned goods without a query
        /// when exactly one unfinished row carries the barcode. loadTrade only appends to this
        /// list.
        /// </summary>
        List<IDictionary<String, Object>> barcode2spec2targetNum = new List<IDictionary<String, Object>>();
        /// <summary>
        /// Barcode, spec_id and uncheck_num for each row still short of its quantity. loadTrade
        /// fills it from the trade data, and RefreshUncheckNum rebuilds it from the goods rows
        /// after every resolved scan.
        /// </summary>
        List<IDictionary<String, Object>> barcodeAndSpecAndNum = new List<IDictionary<String, Object>>();
        /// <summary>
        /// Pick numbers currently listed in #pick_list; appendPickNo keeps it to at most 30.
        /// </summary>
        HashSet<string> pickListNoSet = new HashSet<string>();
        /// <summary>
        /// Holds only the current stockoutId, reset on every load, and is exactly what Consign
        /// sends.
        /// </summary>
        List<int> stockoutIdList = new List<int>();
        [Bind("#trade_list")]
        private Element tradeList;
        private WaveOut audio;
        private bool openVoicePrompt;
        Dictionary<String, String> goodsCustHeaders;
        private bool autoSelectOneGoods;
        private const int SELECT_BY_TRADE_NO = 1;
        private const int STOCKOUT_CONSIGN_AFTER_SORT_MARK = 8;
        /// <summary>
        /// The value selects what the scan box means: CONTROL_LIST_TRADE_NO (2) for an order or
        /// logistics number, CONTROL_LIST_GOODS (3) for a goods barcode. The type argument of
        /// ShowErrorMsg writes these same values.
        /// </summary>
        [Bind("#control_list")]
        private Element controlList;
        private const int CONTROL_LIST_TRADE_NO = 2;
        private const int CONTROL_LIST_GOODS = 3;
        private TTS tts;
        private int voiceSpeakRate;
        private bool forbidAutoSelectGoods;
        /// <summary>
        /// Timeout passed to DB.Protect around the consign call; OnLoad replaces this default with
        /// the configured value.
        /// </summary>
        private int messagePumpDelayExecTime = 300000;
        private bool openPutBack;
        /// <summary>
        /// all_same flag of the loaded trade. When it is 1 and sameGoodsConsignAfterPrinted is on,
        /// loadTrade prints the order at once.
        /// </summary>
        private int isAllSame;
        private bool consignAfterPrinted;
        private bool sameGoodsConsignAfterPrinted;
        /// <summary>
        /// Reads options from the LDB.Cfg and DB.Cfg stores and restores the saved warehouse and
        /// logistics selections. It also attaches the goods list to the same detail procedure that
        /// loadTrade binds rows with. The flags set here gate OnBtnInputScanNo and ScanGoods, so
        /// they must be loaded before any scan.
        /// </summary>
        protected override void OnLoad()
        {
            // Goods property headers come first; the next call adds spec property headers into the
            // same dictionary.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop",
                 String.Empty, String.Empty, true);
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p", String.Empty, String.Empty, true);
            this.audio = ControlUtils.LoadStdWave(this, "sfn", false);
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_single_inspection");
            voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);
            openVoicePrompt = LDB.Cfg.Get("stock_sales_single_open_voice", false);
            forbidAutoSelectGoods = DB.Cfg.Get("stockout_examine_barcode_forbid_auto_select_goods", false);
            openPutBack = DB.Cfg.Get("stockout_pick_revert_move_special_inspect_sales_unconsign", false);
            autoSelectOneGoods = DB.Cfg.Get("stockout_examine_barcode_auto_select_one_goods", false);
            consignAfterPrinted = LDB.Cfg.Get("stock_sales_single_auto_after_print_consign", false);
            sameGoodsConsignAfterPrinted = LDB.Cfg.Get("all_same_directly_print_consign", false);
            warehouseId = LDB.Cfg.Get("stock_sales_single_inspection_warehouse", 0);
            selectLogistic = LDB.Cfg.Get("stock_sales_single_inspection_logistics", 0);
            Q("#warehouse_list").SetValue(warehouseId, true);
            Q("#logistics_list").SetValue(selectLogistic, true);
            printContext = new BatchPrintUtils.BatchPrintContext("single_inspection");
            Q("#goods_list").Xcall("attach", "wms.stockout.Sales.getDetailForExamine");
            messagePumpDelayExecTime = DB.Cfg.Get("message_pump_delay_exec_time", 300000);
        }
        /// <summary>
        /// Releases the sound player, and the speech engine if playVoice ever created it.
        /// </summary>
        protected override void OnUnload()
        {
            if (this.audio != null)
            {
                this.audio.Close();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
        }
        [SelectChanged("#logistics_list")]
        private void OnChangeLogistics()
        {
            // The stored value is what ScanTradeNo passes to the order lookup.
            this.selectLogistic = Q("#logistics_list").IntegerValue;
        }
        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            // Elements with an lp_key attribute update a flag from their current checked value.
            // The three keys handled are the same config keys OnLoad reads; any other key is
            // ignored.
            var key = e.Attr("lp_key");
            if (key == "stock_sales_single_auto_after_print_consign")
            {
                consignAfterPrinted = e.BoolValue;
            }
            else if (key == "all_same_directly_print_consign")
            {
                sameGoodsConsignAfterPrinted = e.BoolValue;
            }
            else if (key == "stock_sales_single_open_voice")
            {
                this.openVoicePrompt = e.BoolValue;
            }
        }
        /// <summary>
        /// Entry point for every scan, refused unless the put-back config is on. In order mode, a
        /// successful load switches to goods mode. The exception is an all-same order with auto
        /// print-consign on: loadTrade already printed it, so the mode returns to order scanning
        /// and isAllSame is reset. In goods mode, true from ScanGoods means the examine completed,
        /// so the next scan starts a new order.
        /// </summary>
        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            if (!this.openPutBack)
            {
                ShowErrorMsg("请开启【拣货后驳回库存移位至发货暂存待放回】配置", false, 2);
                return;
            }
            var edtScanNoElement = Q("#edt_scan_no");
            var scanNo = edtScanNoElement.StringValue.Trim();
            switch (controlList.IntegerValue)
            {
                case CONTROL_LIST_TRADE_NO:
                    if (ScanTradeNo(scanNo))
                    {
                        controlList.SetValue(CONTROL_LIST_GOODS);
                        Q("#error_tip").SetValue(string.Empty);
                        if (isAllSame == 1 && sameGoodsConsignAfterPrinted == true)
                        {
                            controlList.SetValue(CONTROL_LIST_TRADE_NO);
                            isAllSame = 0;
                        }
                    }
                    break;
                case CONTROL_LIST_GOODS:
                    if (ScanGoods(scanNo))
                    {
                        controlList.SetValue(CONTROL_LIST_TRADE_NO);
                    }
                    break;
            }
            // The box is cleared and refocused whatever the outcome, so failed input is not kept
            // for editing.
            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        private bool ScanGoods(string scanNo)
        {
            if (String.IsNullOrEmpty(scanNo))
            {
                ShowErrorMsg("扫描码不能为空", false, 3);
                return false;
            }
            // Only loading an order sets stockoutId, so goods scanned before any order are
            // rejected here.
            if (stockoutId == 0)
            {
                ShowErrorMsg("请先扫描订单", false, 2);
                return false;
            }
            StockGoodsBriefInfo goods = null;
            try
            {
                // Fast path when exactly one unfinished entry in barcodeAndSpecAndNum has this
                // barcode, compared after trimming both sides. The target then comes from
                // barcode2spec2targetNum; if several entries there share the barcode, the last one
                // wins. The goods built here is a non-suite item with no serial number and no
                // defect.
                if (!forbidAutoSelectGoods)
                {
                    var specListCount = 0;
                    foreach (var spec in barcodeAndSpecAndNum)
                    {
                        var columnBarcode = (string)spec["barcode"];
                        var columnUncheckNum = (int)spec["uncheck_num"];
                        if (columnBarcode.Trim().Equals(scanNo.Trim()) && columnUncheckNum > 0)
                        {
                            ++specListCount;
                        }
                    }
                    if (specListCount == 1)
                    {
                        IDictionary<String, Object> spec2targetNum = null;
                        foreach (var spec in barcode2spec2targetNum)
                        {
                            var columnBarcode = (string)spec["barcode"];
                            if (columnBarcode.Trim().Equals(scanNo.Trim()))
                            {
                                spec2targetNum = spec;
                            }
                        }
                        if (spec2targetNum != null)
                        {
                            goods = new StockGoodsBriefInfo
                            {
                                IsSuite = false,
                                TargetId = spec2targetNum["target_id"].ToInteger(),
                                SnType = GoodsSnType.NONE,
                                SnId = 0,
                                SnNo = string.Empty,
                                TargetNum = spec2targetNum["target_num"].ToInteger(),
                                Defect = false
                            };
                        }
                    }

                    // Otherwise the database resolves the barcode for this stockout. Exactly one
                    // row is used directly. Any other row count falls back to StockGoodsFacade,
                    // with the spec ids of rows that still need examining and are not full,
                    // passing autoSelectOneGoods through.
                    if (goods == null)
                    {
                        var queryResult = DB.Rows("wms.stockout.Base.scanGoods", stockoutId, scanNo);
                        if (queryResult.Count == 1)
                        {
                            Row row = queryResult.CurrentRow;
                            var snType = (GoodsSnType)row["sn_type"].ToInteger();
                            goods = new StockGoodsBriefInfo
                            {
                                IsSuite = row["is_suite"].ToBool(),
                                TargetId = row["target_id"].ToInteger(),
                                SnType = snType,
                                SnId = row["sn_id"].ToInteger(),
                                SnNo = row["sn_no"].ToString(),
                                TargetNum = row["target_num"].ToInteger(),
                                Defect = row["defect"].ToBool()
                            };
                        }
                        else
                        {
                            //自动选择商品
                            var onlySelectRemainGoods = new List<int>();
                            foreach (var goodsTr in Q("#goods_list").Rows())
                            {
                                if (goodsTr.Field("num").IntegerValue > goodsTr.Field("check_num").IntegerValue
                                    && !goodsTr.GetData("is_not_need_examine", 0).ToBool())
                                {
                                    onlySelectRemainGoods.Add(goodsTr.GetData("spec_id", 0));
                                }
                            }
                            goods = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, onlySelectRemainGoods, autoSelectOneGoods);
                        }
                    }
                }
                else
                {
                    // With auto selection forbidden, the database step is skipped. Rows marked as
                    // not needing examination also enter the candidate list, and false is passed
                    // in place of autoSelectOneGoods.
                    var onlySelectRemainGoods = new List<int>();
                    foreach (var goodsTr in Q("#goods_list").Rows())
                    {
                        if (goodsTr.Field("num").IntegerValue > goodsTr.Field("check_num").IntegerValue)
                        {
                            onlySelectRemainGoods.Add(goodsTr.GetData("spec_id", 0));
                        }
                    }
                    goods = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, onlySelectRemainGoods, false);
                }

            }
            catch (DbException e)
            {
                // Only DbException is caught; its full text is shown and the scan counts as failed
                // in goods mode (3).
                ShowErrorMsg(e.ToString(), false, 3);
                return false;
            }
            if (goods == null)
            {
                ShowErrorMsg("条码不存在", false, 3);
                return false;
            }
            Q("#error_tip").SetValue(string.Empty);
            // A row with this spec id and suite_id 0 is preferred. Only when there is none does
            // any row with the spec id, whatever its suite_id, take the scan.
            var tr = Q(String.Format("#goods_list>tr[data-spec_id={0}][data-suite_id=0]", goods.TargetId));
            if (tr == null)
            {
                tr = Q(String.Format("#goods_list>tr[data-spec_id={0}]", goods.TargetId));
                if (tr == null)
                {
                    ShowErrorMsg("订单不包含该货品! 条码：" + scanNo, false, 3);
                    return false;
                }
            }
            tr.ScrollToView(false, false);
            // Rows marked is_not_need_examine keep their count unchanged; RefreshRowColor below
            // reports them.
            if (tr.GetData("is_not_need_examine", 0) == 0)
            {
                var checkNumEdit = tr.Q("td>edit[field='check_num']");
                var checkNum = checkNumEdit.IntegerValue;
                var num = tr.Field("num").IntegerValue;
                // TargetNum is the quantity one scan adds. With num 6 and check_num 4, a TargetNum
                // of 2 gives 6 and fills the row. A TargetNum of 3 would give 7, so
                // chooseOtherSpec looks for another row of the same spec with room for 3. The
                // full-row error appears only if no such row exists.
                var inc = goods.TargetNum;
                if (checkNum + inc <= num)
                {
                    checkNumEdit.SetValue(checkNum + inc);
                }
                else
                {
                    if (!chooseOtherSpec(goods.TargetId, inc))
                    {
                        ShowErrorMsg("商家编码：" + tr.Field("spec_no").Value + " 条码：" + tr.Field("barcode").Value + "该货品已经验满", false, 3);
                    }
                }
            }
            // These refreshes run even when nothing was added. The completion check submits the
            // examine automatically once every examinable row matches, and its result is what
            // ScanGoods returns.
            RefreshRowColor(tr);
            RefreshGoodsCount();
            RefreshUncheckNum();
            return CheckIfExamineComplete(true);
        }

        /// <summary>
        /// Compares num with check_num on every non-header row whose is_not_need_examine is 0. The
        /// callback returns true at a mismatch. If there are no such rows, the result stays true.
        /// When autoSubmit is set and all rows match, the result becomes that of SubmitExamine.
        /// </summary>
        private bool CheckIfExamineComplete(bool autoSubmit)
        {
            bool bCheck = true;
            Q("#goods_list").ForEach(element =>
            {
                var num = element.Field("num").IntegerValue;
                var checkNum = element.Field("check_num").IntegerValue;
                if (num != checkNum)
                {
                    bCheck = false;
                    return true;
                }
                return false;
            }, "tr[data-is_not_need_examine=0]:not(.header)");
            if (bCheck && autoSubmit)
            {
                return SubmitExamine();
            }
            return bCheck;
        }

        /// <summary>
        /// Runs the submit stages in order: build the detail list, handle it, then print and
        /// optionally consign. The last stage runs only when handling reports success.
        /// </summary>
        private bool SubmitExamine(bool isUniversal = false)
        {
            List<Dictionary<string, object>> examinedGoodList = SubmitExamineFillDetailList(isUniversal);
            bool succeed = SubmitExamineHandle(examinedGoodList, isUniversal);
            if (!succeed)
            {
                return false;
            }
            SubmitExaminePostHandle();
            return true;
        }

        /// <summary>
        /// Clears the goods list, or disables its rows, according to the
        /// stockout_open_goods_list_clear config. Printing and the optional consign then run while
        /// holding BatchPrintUtils.lockProtect, so they cannot interleave with other code that
        /// takes that lock. loadTrade and OnClickNowPrint call this directly, without any count
        /// check.
        /// </summary>
        private void SubmitExaminePostHandle()
        {
            //打印
            var goodsListClear = LDB.Cfg.Get("stockout_open_goods_list_clear", false);
            if (goodsListClear)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                ForEach(e => e.SetState(ElementState.STATE_DISABLED).SetAttr("is_checked", string.Empty), "#goods_list >tr:not(.header)");
            }
            lock (BatchPrintUtils.lockProtect)
            {
                PrintOrders(false);
                if (this.consignAfterPrinted)
                {
                    this.Consign();
                }
            }
        }
        /// <summary>
        /// Plays the "s" sound when voice prompts are on and shows the completion text in blue.
        /// ShowErrorMsg also sets controlList to order mode (2), and the method reports success.
        /// </summary>
        private bool SubmitExamineHandle(List<Dictionary<string, object>> examinedGoodList, bool isUniversal)
        {
            var succeed = false;
            if (this.openVoicePrompt && audio != null && !succeed)
            {
                this.audio.Play("s");
            }
            ShowErrorMsg("拣货完成", true, 2);
            return true;
        }

        /// <summary>
        /// Builds one entry per goods row, holding spec_id, scan_type (0 becomes 1) and num. num
        /// comes from the row's num when isUniversal is set, otherwise from check_num. Each entry
        /// is then copied with stockout_id added. For example, a row with spec 12, check_num 3 and
        /// no scan_type yields spec_id 12, num 3, scan_type 1 and the current stockout id.
        /// </summary>
        private List<System.Collections.Generic.Dictionary<string, object>> SubmitExamineFillDetailList(bool isUniversal)
        {
            List<Dictionary<string, object>> examinedGoodList = new List<Dictionary<string, object>>();
            foreach (var goodsTr in Q("#goods_list").Rows())
            {
                var specId = goodsTr.GetData("spec_id", 0);
                var scanType = goodsTr.GetData("scan_type", 0);
                if (scanType == 0)
                {
                    scanType = 1;
                }
                int checkNum = 0;
                if (isUniversal)
                {
                    checkNum = goodsTr.Field("num").IntegerValue;
                }
                else
                {
                    checkNum = goodsTr.Field("check_num").IntegerValue;
                }

                var spec = new Dictionary<String, Object>
                    {
                        {"spec_id", specId}, {"num",checkNum},{"scan_type",scanType}
                    };
                examinedGoodList.Add(spec);
            }
            List<Dictionary<string, object>> suiteStocksList = new List<Dictionary<string, object>>();
            foreach (var spec in examinedGoodList)
            {
                var subDic = new Dictionary<String, Object>(spec);
                subDic["stockout_id"] = stockoutId;
                suiteStocksList.Add(subDic);
            }
            return suiteStocksList;
        }

        /// <summary>
        /// Rebuilds barcodeAndSpecAndNum from the goods rows so the ScanGoods fast path sees
        /// current counts. A row with num 5 and check_num 2 gives uncheck_num 3; full rows are left
        /// out.
        /// </summary>
        private void RefreshUncheckNum()
        {
            barcodeAndSpecAndNum.Clear();
            ForEach(element =>
            {
                var map = new Dictionary<String, Object>();
                var specId = element.GetData("spec_id", 0);
                var barcode = element.Field("barcode").StringValue;
                var num = element.Field("num").IntegerValue;
                var checkNum = element.Field("check_num").IntegerValue;
                if (num > checkNum)
                {
                    map.Add("spec_id", specId);
                    map.Add("barcode", barcode);
                    map.Add("uncheck_num", num - checkNum);
                    barcodeAndSpecAndNum.Add(map);
                }
            }, "#goods_list>tr:not(.header)");
        }

        private void RefreshGoodsCount()
        {
            int totalNum = 0;
            ForEach((element) =>
            {
                var checkNum = element.Field("check_num").IntegerValue;
                totalNum += checkNum;
            }, "#goods_list>tr:not(.header)");
        }

        /// <summary>
        /// Sets the row's status from num against check_num. Equal counts give pass. Fewer checked
        /// gives examining, or an error for rows not needing examination. More checked gives fail
        /// with an error. A sound plays in every branch when voice prompts are on.
        /// </summary>
        private void RefreshRowColor(Element tr)
        {
            int num = tr.Field("num").IntegerValue;
            var checkNum = tr.Field("check_num").IntegerValue;
            if (num == checkNum)
            {
                tr.SetAttr("status", "pass");
                tr.SetAttr("pass", 1);
                if (this.openVoicePrompt && audio != null)
                {
                    this.audio.Play("n");
                }
            }
            else if (num > checkNum)
            {
                if (tr.GetData("is_not_need_examine", 0) != 0)
                {
                    ShowErrorMsg("商家编码：" + tr.Field("spec_no").Value + " 条码：" + tr.Field("barcode").Value + "该货品不需要验货", false, 3);
                }
                else
                {
                    tr.SetAttr("status", "examining");
                }
                if (this.openVoicePrompt && audio != null)
                {
                    this.audio.Play("n");
                }
            }
            else
            {
                tr.SetAttr("status", "fail");
                tr.SetAttr("pass", 0);
                if (this.openVoicePrompt && audio != null)
                {
                    this.audio.Play("f");
                }
                ShowErrorMsg("商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量,已经登记过拣货出错 !", false, 3);
            }
        }

        /// <summary>
        /// Scans non-deleted, non-header rows for the first one with this spec id that still has
        /// room for num more. It adds num there and recolors that row. Returns false when no row
        /// has room, which ScanGoods turns into the full-row error.
        /// </summary>
        private bool chooseOtherSpec(int specId, int num)
        {
            bool hasSpec = false;
            Q("#goods_list").ForEach((element) =>
            {
                if (element.GetData("spec_id", 0) == specId)
                {
                    var goodsNum = element.Field("num").IntegerValue;
                    var checkNum = element.Field("check_num").IntegerValue;
                    if (checkNum + num <= goodsNum)
                    {
                        element.Q("td > edit[field='check_num']").SetValue(checkNum + num);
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
        /// Writes msg into #error_tip. Success is blue and always sets controlList to type. Failure
        /// is red: it plays "f" unless TTS is requested, alerts by default, and speaks ttsMsg (or
        /// msg if empty) when playTTS is set. It changes the mode only when type is above 0, so the
        /// 2 or 3 that callers pass decides which kind of scan comes next.
        /// </summary>
        private void ShowErrorMsg(string msg, bool isSucceed, int type, bool isAlert = true, bool playTTS = false, string ttsMsg = "")
        {
            var ele = Q("#error_tip");
            ele.SetValue(msg);
            if (isSucceed)
            {
                ele.SetStyleAttr("color", "blue");
                controlList.SetValue(type);
            }
            else
            {
                ele.SetStyleAttr("color", "red");
                if (this.openVoicePrompt && audio != null && !playTTS)
                {
                    this.audio.Play("f");
                }
                if (isAlert)
                {
                    Alert(msg);
                }
                if (playTTS)
                {
                    if (ttsMsg == string.Empty)
                    {
                        ttsMsg = msg;
                    }
                    playVoice(ttsMsg);
                }
                if (type > 0)
                {
                    controlList.SetValue(type);
                }
            }
        }
        /// <summary>
        /// Creates the speech engine on first use with the configured rate and reuses it
        /// afterwards. Any exception during creation or speaking shows an install hint and returns
        /// false.
        /// </summary>
        private bool playVoice(string speakStr)
        {
            try
            {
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
                Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                return false;
            }
        }

        /// <summary>
        /// Looks up the scanned logistics or trade number within the selected warehouse and
        /// logistics values. Empty input or a lookup exception leaves the mode at controlType; an
        /// exception also refocuses the box. Otherwise the result goes to loadTrade.
        /// </summary>
        private bool ScanTradeNo(string logisticsOrtradeNo, int controlType = CONTROL_LIST_TRADE_NO)
        {
            if (String.IsNullOrEmpty(logisticsOrtradeNo))
            {
                ShowErrorMsg("输入不能为空", false, controlType);
                return false;
            }

            IDictionary<String, Object> tradeInfo;
            try
            {
                tradeInfo = (IDictionary<String, Object>)DB.Call("wms.stockout.SalesPick.getTradeAndDetailByFindOrder", this.warehouseId, this.selectLogistic, logisticsOrtradeNo);
            }
            catch (Exception e)
            {
                ShowErrorMsg(e.Message, false, controlType);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return false;
            }
            return loadTrade(tradeInfo);
        }
        /// <summary>
        /// Loads a found order: stores its ids and all_same flag, binds the header, and records the
        /// pick number. It then appends the scan lookup entries, rebuilds the goods rows from the
        /// template, and sets each row's status. Returns false only for null, without showing any
        /// message.
        /// </summary>
        private bool loadTrade(IDictionary<String, Object> tradeInfo)
        {
            if (tradeInfo == null)
            {
                return false;
            }
            var detailSets = ((IList)tradeInfo["details"]);
            stockoutId = (int)tradeInfo["stockout_id"];
            logisticsId = (int)tradeInfo["logistics_id"];
            this.isAllSame = (int)tradeInfo["all_same"];
            Q("#sales_trade_base_info").Bind(tradeInfo);
            var barcodeSpecIdUncheckNumSet = ((IList)tradeInfo["barcode_specId_uncheck_num"]);
            var specIdTargetNumSet = ((IList)tradeInfo["spec_target_num"]);
            appendPickNo((String)tradeInfo["pick_no"]);

            // Consign sends this list, so it must hold only the order now on screen.
            stockoutIdList.Clear();
            stockoutIdList.Add(stockoutId);
            foreach (var b in barcodeSpecIdUncheckNumSet)
            {
                IDictionary<String, Object> barcodeSpecUncheck = (IDictionary<String, Object>)b;
                barcodeAndSpecAndNum.Add(barcodeSpecUncheck);
            }

            foreach (var b in specIdTargetNumSet)
            {
                IDictionary<String, Object> barcodeSpecTarget = (IDictionary<String, Object>)b;
                barcode2spec2targetNum.Add(barcodeSpecTarget);
            }
            var goodsList = Q("#goods_list");
            goodsList.ListViewClear();
            foreach (var detailInfo in detailSets)
            {
                IDictionary<string, object> row = (IDictionary<string, object>)detailInfo;
                Q("#goods_list_temp>tr").Clone().AppendTo(goodsList).Bind(row, "rec_id", "wms.stockout.Sales.getDetailForExamine");
            }
            var stockSalesTotalNum = 0;
            var pickCheckNum = 0;
            foreach (var goodsTr in goodsList.Rows())
            {
                var num = goodsTr.Field("num").IntegerValue;
                var checkNum = goodsTr.Field("check_num").IntegerValue;
                stockSalesTotalNum += num;
                pickCheckNum += checkNum;
                if (num == checkNum)
                {
                    goodsTr.SetAttr("status", "pass");
                    goodsTr.SetAttr("pass", 1);
                }
                else if (checkNum > 0 && num > checkNum)
                {
                    goodsTr.SetAttr("status", "examining");
                }
                else if (checkNum > 0 && num < checkNum)
                {
                    goodsTr.SetAttr("status", "fail");
                }
                // check_num is disabled, so counts change only through scanning.
                goodsTr.Field("check_num").SetState(ElementState.STATE_DISABLED);
                // The warn status overrides any status set above.
                if (goodsTr.GetData("is_not_need_examine", 0) != 0)
                {
                    goodsTr.SetAttr("status", "warn");
                }
            }
            // For all-same orders with this option on, printing and the optional consign happen
            // right at load, without any goods scans.
            if (this.isAllSame == 1 && sameGoodsConsignAfterPrinted == true)
            {
                SubmitExaminePostHandle();
            }
            return true;
        }
        [SelectChanged("#warehouse_list")]
        private void OnChangeWarehouse()
        {
            // The stored id scopes later order lookups and goods resolution in StockGoodsFacade.
            this.warehouseId = Q("#warehouse_list").IntegerValue;
        }
        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            var setting = new StockoutSalesPostPrintSettingParams();
            // The settings window gets the sales_single_inspection bill; printContext is cleared
            // once the modal returns.
            setting.sendbill = "sales_single_inspection";

            this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(
                    null,
                    setting);
            this.printContext.Clear();
        }
        [Click("#btn_reprint")]
        private void OnClickReprint()
        {
            if (!Confirm("要强制打印所选订单吗,请确保不要重复打印?"))
            {
                return;
            }
            // After confirmation, passes true as rePrint for the current stockout.
            this.PrintOrders(true);
        }
        [Click("#btn_now_print")]
        void OnClickNowPrint()
        {
            // Skips the count check entirely and goes straight to printing and the optional
            // consign for the current order.
            if (!Confirm("确认跳过验货？")) { return; }

            SubmitExaminePostHandle();
        }

        /// <summary>
        /// Consigns everything in stockoutIdList while DB.Protect is held with
        /// messagePumpDelayExecTime. An empty result means success; any returned rows are failures,
        /// listed in a window.
        /// </summary>
        private void Consign()
        {

            RowSet rows;
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                rows = DB.Rows("wms.stockout.Sales.consign", this.stockoutIdList, string.Empty);
            }
            if (rows.Count == 0)
            {
                ShowMsg("发货成功", false);
                return;
            }
            ShowConsignErrorList(rows);
        }
        private void ShowConsignErrorList(RowSet rows)
        {
            var table = rows.ToList();
            // Failures are keyed by order_id and shown with order_name, order_no and error
            // columns; an empty table shows nothing.
            if (table.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "发货失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_name", "波次序号" }, { "order_no", "物流单" }, { "error", "错误原因" } },
                    Rows = table,
                    Params = new Object[] { this }
                });
            }
        }

        /// <summary>
        /// Prints the current stockout through a single-stockout adapter. A non-null return is
        /// error text to show, and any exception is shown in full; both return false. The "s" sound
        /// plays only after a print with no error.
        /// </summary>
        private bool PrintOrders(bool rePrint)
        {
            try
            {
                var subErrorMsg = BatchPrintUtils.PrintOrders(this, printContext, rePrint, 1,
                    new BatchPrintUtils.SingleStockoutAdapter(this.stockoutId, this.logisticsId));
                if (subErrorMsg != null)
                {
                    ShowMsg(subErrorMsg, false);
                    return false;
                }
                if (this.openVoicePrompt && audio != null)
                {
                    audio.Play("s");
                }
            }
            catch (System.Exception e)
            {

                ShowMsg(e.ToString(), false);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Unlike ShowErrorMsg, this never alerts and never changes the scan mode. Failures are
        /// red. The sound is "s" for the consign success text, which Consign passes with success
        /// false, and "f" for anything else.
        /// </summary>
        private void ShowMsg(String msg, bool success)
        {
            if (success)
            {
                Q("#error_tip").SetValue(msg).SetStyleAttr("color", "blue");
            }
            else
            {
                if (this.openVoicePrompt && audio != null && !"发货成功".Equals(msg))
                {
                    this.audio.Play("f");
                }
                else if (this.openVoicePrompt && audio != null && "发货成功".Equals(msg))
                {
                    this.audio.Play("s");
                }
                Q("#error_tip").SetValue(msg).SetStyleAttr("color", "red");
            }
        }
        private void appendPickNo(string curPicklistNO)
        {
            // At 30 entries, one entry is dropped from the set and the last #pick_list row is
            // cleared. A fresh template row holding the new number is then inserted at index 1.
            if (pickListNoSet.Count() >= 30)
            {
                pickListNoSet.Remove(pickListNoSet.First());
                Q("#pick_list").Rows().Last().Clear();
            }
            Element e = Q("#pick_list_temp > tr").Clone();
            Q("#pick_list").Insert(e, 1);
            e.Field("order_no").SetValue(curPicklistNO);
            pickListNoSet.Add(curPicklistNO);
        }
        /// <summary>
        /// Shows a past order for viewing. It sets the ids and stockoutIdList, binds the header and
        /// rebuilds the goods rows. It leaves the scan lookup lists and row statuses untouched and
        /// returns to order mode.
        /// </summary>
        private void loadHisTrade(IDictionary<String, Object> tradeInfo)
        {
            if (tradeInfo == null)
            {
                return;
            }
            var detailSets = ((IList)tradeInfo["details"]);
            stockoutId = (int)tradeInfo["stockout_id"];
            logisticsId = (int)tradeInfo["logistics_id"];
            stockoutIdList.Clear();
            stockoutIdList.Add(stockoutId);
            Q("#sales_trade_base_info").Bind(tradeInfo);
            var goodsList = Q("#goods_list");
            goodsList.ListViewClear();
            foreach (var detailInfo in detailSets)
            {
                IDictionary<string, object> row = (IDictionary<string, object>)detailInfo;
                Q("#goods_list_temp>tr").Clone().AppendTo(goodsList).Bind(row, "rec_id", "wms.stockout.Sales.getDetailForExamine");
            }
            controlList.SetValue(CONTROL_LIST_TRADE_NO);
        }
        [DblClickTR("#pick_list")]
        private void OnDblClickPickList()
        {
            // Reloads the double-clicked pick number through the history procedure; null shows an
            // alert and keeps the current view.
            var curListNo = Q("#pick_list").SelectedRow().Field("order_no").StringValue;
            IDictionary<String, Object> tradeInfo = (IDictionary<String, Object>)DB.Call("wms.stockout.SalesPick.getTradeAndDetailByFindOrderHis", curListNo);

            if (tradeInfo == null)
            {
                Alert("未找到该波次订单信息");
                return;
            }
            this.loadHisTrade(tradeInfo);
        }
    }
}
