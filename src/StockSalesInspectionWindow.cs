/*
 * Runs the outbound goods inspection window. On load it reads user rights and settings, then
 * decides which input steps, serial-number list, weighing box and video panel appear, and binds
 * the goods list to its detail query. Imported serial numbers are kept per spec id in snMap and
 * forceSnMap. RefreshWeekSnGoodsNum turns them into check counts before row colours, totals and
 * the completion check are refreshed. Video needs both the subscription setting and the recording
 * right; one IVideo instance then drives recording and a preview that can be switched between
 * small and large, and it is closed when the window closes.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_inspection.html", Title = "出库验货", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Id of the outbound order under inspection. 0 means none is loaded, and the serial-number
        /// import refuses to run in that state. It is also the order id for the decrypted-info
        /// view, and for recordings when fast mode is off.
        /// </summary>
        private int stockoutId;
        private int prevStockoutId;
        private int warehouseId;
        private int shopId;
        private string operateTableName;
        private bool openRemotePicking;
        private bool examineRegPicker;
        private bool forbidAutoSelectGoods;
        private bool autoSelectOneGoods;
        private WaveOut audio;
        private bool openGoodsSequence;
        /// <summary>
        /// When set, recordings are keyed by videoStockoutId instead of stockoutId.
        /// </summary>
        private bool fastExamine;
        private bool operateTable;
        private bool registerPackage;
        private bool toScanPackage;
        private bool toScanMutilPackage;
        private bool scanPackagerAfterExamin;
        private bool scanMutilPackage;
        private bool useRecommendPackage;
        private bool isDisplayPack;
        private bool useScCode;
        private bool suiteInfo;
        private bool autoPrintTags;
        private bool openVoicePrompt;
        private bool speakVoiceAfterExamine;
        private bool autoPickErr;
        private bool autoEditable;
        private bool isExamAlert;
        private int pickerId;
        private int curSpecId;
        private int logisticsId;
        private int examineSnTrim;
        private int tradeCount;
        /// <summary>
        /// Select element whose integer value is the active input step; its values are the
        /// CONTROL_LIST_* constants below.
        /// </summary>
        private Element controlList;

        /// <summary>
        /// Step values of the control list. OnLoad hides the PICKER option and starts at TRADE_NO
        /// when picker registration is off.
        /// </summary>
        private const int CONTROL_LIST_PICKER = 1;
        private const int CONTROL_LIST_TRADE_NO = 2;
        private const int CONTROL_LIST_GOODS = 3;
        private const int CONTROL_LIST_WEAK_SN = 4;
        private const int CONTROL_LIST_PICKORDERNO_OR_CARTNO = 5;
        /// <summary>
        /// Scan type codes; the ScanType enum below gives names to three of them.
        /// </summary>
        private const int SCAN_TYPE_NONE = 0;
        private const int SCAN_TYPE_SCAN = 1;
        private const int SCAN_TYPE_MAN = 2;
        private const int SCAN_TYPE_FAST = 3;
        private const int SCAN_TYPE_DISUSE = 4;
        private const int NO_AUTO_PRINT_TAG = 64;
        private const int SCAN_TYPE_PIC = 5;
        // The control list's steps under the names the submit and pick-error code uses; the
        // package frame is no step of this list.
        private static class TAG
        {
            public const int TakePickingOrder = CONTROL_LIST_PICKER;
            public const int ExaminePickList = CONTROL_LIST_TRADE_NO;
            public const int RegPickOrder = CONTROL_LIST_GOODS;
            public const int ExaminePickListList = CONTROL_LIST_PICKORDERNO_OR_CARTNO;
            public const int ScanPackageFrame = 6;
        }
        // The scan types a submitted row carries when it was not changed by hand.
        private enum ScanType
        {
            Universal = SCAN_TYPE_SCAN,
            UniversalNotUniCode = SCAN_TYPE_FAST,
            IgnoreCheck = SCAN_TYPE_DISUSE,
        }

        /// <summary>
        /// Stays empty unless the universal-barcode switch is on; it then holds the trimmed
        /// configured code.
        /// </summary>
        private string universalBarcode = string.Empty;        //万能条码
        /// <summary>
        /// These six remote input numbers are filled only when remote picking is enabled; otherwise
        /// they all stay empty.
        /// </summary>
        private string pickerRemoteNo = string.Empty;            //获取拣货员工号控件输入信息
        private string tradeRemoteNo = string.Empty;                //获取订单号控件输入信息
        private string scanRemoteNo = string.Empty;                //获取扫描号控件输入信息
        private string hangRemoteNo = string.Empty;                //获取挂起控件输入信息
        private string pickErrorRemoteNo = string.Empty;   //获取拣货异常控件输入信息
        private string packageIdRemoteNo = string.Empty;  //获取包裹条码控件输入信息
        private int logisticsPrintStatus = -1;                  //物流单打印状态
        private int packageId = -1;    //包裹条码
        private string pickerEmployeeNo = string.Empty;     // 拣货员工号
        private List<int> specIdArr = new List<int>();
        private List<int> suiteIdArr = new List<int>();
        /// <summary>
        /// Serial numbers per spec id. RefreshWeekSnGoodsNum turns the length of each list into
        /// that spec's check count.
        /// </summary>
        private Dictionary<int, List<string>> snMap = new Dictionary<int, List<string>>();
        /// <summary>
        /// Serial numbers accepted through the force button of the import error list, keyed by spec
        /// id. Each import clears it together with snMap.
        /// </summary>
        private Dictionary<int, List<string>> forceSnMap = new Dictionary<int, List<string>>();
        private Dictionary<int, List<string>> barcodeMap = new Dictionary<int, List<string>>();
        public string logisticsNo = string.Empty;
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        private Dictionary<string, string> goodsCustHeaders;
        private List<string> allScCodeList = new List<string>();
        private Dictionary<string, int> allScCode2Spec = new Dictionary<string, int>();
        private List<string> scanScCodeList = new List<string>();
        /// <summary>
        /// Goods label names keyed by attr_key, filled by loadAllGoodsLabels during OnLoad.
        /// </summary>
        private IDictionary<long, string> allGoodsLabels = new Dictionary<long, string>();
        private List<string> speakInfo = new List<string>();
        private List<int> stockoutIdList = new List<int>();


        private const int TYPE_STOCK_OUT = 2;
        private bool needCheckPackageBeforeSubmit = true;        //物流单验货前验证
        private BatchPrintUtils.BatchPrintContext printContext;
        private string openSubtitleShowType = string.Empty;
        private TTS tts;
        /// <summary>
        /// Defaults to true. Together with IdenticalExamine it makes OnLoad connect the electronic
        /// scale.
        /// </summary>
        private bool autoReadEscale = true;
        private int voiceSpeakRate;
        private bool IdenticalExamine;            //相同商品验货模式
        private bool examineByPicklist = true;           //是否打印列表验货
        private string lastPickOrderOrCart = string.Empty;
        private ErrorListWindow errorWin;
        private ErrorListWindow errorWinSnImport;
        private List<int> errorStockoutIdList = new List<int>();
        private int lastPackageId;
        private bool isAllExamined = true;  //是否全部验货成功
        private bool isRecordVideo;
        private bool isRecordVideoRight;
        private IVideo video;
        /// <summary>
        /// 0 shows the .spv elements and previews in #dv; 1 shows the .hik elements and previews in
        /// the playback widget.
        /// </summary>
        private int videoRecordPlan;
        private Element previewArea;
        /// <summary>
        /// Order id that recordings use in fast mode.
        /// </summary>
        private int videoStockoutId;
        private bool isOpenSubtitleShow;
        private int subtitleRow;
        private decimal weight;
        private bool isHangUp;
        private Dictionary<string, int> barcode2numInSc = new Dictionary<string, int>();
        private string currentUserName = string.Empty;
        private bool isStartExamine;    //开始验货 只有当真正验货时 才记录其他信息
        private int lastPickOrderId;
        private List<IDictionary<string, object>> barcodeAndSpecAndNum = new List<IDictionary<string, object>>();
        private List<IDictionary<string, object>> barcode2spec2targetNum = new List<IDictionary<string, object>>();
        /// <summary>
        /// Spec ids the import and force paths accept; serial numbers for any other spec are
        /// dropped.
        /// </summary>
        private HashSet<int> specIdSet = new HashSet<int>();
        private bool isChecked;
        private bool isScOpen;
        private bool isScCode;
        private bool reuseLogisticsNo;
        private bool hasSplitAndExamineRight;    //出库单验货更新出库单状态权限
        private int videoStockinId;
        private bool isZalnozaVideoWorking;
        private bool isOpenTimeOut;
        private bool orderContainsSn;
        private string customerLabel = string.Empty;                        // 客户标签
        private bool sendMsg;
        private bool printOrderNotUseSetTimeout;
        private bool isOpenPackageId;
        private bool isCheckCustomerLabel;
        /// <summary>
        /// Runs in a set order. Rights first reset local checkbox flags, and one batch of settings
        /// sets the mode fields. Then the local configuration loads, the goods list is bound, and
        /// focus is placed. Last, the video panel and, in identical-goods mode, the scale are set
        /// up.
        /// </summary>
        protected override void OnLoad()
        {
            //仓店通
            hasSplitAndExamineRight = ModelUtils.HasRight("stock_salesout_check_out_check_split_and_examine");
            //物流单只验一次
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);

            //验货超时回滚 默认关闭isOpenTimeOut
            isOpenTimeOut = DB.Cfg.Get("stockout_exam_open_timeout", false);
            if (isOpenTimeOut)
            {
                Q("#btn_video_setting").SetStyleAttr("display", "block");
            }
            // Without the checkbox right, the local no-check flag is forced off so an earlier
            // saved value cannot remain in effect. The barcode display flag below is handled the
            // same way.
            if (!ModelUtils.HasRight("stock_salesout_check_out_check_checkbox"))
            {
                LDB.Cfg.Set("stockout_exam_nocheck", false);
            }
            if (!ModelUtils.HasRight("stock_salesout_check_out_check_show_barcode"))
            {
                LDB.Cfg.Set("stockout_exam_nobarcode", false);
            }
            //货品自定义属性
            goodsCustHeaders = Control.ControlUtils.LoadCustomPropName(this,
                CustomAttrType.GOODS_PROP, "prop", string.Empty, string.Empty);
            // Spec property names are added into the same goodsCustHeaders dictionary as the goods
            // ones, so both kinds end up in one map.
            Control.ControlUtils.LoadCustomPropName(goodsCustHeaders,
                this, CustomAttrType.SPEC_PROP, "p", string.Empty, string.Empty);

            controlList = Q("#control_list");

            // One batch call fetches all of these keys. Each value is read below with its own
            // default, so a missing key gives false, an empty string or 0.
            var cfg = DB.Cfg.GetBatch(new string[] { 
                "stockout_examine_barcode_forbid_auto_select_goods",
                "stockout_open_universal_barcode",
                "stockout_universal_barcode",
                "stockout_open_remote_picking",
                "stockout_picker_no",
                "stockout_trade_no",
                "stockout_scan_no",
                "stockout_hang",
                "stockout_pick_error",
                "stockout_package_id",
                "stockout_examine_register_picker",
                "stockout_examine_auto_pick_err",
                "stockout_examine_checknum_editable",
                "stockout_examine_alert",
                "stockout_examine_sn_trim",
                "stockout_examine_barcode_auto_select_one_goods",
                "stockout_reuse_logistics_no",
                //视频 订阅版
                "sys_video_ext_open",
                //是否加载客户备注
                "sc_open",
                //发送短信
                "stockout_sales_examine_send_msg",
                //卖家备注字幕模式仅在验货界面显示卖家内部备注
                "open_other_subtitle_show",
                //卖家备注字幕显示模式
                "open_other_subtitle_show_type",
                "print_order_not_use_set_timeout",
                //打印列表验货-客户标签
                "sales_refund_stockin_check_customer",
            });

            //打印列表验货-客户标签
            this.customerLabel = cfg.GetValue("sales_refund_stockin_check_customer", string.Empty).ToString().Trim();

            printOrderNotUseSetTimeout = (cfg.GetValue("print_order_not_use_set_timeout", false)).ToBool();

            sendMsg = (cfg.GetValue("stockout_sales_examine_send_msg", false)).ToBool();

            // Print context shared under the name sales_inspection.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_inspection");
            isScOpen = (cfg.GetValue("sc_open", false)).ToBool();
            // With sc_open on, the no-check option is cleared both in local settings and on the
            // checkbox. The no-check mode is therefore off whenever customer codes are in use.
            if (!isScOpen)
            {
                Q("#stockout_inspection_use_sc_code").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#stockout_inspection_use_sc_code").SetStyleAttr("display", "block");
                LDB.Cfg.Set("stockout_exam_nocheck", false);
                Q("#stockout_exam_nocheck").SetValue(false);
            }
            forbidAutoSelectGoods =
                (cfg.GetValue("stockout_examine_barcode_forbid_auto_select_goods", false)).ToBool();
            autoSelectOneGoods =
                (cfg.GetValue("stockout_examine_barcode_auto_select_one_goods", false)).ToBool();
            if ((cfg.GetValue("stockout_open_universal_barcode", false)).ToBool())
            {
                universalBarcode = cfg.GetValue("stockout_universal_barcode", string.Empty).ToString().Trim();
            }

            openRemotePicking = (cfg.GetValue("stockout_open_remote_picking", false)).ToBool();
            if (openRemotePicking)
            {
                pickerRemoteNo = cfg.GetValue("stockout_picker_no", string.Empty).ToString();
                tradeRemoteNo = cfg.GetValue("stockout_trade_no", string.Empty).ToString();
                scanRemoteNo = cfg.GetValue("stockout_scan_no", string.Empty).ToString();
                hangRemoteNo = cfg.GetValue("stockout_hang", string.Empty).ToString();
                pickErrorRemoteNo = cfg.GetValue("stockout_pick_error", string.Empty).ToString();
                packageIdRemoteNo = cfg.GetValue("stockout_package_id", string.Empty).ToString();
            }
            examineRegPicker =
                (cfg.GetValue("stockout_examine_register_picker", false)).ToBool();
            // With picker registration off, the picker list is disabled, the control list starts
            // at the trade-number step and the picker option is hidden. Scanning then begins with
            // the order.
            if (!examineRegPicker)
            {
                Q("#picker_list").SetState(ElementState.STATE_DISABLED, 0);
                controlList.SetValue(CONTROL_LIST_TRADE_NO);
                controlList.Q("option[value='{0}']", CONTROL_LIST_PICKER).SetStyleAttr("display", "none");
            }
            autoPickErr =
                (cfg.GetValue("stockout_examine_auto_pick_err", false)).ToBool();
            autoEditable =
                (cfg.GetValue("stockout_examine_checknum_editable", false)).ToBool();
            isExamAlert =
                (cfg.GetValue("stockout_examine_alert", false)).ToBool();
            examineSnTrim =
                (cfg.GetValue("stockout_examine_sn_trim", 0)).ToInteger();
            // The serial-number list panel is shown at load only when this local setting is on.
            if (LDB.Cfg.Get("stockout_sales_examine_sn", false))
            {
                ShowSnList();
            }
            LoadLocalConfiguration();
            // Binds the goods table to the call that returns an order's lines for inspection.
            Q("#goods_list").Xcall("attach", "wms.stockout.Sales.getDetailForExamine");
            audio = Control.ControlUtils.LoadStdWave(this, "sfn", false);

            // The focus change runs from a 10 ms timer after OnLoad returns. It targets the
            // operate-table field when operateTable is set and the scan field otherwise.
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

            //语音朗读语速
            voiceSpeakRate = LDB.Cfg.Get("check_voice_rate", 0);
            loadAllGoodsLabels();
            loadLDBGoodsLabels();

            //加载视频
            //视频 订阅版
            isRecordVideo = (cfg.GetValue("sys_video_ext_open", false)).ToBool();
            isRecordVideoRight = ModelUtils.HasRight("stock_salesout_check_video_record");

            // The video panel is hidden unless the subscription setting and the recording right
            // are both present; only then is an IVideo instance created.
            if (!(isRecordVideo && isRecordVideoRight))
            {
                Q("#video_show").SetStyleAttr("display", "none");
            }
            else
            {
                LoadVideo();
            }

            //卖家备注字幕模式在验货界面显示卖家内部备注
            isOpenSubtitleShow = (cfg.GetValue("open_other_subtitle_show", false)).ToBool();
            //卖家备注字幕显示模式
            this.openSubtitleShowType = cfg.GetValue("open_other_subtitle_show_type", string.Empty).ToString();

            //"相同商品验货模式"
            if (IdenticalExamine)
            {
                // In identical-goods mode the weigh box is shown and step 2 is relabelled to take
                // a sort wave or logistics number. The current step value is then read and set
                // again after the caption change.
                Q("#weigh").SetStyleAttr("display", "block");
                controlList.Q("option[value='{0}']", CONTROL_LIST_TRADE_NO).SetText("分拣波次/物流单");
                int index = controlList.IntegerValue;
                controlList.SetValue(index);
            }
            else
            {
                Q("#weigh").SetStyleAttr("display", "none");
            }

            if (IdenticalExamine && autoReadEscale)  //连接电子秤
            {
                // Advise registers WeightChanged against this window's handle so scale readings
                // arrive here. The same message call reports both outcomes, and its second
                // argument is false for failure and true for success.
                if (!Service.ElectronicScale.Advise(Hwnd(), (Action<decimal>)WeightChanged))
                {
                    ShowErrorMsg("电子称链接失败", false, 0, true, false, false, string.Empty);
                }
                else
                {
                    ShowErrorMsg("电子称链接成功", true, 0, true, false, false, string.Empty);
                }
            }
        }


        /// <summary>
        /// Stops recording and preview before the window goes away; returning true lets the close
        /// go ahead.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            if (video != null)
            {
                video.CloseRecordAndPreviewVideo(false);
            }
            return true;
        }


        [Click("#btn_video_setting")]
        private void OnVideoSetting()
        {
            //点击配置按钮后，不管是否配置都默认已开启视频
            isZalnozaVideoWorking = isWorking();
        }

        /// <summary>
        /// Returns whether video is working. If not, the config dialog opens. Cancel leaves a
        /// warning and returns false. OK clears the warning, hides the timeout-rollback setting
        /// button and asks the service again, so the result reflects the new configuration.
        /// </summary>
        private bool isWorking()
        {
            // 未配置视频
            bool result = VideoService.VideoGetIsWorking();
            if (!result)
            {
                // 配置视频
                if (this.DoModal<VideoConfigWindow, bool>() != IDOK)
                {
                    Q("#vedio_msg").SetText("请配置视频,否则将不录制视频");
                    return result;
                }
                else
                {
                    Q("#vedio_msg").SetText(string.Empty);
                    // 配置视频成功,隐藏超时回滚按钮
                    Q("#btn_video_setting").SetStyleAttr("display", "none");
                    result = VideoService.VideoGetIsWorking();
                }
            }

            return result;
        }



        /// <summary>
        /// Creates the video instance and, by sys_video_plan, shows one of two element groups and
        /// picks the preview target. In plan 0 with timeout rollback on, it also checks the video
        /// state at once, which can open the config dialog during load. The subtitle row count used
        /// by SetSubtitleVideo is read last.
        /// </summary>
        private void LoadVideo()
        {
            // 获取视频实例
            video = VideoService.GetVideoInstance(this);

            //视频预览方案 0-指向视频目录，1-海康平台
            videoRecordPlan = DB.Cfg.Get("sys_video_plan", 0);
            if (videoRecordPlan == 0)
            {
                if (isOpenTimeOut)
                {
                    isZalnozaVideoWorking = isWorking();
                }

                A(".hik").ForEach((Element e) =>
                {
                    e.SetStyleAttr("display", "none");
                });

                A(".spv").ForEach((Element e) =>
                {
                    e.SetStyleAttr("display", "block");
                });

                previewArea = Q("#dv");

            }
            else if (videoRecordPlan == 1)
            {
                A(".hik").ForEach((Element e) =>
                {
                    e.SetStyleAttr("display", "block");
                });

                A(".spv").ForEach((Element e) =>
                {
                    e.SetStyleAttr("display", "none");
                });

                previewArea = Q("widget[wnd_class=PlaybackVideoWindow]");

            }

            // 获取字幕行数
            subtitleRow = (int)DB.Call("setting.Video.videoShowSubtitleCountGet", 0);
        }



        /// <summary>
        /// 设置字幕
        /// </summary>
        /// <param name="subtitle"></param>
        public void SetSubtitleVideo(string subtitle)
        {
            // Subtitles are written only when the seller-note subtitle mode is on and a video
            // instance exists; otherwise the call does nothing.
            if (isOpenSubtitleShow)
            {
                if (video == null) return;
                video.SetSubTitle(subtitleRow, subtitle);
            }
        }

        /// <summary>
        /// If video is not working, the config dialog must be confirmed, or this returns false
        /// without recording. Otherwise the clip is registered through insertVideo for orderId.
        /// Recording then goes to video_tmp_path joined with the returned file_name, so D:\v and
        /// a.mp4 give D:\v\a.mp4.
        /// </summary>
        private bool NewRecord(int orderId)
        {
            if (!VideoService.VideoGetIsWorking())
            {
                if (this.DoModal<VideoConfigWindow, bool>() != IDOK)
                {
                    Alert("点击视频配置界面的【确定】按钮才会开始录制！");
                    return false;
                }
            }
            // 用更新之前路径生成预览
            VideoService.PreviewVideo(Q("#dv"), 150, 100);
            string tmpPath = LDB.Cfg.Get("video_tmp_path", string.Empty);
            IDictionary<string, object> data =
                (IDictionary<string, object>)DB.Call("setting.Video.insertVideo", 0, orderId);
            VideoService.VideoNewRecord(tmpPath + @"\" + data["file_name"].ToString());
            return true;
        }

        /// <summary>
        /// 加载序列号
        /// </summary>
        /// <param name="btn"></param>
        [Click("[import_code='stock_sales_inspection_sn'] button")]
        protected void OnImportSn(Element btn)
        {
            // The import query needs the warehouse and order ids, so it is blocked until an order
            // is loaded.
            if (stockoutId == 0)
            {
                Alert("请先扫描物流单/出库单！");
                return;
            }
            var rowSet = Q("[import_code=stock_sales_inspection_sn]").importQuery("wms.stockout.Sales.importExamineSnInfo", warehouseId, stockoutId);
            if (rowSet == null) { return; }
            // Each import replaces everything held in snMap and forceSnMap, and the on-screen
            // serial list is cleared to match.
            snMap.Clear();                          //加载本地序列号
            forceSnMap.Clear();
            Q("#stockout_sn_list").ListViewClear();//加载界面双列表
            //验货失败
            List<Row> errorList = new List<Row>();
            List<Row> otherList = new List<Row>();
            Dictionary<string, int> snToSpecId = new Dictionary<string, int>();
            foreach (Row row in rowSet)
            {
                string sn = row["sn"].ToString();
                int specId = row["spec_id"].ToInteger();
                string errorMessage = row["error_message"].ToString();
                //verify error
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    errorList.Add(row);
                    snToSpecId[sn] = specId;
                    continue;
                }
                //加载to界面
                otherList.Add(row);
                // Valid rows for specs outside specIdSet stay in otherList for the colour refresh
                // but add no serial and change no count.
                if (specIdSet.Contains(specId))
                {
                    AppendSN(sn, specId, false);
                }
            }

            if (errorList.Count > 0)
            {
                // The error window offers a force-submit button. Its click goes to
                // ErrorListCheckHandle with the serial-to-spec map captured by the lambda.
                errorWinSnImport =
                    ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "序列号导入失败原因列表",
                        Head = new TupleList{
                        { "spec_no", "商家编码"},
                        { "sn", "序列号"},
                        { "error_message", "错误原因"},
                    },
                        Buttons = new TupleList{
                        {"btn_is_force","强制提交"},
                     },
                        Rows = errorList,
                        Click = new Action<Window, string>((self, btn1) => ErrorListCheckHandle(self, btn1, snToSpecId)),
                    });
            }

            // Counts are rewritten before the row colours below are refreshed, so RefreshRowColor
            // sees the new check_num values. Totals, the unchecked count and the completion check
            // follow, and isStartExamine marks that real inspection has started.
            RefreshWeekSnGoodsNum();

            foreach (Row row in otherList)
            {
                int specId = row["spec_id"].ToInteger();
                Element goodsTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
                if (goodsTr != null)
                {
                    RefreshRowColor(goodsTr);
                }
            }
            RefreshGoodsCount();
            RefreshUncheckNum();
            isStartExamine = true;
            CheckIfExamineComplete();
        }

        /// <summary>
        /// Only btn_is_force acts. Each selected serial whose spec is in specIdSet goes into both
        /// snMap and the forced map, then counts, colours, totals and completion are refreshed as
        /// after an import. All selected rows leave the error list even when their spec was not
        /// accepted.
        /// </summary>
        protected void ErrorListCheckHandle(Window self, string btnId, Dictionary<string, int> snToSpecId)
        {
            if (btnId != "btn_is_force") { return; }
            var selectRows = self.Q("#error_list").SelectedRows();
            if (selectRows.Count == 0)
            {
                self.Alert("请选择序列号");
                return;
            }
            foreach (Element row in selectRows)
            {
                string sn = row.Field("sn").StringValue;
                // A serial missing from the map gives spec id 0 here.
                int specId = snToSpecId.GetValue(sn, 0);
                if (specIdSet.Contains(specId))
                {
                    AppendSN(sn, specId, false);
                    AppendForceSNToMap(sn, specId);
                }
            }
            RefreshWeekSnGoodsNum();
            foreach (Element row in selectRows)
            {
                string sn = row.Field("sn").StringValue;
                int specId = snToSpecId.GetValue(sn, 0);
                Element goodsTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
                if (goodsTr != null)
                {
                    RefreshRowColor(goodsTr);
                }
                row.Destroy();
            }
            // The error window closes itself once its list has no rows left, and the reference is
            // dropped so a later import opens a new one.
            if (errorWinSnImport != null && self.Q("#error_list").Rows().Count() == 0)
            {
                errorWinSnImport.EndDialog(1);
                errorWinSnImport = null;
            }
            RefreshGoodsCount();
            RefreshUncheckNum();
            isStartExamine = true;
            CheckIfExamineComplete();
        }

        /// <summary>
        /// Overwrites the check_num cell of serial-number goods with their serial count. Rows with
        /// sn_type 0 are skipped and keep their value, and a serial row whose spec has no serials
        /// gets 0. For example, snMap {12: [A, B, C]} sets spec 12's cell to 3. The selector leaves
        /// out the header row.
        /// </summary>
        protected void RefreshWeekSnGoodsNum()
        {
            Dictionary<int, int> spec2SnCount = new Dictionary<int, int>();
            foreach (int specId in snMap.Keys)
            {
                spec2SnCount[specId] = snMap[specId].Count;
            }
            //非强制序列号需要每次刷新序列号验收数量
            Q("#goods_list").ForEach((Element tr) =>
            {
                //是否强制序列号
                if (tr.GetData("sn_type", 0) == 0)
                {
                    return;
                }
                int specId = (tr.GetData("spec_id", 0)).ToInteger();
                int snCount = 0;
                if (spec2SnCount.ContainsKey(specId))
                {
                    snCount = spec2SnCount[specId];
                }
                tr.Q("td > edit[field='check_num']").SetValue(snCount);
            }, "tr:not(.header)");
        }


        /// <summary>
        /// Same recording as BeginRecordVideo, but started from a 10 ms timer so it runs after the
        /// caller returns. Any exception from the recorder is caught and shown as a video failure
        /// after a successful inspection, and the inspection itself stays in place.
        /// </summary>
        public void BeginRecordVideoTimeOut(string remark = "")
        {
            if (isRecordVideo && isRecordVideoRight)
            {
                if (video == null) return;

                this.videoStockinId = fastExamine ? videoStockoutId : stockoutId;
                Window.SetTimeout(() =>
                {
                    LocalLog.Log("验货：视频处理调用 开始");
                    try
                    {
                        video.RecordAndPreviewVideo(
                            new VideoParam { orderType = 0, orderId = videoStockinId, remark = remark },
                            new PreviewVideoParam { previewElement = previewArea, width = 150, height = 100 }
                        );
                    }
                    catch
                    {
                        ShowErrorMsg("验货成功,但视频录制失败", false, 2, false, false, false, string.Empty);
                    }
                    LocalLog.Log("验货：视频处理调用 结束");
                }, 10);
            }
        }

        /// <summary>
        /// Starts recording before returning, keyed by stockoutId, or by videoStockoutId in fast
        /// mode. Nothing happens unless the video setting, the right and an instance are all
        /// present.
        /// </summary>
        public void BeginRecordVideo(string remark = "")
        {
            if (isRecordVideo && isRecordVideoRight)
            {
                if (video == null) return;

                this.videoStockinId = fastExamine ? videoStockoutId : stockoutId;
                LocalLog.Log("验货：视频处理调用 开始");
                try
                {
                    video.RecordAndPreviewVideo(
                        new VideoParam { orderType = 0, orderId = videoStockinId, remark = remark },
                        new PreviewVideoParam { previewElement = previewArea, width = 150, height = 100 }
                    );
                }
                catch
                {
                    ShowErrorMsg("验货成功,但视频录制失败", false, 2, false, false, false, string.Empty);
                }
                LocalLog.Log("验货：视频处理调用 结束");

            }
        }

        [KeyDown("html")]
        bool OnKeyDown(Element el, KeyArguments evt)
        {
            // Escape shrinks the video preview; returning true marks the key as handled, and every
            // other key passes on.
            if (evt.KeyCode == (uint)KeyCode.VK_ESCAPE)
            {
                setVideoMix();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 关闭视频
        /// </summary>
        [MouseClick("#close_video")]
        private void setVideoMix()
        {
            // With no video instance this returns at once. Otherwise the inline style is reset and
            // the box is pinned as a 150×100 preview near the top right, with the close and
            // enlarge buttons swapped. Focus then goes back to the scan field so the next scan
            // lands there.
            if (video == null) return;
            Q("#video_show").RemoveAttr("style");
            Q("#video_show").SetStyleAttr("margin-top", "0em");
            Q("#video_show").SetStyleAttr("width", "5em");
            Q("#video_show").SetStyleAttr("position", "fixed");
            Q("#video_show").SetStyleAttr("top", "45px");
            Q("#video_show").SetStyleAttr("left", "970px");

            // Plan 0 resizes the directory preview widget; any other plan resizes the playback
            // widget and previewArea itself before previewing.
            if (videoRecordPlan == 0)
            {
                Q("#video_widget").SetStyleAttr("width", "150");
                Q("#video_widget").SetStyleAttr("height", "100");
                Q("#close_video").SetStyleAttr("display", "none");
                Q("#max_video").SetStyleAttr("display", "block");
                Q("#max_video").SetStyleAttr("margin-left", "0");
                video.PreviewVideo(new PreviewVideoParam { previewElement = previewArea, width = 150, height = 100 });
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
                video.PreviewVideo(new PreviewVideoParam { previewElement = previewArea });
            }

            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// 显示大视频
        /// </summary>
        [MouseClick("#max_video")]
        private void setVideoMax()
        {
            // Enlarges the preview to 940×520 near the top left and swaps the buttons the other
            // way, sizing the same widget for each plan as the shrink path does.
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
                video.PreviewVideo(new PreviewVideoParam { previewElement = previewArea, width = 940, height = 520 });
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
                video.PreviewVideo(new PreviewVideoParam { previewElement = previewArea });
            }
        }

        [MouseUp("#receiver_mobile,#receiver_telno,#buyer_nick,#receiver_name,#receiver_address")]
        protected void OnShowUnFuzzlyInfo(Element e, MouseArguments evt)
        {
            // Asks for a decrypt report type for this outbound order. If it is positive, the
            // decrypt settings dialog must be confirmed and its type and expiry are passed on, and
            // cancel shows nothing. At 0 or below, both stay 0. The helper then shows plain text
            // for the clicked field.
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", stockoutId);
            int type = 0;
            int expireDate = 0;
            if (reportType > 0)
            {
                DecryptSettingParam param = new DecryptSettingParam() { ReportType = reportType };
                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param) == IDOK)
                {
                    type = param.DecryptType;
                    expireDate = param.ExpireDate;
                }
                else
                {
                    return;
                }
            }

            PddVirtualUtil.OnShowStockoutPlain(e, evt, stockoutId, 1, type, expireDate);
        }


        /// <summary>
        /// Fills allGoodsLabels from the label mask list. Dictionary.Add throws on an attr_key that
        /// is already present, so keys must be unique and the dictionary must start empty.
        /// </summary>
        private void loadAllGoodsLabels()
        {
            List<object> list = (List<object>)DB.Call("setting.CustomAttr.getGoodsLabelMask");
            foreach (var d in list)
            {
                long attrKey = ((IDictionary<string, object>)d)["attr_key"].ToLong();
                string attrName = (string)((IDictionary<string, object>)d)["attr_name"];
                this.allGoodsLabels.Add(attrKey, attrName);
            }
        }
    }
}
