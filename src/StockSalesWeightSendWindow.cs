/*
 * Runs the parcel weighing screen: an operator scans a logistics or stockout number, the window
 * loads that order, shows its estimated weight beside the scale reading, checks the difference
 * against the configured limits and posts the weight to the server, optionally printing the label
 * and announcing the result by sound. Scale readings arrive through WeightChanged, scans through
 * OnClickInputTradeNo, and OnClickSave submits and then calls initParams. These methods pass the
 * current order through shared fields (tradeId, stockoutId, calcWeight, the package weights,
 * lastWeight, startWeightTime, bPrompt). A TCP listener can also take requests from an automatic
 * weighing machine; each request is posted back to the UI thread through the
 * SynchronizationContext captured in OnLoad.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Htmlayout;
using System.Collections;
using LorreZo.Model;
using CommonUtil;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Declares the weighing window as a 1024x768 child window on the stock_sales_weight_send.html
    /// view; every Q(...) selector in this class is resolved against that page.
    /// </summary>
    [Htmlayout.Window(View = "stock/stock_sales/stock_sales_weight_send.html", Title = "包裹称重", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class StockSalesWeightSendWindow : BaseWindow<object>
    {

        /// <summary>
        /// Identity of the order currently on screen, filled from the getTradeForWeight row.
        /// OnClickSave refuses to submit while tradeId or stockoutId is 0. tradeNo is also compared
        /// with the next scan, and a repeat of the same number is treated as a request to save.
        /// </summary>
        string tradeNo = string.Empty;
        int tradeId = 0;
        int stockoutId = 0;
        /// <summary>
        /// auto_consign value of the loaded order; when it equals FLAG_CONSIGN_SUCCESS, the success
        /// message says the goods were shipped instead of only weighed.
        /// </summary>
        int sendGoodsWhenWeight;
        /// <summary>
        /// Per-warehouse settings fetched from the server at most once per warehouse for the life
        /// of the window. The values they override in the alarm fields stay in place for later
        /// orders until another config replaces them.
        /// </summary>
        IDictionary<int, object> warehouseBaseConfigDic = new Dictionary<int, object>();//仓库基础配置
        bool isAlarm = false;//异常报警
        /// <summary>
        /// Besides 0 and 1, the save logic handles any other value (2 in practice) as a mixed mode,
        /// where weightCritical decides whether the absolute or the percentage limits apply.
        /// </summary>
        int alarmType;//报警方式 0-绝对值  1-百分比

        /// <summary>
        /// Limit on the fractional part of a weight that makes OnClickSave ask for confirmation; 0
        /// turns the check off.
        /// </summary>
        decimal overWeight = 0;
        /// <summary>
        /// When true, ShowErrorMsg shows failures only in the status line without a modal Alert;
        /// OnChangeAutoScale forces it on while the automatic weighing machine is in use.
        /// </summary>
        bool isNotAlert = false;//关闭预估重量设置框
        decimal weightOver;//重量上限
        decimal weightLow;//重量下限
        decimal weightPercentOver;//百分比上限
        decimal weightPercentLow;//百分比下限
        /// <summary>
        /// In mixed alarm mode, weightCriticalType 0 applies the absolute limits to weights up to
        /// weightCritical and percentages above it; any other type applies absolute limits above
        /// the value and percentages at or below it.
        /// </summary>
        decimal weightCritical;//重量临界
        int weightCriticalType;//临界范围
        /// <summary>
        /// When set, a weight outside the alarm range is rejected instead of confirmed, but only if
        /// isWeightForbidType is 0 or the order is not a multi-logistics order.
        /// </summary>
        bool isWeightForbid;  //是否禁止称重
        int isWeightForbidType;  //禁止称重方式
        bool isRegisterPackager;  //是否启用登记打包员工号
        bool operateTable = false; //勾选操作台号
        bool showPackage = true; //是否显示打包方式
        bool showOrderInfo = true; //是否显示订单明细
        string operateTableName; //操作台号
        bool showGoodsPic;//是否显示商品图片
        bool fixedWeight;//是否固定重量
        /// <summary>
        /// Packager registered by number or picked from the list; reused for later orders when
        /// registration is enabled, and sent with every automatic-machine weighing.
        /// </summary>
        int packagerId;//打包员ID
        string packagerNO = string.Empty;//打包员编号
        /// <summary>
        /// Server-side estimated weight of the order, already including the suggested package; the
        /// estimate is rebuilt from it whenever the operator changes the package.
        /// </summary>
        decimal calcWeight = 0;//预估重量
        CommonUtil.WaveOut audio;

        /// <summary>
        /// speckInfo treats 1 as playing the weight through the wave player, 2 as speaking a
        /// composed text through TTS, and any other value as a plain success sound.
        /// </summary>
        int voiceSpeak = 1;//是否清空称重语音 1-是 0-否
        LorreZo.Service.TTS tts;
        /// <summary>
        /// Ordered tokens from the comma-separated voice setting; for example
        /// "weight,logistics_name" speaks the weight and then the courier name.
        /// </summary>
        List<string> voiceSpeakInfo;
        string voiceSpeakProp1 = string.Empty;
        string voiceSpeakProp2 = string.Empty;
        int voiceSpeakRate;

        bool autoReadEscale = true;//自动获取电子称重量
        /// <summary>
        /// Last scale reading seen by WeightChanged. Only a different value is processed.
        /// OnClickInputTradeNo consumes it and resets it to 0, so the next reading counts as a
        /// change even if the scale has not moved.
        /// </summary>
        decimal lastWeight = 0;
        /// <summary>
        /// Package chosen on screen and its weight, cached so the same id is not fetched twice.
        /// advisePackageId/advisePackageWeight describe the package suggested by the order. The
        /// estimate is calcWeight - advisePackageWeight + lastPackageWeight.
        /// </summary>
        int lastPackageId = 0;
        decimal lastPackageWeight = 0;
        int advisePackageId;
        decimal advisePackageWeight;
        /// <summary>
        /// Number and stockout of the last saved order, recorded by initParams, so that
        /// OnRevertWeight can undo that weighing and scan it again.
        /// </summary>
        string prevScanNO = string.Empty;
        int prevStockoutId = 0;
        bool weightAccumulation = false;//重量累加
        /// <summary>
        /// Special scan code; in accumulation mode, scanning it adds the current reading to the
        /// running total instead of loading an order.
        /// </summary>
        string accumulationNo = string.Empty;//累加码
        const int FLAG_CONSIGN_SUCCESS = 2;

        SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        bool isPackageBarcode = false;//包装条码称重
        /// <summary>
        /// Tick count of the first reading change after a scan; 0 means the timer has not started.
        /// Timed mode saves once onceWeightTime milliseconds have passed since then.
        /// </summary>
        int startWeightTime = 0;
        bool onceWeight;
        int onceWeightTime;
        /// <summary>
        /// Set when an order is scanned and cleared when the timed save fires, so the timed save
        /// runs at most once per scan.
        /// </summary>
        bool bPrompt = false; //提示
        int logisticsId = 0;
        int tradeCount = 0;
        /// <summary>
        /// isMulti chooses between stockout print data and logistics-order print data, and loosens
        /// the weight-forbid rule. logisticsOrderId is sent with the weighing.
        /// </summary>
        bool isMulti = false;
        string logisticsNo = string.Empty;
        int logisticsOrderId = 0;

        /// <summary>
        /// The automatic weighing machine sends HTTP-style requests to webPort; the web*Name fields
        /// are the query keys that carry the logistics number, the weight and the machine name.
        /// </summary>
        bool useAutoScale = false;//是否使用自动称重
        TcpListener server;
        int webPort;        //服务Post
        string webLogisticsNoName;       //物流单号web返回标记
        string webWeightName;   //重量web返回标记
        string webMachineName;   //机台web返回标记

        /// <summary>
        /// Captured on the UI thread in OnLoad. The accept callbacks run on pool threads and must
        /// post back through it before touching any element.
        /// </summary>
        System.Threading.SynchronizationContext currentContext;
        /// <summary>
        /// Set by getTcpInfo just before it calls OnClickPrint. OnClickPrint clears it when the
        /// auto-print settings are incomplete, and getTcpInfo then reads it to word its message.
        /// </summary>
        bool isAutoPrint = false;  //自动物流单
        bool havePostFreeRight;
        protected ErrorListWindow errorWin;
        bool reuseLogisticsNo = false;
        /// <summary>
        /// Copies settings into the fields above, shows or hides panels to match, registers the
        /// scale callback and chooses the first focused input. The sync context is captured here,
        /// before any listener can be started, because getTcpInfo posts through it.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#fixed_pack").SetValue(LDB.Cfg.Get("weight_fixed_pack", false));

            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
            // Panels follow the checkbox state the page loads with; the matching flag is written
            // to local config only when the panel is shown.
            showPackage = Q("#weight_register_package").BoolValue;
            if (showPackage)
            {
                Q("#show_package").SetStyleAttr("display", "block");
                LDB.Cfg.Set("show_package", true);
            }
            else
            {
                Q("#show_package").SetStyleAttr("display", "none");
            }
            showOrderInfo = Q("#weight_show_order_info").BoolValue;
            if (showOrderInfo)
            {
                Q("#order_info").SetStyleAttr("display", "block");
                LDB.Cfg.Set("order_info", true);
            }
            else
            {
                Q("#order_info").SetStyleAttr("display", "none");
            }
            fixedWeight = Q("#weight_fixed_weight").BoolValue;

            Q("#spanText4").SetStyleAttr("display", "none");
            Q("#weight_accumulation_ax").SetStyleAttr("display", "none");

            havePostFreeRight = ModelUtils.HasFieldRight(FIELD_RIGHT.POSTFEE_COST);

            accumulationNo = DB.Cfg.Get("stockout_weight_accumulation_no", string.Empty);
            // Config values are stored as strings and converted with ToDecimal; the default "0"
            // leaves the fractional-part check off.
            overWeight = DB.Cfg.Get("stockout_weight_over_weight", "0").ToDecimal();
            isAlarm = DB.Cfg.Get("stockout_alarm_weight_exceed_range", false);
            // Only the limits that belong to the active alarm type are loaded; the others stay 0
            // unless a warehouse config sets them later.
            if (isAlarm)
            {
                alarmType = DB.Cfg.Get("stockout_alarm_weight_exceed_type", 0);
                if (alarmType == 0)
                {
                    weightOver = DB.Cfg.Get("stockout_weight_over", "0").ToDecimal();
                    weightLow = DB.Cfg.Get("stockout_weight_low", "0").ToDecimal();
                }
                else if (alarmType == 1)
                {
                    weightPercentOver = DB.Cfg.Get("stockout_weight_percent_over", "0").ToDecimal();
                    weightPercentLow = DB.Cfg.Get("stockout_weight_percent_low", "0").ToDecimal();
                }
                else
                {
                    weightOver = DB.Cfg.Get("stockout_weight_over", "0").ToDecimal();
                    weightLow = DB.Cfg.Get("stockout_weight_low", "0").ToDecimal();
                    weightPercentOver = DB.Cfg.Get("stockout_weight_percent_over", "0").ToDecimal();
                    weightPercentLow = DB.Cfg.Get("stockout_weight_percent_low", "0").ToDecimal();
                    weightCritical = DB.Cfg.Get("stockout_weight_critical", "0").ToDecimal();
                    weightCriticalType = DB.Cfg.Get("stockout_weight_critical_type", "0").ToInteger();
                }
            }
            isNotAlert = DB.Cfg.Get("stockout_weight_alert", false);
            isWeightForbid = DB.Cfg.Get("stockout_weight_forbid", false);
            isWeightForbidType = DB.Cfg.Get("stockout_weight_forbid_type", 0);

            onceWeight = DB.Cfg.Get("stockout_scan_once_weight", false);
            autoReadEscale = LDB.Cfg.Get("setting_auto_read_escale", true);
            // The weight box is read-only while readings come from the scale and editable for
            // manual entry.
            this.Field("change_weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY);
            if (autoReadEscale)
            {
                if (onceWeight)
                {
                    // The delay is configured in seconds and stored in milliseconds; for example
                    // "1.5" becomes 1500.
                    onceWeightTime = (int)(DB.Cfg.Get("stockout_scan_once_weight_time", "0").ToDecimal() * 1000);
                }
            }
            else
            {
                // A delay of 0 disables the timed save; with once-weight on, OnClickInputTradeNo
                // then saves straight after the scan.
                onceWeightTime = 0;
                Q("#change_weight").SetValue(string.Empty);
                Q("#change_weight").SetState(ElementState.STATE_FOCUS);
            }

            //启用登记打包员工号
            isRegisterPackager = DB.Cfg.Get("stockout_weight_register_packager", false);
            if (isRegisterPackager)
            {
                Q("#scan_packager_after_weight").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                Q("#packager_list").SetState(ElementState.STATE_DISABLED);
            }

            operateTable = LDB.Cfg.Get("weight_register_operate_table", false);
            Q("#weight_register_operate_table").SetStyleAttr("display", "block");
            if (operateTable)
            {
                Q("#operate_table").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#operate_table").SetStyleAttr("display", "none");
                operateTableName = null;
            }

            showGoodsPic = LDB.Cfg.Get("weight_show_picture", false);
            if (showGoodsPic)
            {
                Q("#goods_pic").SetStyleAttr("display", "none");
                Q("#goods_pic").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#goods_pic").SetStyleAttr("display", "none");
            }

            isPackageBarcode = DB.Cfg.Get("stockout_weight_package_barcode", false);
            // With package-barcode weighing on, the barcode box has its disabled state cleared,
            // unless a fixed package is checked.
            if (isPackageBarcode && !Q("#fixed_pack").BoolValue)
            {
                Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED);
            }
            tradeCount = 0;
            // Defaults for the automatic weighing machine: port 10001 and query keys "logisticsno"
            // and "weight"; the machine-name key defaults to empty.
            webPort = LDB.Cfg.Get("auto_scale_web_post", 10001);
            webLogisticsNoName = LDB.Cfg.Get("auto_scale_web_logistics_no", "logisticsno");
            webWeightName = LDB.Cfg.Get("auto_scale_web_weight", "weight");
            webMachineName = LDB.Cfg.Get("auto_scale_web_machine_name", string.Empty);

            audio = ControlUtils.LoadStdWave(this, "sf");

            voiceSpeak = LDB.Cfg.Get("weight_voice_use_new",1);
            voiceSpeakRate = LDB.Cfg.Get("weight_voice_rate", 0);
            string speakInfo = LDB.Cfg.Get("weight_voice_speak_info", "weight");
            // For example "weight,logistics_type,prop1" becomes three tokens, which speckInfo
            // reads in order.
            voiceSpeakInfo = new List<string>(speakInfo.Split(','));
            voiceSpeakProp1 = LDB.Cfg.Get("weight_voice_speak_prop1", string.Empty);
            voiceSpeakProp2 = LDB.Cfg.Get("weight_voice_speak_prop2", string.Empty);
            // If the TTS engine cannot be created, the mode falls back to 1 and the fallback is
            // saved, so the same failure does not repeat on the next load.
            if (voiceSpeak == 2)
            {
                try
                {
                    tts = new LorreZo.Service.TTS();
                    tts.SetRate(voiceSpeakRate);
                }
                catch (Exception)
                {
                    Alert("TTS引擎加载失败，将自动切换至默认重量播报\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                    voiceSpeak = 1;
                    LDB.Cfg.Set("weight_voice_use_new", 1);
                }
            }

            // Registers WeightChanged for this window handle. A failure writes straight to the
            // status line, so no sound or modal Alert appears during load.
            if (!ElectronicScale.Advise(Hwnd(), (Action<decimal>)this.WeightChanged))
            {
                Q("#txt_tradeerror").SetValue("电子称链接失败").SetStyleAttr("color", "red");
            }
            else
            {
                ShowErrorMsg("电子称链接成功", true);
            }

            currentContext = SynchronizationContext.Current;
            LoadWeightAccumulation(LDB.Cfg.Get("weight_accumulation", false));
            // After a 10 ms timeout, focus goes to the first input the operator must fill: the
            // packager number when registration is on, otherwise the operate-table box if it is
            // required and empty, otherwise the scan box.
            Window.SetTimeout(() =>
            {
                if (isRegisterPackager)
                {
                    Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    operateTableName = Q("#edt_operate_table").StringValue.Trim();
                    if (operateTableName == string.Empty)
                    {
                        operateTableName = null;
                    }
                    if (operateTable && operateTableName == null)//勾选操作台号未输入
                    {
                        Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                    }
                    else
                    {
                        Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                    }
                }
            }, 10);
            // Empties the goods picture list until an order with images is loaded.
            var panel = Q("ul");
            panel.Clear();
        }



        /// <summary>
        /// Releases what OnLoad and the auto-scale mode acquired. Setting server to null also makes
        /// a pending getTcpInfo return without touching the closed window.
        /// </summary>
        protected override void OnUnload()
        {
            ElectronicScale.Unadvise(Hwnd());
            if (audio != null)
            {
                audio.Close();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
            if (templates != null)
            {
                templates.Clear();
            }
            if (server != null)
            {
                server.Stop();
                server = null;
            }
        }

        /// <summary>
        /// Repeats OnLoad's read-mode setup when the checkbox changes and saves the choice locally.
        /// </summary>
        [ButtonStateChanged("#auto_read_escale")]
        void OnAutoReadEscale(Element e)
        {
            autoReadEscale = e.BoolValue;
            this.Field("change_weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY);
            LDB.Cfg["setting_auto_read_escale"] = autoReadEscale;
            if (autoReadEscale)
            {
                if (onceWeight)
                {
                    onceWeightTime = (int)(DB.Cfg.Get("stockout_scan_once_weight_time", "0").ToDecimal() * 1000);
                }
            }
            else
            {
                onceWeightTime = 0;
                Q("#change_weight").SetValue(string.Empty);
                Q("#change_weight").SetState(ElementState.STATE_FOCUS);
            }
        }

        [ButtonStateChanged("#weight_accumulation")]
        void OnChangeWeightAccumulation(Element e)
        {
            LoadWeightAccumulation(e.BoolValue);
        }

        /// <summary>
        /// Switches accumulation mode. When it is off, the total is zeroed and the difference is
        /// the current reading minus the estimate; when it is on, the difference is computed from
        /// #weight_accumulation_ax. For example, reading 2.5 with estimate 2.3 shows 0.2 in red.
        /// </summary>
        void LoadWeightAccumulation(bool weightAccumulation)
        {
            this.weightAccumulation = weightAccumulation;
            if (!weightAccumulation)
            {
                Q("[field='weight_accumulation']").SetValue((decimal)0);
                Q("#spanText3").SetValue("重量(kg)");
                Q("#spanText4").SetStyleAttr("display", "none");
                Q("#weight_accumulation_ax").SetStyleAttr("display", "none");

                Q("#spanText1").SetValue("物流单：");
                Q("#spanText2").SetValue("（扫物流单后，回车或重扫可确认发货。）");

                FillDifferWeight(Q("[field='change_weight']").DecimalValue - Q("#edt_esti_weight").DecimalValue);
            }
            else
            {
                Q("#spanText3").SetValue("当前重量(kg)");
                Q("#spanText4").SetStyleAttr("display", "block");
                Q("#weight_accumulation_ax").SetStyleAttr("display", "block");

                Q("#spanText1").SetValue("物流单/累加：");
                Q("#spanText2").SetValue("（扫物流单后，回车或重扫可确认发货。扫累加码后累加当前重量。）");

                // A blank box is set to 0 so that its DecimalValue used below is a number.
                if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                {
                    Q("#weight_accumulation_ax").SetValue((decimal)0);
                }

                decimal weight = Q("#weight_accumulation_ax").DecimalValue;
                FillDifferWeight(weight - Q("#edt_esti_weight").DecimalValue);
            }
        }
        /// <summary>
        /// Returns true only in accumulation mode when the scanned text, trimmed, equals the
        /// configured code. It then adds the current reading to the total (1.2 + 0.8 gives 2.0),
        /// refreshes the difference and the post cost, and leaves the caller to clear the scan box
        /// instead of loading an order.
        /// </summary>
        bool accumulationWeight(string accumulationNo)
        {
            if (weightAccumulation && this.accumulationNo.Trim() == accumulationNo.Trim())
            {
                Q("[field='weight_accumulation']").SetValue(Q("[field='weight_accumulation']").DecimalValue + Q("[field='change_weight']").DecimalValue);
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);

                //差异重量
                if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                {
                    Q("#weight_accumulation_ax").SetValue((decimal)0);
                }

                decimal weight = Q("#weight_accumulation_ax").DecimalValue;
                FillDifferWeight(weight - Q("#edt_esti_weight").DecimalValue);

                if (havePostFreeRight)
                {
                    OnCalcPostCost();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only manual entry is handled here: the typed value is mirrored into the 'weight' field
        /// that OnClickSave and OnCalcPostCost read. In scale mode, WeightChanged updates these
        /// fields instead.
        /// </summary>
        [Htmlayout.EditValueChanged("[field='change_weight']")]
        void OnEditChangeWeight(Element e)
        {
            decimal weight = e.DecimalValue;
            if (!autoReadEscale)//不自动读取电子秤
            {
                Q("[field='weight']").SetValue(weight.ToString());

                //差异重量
                bool weightAccumulation = Q("#weight_accumulation").BoolValue; //是否累加
                if (!weightAccumulation)
                {
                    FillDifferWeight(weight - Q("#edt_esti_weight").DecimalValue);
                }
                else
                {
                    if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                    {
                        Q("#weight_accumulation_ax").SetValue((decimal)0);
                    }
                    decimal expWeight = Q("#weight_accumulation_ax").DecimalValue;
                    FillDifferWeight(expWeight - Q("#edt_esti_weight").DecimalValue);
                }
            }
        }

        /// <summary>
        /// 差异重量
        /// </summary>
        void FillDifferWeight(decimal differWeight)
        {
            // Black is the default and any non-zero difference turns red; for example -0.15 is red
            // and 0 stays black.
            Q("[field='differ_weight']").SetValue(differWeight.ToString()).SetStyleAttr("color", "black");
            if (differWeight.CompareTo(0) != 0)
            {
                Q("[field='differ_weight']").SetStyleAttr("color", "red");
            }
        }

        /// <summary>
        /// Locks in the operate-table number by making its box read-only, then moves focus to the
        /// weight box for manual entry, or to the scan box when reading the scale.
        /// </summary>
        [Htmlayout.Click("#btn_operate_table")]
        void OnBtnOperateTable()
        {
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                ShowErrorMsg("操作台号为空，请重新扫描/输入");
                return;
            }
            Q("#edt_operate_table").SetState(ElementState.STATE_READONLY);
            if (!autoReadEscale)
            {
                Q("#change_weight").SetValue(string.Empty);
                Q("#change_weight").SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }
        }


        /// <summary>
        /// Unlocks, clears and focuses the operate-table box so a new number can be scanned; scans
        /// are blocked until one is confirmed again if the option is on.
        /// </summary>
        [Htmlayout.Click("#btn_revert_operate_table")]
        void OnBtnRevertOperateTable()
        {
            Q("#edt_operate_table").SetState(0, ElementState.STATE_READONLY).SetState(ElementState.STATE_FOCUS).Clear();
            operateTableName = null;
        }


        /// <summary>
        /// One handler for every option element carrying an lp_key attribute; the attribute value
        /// selects which field and panel to update.
        /// </summary>
        [Htmlayout.Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            string key = e.Attr("lp_key");
            if (key == "weight_register_operate_table")
            {
                operateTable = e.BoolValue;
                if (operateTable)
                {
                    Q("#operate_table").SetStyleAttr("display", "block");
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    Q("#operate_table").SetStyleAttr("display", "none");
                    Q("#edt_operate_table").Clear().SetState(0, ElementState.STATE_READONLY);
                    operateTableName = null;
                }
            }
            else if (key == "weight_show_picture")
            {
                showGoodsPic = e.BoolValue;
                if (showGoodsPic)
                {
                    Q("#goods_pic").SetStyleAttr("display", "block");
                    LDB.Cfg.Set("weight_show_picture", true);
                }
                else
                {
                    Q("#goods_pic").SetStyleAttr("display", "none");
                    LDB.Cfg.Set("weight_show_picture", false);
                    operateTableName = null;
                }
            }
            else if (key == "weight_fixed_weight")
            {
                fixedWeight = e.BoolValue;
            }
            else if (key == "weight_register_package")
            {
                //登录时是否登记打包方式
                showPackage = e.BoolValue;
                // Hiding the package panel also unchecks the fixed-package option and saves that,
                // so a hidden package choice is not reused.
                if (showPackage)
                {
                    Q("#show_package").SetStyleAttr("display", "block");
                    LDB.Cfg.Set("show_package", true);
                }
                else
                {
                    Q("#fixed_pack").SetValue(false);
                    LDB.Cfg.Set("weight_fixed_pack", false);
                    Q("#show_package").SetStyleAttr("display", "none");
                }
            }
            else if (key == "weight_show_order_info")
            {
                //登录时是否显示订单明细
                showOrderInfo = e.BoolValue;
                if (showOrderInfo)
                {
                    Q("#order_info").SetStyleAttr("display", "block");
                    LDB.Cfg.Set("order_info", true);
                }
                else
                {
                    Q("#order_info").SetStyleAttr("display", "none");
                }
            }
            else if (key == "weight_fixed_pack")
            {
                //固定物流单
                if (e.BoolValue)
                {
                    Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                }
                else
                {
                    if (isPackageBarcode)
                    {
                        Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED);
                    }
                }
            }
        }


        /// <summary>
        /// Scale callback. A new reading updates the weight box and the difference, and starts the
        /// timed-save clock on the first change after a scan. The timed-save check runs on every
        /// callback, even when the reading did not change. Example: onceWeightTime 1500 and first
        /// change at tick 10000; a callback at tick 11600 with an order loaded saves it.
        /// </summary>
        void WeightChanged(decimal weight)
        {
            int curTickCount = Environment.TickCount;
            // Manual mode ignores the scale completely, so typed weights are not overwritten.
            if (lastWeight != weight && autoReadEscale)
            {
                lastWeight = weight;
                Q("[field='change_weight']").SetValue(weight);
                                
                //差异重量
                bool weightAccumulation = Q("#weight_accumulation").BoolValue; //是否累加
                if (!weightAccumulation)
                {
                    FillDifferWeight(weight - Q("#edt_esti_weight").DecimalValue);
                }
                else
                {
                    if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                    {
                        Q("#weight_accumulation_ax").SetValue((decimal)0);
                    }
                    decimal expWeight = Q("#weight_accumulation_ax").DecimalValue;
                    FillDifferWeight(expWeight - Q("#edt_esti_weight").DecimalValue);
                }
                                
                //及时单
                if (onceWeight && onceWeightTime > 0 && bPrompt)
                {
                    // In timed mode the 'weight' field follows the live reading, because
                    // OnClickSave takes the weight from that field when once-weight is on.
                    Q("[field='weight']").SetValue(weight);
                }
                if (startWeightTime == 0)
                {
                    startWeightTime = curTickCount;
                }
            }
            //及时单
            if (stockoutId > 0 && onceWeight && onceWeightTime > 0 && curTickCount - startWeightTime >= onceWeightTime && bPrompt && startWeightTime > 0)
            {
                // bPrompt is cleared before saving, so a failed save is not retried on each
                // following callback; the scan box is cleared because the order has already been
                // handled.
                bPrompt = false;
                OnClickSave();
                Q("#edt_trade_no").SetValue(string.Empty);
            }
        }
        //计算后置邮费
        void OnCalcPostCost()
        {
            bool auto_calc_fee = Q("#auto_calc_fee").BoolValue;
            if (!auto_calc_fee || tradeId == 0 || stockoutId == 0)
            {
                return;
            }
            decimal weight = Q("[field='weight']").DecimalValue;
            if (weightAccumulation && Q("[field='weight_accumulation']").DecimalValue != 0)
            {
                weight = Q("[field='weight_accumulation']").DecimalValue;
            }
            object postCost = DB.Call("wms.stockout.Sales.calcPostCost", stockoutId, weight);
            Q("[field='weigh_post_cost']").SetValue(postCost);
        }

        [Htmlayout.Click("#btn_input_weight")]
        void OnClickInputWeigth()
        {
            Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
        }
		
		private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }
        /// <summary>
        /// Shows stockouts that share the scanned number and returns true so the caller stops. An
        /// empty list closes any earlier list and returns false, so scanning continues normally.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;

            }
            TupleList buttons = new TupleList();
            buttons.Add(string.Empty, "选择出库单");
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams
            {
                Title = "出库单信息列表",
                Head = new TupleList
                {
                    {"order_no", "出库单单号"},
                    {"error", "备注信息"},
                    {"name", "状态"},
                },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = (Window self, string btn) =>
                {
                    // The button id is not used; both the button and a double-click scan the order
                    // number of the chosen row through OnClickInputTradeNo.
                    ErrorListHandle(self, btn);
                },
                DblClick = OnDblClickErrorList
            });
            return true;
        }
        void ErrorListHandle(Window self, string btnId)
        {
            // No selected row means nothing to scan, so the click is ignored.
            Element tr = self.Q("#error_list").SelectedRow();
            if (tr == null)
            {
                return;
            }
            string tradeNo = tr.Field("order_no").Text;
            Q("#edt_trade_no").SetValue(tradeNo);
            OnClickInputTradeNo();
        }
        void OnDblClickErrorList(Window self, Element tr)
        {
            string tradeNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(tradeNo))
            {
                return;
            }
            Q("#edt_trade_no").SetValue(tradeNo);
            OnClickInputTradeNo();
        }

        /// <summary>
        /// Handles a scan. In order, it validates the reading and the input, enforces the operate
        /// table, intercepts the accumulation code and the duplicate-number list, and saves on a
        /// repeated scan. It then loads the order, applies warehouse overrides, resets
        /// accumulation, estimate, packager and package, copies the reading into 'weight', and
        /// saves at once when the once-weight settings say so.
        /// </summary>
        [Htmlayout.Click("#btn_input_tradeno")]
        void OnClickInputTradeNo()
        {
            // Readings above 10000 are rejected before anything else, so a mistyped weight cannot
            // load or save an order.
            if (Q("[field='change_weight']").DecimalValue.CompareTo(10000) > 0)
            {
                ShowErrorMsg("称重重量超过上限值一万，请核对是否填写错误。");
                return;
            }
            string tradeNo = Q("#edt_trade_no").StringValue.Trim();
            if (tradeNo == string.Empty)
            {
                ShowErrorMsg("请扫描物流单号或出库单号");
                return;
            }

            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
            }
            if (operateTable && operateTableName == null)//勾选操作台号未输入
            {
                ShowErrorMsg("请先扫描操作台号");
                Q("#edt_trade_no").Clear();
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                return;
            }

            if (accumulationWeight(tradeNo))//称重累加判断
            {
                Q("#edt_trade_no").SetValue(string.Empty);
                return;
            }
            //补缺重复物流单错误窗口
            if (reuseLogisticsNo)
            {
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", tradeNo);
                if(ShowErrorList(this, errorList))
                {
                    return;
                }
            }
            
            bPrompt = true;
            // Without once-weight, scanning the same number again confirms the order already on
            // screen and saves it, without reloading it.
            if (!onceWeight && this.tradeNo != string.Empty && this.tradeNo == tradeNo)//批量单
            {
                OnClickSave();
                Q("#edt_trade_no").SetValue(string.Empty);
                return;
            }
            Row row = null;
            // The timer and the scan box are reset before the lookup, so a failed lookup leaves an
            // empty box with focus for the next scan.
            startWeightTime = 0;
            Q("#edt_trade_no").SetValue(string.Empty);
            try
            {
                row = DB.Row("wms.stockout.Sales.getTradeForWeight", tradeNo, ScanOperation.WEIGH);
            }
            catch (Exception ex)
            {
                ShowErrorMsg(ex.Message);
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                return;
            }

            sendGoodsWhenWeight = row["auto_consign"].ToInteger();
            this.stockoutId = row["stockout_id"].ToInteger();
            this.tradeId = row["trade_id"].ToInteger();
            this.tradeNo = tradeNo;
            isMulti = row["is_multi"].ToBool();
            logisticsOrderId = row["logistics_order_rec_id"].ToInteger();
            logisticsId = row["logistics_id"].ToInteger();
            logisticsNo = row["logistics_no"].ToString();

            int warehouseId = row["warehouse_id"].ToInteger();
            // The cached config is reused for later orders from the same warehouse; a null result
            // is cached too and simply skips the overrides.
            if (!warehouseBaseConfigDic.ContainsKey(warehouseId))
            {
                warehouseBaseConfigDic[warehouseId] = (IDictionary)DB.Call("setting.Warehouse.getWarehouseBaseConfig", warehouseId);
            }

            IDictionary config = (IDictionary)warehouseBaseConfigDic[warehouseId];
            if (config != null)
            {
                // A warehouse can only raise overWeight to a positive value or switch alarms on; a
                // config with alarms off keeps whatever settings are already in the fields.
                if (config["stockout_weight_over_weight"].ToDecimal(0) > 0)
                {
                    overWeight = config["stockout_weight_over_weight"].ToDecimal(0);
                }
                if (config["stockout_alarm_weight_exceed_range"].ToBool())
                {
                    isAlarm = config["stockout_alarm_weight_exceed_range"].ToBool();
                    isWeightForbid = config["stockout_weight_forbid"].ToBool();
                    isWeightForbidType = config["stockout_weight_forbid_type"].ToInteger();
                    alarmType = config["stockout_alarm_weight_exceed_type"].ToInteger();
                    if (alarmType == 0)
                    {
                        weightOver = config["stockout_weight_over"].ToDecimal(0);
                        weightLow = config["stockout_weight_low"].ToDecimal(0);
                    }
                    else if (alarmType == 1)
                    {
                        weightPercentOver = config["stockout_weight_percent_over"].ToDecimal(0);
                        weightPercentLow = config["stockout_weight_percent_low"].ToDecimal(0);
                    }
                    else
                    {
                        weightOver = config["stockout_weight_over"].ToDecimal(0);
                        weightLow = config["stockout_weight_low"].ToDecimal(0);
                        weightPercentOver = config["stockout_weight_percent_over"].ToDecimal(0);
                        weightPercentLow = config["stockout_weight_percent_low"].ToDecimal(0);
                        weightCritical = config["stockout_weight_critical"].ToDecimal(0);
                        weightCriticalType = config["stockout_weight_critical_type"].ToInteger();
                    }
                }
            }
            prevScanNO = string.Empty;
            prevStockoutId = 0;
            startWeightTime = 0;

            // The running total restarts for each order. In accumulation mode, when
            // #weight_accumulation_ax is blank or 0, the current reading becomes the first amount
            // of the total.
            Q("[field='weight_accumulation']").SetValue((decimal)0); //累加重量

            //差异重量
            bool weightAccumulation = Q("#weight_accumulation").BoolValue; //是否累加

            if (weightAccumulation)
            {
                if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty || Q("#weight_accumulation_ax").DecimalValue == 0)
                {
                    decimal curWeight = Q("[field='change_weight']").DecimalValue;
                    Q("[field='weight_accumulation']").SetValue(curWeight);
                    
                }
            }
            if (!weightAccumulation)
            {
                FillDifferWeight(Q("[field='change_weight']").DecimalValue - Q("#edt_esti_weight").DecimalValue);
            }
            else
            {
                if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                {
                    Q("#weight_accumulation_ax").SetValue((decimal)0);
                }
                decimal weight = Q("#weight_accumulation_ax").DecimalValue;
                FillDifferWeight(weight - Q("#edt_esti_weight").DecimalValue);
            }

            // Packager priority: a packager stored on the order is shown and the list locked;
            // otherwise, without registration, the list is cleared; otherwise the packager
            // registered earlier on this screen is shown.
            int packagerId = row["packager_id"].ToInteger();
            if (packagerId > 0)
            {
                Employee emp = EmployeeModel.GetEmployee(packagerId, EmployeeRole.PACKAGER);
                if (emp != null)
                {
                    Q("#packager_list").SetValue(packagerId).SetState(ElementState.STATE_DISABLED);
                    Q("#span_user_no_packager").SetValue("工号:" + emp.NO);
                    Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                }
            }
            else if (!isRegisterPackager)
            {
                Q("#packager_list").SetValue(0);
                Q("#span_user_no_packager").SetValue(string.Empty);
            }
            else if (this.packagerId > 0)
            {
                Q("#packager_list").SetValue(this.packagerId);
                Q("#span_user_no_packager").SetValue("工号:" + this.packagerNO);
            }

            calcWeight = row["calc_weight"].ToDecimal(0);
            // The package id sign picks the source: positive ids are goods specs, ids below -1 are
            // suites with the sign removed (-15 reads suite 15), and 0 or -1 means no package,
            // weight 0.
            advisePackageId = row["package_id"].ToInteger();
            if (advisePackageId > 0)
            {
                Row spec = DB.Row("goods.GoodsSpec.get", advisePackageId);
                advisePackageWeight = spec["weight"].ToDecimal(0);
            }
            else if (advisePackageId < -1)
            {
                Row suite = DB.Row("goods.Suite.get", -advisePackageId);
                advisePackageWeight = suite["weight"].ToDecimal(0);
            }
            else
            {
                advisePackageWeight = 0;
            }

            // The estimate starts as calcWeight, which already contains the suggested package;
            // OnSelectChangePackage swaps that weight when the operator picks another package.
            decimal esti_weight = calcWeight;
            Q("#edt_esti_weight").SetValue(esti_weight);

            // Receiver name and address are masked with FuzzyInfo before binding, so the full
            // values never reach the page; OnShowPhone is the way to see them.
            row["receiver_name"] = FuzzyInfo(row["receiver_name"].ToString(), "receiver_name");
            row["receiver_address"] = FuzzyInfo(row["receiver_address"].ToString(), "receiver_address");

            // The package selection is read before Bind replaces the field values. A fixed package
            // restores it; otherwise the list goes back to -1.
            int packageIdForSave = Q("[field='package_id']").IntegerValue;
            Q("#trade_info").Bind(row);
            Q("#edt_adrr").SetAttr("fuzzy", string.Empty);
            Q("#edt_sendto").SetAttr("fuzzy", string.Empty);

            if (Q("#fixed_pack").BoolValue)
            {
                Q("#package_list").SetValue(packageIdForSave);
            }
            else
            {
                Q("#package_list").SetValue(-1);
            }
            Q("#lab_is_multi").SetValue(isMulti ? "多物流单" : string.Empty);
            // The weight for this order comes from the last scale reading or the typed text.
            // Resetting lastWeight to 0 makes the next scale callback count as a change, which
            // restarts the timed-save clock for this order.
            decimal change_weight = 0;
            if (autoReadEscale)
            {
                change_weight = lastWeight;
            }
            else
            {
                string strWeight = Q("[field='change_weight']").StringValue;
                if (!decimal.TryParse(strWeight, out change_weight))
                {
                    change_weight = 0;
                }
            }
            lastWeight = 0;
            if (change_weight < 0)
            {
                change_weight = 0;
            }
            Q("[field='weight']").SetValue(change_weight);
            if (havePostFreeRight)
            {
                OnCalcPostCost();
            }
            if (showGoodsPic)
            {
                // imgList is a JSON array of objects with img_url and goods_name. Each entry fills
                // a clone of the template list item, and an item without an image keeps the
                // template's picture element.
                string itemList = row["imgList"].ToString();
                Element panel = Q("ul");
                panel.Clear();
                if (!string.IsNullOrWhiteSpace(itemList))
                {
                    List<object> arr = (List<object>)CommonUtil.JSON.Decode(itemList);
                    var tempTr = Q("#select_goods_list_template >ul>li");
                    arr.ForEach(e =>
                    {
                        var item = (OrderedDictionary<string, object>)e;
                        var tr = tempTr.Clone();
                        if (item["img_url"] != null)
                        {
                            LorreZo.Service.ImageService.SetElement(tr.Field("img_url"), item["img_url"].ToString().Trim(), false);
                        }
                        tr.Field("goods_name").SetText(item["goods_name"].ToString().Trim(), true);
                        panel.Append(tr, true);
                    });
                }
            }
            // An empty success message clears the status line; the non-zero flag also plays the
            // success sound unless voice announcement is on.
            ShowErrorMsg(string.Empty, true, 1);

            // Immediate save happens when once-weight has no delay, but in barcode mode only with
            // a fixed package; otherwise the barcode box gets focus and OnClickInputBarcode does
            // the save.
            if (isPackageBarcode)
            {
                if (Q("#fixed_pack").BoolValue && onceWeight && onceWeightTime == 0)
                {
                    OnClickSave();
                }
                else if (!Q("#fixed_pack").BoolValue)
                {
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                }
            }
            else if (onceWeight && onceWeightTime == 0)
            {
                OnClickSave();
            }
        }

        /// <summary>
        /// Before showing the plain receiver data, it asks the server whether this stockout needs a
        /// decrypt report. If it does, a settings dialog collects the decrypt type and expiry, and
        /// cancelling it shows nothing.
        /// </summary>
        [Htmlayout.Event(Code = 1, Cmd = 0x8003, Target = "#edt_adrr,#edt_sendto")]
        void OnShowPhone(Htmlayout.Element e, MouseArguments evt)
        {
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", stockoutId);
            int decryptType = 0;
            int expireDate = 0;
            if (reportType > 0)
            {
                DecryptSettingParam param = new DecryptSettingParam() { ReportType = reportType };
                if(this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param) == IDOK)
                {
                    decryptType = param.DecryptType;
                    expireDate = param.ExpireDate;
                }
                else return;
            }
            PddVirtualUtil.OnShowStockoutPlain(e, evt, stockoutId, 1, decryptType, expireDate);
        }

        /// <summary>
        /// Masks values for display. Names keep the first character ("ABC" becomes "A***"), and
        /// addresses keep two thirds (12 characters keep 8, followed by "*****"). Other fields
        /// longer than 8 keep the edges (11 characters: 3 + "****" + last 4), 5 to 8 characters
        /// keep first len-5 and last 2 ("abcdef" becomes "a***ef"), and shorter values are
        /// unchanged. Empty or null gives an empty string.
        /// </summary>
        string FuzzyInfo(string value, string field)
        {
            if (value == null || value == string.Empty)
            {
                return string.Empty;
            }
            int len = value.Length;
            if (len <= 1)
            {
                return value;
            }
            if ("receiver_name".Equals(field) || "buyer_nick".Equals(field))
            {
                return value.Substring(0, 1) + "***";
            }
            else if ("receiver_address".Equals(field))
            {
                int newLen = len * 2 / 3;
                return value.Substring(0, newLen) + "*****";
            }
            if (len > 8)
            {
                return value.Substring(0, len - 8) + "****" + value.Substring(len - 4);
            }
            else if (len > 4)
            {
                return value.Substring(0, len - 5) + "***" + value.Substring(len - 2);
            }
            else
            {
                return value;
            }
        }
        /// <summary>
        /// Validates and submits the weight of the loaded order. Step by step, it checks the
        /// operate table, the loaded order and the weight caps, picks the weight, runs the
        /// fractional and alarm checks, recalculates post cost, calls the server, updates messages
        /// and focus, announces, counts, optionally prints, and finally clears the order state
        /// through initParams.
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
            }
            if (operateTable && operateTableName == null)//勾选操作台号未输入
            {
                ShowErrorMsg("请先扫描操作台号");
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                return;
            }

            if (tradeId == 0 || stockoutId == 0)
            {
                ShowErrorMsg("请先扫描出库订单");
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                return;
            }

            if (Q("[field='change_weight']").DecimalValue.CompareTo(10000) > 0)
            {
                ShowErrorMsg("称重重量超过上限值一万，请核对是否填写错误。");
                return;
            }
            //中下单箱子重量多于999Kg操作确认
            if (Q("[field='change_weight']").DecimalValue.CompareTo(999) > 0)
            {
                string msg = "请确认重量，是否为" + Q("[field='change_weight']").DecimalValue + "kg？";
                Element elem = Q("#txt_tradeerror");
                elem.SetValue(msg);
                elem.SetStyleAttr("color", "red");
                if (audio != null)
                {
                    audio.Play("f");
                }
                if (!Confirm(msg))
                {
                    Q("[field='change_weight']").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }

            decimal weight;
            bool confirm = false;
            // Without once-weight, the weight is the last scale reading or the typed text, with
            // negatives and unparsable text becoming 0. With once-weight it is the value already
            // in 'weight', which WeightChanged or the scan set.
            if (!onceWeight)
            {
                if (autoReadEscale)
                {
                    weight = lastWeight;
                }
                else
                {
                    string strWeight = Q("[field='change_weight']").StringValue;
                    if (!decimal.TryParse(strWeight, out weight))
                    {
                        weight = 0;
                    }
                }
                if (weight < 0)
                {
                    weight = 0;
                }
                Q("[field='weight']").SetValue(weight);
            }
            else
            {
                weight = Q("[field='weight']").DecimalValue;
            }
            // In accumulation mode, a non-zero total replaces the single reading as the weight
            // that is checked and submitted.
            if (weightAccumulation && Q("[field='weight_accumulation']").DecimalValue != 0)//累加重量
            {
                weight = Q("[field='weight_accumulation']").DecimalValue;
            }

            
            //检查重量超出整数部分
            if (overWeight > 0)
            {
                decimal decOver = weight - Math.Floor(weight);
                if (decOver > 0 && decOver <= overWeight)
                {
                    if (!Confirm(string.Format("超出整数重量 {0}kg,是否继续？",decOver)))
                    {
                        return;
                    }
                    confirm = true;
                }
            }
            //检查重量
            decimal expectWeight = Q("#edt_esti_weight").DecimalValue;
            // Alarms only run when the order has a positive estimate, so orders without an
            // estimated weight are never blocked here.
            if (isAlarm && expectWeight > 0)
            {
                decimal decOver = weight - expectWeight;
                bool gobool = true;
                // gobool true uses the absolute limits and false uses the percentage limits; mixed
                // mode chooses by comparing the weight with weightCritical.
                if (alarmType == 1)//百分比
                {
                    gobool = false;
                }
                else if(alarmType == 2)
                {
                    if (weightCriticalType == 0)//临界以下
                    {
                        if (weight > weightCritical)
                        {
                            gobool = false;
                        }
                    }
                    else
                    {
                        if (weight <= weightCritical)
                        {
                            gobool = false;
                        }
                    }
                }
                if (gobool)
                {
                    // Example: estimate 2.0 with weightOver 0.3 and weightLow 0.2; 2.4 (diff 0.4)
                    // or 1.75 (diff -0.25) is out of range, while 2.25 passes.
                    if (decOver > weightOver || decOver < -weightLow)
                    {
                        if (isWeightForbid)//禁止称重
                        {
                            // Forbid type 0 always rejects the weight; any other type rejects it
                            // only for single-logistics orders and lets multi-logistics orders
                            // through to the confirmation below.
                            if (isWeightForbidType == 0 || !isMulti)//绝对丢弃或者是单物流单、多件商品订单
                            {
                                ShowErrorMsg(string.Format("重量超限禁止称重(相差 {0}kg)", decOver));
                                return;
                            }
                        }
                        if (audio != null)
                        {
                            audio.Play("f");
                        }
                        if (!Confirm(string.Format("实际称重与预估重量超出重量提示范围(相差 {0}kg),是否继续？", decOver)))
                        {
                            Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                            return;
                        }
                        confirm = true;
                    }
                }
                else
                {
                    decimal absOver = decOver < 0 ? -decOver : decOver;
                    // The percentage is measured against the estimate; for example, estimate 2.0
                    // and weight 2.3 gives 15%, compared with weightPercentOver for heavier
                    // parcels and weightPercentLow for lighter ones.
                    decimal percent = absOver * 100 / expectWeight;
                    if ((percent > weightPercentOver && decOver > 0) || (percent > weightPercentLow && decOver < 0))
                    {
                        if (isWeightForbid)//禁止称重
                        {
                            if (isWeightForbidType == 0 || !isMulti)//绝对丢弃或者是多件商品订单
                            {
                                ShowErrorMsg(string.Format("重量超限禁止称重({0}{1}%)",
                                    decOver < 0 ? "低于 " : "超出 ", ModelUtils.ToAmount(percent)));
                                return;
                            }
                        }
                        if (audio != null)
                        {
                            audio.Play("f");
                        }
                        if (!Confirm(string.Format("实际称重与预估重量超出百分比提示范围({0}{1}%),是否继续？", decOver < 0 ? "低于 " : "超出 ", ModelUtils.ToAmount(percent))))
                        {
                            Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                            return;
                        }
                        confirm = true;
                    }
                    
                }
            }

            // The post cost is recalculated with the final weight, so the value sent matches what
            // is submitted.
            if (havePostFreeRight)
            {
                OnCalcPostCost();
            }
            int packagerId = Q("#packager_list").IntegerValue;
            decimal postCost = Q("[field='weigh_post_cost']").DecimalValue;
            int packageId = Q("[field='package_id']").IntegerValue;
            try
            {
                // The server records the weight, package, packager, post cost and operate table;
                // confirm tells it that the operator accepted a warning. The returned post cost
                // replaces the one on screen.
                postCost = DB.Call("wms.stockout.Sales.weighing", weight, packageId, packagerId,
                    postCost.ToString(), operateTableName, confirm, logisticsOrderId)
                    .ToDecimal(0);
            }
            catch (Exception ex)
            {
                ShowErrorMsg(ex.Message);
                // Clearing the timer lets the next reading change start a new timed attempt after
                // a server error.
                startWeightTime = 0;
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (havePostFreeRight)
            {
                Q("[field='weigh_post_cost']").SetValue(string.Empty + postCost);
            }
            if (sendGoodsWhenWeight == FLAG_CONSIGN_SUCCESS)
            {
                ShowErrorMsg("发货成功", true, FLAG_CONSIGN_SUCCESS);
            }
            else
            {
                ShowErrorMsg("称重成功", true);
            }
            // Focus after saving: the packager box when packager scanning after each weighing is
            // configured, the weight box for manual entry without a fixed weight, otherwise the
            // scan box for the next parcel.
            if (isRegisterPackager)
            {
                bool scanPackager = LDB.Cfg.Get("scan_packager_after_weight", false);
                if (scanPackager)
                {
                    Q("#edt_packagerno").SetState(0, ElementState.STATE_DISABLED);
                    Q("#packager_list").SetState(0, ElementState.STATE_DISABLED);
                    Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    if (!autoReadEscale && !fixedWeight)
                    {
                        Q("#change_weight").SetValue(string.Empty);
                        Q("#change_weight").SetState(ElementState.STATE_FOCUS);
                    }
                    else
                    {
                        Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                    }
                }
            }
            else
            {
                if (!autoReadEscale  && !fixedWeight)
                {
                    Q("#change_weight").SetValue(string.Empty);
                    Q("#change_weight").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                }
            }
            if (Q("#chk_weighting_voice").BoolValue)
            {
                speckInfo(weight, logisticsId, Q("[field='logistics_name']").StringValue);
            }
            tradeCount++;
            Q("#txt_tradecount").SetValue(tradeCount.ToString());
            // Printing runs before initParams because OnClickPrint still needs isMulti,
            // logisticsNo and the current order, which initParams resets.
            if ((Q("#auto_weight_print").BoolValue))
            {
                OnClickPrint();
            }
            initParams();
        }

        [Htmlayout.Click("#btn_clear_zero")]
        void OnClickClearZero()
        {
            Q("#txt_tradecount").SetValue(0);
            tradeCount = 0;
        }

        /// <summary>
        /// Records the saved order for OnRevertWeight, then clears the per-order state. stockoutId
        /// and logisticsId are left as they are, so the print button still targets the last order,
        /// while the tradeId check in OnClickSave blocks a second save.
        /// </summary>
        void initParams()
        {
            prevScanNO = tradeNo;
            prevStockoutId = stockoutId;
            tradeId = 0;
            calcWeight = 0;
            tradeNo = string.Empty;
            advisePackageId = 0;
            advisePackageWeight = 0;
            startWeightTime = 0;
            logisticsNo = string.Empty;//物流单
            isMulti = false;
            Q("[field='weight_accumulation']").SetValue((decimal)0);
        }

        /// <summary>
        /// Prints the logistics label of the current stockout. In auto-scale auto-print mode,
        /// missing auto-print settings for this courier clear isAutoPrint and skip printing.
        /// Otherwise the settings window returns the printer and template, or null when cancelled.
        /// Only the first data row is printed, and only single-logistics orders are then marked as
        /// printed.
        /// </summary>
        [Htmlayout.Click("#btn_weight_print")]
		void OnClickPrint()
		{
            if (stockoutId == 0)
            {
                Alert("请扫描订单");
                return;
            }
            if (useAutoScale && isAutoPrint)
            {
                string key = PrintConstants.GetOrderTypeString(2);
                bool isAuto = LDB.Cfg.Get("print_" + key+"_auto", false);
                var setting = new StockSalesPrintSettingParams()
                    { OrderType = 2, HiddenBtn = false };
                setting.TemplateType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                setting.PrinterName = LDB.Cfg.Get("print_printer_logistics_" + logisticsId, string.Empty);
                setting.TemplateId = LDB.Cfg.Get("print_temp_logistics_" +
                    BatchPrintUtils.GetNameFromType(setting.TemplateType, false) + "_" + logisticsId, "0");
                if (!isAuto || string.IsNullOrEmpty(setting.PrinterName) || !SalesPrintTemplateCache.IsValidTemplateId(setting.TemplateId))
                {
                    isAutoPrint = false;
                    return;
                }
            }
            PrintOrderCfg setting1 = StockSalesPrintSettingWindow.Get(this, 2, logisticsId,
                true, true,
                false);
            if (setting1 == null)//取消
            {
                return;
            }
            
            try
            {
                object templet = templates.Get(setting1.TemplateType, setting1.TemplateId, setting1.PrinterName);
                int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(templet);
                var idList = new List<int>{ stockoutId };

                // Single orders fetch print data by stockout id; multi-logistics orders fetch it
                // by logistics order id, using the same field mask taken from the template.
                IList list;
                if (!isMulti)
                {
                    list = (IList)DB.Call("wms.stockout.Sales.getPrintData", idList, 0,
                    2, fieldsMask, false, 1);
                }
                else
                {
                    list = (IList)DB.Call("wms.stockout.Sales.getLogisticsPrintData", new object[] {
                    new List<int>{logisticsOrderId}, fieldsMask, false, 1});
                }
                var first = (IDictionary<string, object>)list[0];
                BatchPrintUtils.SimplePrint(setting1.PrinterName, templet, "物流单" + logisticsNo,
                    first, setting1.Copies, "details", "details");
                if (!isMulti)
                {
                    DB.Exec("wms.stockout.Sales.markPrinted", idList, 2, 1, 0);
                }
            }
            catch (DbException ex)
            {
                ShowErrorMsg(ex.ToString(), true);
            }
        }

        [Htmlayout.Click("#btn_weight_setting")]
        void OnClickSetting()
        {
            this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null,
                new StockoutSalesPostPrintSettingParams());
        }

        /// <summary>
        /// Clears the bound order fields, the estimate, the package and the barcode, and forgets
        /// the loaded order. Packager focus is skipped in auto-scale mode because the screen is
        /// driven by the machine.
        /// </summary>
        [Htmlayout.Click("#btn_reset")]
        void OnReset()
        {
            Q("#trade_info").ForEach((Element e) =>
            {
                e.SetValue(string.Empty);
            }, "edit[field]");
            Q("#edt_esti_weight").SetValue(string.Empty);
            if (isRegisterPackager)
            {
                Q("#edt_packagerno").SetState(0, ElementState.STATE_DISABLED);
                if (!useAutoScale)
                {
                    Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
                }
            }
            else
            {
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                Q("#packager_list").SetState(ElementState.STATE_DISABLED);
            }
            Q("[field='package_id']").SetValue(-1);
            Q("#edt_barcode").SetValue(string.Empty);
            tradeId = 0;
            stockoutId = 0;
            tradeNo = string.Empty;
        }

        /// <summary>
        /// Undoes the last saved weighing on the server, then scans its number again, so the order
        /// reloads and can be weighed again. Without a previous save it only shows a hint.
        /// </summary>
        [Htmlayout.Click("#btn_revert_weight")]
        void OnRevertWeight()
        {
            if (prevStockoutId == 0)
            {
                Alert("请重称，或重新扫描单据");
                return;
            }
            try
            {
                DB.Exec("wms.stockout.Sales.revertWeight", prevStockoutId);
            }
            catch (Exception ex)
            {
                ShowErrorMsg(ex.Message);
                return;
            }
            Q("#edt_trade_no").SetValue(prevScanNO);
            OnClickInputTradeNo();
        }


        /// <summary>
        /// After the voice dialog is accepted, the voice settings are reloaded. The TTS engine is
        /// created only when first needed and falls back to mode 1 on failure, as in OnLoad.
        /// </summary>
        [Htmlayout.Click("#btn_voice_setting")]
        void OnClickVoiceSetting()
        {
            if (this.DoModal<WeightVoiceSettingWindow, bool>(null) == IDOK)
            {
                voiceSpeak = LDB.Cfg.Get("weight_voice_use_new", 1);//是否清空称重语音
                voiceSpeakRate = LDB.Cfg.Get("weight_voice_rate", 0);
                string speakInfo = LDB.Cfg.Get("weight_voice_speak_info", "weight");
                voiceSpeakInfo = new List<string>(speakInfo.Split(','));
                voiceSpeakProp1 = LDB.Cfg.Get("weight_voice_speak_prop1", string.Empty);
                voiceSpeakProp2 = LDB.Cfg.Get("weight_voice_speak_prop2", string.Empty);

                if (voiceSpeak == 2)
                {
                    try
                    {
                        if (tts == null)
                        {
                            tts = new TTS();
                        }
                        tts.SetRate(voiceSpeakRate);
                    }
                    catch (Exception)
                    {
                        Alert("TTS引擎加载失败，将自动切换至默认重量播报\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                        voiceSpeak = 1;
                        LDB.Cfg.Set("weight_voice_use_new", 1);
                    }
                }
            }
        }


        [Htmlayout.Click("#btn_escale_setting")]
        void OnClickEscaleSetting()
        {
            // Re-registers the scale callback after the scale settings change and reports the
            // result, as OnLoad does.
            if (this.DoModal<EScaleSettingWindow, bool>(null) == IDOK)
            {
                if (!ElectronicScale.Advise(Hwnd(), (Action<decimal>)this.WeightChanged))
                {
                    Q("#txt_tradeerror").SetValue("电子称链接失败").SetStyleAttr("color", "red");
                }
                else
                {
                    ShowErrorMsg("电子称链接成功", true);
                }
            }
        }


        /// <summary>
        /// Reloads the machine port and query keys; a listener that is already running keeps its
        /// port until auto-scale is turned off and on again.
        /// </summary>
        [Htmlayout.Click("#btn_auto_scale_setting")]
        void OnClickAutoScaleSetting()
        {
            if (this.DoModal<AutoScaleSettingWindow, bool>(null) == IDOK)
            {
                webPort = LDB.Cfg.Get("auto_scale_web_post", 10001);
                webLogisticsNoName = LDB.Cfg.Get("auto_scale_web_logistics_no", "logisticsno");
                webWeightName = LDB.Cfg.Get("auto_scale_web_weight", "weight");
                webMachineName = LDB.Cfg.Get("auto_scale_web_machine_name", string.Empty);
            }
        }

        /// <summary>
        /// Turning auto-scale on needs a port and both key names; otherwise the checkbox is
        /// cleared. It then locks the manual controls, clears the screen, starts the listener and
        /// stops modal alerts. Turning it off stops the listener and restores the alert setting.
        /// </summary>
        [Htmlayout.ButtonStateChanged("#chk_use_auto_scale")]
        void OnChangeAutoScale(Element e)
        {
            useAutoScale = e.BoolValue;
            if (webPort == 0 || string.IsNullOrEmpty(webLogisticsNoName) || string.IsNullOrEmpty(webWeightName))
            {
                ShowErrorMsg("请正确配置自动称重机设置");
                useAutoScale = false;
                Q("#chk_use_auto_scale").SetValue(false);
            }
            changeUseAutoScale();
            if (useAutoScale)
            {
                OnReset();
                startAutoScale();
                isNotAlert = true;
            }
            else
            {
                if (server != null)
                {
                    server.Stop();
                    server = null;
                }
                ShowErrorMsg("自动称重机监听关闭", true);
                isNotAlert = DB.Cfg.Get("stockout_weight_alert", false);
            }
        }
        /// <summary>
        /// While the machine drives the screen, manual inputs become read-only and are cleared,
        /// revert/reset are hidden, setting buttons are disabled, and package, packager-scan,
        /// scale-read and auto-fee options are unchecked and disabled.
        /// </summary>
        void changeUseAutoScale()
        {
            ForEach(e =>
            {
                e.ChangeState(useAutoScale, ElementState.STATE_READONLY).SetValue(string.Empty);
            }, "#edt_trade_no,[field=weigh_post_cost],#span_user_no_packager");

            Q("#edt_barcode").ChangeState(useAutoScale || isPackageBarcode, ElementState.STATE_READONLY);

            this.Field("change_weight").ChangeState(useAutoScale || autoReadEscale, ElementState.STATE_READONLY);
            ForEach(e => e.SetStyleAttr("display", useAutoScale ? "none" : "block"), "#btn_revert_weight,#btn_reset");
            ForEach(e => e.ChangeState(useAutoScale, ElementState.STATE_DISABLED), "#btn_escale_setting,#btn_auto_scale_setting");
            ForEach(e => e.ChangeState(useAutoScale, ElementState.STATE_DISABLED).SetValue(0), "#package_list,#scan_packager_after_weight,#auto_read_escale,#auto_calc_fee");
        }

        /// <summary>
        /// Listens on all local interfaces at webPort. If Start fails, auto-scale mode is switched
        /// back off. Otherwise a single asynchronous accept is queued; tcpServerReStart queues the
        /// next one after each request.
        /// </summary>
        void startAutoScale()
        {
            string staticIP = @"0.0.0.0";
            IPAddress ip = IPAddress.Parse(staticIP);
            IPEndPoint iepServer = new IPEndPoint(ip, webPort);
            server = new TcpListener(iepServer); // 本机IP和配置端口创建TcpListener对象
            try
            {
                server.Start();  
            }
            catch (Exception)
            {
                ShowErrorMsg("自动称重机监听未能开启，请检查系统防火墙设置");
                useAutoScale = false;
                Q("#chk_use_auto_scale").SetValue(false);
                changeUseAutoScale();
                return;
            }
            ShowErrorMsg("自动称重机监听开启", true);
            server.BeginAcceptTcpClient(new AsyncCallback(makeTcpToMain), server); //BeginAcceptSocket开始一步socket监听 AsyncCallback 回调函数
        }

        void makeTcpToMain(IAsyncResult ar)
        {
            // The accept callback runs off the UI thread, so the work is posted to the captured
            // context; any exception is shown in an Alert instead of escaping the callback.
            currentContext.Post(a =>
            {
                try
                {
                    getTcpInfo(ar);
                }
                catch (Exception ex)
                {
                    Alert(ex.Message);
                }
            }, null);
        }

        /// <summary>
        /// Serves one machine request on the UI thread. It reads the request, expects a query
        /// string, parses the logistics number, weight and machine name, and weighs the order in
        /// one server call. It updates the screen, prints and announces when configured, replies
        /// with a small JSON body, closes the connection and re-arms the listener.
        /// </summary>
        void getTcpInfo(IAsyncResult ar)
        {
            // The listener may have been stopped or auto-scale turned off after the accept was
            // queued; then the request is left unanswered.
            if (server == null || !useAutoScale)
            {
                return;
            }
            TcpClient t = server.EndAcceptTcpClient(ar);//接受来自客户端的连接尝试...           
            NetworkStream dataStreamIn = t.GetStream();
            dataStreamIn.ReadTimeout = 200;
            dataStreamIn.WriteTimeout = 100;
            string returnData = string.Empty;
            Byte[] bInStream = new Byte[1024];
            int concenFlag = 0;
            // Reads while data is waiting, at most 100 buffers of 1024 bytes, with a 200 ms read
            // timeout; a read error closes the client and re-arms the listener.
            while (dataStreamIn.DataAvailable && t.Connected && concenFlag++ < 100)
            {
                try
                {
                    dataStreamIn.Read(bInStream, 0, bInStream.Length);
                    returnData += System.Text.Encoding.Default.GetString(bInStream);
                }
                catch (Exception)
                {
                    dataStreamIn.Close();
                    dataStreamIn = null;
                    t.Close();
                    tcpServerReStart();
                    return;
                }
            }
            // The '?' must appear within the first 10 characters, as in "GET /?logisticsno=...".
            // Anything else is dropped without a reply.
            if (string.IsNullOrEmpty(returnData) || returnData.IndexOf("?") <= 0 || returnData.IndexOf("?") > 10)
            {
                dataStreamIn.Close();
                dataStreamIn = null;
                t.Close();
                tcpServerReStart();
                return;
            }
            // Keeps only the query string: "GET /?logisticsno=A1&weight=1.25 HTTP/1.1" becomes
            // "logisticsno=A1&weight=1.25", cut at the first space, CR or LF.
            returnData = returnData.Substring(returnData.IndexOf("?") + 1);
            if (returnData.IndexOf(' ') > 0)
            {
                returnData = returnData.Substring(0, returnData.IndexOf(' '));
            }
            if (returnData.IndexOf('\r') > 0)
            {
                returnData = returnData.Substring(0, returnData.IndexOf('\r'));
            }
            if (returnData.IndexOf('\n') > 0)
            {
                returnData = returnData.Substring(0, returnData.IndexOf('\n'));
            }
            if (returnData == string.Empty)
            {
                dataStreamIn.Close();
                dataStreamIn = null;
                t.Close();
                tcpServerReStart();
                return;
            }
            Dictionary<string, string> formData = GetFormData(returnData);
            string logisticsNo = formData.GetValue(webLogisticsNoName, string.Empty);//快递单号
            decimal weight = formData.GetValue(webWeightName, string.Empty).ToDecimal(0);//重量
            string machineName = formData.GetValue(webMachineName, string.Empty);//称重机号
            // The machine number sent to the server joins the operate table (when that option is
            // on) and the machine name with a space, for example "T3 M1"; when both are empty it
            // is null.
            string machineNo = operateTable ? Q("#edt_operate_table").StringValue : string.Empty;
            if (string.IsNullOrEmpty(machineNo))
            {
                machineNo = string.IsNullOrEmpty(machineName) ? null : machineName;
            }
            else
            {
                machineNo += string.IsNullOrEmpty(machineName) ? string.Empty : " " + machineName;
            }
            Row row = null;
            Dictionary<string, object> json = new Dictionary<string, object>();
            try
            {
                // OnReset clears the previous order first, so a failed weighing does not leave old
                // data on screen.
                OnReset();
                using (DB.Protect(false, 60000))
                {
                    // onceWeighing finds and weighs the order by logistics number in one call; an
                    // error_message key in the row means the server refused, and it becomes the
                    // reply message.
                    row = DB.Row("wms.stockout.Sales.onceWeighing", logisticsNo,
                            string.Empty, weight, packagerId, machineNo, false);
                    if (row.ContainsKey("error_message"))
                    {
                        json.Add("result", "false");
                        json.Add("message", row.GetValue("error_message", "称重失败"));
                        ShowErrorMsg(row.GetValue("error_message", "称重失败").ToString());
                    }
                    else
                    {
                        json.Add("result", "true");
                        json.Add("message", "称重完成");
                        if (Q("#auto_weight_print").BoolValue)
                        {
                            this.stockoutId = row["stockout_id"].ToInteger();
                            this.logisticsId = row["logistics_id"].ToInteger();
                            this.logisticsNo = row["logistics_no"].ToString();
                            isAutoPrint = true;
                            OnClickPrint();
                        }
                        if (sendGoodsWhenWeight == FLAG_CONSIGN_SUCCESS && isAutoPrint)
                        {
                            ShowErrorMsg("发货成功", true, FLAG_CONSIGN_SUCCESS);
                        }
                        else if (sendGoodsWhenWeight == FLAG_CONSIGN_SUCCESS && !isAutoPrint)
                        {
                            ShowErrorMsg("发货成功,未配置模板打印失败!请手动打印并勾选“下次打印不提示”", true, FLAG_CONSIGN_SUCCESS);
                        }
                        else if (sendGoodsWhenWeight != FLAG_CONSIGN_SUCCESS && isAutoPrint)
                        {
                            ShowErrorMsg("称重成功", true);
                        }
                        else if (sendGoodsWhenWeight != FLAG_CONSIGN_SUCCESS && !isAutoPrint)
                        {
                            ShowErrorMsg("称重成功,未配置模板打印失败!请手动打印并勾选“下次打印不提示”", true);
                        }
                        isAutoPrint = false;
                        if (Q("#chk_weighting_voice").BoolValue)
                        {
                            speckInfo(weight, logisticsId, row["logistics_name"].ToString());
                        }
                    }
                    // The returned row is bound whether it succeeded or not, and the estimate and
                    // difference come from its calc_weight, so the screen shows what the machine
                    // reported.
                    Q("#trade_info").Bind(row);
                    Q("#change_weight").SetValue(weight);
                    if (havePostFreeRight)
                    {
                        Q("[field=weigh_post_cost]").SetValue(row.GetValue("post_cost", 0));
                    }
                    Q("#edt_esti_weight").SetValue(row["calc_weight"].ToDecimal(0));

                    //差异重量
                    bool weightAccumulation = Q("#weight_accumulation").BoolValue; //是否累加
                    if (!weightAccumulation)
                    {
                        FillDifferWeight(weight - row["calc_weight"].ToDecimal(0));
                    }
                    else
                    {
                        if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                        {
                            Q("#weight_accumulation_ax").SetValue((decimal)0);
                        }
                        decimal expWeight = Q("#weight_accumulation_ax").DecimalValue;
                        FillDifferWeight(expWeight - row["calc_weight"].ToDecimal(0));
                    }
                }
            }
            catch (Exception ex)
            {
                json.Add("result", "false");
                json.Add("message", ex.Message);
                ShowErrorMsg(ex.Message);
                Q("#change_weight").SetValue(weight);
            }
            // The reply is always sent with status 200; success or failure is carried in the JSON
            // "result" field as the strings "true" and "false".
            Q("#edt_trade_no").SetValue(logisticsNo);
            string response = CommonUtil.JSON.Stringify(json);
            byte[] bOutStream = System.Text.Encoding.UTF8.GetBytes("HTTP/1.0 200 OK Server: LORREZO/3.0 Content-Type: application/json;charset=utf-8\r\n\r\n" + response + "\r\n");
            try
            {
                dataStreamIn.Write(bOutStream, 0, bOutStream.Length);
            }
            catch (System.IO.IOException)
            {
                LocalLog.Log("getTcpInfo IO error");
            }
            dataStreamIn.Flush();
            dataStreamIn.Close();
            dataStreamIn = null;
            t.Close();
            tcpServerReStart();
        }

        /// <summary>
        /// Restarts the listener and queues the next accept, so requests are handled one at a time.
        /// </summary>
        void tcpServerReStart()
        {
            //开启前客户端不能连接
            server.Stop();
            server.Start();
            server.BeginAcceptTcpClient(new AsyncCallback(makeTcpToMain), server); //BeginAcceptSocket开始一步socket监听 AsyncCallback 回调函数
        }

        /// <summary>
        /// Parses "key=value&amp;key=value" into a dictionary and URI-unescapes only the values;
        /// "weight=1.25&amp;logisticsno=A%2B1" gives weight "1.25" and logisticsno "A+1".
        /// __VIEWSTATE is skipped. A pair without '=' or a repeated key throws, and the exception
        /// is rethrown with the same message.
        /// </summary>
        Dictionary<string, string> GetFormData(string formData)
        {
            try
            {
                //形式:txtName2=1&txtName1=2
                string[] strs = formData.Split('&');
                Dictionary<string, string> dic = new Dictionary<string, string>();
                for (int i = 0; i <= strs.Length - 1; i++)
                {
                    string str = strs[i];
                    //含有=号的字符串获取=前一部分的位置
                    int pp = str.IndexOf("=");
                    string key = str.Substring(0, pp);//=号之前的为键值类型
                    string vs = str.Substring(pp + 1, str.Length - pp - 1);//=号之后的为键值
                    string val = Uri.UnescapeDataString(vs);
                    if (key != "__VIEWSTATE")
                    {
                        dic.Add(key, val);
                    }
                }
                return dic;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 登记打包员工号
        /// </summary>
        [Htmlayout.Click("#btn_input_packager")]
        void OnInputPackager()
        {
            // Resolves the typed number to an employee with the packager role and remembers it for
            // later orders. Focus then moves to the next missing input. An unknown number clears
            // the packager display and asks again.
            string strPackager = Q("#edt_packagerno").StringValue.Trim();
            if (strPackager == string.Empty)
            {
                Alert("打包员不能为空");
                return;
            }
            Q("#edt_packagerno").SetValue(string.Empty);
            Employee emp = EmployeeModel.GetEmployee(strPackager, EmployeeRole.PACKAGER);
            if (emp != null)
            {
                packagerId = emp.Id;
                packagerNO = emp.NO;
                Q("#packager_list").SetValue(emp.Id);
                Q("#span_user_no_packager").SetValue("工号" + emp.NO);
                operateTableName = Q("#edt_operate_table").StringValue.Trim();
                if (operateTableName == string.Empty)
                {
                    operateTableName = null;
                }
                if (operateTable && operateTableName == null)//勾选操作台号未输入
                {
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS);
                }
                else if (!autoReadEscale)
                {
                    Q("#change_weight").SetValue(string.Empty);
                    Q("#change_weight").SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                }
                ShowErrorMsg(string.Empty, true);
            }
            else
            {
                ShowErrorMsg("工号:" + strPackager + " 不为打包员或者不存在");
                Q("#edt_packagerno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                Q("#packager_list").SetValue(0);
                Q("#span_user_no_packager").SetValue(string.Empty);
                return;
            }
        }

        [Htmlayout.SelectChanged("#packager_list")]
        void OnSelectChangePackager(Element e)
        {
            // Picking a packager from the list also updates the remembered packager. Choosing none
            // only clears the number label and keeps the remembered packager.
            int id = e.IntegerValue;
            if (id > 0)
            {
                Employee emp = EmployeeModel.GetEmployee(id, EmployeeRole.PACKAGER);
                if (emp != null)
                {
                    Q("#span_user_no_packager").SetValue("工号" + emp.NO);
                    packagerId = id;
                    packagerNO = emp.NO;
                }
            }
            else
            {
                Q("#span_user_no_packager").SetValue(string.Empty);
            }
        }

        /// <summary>
        /// Recomputes the estimate when the package changes; ignored until an order is loaded. Ids
        /// 0 and -1 set the package weight and the estimate box to 0. Example: calcWeight 2.0,
        /// suggested package 0.1 and chosen package 0.25 give 2.15.
        /// </summary>
        [Htmlayout.SelectChanged("[field='package_id']")]
        void OnSelectChangePackage(Element e)
        {
            if (stockoutId == 0)
            {
                return;
            }
            int packageId = e.IntegerValue;
            if (packageId <= 0 && packageId >= -1)
            {
                lastPackageWeight = 0;
                Q("#edt_esti_weight").SetValue(0);
            }
            else if (packageId != lastPackageId)
            {
                // As in OnClickInputTradeNo, ids below -1 are suites with the sign removed and
                // positive ids are goods specs; the weight is fetched only when the id differs
                // from the last one.
                if (packageId < -1)
                {
                    Row suite = DB.Row("goods.Suite.get", -packageId);
                    lastPackageWeight = suite["weight"].ToDecimal(0);
                }
                else
                {
                    Row spec = DB.Row("goods.GoodsSpec.get", packageId);
                    lastPackageWeight = spec["weight"].ToDecimal(0);
                }
            }
            Q("[field='package_id']").SetValue(packageId);
            lastPackageId = packageId;
            decimal estiWeight = calcWeight - advisePackageWeight + lastPackageWeight;
            Q("#edt_esti_weight").SetValue(estiWeight.ToString());

            //差异重量
            bool weightAccumulation = Q("#weight_accumulation").BoolValue; //是否累加
            if (!weightAccumulation)
            {
                FillDifferWeight(Q("[field='change_weight']").DecimalValue - estiWeight);
            }
            else
            {
                if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                {
                    Q("#weight_accumulation_ax").SetValue((decimal)0);
                }
                decimal expWeight = Q("#weight_accumulation_ax").DecimalValue;
                FillDifferWeight(expWeight - estiWeight);
            }
        }

        /// <summary>
        /// In package-barcode mode, the scanned barcode becomes a package id, the estimate and
        /// difference are recomputed, and the order is saved at once. An empty or unknown barcode
        /// keeps focus on the barcode box.
        /// </summary>
        [Htmlayout.Click("#btn_input_barcode")]
        void OnClickInputBarcode()
        {
            if (isPackageBarcode)
            {
                string barcode = Q("#edt_barcode").StringValue;

                if (barcode == string.Empty)
                {
                    Alert("请扫描包装条码");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                GoodsBriefInfo brief = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode);
                if (brief == null)
                {
                    ShowErrorMsg("无效包装");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                int packageId = brief.TargetId;
                // A brief with TargetId 0 leaves the package list as it was.
                if (packageId != 0)
                {
                    Q("[field='package_id']").SetValue(packageId);
                }

                Q("#edt_barcode").SetValue(string.Empty);

                //重量
                if (packageId != lastPackageId)
                {
                    if (packageId < -1)
                    {
                        Row suite = DB.Row("goods.Suite.get", -packageId);
                        lastPackageId = packageId;
                        lastPackageWeight = suite["weight"].ToDecimal(0);
                    }
                    else
                    {
                        Row spec = DB.Row("goods.GoodsSpec.get", packageId);
                        lastPackageId = packageId;
                        lastPackageWeight = spec["weight"].ToDecimal(0);
                    }
                }
                decimal estiWeight = calcWeight - advisePackageWeight + lastPackageWeight;
                Q("#edt_esti_weight").SetValue(estiWeight.ToString());

                //差异重量
                bool weightAccumulation = Q("#weight_accumulation").BoolValue; //是否累加
                if (!weightAccumulation)
                {
                    FillDifferWeight(Q("[field='change_weight']").DecimalValue - estiWeight);
                }
                else
                {
                    //差异重量
                    if (Q("#weight_accumulation_ax").StringValue.Trim() == string.Empty)
                    {
                        Q("#weight_accumulation_ax").SetValue((decimal)0);
                    }
                    decimal expWeight = Q("#weight_accumulation_ax").DecimalValue;
                    FillDifferWeight(expWeight - estiWeight);
                }
                OnClickSave();
            }
        }

        /// <summary>
        /// Shows a status message. Failures are red, play the fail sound, pop an Alert unless
        /// alerts are off, and refocus the scan box unless a machine drives the screen. Successes
        /// are blue. Flag 2 enlarges the text and flag 0 is silent. Any non-zero flag plays the
        /// success sound only when voice announcement is off, since speckInfo then speaks instead.
        /// </summary>
        void ShowErrorMsg(string errorMsg, bool bSucceed = false, int flag = 0)
        {
            Element errorTip = Q("#txt_tradeerror");
            errorTip.SetValue(errorMsg);
            errorTip.SetStyleAttr("font-size", "18pt");
            if (bSucceed)
            {
                if (flag == FLAG_CONSIGN_SUCCESS)//称重物流成功
                {
                    errorTip.SetStyleAttr("font-size", "30pt");
                    if (audio != null && !Q("#chk_weighting_voice").BoolValue)
                    {
                        audio.Play("s");
                    }
                }
                else if (flag != 0)//是否位称重成功提示消息【显示未称重成功】
                {
                    if (!Q("#chk_weighting_voice").BoolValue)
                    {
                        if (audio != null)
                        {
                            audio.Play("s");
                        }
                    }
                }
                errorTip.SetStyleAttr("color", "blue");
            }
            else
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                errorTip.SetStyleAttr("color", "red");
                if (!isNotAlert)
                {
                    Alert(errorMsg);//提示框
                }
                if (!useAutoScale)
                {
                    Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                }
            }
        }

        /// <summary>
        /// Announces a finished weighing. Mode 1 plays the weight text with trailing zeros removed
        /// through the wave player. Mode 2 builds a space-separated sentence from the configured
        /// tokens and speaks it. Other modes only play the success sound. A TTS failure switches to
        /// mode 1 and saves that.
        /// </summary>
        void speckInfo(decimal weight, int logisticsId, string logisticsName)
        {
            if (voiceSpeak <= 0 || voiceSpeak > 2)
            {
                if (audio != null)
                {
                    audio.Play("s");
                }
                return;
            }
            string strWeight = weight.ToString();
            strWeight = CommonUtil.Utils.TrimZero(strWeight);
            if (voiceSpeak == 1)
            {
                if (audio != null)
                {
                    audio.Play(strWeight);
                }
            }
            else
            {
                string speakText = string.Empty;
                for (int i = 0; i < voiceSpeakInfo.Count; i++)
                {
                    string info = voiceSpeakInfo[i];
                    // Known tokens are replaced by the weight, courier name, courier type from two
                    // cache lookups, or the two custom texts; any other token is spoken as
                    // written. For example "weight,logistics_name" with 1.2 gives "1.2 <courier
                    // name> ".
                    switch (info)
                    {
                        case "weight":
                            {
                                info = strWeight;
                                break;
                            }
                        case "logistics_name":
                            {
                                info = logisticsName;
                                break;
                            }
                        case "logistics_type":
                            {
                                int typeId = LorreZo.Model.Cache.GetItem("setting.Logistics.salesAll:logistics_type", logisticsId, "0").ToInteger();
                                info = LorreZo.Model.Cache.GetItem("setting.Logistics.typeList:logistics_name", typeId, "0");
                                break;
                            }
                        case "prop1":
                            {
                                info = voiceSpeakProp1;
                                break;
                            }
                        case "prop2":
                            {
                                info = voiceSpeakProp2;
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                    speakText += info + " ";
                }

                // Each token adds a trailing space, so the text is empty only when there are no
                // tokens; the engine is created on first use at the configured rate.
                if (!string.IsNullOrEmpty(speakText))
                {
                    try
                    {
                        if (tts == null)
                        {
                            tts = new TTS();
                            tts.SetRate(voiceSpeakRate);
                        }
                        tts.Speak(speakText);
                    }
                    catch (Exception)
                    {
                        Alert("TTS引擎加载失败，将自动切换至默认重量播报\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                        voiceSpeak = 1;
                        LDB.Cfg.Set("weight_voice_use_new", 1);
                    }
                }
            }
        }
    }
}
