/*
 * Runs a scanning station that examines the single-item orders of a pick batch. Scanning a pick
 * number loads the batch and its counts from the server. Each goods scan then asks the server to
 * examine one or more matching stockout orders, which are shown and can be printed, tag-printed,
 * video-recorded and reported to an auto-baler. Per-batch state lives in fields (pickOrderId,
 * totalOrderNum, examOrderNum, numsToShow, stockoutIds, bkTiedSellId): ScanPicklist sets it, the
 * scan paths advance it and clearInfo resets it, and every scan path treats pickOrderId > 0 as an
 * open batch. OnBtnInputScanNo dispatches each input on the #scan_type choice (pick number, goods,
 * queued barcodes or BK goods), while package mode defers examination to a package scan or choice
 * handled by examineAndRegisterPackage.
 */
using System;
using System.Dynamic;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;
using System.Linq;

namespace LorreZo.Control
{
    /// <summary>
    /// 一单一货验货窗口
    /// </summary>
    [Window(
        View = "stock/stock_sales/stock_sales_single_examine.html",
        Title = "一单一货验货",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 700, Height = 350
        )]
    class StockSalesSingleExamineWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Caption used for every Alert and Confirm box this window raises.
        /// </summary>
        private const string MSG_TITLE = "示例ERP旗舰版";

        /// <summary>
        /// Number of the loaded pick batch, taken from the server row in ScanPicklist and cleared
        /// by clearInfo; OnClickFinishBatch refuses to run while it is empty.
        /// </summary>
        String pickNo = string.Empty;
        /// <summary>
        /// Print context shared under the key "single_examine"; every batch print goes through it,
        /// and OnClickSetting clears it after the post-print settings dialog.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// Most orders one goods scan may examine under continuous printing; OnBatchSizeChange
        /// keeps it within 1..500, and ScanGoodsNo lowers it to 1 in baler mode or without
        /// continuous print.
        /// </summary>
        int batchSize = 100;
        /// <summary>
        /// Packager employee id; -1, or any value &lt;= 0, means none, and the scan paths reject
        /// that while registerPackager is on.
        /// </summary>
        int packagerId = -1;
        /// <summary>
        /// Control code read only when enableSingleExamBarcode is on: scanning it submits the
        /// queued barcode list, and a non-empty value also turns on the queue and turns off package
        /// registration.
        /// </summary>
        string batchBarcode = string.Empty;
        /// <summary>
        /// Scanning this code switches the scan type to pick number instead of being looked up as
        /// goods.
        /// </summary>
        string toPickNoBarcode = string.Empty;
        /// <summary>
        /// Scanning this code switches the scan type to goods scanning.
        /// </summary>
        string toGoodsBarcode = string.Empty;
        /// <summary>
        /// Server id of the loaded batch; checkHasPickOrder treats any value above 0 as an open
        /// batch, and clearInfo and ScanPicklist set it back to 0.
        /// </summary>
        int pickOrderId;
        /// <summary>
        /// Order counts of the loaded batch; examOrderNum grows with each successful examination,
        /// and the batch finishes on its own once it equals a nonzero totalOrderNum.
        /// </summary>
        int totalOrderNum;
        int examOrderNum;
        /// <summary>
        /// True while the batch was reopened from the recent list: it goes to the server fetch,
        /// mutes the load success sound and keeps PrintOrders from finishing the batch.
        /// </summary>
        bool reload;

        /// <summary>
        /// Bound elements: the examined order list, the count panel bound to numsToShow, the scan
        /// type drop-down whose option values are the CONTROL_LIST constants, and the scan input
        /// box.
        /// </summary>
        [Bind("#trade_list")] private Element tradeList;
        [Bind("#num_panel")] private Element numPanel;
        [Bind("#scan_type")] private Element controlList;
        [Bind("#edt_scan_no")] private Element editScanNo;

        /// <summary>
        /// Sound player loaded in OnLoad; the "s" clip follows accepted scans, "f" follows rejected
        /// ones, and with packLoopAudio in baler mode "m" plays while a goods scan runs and is
        /// paused afterwards.
        /// </summary>
        WaveOut audio;
        /// <summary>
        /// OnSwitchChange keeps the local switches below in step with their checkboxes by matching
        /// each checkbox's lp_key attribute to the key named here.
        /// </summary>
        [LocalConfig("stockout_sales_single_examine_audio")]
        bool enableAudio = false;
        [LocalConfig("stockout_sales_single_execute_print")]
        bool executePrint = false;
        [LocalConfig("stockout_sales_single_continue")]
        bool continuePrint = false;
        [LocalConfig("stockout_sales_single_auto_print_tags")]
        bool autoPrintTags = false;
        [LocalConfig("stockout_single_examine_immediate_consign")]
        bool immediateConsign = false;
        [LocalConfig("stockout_single_examine_packager")]
        bool registerPackager = false;
        [LocalConfig("stockout_single_examine_pop_not_exmain")]
        bool popNotExaminePage = false;
        /// <summary>
        /// Read with Config rather than LocalConfig; it decides whether OnLoad reads the three
        /// control codes.
        /// </summary>
        [Config("stockout_open_single_examine")]
        bool enableSingleExamBarcode = false;

        /// <summary>
        /// Option values of #scan_type; OnBtnInputScanNo dispatches on them, and several paths
        /// switch the drop-down by setting one of them.
        /// </summary>
        private const int CONTROL_LIST_PICKNO = 0;
        private const int CONTROL_LIST_GOODS = 1;
        private const int CONTROL_LIST_BARCODE = 2;
        private const int CONTROL_LIST_BK = 3;// 爆款

        /// <summary>
        /// Values bound to numPanel under total_num, examined_num, not_examine and
        /// examine_goods_num; the scan paths update them step by step, and ScanPicklist and
        /// OnClickFinishBatch reload them from the server.
        /// </summary>
        Dictionary<string, object> numsToShow = new Dictionary<string, object>();
        // 将最近扫描30次的波次显示在左侧
        HashSet<String> pickListNoSet = new HashSet<String>();

        const int NO_AUTO_PRINT_TAG = 64; // 默认不自动打印吊牌的标记

        /// <summary>
        /// Header names of goods and spec custom properties, loaded in OnLoad and passed to the tag
        /// detail query in PrintTags.
        /// </summary>
        private Dictionary<string, string> goodsCustHeaders;

        /// <summary>
        /// Mode argument telling the tag detail query that the ids it gets are stockout ids.
        /// </summary>
        private const int SELECT_BY_STOCKOUT_ID = 2;
        /// <summary>
        /// Marker for no pending package. It is neither a positive package id nor one of the values
        /// 0 and -1 that OnClickInputBarcode treats as any package allowed, so a package scan with
        /// it pending takes the confirmation path.
        /// </summary>
        private const int INVALID_PACKAGE_ID = -100;

        /// <summary>
        /// Most recent error list window; it is hidden when a new list comes back empty and ended
        /// on unload.
        /// </summary>
        private ErrorListWindow errorWin;
        private bool useAutoBaler;
        /// <summary>
        /// Picked goods quantity from the server; OnClickFinishBatch compares it with the examined
        /// count before finishing an incomplete batch.
        /// </summary>
        private decimal pickedNum;
        /// <summary>
        /// Nonzero for a BK tied-sell batch; it turns on the allowance checks and is passed to the
        /// examine calls.
        /// </summary>
        private int bkTiedSellId;

        /// <summary>
        /// Baler connection, present only while the baler checkbox is on; the packWeb fields hold
        /// its port, path and the JSON key names and codes used in its messages.
        /// </summary>
        private AutoBalerClient autoBalerClient;
        private int packWebPort;
        private string packWebSubpath;
        private string packWebBarcode;
        private string packWebLogisticsNo;
        private string packWebErrorMsg;
        private string packWebEncode;
        private string packWebTrueCode;
        private string packWebFalseCode;
        private bool packLoopAudio;
        private string packWebDataName;
        private string packWebLogisticsType;
        private string packWebTradeNo;
        /// <summary>
        /// Map from logistics id (as a string) to logistics code, fetched from the server the first
        /// time returnTrue needs it and kept after that.
        /// </summary>
        private IDictionary<string, object> packWebLogisticsIdToCode;

        [LocalConfig("stockout_sales_single_examine_first_send")]
        private bool firstSendAutoBaler;
        [LocalConfig("stockout_single_examine_baokuan_tied_sell_scan_baokuan")]
        private bool BKTiedSellScanBK;
        /// <summary>
        /// Set by checkHasFinishedScanBK once every BK row's scanned count equals its required
        /// count; until then OnSelectChangeScanType holds BK scanning, and clearInfo resets it.
        /// </summary>
        private bool hasFinishedScanBK;
        /// <summary>
        /// When on, ScanPicklist first asks the server for a list of orders to review and stops if
        /// the list has entries.
        /// </summary>
        private bool reuseLogisticsNo;
        [LocalConfig("stockout_single_examine_scan_package_after_examine")]
        private bool scanPackagerAfterExamin;
        [LocalConfig("stockout_single_examine_one_type")]
        private bool examineOneType;
        /// <summary>
        /// When on, a goods scan only matches one order and completes it at once with the server's
        /// recommended package shown by name.
        /// </summary>
        private bool isDisplayPack;
        /// <summary>
        /// Stockout ids from the last examine or match call; examineAndRegisterPackage needs a
        /// non-empty list and clears it when done.
        /// </summary>
        private IList stockoutIds;
        /// <summary>
        /// forbidAutoSelectGoods skips the direct lookup in the batch in ScanGoodsNo;
        /// autoSelectOneGoods goes to the goods picker when several specs match.
        /// </summary>
        private bool forbidAutoSelectGoods;
        private bool autoSelectOneGoods;
        /// <summary>
        /// Recording needs both the system option and the user's permission; only then does OnLoad
        /// create videoHelper.
        /// </summary>
        private bool isRecordVideo;
        private bool isRecordVideoRight;
        private VideoHelper videoHelper;
        [LocalConfig("stockout_single_examine_check_customer_label")]
        private bool isCheckCustomerLabel;

        /// <summary>
        /// Package the server assigned to the matched order, and the package last scanned or
        /// chosen; INVALID_PACKAGE_ID in both means nothing is pending. OnClickInputBarcode
        /// compares them to decide whether a rescan must confirm the package.
        /// </summary>
        private int orderPackageId = INVALID_PACKAGE_ID;
        private int lastPackageId = INVALID_PACKAGE_ID;
        /// <summary>
        /// Goods barcode of the last match in package mode, sent to the baler when the package step
        /// prints.
        /// </summary>
        private string lastBarcode = string.Empty;
        /// <summary>
        /// Customer label from the refund-stockin setting; while it is empty, no label check runs.
        /// </summary>
        private string customerLabel = string.Empty;

