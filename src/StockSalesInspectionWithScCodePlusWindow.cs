/*
 * Sets up the stock-out inspection window: it reads permission checks, a batch of shared settings
 * and per-machine settings, then decides which inspection mode applies and which controls are
 * shown, hidden, disabled or selected. OnLoad reads the shared batch first, because
 * LoadLocalConfiguration depends on isScOpen and hasSplitAndExamineRight. The later code in
 * OnLoad, in turn, reads IdenticalExamine and autoReadEscale, which LoadLocalConfiguration sets.
 * Video recording, the electronic scale, goods labels and the decrypted receiver view are wired up
 * from the same flags. OnWindowClosing stops the video, and OnUnload releases the audio,
 * templates, speech and error window.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_inspection_with_sc_code_plus.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768, Title = "出库验货(唯一码)")]
    internal partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object>
    {
        /// <summary>
        /// Stays empty unless stockout_open_universal_barcode is on; the configured value is
        /// trimmed before it is stored.
        /// </summary>
        private string universalBarcode = string.Empty;
        /// <summary>
        /// This and the five remote numbers below keep their empty default unless
        /// stockout_open_remote_picking is enabled when OnLoad runs.
        /// </summary>
        private string pickerRemoteNo = string.Empty;
        private string tradeRemoteNo = string.Empty;
        private string scanRemoteNo = string.Empty;
        private string hangRemoteNo = string.Empty;
        private string pickErrorRemoteNo = string.Empty;
        private string packageIdRemoteNo = string.Empty;
        private int stockoutId; // 订单id
        private int prevStockoutId;
        private int warehouseId;
        private int shopId;
        private int logisticsPrintStatus = -1;
        private int packageId = -1;
        private int pickerId;
        private int curSpecId;
        /// <summary>
        /// Set to null in LoadLocalConfiguration when operate-table registration is off, so a
        /// non-null value implies that registration was enabled.
        /// </summary>
        private string operateTableName;
        private string pickerEmployeeNo = string.Empty;
        private int logisticsId;
        private bool openRemotePicking; //远程拣货
        private bool examineRegPicker; // 验货是否绑定拣货人
        private bool forbidAutoSelectGoods; // 条码验货禁止自动选择商品
        private bool autoSelectOneGoods; //条码验货自动选择单独一个货品
        List<int> specIdArr = new List<int>();
        List<int> suiteIdArr = new List<int>();
        private CommonUtil.WaveOut audio;
        Dictionary<int, List<string>> snMap = new Dictionary<int, List<string>>();

        /// <summary>
        /// Cleared in OnUnload when the window is torn down.
        /// </summary>
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        bool openGoodsSequence;
        /// <summary>
        /// Forced to false without the fast-examine right, and also when picklist inspection or
        /// unique-code inspection takes over in LoadLocalConfiguration.
        /// </summary>
        bool fastExamine; // 快速验货
        /// <summary>
        /// The CONTROL_LIST_* values match option values in #control_list; LoadLocalConfiguration
        /// hides options and selects the starting one by these numbers.
        /// </summary>
        private const int CONTROL_LIST_PICKER = 1;
        private const int CONTROL_LIST_TRADE_NO = 2;
        private const int CONTROL_LIST_GOODS = 3;
        private const int CONTROL_LIST_WEAK_SN = 4;
        private const int CONTROL_LIST_PICKORDERNO_OR_CARTNO = 5;
        /// <summary>
        /// Decides which input gets focus after load: #edt_operate_table when true, #edt_scan_no
        /// otherwise.
        /// </summary>
        private bool operateTable;
        /// <summary>
        /// Integer setting read with a default of 0.
        /// </summary>
        private int examineSnTrim;
        private const int CONTROL_LIST_WALL_NO = 6; // 墙位号
        private bool registerPackage;
        public string logisticsNo = string.Empty;
        bool isScanPackage;
        bool scanPackagerAfterExamin;
        int tradeCount;
        /// <summary>
        /// Ends up true only when sc_open is on, the per-machine stockout_inspection_use_sc_code
        /// flag is set, and picklist inspection is off.
        /// </summary>
        bool useScCode;
        List<string> allScCodeList = new List<string> ();
        Dictionary<string, int> allScCode2Spec = new Dictionary<string, int>();
        List<string> scanScCodeList = new List<string>();
        private const int SCAN_TYPE_NONE = 0;
        private const int SCAN_TYPE_SCAN = 1;
        private const int SCAN_TYPE_MAN = 2;
        private const int SCAN_TYPE_FAST = 3;
        private const int SCAN_TYPE_DISUSE = 4;
        /// <summary>
        /// Keyed by attr_key and filled once by loadAllGoodsLabels.
        /// </summary>
        private IDictionary<long, string> allGoodsLabels = new Dictionary<long, string>();
        private const int NO_AUTO_PRINT_TAG = 64;
        private const int SCAN_TYPE_PIC = 5;
        private Dictionary<string, string> goodsCustHeaders;
        private const int TYPE_STOCK_OUT = 2;
        /// <summary>
        /// Obtained by the key "sales_inspection" in OnLoad.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        bool suiteInfo;
        /// <summary>
        /// Can only stay true when the user holds the stock_print_tags_print right.
        /// </summary>
        bool autoPrintTags;
        bool openVoicePrompt;
        private List<string> speakInfo = new List<string>();
        /// <summary>
        /// Disposed in OnUnload when it is non-null.
        /// </summary>
        private LorreZo.Service.TTS tts;
        private int voiceSpeakRate;
        /// <summary>
        /// Controls whether the #weigh panel is shown and whether OnLoad connects to the electronic
        /// scale.
        /// </summary>
        private bool IdenticalExamine;
        bool autoPickErr;
        /// <summary>
        /// Ended with result 1 and set to null in OnUnload.
        /// </summary>
        ErrorListWindow errorWin;
        private int lastPackageId = 0;
        /// <summary>
        /// Assigned in OnLoad before LoadLocalConfiguration runs, because that method selects and
        /// hides its options.
        /// </summary>
        private Element controlList;
        private bool isRecordVideo; // 是否开启录屏
        private bool isRecordVideoRight; // 是否有录屏权限
        /// <summary>
        /// Created only by LoadVideo, which runs only when recording is enabled and the right is
        /// held; the members that use it check for null first.
        /// </summary>
        private CommonUtil.IVideo video;
        /// <summary>
        /// 0 and 1 each choose a preview element in LoadVideo; any other value leaves previewArea
        /// unassigned.
        /// </summary>
        private int videoRecordPlan;
        private Htmlayout.Element previewArea;
        /// <summary>
        /// Used instead of stockoutId as the recorded order id when fastExamine is on.
        /// </summary>
        private int videoStockoutId;
        private bool autoEditable;
        private bool isExamAlert;
        private bool isOpenSubtitleShow;
        /// <summary>
        /// Row number passed to SetSubTitle, fetched from the server in LoadVideo.
        /// </summary>
        private int subtitleRow;
        private decimal weight;
        private bool isHangUp;
        private bool isStartExamine;
        private int lastPickOrderId = 0;
        private bool isChecked;
        /// <summary>
        /// Read in OnLoad before LoadLocalConfiguration, which turns useScCode off whenever this is
        /// false.
        /// </summary>
        private bool isScOpen;
        List<int> stockoutIdList = new List<int> ();
        private bool isScCode;
        private bool reuseLogisticsNo;
        /// <summary>
        /// Read first in OnLoad because LoadLocalConfiguration uses it to show or hide
        /// #btn_split_and_examine.
        /// </summary>
        private bool hasSplitAndExamineRight;

        protected override void OnLoad()
        {
            // Must be set before LoadLocalConfiguration runs further down, which reads it in every
            // mode branch.
            hasSplitAndExamineRight = ModelUtils.HasRight("stock_salesout_check_out_check_split_and_examine");
            // Without the checkbox right, the per-machine flag is stored as false.
            // LoadLocalConfiguration then finds stockout_exam_nocheck false and puts an empty
            // nocheck attribute on body.
            if (!ModelUtils.HasRight("stock_salesout_check_out_check_checkbox"))
            {
                LDB.Cfg.Set("stockout_exam_nocheck", false);
            }
            if (!ModelUtils.HasRight("stock_salesout_check_out_check_show_barcode"))
            {
                LDB.Cfg.Set("stockout_exam_nobarcode", false);
            }
            // Goods property names are loaded first, and spec property names are then merged into
            // the same dictionary under the "p" prefix.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p");
            controlList = Q("#control_list");
            // All shared settings are fetched in one batch, and each read below passes its own
            // default value.
            var data = DB.Cfg.GetBatch("stockout_examine_barcode_forbid_auto_select_goods", "stockout_open_universal_barcode",
                "stockout_universal_barcode", "stockout_open_remote_picking", "stockout_picker_no", "stockout_trade_no",
                "stockout_scan_no", "stockout_hang", "stockout_pick_error"
                , "stockout_package_id", "stockout_examine_register_picker", "stockout_examine_auto_pick_err",
                "stockout_examine_checknum_editable", "stockout_examine_alert", "stockout_examine_sn_trim","stockout_examine_barcode_auto_select_one_goods",
                "stockout_reuse_logistics_no", "sys_video_ext_open", "sc_open", "open_other_subtitle_show",
                "open_other_subtitle_show_type");
            reuseLogisticsNo = data.GetValue<string, object>("stockout_reuse_logistics_no", false).ToBool();
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_inspection");
            // Must be read before LoadLocalConfiguration, which resets useScCode whenever sc_open
            // is off.
            isScOpen = data.GetValue<string, object>("sc_open", false).ToBool();
            //如果开启了sc_code， 必须为实际验货
            if (!isScOpen)
            {
                Q("#stockout_inspection_use_sc_code").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#stockout_inspection_use_sc_code").SetStyleAttr("display", "block");
                // Clears the no-check flag both in the per-machine store and on the checkbox, so
                // the stored setting and the control agree.
                LDB.Cfg.Set("stockout_exam_nocheck", false);
                Q("#stockout_exam_nocheck").SetValue(false);
            }
            forbidAutoSelectGoods = data.GetValue<string, object>("stockout_examine_barcode_forbid_auto_select_goods", false).ToBool();
            autoSelectOneGoods = data.GetValue<string, object>("stockout_examine_barcode_auto_select_one_goods", false).ToBool();
            if (data.GetValue<string, object>("stockout_open_universal_barcode", false).ToBool())
            {
                // The universal barcode is only taken when the feature switch is on; otherwise the
                // field stays empty.
                universalBarcode = data.GetValue<string, object>("stockout_universal_barcode", string.Empty).ToString().Trim();
            }
            openRemotePicking = data.GetValue<string, object>("stockout_open_remote_picking", false).ToBool();
            if (openRemotePicking)
            {
                pickerRemoteNo = data.GetValue<string, object>("stockout_picker_no", string.Empty).ToString();
                tradeRemoteNo = data.GetValue<string, object>("stockout_trade_no", string.Empty).ToString();
                scanRemoteNo = data.GetValue<string, object>("stockout_scan_no", string.Empty).ToString();
                hangRemoteNo = data.GetValue<string, object>("stockout_hang", string.Empty).ToString();
                pickErrorRemoteNo = data.GetValue<string, object>("stockout_pick_error", string.Empty).ToString();
                packageIdRemoteNo = data.GetValue<string, object>("stockout_package_id", string.Empty).ToString();
            }
            examineRegPicker = data.GetValue<string, object>("stockout_examine_register_picker", false).ToBool();
            // When the picker is not required, the picker list is disabled and its option is
            // hidden. LoadLocalConfiguration can still change which option ends up selected.
            if (!examineRegPicker)
            {
                Q("#picker_list").SetState(ElementState.STATE_DISABLED);
                controlList.SetValue(CONTROL_LIST_TRADE_NO);
                controlList.Q("option[value='{0}']", CONTROL_LIST_PICKER).SetStyleAttr("display", "none");
            }
            autoPickErr = data.GetValue<string, object>("stockout_examine_auto_pick_err", false).ToBool();
            autoEditable = data.GetValue<string, object>("stockout_examine_checknum_editable", false).ToBool();
            isExamAlert = data.GetValue<string, object>("stockout_examine_alert", false).ToBool();
            // Falls back to 0 when the setting is absent.
            examineSnTrim = data.GetValue<string, object>("stockout_examine_sn_trim", 0).ToInteger();
            if (LDB.Cfg.Get("stockout_sales_examine_sn", false))
            {
                ShowSnList();
            }
            // Must run after isScOpen and hasSplitAndExamineRight are set, and before the
            // IdenticalExamine and autoReadEscale checks below, which read values this call
            // assigns.
            LoadLocalConfiguration();
            Q("#goods_list").Xcall("attach", "wms.stockout.Sales.getDetailForExamine");
            // The focus target is chosen when the 10 ms timer fires, using the operateTable value
            // set by LoadLocalConfiguration.
            Window.SetTimeout(() =>
            {
                if (operateTable)
                {
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                }
            }, 10);
            this.audio = ControlUtils.LoadStdWave(this, "sfn", false);
            this.voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);

            loadAllGoodsLabels();
            loadLDBGoodsLabels();
            isRecordVideo = data.GetValue<string, object>("sys_video_ext_open", false).ToBool();
            isRecordVideoRight = ModelUtils.HasRight("stock_salesout_check_video_record");

            // Recording needs both the shared switch and the user right; if either is missing, the
            // video panel is hidden and LoadVideo is never called, so video stays null.
            if (!isRecordVideo || !isRecordVideoRight)
            {
                Q("#video_show").SetStyleAttr("display", "none");
            }
            else
            {
                LoadVideo();
            }

            isOpenSubtitleShow = data.GetValue<string, object>("open_other_subtitle_show", false).ToBool();
            openSubtitleShowType = data.GetValue<string, object>("open_other_subtitle_show_type", string.Empty).ToString();
            if (IdenticalExamine)
            {
                Q("#weigh").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#weigh").SetStyleAttr("display", "none");
            }
            // The scale is connected only in identical inspection with automatic reading.
            // WeightChanged is registered as the callback, and the outcome is shown as an error or
            // success message.
            if (IdenticalExamine && autoReadEscale)
            {
                if (!ElectronicScale.Advise(Hwnd(), (Action<decimal>)WeightChanged))
                {
                    ShowErrorMsg("电子称链接失败", false);
                }
                else
                {
                    ShowErrorMsg("电子称链接成功", true);
                }
            }
        }
        /// <summary>
        /// Closes recording and preview before the window goes, and always allows the close.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            if (video != null)
            {
                video.CloseRecordAndPreviewVideo(false);
            }
            return true;
        }
        /// <summary>
        /// Plan 0 shows the .spv elements and previews in #dv, while plan 1 shows the .hik elements
        /// and previews in the PlaybackVideoWindow widget.
        /// </summary>
        private void LoadVideo()
        {
            video = VideoService.GetVideoInstance(this);
            videoRecordPlan = DB.Cfg.Get("sys_video_plan", 0);
            if (videoRecordPlan == 0)
            {
                A(".hik").ForEach(e => e.SetStyleAttr("display", "none"));
                A(".spv").ForEach(e => e.SetStyleAttr("display", "block"));
                previewArea = Q("#dv");
            }
            else if (videoRecordPlan == 1)
            {
                A(".hik").ForEach(e => e.SetStyleAttr("display", "block"));
                A(".spv").ForEach(e => e.SetStyleAttr("display", "none"));
                previewArea = Q("widget[wnd_class=PlaybackVideoWindow]");
            }
            // The subtitle row count comes from the server, with 0 passed as the argument.
            subtitleRow = (int)DB.Call("setting.Video.videoShowSubtitleCountGet", 0);
        }

        /// <summary>
        /// Does nothing unless subtitle display is enabled and a video instance exists.
        /// </summary>
        public void SetSubtitleVideo(string subtitle)
        {
            if (isOpenSubtitleShow)
            {
                if (video == null) return;
                video.SetSubTitle(subtitleRow, subtitle);
            }
        }
        /**
         * 新建一条记录, 返回是否新建成功
         */
        private bool NewRecord(int orderId)
        {
            // If the video service is not already working, the configuration dialog must return 1
            // (confirmed) before recording can start; any other result aborts with an alert and
            // returns false.
            if (!VideoService.VideoGetIsWorking())
            {
                int res = DoModal<VideoConfigWindow, bool>();
                if (res != 1)
                {
                    Alert("点击视频配置界面的【确定】按钮才会开始录制！");
                    return false;
                }
            }
            VideoService.PreviewVideo(Q("#dv"), 150, 100);

            string videoTmpDir = LDB.Cfg.Get("video_tmp_path", string.Empty);
            // Inserts a video row for the order and builds the record path from the temp directory
            // and the returned file_name. For example, a directory of D:\v and a file name of
            // a.mp4 give D:\v\a.mp4.
            var videoRow = DB.Call("setting.Video.insertVideo", 0, orderId) as IDictionary<string, object>;

            VideoService.VideoNewRecord(videoTmpDir + @"\" + videoRow["file_name"]);
            return true;
        }
        /// <summary>
        /// Records only when recording is enabled, the right is held and a video instance exists.
        /// The order id is videoStockoutId in fast mode and stockoutId otherwise, and the preview
        /// is fixed at 150x100.
        /// </summary>
        public void BeginRecordVideo(string remark = "")
        {
            if (isRecordVideo && isRecordVideoRight)
            {
                if (video == null) return;
                video.RecordAndPreviewVideo(new VideoParam()
                {
                    orderType = 0,
                    orderId = fastExamine ? this.videoStockoutId : this.stockoutId,
                    remark = remark
                }, new PreviewVideoParam()
                {
                    previewElement = previewArea,
                    width = 150,
                    height = 100
                });
            }
        }
        /// <summary>
        /// Escape shrinks the video preview and returns true to consume the key; every other key
        /// returns false so it passes on.
        /// </summary>
        [KeyDown("html")]
        private bool OnKeyDown(Element el, KeyArguments evt)
        {
            if (evt.KeyCode == (uint)KeyCode.VK_ESCAPE)
            {
                setVideoMix();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Docks the preview as a small 150x100 box fixed at top 45px, left 970px, swaps the close
        /// button for the maximize button, and returns focus to the scan box. It returns early when
        /// there is no video instance.
        /// </summary>
        [MouseClick("#close_video")]
        private void setVideoMix()
        {
            if (video == null) return;
            Q("#video_show").RemoveAttr("style");
            Q("#video_show").SetStyleAttr("margin-top", "0em");
            Q("#video_show").SetStyleAttr("width", "5em");
            Q("#video_show").SetStyleAttr("position", "fixed");
            Q("#video_show").SetStyleAttr("top", "45px");
            Q("#video_show").SetStyleAttr("left", "970px");
            // Plan 0 sizes #video_widget and passes the size to PreviewVideo; otherwise
            // #hk_video_widget and previewArea are resized through style attributes.
            if (videoRecordPlan == 0)
            {
                Q("#video_widget").SetStyleAttr("width", "150");
                Q("#video_widget").SetStyleAttr("height", "100");
                Q("#close_video").SetStyleAttr("display", "none");
                Q("#max_video").SetStyleAttr("display", "block");
                Q("#max_video").SetStyleAttr("margin-left", "0");
                video.PreviewVideo(new PreviewVideoParam() { previewElement = previewArea, width = 150, height = 100 });
            }
            else
            {
                Q("#hk_video_widget").SetStyleAttr("width", "150");
                Q("#hk_video_widget").SetStyleAttr("height", "100");
                Q("#close_video").SetStyleAttr("display", "none");
                Q("#max_video").SetStyleAttr("display", "block");
                Q("#max_video").SetStyleAttr("margin-left", "0");
                previewArea.SetStyleAttr("width", "150");
                previewArea.SetStyleAttr("height", "100");
                video.PreviewVideo(new PreviewVideoParam() { previewElement = previewArea });
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }
        /// <summary>
        /// Enlarges the preview to 940x520 at top 15px, left 20px, and swaps the maximize button
        /// for the close button.
        /// </summary>
        [MouseClick("#max_video")]
        private void setVideoMax()
        {
            Q("#video_show").SetStyleAttr("margin-top", "0em");
            Q("#video_show").SetStyleAttr("width", "5em");
            Q("#video_show").SetStyleAttr("position", "fixed");
            Q("#video_show").SetStyleAttr("top", "15px");
            Q("#video_show").SetStyleAttr("left", "20px");
            if (videoRecordPlan == 0)
            {
                Q("#video_widget").SetStyleAttr("width", "940");
                Q("#video_widget").SetStyleAttr("height", "520");
                Q("#close_video").SetStyleAttr("display", "block");
                Q("#close_video").SetStyleAttr("margin-left", "0");
                Q("#max_video").SetStyleAttr("display", "none");
                video.PreviewVideo(new PreviewVideoParam() { previewElement = previewArea, width = 940, height = 520 });
            }
            else
            {
                Q("#hk_video_widget").SetStyleAttr("width", "940");
                Q("#hk_video_widget").SetStyleAttr("height", "520");
                Q("#close_video").SetStyleAttr("display", "block");
                Q("#close_video").SetStyleAttr("margin-left", "0");
                Q("#max_video").SetStyleAttr("display", "none");
                previewArea.SetStyleAttr("width", "940");
                previewArea.SetStyleAttr("height", "520");
                video.PreviewVideo(new PreviewVideoParam() { previewElement = previewArea });
            }
        }
        /// <summary>
        /// Asks the server for the decrypt report type of the current stock-out. If it is positive,
        /// a settings dialog must return IDOK, and its decrypt type and expiry are used. Otherwise
        /// both stay 0 and the plain view is requested directly.
        /// </summary>
        [MouseUp("#receiver_mobile,#receiver_telno,#buyer_nick,#receiver_name,#receiver_address")]
        protected void OnShowUnFuzzlyInfo(Element e, MouseArguments evt)
        {
            DecryptSettingParam param = new DecryptSettingParam();
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", new object[] { "stockout", this.stockoutId });
            int decryptType = 0;
            int expireDate = 0;
            if (reportType > 0)
            {
                param.ReportType = reportType;
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param) != IDOK)
                {
                    return;
                }
                decryptType = param.DecryptType;
                expireDate = param.ExpireDate;
            }
            PddVirtualUtil.OnShowStockoutPlain(e, evt, this.stockoutId, 1, decryptType, expireDate);
        }
        /// <summary>
        /// Each label row supplies attr_key as a long and attr_name as a string. Dictionary.Add
        /// throws if the same attr_key arrives twice.
        /// </summary>
        private void loadAllGoodsLabels()
        {
            var allLabels = DB.Call("setting.CustomAttr.getGoodsLabelMask") as List<object>;
            foreach (IDictionary<string, object> label in allLabels)
            {
                long attrKey = label["attr_key"].ToLong();
                string attrName = (string)label["attr_name"];
                allGoodsLabels.Add(attrKey, attrName);
            }
        }
        /// <summary>
        /// The stored value is a comma-separated id list; for example, "3,7" becomes ["3","7"] and
        /// is set as the selection of #goods_label.
        /// </summary>
        private void loadLDBGoodsLabels()
        {
            string ldbLabelIds = LDB.Cfg.Get("stockout_sales_examine_labels", string.Empty);

            List<string> labelIds = new List<string>(ldbLabelIds.Split(','));

            Q("#goods_label").SetValue(labelIds);
        }
        /// <summary>
        /// Only acts when the SN checkbox reads as checked: it sets that input to false and shows
        /// #stockout_sn_list.
        /// </summary>
        private void ShowSnList()
        {
            if (this.Q("input#stockout_sales_examine_sn", true).BoolValue)
            {
                this.Q("input#stockout_sales_examine_sn").SetValue(false, true);
                Q("#stockout_sn_list").SetStyleAttr("display", "block");
            }
        }

        // 读取本机订单核实配置
        private void LoadLocalConfiguration()
        {
            // Each name whose stockout_exam_ setting is false becomes an empty attribute on body.
            // For example, stockout_exam_nopic being false adds a nopic attribute, and true adds
            // nothing.
            string[] cfgArray = { "nosortername", "nopackager", "nowarehouse", "nocustomerremark", "noreceivable", "noremark", "nocheck", "noappendremark", "nopic", "nobarcode", "noreceivername", "nobuyernick", "noreceiveraddress", "nologisticsinfo", "nopreview" };
            Element body = Q("body");
            foreach (string cfg in cfgArray)
            {
                if (!LDB.Cfg.Get("stockout_exam_" + cfg, false))
                {
                    body.SetAttr(cfg, string.Empty);
                }
            }
            // The per-machine auto-print flag is overridden to false without the print-tags right,
            // and the tag settings button follows the result.
            bool hasPrintTags = ModelUtils.HasRight("stock_print_tags_print");
            autoPrintTags = LDB.Cfg.Get("auto_print_tags", false);
            if (!hasPrintTags)
            {
                autoPrintTags = false;
            }
            if (autoPrintTags)
            {
                Q("#btn_tags_setting").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#btn_tags_setting").SetStyleAttr("display", "none");
            }
            this.openVoicePrompt = LDB.Cfg.Get("stockout_open_voice_prompt", false);
            this.openGoodsSequence = LDB.Cfg.Get("stockout_open_goods_sequence", false);
            this.operateTable = LDB.Cfg.Get("stockout_register_operate_table", false);
            this.registerPackage = LDB.Cfg.Get("stockout_register_package", false);
            this.scanPackagerAfterExamin = LDB.Cfg.Get("scan_packager_after_examin", false);
            this.useScCode = LDB.Cfg.Get("stockout_inspection_use_sc_code", false);
            this.suiteInfo = LDB.Cfg.Get("stockout_inspection_suit_info", false);
            this.IdenticalExamine = LDB.Cfg.Get("stockout_inspection_idential", false);
            // Fast inspection needs both the per-machine flag and the fast-examine right.
            bool hasSalesout = ModelUtils.HasRight("stock_salesout_check_out_check_fast_examine");
            fastExamine = LDB.Cfg.Get("stockout_fast_examine", false);
            if (!hasSalesout)
            {
                fastExamine = false;
            }
            if (fastExamine == true)
            {
                Q("#inspection_type").SetStyleAttr("display", "block");
                Q("#inspection_type").SetValue("快速验货");
            }
            else
            {
                Q("#inspection_type").SetStyleAttr("display", "none");
            }
            bool closeAccesskey = LDB.Cfg.Get("stockout_close_accesskey", false);
            // Removing accesskey from #btn_save takes away its keyboard shortcut.
            if (closeAccesskey) Q("#btn_save").RemoveAttr("accesskey");
            if (operateTable)
            {
                Q("#operate_table").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#operate_table").SetStyleAttr("display", "none");
                this.operateTableName = null;
            }
            if (registerPackage)
            {
                Q("#package").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#package").SetStyleAttr("display", "none");
            }
            // Defaults to true. The weight field is made read-only while the scale is read
            // automatically.
            this.autoReadEscale = LDB.Cfg.Get("stock_outInspect_auto_read_escale", true);
            this.Field("weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY, true);
            //sc_open一定是开启，useSccode才能生效
            if (!isScOpen)
            {
                useScCode = false;
                LDB.Cfg.Set("stockout_inspection_use_sc_code", false);
            }
            // Overwrites the field initializer (true) with the stored setting, which defaults to
            // false.
            this.examineByPicklist = LDB.Cfg.Get("stockout_examine_by_picklist", false);
            //如果选择按拣货单验货,把按照唯一码验货一类
            if (this.examineByPicklist)
            {
                // Picklist inspection takes precedence: fast, identical and unique-code modes are
                // each turned off in the field, on the checkbox and in the store, so the next load
                // starts consistent.
                if (fastExamine)
                {
                    fastExamine = false;
                    Q("#stockout_fast_examine").SetValue(false, true);
                    LDB.Cfg.Set("stockout_fast_examine", false);
                    Q("#inspection_type").SetStyleAttr("display", "none");
                }
                if (IdenticalExamine)
                {
                    IdenticalExamine = false;
                    Q("#stockout_inspection_idential").SetValue(false, true);
                    LDB.Cfg.Set("stockout_inspection_idential", false);
                    Q("#weigh").SetStyleAttr("display", "none");
                }
                if (this.useScCode)
                {
                    useScCode = false;
                    Q("#stockout_inspection_use_sc_code").SetValue(false, true);
                    LDB.Cfg.Set("stockout_inspection_use_sc_code", false);
                }
                // Picklist mode starts on the pick order / cart option and hides the trade-number
                // and wall options.
                controlList.SetValue(CONTROL_LIST_PICKORDERNO_OR_CARTNO);
                controlList.Q("option[value='{0}']", CONTROL_LIST_TRADE_NO).SetStyleAttr("display", "none");
                controlList.Q("option[value='{0}']", CONTROL_LIST_WALL_NO).SetStyleAttr("display", "none");
                Q("#chk_show_stockoutlist").SetStyleAttr("display", "block");
                Q("#stockout_list").SetStyleAttr("display", "block");
                if (hasSplitAndExamineRight)
                {
                    Q("#btn_split_and_examine").SetStyleAttr("display", "none");
                }
                Q("#wall_list").SetStyleAttr("display", "none");
            }
            else
            {
                // Unique-code mode turns off identical and fast inspection in the same three
                // places, shows the wall and trade options, hides the pick order option and starts
                // on the goods option.
                if (isScOpen && useScCode)
                {
                    if (this.examineByPicklist)
                    {
                        this.examineByPicklist = false;
                        Q("#stockout_examine_by_picklist").SetValue(this.examineByPicklist);
                        LDB.Cfg.Set("stockout_examine_by_picklist", this.examineByPicklist);
                    }
                    if (IdenticalExamine)
                    {
                        IdenticalExamine = false;
                        Q("#stockout_inspection_idential").SetValue(IdenticalExamine);
                        LDB.Cfg.Set("stockout_inspection_idential", IdenticalExamine);
                        Q("#weigh").SetStyleAttr("display", "none");
                    }
                    if (fastExamine)
                    {
                        fastExamine = false;
                        Q("#stockout_fast_examine").SetValue(false, true);
                        LDB.Cfg.Set("stockout_fast_examine", false);
                        Q("#inspection_type").SetStyleAttr("display", "none");
                    }

                    controlList.Q("option[value='{0}']", CONTROL_LIST_WALL_NO).SetStyleAttr("display", "block");
                    controlList.Q("option[value='{0}']", CONTROL_LIST_TRADE_NO).SetStyleAttr("display", "block");
                    controlList.Q("option[value='{0}']", CONTROL_LIST_PICKORDERNO_OR_CARTNO).SetStyleAttr("display", "none");
                    if (hasSplitAndExamineRight)
                    {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "block");
                    }
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "block");
                    Q("#stockout_list").SetStyleAttr("display", "block");
                    controlList.SetValue(CONTROL_LIST_GOODS);


                    Q("#wall_list").SetStyleAttr("display", "block");

                }
                else
                {
                    // Default mode starts on the trade-number option and hides the stock-out list
                    // and wall list.
                    controlList.SetValue(CONTROL_LIST_TRADE_NO);
                    controlList.Q("option[value='{0}']", CONTROL_LIST_PICKORDERNO_OR_CARTNO).SetStyleAttr("display", "none");
                    controlList.Q("option[value='{0}']", CONTROL_LIST_WALL_NO).SetStyleAttr("display", "none");
                    Q("#stockout_list").SetStyleAttr("display", "none");
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "none");
                    if (hasSplitAndExamineRight)
                    {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "block");
                    }
                    Q("#wall_list").SetStyleAttr("display", "none");

                }
            }
        }
        /// <summary>
        /// Per-session element and wall collections for the scanning workflow.
        /// </summary>
        List<Element> orderElementList = new List<Element>();
        List<Element> goodsElementList = new List<Element>();
        List<System.Collections.Generic.IDictionary<string, object>> wallElementList = new List<System.Collections.Generic.IDictionary<string, object>>();
        int lastWallId = -1;
        /// <summary>
        /// Each resource is released only if it was created; the error window is ended with result
        /// 1 and its reference cleared.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (templates != null)
            {
                templates.Clear();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        // 检查验货是否全部完成，决定是否要打印
        private bool checkPackageBeforeSubmit = true;
        /// <summary>
        /// Filled in OnLoad from open_other_subtitle_show_type.
        /// </summary>
        string openSubtitleShowType = string.Empty;
        /// <summary>
        /// Replaced in LoadLocalConfiguration by stock_outInspect_auto_read_escale, which itself
        /// defaults to true.
        /// </summary>
        bool autoReadEscale = true;
        bool examineByPicklist = true;
        string lastPickOrderOrCart = string.Empty;
        int wallId = -1;

        List<int> errorStockoutIdList = new List<int>();
        private bool isAllExamined = true;
        /// <summary>
        /// -1 is the starting value before any spec is chosen.
        /// </summary>
        int theSpecId = -1;
        /// <summary>
        /// Maps a barcode string to a count.
        /// </summary>
        Dictionary<string, int> barcode2numList = new Dictionary<string, int>();
        List<int> scCodeOrderIdList = new List<int>();
        List<IDictionary<string, object>> scCodeOrderDetailList = new List<IDictionary<string, object>>();
        /// <summary>
        /// Maps a spec id to a scanned quantity.
        /// </summary>
        Dictionary<int, int> scanedSpecAndNum = new Dictionary<int, int>();
        Dictionary<string, int> wallMap = new Dictionary<string, int>();
    }
}
