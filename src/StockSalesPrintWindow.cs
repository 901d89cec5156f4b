/*
 * Sets up a sales stockout print window and handles its filter and detail controls. OnLoad binds
 * the detail panels to named queries and reads one batch of config values into fields used later
 * in printing. It also hides menu items whose switches are off, restores the saved warehouse
 * selection and the hide-cancelled checkbox, and starts the first trade search.
 * Warehouse-dependent work goes through getWarehouseId, which sets warehouseId and warehouseList
 * and allows zone and district loading only when exactly one warehouse is selected. The other
 * handlers maintain filter state such as receiver area, zone and invoice category, edit print
 * remarks, mark masked contact fields, and show or hide a loading overlay.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_print.html", Title = "单据处理", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Id of the one selected warehouse, written by getWarehouseId. It is reset to 0 when no
        /// warehouse_id filter is present, but keeps its previous value when several warehouses are
        /// selected, because getWarehouseId returns before assigning it.
        /// </summary>
        private int warehouseId;
        /// <summary>
        /// Obtained at the end of OnLoad through getRef with the key "stockout_print".
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        private Element tradeList;
        /// <summary>
        /// Error list window opened after a failed remark edit. OnUnload ends it and clears this
        /// field.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Set by OnClickAnalyse. OnUnload ends this dialog but does not clear the field.
        /// </summary>
        private Window exportWin;
        private bool allowSameLogisticsType = false;
        private bool isFreePrint = false;
        private bool isRefresh = false;
        private bool isRefreshPrintTip = false;
        /// <summary>
        /// Set to true by onLoading once the overlay path is taken. unLoading does nothing unless
        /// this is true, and it does not set the flag back to false.
        /// </summary>
        private bool isOnLoading = false;
        /// <summary>
        /// Loaded by LoadStockoutZone and LoadStockoutZoneMix from the per-warehouse key
        /// print_stockout_zone_id_{warehouseId}.
        /// </summary>
        private int stockoutZoneId;
        /// <summary>
        /// The three masks are separate bits, so they can be combined. For example, logistics plus
        /// pick list is 0x01 | 0x04 = 5, and testing (mask &amp; 0x02) != 0 checks for the send
        /// bill.
        /// </summary>
        private const int PRINT_MASK_LOGISTICS = 0x01;
        private const int PRINT_MASK_SENDBILL = 0x02;
        private const int PRINT_MASK_PICKLIST = 0x04;
        protected bool? forceRevertPwdOpen = null;
        private bool doRevert = false;
        private bool usePageParam = false;
        private List<int> selectedStockoutIds;
        /// <summary>
        /// Together with receiverArea, holds the result of the area dialog. The clear icon on
        /// #receiver_area_ext resets both.
        /// </summary>
        private bool allArea = false;
        private System.Collections.IList myWarehouseList = null;
        private int lastZoneId = 0;
        private int positionAllocationMode = 0;
        /// <summary>
        /// Like the other config-driven flags here, this keeps its initializer value until OnLoad
        /// overwrites it from the config batch.
        /// </summary>
        private bool refreshLogisticsCount = false;
        private bool isHiddenCancelled = false;
        private bool stockPrintSkipBlock = false;
        /// <summary>
        /// Every id parsed from the warehouse_id filter, filled even when several warehouses are
        /// selected. OnClickChgView joins it back into a comma-separated list.
        /// </summary>
        private List<int> warehouseList = new List<int>();

        protected override void OnLoad()
        {
            // Pairs each detail panel selector with the query name it is attached to, so each
            // panel is tied to its query before any trade is loaded.
            this.BindAttach(new Dictionary<string, string>() {
                { "#batch_list", "wms.stockout.Sales.recentPrintBatch" },
                { "#sorting_list", "wms.stockout.Sales.queryRecentPickOrder" },
                { "#goods_list", "wms.stockout.Sales.getDetail" },
                { "#note_list", "setting.CommonNote.queryByOrder" },
                { "#log_list", "wms.stockout.Sales.getLog" },
                { "#logistics_list", "wms.stockout.Sales.getLogisticsOrderList" },
                { "#logistics_detail_list", "wms.stockout.Waybill.listLogisticsNoSpec" },
                { "#stock_list", "wms.stockout.Sales.getDetailStock" },
                { "#goods_stock_detail_list", "wms.StockSpec.detailStockGetPositionAdapterByTrade" },
                { "#stockout_order_pick_position_list", "wms.stockout.Sales.getStockoutDetailPickPosition" },
                { "#stockout_order_pick_position_log_list", "wms.stockout.Sales.getStockoutDetailPickPositionLog" },
                { "#stockout_order_detail_position_list", "wms.stockout.Sales.getPrintDetailPosition" },
                { "#spec_lack_list", "wms.stockout.Sales.getLackSpecAdapter" }
            });


            // All switches are fetched in one call. Each GetValue below supplies its own default,
            // for example 200 for print_data_page_size and 1000 for sync_print_after_time.
            var configs = DB.Cfg.GetBatch("open_raw_parent_waybill",
                        "alloc_logistics_spec_switch", "stock_print_allow_same_logistics_type", "batch_search_use_page_param", "external_print_size",
                        "sys_not_show_bigdata_onload", "message_pump_delay_exec_time", "sc_open", 
                        "pre_sync_logistic_offline", "stockout_order_allocation_position_mode", "async_print_pick_info", "sync_print_after_time",
                        "print_data_page_size", "logistics_sync_again_switch", 
                        "refresh_after_print_logistics_sendbills", "refresh_logistics_count","stock_print_skip_block_print");
            // These values go into fields that the print flow reads later, so they must be set
            // before any print action runs.
            this.asyncPrint = configs.GetValue("async_print_pick_info", true).ToBool();
            pageSize = configs.GetValue("print_data_page_size", 200).ToInteger();
            refreshAfterPrintLogisticsSendbills = configs.GetValue("refresh_after_print_logistics_sendbills", true).ToBool();
            refreshLogisticsCount = configs.GetValue("refresh_logistics_count", false).ToBool();
            stockPrintSkipBlock = configs.GetValue("stock_print_skip_block_print", true).ToBool();
            // When the raw parent waybill switch is off, its menu item is hidden, not removed.
            bool openRawParentWaybill = configs.GetValue("open_raw_parent_waybill", true).ToBool();
            if (!openRawParentWaybill)
            {
                Q("#mun_get_raw_parent_waybill").SetStyleAttr("display", "none");
            }
            // The spec-allocation switch is read as an integer. Only 0 hides the spec logistics
            // list, and any other value leaves it visible.
            int specAllocLogistics = configs.GetValue("alloc_logistics_spec_switch", 0).ToInteger();
            // Interval between logistics prints. It defaults to 1000 when the key is absent.
            intervalMills = configs.GetValue("sync_print_after_time", 1000).ToInteger();
            if (specAllocLogistics == 0)
            {
                Q("#logistics_detail_list_spec").SetStyleAttr("display", "none");
            }
            if (configs.GetValue("pre_sync_logistic_offline", false).ToBool() == false)
            {
                Q("#mnu_pre_sync_logistic_offline").SetStyleAttr("display", "none");
            }
            if (configs.GetValue("logistics_sync_again_switch", false).ToBool() == false)
            {
                Q("#mnu_sync_logistic_again").SetStyleAttr("display", "none");
            }

            // The PDF print menu item stays visible only when the OpenSfPrintPdf print setting is
            // on.
            if (PrintSetting.OpenSfPrintPdf.GetValue(false) == false)
            {
                Q("#mnu_pdf_print_logistics").SetStyleAttr("display", "none");
            }

            // 每次打开界面默认为网络模式
            LDB.Cfg["sales_print_is_query"] = 0;
            // Restores the hide-cancelled checkbox from local config. clickIsHiddenCancelled
            // writes it back whenever the box changes.
            isHiddenCancelled = LDB.Cfg.Get("is_hidden_cancelled_print", false);
            Q("#is_hidden_cancelled").SetValue(isHiddenCancelled);
            
            OnClickTarget();
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, String.Empty, "#trade_type_prop");
            this.allowSameLogisticsType = configs.GetValue("stock_print_allow_same_logistics_type", false).ToBool();
            this.usePageParam = configs.GetValue("batch_search_use_page_param", false).ToBool();
            // isFreePrint is still false at this point, so the free-mix checkbox always starts
            // unchecked.
            Q("#cfg_print_free_mix").Value = this.isFreePrint;
            // Copies the asynchronous print setting into cfg_print_optimize each time the window
            // opens.
            LDB.Cfg["cfg_print_optimize"] = PrintSetting.OpenAsynchronousPrint.GetValue(false);
            externalPrintSize = configs.GetValue("external_print_size", 0).ToInteger();
            positionAllocationMode = configs.GetValue("stockout_order_allocation_position_mode", 0).ToInteger();
            //待打印
            this.tradeList = Q("#trade_list");
            // Split on an empty saved string gives one empty element, so this list never has zero
            // items and the Count check below is always true. With nothing saved, the select
            // receives [""].
            System.Collections.Generic.List<string> warehouseIds =  new System.Collections.Generic.List<string>(LDB.Cfg.Get("wms_sales_out_print_warehouse_ids", string.Empty).Split(','));
            if(warehouseIds.Count > 0)
            {

                Q("#sel_warehouse").SetValue(warehouseIds);
            }
            // Checks the selection without an alert. Zone dropdowns load only when exactly one
            // warehouse with a positive id is selected, and the load is deferred by 100 ms.
            var flag = this.getWarehouseId(false);
            if (flag && this.warehouseId > 0)
            {
                SetTimeout(() =>
                {
                    this.LoadStockoutZoneMix();
                }, 100);
            }
            // A trade_no argument only prefills the trade number filter. A type argument also sets
            // status to -2, applies the passed warehouse and searches at once.
            if (args != null)
            {
                // 判断dialog传入的参数 如果是单号
                if (args.ContainsKey("trade_no")){
                    Q("[qp=trade_no]").SetValue(args.GetValue("trade_no", String.Empty));
                }
                // 女装 解析WMS 单据
                if (args.ContainsKey("type"))
                {
                   Q("[qp=status]").SetValue(-2);
                   // This runs before OnSearch so that the search already uses the warehouse taken
                   // from args.
                   this.resetWarehouseAndSetValue();
                   this.OnSearch();
                }
            }
            // With sys_not_show_bigdata_onload on, the trade list is only attached to its query
            // and no data loads until the user searches.
            if (configs.GetValue("sys_not_show_bigdata_onload", false).ToBool())
            {
                Q("#trade_list").Xcall("attach",new object[]{ "wms.stockout.Sales.query" });
            }
            else
            {
                // The filter values are captured now, so the search deferred by 10 ms uses the
                // filters as they stood at load.
                var queryParams = this.getQueryParams();
                SetTimeout(() =>
                {
                    this.SearchImpl(queryParams);
                },10);
            }

            this.InitRemarkMask();
            // Shared batch print context, looked up by the key "stockout_print".
            this.printContext = BatchPrintUtils.BatchPrintContext.getRef("stockout_print");
            this.messagePumpDelayExecTime = configs.GetValue("message_pump_delay_exec_time", 300000).ToInteger();
            // The menu bar notice appears on every open until the user answers OK (result 1). A
            // cancel leaves the flag true, so the notice shows again next time.
            SetTimeout(() =>
            {
                bool isShow = LDB.Cfg.Get("stock_sales_first_open_changed_menu_bar", true);
                if (isShow)
                {
                    int result = DoModal<MenubarUpdateNoticeWindow, string>(null, string.Empty);
                    // 结果类型范围为： 0 BUTTON_IDEND_CANCEL  1 BUTTON_IDEND_OK
                    // 如果点击了确定按钮则不再显示
                    if (result == 1)
                    {
                        LDB.Cfg["stock_sales_first_open_changed_menu_bar"] = false;
                    }
                }
            }, 100, false);
            //是否开启sc功能
            bool scOpen = configs.GetValue("sc_open", false).ToBool();
            // With sc off, the code detail panel is only hidden, but the purchase pre-batch menu
            // item is destroyed outright.
            if (!scOpen)
            {
                Q("[panel='sc_code_detail']").SetStyleAttr("display", "none");
                Q("#mnu_purchase_pre_batch").Destroy();
            }
            // 备货单定位模式，未开启直接隐藏按钮
            if (positionAllocationMode != 2)
            {
                // Only allocation mode 2 keeps this button. Modes 0, 1 and any other value hide
                // it.
                Q("#btn_supply_stock_gather").SetStyleAttr("display", "none");
            }
        }

        [ButtonStateChanged("#is_hidden_cancelled")]
        private void clickIsHiddenCancelled()
        {
            // Persists the checkbox at once, so the next OnLoad restores the same state.
            isHiddenCancelled = Q("#is_hidden_cancelled").GetValue().ToBool();
            LDB.Cfg.Set("is_hidden_cancelled_print", isHiddenCancelled);
        }

        /// <summary>
        /// Called only when args contains "type". args["warehouse_id"] must be present and hold a
        /// string, because the explicit cast fails for any other type.
        /// </summary>
        private void resetWarehouseAndSetValue()
        {
            Q("[qp=warehouse_id]").FillDelay();
            Q("[qp=warehouse_id]").RemoveAttr("auto_bind");
            string warehouseId = (string)args["warehouse_id"];
            Q("[qp=warehouse_id]").SetValue(warehouseId);

        }
        /// <summary>
        /// Passing 0 always shows the overlay. Any other count shows it only when it reaches
        /// LOADING_MIN_TRADE_NUM: with the default 500, a count of 300 returns at once and 500
        /// shows the overlay.
        /// </summary>
        protected void onLoading(int num)
        {
            if (num != 0 && num < LOADING_MIN_TRADE_NUM) {
                return;
            }
            isOnLoading = true;
            // The body is disabled before the .loading lookup, so input stays blocked even when no
            // overlay element exists.
            Q("body").SetState(ElementState.STATE_DISABLED);
            var loading = Q(".loading");
            if (loading == null) {
                return;
            }
            loading.SetStyleAttr("display", "block");
        }
        /// <summary>
        /// Re-enables the body and hides the overlay, but only after an earlier onLoading has set
        /// isOnLoading.
        /// </summary>
        protected void unLoading() {
            if (!isOnLoading) {
                return;
            }
            Q("body").ChangeState(false, ElementState.STATE_DISABLED);
            var loading = Q(".loading");
            if (loading == null) {
                return;
            }
            loading.SetStyleAttr("display", "none");
        }
        //select 事件，发票类型改变
        [SelectChanged("#invoice_type")]
        private void OnInvoiceTypeChange()
        {
            // A one-character "2" clears the disabled state with category -1. "0" disables it with
            // -1, and any other single character disables it with 0. Empty or longer values, such
            // as a multi-select list, disable it with -1.
            string invoice_type = Q("#invoice_type").StringValue;
            if (invoice_type.Length == 1) {
                if ("2".Equals(invoice_type)) {
                    Q("#invoice_category").SetValue(-1);
                    Q("#invoice_category").SetState(0, ElementState.STATE_DISABLED);
                } else if ("0".Equals(invoice_type)) {
                    Q("#invoice_category").SetValue(-1);
                    Q("#invoice_category").SetState(ElementState.STATE_DISABLED, 0);

                } else {
                    
                    Q("#invoice_category").SetValue(0);
                    Q("#invoice_category").SetState(ElementState.STATE_DISABLED, 0);
                }
            }
            else {
                Q("#invoice_category").SetValue(-1);
                Q("#invoice_category").SetState(ElementState.STATE_DISABLED, 0);

            }
        }

        /// <summary>
        /// Emptied in OnUnload, so its contents do not outlive the window.
        /// </summary>
        private Dictionary<string, PrintContext> printersMap = new Dictionary<string, PrintContext>();
        SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        private List<String> imgUrls = new List<string>();
        /// <summary>
        /// Together with lastedRemarkMask, this tracks remark mask clicks. ResetRemarkMask sets it
        /// back to true and empties the list.
        /// </summary>
        private bool firstClickRemarkMask = true;
        private List<int> lastedRemarkMask = new List<int>();

        // 加载订单的最小条数， 小于 LOADING_MIN_TRADE_NUM 则不显示蒙层
        protected int LOADING_MIN_TRADE_NUM = 500;
        // ------------------Lodop参数开始------------------
        private int externalPrintSize = -1;
        private string curPrintBatchNo = string.Empty;
        private int messagePumpDelayExecTime = 300000;
        private string forceCreatePwd = string.Empty;
        private int pickListCount = 1;
        // 拣货单容纳量
        private int pickListSize = 1;
        private int pickListMinOrder = 1;
        private System.Collections.IList succeedCreatedPickOrderList = new List<object>();
        // 区域选择
        private List<AddressNewItem> receiverArea = new List<AddressNewItem>();

        /// <summary>
        /// Needs a single warehouse and alerts otherwise. The "全部" option (-1) built in
        /// LoadStockoutZoneMix is sent as -2, the same value used when the warehouse changes,
        /// before the district select is rebound.
        /// </summary>
        [SelectChanged("#zone_id")]
        private void OnZoneListChange() {
            if (!this.getWarehouseId(true)) {
                return;
            }
            int zone_id = Q("#zone_id").IntegerValue;
            if (zone_id == -1) {
                zone_id = -2;
            }
            Q("#pick_district_id").Xcall("bind_select", new object[] { "setting.WarehouseDistrict.getDistrictList", this.warehouseId, zone_id, 2 });
        }

        /// <summary>
        /// The dialog starts from the current selection. The fields and the display text change
        /// only when it returns IDOK.
        /// </summary>
        [Click("#btn_select_area")]
        private void OnClickSelectArea() {
            AreaSelectNewParams areaSelectParams = new AreaSelectNewParams();
            areaSelectParams.Title = "省市区选择";
            areaSelectParams.SelectedArea = this.receiverArea;
            areaSelectParams.allArea = this.allArea;
            if (DoModal<AreaSelectNewWindow, AreaSelectNewParams>(null, areaSelectParams) == IDOK)
            {
                this.receiverArea = areaSelectParams.SelectedArea;
                this.allArea = areaSelectParams.allArea;
                // The field reads "已选择" when all areas are chosen or at least one area is picked,
                // and is blank otherwise.
                if (this.allArea || this.receiverArea.Count > 0)
                {
                    Q("#receiver_area_ext").SetValue("已选择");
                }
                else
                {
                    Q("#receiver_area_ext").SetValue(string.Empty);
                }
            }
        }

        /// <summary>
        /// Reacts only to clicks on the field's icon. It clears both the text and the stored
        /// selection, including the all-area flag.
        /// </summary>
        [Event(Code = 1u, Cmd = 0x8003u, Target = "#receiver_area_ext")]
        private void OnMouseClearReceiverArea(Element e, MouseArguments evt) {
            if (!evt.IsOnIcon) {
                return;
            }
            Q("#receiver_area_ext").SetValue(string.Empty);
            this.receiverArea = new List<AddressNewItem>();
            this.allArea = false;
        }

        private bool asyncPrint = true;
        // 快递单的间隔
        private int intervalMills = 1000;

        /// <summary>
        /// Clears the template cache and ends both child dialogs.
        /// </summary>
        protected override void OnUnload() {
            if (templates != null) {
                templates.Clear();
            }
            if (errorWin != null) {
                errorWin.EndDialog();
                errorWin = null;
            }
            if (exportWin != null) {
                exportWin.EndDialog();
            }
        }

        /// <summary>
        /// Loads the zone list for the single selected warehouse and restores the saved zone. A
        /// zone id saved only in local config is moved into DB config and zeroed locally. For
        /// example, DB 0 and LDB 7 become DB 7 and LDB 0, with zone 7 selected.
        /// </summary>
        private void LoadStockoutZone() {
            if (!this.getWarehouseId()) {
                return;
            }

            var stockoutZone = Q("#stockout_zone");
            List<int> zoneTypes = new List<int>() {
                (int)WarehouseZoneType.PICK,
                (int)WarehouseZoneType.PICK_AND_RETURN,
                (int)WarehouseZoneType.SORT_WALL
            };
            // 在线模式
            stockoutZone.DbBindList("setting.WarehousePosition.getZoneListByTypes", this.warehouseId, zoneTypes);

            stockoutZoneId = DB.Cfg.Get("print_stockout_zone_id_" + this.warehouseId, 0);

            if (stockoutZoneId == 0) {
                stockoutZoneId = LDB.Cfg.Get("print_stockout_zone_id_" + this.warehouseId, 0);
                DB.Cfg.Set("print_stockout_zone_id_" + this.warehouseId, stockoutZoneId);
                LDB.Cfg.Set("print_stockout_zone_id_" + this.warehouseId, 0);
            }

            // If the saved zone is in the list, it is checked. For a non-zero zone, the first
            // entry is unchecked so that it is not checked alongside the specific zone.
            Element zoneByNo = stockoutZone.Q(string.Format("li[value={0}]", this.stockoutZoneId));
            if (zoneByNo != null) {
                zoneByNo.SetState(ElementState.STATE_CHECKED);
                // 全部不选中
                if (stockoutZoneId != 0) {
                    stockoutZone.Child(0).SetState(0, ElementState.STATE_CHECKED);
                }
            }
        }

        /// <summary>
        /// Rebuilds three dropdowns for the single selected warehouse: the zone filter led by "全部"
        /// (-1), and the stockout and pick list zones led by "无" (0).
        /// </summary>
        private void LoadStockoutZoneMix() {
            if (!this.getWarehouseId()) {
                return;
            }

            Element zoneIdMix = Q("#zone_id");
            Element stockoutZone = Q("#stockout_zone_id_mix");
            Element pickListZone = Q("#pick_list_zone_id_mix");
            Element zoneIdMixPopup = zoneIdMix.FindFirst("popup");
            Element stockoutZonePopup = stockoutZone.FindFirst("popup");
            Element pickListZonePopup = pickListZone.FindFirst("popup");
            zoneIdMixPopup.SetHtml("<option #zone_id_ value=\"-1\">全部</option>", 0);
            stockoutZonePopup.SetHtml("<option value=\"0\">无</option>", 0);
            pickListZonePopup.SetHtml("<option value=\"0\">无</option>", 0);

            List<int> zoneTypes = new List<int>() {
                (int)WarehouseZoneType.PICK,
                (int)WarehouseZoneType.PICK_AND_RETURN,
                (int)WarehouseZoneType.SORT_WALL
            };
            RowSet rs = DB.Rows("setting.WarehousePosition.getZoneListByTypes", this.warehouseId, zoneTypes);
            // One option is created per zone row for each popup, so every dropdown gets its own
            // copy with the same value and text.
            foreach (Row areaContent in rs) {
                Element pElement1 = (new Element("option")).SetAttr("value", (int)areaContent["zone_id"]).SetText((string)areaContent["zone_no"]);
                Element pElement = (new Element("option")).SetAttr("value", (int)areaContent["zone_id"]).SetText((string)areaContent["zone_no"]);
                Element pElement2 = (new Element("option")).SetAttr("value", (int)areaContent["zone_id"]).SetText((string)areaContent["zone_no"]);
                zoneIdMixPopup.Append(pElement1);
                stockoutZonePopup.Append(pElement);
                pickListZonePopup.Append(pElement2);
            }
            // The pick list zone is restored from local config only. It has no DB migration like
            // the stockout zone below.
            pickListZone.SetValue(LDB.Cfg.Get("pick_list_zone_id_mix", 0));

            // The same local-to-DB migration as LoadStockoutZone, so both paths read one stored
            // value per warehouse.
            stockoutZoneId = DB.Cfg.Get("print_stockout_zone_id_" + this.warehouseId, 0);

            if (stockoutZoneId == 0) {
                stockoutZoneId = LDB.Cfg.Get("print_stockout_zone_id_" + this.warehouseId, 0);
                DB.Cfg.Set("print_stockout_zone_id_" + this.warehouseId, stockoutZoneId);
                LDB.Cfg.Set("print_stockout_zone_id_" + this.warehouseId, 0);
            }

            stockoutZone.SetValue(this.stockoutZoneId);
        }

        /// <summary>
        /// Gives an empty fuzzy attribute to each of five detail fields whose text contains '*'.
        /// Fields without '*' are left untouched, so this method never removes a fuzzy attribute.
        /// Only virtual_mobile on the mobile field is always removed.
        /// </summary>
        protected void UpdatePhoneFuzzy()
        {
            Element receiverMobileEle = Q("#trade_detail").Field("receiver_mobile");
            string receiverMobile = receiverMobileEle.StringValue;
            receiverMobileEle.RemoveAttr("virtual_mobile");
            if (receiverMobile.Contains("*"))
            {
                receiverMobileEle.SetAttr("fuzzy", string.Empty);
            }

            Element receiverTelnoEle = Q("#trade_detail").Field("receiver_telno");
            string receiverTelno = receiverTelnoEle.StringValue;
            if (receiverTelno.Contains("*"))
            {
                receiverTelnoEle.SetAttr("fuzzy", string.Empty);
            }

            Element buyerNickEle = Q("#trade_detail").Field("buyer_nick");
            string buyerNick = buyerNickEle.StringValue;
            if (buyerNick.Contains("*"))
            {
                buyerNickEle.SetAttr("fuzzy", string.Empty);
            }

            Element receiverNameEle = Q("#trade_detail").Field("receiver_name");
            string receiverName = receiverNameEle.StringValue;
            if (receiverName.Contains("*"))
            {
                receiverNameEle.SetAttr("fuzzy", string.Empty);
            }

            Element receiverAddressEle = Q("#trade_detail").Field("receiver_address");
            string receiverAddress = receiverAddressEle.StringValue;
            if (receiverAddress.Contains("*"))
            {
                receiverAddressEle.SetAttr("fuzzy", string.Empty);
            }
        }

        /// <summary>
        /// Reacts only to icon clicks. It passes the clicked element, its field attribute and the
        /// detail's stockout_id (0 when absent) to PddViewCheckWindow.
        /// </summary>
        [MouseUp("#receiver_mobile,#receiver_telno,#buyer_nick,#receiver_name,#receiver_address")]
        protected void OnShowUnFuzzlyInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }

            int stockoutId = Q("[name=trade_detail]").GetData("stockout_id", 0);
            PddViewCheckWindow pddViewCheckWindow = new PddViewCheckWindow();
            pddViewCheckWindow.setPddVirtualFields(e, 1, stockoutId, e.Attr("field"), false);
        }

        /// <summary>
        /// Reacts only to clicks on the title's icon. A selected row is not enough: #remark must
        /// also carry a non-zero trade_id and stockout_id.
        /// </summary>
        [MouseEvent("#print_title", 0x10004u)]
        private void OnModifyPrintRemark(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }

            Element selectedRow = Q("#trade_list").SelectedRow();
            if (selectedRow == null)
            {
                Alert("请选择订单");
                return;
            }

            int srcOrderId = Q("#remark").GetData("trade_id", 0);
            int stockoutId = Q("#remark").GetData("stockout_id", 0);
            if (srcOrderId == 0 || stockoutId == 0)
            {
                Alert("请选择订单");
                return;
            }

            // The dialog is prefilled with the current print remark and targets the one trade id.
            TradeRemarkParams param = new TradeRemarkParams() { TradeIds = new List<int>() { srcOrderId }, Remark = Q("#print_remark").StringValue };
            if (DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, param) == IDOK)
            {
                // If errors are reported, they are listed and the displayed remark is kept.
                // Otherwise the new remark is shown and only this stockout is refreshed.
                if (param.Errorlist != null && param.Errorlist.Count > 0)
                {
                    this.errorWin = ErrorListWindow.Show(this, new ErrorListParams() {   Title = "打印备注修改失败原因", Key = "order_id",
                        Head = new CommonUtil.TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } }, Rows = param.Errorlist });
                }
                else
                {
                    Q("#print_remark").SetValue(param.Remark);
                    RefreshSelectedTrades(new List<int>() { stockoutId },true);
                }
            }
        }

        // 批量修改打印备注
        [Command("#mnu_print_remark_set")]
        [Click("#mnu_print_remark_set")]
        private void OnSetPrintRemark() {
            // 获取选中的行
            List<int> tradeIds = new List<int>();
            // Collects src_order_id from checked, visible rows, excluding the header. A row
            // without that data adds 0 instead of being skipped.
            Q("#trade_list").ForEach(element =>{
                //网导销售单当打印的模块用，则取销售单的src_order_id
                tradeIds.Add(element.GetData("src_order_id", 0));
            }, "tr:not(.header):checked:not([hidden])");

            if (tradeIds.Count == 0) {
                Alert("请选择要修改打印备注的订单");
                return;
            }
            //处理二次授权后，回调受限制的情况
            this.BatchForce<Dictionary<string, object>>((string forcePwd) =>
            {
                // The password from the BatchForce callback travels with the request, so the
                // dialog runs only inside that callback.
                TradeRemarkParams param = new TradeRemarkParams() { TradeIds = tradeIds, BatchForcePwd = forcePwd };
                if (DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, param) == IDOK)
                {
                    if (param.Errorlist != null && param.Errorlist.Count > 0)
                    {
                        this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "打印备注修改失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = param.Errorlist
                        });
                    }

                    // After OK, the whole list is refreshed whether or not some trades failed.
                    Q("#trade_list").DbRefresh();

                }
            });
        }

        /// <summary>
        /// Runs only after the user confirms. It needs exactly one warehouse: a null selection or
        /// more than one id is rejected.
        /// </summary>
        [Click("#mnu_identical_goods_analyse")]
        private void OnClickAnalyse()
        {
            if (!Confirm("同品单据分析效率较低,尽量避免高峰期使用,确定继续分析?"))
            {
                return;
            }
            int[] warehouseIds = (int[])Q("[qp=warehouse_id]").Value;
            if (warehouseIds == null || warehouseIds.Length > 1)
            {
                Alert("请选择一个仓库");
                return;
            }
            // ShowSelectedOrders is passed as the callback that receives the chosen orders.
            exportWin = StockoutOrderIdenticalGoodsAnalyseWindow.Show(this, warehouseIds[0],new SelectIdenticalOrders(ShowSelectedOrders));
        }

        /// <summary>
        /// Searches with the current filters plus import_no_type "8", passing the received strings
        /// as the extra list argument.
        /// </summary>
        private void ShowSelectedOrders(List<String> md5StrList)
        {
            var qps = this.getQueryParams();
            var paramList = md5StrList.ConvertAll(c => c.ToString()).ToArray();
            qps.Add("import_no_type", "8");
            this.BindTradeQuery(qps, paramList);
        }

        /// <summary>
        /// The page bind runs inside a Protect(true, 180000) scope that is disposed as soon as the
        /// bind returns.
        /// </summary>
        protected void BindTradeQuery(IDictionary<string, object> qps, String[] tidOrLogisticsList)
        {
            using (DB.Protect(true, 180000))
            {
                tradeList.DbPageBind("wms.stockout.Sales.query", qps, tidOrLogisticsList);
            }
        }

        /// <summary>
        /// Saves the raw warehouse selection under the key that OnLoad reads back, then refreshes
        /// the zone and district controls for the new selection.
        /// </summary>
        [SelectChanged("#sel_warehouse")]
        private void OnWareouseChanged(Element e)
        {
            var qps = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
            string warehouseIds = qps.GetValue("warehouse_id", "").ToString();
            LDB.Cfg.Set("wms_sales_out_print_warehouse_ids", warehouseIds);
            if (!qps.ContainsKey("warehouse_id"))
            {
                warehouseId = 0;
            }

            // Zone dropdowns load only for a single warehouse, deferred 100 ms. Districts are
            // rebound with zone -2, the same value OnZoneListChange sends for "全部".
            if (this.getWarehouseId(false))
            {
                SetTimeout(() =>
                {
                    this.LoadStockoutZoneMix();
                }, 100);
                Q("#pick_district_id").Xcall("bind_select", new object[] { "setting.WarehouseDistrict.getDistrictList", this.warehouseId, -2, 2 });
            }
            else
            {
                // Otherwise every zone control is cleared and reset. The district bind uses
                // warehouseId, which is 0 when no filter is present but keeps its previous id when
                // several warehouses are selected.
                Q("#stockout_zone").ListViewClear();
                Q("#stockout_zone_id_mix").SetValue(0);
                Q("#stockout_zone_id_mix").ListViewClear();
                Q("#zone_id").SetValue(-1);
                Q("#zone_id").ListViewClear();
                Q("#pick_district_id").Xcall("bind_select", new object[] { "setting.WarehouseDistrict.getDistrictList", this.warehouseId, -2, 2 });
                Q("#pick_district_id").SetValue(new List<String>());
            }
        }

        /// <summary>
        /// Parses the comma-separated warehouse_id filter. "3,5" fills warehouseList with [3, 5]
        /// and returns false, while "3" sets warehouseId to 3 and returns true. A missing filter
        /// sets warehouseId to 0, leaves warehouseList unchanged and returns false.
        /// </summary>
        private bool getWarehouseId(bool showAlert = true)
        {
            var qps = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
            if (!qps.ContainsKey("warehouse_id"))
            {
                warehouseId = 0;
                if (showAlert)
                {
                    Alert("选中全部仓库，禁止该操作！请单选重试");
                }
                return false;
            }

            List<String> parts = new List<String>(qps.GetValue("warehouse_id", "").ToString().Split(','));
            this.warehouseList = parts.ConvertAll<int>(x => x.ToInteger());
            if (parts.Count > 1)
            {
                if (showAlert)
                {
                    Alert("选中多个仓库，禁止该操作！请单选重试");
                }
                return false;
            }

            warehouseId = parts[0].ToInteger();
            return true;
        }

        /// <summary>
        /// A double-click on a sorting row lists that pick number's trades with status 0 and zone
        /// 0. It then clears the note count and re-attaches the note list.
        /// </summary>
        [DblClickTR("#sorting_list")]
        private void OnClickChgView()
        {
            Element element = Q("#sorting_list > tr:checked");
            if (element == null)
            {
                Alert("选择货品无效，请重新选择!");
                return;
            }
            string picklistNo = element.GetData("pick_no", String.Empty);
            IDictionary<string, object> qps = new Dictionary<string, object>();
            // The full warehouse list goes into warehouse_id, while stockout_warehouse_id uses the
            // single warehouseId.
            qps.Add("warehouse_id", String.Join(",", this.warehouseList));
            qps.Add("warehouse_type", 1);
            qps.Add("stockout_warehouse_id", this.warehouseId);
            qps.Add("stockout_zone_id", 0);
            qps.Add("status", 0);
            qps.Add("picklist_no", picklistNo);
            tradeList.DbPageBind("wms.stockout.Sales.query", qps);
            Q("#note_count").SetValue(String.Empty);
            Q("#note_list").Xcall("attach", new object[] { "setting.CommonNote.queryByOrder" });
        }

        /// <summary>
        /// Hides and disables the first two remark mask buttons. The third gets the id
        /// reset_remark_mask, which the ResetRemarkMask click handler targets, so OnLoad must call
        /// this first.
        /// </summary>
        private void InitRemarkMask()
        {
            Element hiddenEle1 = Q("#remark_mask div button:nth-child(1)");
            hiddenEle1.SetAttr("disabled", "disabled");
            hiddenEle1.SetStyleAttr("display", "none");

            Element hiddenEle2 = Q("#remark_mask div button:nth-child(2)");
            hiddenEle2.SetAttr("disabled", "disabled");
            hiddenEle2.SetStyleAttr("display", "none");

            Element resetEle = Q("#remark_mask div button:nth-child(3)");
            resetEle.SetAttr("id", "reset_remark_mask");
        }

        /// <summary>
        /// Restarts remark mask tracking, so the next click is handled as a first click with no
        /// remembered mask values.
        /// </summary>
        [Click("#reset_remark_mask")]
        private void ResetRemarkMask()
        {
            this.firstClickRemarkMask = true;
            this.lastedRemarkMask.Clear();
        }
        /// <summary>
        /// Set in OnLoad from refresh_after_print_logistics_sendbills, which defaults to true.
        /// </summary>
        private bool refreshAfterPrintLogisticsSendbills = true;
    }
}
