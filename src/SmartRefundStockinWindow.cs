/*
 * Runs a scan-driven window for taking sales refunds back into stock. OnLoad reads local (LDB.Cfg)
 * and shared (DB.Cfg) settings into fields, restores the saved warehouse, zone and reason choices,
 * shows or hides optional columns and video controls, and starts a one-second timer that pulls
 * focus back to the scan box. The date handlers keep each row's production date, expiry date and
 * validity days consistent, and which value they derive depends on dateType. The key handlers
 * cycle the search type with Alt+X and map configured shortcuts to save, print and swap actions.
 * OnWindowClosing and OnUnload stop the video, clear the timers and release audio, speech and the
 * error window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
    View = "stock/stock_in/sales_refund/smart_refund_stockin.html",
    Style = Style.WS_OVERLAPPED,
    Title = "快速退货入库",
    Width = 900,
    Height = 600)]
    partial class SmartRefundStockinWindow : BaseWindow<object>
    {
        #region 退货搜索类型（扫描内容）
        /// <summary>
        /// Search-type codes. They are not numbered in display order: barcode is 4 and raw order
        /// number is 5, and OnSearchKeyDown relies on these exact values when it cycles through
        /// them.
        /// </summary>
        private const int SEARCH_BY_LOGISTICS = 1;//物流单号
        private const int SEARCH_BY_MOBILE = 2;//手机号码
        private const int SEARCH_BY_NICK_NAME = 3;//会员名
        private const int SEARCH_BY_RAW_NO = 5;//原始单号
        private const int SEARCH_BY_SN = 6;//SN号
        private const int SEARCH_BY_BARCODE = 4;//商品条码
        #endregion

        #region 打印方式
        private const int PRINT_TYPE_IMMEDIATE = 1;//边扫边打
        private const int PRINT_TYPE_COLLECT = 2;//集中打印
        private const int PRINT_TYPE_ORDER = 3;//订单打印
        private const int PRINT_TYPE_MANUAL = 4;//批量打印
        #endregion

        //清除标记
        private const int CLEAR_FLAG_ZERO = 0;
        /// <summary>
        /// The clear flags are distinct powers of two, so several can be OR'ed into one int and
        /// tested bit by bit; CLEAR_FLAG_ZERO means no bits are set.
        /// </summary>
        private const int CLEAR_FLAG_ORDER_INFO = 1;
        private const int CLEAR_FLAG_GOODS_DETAIL = 2;
        private const int CLEAR_FLAG_SORT_LIST = 4;
        private const int CLEAR_FLAG_LOGISTICS = 8;
        private const int CLEAR_FLAG_REFUND_MSG = 16;
        //是否必须要有单号
        private bool logisticsNoMustHave = true;
        //错误录单自动定位输入框
        private bool errAttention = true;
        private bool giveScanTips = true;
        private bool addScCode = true;
        //复制物流单号
        private bool copyLogisticsNo;
        //复制物流名称
        private bool copyLogisticsName;
        //加大物流单号
        private bool logisticsNoEnlarge = true;
        //管理有效期
        private bool manageBatchExpireDate;
        /// <summary>
        /// The scan strings are filled in OnLoad from the smart_stockin_* settings, trimmed. They
        /// stay empty when the batch settings lookup returns null.
        /// </summary>
        private string scanLogisticsNo = string.Empty;
        private string scanTelNo = string.Empty;
        private string scanBarcode = string.Empty;
        private string scanSrcNo = string.Empty;
        private string scanSave = string.Empty;
        private string scanPrintOrderAll = string.Empty;
        private string scanUniversalBarcode = string.Empty;
        //备注关键信息提醒
        private bool remarkKeyAttention;
        //扫描打开远程拣选
        private bool scanOpenRemotePicking;
        //扫描打开万能条码
        private bool scanOpenUniversalBarcode;
        //备注标记
        private int uploadFlag = 0;
        /// <summary>
        /// Holds the id returned by Window.SetInterval for the focus check, so OnUnload can cancel
        /// it.
        /// </summary>
        int timerId = 0;
        //不允许物流单号重复
        private bool noDupLogisticsNo;
        //语音提示
        private int openVoicePrompt;
        private bool lockCustomerMessage;
        //炸弹型号物流提示
        private bool bombBoxHints;

        private bool notCheckStrongSnAutoWmsAndDaifa = false;

        private bool autoWmsAndDaifaStrongSNStockin;

        /// <summary>
        /// These defaults are replaced in OnLoad by the saved smart_refund_search_type and
        /// smart_refund_print_type values. They only apply as fallbacks when nothing is stored.
        /// </summary>
        private int searchType = SEARCH_BY_LOGISTICS;
        private int printType = PRINT_TYPE_MANUAL;


        //新增菜单 需要箱号
        private bool needCaseNo;


        //入库必需扫描出库的单号 
        private bool scanStrict;

        //是否使用寄售仓
        private bool useConsignWarehouse;

        //增加货品扫描此字段对是否扫描商品条码进含SN货品进行判断
        private bool skipbarcode;
        //单件SN商品不用扫描商品条码，只扫描SN
        private bool weakSnScan;

        // 销售退货入库是否允许相同货品多行
        protected bool allowSameGoods;

        //单件SN时入库数量是否默认为1
        private bool fillStockinNum;

        //默认将SN号全部入残次仓
        private bool defaultDefect;

        //库存优先，选订单时，复制买家拍退数量
        private bool loadCustomerBuyNum;


        //是否退货入库是否需要库位
        private bool needStockinPosition = false;

        //商品入库数量为0时报警
        private bool enableStockInZeroWarning;
        //补差商品入库数量绑定退货数量
        private bool forceStockinNumCiteExpectNum;

        //回车不触发保存
        private bool carriageReturnsNoReturn;

        private bool fillProp1ByShop;
        private bool fillProp2ByTid;
        private bool fillRefundRemark;
        private bool smartStockinCalcStockNum;

        /// <summary>
        /// 生产日期录入方式 0根据生产日期，保质期计算失效日期、1根据失效日期，保质期计算生产日期、2根据生产日期、失效日期计算保质期天数
        /// </summary>
        protected int dateType = 0;

        protected int expireProductionDateType = 0;

        /// <summary>
        /// Each Bind attribute ties the field to the element that matches its selector in the
        /// window's view.
        /// </summary>
        [Bind("#search_value")]
        private Element searchValueElement;

        [Bind("#stock_refund_goods_detail")]
        private Element goodsDetailList;

        [Bind("#stockin_detail_sn_list")]
        private Element stockinDetailSnList;

        [Bind("#swap_goods_list")]
        private Element swapGoodsInfoList;

        private int currentSearchType = 0;

        private string currentSearchValue;

        /// <summary>
        /// tradeId, tradeIds, tradeOrderIds and selectCustomerId are reset to 0 or null in
        /// OnUnload.
        /// </summary>
        private int tradeId = 0;

        private List<int> tradeIds = null;

        private List<int> tradeOrderIds = null;

        //打开开启快速退货出现转换重量转换前的重量
        protected bool openActualWeightMange;

        private int warehouseId = 0;

        private int stockinWarehouseId = 0;

        private int stockinZoneId = 0;

        private int currentCustomerId = 0;

        private int selectCustomerId = 0;

        private int reasonId = 0;

        private int caseId = 0;

        private string[] keyWordList = null;

        /// <summary>
        /// Loaded in OnLoad and closed in OnUnload if it is set.
        /// </summary>
        private CommonUtil.WaveOut audio;

        /// <summary>
        /// Disposed in OnUnload if it is set.
        /// </summary>
        private TTS tts;

        /// <summary>
        /// If it is still open when the window unloads, it is ended with result 1.
        /// </summary>
        private ErrorListWindow errorWin;

        private int goodsPrintType;

        private RowSet nativeTemplates;

        private string selectedPrinter;

        private int selectedPrintTemplate;

        private int checkRefundType;

        private bool isFx;

        private bool retainRefundInfo;

        private bool openVideoRecord;

        private IList allRows;

        private IDictionary<string, object> scCode;

        //备注关键词
        private Dictionary<int, List<string>> scanScCodeList = new Dictionary<int, List<string>>();
        //修改后的备注关键词
        private IList<IDictionary<string, object>> scRows = new List<IDictionary<string, object>>();

        private Dictionary<string, int> tradeSpecCount = new Dictionary<string, int>();

        private List<int> tradeIdScs = new List<int>();

        private IList<IDictionary<string, object>> tradeActualWeightCacheList = new List<IDictionary<string, object>>();

        //默认出库仓库
        private int sendWarehouseType;

        protected override void OnLoad()
        {
            this.goodsPrintType = LDB.Cfg.Get("sc_goods_print_list", 0);
            this.selectedPrinter = LDB.Cfg.Get("sc_printer_list", "");
            // The template key ends with the goods print type, so each print type remembers its
            // own template; for example, type 2 reads sc_template_list_2.
            this.selectedPrintTemplate = LDB.Cfg.Get("sc_template_list_" + this.goodsPrintType, 0);

            this.checkRefundType = DB.Cfg.Get("sales_refund_stockin_check_refund_type", 1);

            this.warehouseId = LDB.Cfg.Get("smart_refund_warehouse_id", 0);
            // The stock-in warehouse key ends with the source warehouse id, and the zone key below
            // ends with the stock-in warehouse id. Each warehouse therefore remembers its own
            // follow-on choice. For warehouse 3 the key is smart_refund_stockin_warehouse_id3.
            this.stockinWarehouseId = LDB.Cfg.Get("smart_refund_stockin_warehouse_id" + warehouseId, 0);
            this.reasonId = LDB.Cfg.Get("smart_refund_reason_id", 0);

            Q("#refund_erp_reason").SetValue(this.reasonId, true);
            Q("#stockin_warehouse_list").SetValue(this.stockinWarehouseId, true);
            // The zone list is filled for the chosen stock-in warehouse before the saved zone is
            // selected at the next steps. Without this order, the saved zone id would have no
            // matching option to select.
            this.Q("#zone_list").DbBindSelect(
                ModelAction.SETTING_WAREHOUSE_POSITION_GETZONELIST,
                this.stockinWarehouseId);
            this.stockinZoneId = LDB.Cfg.Get("smart_refund_stockin_zone_id" + stockinWarehouseId, 0);
            Q("#zone_list").SetValue(this.stockinZoneId, true);

            //设置位置查询方式
            this.printType = LDB.Cfg.Get("smart_refund_print_type", PRINT_TYPE_MANUAL);
            //设置搜索类型
            this.searchType = LDB.Cfg.Get("smart_refund_search_type", SEARCH_BY_LOGISTICS);
            //录入退货物流是否必填
            this.logisticsNoMustHave = LDB.Cfg.Get("smart_logistics_no_is_mask", true);
            //错误录入报警引起注意
            this.errAttention = LDB.Cfg.Get("smart_err_attention", true);
            //复制物流单号
            this.copyLogisticsNo = LDB.Cfg.Get("smart_copy_logistics_no", true);
            //复制物流名称
            this.copyLogisticsName = LDB.Cfg.Get("smart_copy_logistics_name", false);
            //加大物流单号
            this.logisticsNoEnlarge = LDB.Cfg.Get("logistics_no_enlarge", true);

            this.remarkKeyAttention = LDB.Cfg.Get("smart_remark_key_attention", false);
            //不允许物流单号重复
            this.noDupLogisticsNo = LDB.Cfg.Get("no_dup_logistics_no", false);
            this.openVoicePrompt = LDB.Cfg.Get("open_voice_prompt", 0);
            this.lockCustomerMessage = LDB.Cfg.Get("lock_customer_message", false);
            this.bombBoxHints = LDB.Cfg.Get("bomb_box_hints", false);

            this.needCaseNo = LDB.Cfg.Get("stockin_scan_case_no", false);

            this.scanStrict = LDB.Cfg.Get("stockin_scan_strict", false);

            this.allowSameGoods = DB.Cfg.Get("stockin_same_goods", false);

            this.needStockinPosition = DB.Cfg.Get("stockin_smart_refund_position", false);

            this.useConsignWarehouse = LDB.Cfg.Get("use_consign_warehouse", false);

            this.skipbarcode = LDB.Cfg.Get("smart_refund_skip_barcode", false);

            this.weakSnScan = LDB.Cfg.Get("smart_refund_weak_sn_scan", false);

            this.fillStockinNum = LDB.Cfg.Get("smart_refund_fill_stockin_num", true);

            this.defaultDefect = LDB.Cfg.Get("smart_refund_default_defect", false);

            this.loadCustomerBuyNum = LDB.Cfg.Get("smart_refund_load_customer_buy_num", false);

            this.enableStockInZeroWarning = LDB.Cfg.Get("smart_refund_stockin_zero_warning", false);
            this.forceStockinNumCiteExpectNum = LDB.Cfg.Get("force_stockin_num_cite_expect_num", false);
            this.fillRefundRemark = LorreZo.Model.LDB.Cfg.Get("fill_refund_remark", false);
            this.smartStockinCalcStockNum = LDB.Cfg.Get("smart_stockin_calc_stock_num", false);
            //设置界面
            this.setChange();

            //设置值
            Q("#search_type").SetValue(this.searchType, true);

            // Reads every listed setting in one batch call. Everything below that uses paramMap is
            // guarded by the null check, except the video flag read near the end of OnLoad.
            var paramMap = DB.Cfg.GetBatch(
                "smart_stockin_logistics_no",
                "smart_stockin_tel_no",
                "smart_stockin_barcode",
                "smart_stockin_save",
                "smart_stockin_universal_barcode",
                "smart_stockin_open_remote_picking",
                "smart_stockin_open_universal_barcode",
                "smart_stockin_print_order_all",
                "sales_return_upload_flag_id",
                "sales_return_upload_remark",
                "show_stock_actual_weight_manage_rules",
                "stock_actual_weight_manage_rules",
                "sales_return_upload_remark_content",
                "sales_refund_default_out_warehouse",
                "smart_stockin_src_no",
                "flow_chart_stock_num_mode",
                "sys_video_ext_open",
                "smart_stockin_manage_batch_expire_date",
                "custom_attr_pre_stockin_open",
                "not_check_strong_sn_auto_wms_and_daifa",
                "stockin_date_type",
                "expire_production_date_type");
            if (paramMap != null)
            {
                this.scanLogisticsNo = paramMap.GetValue("smart_stockin_logistics_no", "").ToString().Trim();
                this.scanTelNo = paramMap.GetValue("smart_stockin_tel_no", "").ToString().Trim();
                this.scanBarcode = paramMap.GetValue("smart_stockin_barcode", "").ToString().Trim();
                this.scanSrcNo = paramMap.GetValue("smart_stockin_src_no", "").ToString().Trim();
                this.scanSave = paramMap.GetValue("smart_stockin_save", "").ToString().Trim();
                this.scanUniversalBarcode = paramMap.GetValue("smart_stockin_universal_barcode", "").ToString().Trim();
                this.scanOpenRemotePicking = paramMap.GetValue("smart_stockin_open_remote_picking", false).ToBool();
                this.scanOpenUniversalBarcode = paramMap.GetValue("smart_stockin_open_universal_barcode", false).ToBool();
                this.scanPrintOrderAll = paramMap.GetValue("smart_stockin_print_order_all", "").ToString().Trim();
                this.manageBatchExpireDate = paramMap.GetValue("smart_stockin_manage_batch_expire_date", false).ToBool();
                this.notCheckStrongSnAutoWmsAndDaifa = paramMap.GetValue("not_check_strong_sn_auto_wms_and_daifa", false).ToBool();

                this.openActualWeightMange = paramMap.GetValue("show_stock_actual_weight_manage_rules", 0).ToBool();
                // A stored value of -1 leaves uploadFlag at its default of 0. Any other value
                // becomes the flag passed to SetRemarkFlag.
                if (paramMap.GetValue("sales_return_upload_flag_id", 0).ToInteger() != -1)
                {
                    this.uploadFlag = paramMap.GetValue("sales_return_upload_flag_id", 0).ToInteger();
                }
                string stock_num_explain = "";
                // The stock-formula mode only changes the tooltip text on #stock_num_explain. Mode
                // 0 and any unknown mode fall to the default formula.
                switch (paramMap.GetValue("flow_chart_stock_num_mode", 0).ToInteger())
                {
                    case 1:
                        stock_num_explain = "库存=库存量-待审核-待发货-外部与内部库存差(外部仓库)-预订单量";
                        break;
                    case 2:
                        stock_num_explain = "库存=库存量-待质检量-待审核-待发货-外部与内部库存差(外部仓库)";
                        break;
                    case 3:
                        stock_num_explain = "库存=库存量-待质检量-待审核-待发货-外部与内部库存差(外部仓库)-预订单量";
                        break;
                    default:
                        stock_num_explain = "库存=库存量-待审核-待发货-外部与内部库存差(外部仓库)";
                        break;
                }
                Q("#stock_num_explain").SetAttr("title", stock_num_explain + ",如出现负数一般代表存在库存不足的订单");


                //备注
                this.SetRemarkFlag(uploadFlag);
                // The pre-stock-in custom properties are shown only when this option is on. The
                // two fill options are read only then, so otherwise they stay false.
                if (paramMap.GetValue("custom_attr_pre_stockin_open", 0).ToBool())
                {
                    this.Q("#pre_stockin_prop").SetStyleAttr("display", "block");
                    ControlUtils.LoadCustomPropName(this, CustomAttrType.PRE_STOCKIN_PROP, selector: "#pre_stockin_prop", useCache: true);
                    this.fillProp1ByShop = LDB.Cfg.Get("fill_prop1_by_shop", false);
                    this.fillProp2ByTid = LDB.Cfg.Get("fill_prop2_by_tid", false);
                }

                // dateType chooses which of production date, expiry date and validity days
                // OnExpireChange and OnProductChange derive. expireProductionDateType 1 shifts
                // that arithmetic by one day.
                this.dateType = paramMap.GetValue("stockin_date_type", 0).ToInteger();
                this.expireProductionDateType = paramMap.GetValue("expire_production_date_type", 0).ToInteger();
            }

            // When batch and expiry management is off, both columns are hidden. The date handlers
            // are still bound.
            if (!this.manageBatchExpireDate)
            {
                this.Q("#show_expire_date").SetStyleAttr("display", "none");
                this.Q("#show_batch_no").SetStyleAttr("display", "none");
            }
            // The warehouse, stock-in warehouse and zone selections are applied again at the end
            // of loading, after setChange and the settings batch have run.
            Q("#warehouse_list").SetValue(this.warehouseId, true);
            Q("#stockin_warehouse_list").SetValue(this.stockinWarehouseId, true);
            Q("#zone_list").SetValue(this.stockinZoneId, true);

            // Each list is attached to the named data call. The goods detail, SN list and swap
            // goods list each get their own call.
            this.goodsDetailList.Xcall("attach", "wms.stockin.SmartRefund.dummyGoodsSpec");
            this.stockinDetailSnList.Xcall("attach", "wms.stockin.SmartRefund.querySnByTradeOrderIdList");
            this.swapGoodsInfoList.Xcall("attach", "wms.stockin.SmartRefund.querySmartSwapGoodsInfo");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "goods_prop", selector: "#prop_goods", useCache: true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", selector: "#prop", useCache: true);

            // When lockCustomerMessage is true, the buyer nick and return name inputs become
            // read-only. When it is false, ChangeState is passed false for the same state.
            ForEach((e) =>
            {
                e.ChangeState(lockCustomerMessage, ElementState.STATE_READONLY);
            }, "#buyer_nick, #return_name");

            // Runs CheckFocus every 1000 ms until OnUnload clears timerId.
            this.timerId = Window.SetInterval(() =>
            {
                this.CheckFocus();
            }, 1000);

            this.audio = ControlUtils.LoadStdWave(this, "sf", false);

            // The filter keywords are one comma-separated setting. Split does not trim, so "a, b"
            // yields "a" and " b". An empty or missing setting leaves keyWordList null.
            string keyWords = LorreZo.Model.DB.Cfg.Get("smart_stockin_filter_logistics_keywords");
            if (!String.IsNullOrEmpty(keyWords))
            {
                keyWordList = keyWords.Split(',');
            }
            this.isRecordVideo = paramMap.GetValue("sys_video_ext_open", false).ToBool();
            this.isRecordVideoRight = LorreZo.Model.ModelUtils.HasRight("stock_in_refund_quick_video_record");
            // Video controls stay visible only when the system video option is on and the user has
            // the refund video right. LoadVideo runs only then, so video stays null otherwise,
            // which OnWindowClosing checks.
            if (!this.isRecordVideo || !this.isRecordVideoRight)
            {
                //不开视频录制
                Q("#video_show").SetStyleAttr("display", "none");
                Q("#btn_start_video").SetStyleAttr("display", "none");
                Q("#btn_end_video").SetStyleAttr("display", "none");
            }
            else
            {
                //视频录制加载
                this.LoadVideo();
            }
        }

        #region 获取有效期和生产日期
        /// <summary>
        /// Runs when a row's expiry date changes. With dateType 1 it derives the production date,
        /// and with dateType 2 it derives the validity days. Other dateType values change nothing.
        /// </summary>
        [SelectChanged("[field='expire_date']")]
        protected void OnExpireChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            // validity_type 0 counts validity in days and 1 counts it in months, as
            // OnProductChange notes.
            int v = tr.Q("widget[field='validity_type']").IntegerValue;
            // An empty or zero date string leaves the row as it is.
            DateTime expire_date;
            if (!DateTime.TryParse(e.Field("expire_date").StringValue, out expire_date))
            {
                return;
            }
            if (dateType == 1)
            {
                int days = tr.Q("td[field='validity_days']").IntegerValue;
                // Zero validity days with the plain day rule has nothing to subtract, so the row
                // is left alone. With expireProductionDateType 1 the extra day is still taken off.
                if (days == 0 && expireProductionDateType == 0)
                {
                    return;
                }
                DateTime date = new DateTime();
                if (v == 0)
                {
                    // The production date is the expiry minus the validity days; for example,
                    // expiry 2024-03-10 and 30 days gives production 2024-02-09.
                    date = expire_date.Subtract(TimeSpan.FromDays(days));//根据保质期天数获取生产日期
                    // The extra day mirrors the extra day OnProductChange adds, so the two
                    // directions stay inverse. Expiry on day 40 with 30 days gives day 10, or day
                    // 9 under this rule.
                    if (expireProductionDateType == 1)
                    {
                        date = date.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    // Month validity subtracts the count as calendar months. Only this branch
                    // passes the result through ToLocalTime.
                    date = expire_date.AddMonths(-days);
                    date = TimeZone.CurrentTimeZone.ToLocalTime(date);
                }
                tr.Q("[field='production_date']").SetValue(date, true);
            }
            //2 按天计算
            else if (dateType == 2)
            {
                string pd_date = tr.Q("[field='production_date']").StringValue;
                // A production date shown as "0000-00-00" is treated as unset, and no days are
                // written.
                if (pd_date == "0000-00-00")
                {
                    return;
                }
                int days = 0;
                if (v == 0)
                {
                    // The day count is expiry minus production. Production on day 10 and expiry on
                    // day 40 give 30. The rule-1 adjustment makes that 29.
                    days = expire_date.Subtract(DateTime.Parse(pd_date)).Days;
                    if (expireProductionDateType == 1)
                    {
                        days--;
                    }
                }
                else
                {
                    // A month-based row cannot get its validity back from two dates, so the change
                    // is stopped with an alert.
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                // Negative spans store 0. Other spans are stored inclusive of both ends, so 30
                // becomes 31, or 30 under rule 1.
                days = days < 0 ? 0 : ++days;
                tr.Q("td[field='validity_days']").SetValue(days, true);
            }
        }

        /// <summary>
        /// Runs when a row's production date changes. With dateType 0 it derives the expiry date,
        /// and with dateType 2 it derives the validity days, mirroring OnExpireChange.
        /// </summary>
        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            DateTime pd;
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out pd))
            {
                return;
            }
            int v = tr.Q("widget[field='validity_type']").IntegerValue;//0日效期 1月效期
            if (dateType == 0)
            {
                int days = tr.Q("td[field='validity_days']").IntegerValue;
                if (days == 0 && expireProductionDateType == 0)
                {
                    return;
                }
                DateTime date = new DateTime();
                if (v == 0)
                {
                    // Production on day 10 with 30 validity days gives expiry on day 40. With
                    // expireProductionDateType 1 the next step makes it day 41.
                    date = pd.Add(TimeSpan.FromDays(days));//根据保质期天数获取过期日期
                    if (expireProductionDateType == 1)
                    {
                        date = date.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    // Month validity adds calendar months and then passes the date through
                    // ToLocalTime, as in the expiry handler.
                    date = pd.AddMonths(days);
                    date = TimeZone.CurrentTimeZone.ToLocalTime(date);
                }
                tr.Q("[field='expire_date']").SetValue(date, true);
            }
            //2 按天计算
            else if (dateType == 2)
            {
                string expire_date = tr.Q("[field='expire_date']").StringValue;
                if (expire_date == "0000-00-00")
                {
                    return;
                }
                int days = 0;
                if (v == 0)
                {
                    // Uses the same span rule as OnExpireChange. Expiry on day 40 and production
                    // on day 10 store 31 days, or 30 under rule 1. A negative span stores 0.
                    days = DateTime.Parse(expire_date).Subtract(pd).Days;
                    if (expireProductionDateType == 1)
                    {
                        days--;
                    }
                    days = days < 0 ? 0 : ++days;
                }
                else
                {
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                tr.Q("td[field='validity_days']").SetValue(days, true);
            }
        }

        #endregion

        //获取打印机，打印类型，打印模板
        [SelectChanged("#goods_print_type")]
        private void OnPrintTypeChange()
        {
            this.goodsPrintType = Q("#goods_print_type").IntegerValue;
            // Saves the chosen goods print type under smart_refund_goods_print_type, then calls
            // ReloadPrintTemplate(true).
            LDB.Cfg["smart_refund_goods_print_type"] = this.goodsPrintType;
            this.ReloadPrintTemplate(true);
        }

        IVideo video;
        Element previewArea;
        private int lastVideoId;
        private int videoRecordPlan;
        private bool isRecordVideo;
        private bool isRecordVideoRight;
        private void LoadVideo()
        {
            // Plan 0 shows the .spv controls and previews into #dv. Plan 1 shows the .hik controls
            // and previews into the playback widget. Any other plan leaves the controls as they
            // were and previewArea null.
            this.video = VideoService.GetVideoInstance(this);
            videoRecordPlan = DB.Cfg.Get("sys_video_plan", 0);
            if (videoRecordPlan == 0)
            {
                A(".hik").ForEach(e => e.SetStyleAttr("display", "none"));
                A(".spv").ForEach(e => e.SetStyleAttr("display", "block"));
                this.previewArea = Q("#dv");
            }
            else if (videoRecordPlan == 1)
            {
                A(".hik").ForEach(e => e.SetStyleAttr("display", "block"));
                A(".spv").ForEach(e => e.SetStyleAttr("display", "none"));
                this.previewArea = Q("widget[wnd_class=PlaybackVideoWindow]");
            }
        }

        /// <summary>
        /// Starts a recording for one order and returns whether it started.
        /// </summary>
        private bool NewRecord(int orderId)
        {
            // If the recorder is not already working, the video config dialog must return IDOK.
            // Otherwise the user is told recording starts only after confirming, and nothing is
            // recorded.
            if (!VideoService.VideoGetIsWorking() && this.DoModal<VideoConfigWindow, bool>() != IDOK)
            {
                this.Alert("点击视频配置界面的【确定】按钮才会开始录制！");
                return false;
            }
            //显示到预览区域
            VideoService.PreviewVideo(Q("#dv"), 150, 100);

            //开始录制
            string savePath = LDB.Cfg.Get("video_tmp_path", string.Empty);
            // Registers the video with DB.Call, passing 1 and the order id. The returned row
            // supplies the file name, which is joined to the configured temp path with a
            // backslash, and the video id, which is kept in lastVideoId.
            IDictionary<string, object> t = (IDictionary<string, object>)DB.Call("setting.Video.insertVideo", 1, orderId);
            VideoService.VideoNewRecord($@"{savePath}\{t["file_name"].ToString()}");

            this.lastVideoId = t["video_id"].ToInteger();
            return true;
        }

        /// <summary>
        /// Stops any recording and preview when video was loaded. It always returns true, so
        /// closing is never blocked here.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            if (video != null)
            {
                video.CloseRecordAndPreviewVideo(false);
            }
            return true;
        }

        protected override void OnUnload()
        {
            // Both interval timers are cleared first, so no CheckFocus or image callback runs
            // after the window is gone.
            Window.ClearTimer(this.timerId);
            Window.ClearTimer(imgTimeId);
            this.tradeId = 0;
            this.tradeIds = null;
            this.selectCustomerId = 0;
            this.tradeOrderIds = null;

            if (audio != null)
            {
                audio.Close();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// Keeps scan input flowing into #search_value. It returns early when the box already has
        /// focus or no element is focused.
        /// </summary>
        private void CheckFocus()
        {
            //如果已经聚焦到扫描输入框，则不变
            if (searchValueElement.GetState(ElementState.STATE_FOCUS))
            {
                return;
            }
            //获取当前窗口的焦点元素
            Element focusElement = Element.FocusElement(this.Hwnd());
            if (focusElement == null)
            {
                return;
            }
            //如果当前元素不是输入框（包括下拉列表，数字输入框等），则不变（键雕等需要用到空格键）
            if (focusElement.CtrlType() != CtlType.CTL_UNKNOWN)
            {
                return;
            }

            // Focus inside the goods detail list is also left where it is, so rows can be edited.
            if (goodsDetailList.GetState(ElementState.STATE_FOCUS))
            {
                return;
            }
            //确定焦点的元素是普通文本输入框，则自动聚焦到扫描输入框
            searchValueElement.SetState(ElementState.STATE_FOCUS);
        }

        [SelectChanged("#refund_erp_reason")]
        private void OnReasonIdChane()
        {
            this.reasonId = Q("#refund_erp_reason").IntegerValue;
            // Persisting the reason here is what lets OnLoad restore it next time.
            LDB.Cfg["smart_refund_reason_id"] = this.reasonId;
        }

        [KeyDown("#search_value")]
        private bool OnSearchKeyDown(Element e, KeyArguments evt)
        {
            // Key code 88 is X. Bit 4 of AltState is the same bit OnBodyKeyDown tests for Alt
            // shortcuts. Returning true marks the key as handled.
            if (evt.KeyCode == 88 && (evt.AltState & 4) != 0)
            {
                //为了让外面的可以捕获到，需要外面绑焦点
                int searchType = Q("#search_type").IntegerValue;
                // The cycle runs 1 to 2, 2 to 3, then 3 jumps to 5 and 5 goes back to 1. Barcode
                // (4) also returns to 1.
                if (searchType == SEARCH_BY_NICK_NAME)
                {
                    searchType = SEARCH_BY_RAW_NO;
                }
                else if (searchType == SEARCH_BY_RAW_NO)
                {
                    searchType = SEARCH_BY_LOGISTICS;
                }
                else if (searchType == SEARCH_BY_BARCODE)
                {
                    searchType = SEARCH_BY_LOGISTICS;
                }
                else
                {
                    searchType++;
                }
                this.ChangeSearchType(searchType);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles window-wide shortcuts. Alt with a letter, any F1 to F12, or space, with or
        /// without Alt, is compared against the saved refund, print and swap shortcuts.
        /// </summary>
        [KeyDown("body")]
        private bool OnBodyKeyDown(Element e, KeyArguments evt)
        {
            int keyCode = evt.KeyCode.ToInteger();
            if (((evt.AltState & 4) != 0 && keyCode >= aA && keyCode <= zZ)
                || ((keyCode >= F1 && keyCode <= F12) || keyCode == BLANKSPACE))
            {
                // The shortcuts are read from local settings on every qualifying key press, so a
                // changed setting takes effect without reopening the window.
                string refundShortcut = LDB.Cfg.Get("refund_shortcut", string.Empty);
                string printShortcut = LDB.Cfg.Get("print_shortcut", string.Empty);
                string swapGoodsShortcut = LDB.Cfg.Get("swap_goods_shortcut", string.Empty);
                // Substring(4) drops "Alt" plus one separator character, so "Alt+S" becomes "S". A
                // refund shortcut without Alt is kept as stored. Print and swap shortcuts without
                // Alt are kept only if they start with F; otherwise they become empty.
                refundShortcut = refundShortcut.StartsWith("Alt") ? refundShortcut.Substring(4).ToUpper() : refundShortcut;
                printShortcut = printShortcut.StartsWith("Alt") ? printShortcut.Substring(4).ToUpper() : (printShortcut.StartsWith("F") ? printShortcut : string.Empty);
                swapGoodsShortcut = swapGoodsShortcut.StartsWith("Alt") ? swapGoodsShortcut.Substring(4).ToUpper() : (swapGoodsShortcut.StartsWith("F") ? swapGoodsShortcut : string.Empty);
                string c = string.Empty;
                // Space is turned into the text "32", so a shortcut stored as "32" matches it. F
                // keys become "F1" to "F12". Letters become their upper-case character.
                if (keyCode == BLANKSPACE)
                {
                    c = "32";
                }
                else if (keyCode >= F1 && keyCode <= F12)
                {
                    c = GetKey(keyCode);
                }
                else
                {
                    c = ((char)keyCode).ToString().ToUpper();
                }

                // Since c is never empty here, an empty shortcut never matches. Refund is checked
                // first, so it wins if two shortcuts are set to the same key.
                if (c.Equals(refundShortcut))
                {
                    this.OnClickSaveRefundGoods();

                    // After saving, focus returns to the scan box so the next scan can follow at
                    // once.
                    this.searchValueElement.SetState(ElementState.STATE_FOCUS);
                    return true;
                }
                else if (c.Equals(printShortcut))
                {
                    this.OnClickPrintTradeAll();
                    return true;
                }
                else if (c.Equals(swapGoodsShortcut))
                {
                    this.OnClickSaveSwapGoods();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps virtual-key codes 112 to 123 to the names "F1" to "F12". Any other code yields an
        /// empty string.
        /// </summary>
        private string GetKey(int keyCode)
        {
            string key = string.Empty;
            switch (keyCode)
            {
                case F1:
                    key = "F1";
                    break;
                case F1 + 1:
                    key = "F2";
                    break;
                case F1 + 2:
                    key = "F3";
                    break;
                case F1 + 3:
                    key = "F4";
                    break;
                case F1 + 4:
                    key = "F5";
                    break;
                case F1 + 5:
                    key = "F6";
                    break;
                case F1 + 6:
                    key = "F7";
                    break;
                case F1 + 7:
                    key = "F8";
                    break;
                case F1 + 8:
                    key = "F9";
                    break;
                case F1 + 9:
                    key = "F10";
                    break;
                case F1 + 10:
                    key = "F11";
                    break;
                case F12:
                    key = "F12";
                    break;
            }
            return key;
        }

        [ButtonStateChanged("#show_detail")]
        private void OnShowSnListChange(Element e)
        {
            // Stores the inverse of the button's current value as smart_refund_show_detail.
            LDB.Cfg["smart_refund_show_detail"] = !e.BoolValue;
        }

        #region 常量定义

        /// <summary>
        /// These are Windows virtual-key codes: 65 to 90 for A to Z, 112 to 123 for F1 to F12, and
        /// 32 for space.
        /// </summary>
        const int aA = 65;       // A-Z
        const int zZ = 90;
        const int F1 = 112;       // F1-F12
        const int F12 = 123;
        const int BLANKSPACE = 32;      // 32=空格键
        #endregion

    }
}