        /// <summary>
        /// Reads server and local settings, shows or hides panels to match them, and settles
        /// options that exclude each other before the first scan.
        /// </summary>
        protected override void OnLoad()
        {
            // Server settings are fetched in one batch and read below with GetValue defaults.
            var cfg = DB.Cfg.GetBatch(new string[] {
                "stockout_reuse_logistics_no",
                "stockout_single_pick_no",
                "stockout_single_barcode",
                "stockout_single_batch_barcode",
                "stockout_examine_barcode_forbid_auto_select_goods",
                "stockout_examine_barcode_auto_select_one_goods",
                "sys_video_ext_open",
                "sales_refund_stockin_check_customer",
            });

            customerLabel = cfg.GetValue("sales_refund_stockin_check_customer", string.Empty).ToString().Trim();
            isCheckCustomerLabel = LDB.Cfg.Get("stockout_single_examine_check_customer_label", false);
            reuseLogisticsNo = cfg.GetValue("stockout_reuse_logistics_no", false).ToBool();
            forbidAutoSelectGoods = cfg.GetValue("stockout_examine_barcode_forbid_auto_select_goods", false).ToBool();
            autoSelectOneGoods = cfg.GetValue("stockout_examine_barcode_auto_select_one_goods", false).ToBool();
            audio = ControlUtils.LoadStdLoopWave(this, 'm', "/wav/normal.wav", 20, "sf", false);
            printContext = BatchPrintUtils.BatchPrintContext.getRef("single_examine");

            // 加载自定义属性/规格
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop",
                string.Empty, string.Empty, true);
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p",
                string.Empty, string.Empty, true);

            // Without the tag printing right, auto tag printing is forced off even if the local
            // switch was saved on.
            bool hasPrintPermission = ModelUtils.HasRight("stock_print_tags_print", true);
            if (!hasPrintPermission)
            {
                autoPrintTags = false;
            }
            if (autoPrintTags)
            {
                Q("#tags").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#tags").SetStyleAttr("display", "none");
            }

            // The control codes are read only when the server option is on; otherwise all three
            // stay empty.
            if (enableSingleExamBarcode)
            {
                toPickNoBarcode = cfg.GetValue("stockout_single_pick_no", string.Empty).ToString().Trim();
                toGoodsBarcode = cfg.GetValue("stockout_single_barcode", string.Empty).ToString().Trim();
                batchBarcode = cfg.GetValue("stockout_single_batch_barcode", string.Empty).ToString().Trim();

                // A batch barcode turns on barcode queueing, which cannot run together with
                // package registration, so that option is forced off in the UI and in local
                // config.
                if (!string.IsNullOrEmpty(batchBarcode))
                {
                    Q("#barcode_list_container").SetStyleAttr("display", "block");
                    ShowMsg("由于开启了‘批量扫描条码’的配置，包装配置不可使用！", false);
                    scanPackagerAfterExamin = false;
                    Q("#stockout_single_examine_scan_package_after_examine").SetValue(scanPackagerAfterExamin);
                    LDB.Cfg.Set("stockout_single_examine_scan_package_after_examine", scanPackagerAfterExamin);
                    Q("#package").SetStyleAttr("display", "none");
                    Q("#edt_barcode").Clear().SetState(0, STATE_READONLY);
                    lastPackageId = INVALID_PACKAGE_ID;
                }
            }

            // With the BK option on, the BK entry of the scan type list is shown and the
            // scan_baokuan body attribute removed; with it off, the entry is hidden and the
            // attribute set.
            if (BKTiedSellScanBK)
            {
                controlList.Q("option[value='{0}']", CONTROL_LIST_BK).SetStyleAttr("display", "block");
                Q("body").RemoveAttr("scan_baokuan");
            }
            else
            {
                controlList.Q("option[value='{0}']", CONTROL_LIST_BK).SetStyleAttr("display", "none");
                Q("body").SetAttr("scan_baokuan", string.Empty);
            }

            tradeList.Xcall("attach", "wms.stockout.Sales.examineSingleGoodsOrderInfoWithPic");
            Q("#continue_size").SetStyleAttr("display", continuePrint ? "block" : "none");
            Q("#packager").SetStyleAttr("display", registerPackager ? "block" : "none");

            // 自动打包机通讯配置
            packWebPort = LDB.Cfg.Get("auto_pack_web_post", 9999);
            packWebSubpath = LDB.Cfg.Get("auto_pack_web_subpath", string.Empty);
            packWebBarcode = LDB.Cfg.Get("auto_pack_web_barcode", "barcode");
            packWebLogisticsNo = LDB.Cfg.Get("auto_pack_web_logistics_no", "logistics_no");
            packWebErrorMsg = LDB.Cfg.Get("auto_pack_web_error_msg", "msg");
            packWebEncode = LDB.Cfg.Get("auto_pack_web_encode", "code");
            packWebTrueCode = LDB.Cfg.Get("auto_pack_web_trueCode", "0");
            packWebFalseCode = LDB.Cfg.Get("auto_pack_web_falseCode", "1");
            packLoopAudio = LDB.Cfg.Get("auto_pack_pack_loop_audio", false);
            packWebDataName = LDB.Cfg.Get("auto_pack_web_data_name", "data");
            packWebLogisticsType = LDB.Cfg.Get("auto_pack_web_logistics_code", "logistic_type");
            packWebTradeNo = LDB.Cfg.Get("auto_pack_web_trade_no", "trade_no");

            // OnUnload saves the baler checkbox under auto_pack_auto_start; if it was on, the
            // checkbox is ticked and the connect handler runs 100 ms after load.
            if (LDB.Cfg.Get("auto_pack_auto_start", false))
            {
                // 自动启动打包机通讯时，延迟一点时间再开启
                SetTimeout(() =>
                {
                    Q("#chk_use_auto_baler").SetValue(true);
                    OnChangeAutoBaler(Q("#chk_use_auto_baler"));
                }, 100);
            }

            //是否推荐包装
            isDisplayPack = scanPackagerAfterExamin ? false : Q("#stockout_single_examine_display_recommend_package").BoolValue;

            // Fills the recent batch list and warns if immediate or continuous printing is off.
            loadPrintRecord();
            checkPrintConfig();
            voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);
            Q("ul").Clear();

            if (isDisplayPack)
            {
                Q("#display_pack").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#display_pack").SetStyleAttr("display", "none");
            }

            if (scanPackagerAfterExamin)
            {
                Q("#package").SetStyleAttr("display", "block");
                Q("#display_pack").SetStyleAttr("display", "none");
                Q("#stockout_single_examine_display_recommend_package").SetState(STATE_DISABLED, 0).SetValue(false);
            }
            else
            {
                Q("#package").SetStyleAttr("display", "none");
            }

            if (isCheckCustomerLabel)
            {
                Q("#check_customer_label").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#check_customer_label").SetStyleAttr("display", "none");
            }

            // As in OnSwitchChange, the continuous print size is fixed at 1 and read-only under
            // package registration, otherwise reset to 100 and editable.
            if (continuePrint)
            {
                if (scanPackagerAfterExamin)
                {
                    Q("#batch_size").SetValue(1).SetState(STATE_READONLY);
                }
                else
                {
                    Q("#batch_size").SetValue(100).SetState(0, STATE_READONLY);
                }
            }

            // Without both the system option and the recording right, the video panel is hidden
            // and videoHelper stays null, which the video code checks for.
            isRecordVideo = cfg.GetValue("sys_video_ext_open", false).ToBool();
            isRecordVideoRight = ModelUtils.HasRight("stock_salesout_check_single_examine_video_record", true);
            if (!isRecordVideo || !isRecordVideoRight)
            {
                Q("#video_show").SetStyleAttr("display", "none");
            }
            else
            {
                this.videoHelper = new VideoHelper(this, 4);
            }
        }

        /// <summary>
        /// Releases the sound player, error window, baler connection and TTS engine, then saves the
        /// baler checkbox state so that OnLoad can reconnect next time.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null) { audio.Close(); }
            if (errorWin != null) { errorWin.EndDialog(1); }
            if (autoBalerClient != null)
            {
                autoBalerClient.Dispose();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
            LDB.Cfg.Set("auto_pack_auto_start", Q("#chk_use_auto_baler").BoolValue);
        }

        /// <summary>
        /// Never blocks closing; it only stops recording and preview when a videoHelper exists.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            if (videoHelper == null) { return true; }
            videoHelper.CloseRecordAndPreviewVideo();
            return true;
        }

        /// <summary>
        /// Lists the five latest batches from the server and adds their numbers to pickListNoSet,
        /// so AppendPickOrderToLeft will not add them twice.
        /// </summary>
        void loadPrintRecord()
        {
            Element copyTemp = Q("#pick_list_temp > tr");
            Element container = Q("#pick_list");
            // 查最近5个波次数据
            RowSet rows = DB.Rows("wms.stockout.Sales.queryPrintRecord", 5);
            foreach (Row row in rows)
            {
                String pickNo = (String)row["order_no"];
                String carNo = row["car_no"] != null ? (String)row["car_no"] : String.Empty;
                pickListNoSet.Add(pickNo);
                Element tr = copyTemp.Clone();
                container.Append(tr);

                int status = row["status"].ToInteger();
                // Rows with status 40 or 45 are colored green, the same color FinishBatch gives a
                // completed batch.
                if (status == 40 || status == 45)
                {
                    tr.SetStyleAttr("background", "green");
                }

                tr.Field("order_no").SetValue(pickNo);
                tr.Field("car_no").SetValue(carNo);
            }
        }

        /// <summary>
        /// Builds one warning naming each print option that is off, with a separator after each
        /// name; the last separator is then cut off, so with both off the message ends after the
        /// second name.
        /// </summary>
        void checkPrintConfig()
        {
            String msg = "暂未勾选打印配置项：";
            bool hasNotPrint = false;
            if (!executePrint) { msg += "立即打印，"; hasNotPrint = true; }
            if (!continuePrint) { msg += "连续打印，"; hasNotPrint = true; }
            if (!hasNotPrint) { return; }
            msg = msg.Substring(0, msg.Length - 1);
            ShowMsg(msg, false);
        }

        #region 自动打包机相关

        /// <summary>
        /// After the dialog returns OK, rereads the baler keys; port and path are used the next
        /// time the checkbox creates a client.
        /// </summary>
        [Click("#btn_auto_pack_setting")]
        private void OnClickPackScaleSetting()
        {
            if (DoModal<AutoPackSettingWindow, bool>() == IDOK)
            {
                packWebPort = LDB.Cfg.Get("auto_pack_web_post", 9999);
                packWebSubpath = LDB.Cfg.Get("auto_pack_web_subpath", string.Empty);
                packWebBarcode = LDB.Cfg.Get("auto_pack_web_barcode", "barcode");
                packWebLogisticsNo = LDB.Cfg.Get("auto_pack_web_logistics_no", "logistics_no");
                packWebErrorMsg = LDB.Cfg.Get("auto_pack_web_error_msg", "msg");
                packWebEncode = LDB.Cfg.Get("auto_pack_web_encode", "code");
                packWebTrueCode = LDB.Cfg.Get("auto_pack_web_trueCode", "0");
                packWebFalseCode = LDB.Cfg.Get("auto_pack_web_falseCode", "1");
                packLoopAudio = LDB.Cfg.Get("auto_pack_pack_loop_audio", false);
                packWebDataName = LDB.Cfg.Get("auto_pack_web_data_name", "data");
                packWebLogisticsType = LDB.Cfg.Get("auto_pack_web_logistics_code", "logistic_type");
                packWebTradeNo = LDB.Cfg.Get("auto_pack_web_trade_no", "trade_no");
            }
        }

        /// <summary>
        /// Checks the baler settings, then connects or disconnects. Connect returns null on success
        /// and an error text otherwise, and on error the checkbox is turned back off.
        /// </summary>
        [ButtonStateChanged("#chk_use_auto_baler")]
        private void OnChangeAutoBaler(Element e)
        {
            useAutoBaler = e.BoolValue;
            // A zero port or any empty key name or code is refused: the client is dropped and the
            // checkbox unticked.
            if (packWebPort == 0
                || string.IsNullOrEmpty(packWebBarcode)
                || string.IsNullOrEmpty(packWebLogisticsNo)
                || string.IsNullOrEmpty(packWebErrorMsg)
                || string.IsNullOrEmpty(packWebEncode)
                || string.IsNullOrEmpty(packWebTrueCode)
                || string.IsNullOrEmpty(packWebFalseCode)
                )
            {
                if (autoBalerClient != null)
                {
                    autoBalerClient.Dispose();
                    autoBalerClient = null;
                }
                useAutoBaler = false;
                e.SetValue(false);
                ShowMsg("请正确配置自动打包机设置", false);
                return;
            }
            if (useAutoBaler)
            {
                autoBalerClient = new AutoBalerClient(packWebPort, packWebSubpath);

                String msg = autoBalerClient.Connect();
                if (msg != null)
                {
                    ShowMsg(msg, false);
                    autoBalerClient.Dispose();
                    useAutoBaler = false;
                    e.SetValue(false);
                }
                else
                {
                    ShowMsg("启动打包机消息推送", true);
                }
            }
            else
            {
                if (autoBalerClient != null)
                {
                    autoBalerClient.Dispose();
                    autoBalerClient = null;
                }
            
                ShowMsg("关闭打包机消息推送", true);
            }
        }

        /// <summary>
        /// Reports a rejected scan to the baler; does nothing outside baler mode. With the default
        /// keys the payload is
        /// {"code":"1","msg":msg,"data":{"logistics_no":"","barcode":scanNo,"logistic_type":"","trade_no":""}}.
        /// A non-null return from Send is an error text and is shown.
        /// </summary>
        private void returnFalse(string scanNo, String msg)
        {
            if (!useAutoBaler) { return; }

            Dictionary<string, object> paramBasck = new Dictionary<string, object>();
            paramBasck.Add(packWebEncode, packWebFalseCode);
            paramBasck.Add(packWebErrorMsg, msg);

            Dictionary<string, object> valueToPackPage = new Dictionary<string, object>();
            valueToPackPage.Add(packWebLogisticsNo, string.Empty);
            valueToPackPage.Add(packWebBarcode, scanNo);
            valueToPackPage.Add(packWebLogisticsType, string.Empty);
            valueToPackPage.Add(packWebTradeNo,string.Empty);

            paramBasck.Add(packWebDataName, valueToPackPage);

            string sendToPackMsg = autoBalerClient.Send(JSON.Stringify(paramBasck));
            if (sendToPackMsg != null)
            {
                ShowMsg(sendToPackMsg, false);
            }
        }

        /// <summary>
        /// Reports a passed scan with logistics number, trade number and the logistics code looked
        /// up for logisticsId, sending an empty code for an id missing from the map. A send error
        /// is shown; otherwise the message line is cleared.
        /// </summary>
        private void returnTrue(string scanNo, string logisticNo, string tradeNo, int logisticsId)
        {
            if (!useAutoBaler) { return; }

            if (packWebLogisticsIdToCode == null)
            {
                packWebLogisticsIdToCode = (IDictionary<string, object>)DB.Call("setting.Logistics.getLogisticsIdAndCode");
            }

            Dictionary<string, object> paramBasck = new Dictionary<string, object>();
            Dictionary<string, object> valueToPackPage = new Dictionary<string, object>();
            paramBasck.Add(packWebEncode, packWebTrueCode);
            paramBasck.Add(packWebErrorMsg, "成功");
            valueToPackPage.Add(packWebLogisticsNo, logisticNo);
            valueToPackPage.Add(packWebBarcode, scanNo);
            valueToPackPage.Add(packWebLogisticsType, packWebLogisticsIdToCode.GetValue(logisticsId.ToString(),string.Empty));
            valueToPackPage.Add(packWebTradeNo, tradeNo);
            paramBasck.Add(packWebDataName, valueToPackPage);

            string sendToPackMsg = autoBalerClient.Send(JSON.Stringify(paramBasck));
            if (sendToPackMsg != null)
            {
                ShowMsg(sendToPackMsg, false);
            }
            else
            {
                ShowMsg(string.Empty, true);
            }
        }

        #endregion

        #region 切换波次 主功能（刷出库单） 

        /// <summary>
        /// Reopens a recent batch: ScanPicklist runs with reload set, then the trade list is
        /// rebound to every order of that batch rather than only the last scanned ones.
        /// </summary>
        [DblClickTR("#pick_list")]
        private void OnDblClickPickList()
        {
            string pickNo = Q("#pick_list").SelectedRow().Field("order_no").StringValue;
            reload = true;
            ScanPicklist(pickNo);

            tradeList.DbBind("wms.stockout.Sales.fetchByPicklistNoWithPic", pickNo, null);
            tradeList.ForEach((trade) =>
            {
                var status = trade.GetData("status", 0).ToInteger();
                var blockReason = trade.GetData("block_reason", 0).ToInteger();
                var consignStatus = trade.GetData("consign_status", 0).ToInteger();

                // Rows with status below 54, status 110 or any block reason are greyed; otherwise
                // consign_status 1 colors the row green.
                if (status < 54 || status == 110 || blockReason != 0)
                {
                    trade.SetStyleAttr("background", "gray");
                }
                else if (consignStatus == 1)
                {
                    trade.SetStyleAttr("background", "green");
                }
            }, "tr:not(.header)");

            // Dropping stockoutIds keeps a later package step from acting on orders matched before
            // the reload.
            if (stockoutIds != null)
            {
                stockoutIds.Clear();
            }
        }

        #region Click事件处理

        /// <summary>
        /// Handles every checkbox widget, choosing the setting by its lp_key attribute; keys not
        /// listed are ignored.
        /// </summary>
        [ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            switch (e.Attr("lp_key"))
            {
                #region 系统设置
                case "stockout_sales_single_examine_audio":
                    {
                        enableAudio = e.BoolValue;
                        break;
                    }
                case "stockout_sales_single_execute_print":
                    {
                        executePrint = e.BoolValue;
                        break;
                    }
                // The size box shows only with continuous print, and its value follows OnLoad: 1
                // and read-only under package registration, otherwise 100 and editable.
                case "stockout_sales_single_continue":
                    {
                        continuePrint = e.BoolValue;
                        Q("#continue_size").SetStyleAttr("display", continuePrint ? "block" : "none");
                        if (scanPackagerAfterExamin)
                        {
                            Q("#batch_size").SetValue(1).SetState(STATE_READONLY);
                        }
                        else
                        {
                            Q("#batch_size").SetValue(100).SetState(0, STATE_READONLY);
                        }
                        break;
                    }
                case "stockout_sales_single_auto_print_tags":
                    {
                        autoPrintTags = e.BoolValue;
                        if (autoPrintTags)
                        {
                            Q("#tags").SetStyleAttr("display", "block");
                        }
                        else
                        {
                            Q("#tags").SetStyleAttr("display", "none");
                        }
                        break;
                    }
                // Turning packager registration off clears both the drop-down and the stored
                // packager id.
                case "stockout_single_examine_packager":
                    {
                        registerPackager = e.BoolValue;
                        if (!registerPackager)
                        {
                            Q("#packager_list").Value = -1;
                            packagerId = -1;
                        }
                        Q("#packager").SetStyleAttr("display", registerPackager ? "block" : "none");
                        break;
                    }
                case "stockout_single_examine_immediate_consign":
                    {
                        immediateConsign = e.BoolValue;
                        break;
                    }
                case "stockout_single_examine_pop_not_exmain":
                    {
                        popNotExaminePage = e.BoolValue;
                        break;
                    }
                #endregion

                // The BK option cannot be used with package registration or changed while a batch
                // is open; in both cases the new value is undone, written back to local config and
                // shown on the checkbox.
                case "stockout_single_examine_baokuan_tied_sell_scan_baokuan":
                    {
                        BKTiedSellScanBK = e.BoolValue;
                        if (scanPackagerAfterExamin)
                        {
                            ShowMsg("开启了包装配置，不可修改该配置！", false);
                            BKTiedSellScanBK = false;
                            LDB.Cfg.Set("stockout_single_examine_baokuan_tied_sell_scan_baokuan", BKTiedSellScanBK);
                            e.SetValue(BKTiedSellScanBK);
                            if (enableAudio && audio != null)
                            {
                                audio.Play("f");
                            }
                            break;
                        }

                        // With true, checkHasPickOrder shows the message only when a batch is
                        // open; the toggle is then inverted back to its earlier value.
                        if (checkHasPickOrder("请结束当前波次的验货或退出重进，再使用该配置", true))
                        {
                            BKTiedSellScanBK = !BKTiedSellScanBK;
                            LDB.Cfg.Set("stockout_single_examine_baokuan_tied_sell_scan_baokuan", BKTiedSellScanBK);
                            e.SetValue(BKTiedSellScanBK);
                            if (enableAudio && audio != null)
                            {
                                audio.Play("f");
                            }
                            break;
                        }

                        if (BKTiedSellScanBK)
                        {
                            controlList.Q("option[value='{0}']", CONTROL_LIST_BK).SetStyleAttr("display", "block");
                            Q("body").RemoveAttr("scan_baokuan");
                        }
                        else
                        {
                            controlList.Q("option[value='{0}']", CONTROL_LIST_BK).SetStyleAttr("display", "none");
                            Q("body").SetAttr("scan_baokuan", string.Empty);
                        }
                        break;
                    }

                // Package registration is refused while the BK option or a batch barcode is on,
                // and cannot change while a batch is open; otherwise batch size, panels and
                // pending package are switched to match.
                case "stockout_single_examine_scan_package_after_examine":
                    {
                        if (BKTiedSellScanBK)
                        {
                            scanPackagerAfterExamin = false;
                            ShowMsg("开启了‘爆款搭售波次扫描爆款’，不可修改该配置！", false);
                            LDB.Cfg.Set("stockout_single_examine_scan_package_after_examine", scanPackagerAfterExamin);
                            e.SetValue(scanPackagerAfterExamin);
                            if (enableAudio && audio != null)
                            {
                                audio.Play("f");
                            }
                            break;
                        }
                        
                        if (enableSingleExamBarcode && !string.IsNullOrEmpty(batchBarcode))
                        {
                            scanPackagerAfterExamin = false;
                            e.SetValue(scanPackagerAfterExamin);
                            LDB.Cfg.Set("stockout_single_examine_scan_package_after_examine", scanPackagerAfterExamin);
                            ShowMsg("由于开启了‘批量扫描条码’的配置，包装配置不可使用！", false);
                            if (enableAudio && audio != null)
                            {
                                audio.Play("f");
                            }
                            break;
                        }

                        // The field still holds the old value here, so writing it back restores
                        // the checkbox.
                        if (checkHasPickOrder("该波次未完成验货，不可切换登记包装的配置！", true))
                        {
                            e.SetValue(scanPackagerAfterExamin);
                            LDB.Cfg.Set("stockout_single_examine_scan_package_after_examine", scanPackagerAfterExamin);
                            if (enableAudio && audio != null)
                            {
                                audio.Play("f");
                            }
                            break;
                        }

                        if (e.BoolValue)
                        {
                            if (continuePrint)
                            {
                                Q("#batch_size").SetValue(1).SetState(STATE_READONLY);
                            }
                        }
                        else
                        {
                            Q("#batch_size").SetValue(100).SetState(0, STATE_READONLY);
                        }
                        scanPackagerAfterExamin = e.BoolValue;
                        LDB.Cfg.Set("stockout_single_examine_scan_package_after_examine", scanPackagerAfterExamin);
                        if (scanPackagerAfterExamin)
                        {
                            Q("#package").SetStyleAttr("display", "block");
                            Q("#edt_barcode").SetState(STATE_FOCUS);
                            Q("#display_pack").SetStyleAttr("display", "none");
                            Q("#stockout_single_examine_display_recommend_package").SetState(STATE_DISABLED, 0).SetValue(false);
                        }
                        else
                        {
                            // Leaving package mode clears the package box, unselects the package
                            // and resets lastPackageId, so the next goods scan starts with no
                            // package pending.
                            Q("#package").SetStyleAttr("display", "none");
                            Q("#edt_barcode").Clear().SetState(0, STATE_READONLY);
                            Q("#stockout_single_examine_display_recommend_package").SetState(0, STATE_DISABLED).SetValue(false);
                            lastPackageId = INVALID_PACKAGE_ID;
                            Q("[field='package_id']").SetValue(lastPackageId);
                            Q("#recommend_package").SetValue(string.Empty);
                        }
                        break;
                    }
                case "stockout_sales_single_examine_first_send":
                    {
                        firstSendAutoBaler = e.BoolValue;
                        break;
                    }
                case "stockout_single_examine_one_type":
                    {
                        examineOneType = e.BoolValue;
                        break;
                    }
                // Toggling the recommendation display clears the shown recommendation; ScanGoodsNo
                // reads isDisplayPack on every scan.
                case "stockout_single_examine_display_recommend_package":
                    {
                        isDisplayPack = e.BoolValue;
                        if (isDisplayPack)
                        {
                            Q("#display_pack").SetStyleAttr("display", "block");
                        }
                        else
                        {
                            Q("#display_pack").SetStyleAttr("display", "none");
                        }
                        Q("#recommend_package").SetValue(string.Empty);
                        break;
                    }
                // Turning the label check off clears any label notice still shown.
                case "stockout_single_examine_check_customer_label":
                    {
                        isCheckCustomerLabel = e.BoolValue;
                        Q("#check_customer_label").SetStyleAttr("display", isCheckCustomerLabel ? "block" : "none");
                        if (!isCheckCustomerLabel)
                        {
                            Q("#customer_label_div").SetValue(string.Empty);
                        }

                        break;
                    }
                default: break;
            }
        }
        #endregion

        #region 扫描工作
        /// <summary>
        /// Returns whether a batch is open (pickOrderId &gt; 0). existsShowMsg chooses when msg
        /// appears: true shows it only with an open batch, false only without one, and a null or
        /// empty msg shows nothing. Example: no batch with existsShowMsg false shows msg and
        /// returns false.
        /// </summary>
        private bool checkHasPickOrder(String msg = null, bool existsShowMsg = true)
        {
            if (pickOrderId > 0)
            {
                if (msg != null && msg.Length > 0 && existsShowMsg)
                {
                    ShowMsg(msg, false);
                }
                return true;
            }
            if (msg != null && msg.Length > 0 && !existsShowMsg)
            {
                ShowMsg(msg, false);
            }
            return false;
        }

        /// <summary>
        /// Entry point for each scan: validates the BK allowance box, catches the configured
        /// control codes, then hands the input to the handler of the selected scan type.
        /// </summary>
        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            string scanNo = editScanNo.StringValue.Trim();
            if (scanNo == string.Empty)
            {
                ShowMsg("请扫码后继续", false);
                return;
            }

            // OnClickCenterDiv returns false while the BK allowance is empty or too large, which
            // blocks every scan until it is fixed.
            if (!OnClickCenterDiv())
            {
                return;
            }

            // 如果按了‘波次/拣货车’/‘货品’/‘合单’直接跳转
            if (enableSingleExamBarcode)
            {
                if (scanNo == toPickNoBarcode)
                {
                    controlList.SetValue(0, true);
                    editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);
                    return;
                }
                else if (scanNo == toGoodsBarcode)
                {
                    controlList.SetValue(1, true);
                    editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);
                    return;
                }
                else if (scanNo == batchBarcode)
                {
                    commitBarcodeList();
                    return;
                }
            }

            // Values other than the four constants fall through with no action.
            int selectType = controlList.IntegerValue;
            if (selectType == CONTROL_LIST_PICKNO)
            {
                reload = false;
                ScanPicklist(scanNo);
            }
            else if (selectType == CONTROL_LIST_GOODS)
            {
                ScanGoodsNo(scanNo);
            }
            else if (selectType == CONTROL_LIST_BARCODE)
            {
                ScanBarcodeNo(scanNo);
            }
            else if (selectType == CONTROL_LIST_BK)
            {
                ScanBKNo(scanNo);
            }
        }

        /// <summary>
        /// 将扫描的条码提交扫描
        /// </summary>
        private void commitBarcodeList()
        {
            // Submits the queued barcodes through ScanGoodsNo, marking each row bDeleted before
            // its scan; the first scan returning false stops the run, marked rows are removed and
            // the rows not yet reached stay queued.
            Q("#txt_error").Clear();
            if (!checkHasPickOrder("请先扫描分拣波次/拣货车", false))
            {
                editScanNo.SetValue(string.Empty, true);
                return;
            }

            var rows = Q("#barcode_list").Rows();
            foreach (var barcode in rows)
            {
                var barcodeNo = barcode.Field("barcode_no").StringValue;
                barcode.SetAttr("bDeleted", 1, true);
                if (!ScanGoodsNo(barcodeNo))
                {
                    Q("#barcode_list").A(":root > tr[bDeleted]").ForEach((e) => { e.Destroy(); }); // 删除已经确认成功的条码
                    return;
                }
            }
            Q("#barcode_list").A(":root > tr[bDeleted]").ForEach((e) => { e.Destroy(); }); // 删除已经确认成功的条码
            // A scan that completes the batch runs FinishBatch, which zeroes pickOrderId, so the
            // scan type returns to pick number; otherwise it returns to barcode queueing.
            if (!checkHasPickOrder(string.Empty, false))
            {
                controlList.SetValue(0, true);
                editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);
                return;
            }
            controlList.SetValue(2, true);
            editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);
        }

        /// <summary>
        /// 扫描条码加入待扫功能，当未到达条码数扫描条目时
        /// </summary>
        private void ScanBarcodeNo(String scanNo)
        {
            // Queues a barcode without examining it; commitBarcodeList later submits the queue.
            Q("#txt_error").Clear();

            if (string.IsNullOrEmpty(batchBarcode))
            {
                returnFalse(scanNo, "未开启批量扫描条码");
                ShowMsg("请先开启批量扫描条码", false);
                return;
            }

            int recordCount = Q("#barcode_list").RowCount();
            // The queue may not exceed the orders left: with 20 total, 15 examined and 5 rows
            // queued, 5 >= 20 - 15 and the scan is refused.
            if (recordCount >= (totalOrderNum - examOrderNum))
            {
                ShowMsg("条码数量超过未验货数量！", false);
                return;
            }

            var newTr = Q("#barcode_list_temp > tr").Clone();
            // New rows go in at index 1, so the newest barcode is listed first.
            Q("#barcode_list").Insert(newTr, 1);

            newTr.Field("barcode_no").SetValue(scanNo);
            editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);
        }


        /// <summary>
        /// 显示查询结果
        /// </summary>
        /// <param name="errorList"></param>
        /// <returns></returns>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            // An empty list hides any open error window and returns false so the caller goes on;
            // otherwise the window is shown and true tells the caller to stop.
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            // The window's single button and double-click both send the chosen order number back
            // through OnBtnInputScanNo.
            TupleList errorButtons = new TupleList();
            errorButtons.Add(string.Empty, "选择出库单");
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "出库单信息列表",
                Head = new TupleList()
                    {
                        {"order_no", "出库单单号"},
                        {"error", "备注信息"},
                        {"name", "状态"}
                    },
                Rows = errorList,
                Key = "order_no",
                Buttons = errorButtons,
                Click = ErrorListHandle,
                DblClick = OnDblClickErrorList
            });
            return true;
        }

        /// <summary>
        /// 双击打开订单
        /// </summary>
        /// <param name="self"></param>
        /// <param name="tr"></param>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            // Re-enters the order number as if it had been scanned; what happens to it depends on
            // the scan type selected at that moment.
            var orderNo = tr.Field("order_no").Text;

            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }

            editScanNo.SetValue(orderNo);
            OnBtnInputScanNo();
        }

        /// <summary>
        /// 可获取所选单据的单号
        /// </summary>
        /// <param name="self"></param>
        /// <param name="btnId"></param>
        private void ErrorListHandle(Window self, string btnId)
        {
            // Does nothing when no row is selected.
            var tr = self.Q("#error_list").SelectedRow();
            if (tr == null) { return; }

            var orderNo = tr.Field("order_no").Text;
            editScanNo.SetValue(orderNo);
            
            OnBtnInputScanNo();
        }

        /// <summary>
        /// 隐藏查询结果列表
        /// </summary>
        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }
        /// <summary>
        /// 扫描波次
        /// </summary>
        private void ScanPicklist(String scanNo)
        {
            // Loads a batch by number. All per-batch state is reset first, so a failed load leaves
            // no batch open; the server row then gives counts, logistics, BK goods and the batch
            // number.
            Q("#txt_error").Clear();
            Q("#recommend_package").SetValue(string.Empty);
            editScanNo.Clear();
            tradeList.ListViewClear();
            pickOrderId = 0;
            totalOrderNum = 0;
            examOrderNum = 0;
            numsToShow.Clear();
            int wareHouseId = Q("#warehouse_list").IntegerValue;
            if (reuseLogisticsNo)
            {
                // With logistics number reuse on, the server returns orders to review; a non-empty
                // list is shown and the load stops here.
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", scanNo);
                if (ShowErrorList(this, errorList))
                {
                    return;
                }
            }
            try
            {
                IDictionary<string, object> row;
                // examineOneType picks the one-goods-type variant of the server call; the same
                // switch picks the examine call in ScanGoodsNo and the refresh in
                // OnClickFinishBatch.
                if (examineOneType)
                {
                    row = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.fetchSingleGoodsTypePickOrderForExamine", wareHouseId, scanNo.Trim(), reload);
                }
                else
                {
                    row = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.fetchSingleGoodsPickOrderForExamine", wareHouseId, scanNo.Trim(), reload);
                }

                // 保存快递公司编号 
                int logisticsId = (int)row["logistics_id"];

                totalOrderNum = (int)row["total_num"];
                pickOrderId = (int)row["pick_id"];
                int examinedNum = (int)row["examined_num"];

                examOrderNum = examinedNum;
                pickedNum = row["picked_num"].ToDecimal();
                numsToShow["total_num"] = totalOrderNum;
                numsToShow["examined_num"] = examinedNum;
                numsToShow["not_examine"] = totalOrderNum - examinedNum;
                numsToShow["examine_goods_num"] = 0;
                numPanel.Bind(numsToShow);

                // BK rows of the previous batch are removed before this batch's list is built.
                Q("#bk_goods_list").ForEach((element) =>//每轮验货清空爆款列表数据
                {
                    element.Destroy(true);
                }, "tr:not(.header)");

                // For a BK tied-sell batch, one row per BK goods is built with its required num
                // and a scan count of 0; the spec id is stored as row data for ScanBKNo's lookup,
                // and the allowance starts at the unexamined order count.
                var isBKTiedSell = row["is_bk_tied_sell"].ToBool();
                if (isBKTiedSell)
                {
                    var bkList = (IList<object>)row["bk_tied_sell_goods_list"];
                    foreach (IDictionary<string, object> item in bkList)
                    {
                        var bkTr = Q("#bk_goods_list_temp > tr").Clone().AppendTo(Q("#bk_goods_list"));
                        bkTr.Field("spec_no").SetValue(item["spec_no"]);
                        bkTr.Field("goods_name").SetValue(item["goods_name"]);
                        bkTr.Field("goods_no").SetValue(item["goods_no"]);
                        bkTr.Field("num").SetValue(item["num"]);
                        bkTr.Field("scan_num").SetValue(0);
                        bkTr.SetData("spec_id", item["spec_id"]);
                    }
                    Q("#bk_goods_list_container").SetStyleAttr("display", "block");
                    Q("#bk_goods_list_switch_right").SetStyleAttr("display", "block");
                    Q("#bk_allowance_div").SetStyleAttr("display", "block");
                    Q("#pick_order_type").SetText("波次类型：爆款搭售");
                    Q("#bk_allowance_num").SetText(totalOrderNum - examinedNum);
                    bkTiedSellId = row["bk_tied_sell_id"].ToInteger();
                }
                else
                {
                    Q("#bk_goods_list_container").SetStyleAttr("display", "none");
                    Q("#bk_goods_list_switch_right").SetStyleAttr("display", "none");
                    Q("#bk_allowance_div").SetStyleAttr("display", "none");
                    Q("#pick_order_type").SetText("波次类型：一单一货");
                    bkTiedSellId = 0;
                }

                // 设置快递公司，没有则为空
                Q("#logistics_list").SetValue(logisticsId);
                
                pickNo = (String)row["pick_no"];
                String carNo = row["car_no"] != null ? (String)row["car_no"] : String.Empty;
                AppendPickOrderToLeft((String)row["pick_no"], carNo);
                // With orders left, the scan type drop-down is disabled and set to BK, barcode
                // queueing or goods scanning; a fully examined batch re-enables it on pick-number
                // scanning.
                if (totalOrderNum != examinedNum)
                {
                    controlList.SetState(STATE_DISABLED, 0);
                    // 如果波次是爆款搭售波次且开启了扫描爆款的配置，则默认切换成扫描爆款
                    if (isBKTiedSell && BKTiedSellScanBK)
                    {
                       controlList.SetValue(CONTROL_LIST_BK, true);
                        ShowMsg("请扫描爆款", true);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(batchBarcode))
                        {
                            controlList.SetValue(CONTROL_LIST_GOODS, true);
                        }
                        else
                        {
                            controlList.SetValue(CONTROL_LIST_BARCODE, true);
                        }
                        ShowMsg("请扫描条码", true);
                    }
                }
                else
                {
                    controlList.SetState(0, STATE_DISABLED);
                    controlList.SetValue(CONTROL_LIST_PICKNO, true);
                    ShowMsg("无需验货单据,请继续扫描分拣波次/拣货车", true);
                }
                editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);

                // A reload from the recent list plays no success sound.
                if (enableAudio && audio != null && !reload)
                {
                    audio.Play("s");
                }
            }
            catch (DbException ex)
            {
                // Only DbException is handled here: its text is shown and the scan box cleared.
                ShowMsg(ex.ToString(), false);
                editScanNo.SetValue(string.Empty, true).SetState(STATE_FOCUS);
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
            }
        }

        /// <summary>
        /// Clears the previous label notice, then asks the server about the given trades when a
        /// label is configured and the check is on; any text returned is shown and spoken.
        /// </summary>
        private void CheckCustomerLabel(List<int> tradeIds)
        {
            Q("#customer_label_div").SetValue(string.Empty);

            if (string.IsNullOrEmpty(customerLabel) || !isCheckCustomerLabel)
                return;

            if (tradeIds == null || tradeIds.Count == 0)
                return;

            var error = (string)DB.Call("wms.stockout.Sales.checkCustomerLabelForExamine", tradeIds);

            if (!string.IsNullOrEmpty(error))
            {
                ShowCustomerLabelMsg(error);
            }           
        }

        private void ShowCustomerLabelMsg(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            Q("#customer_label_div").SetValue(msg);
            playVoice("客户标签提醒");
        }

        // 添加波次
        private void AppendPickOrderToLeft(String pickNo, String carNo)
        {
            // Adds a batch at the top of the recent list unless it is empty or already present.
            // Once the set reaches 30 entries, one entry leaves the set and the last row leaves
            // the list, so the list stays near 30 rows.
            if (!pickListNoSet.Contains(pickNo) && pickNo != String.Empty)
            {
                pickListNoSet.Add(pickNo);
                if (pickListNoSet.Count() >= 30)
                {
                    pickListNoSet.Remove(pickListNoSet.First());
                    Q("#pick_list").Rows().Last().Destroy(true);
                }
                Element newTr = (Q("#pick_list_temp > tr")).Clone();
                Q("#pick_list").Insert(newTr, 1);
                newTr.Field("order_no").SetValue(pickNo);
                newTr.Field("car_no").SetValue(carNo);
            }
        }

        //扫描明细
        private bool ScanGoodsNo(String scanNo)
        {
            // Examines orders for one goods barcode. Returns true when orders were examined,
            // directly or through the recommended package, and false on rejection or while a
            // package scan is awaited, which stops commitBarcodeList.
            Q("#txt_error").Clear();

            if (!checkHasPickOrder("请先扫描分拣波次/拣货车", false))
            {
                returnFalse(scanNo, "请先扫描分拣波次/拣货车");
                return false;
            }

            int wareHouseId = Q("#warehouse_list").IntegerValue;
            if (wareHouseId == 0)
            {
                returnFalse(scanNo, "请选择仓库");
                ShowMsg("请选择仓库", false);
                return false;
            }

            packagerId = Q("#packager_list").IntegerValue;
            if (registerPackager && packagerId <= 0)
            {
                returnFalse(scanNo, "已勾选登记打包员，打包员不能为空");
                ShowMsg("已勾选登记打包员，打包员不能为空", false);
                return false;
            }

            // In baler mode each scan may examine at most one order, so a continuous batch size
            // above 1 is refused.
            if (useAutoBaler && continuePrint && batchSize > 1)
            {
                returnFalse(scanNo, "打包机模式下不允许使用连续打印超过1单");
                ShowMsg("打包机模式下不允许使用连续打印超过1单", false);
                return false;
            }
            // In a BK batch an allowance of 0 means no BK goods are left; the user may finish the
            // batch, and the scan is refused either way.
            int bkAllowancNum = Q("#bk_allowance_num").IntegerValue;
            if (bkTiedSellId != 0 && bkAllowancNum == 0)
            {
                if (Confirm("爆款缺货，请结束波次", MSG_TITLE))
                {
                    FinishBatch();
                    return false;
                }
                return false;
            }

            int logisticsId = Q("#logistics_list").IntegerValue;

            // Orders to examine per scan. Example: size 100 with continuous print and no baler
            // gives 100, cut to 30 when a BK allowance of 30 is lower; baler mode or no continuous
            // print gives 1.
            int continueSize = this.batchSize;
            if (useAutoBaler || !continuePrint)
            {
                continueSize = 1;
            }
            if (bkTiedSellId != 0)
            {
                continueSize = bkAllowancNum < continueSize ? bkAllowancNum : continueSize;
            }

            // The scan box stays disabled until a path below re-enables it, which keeps a second
            // scan out while this one runs.
            editScanNo.SetState(STATE_DISABLED, 0); // disable scan control

            if (packLoopAudio && useAutoBaler && audio != null)
            {
                audio.Play("m"); // loop play music
            }

            StockGoodsBriefInfo stockGoodsInfo = null;
            try
            {
                // Unless forbidden, a direct lookup in the batch runs first: exactly one match is
                // used without a picker, none means invalid goods, and several matches go to the
                // picker as spec ids.
                if (!forbidAutoSelectGoods)
                {
                    // 快速查找能够找到的商品（最佳商品）- 目的是想先自动跳过匹配时需要选择货品的情况
                    if (stockGoodsInfo == null)
                    {
                        RowSet rows = DB.Rows("wms.stockout.Base.scanGoodsInPickOrder", pickOrderId, scanNo);

                        // 快速找到的匹配商品不需要二次确认
                        if (rows.Count == 1)
                        {
                            Row row = rows.CurrentRow;
                            GoodsSnType snType = (GoodsSnType)row["sn_type"].ToInteger();
                            stockGoodsInfo = new StockGoodsBriefInfo()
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
                        else if (rows.Count == 0)
                        {
                            stockGoodsInfo = null;
                        }
                        else
                        {
                            List<int> specIds = new List<int>();
                            foreach (Row row in rows)
                            {
                                specIds.Add(row["target_id"].ToInteger());
                            }

                            stockGoodsInfo = StockGoodsFacade.stockoutScanNo(this, wareHouseId, scanNo, specIds, autoSelectOneGoods, true);
                        }
                    }
                }
                else
                {
                    // With auto selection forbidden, the picker always resolves the barcode.
                    stockGoodsInfo = StockGoodsFacade.stockoutScanNo(this, wareHouseId, scanNo, null, false, false);
                }
            }
            catch (Exception ex)
            {
                // 如果因为条码已经验货，就会导致这步失败，提示一下即可
                returnFalse(scanNo, ex.ToString());
                ShowMsg(ex.ToString(), false);
                editScanNo.SetValue(string.Empty, true).SetState(0, STATE_DISABLED).SetState(STATE_FOCUS);
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
                return false;
            }

            int specId = 0;
            if (stockGoodsInfo == null)
            {
                returnFalse(scanNo, "无效货品，请检查货品条码");
                ShowMsg("无效货品，请检查货品条码", false);
                editScanNo.SetValue(string.Empty, true).SetState(0, STATE_DISABLED).SetState(STATE_FOCUS);
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
                return false;
            }

            specId = stockGoodsInfo.TargetId;

            Dictionary<string, Object> par = new Dictionary<string, Object>()
            {
                {"spec_id", specId},
                {"barcode", scanNo}
            };

            try
            {
                IDictionary<string, Object> row;
                // Without package registration or recommendation, the server examines directly and
                // returns the examined stockout ids, an error list and detail info.
                if (!scanPackagerAfterExamin && !isDisplayPack)
                {
                    if (examineOneType)
                    {
                        row = (IDictionary<string, Object>)DB.Call("wms.stockout.Sales.examineSingleGoodsTypeInPickOrder", pickOrderId, par, logisticsId, continueSize, immediateConsign, packagerId, null, bkTiedSellId);
                    }
                    else
                    {
                        row = (IDictionary<string, Object>)DB.Call("wms.stockout.Sales.examineSingleGoodsInPickOrder", pickOrderId, par, logisticsId, continueSize, immediateConsign, packagerId, null, bkTiedSellId);
                    }
                    stockoutIds = (IList)row["stockout_ids"];

                    tradeList.DbBind("wms.stockout.Sales.examineSingleGoodsOrderInfoWithPic", stockoutIds, pickOrderId);

                    // Trade ids of the shown rows feed the customer label check.
                    var tradeIds = new List<int>();
                    tradeList.ForEach((trade) =>
                    {
                        tradeIds.Add(trade.GetData("trade_id", 0));
                    }, "tr:not(.header)");

                    CheckCustomerLabel(tradeIds);

                    // Recording runs only when the list's Length is 2, and the element at index 1
                    // is recorded under its record id. Subtitles join the chosen fields, each
                    // prefixed with "&": options 0 and 2 give "&" + barcode + "&" + goods name.
                    if (videoHelper != null && isRecordVideo && isRecordVideoRight)
                    {
                        if (tradeList != null && tradeList.Length == 2)
                        {
                            var row1 = tradeList[1];
                            string subtitleShow = string.Empty;
                            if (videoHelper.GetIsOpenSubtitleShow())
                            {
                                if (videoHelper.SubtitleShowTypeContains("0"))
                                    subtitleShow = subtitleShow + "&" + row1.Field("barcode").StringValue;
                                if (videoHelper.SubtitleShowTypeContains("1"))
                                    subtitleShow = subtitleShow + "&" + row1.Field("spec_no").StringValue;
                                if (videoHelper.SubtitleShowTypeContains("2"))
                                    subtitleShow = subtitleShow + "&" + row1.Field("goods_name").StringValue;
                            }
                          
                            videoHelper.RecordVideo(row1.RecId(), () =>
                            {
                                ShowMsg("视频录制失败", false);
                            }, subtitleShow, "一单一货验货", string.Empty);
                        }
                    }

                    // Orders the server could not examine are listed in their own window; the
                    // successful ones still count below.
                    IList errorList = (IList)row["error_list"];
                    if (errorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "验货失败列表",
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "出库单" }, { "error", "错误原因" } },
                            Rows = errorList
                        });
                    }

                    // The BK allowance drops by the number of examined orders and is shown no
                    // lower than 0.
                    bkAllowancNum -= stockoutIds.Count;
                    Q("#bk_allowance_num").SetText(bkAllowancNum >= 0 ? bkAllowancNum : 0);

                    // The shown row count must equal the returned ids; zero rows or a mismatch
                    // throws into the failure handling below.
                    int successCount = tradeList.RowCount();
                    if (successCount == 0)
                    {
                        throw new AlertException("订单发生错误");
                    }
                    if (successCount != stockoutIds.Count)
                    {
                        throw new AlertException("订单异常");
                    }

                    // Counts move on locally: total 20, examined 5 and one success give examined 6
                    // and not examined 14. In one-type mode the goods count comes from the server,
                    // otherwise it equals the order count.
                    examOrderNum += successCount;
                    numsToShow["examined_num"] = successCount + (int)numsToShow["examined_num"];
                    numsToShow["not_examine"] = (int)numsToShow["total_num"] - (int)numsToShow["examined_num"];
                    if (examineOneType)
                    {
                        numsToShow["examine_goods_num"] = row["examine_goods_num"].ToInteger();
                    }
                    else
                    {
                        numsToShow["examine_goods_num"] = successCount;
                    }
                    numPanel.Bind(numsToShow);
                }
                else
                {
                    // Package or recommendation mode: one order is matched, its assigned package
                    // is stored in both package fields, and examination waits for the package
                    // step.
                    lastPackageId = INVALID_PACKAGE_ID; // 置空从而不进行指定包装的校验逻辑
                    orderPackageId = lastPackageId;
                    row = (IDictionary<string, Object>)DB.Call("wms.stockout.Sales.matchSingleGoodsInPickOrder", pickOrderId, par, logisticsId, 1);
                    stockoutIds = (IList)row["stockout_ids"];
                    string pickOrderNo = row["pick_order_no"].ToString();
                    tradeList.DbBind("wms.stockout.Sales.fetchByPicklistNoWithPic", pickOrderNo, stockoutIds);
                    orderPackageId = row["order_package_id"].ToInteger();
                    lastPackageId = orderPackageId;
                    // Without recommendation the package drop-down is preset to the order's
                    // package; with it, the package name is shown instead.
                    if (!isDisplayPack)
                    {
                        Q("[field='package_id']").SetValue(orderPackageId);
                    }
                    else
                    {
                        Q("#recommend_package").SetValue(row["order_package_name"].ToString());
                    }
                    lastBarcode = scanNo;
                }

                // Shows the matched goods picture from detail_info in both modes.
                fillPicture(row);

                if (enableAudio && audio != null)
                {
                    audio.Play("s");
                }
            }
            catch (Exception ex)
            {
                // Failure path for both calls: pauses the loop sound, reports to the baler, shows
                // the error and clears and re-enables the scan box.
                if (packLoopAudio && useAutoBaler)
                {
                    audio.Pause();
                }

                // 如果因为条码已经验货，就会导致这步失败，提示一下即可
                returnFalse(scanNo, ex.ToString());
                ShowMsg(ex.ToString(), false);
                editScanNo.SetValue(string.Empty, true).SetState(0, STATE_DISABLED).SetState(STATE_FOCUS);
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
                return false;
            }

            editScanNo.SetValue(string.Empty, true);

            // 自动打印
            if (!scanPackagerAfterExamin && !isDisplayPack)
            {
                bool needPrint = false;
                String logisticsNo = string.Empty;
                String tradeNo = string.Empty;
                int tmpLogisticsId = 0;
				Dictionary<int, List<int>> logistics2Stockout2Map = null;

                // Goods with SnType STRONG print even when immediate printing is off. With one
                // order per scan, its logistics number, trade number (source order number when no
                // trade_no field exists) and logistics id are kept for the baler message.
                if (executePrint || stockGoodsInfo.SnType == GoodsSnType.STRONG)
                {
                    needPrint = true;
					if(continueSize == 1)
					{
						logisticsNo = tradeList.Q("tr:not(.header) [field=logistics_no]").StringValue;
                        if (tradeList.Q("tr:not(.header) [field=trade_no]") != null)
                        {
                            tradeNo = tradeList.Q("tr:not(.header) [field=trade_no]").StringValue;
                        }
                        else
                        {
                            tradeNo = tradeList.Q("tr:not(.header) [field=src_order_no]").StringValue;
                        }
					    tmpLogisticsId = tradeList.Q("tr:not(.header)").GetData("logistics_id", 0);
					}
                    logistics2Stockout2Map = GetPrintStockoutMap(true);
                }
                else
                {
					editScanNo.SetState(0, STATE_DISABLED).SetState(STATE_FOCUS);
					if(packLoopAudio && useAutoBaler && audio != null)
						audio.Pause();
                }

                // Finishes the batch as soon as every order is examined, before printing begins.
                if (examOrderNum == totalOrderNum && totalOrderNum != 0)
                {
                    FinishBatch();
                }

                // Tags print per shown order, each with that order's shop settings.
                if (autoPrintTags)
                {
                    foreach (Element child in tradeList.Rows())
                    {
                        int stockoutId = child.RecId();
                        int shopId = child.GetData("shop_id", 0);
                        PrintTags(new List<object> { stockoutId }, shopId, true);
                    }
                }

                if (needPrint)
                {
                    // Printing is put off by a timer so the updated list shows first; the finally
                    // block re-enables the scan box and pauses the loop sound even if printing
                    // throws.
                    SetTimeout(() =>
                    {
                        try
                        {
                            // With firstSendAutoBaler the baler hears before printing; otherwise
                            // only after PrintOrders returns true, meaning every logistics group
                            // printed without a message.
                            if (firstSendAutoBaler)
                            {
                                returnTrue(scanNo, logisticsNo, tradeNo,tmpLogisticsId);
                            }
                            bool isSendToPackFail = PrintOrders(logistics2Stockout2Map, false, logisticsNo);
                            if (isSendToPackFail && !firstSendAutoBaler)
                            {
                                returnTrue(scanNo, logisticsNo, tradeNo,tmpLogisticsId);
                            }
                        }
                        finally
                        {
                            editScanNo.SetState(0, STATE_DISABLED).SetState(STATE_FOCUS); // enable scan control
                            if (packLoopAudio && useAutoBaler)
                                audio.Pause(); // pause loop play music
                        }
                    }, 1);
                }
                return true;
            }
            else
            {
                // In package mode the scan box is re-enabled and focus moves to the package
                // barcode box; with recommendation the package step runs at once.
                editScanNo.SetState(0, STATE_DISABLED);// enable scan control
                if (packLoopAudio && useAutoBaler && audio != null)
                    audio.Pause(); // pause loop play music
                if (isDisplayPack)
                {
                    examineAndRegisterPackage();
                    return true;
                }
                Q("#edt_barcode").SetState(STATE_FOCUS);
                return false;
            }
        }

        //扫描爆款条码
        private bool ScanBKNo(String scanNo)
        {
            // Counts one scan of a BK goods toward its required quantity, without changing server
            // data; once every BK row is complete, the scan type switches to goods.
            Q("#txt_error").Clear();

            // If the option was turned off in the meantime, the BK entry is hidden and the scan
            // ignored.
            if (!BKTiedSellScanBK)
            {
                controlList.Q("option[value='{0}']",CONTROL_LIST_BK).SetStyleAttr("display", "none");
                Q("body").SetAttr("scan_baokuan", string.Empty);
                return false;
            }

            if (!checkHasPickOrder("请先扫描分拣波次/拣货车", false))
            {
                returnFalse(scanNo, "请先扫描分拣波次/拣货车");
                return false;
            }

            int wareHouseId = Q("#warehouse_list").IntegerValue;
            if (wareHouseId == 0)
            {
                returnFalse(scanNo, "请选择仓库");
                ShowMsg("请选择仓库", false);
                return false;
            }

            int bkAllowancNum = Q("#bk_allowance_num").IntegerValue;
            if (bkTiedSellId != 0 && bkAllowancNum == 0)
            {
                if (Confirm("无需扫描爆款，请结束波次", MSG_TITLE))
                {
                    FinishBatch();
                    return false;
                }
                return false;
            }

            try
            {
                StockGoodsBriefInfo stockGoodsInfo = null;
                try
                {
                    // Lookup errors are swallowed and handled like an unknown goods.
                    stockGoodsInfo = StockGoodsFacade.stockoutScanNo(this, wareHouseId, scanNo, null, false, false);
                }
                catch (Exception) { }

                if (stockGoodsInfo == null)
                {
                    ShowMsg("爆款货品错误，请重新确认", false);
                    return false;
                }

                var bkTr = Q(string.Format("#bk_goods_list>tr[data-spec_id={0}]", stockGoodsInfo.TargetId));
                if (bkTr == null)
                {
                    ShowMsg("爆款货品错误，请重新确认", false);
                    return false;
                }

                bkTr.ScrollToView();
                var goodsNum = bkTr.Field("num").IntegerValue;
                var goodsScanNum = bkTr.Field("scan_num").IntegerValue;
                // Scans past the required quantity are refused: with num 3, the third scan turns
                // the row green, earlier scans leave it blue, and a fourth is rejected.
                if (goodsNum <= goodsScanNum)
                {
                    ShowMsg("爆款货品错误，请重新确认", false);
                    return false;
                }
                goodsScanNum += 1;
                bkTr.Field("scan_num").SetValue(goodsScanNum);
                if (goodsNum == goodsScanNum)
                {
                    bkTr.SetStyleAttr("background-color", "green");
                }
                else
                {
                    bkTr.SetStyleAttr("background-color", "blue");
                }

                if (enableAudio && audio != null)
                {
                    audio.Play("s");
                }
            }
            catch (Exception ex)
            {
                returnFalse(scanNo, ex.ToString());
                ShowMsg(ex.ToString(), false);
                editScanNo.SetValue(string.Empty, true).SetState(0, STATE_DISABLED).SetState(STATE_FOCUS);
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
                return false;
            }

            editScanNo.SetValue(string.Empty, true);
            checkHasFinishedScanBK();
            if (hasFinishedScanBK)
            {
                ShowMsg("请扫描货品", true);
                controlList.SetValue(CONTROL_LIST_GOODS, true);
            }
            return true;
        }

        /// <summary>
        /// 检查爆款是否已经完成扫描
        /// </summary>
        private void checkHasFinishedScanBK()
        {
            // Starts true and is cleared by the first row whose scanned count differs from its
            // required count; with no BK rows it stays true.
            hasFinishedScanBK = true;
            var bkGoodsList = Q("#bk_goods_list");
            bkGoodsList.ForEach((element) =>
            {
                var goodsNum = element.Field("num").IntegerValue;
                var goodsScanNum = element.Field("scan_num").IntegerValue;
                if (goodsNum != goodsScanNum)
                {
                    hasFinishedScanBK = false;
                    return true;
                }
                return false;
            }, "tr:not(.header)");
        }

        [SelectChanged("#scan_type")]
        private void OnSelectChangeScanType(Element e)
        {
            // While a BK batch still needs BK scans, only BK or pick-number scanning may be
            // chosen; any other choice is set back to BK.
            int selectType = e.IntegerValue;
            if (bkTiedSellId > 0 && BKTiedSellScanBK && !hasFinishedScanBK && 
                selectType != CONTROL_LIST_BK && selectType != CONTROL_LIST_PICKNO)
            {
                controlList.SetValue(CONTROL_LIST_BK);
                ShowMsg("暂未完成爆款的扫描，请重新确认", false);
            }

        }

        /// <summary>
        /// Replaces the content of the first ul with one item cloned from the template, showing
        /// image, spec number, spec name and goods name from detail_info.
        /// </summary>
        private void fillPicture(IDictionary<string, object> row)
        {
            IDictionary<string, object> detailInfo = (IDictionary<string, object>)row["detail_info"];
            Element selectedGoods = Q("#select_goods_list_template >ul>li");
            Element sonContainer = Q("ul");
            sonContainer.Clear();
            string specNo = (string)detailInfo["spec_no"];
            string imgUrl = (string)detailInfo["img_url"];
            string specName = (string)detailInfo["spec_name"];
            string goodsName = (string)detailInfo["goods_name"];

            Element copyChild = selectedGoods.Clone();
            ImageService.SetElement(copyChild.Field("img_url"), imgUrl, false);
            copyChild.Field("spec_no").SetText(specNo);
            copyChild.Field("spec_name").SetText(specName);
            copyChild.Field("goods_name").SetText(goodsName);

            sonContainer.Append(copyChild);

        }
        #endregion

        #endregion

        #region 结束波次
        [Click("#btn_setting")]
        void OnClickSetting()
        {
            // Opens the post-print settings for this window's sendbill and the selected logistics,
            // then clears the shared print context.
            StockoutSalesPostPrintSettingParams param = new StockoutSalesPostPrintSettingParams();
            param.sendbill = "single_examine";
            param.logisticsId = Q("#logistics_list").IntegerValue;
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, param);
            printContext.Clear();
        }

        [Click("#btn_finish_batch")]
        void OnClickFinishBatch()
        {
            // Counts are fetched again from the server before finishing, so the confirmation uses
            // current numbers.
            if (string.IsNullOrEmpty(pickNo))
            {
                Alert("请扫描分拣波次！", false, MSG_TITLE);
                return;
            }

            int warehouseId = Q("#warehouse_list").IntegerValue;

            try
            {
                IDictionary<string, object> row;
                if (examineOneType)
                {
                    row = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.fetchSingleGoodsTypePickOrderForExamine", warehouseId, pickNo, reload);
                }
                else
                {
                    row = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.fetchSingleGoodsPickOrderForExamine", warehouseId, pickNo, reload);
                }

                totalOrderNum = (int)row["total_num"];
                examOrderNum = (int)row["examined_num"];
                pickedNum = row["picked_num"].ToDecimal();

                numsToShow["examined_num"] = examOrderNum;
                numsToShow["not_examine"] = totalOrderNum - examOrderNum;
                numsToShow["examine_goods_num"] = 0;
                numPanel.Bind(numsToShow);

                // The not-examined page (type 3) may open first; orders can be reverted or
                // examined there, which changes the counts.
                if (popNotExaminePage)
                {
                    // 未验货
                    SkipExaminelPage(3);
                }

                // An incomplete batch needs confirmation. Example: 2 unexamined, 50 picked, 48
                // examined: picked differs from examined, so the detailed message is shown; with
                // picked 0 or equal to examined, a short question is asked.
                if (examOrderNum != totalOrderNum && totalOrderNum != 0)
                {
                    object examined_num = numsToShow["examined_num"];
                    object not_examine = numsToShow["not_examine"];
                        if (pickedNum != 0 && pickedNum != examined_num.ToDecimal())
                        {
                            string msg = "未完成验货单据数量："+not_examine+"\n";
                            msg += "已拣货品数量：" + pickedNum + "\n";
                            msg += "已验货品数量：" + examined_num + "\n";
                            msg += "请确认是否结束验货？";
                            ShowMsg("请确认是否结束验货", false);
                            if (!Confirm(msg, MSG_TITLE)) { return; }
                        }
                        else if(!Confirm("还有" + (int)numsToShow["not_examine"] + "单未验货，确定结束批次？", MSG_TITLE)) { return; }
                }
                
                FinishBatch();
                Q("#customer_label_div").SetValue(string.Empty);
                if (videoHelper == null) { return;}
                videoHelper.CloseRecordVideo();
            }
            catch (Exception ex)
            {
                // If the refresh fails, the user may still reset the window; the batch is then not
                // completed on the server.
                if (Confirm(ex + ", 仍结束波次？", MSG_TITLE))
                {
                    clearInfo("结束");
                    Q("#customer_label_div").SetValue(string.Empty);
                    if (videoHelper == null) { return; }
                    videoHelper.CloseRecordVideo();
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 结束
        /// </summary>
        void FinishBatch()
        {
            // Completes the batch on the server, marks it green in the recent list, offers the
            // unprinted-order page when immediate printing is off, then resets the window. A
            // failed completion leaves the batch open.
            if (!checkHasPickOrder("当前无批次，请确认", false)) { return; }
            string pickOrderNo = string.Empty;
            try
            {
                pickOrderNo = (string)DB.Call("wms.stockout.Sales.completeSingleGoodsExamine", pickOrderId);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString(), false);
                return;
            }

            try
            {
                Q("#pick_list").ForEach((e) =>
                {
                    if (e.Field("order_no").StringValue.Equals(pickOrderNo))
                    {
                        e.SetStyleAttr("background", "green");
                    }
                }, ":root > tr:not(.header)");
            }
            catch (Exception)
            {
                // If coloring throws, the list HTML is sent through
                // setting.SysSetting.sendMessageToBot and completion goes on.
                DB.Call("setting.SysSetting.sendMessageToBot", Q("#pick_list").Html);
            }

            if (!executePrint)
            {
                // existsUnprintOrder is asked with pickOrderId before clearInfo zeroes it.
                bool existsUnprint = (bool)DB.Call("wms.stockout.Sales.existsUnprintOrder", this.pickOrderId);
                if (existsUnprint && Confirm("存在未打印的订单，是否查看？", MSG_TITLE))
                {
                    OnClickDataDiv(Q("[field='examine_noprint']"));
                }
            }

            clearInfo("结束");
        }

        [Click("#btn_switch_wave")]
        void OnClickSwitchWave()
        {
            clearInfo("切换");
            Q("#customer_label_div").SetValue(string.Empty);
            if (videoHelper == null) { return; }
            videoHelper.CloseRecordVideo();
        }

        /// <summary>
        /// Resets counts, BK state, scan type and logistics so the next scan must be a pick number;
        /// msg goes in front of the success notice. The trade list is left as it is.
        /// </summary>
        void clearInfo(string msg)
        {
            Q("#bk_allowance_num").SetText(0);
            Q("#bk_goods_list").ListViewClear();
            numsToShow["total_num"] = 0;
            numsToShow["examined_num"] = 0;
            numsToShow["not_examine"] = 0;
            numsToShow["examine_goods_num"] = 0;
            numPanel.Bind(numsToShow);
            pickOrderId = 0;
            totalOrderNum = 0;
            examOrderNum = 0;
            controlList.SetState(0, STATE_DISABLED);
            controlList.SetValue(CONTROL_LIST_PICKNO);
            editScanNo.Clear().SetState(STATE_FOCUS);
            Q("#logistics_list").SetValue(0);
            pickNo = string.Empty;
            hasFinishedScanBK = false;
            ShowMsg(msg + "成功，请扫描分拣波次/拣货车", true);
        }

        [Click(".div_data")]
        void OnClickDataDiv(Element e)
        {
            // type comes from the clicked box's value attribute; after the type 3 page, a batch
            // that is now fully examined is finished.
            int type = e.AttrInt("value");
            SkipExaminelPage(type);
            if (type == 3 && examOrderNum == totalOrderNum && totalOrderNum != 0)
            {
                FinishBatch();
            }
        }

        private void SkipExaminelPage(int type)
        {
            if (!checkHasPickOrder("当前无绑定分拣波次", false))
            {
                return;
            }

            // Hands the batch, page type and current options to the detail window.
            packagerId = Q("#packager_list").IntegerValue;
            StockSalesSingleExamineDetailParams param = new StockSalesSingleExamineDetailParams()
            {
                PickOrderId = pickOrderId,
                Type = type,
                ExecutePrint = executePrint,
                noExamine = (int)(numsToShow["not_examine"]),
                immediateConsign = immediateConsign,
                registerPackager = registerPackager,
                packagerId = packagerId,
            };
            if (type == 3)
            {
                DoModal<StockSalesSingleExamineGoodsDetailWindow, StockSalesSingleExamineDetailParams>(null, param);
                // The dialog writes back how many orders were reverted (param.revert) and examined
                // (param.examine). Example: 10 not examined, revert 2, total 50 give 8 not
                // examined, total 48 and 40 examined.
                param.noExamine -= param.revert;
                totalOrderNum -= param.revert;
                examOrderNum = totalOrderNum - param.noExamine;
                numsToShow["not_examine"] = param.noExamine;
                numsToShow["total_num"] = totalOrderNum;
                numsToShow["examined_num"] = examOrderNum;
                numPanel.Bind(numsToShow);
                
                // The allowance drops by both counts, e.g. 10 - 2 - 1 = 7, and is shown no lower
                // than 0.
                if (bkTiedSellId != 0)
                {//爆款搭售则撤回后需还原爆款余量
                    int bkAllowancNum = Q("#bk_allowance_num").GetValue().ToInteger();
                    bkAllowancNum = bkAllowancNum - param.revert - param.examine;
                    Q("#bk_allowance_num").SetText(bkAllowancNum <= 0 ? 0 : bkAllowancNum);
                }
            }
            else if (type == 4)
            {
                DoModal<StockSalesSingleExamineDetailWindow, StockSalesSingleExamineDetailParams>(null, param);
            }
        }

        [Click("#btn_reprint")]
        void OnClickReprint()
        {
            // Needs at least one selected order and a confirmation, since orders printed here may
            // already have printed.
            if (tradeList.SelectedRowsId().Count == 0)
            {
                Alert("请选择要打印的单据", false, MSG_TITLE);
                return;
            }

            Q("#txt_error").Clear();
            if (!Confirm("要强制打印所选订单吗,请确保不要重复打印?", MSG_TITLE))
            {
                return;
            }

			// Only checked, visible rows are printed, with rePrint set.
			Dictionary<int, List<int>> logistics2Stockout2Map = GetPrintStockoutMap(false);
            PrintOrders(logistics2Stockout2Map, true);
        }

        private Dictionary<int, List<int>> GetPrintStockoutMap(bool isAll)
        {
			// Groups the shown orders by logistics id, all rows or only checked visible ones.
			// Example: stockouts 101 and 103 on logistics 3 and 102 on logistics 5 give {3: [101,
			// 103], 5: [102]}. An empty result throws AlertException.
			Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();

			tradeList.ForEach((trade) =>
			{
				int stockoutId = trade.RecId();
				int logisticsId = trade.GetData("logistics_id", 0);

				List<int> tmpStockoutIds;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    tmpStockoutIds = new List<int>();
					logistics2Stockout2Map.Add(logisticsId, tmpStockoutIds);
                }
                else
                {
					tmpStockoutIds = logistics2Stockout2Map[logisticsId];
                }

				tmpStockoutIds.Add(stockoutId);
			}, isAll ? "tr:not(.header)" : "tr:checked:not([hidden]):not(.header)");

			if(logistics2Stockout2Map.Count == 0)
			    throw new AlertException("无打印订单");

			return logistics2Stockout2Map;
        }

        [Click("#btn_print_tags_more,#btn_print_tags")]
        void OnPrintTagsTemplate()
        {
            DoModal("StockSalesPrintTagsTemplateWindow");
        }

        bool PrintOrders(Dictionary<int, List<int>> logistics2Stockout2Map, bool rePrint, string taskTitle = "")
        {
            try
            {
				// Prints each logistics group with one call; any message returned is shown and
				// marks the run failed. Returns true only if every group printed without a
				// message; an exception is shown and gives false.
				bool isSendToPackFail = false;
				foreach (var logisticsId2StockoutIds in logistics2Stockout2Map)
				{
					int logisticsId = logisticsId2StockoutIds.Key;
					List<int> tmpStockoutIds = logisticsId2StockoutIds.Value;

                    string msg = BatchPrintUtils.PrintOrders(this, printContext, rePrint, 1, 
						new BatchPrintUtils.SomeStockoutAdapter(tmpStockoutIds, logisticsId, tradeList),
                        ignoreSendbill: false, showUi: true, taskTitle: taskTitle);
                    if (msg != null)
                    {
						ShowMsg(msg, false);
						isSendToPackFail = true;
                    }
				}

                // After a clean print, a fully examined batch is finished, except for a reloaded
                // one.
                if (examOrderNum == totalOrderNum && totalOrderNum != 0 && !reload && !isSendToPackFail)
                {
                    FinishBatch();
                }

				return !isSendToPackFail;
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString(), false);
            }

            return false;
        }

        void OnLocalPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
        {
            // Loads the template once, then prints every row after row 0, which is skipped as the
            // header, num times each.
            PrintTemplate printTemplate = PrintTemplate.Load(selectedPrintTemplate, selectedPrinter, false, false);

            int count = goodsList.ChildrenCount;
            for (int i = 1; i < count; i++)
            {
                Element child = goodsList.Child(i);

                if (isAutoPrint && autoPrintTags)
                {
                    // A mask with the bit 64 set skips the tag when printing automatically.
                    // Manual printing prints every row.
                    if ((child.GetData("wms_process_mask", 0) & NO_AUTO_PRINT_TAG) != 0)
                        // 根据商品的派发属性判断是否需要在验货时自动打印吊牌
                        continue;
                }

                int num = child.Field("num").IntegerValue;

                // getPrintData yields one dictionary per row, so the inner loop prints that row's
                // data.
                IList printData = getPrintData(child);

                var printDataList = PrintHelper.ListMapToPrintData(printData, null);
                foreach (PrintData data in printDataList)
                {
                    PrintTemplate.SimplePrint(printTemplate, "吊牌", data, num, string.Empty);
                }
            }
        }

        IList getPrintData(Element tempChild)
        {
            // Copies a fixed set of fields from the row into one dictionary of strings inside a
            // one-element list; these keys are the names the tag template gets.
            var list = new List<Dictionary<string, object>>();
            Dictionary<string, object> comp = new Dictionary<string, object>();
            comp.Add("shop_name", tempChild.Field("shop_name").StringValue);
            comp.Add("goods_name", tempChild.Field("goods_name").StringValue);
            comp.Add("short_name", tempChild.Field("short_name").StringValue);
            comp.Add("spec_name", tempChild.Field("spec_name").StringValue);
            comp.Add("goods_no", tempChild.Field("goods_no").StringValue);
            comp.Add("spec_code", tempChild.Field("spec_code").StringValue);
            comp.Add("spec_no", tempChild.Field("spec_no").StringValue);
            comp.Add("num", tempChild.Field("num").StringValue);
            comp.Add("provider_name", tempChild.Field("provider_name").StringValue);
            comp.Add("address", tempChild.Field("address").StringValue);
            comp.Add("provider_no", tempChild.Field("provider_no").StringValue);
            comp.Add("class_id", tempChild.Field("class_id").StringValue);
            comp.Add("brand_id", tempChild.Field("brand_id").StringValue);
            comp.Add("retail_price", tempChild.Field("retail_price").StringValue);
            comp.Add("market_price", tempChild.Field("market_price").StringValue);
            comp.Add("barcode", tempChild.Field("barcode").StringValue);
            comp.Add("cat_string", tempChild.Field("cat_string").StringValue);
            comp.Add("washing_label", tempChild.Field("washing_label").StringValue);
            comp.Add("prop1", tempChild.Field("prop1").StringValue);
            comp.Add("prop2", tempChild.Field("prop2").StringValue);
            comp.Add("prop3", tempChild.Field("prop3").StringValue);
            comp.Add("prop4", tempChild.Field("prop4").StringValue);
            comp.Add("prop5", tempChild.Field("prop5").StringValue);
            comp.Add("prop6", tempChild.Field("prop6").StringValue);
            comp.Add("p1", tempChild.Field("p1").StringValue);
            comp.Add("p2", tempChild.Field("p2").StringValue);
            comp.Add("p3", tempChild.Field("p3").StringValue);
            comp.Add("p4", tempChild.Field("p4").StringValue);
            comp.Add("p5", tempChild.Field("p5").StringValue);
            comp.Add("p6", tempChild.Field("p6").StringValue);
            comp.Add("src_tid", tempChild.Field("src_tid").StringValue);
            comp.Add("position_no", tempChild.Field("position_no").StringValue);
            list.Add(comp);
            return list;
        }
        void PrintTags(List<Object> Ids, int shopId, bool isAutoPrint = false)
        {
            // Loads tag details for the given stockout ids; fewer than 2 children means no data
            // row after the header.
            Element goodsList = Q("#goods_list");
            goodsList.DbBind2("wms.stockout.Sales.queryTagsPrintDetail", this.goodsCustHeaders, Ids, SELECT_BY_STOCKOUT_ID);
            if (goodsList.ChildrenCount < 2)
            {
                ShowMsg("吊牌打印失败", false);
                return;
            }
            string selectedPrinter = LDB.Cfg.Get("cfg_print_tags_printer", string.Empty);
            if (selectedPrinter == string.Empty)
            {
                ShowMsg("请选择吊牌打印机！", false);
                return;
            }
            // Engine and template are per shop: for shop 7 with engine 1 the template key is
            // print_temp_tags_1_7. Engine 0 prints through BarTender, any other value locally.
            int selectedPrinterEngine = LDB.Cfg.Get("print_type_" + shopId).ToInteger();
            int selectedPrintTemplate = LDB.Cfg.Get("print_temp_tags_" + selectedPrinterEngine + "_" + shopId).ToInteger();

            if (selectedPrintTemplate == 0)
            {
                ShowMsg("请选择吊牌打印模板！", false);
                return;
            }

            if (selectedPrinterEngine == 0)
            {
                OnBarTenderPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);
            }
            else
            {
                OnLocalPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);
            }
        }

        void OnBarTenderPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
        {
            // Gets the BarTender application object; a null result stops tag printing with a
            // message.
            dynamic bApp = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
            if (bApp == null)
            {
                ShowMsg("请打开BarTender条码打印软件！", false);
                return;
            }
            dynamic bForms, bFormat;
            try
            {
                bForms = bApp.Formats;
                bFormat = bForms.GetFormat(selectedPrintTemplate);
                dynamic bPrintSetup = bFormat.PrintSetup;
                bPrintSetup.Printer = selectedPrinter;
                //不使用数据库打印，打印机打印快，减少墨条的消耗，提高打印速度
                bFormat.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowMsg("BarTender调用失败！", false);
                return;
            }
            // Header cell texts are the named substrings; each data cell is set under the header
            // at the same index, and cells that fail to set are skipped.
            Element headerRow = goodsList.Child(0);
            List<string> fieldTitles = new List<string>();
            for (int i = 0; i < headerRow.ChildrenCount; i++)
            {
                string fieldName = headerRow.Child(i).Text;
                fieldTitles.Add(fieldName);
            }

            int count = goodsList.ChildrenCount;
            for (int i = 1; i < count; i++)
            {
                Element child = goodsList.Child(i);

                if (isAutoPrint && autoPrintTags)
                {
                    if ((child.GetData("wms_process_mask", 0) & NO_AUTO_PRINT_TAG) != 0)
                        // 根据商品的派发属性判断是否需要在验货时自动打印吊牌
                        continue;
                }

                int pickNum = child.Field("num").Value.ToInteger();

                // Rows with num below 1 are skipped; otherwise num identical copies print, and the
                // first print failure stops the loop.
                if (pickNum < 1) { continue; }

                for (int j = 0; j < child.ChildrenCount; j++)
                {
                    string value = child.Child(j).Text;
                    try
                    {
                        bFormat.SetNamedSubStringValue(fieldTitles[j], value);
                    }
                    catch (Exception) { }
                }

                ControlUtils.AddCateJson(child, bFormat, "cat_json", "类目", "类目属性值");

                try
                {
                    bFormat.IdenticalCopiesOfLabel = pickNum;
                    bFormat.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowMsg("BarTender调用失败！", false);
                    break;
                }
            }
        }

        /// <summary>
        /// Writes to the message line, blue for success and red otherwise.
        /// </summary>
        void ShowMsg(string msg, bool success)
        {
            if (success)
            {
                Q("#txt_error").SetValue(msg).SetStyleAttr("color", "blue");
            }
            else
            {
                Q("#txt_error").SetValue(msg).SetStyleAttr("color", "red");
            }
        }

        [EditValueChanged("#batch_size")]
        void OnBatchSizeChange(Element e)
        {
            // Clamps to 1..500, so 0 becomes 1 and 750 becomes 500, then writes the value back and
            // moves the caret to the end.
            batchSize = e.IntegerValue;
            if (batchSize < 1) { batchSize = 1; }
            else if (batchSize > 500) { batchSize = 500; }
            e.Value = batchSize;
            int length = e.StringValue.Length;
            e.Xcall("setSelection", length, length);
        }

        [SelectChanged("#packager_list")]
        void OnPackagerChanged()
        {
            // Switching from one packager to another needs confirmation with short names fetched
            // by id, and pkgInfo is keyed by the id as a string. Cancel restores the old choice;
            // accepting stores the new id and announces it by voice.
            HashSet<int> empIds = new HashSet<int>();
            int curPackagerId = Q("#packager_list").IntegerValue;
            if (curPackagerId > 0)
            {
                empIds.Add(curPackagerId);
                if (packagerId > 0)
                {
                    empIds.Add(packagerId);
                }
                IDictionary<String, Object> pkgInfo = (IDictionary<String, Object>)DB.Call("setting.Employee.getShortNameByEmpId", empIds);
                if (packagerId > 0 && !Confirm("是否把打包员从 " + pkgInfo["" + packagerId] + " 修改成 " + pkgInfo["" + curPackagerId] + " ？", MSG_TITLE))
                {
                    Q("#packager_list").SetValue(packagerId);
                }
                else
                {
                    packagerId = curPackagerId;
                    string speakStr = "打包员" + pkgInfo["" + curPackagerId] + "登录成功";
                    playVoice(speakStr);
                }
            }
            else
            {
                // Clearing the choice stores the value as is, with no confirmation.
                packagerId = curPackagerId;
            }
        }

        /// <summary>
        /// TTS engine created on first use by playVoice or the voice settings at rate
        /// voiceSpeakRate, and disposed on unload.
        /// </summary>
        LorreZo.Service.TTS tts;
        int voiceSpeakRate;
        void playVoice(String speakStr)
        {
            try
            {
                // Any failure while creating the engine or speaking ends in an alert instead of an
                // exception.
                if (tts == null)
                {
                    tts = new LorreZo.Service.TTS();
                    tts.SetRate(voiceSpeakRate);
                }
                tts.Speak(speakStr);
            }
            catch
            {
                Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, MSG_TITLE);
            }
        }

        [Click("#btn_voice_setting")]
        void OnClickVoiceSetting()
        {
            // After OK, the new rate goes to the engine, creating it if needed.
            if (DoModal<CheckVoiceSettingWindow, bool>() == IDOK)
            {
                voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);
                try
                {
                    if (tts == null)
                    {
                        tts = new LorreZo.Service.TTS();
                    }
                    tts.SetRate(voiceSpeakRate);
                }
                catch
                {
                    Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, MSG_TITLE);
                }
            }
        }

        //双击‘爆款余量’刷新按钮进入编辑状态
        [MouseDblClick("#bk_allowance_btn")]
        void OnDbClickBKAllowance()
        {
            // Makes the allowance box editable; OnClickCenterDiv locks it again once the value
            // passes.
            Q("#bk_allowance_num").RemoveAttr("readonly");
            Q("#bk_allowance_num").SetStyleAttr("background-color", "#FFFFFF");
            Q("#bk_allowance_num").SetState(STATE_FOCUS);
        }
        //爆款余量弹开编辑框事件
        [MouseDown("#center_div")]
        bool OnClickCenterDiv()
        {
            // Checks a hand-edited BK allowance; outside BK batches it always passes. Example: 10
            // with 8 unexamined is refused, since the allowance may not exceed the unexamined
            // count.
            if (bkTiedSellId == 0)
            {
                return true;
            }
            var bkAllowanceNum = Q("#bk_allowance_num").GetValue();
            if (bkAllowanceNum == null || bkAllowanceNum.ToString().Trim() == string.Empty)
            {
                Alert("请填写爆款余量", false, MSG_TITLE);
                return false;
            }
            if (bkAllowanceNum.ToInteger() > Q("[field='not_examine']").GetText().ToInteger())
            {
                Alert("爆款余量不能大于未验货单据数量", false, MSG_TITLE);
                return false;
            }
            Q("#bk_allowance_num").SetAttr("readonly", true);
            Q("#bk_allowance_num").SetStyleAttr("background-color", "#EEEEEE");
            return true;
        }
        #endregion

        #region 绑定包装

        [Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            // Handles a package barcode scanned after goods matching, only in package mode.
            if (scanPackagerAfterExamin)
            {
                String scanStr = Q("#edt_barcode").StringValue;
                if (scanStr.Length == 0)
                {
                    Alert("请扫描包装条码", false, MSG_TITLE);
                    Q("#edt_barcode").SetValue(String.Empty, true).SetState(STATE_FOCUS);
                    if (enableAudio && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                    GoodsBriefInfo packageInfo = GoodsFacade.GetPackageBriefInfoByBarcode(this, scanStr, true);
                    if (packageInfo == null)//第二次扫描可能是包装条码(此时扫描时已经验货完成)，也可能只是其他货品扫描(此时不再使用最后一次包装条码)
                    {
                        ShowMsg("无效包装", false);
                        Q("#edt_barcode").SetValue(String.Empty, true).SetState(STATE_FOCUS);
                        if (enableAudio && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                    else
                    {
                        // orderPackageId 0 or -1 accepts any package; otherwise the scan must
                        // equal lastPackageId. Example: server package 12 sets both fields to 12,
                        // so scanning 12 passes; scanning 15 stores 15 and asks for a rescan, and
                        // a second 15 is accepted. INVALID_PACKAGE_ID also takes this rescan path.
                        if (orderPackageId <= 0 && orderPackageId >= -1) //验货成功时涉及到的包装已经设置好指定包装，但0和-1表示不需要指定包装
                        {
                            orderPackageId = packageInfo.TargetId; //扫描验货时，不做处理，当扫描使用包装条码是，则进一步的判断逻辑
                        }
                        else if (lastPackageId == packageInfo.TargetId) //通过再次扫描进行二次确认后用等价于条码的指定包装来完成验货
                        {
                            orderPackageId = packageInfo.TargetId;
                        }
                        else
                        {
                            lastPackageId = packageInfo.TargetId; //第一次使用了扩展包装，需要进行二次确认
                            Q("#edt_barcode").SetValue(String.Empty, true).SetState(STATE_FOCUS);
                            ShowMsg("当前选择包装为非指定包装，请重复扫描该包装以确认使用该包装", false);
                            if (enableAudio && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                    }

                    // Once accepted, the package is shown and examination with package
                    // registration runs.
                    lastPackageId = orderPackageId;
                    Q("[field='package_id']").SetValue(orderPackageId);
                    Q("#edt_barcode").SetValue(String.Empty, true);
                    Q("#edt_scan_no").SetValue(String.Empty, true).SetState(STATE_FOCUS);
                    examineAndRegisterPackage();
            }
        }

        private void examineAndRegisterPackage()
        {
            // Examines the matched orders on the server with the chosen package and packager, then
            // updates list, counts, label check, video and printing as the direct path in
            // ScanGoodsNo does.
            if (!checkHasPickOrder("当前无波次", false)) { return; }
            if (stockoutIds == null || stockoutIds.Count < 1)
            {
                ShowMsg("无匹配单据！", false);
                return;
            }
            
            packagerId = Q("#packager_list").IntegerValue;
            if (registerPackager && packagerId <= 0)
            {
                ShowMsg("已勾选登记打包员，打包员不能为空", false);
                return;
            }
            IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.examineAndRegisterSingleGoodsInPickOrder", pickOrderId, stockoutIds, orderPackageId, packagerId, null, immediateConsign);
            IList errorList = (IList)row["error_list"];
            int stockoutIdNum = ((IList)row["stockout_ids"]).Count;

            // When no ids come back, the list is cleared and the row check below throws.
            if (stockoutIdNum > 0)
            {
                stockoutIds = (IList)row["stockout_ids"];

                // 展示出库单信息（按扫描顺序展示订单）
                tradeList.DbBind("wms.stockout.Sales.examineSingleGoodsOrderInfoWithPic", stockoutIds, pickOrderId);

                var tradeIds = new List<int>();
                tradeList.ForEach((trade) =>
                {
                    tradeIds.Add(trade.GetData("trade_id", 0));
                }, "tr:not(.header)");

                CheckCustomerLabel(tradeIds);

                if (videoHelper != null && isRecordVideo && isRecordVideoRight)
                {
                    if (tradeList != null && tradeList.Length == 2)
                    {
                        var row1 = tradeList[1];
                        string subtitleShow = string.Empty;
                        if (videoHelper.GetIsOpenSubtitleShow())
                        {
                            if (videoHelper.SubtitleShowTypeContains("0"))
                                subtitleShow = subtitleShow + "&" + row1.Field("barcode").StringValue;
                            if (videoHelper.SubtitleShowTypeContains("1"))
                                subtitleShow = subtitleShow + "&" + row1.Field("spec_no").StringValue;
                            if (videoHelper.SubtitleShowTypeContains("2"))
                                subtitleShow = subtitleShow + "&" + row1.Field("goods_name").StringValue;
                        }

                        videoHelper.RecordVideo(row1.RecId(), () =>
                        {
                            ShowMsg("视频录制失败", false);
                        }, subtitleShow, "一单一货验货", string.Empty);
                    }
                }
            }
            else
            {
                tradeList.ListViewClear();
            }

            int successCount = tradeList.RowCount();
            if (successCount == 0)
            {
                throw new AlertException("订单发生错误");
            }
            if (successCount != stockoutIds.Count)
            {
                throw new AlertException("订单异常");
            }


            examOrderNum += successCount;
            numsToShow["examined_num"] = successCount + (int)numsToShow["examined_num"];
            numsToShow["not_examine"] = (int)numsToShow["total_num"] - (int)numsToShow["examined_num"];
            numsToShow["examine_goods_num"] = successCount;
            numPanel.Bind(numsToShow);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "验货失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "出库单" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            else
            {
                // Without errors, the scan type returns to goods for the next item.
                controlList.SetValue(CONTROL_LIST_GOODS);
            }


            if (enableAudio && audio != null)
            {
                audio.Play("s");
            }

            // 自动打印
            bool needPrint = false;
            String logisticsNo = string.Empty;
            String tradeNo = string.Empty;
            int logisticsId = 0;

            // The print map covers every shown row.
            Dictionary<int, List<int>> logistics2Stockout2Map = GetPrintStockoutMap(true);

            if (executePrint)
            {
                needPrint = true;
                logisticsNo = tradeList.Q("tr:not(.header) [field=logistics_no]").StringValue;
                if (tradeList.Q("tr:not(.header) [field=trade_no]") != null)
                {
                    tradeNo = tradeList.Q("tr:not(.header) [field=trade_no]").StringValue;
                }
                else
                {
                    tradeNo = tradeList.Q("tr:not(.header) [field=src_order_no]").StringValue;
                }
                logisticsId = tradeList.Q("tr:not(.header)").GetData("logistics_id", 0);
                logistics2Stockout2Map = GetPrintStockoutMap(true);
            }
            else
            {
                editScanNo.SetState(0, STATE_DISABLED).SetState(STATE_FOCUS);
                if (packLoopAudio && useAutoBaler && audio != null)
                    audio.Pause();
            }

            if (examOrderNum == totalOrderNum && totalOrderNum != 0)
            {
                FinishBatch();
            }

            if (autoPrintTags)
            {
                foreach (Element child in tradeList.Rows())
                {
                    int stockoutId = child.RecId();
                    int shopId = child.GetData("shop_id", 0);
                    PrintTags(new List<object> { stockoutId }, shopId, true);
                }
            }

            if (needPrint)
            {
                // lastBarcode is copied before it is cleared below, so the deferred baler message
                // still carries the goods barcode.
                string sentBarcode = lastBarcode;
                SetTimeout(() =>
                {
                    try
                    {
                        if (firstSendAutoBaler)
                        {
                            returnTrue(sentBarcode, logisticsNo, tradeNo, logisticsId);
                        }

                        bool isSendToPackFail = PrintOrders(logistics2Stockout2Map, false, logisticsNo);

                        if (isSendToPackFail && !firstSendAutoBaler)
                        {
                            returnTrue(sentBarcode, logisticsNo, tradeNo, logisticsId);
                        }
                    }
                    finally
                    {
                        editScanNo.SetState(0, STATE_DISABLED).SetState(STATE_FOCUS); // enable scan control
                        if (packLoopAudio && useAutoBaler)
                            audio.Pause(); // pause loop play music
                    }
                }, 1);
            }

            // Pending package state and matched ids are cleared so the next goods scan starts
            // fresh.
            lastPackageId = INVALID_PACKAGE_ID;
            lastBarcode = string.Empty;
            stockoutIds.Clear();
        }

        [SelectChanged("[field='package_id']")]
        private void OnSelectChangePackage(Element e)
        {
            // Choosing a package completes examination. A choice that differs from a positive
            // assigned package needs confirmation, and cancel restores the assigned one; with no
            // open batch nothing happens.
            if (!checkHasPickOrder()) { return; }

            if (orderPackageId > 0 && orderPackageId != e.IntegerValue)
            {
                if (!Confirm("所选包装与单据包装不一致，是否要使用所选包装完成验货？", MSG_TITLE))
                {
                    Q("[field='package_id']").SetValue(orderPackageId);
                    if (enableAudio && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else
                {
                    orderPackageId = e.IntegerValue;//二次确认后使用改变的包装继续
                }
            }
            orderPackageId = e.IntegerValue;
            lastPackageId = orderPackageId;
            examineAndRegisterPackage();
        }

        [MouseClick("#close_video")]
        private void SetVideoMix()
        {
            if (videoHelper != null)
            {
                // Shrinks the video view and returns focus to the scan box.
                videoHelper.SetVideoMix("1%", string.Empty, string.Empty, "75px");
            }
            Q("#edt_scan_no").SetState(STATE_FOCUS);
        }

        [MouseClick("#max_video")]
        private void SetVideoMax()
        {
            if (videoHelper == null) { return; }
            videoHelper.SetVideoMax();
        }
        #endregion
    }
}
