#pragma warning disable 660,661
namespace LorreZo.Control
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using LorreZo.Model;

    using global::Htmlayout;
    using CommonUtil;

    /// <summary>
    /// The window is bound to an HTML view. Every per-batch collection below is recreated by
    /// initGlobalData, so any reference kept across a batch change points at stale data.
    /// </summary>
    [Htmlayout.WindowAttribute(View = "stock/stock_sales/stock_sales_sort.html", 
        Title = "包裹分拣", Style = Htmlayout.Style.WS_CHILD|Htmlayout.Style.WS_VISIBLE|Htmlayout.Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    class StockSalesSortWindow : BaseWindow<object>
    {
        // --------------------设置页--------------------
        private CommonUtil.WaveOut audio;
        /// <summary>
        /// Holds one of the PRINT_TYPE_* values. Dynamic mode forces it to one-by-one. AtOncePrint
        /// prints only in that mode, ConfirmSort prints only in after-sort mode, and the batch
        /// handlers print at once only in the immediate mode.
        /// </summary>
        private int printType = 0;
        private const int PRINT_STATUS_NOT_PRINTED = 0;
        private const int PRINT_TYPE_NONE = 0;
        private const int PRINT_TYPE_ONE_BY_ONE = 1;
        private const int PRINT_TYPE_AFTER_SORT = 2;
        /// <summary>
        /// Checked only right after ScanPicklist, in OnPickListNoChanged and in OnClickConfirm. It
        /// prints the whole batch without waiting for any sorting.
        /// </summary>
        private const int PRINT_TYPE_IMMEDIAELY = 3; //波次分拣页面切换波次单号自动触发打印单据不弹出窗口
        //用作打印面单提示信息:订单逆向状态，拦截，缺货，订单状态
        private int pickTip = 0;
        /// <summary>
        /// The tip values are distinct bits, so pickTip can hold several at once. For example, a
        /// batch with one blocked order and one lacking order ends with 2|4 = 6, which
        /// convertPickTipMessage turns into two names.
        /// </summary>
        private const int PICK_TIP_NONE = 0;	// Normal
        private const int PICK_TIP_CANCEL = 1;	// 驳回
        private const int PICK_TIP_BLOCK = 2;	//拦截
        private const int PICK_TIP_LACK = 4;		// 缺货
        private const int PICK_TIP_CONSIGNED = 8; // 已发货
        /// <summary>
        /// Bit tested against the stockout_consign_after_sort_pick setting in ConfirmSort to decide
        /// whether sorted orders are offered for consignment.
        /// </summary>
        private const int STOCKOUT_CONSIGN_AFTER_SORT_MARK = 1; //单据分拣完成后自动标记

        /// <summary>
        /// Basket states are stored as the "status" attribute of each basket div, and the code
        /// reads them back to route scans. STATUS_REMOVED is set only in dynamic mode, to free a
        /// basket whose order is finished or pulled out.
        /// </summary>
        private const int STATUS_REMOVED = -1;//已移除
        private const int STATUS_SORTING = 0; // 分货中
        private const int STATUS_PART_SORTED = 1; // 已部分分货
        private const int STATUS_FULL_SORTED = 2; // 分货完成
        private const int STATUS_BLOCKED = 3; // 已拦截
        private const int STATUS_LACK_GOODS = 4; // 缺货

        //分拣类型
        private const int SORT_BY_SPEC = 0; //按规格分拣
        /// <summary>
        /// Basket mode differs from spec mode only in ScanSpec: one scan moves the whole remaining
        /// quantity of that spec into the order instead of one unit.
        /// </summary>
        private const int SORT_BY_BASKETS = 1; //按筐分拣
        /// <summary>
        /// In goods mode a scan does not fill baskets directly. The previous spec (lastSpecId) is
        /// handed out to every order when a different spec is scanned, the batch is confirmed, or
        /// no-barcode sort is used.
        /// </summary>
        private const int SORT_BY_GOODS = 2; //按货品分拣,上架,集货场

        /// <summary>
        /// Compared with the batch's pick_status. Only at exactly this value is saved progress
        /// checked against the current mode, and any higher value forces isSortFinished to true.
        /// </summary>
        private const int PICK_STATUS_SORTING = 35;

        private bool enableAudio;
        // 消息框
        private bool enableMsgbox;

        /// <summary>
        /// True only when the column count is between 2 and 15. When false, adjustPanelLayout keeps
        /// the fixed 160px basket size and margins.
        /// </summary>
        private bool enableBaskets;

        /// <summary>
        /// Read from configuration and used only in checkOrderBeforePrint. Any positive value skips
        /// orders with status 65 or below, and the value 2 also skips orders that have a block
        /// reason.
        /// </summary>
        private int notPrintExcepOrderMask = 0;

        /// <summary>
        /// Shared print context taken with getRef at load and given back with releaseRef at unload
        /// under the same "sales_sort" key. It is cleared after printer settings change.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;

        [Htmlayout.Bind("#stockout_list")]
        private Htmlayout.Element stockoutListTable;

        [Htmlayout.Bind("#goods_info_list")]
        private Htmlayout.Element goodsInfoList;

        [Htmlayout.Bind("#edt_picklist_no")]
        private Htmlayout.Element edtPicklistNo;

        //条码类型
        private const int SCAN_TYPE_PICKLIST = 0;
        private const int SCAN_TYPE_GOODS = 1;
        /// <summary>
        /// Decides whether OnClickConfirm treats the input as a batch number or as a goods barcode.
        /// ScanPicklist switches it to goods while sorting is open, and ConfirmSort and a sort-type
        /// change switch it back.
        /// </summary>
        [Htmlayout.Bind("#scan_type")]
        private Htmlayout.Element elScanType;

        //正常的单据ID
        private List<int> stockoutListNormal;
        //所有单据
        private List<OrderFlag> stockoutListAll;

        //扫描货品后通过此map查找需要还原的子单
        private Dictionary<int, OrderSpec> stockoutSpecInfoMap;

        //初始分拣波次信息
        private Dictionary<int, OrderSpec> stockoutSpecInfoAll;

        // 缺货的规格集合
        private List<int> lackSpecList;
        // 已还原的规格集合
        private List<int> restoredSpecList;

        //已分拣完成的单据集合
        private List<int> stockoutListAlreadyComplete;
        //本次分拣完成的单据集合
        private List<int> stockoutListComplete;

        //key 分拣条码, value 订单集合
        private Dictionary<int, List<int>> goodsMap;
        //key 订单ID
        private Dictionary<int, NumInfo> numMap;

        /// <summary>
        /// Batch id returned by startSortAndFetch. While it is 0, no batch is loaded, and
        /// adjustPanelLayout and OnClickUnsortGoods return early. Every save and confirm call sends
        /// it.
        /// </summary>
        private int pickId = 0;

        /// <summary>
        /// Maps each order to its logistics id. AtOncePrint needs it to build the single-order
        /// print adapter.
        /// </summary>
        private Dictionary<int, int> stockoutIdLogisticsIdMap = null;

        /// <summary>
        /// Batch-level picked quantity. ConfirmSort compares it with the sum of sorted counts of
        /// normal orders and asks before ending when they differ.
        /// </summary>
        private decimal pickedNum;//波次级别已拣数量

        /// <summary>
        /// Spec of the last accepted scan or goods-list selection, with 0 meaning none. In goods
        /// mode this spec still waits to be handed out, and it is also the spec marked as lacking
        /// from a basket click.
        /// </summary>
        private int lastSpecId = 0;//最近一次扫描的规格

        /// <summary>
        /// One of the SORT_BY_* values. Dynamic mode forces SORT_BY_SPEC.
        /// </summary>
        private int sortType;

        /// <summary>
        /// Blocks scans and confirms while true. initGlobalData sets it to !isDynamicSort,
        /// ScanPicklist clears it when any order still needs sorting, and ConfirmSort sets it once
        /// the server accepts the result.
        /// </summary>
        private bool isSortFinished = true;

        /// <summary>
        /// In dynamic mode the panel holds at most rows times columns baskets, capped by
        /// MAX_BASKETS_COUNT. Orders get a basket number only when their goods are first scanned.
        /// </summary>
        private bool isDynamicSort = false;

        /// <summary>
        /// Maps spec id to the quantity still unsorted in the whole batch, read from the goods list
        /// rows. ScanSpec lowers it and restoreSortedSpecId raises it, and refreshGoodsInfoList
        /// orders the list by it.
        /// </summary>
        private Dictionary<int, decimal> specNumInfoMap;

        /// <summary>
        /// Dynamic-mode map from order to 1-based basket number. It is restored from saved
        /// sort_sequence values, extended when ScanSpec assigns a new basket, rebuilt in basket
        /// order after each addition, and saved back as sort_sequence.
        /// </summary>
        private Dictionary<int, int> stockoutIdSeqMap;

        /// <summary>
        /// Copies of demand for orders blocked after partial dynamic sorting.
        /// saveStockoutSortProgress keeps these orders in the saved rows even though they are not
        /// normal orders.
        /// </summary>
        private Dictionary<int, OrderSpec> sortingBlockedStockoutMap = new Dictionary<int, OrderSpec>();

        /// <summary>
        /// Order chosen by the latest dynamic pick or goods-list query. fillDivContent gives the
        /// sorting and part-sorted colours only to this basket and clears the status of the others.
        /// </summary>
        private int curStockoutId = 0;//当前动态分拣的订单id

        /// <summary>
        /// Read from configuration and passed to DB.Protect around the consign call.
        /// </summary>
        private int messagePumpDelayExecTime = 300000;

        /// <summary>
        /// Upper bound on baskets in dynamic mode. The initial panel is capped at this count, and
        /// ScanSpec refuses to assign a basket number above it.
        /// </summary>
        private int MAX_BASKETS_COUNT = 50;//默认分拣框最大数量(可配置)

        /// <summary>
        /// The column count drives the basket width in adjustPanelLayout. The row count is used
        /// only in dynamic mode, where rows times columns is the basket count. For example, 5 by 5
        /// gives 25 baskets.
        /// </summary>
        private int basketsColumnCount = 2;
        private int basketsRowCount = 5;

        //默认单据为40px，字号建议不小于20px
        private int baseFontSize = 0;

        /// <summary>
        /// Last error list opened by ShowErrorList or ConfirmSort. It is hidden when a later check
        /// returns no errors and ended on unload.
        /// </summary>
        private ErrorListWindow errorWin;

        /// <summary>
        /// When set, ScanPicklist first asks checkPrintStockoutList about the batch and stops if
        /// that returns any rows, showing them instead.
        /// </summary>
        private bool reuseLogisticsNo;

        /// <summary>
        /// Basket number of the order that completed the batch, set in ScanSpec. ShowMsg2 plays it
        /// followed by "s" and then clears it.
        /// </summary>
        private string audioStr = string.Empty;

        /// <summary>
        /// pick_no of the loaded batch, used to select and highlight its entry in the batch
        /// drop-down.
        /// </summary>
        private string curPicklistNO = string.Empty;

        /// <summary>
        /// Local (LDB) settings are read first. The column and row counts come from the form inputs
        /// rather than from the saved keys.
        /// </summary>
        protected override void OnLoad()
        {
            printType = LDB.Cfg.Get("stockout_sales_sort_print_type", PRINT_TYPE_NONE);
            isDynamicSort = LDB.Cfg.Get("stockout_sales_sort_dynamic", false);
            enableAudio = LDB.Cfg.Get("stockout_sales_sort_audio", false);
            enableMsgbox = LDB.Cfg.Get("stockout_sales_sort_msgbox", false);
            sortType = LDB.Cfg.Get("stockout_sales_sort_type", SORT_BY_SPEC);
            // A non-numeric or empty input gives whatever ToInteger returns for it. enableBaskets
            // then decides whether that count is used for layout.
            basketsColumnCount = Q("#column_count").GetValue().ToInteger();
            basketsRowCount = Q("#row_count").GetValue().ToInteger();
            enableBaskets = !(basketsColumnCount < 2 || basketsColumnCount > 15);
            // These three settings come from the shared DB configuration, not the local one, so
            // they apply across clients.
            messagePumpDelayExecTime = DB.Cfg.Get("message_pump_delay_exec_time", 300000);
            notPrintExcepOrderMask = DB.Cfg.Get("stockout_sort_not_print_excep", 0);
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_sort");
            audio = ControlUtils.LoadStdWave(this, "sfn", true);

            // No batch is loaded yet, so this only reads the checkbox and shows or hides the
            // options that fit the mode.
            OnClickDynamicSort();

            // The goods list must be attached to its query before the later DbBind in ScanPicklist
            // fills it.
            goodsInfoList.Xcall("attach", "wms.stockout.Sales.queryGoodsInfoByPickId");

            loadPickListRecord();

            Q("#tips_div").SetStyleAttr("display", "none");

            loadSideContainer();

            // Focus is set through a short timeout instead of directly. This lets the scan input
            // receive it once loading finishes.
            Window.SetTimeout(delegate
            {
                edtPicklistNo.SetState(ElementState.STATE_FOCUS, 0);
            }, 10, false);

            // Creates the empty collections. Until this runs, the maps read by OnClickDynamicSort
            // and the close handlers are null.
            initGlobalData();
        }

        protected override void OnUnload()
        {
            // Gives back the print context reference taken in OnLoad. The audio player and any
            // open error list are closed with the window.
            BatchPrintUtils.BatchPrintContext.releaseRef("sales_sort");
            if (audio != null)
            {
                audio.Close();
            }

            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        protected override bool OnWindowClosing()
        {
            // Progress is saved only when a batch is loaded, unfinished and the user agrees. The
            // method returns true in every case, so the window always closes.
            if (stockoutSpecInfoAll != null && stockoutSpecInfoAll.Count() > 0 && !isSortFinished && Confirm("是否保存分拣进度？"))
            {
                saveStockoutSortProgress();
            }
            return true;
        }

        //是动态分拣的场景下不允许更换分拣模式
        [Htmlayout.Click("#dynamic_sort")]
        private void OnClickDynamicSort()
        {
            // While a batch is in progress the mode cannot change. The saved setting is rewritten
            // with the current mode and the checkbox is put back to match it.
            if (stockoutSpecInfoAll != null && stockoutSpecInfoAll.Count() > 0 && !isSortFinished)
            {
                LDB.Cfg.Set("stockout_sales_sort_dynamic", isDynamicSort);
                if (isDynamicSort)
                {
                    Q("#dynamic_sort").SetState(ElementState.STATE_CHECKED, 0);
                }
                else
                {
                    Q("#dynamic_sort").SetState(0, ElementState.STATE_CHECKED);
                }
                ShowMsg("分货中,不可更改分货模式");
                return;
            }
            // Dynamic mode locks the options: spec sorting and one-by-one printing are selected
            // and stored, and the goods mode and other print modes are hidden.
            isDynamicSort = Q("#dynamic_sort").BoolValue;
            if (isDynamicSort)
            {
                Q("#row_count_div").SetStyleAttr("display", "block");

                Q("#sort_type").Q("option[value='{0}']", SORT_BY_SPEC).SetState(ElementState.STATE_CHECKED, 0);
                LDB.Cfg.Set("stockout_sales_sort_type", SORT_BY_SPEC);
                sortType = SORT_BY_SPEC;
                Q("#sort_type").Q("option[value='{0}']", SORT_BY_GOODS).SetStyleAttr("display", "none");

                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_ONE_BY_ONE).SetState(ElementState.STATE_CHECKED, 0);
                LDB.Cfg.Set("stockout_sales_sort_print_type", PRINT_TYPE_ONE_BY_ONE);
                printType = PRINT_TYPE_ONE_BY_ONE;
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_NONE).SetStyleAttr("display", "none");
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_AFTER_SORT).SetStyleAttr("display", "none");
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_IMMEDIAELY).SetStyleAttr("display", "none");
            }
            else
            {
                // Leaving dynamic mode shows the hidden options again but keeps the sort and print
                // types chosen while it was on.
                Q("#row_count_div").SetStyleAttr("display", "none");

                Q("#sort_type").Q("option[value='{0}']", SORT_BY_GOODS).SetStyleAttr("display", "block");

                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_NONE).SetStyleAttr("display", "block");
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_AFTER_SORT).SetStyleAttr("display", "block");
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_IMMEDIAELY).SetStyleAttr("display", "block");
            }
        }

        private void loadPickListRecord()
        {
            // 不要删除,--- option要放在第一位
            Q("#pick_list_no").Q("popup").ListViewClear();
            // The "---" entry with value 0 is added first so that the later selector for
            // data-value 0 finds it.
            Element el = new Element("option").SetData("value", "0").SetText("---");
            el.AppendTo(Q("#pick_list_no").Q("popup"));

            // Passes 1 as the query argument, the same value ScanPicklist passes when it rebuilds
            // this list.
            RowSet rs = DB.Rows("wms.stockout.Sales.queryPrintRecord", SORT_BY_BASKETS);
            foreach (Row row in rs)
            {
                String orderNo = (string)row["order_no"];
                el = new Element("option").SetData("value", orderNo).SetText(orderNo);
                el.AppendTo(Q("#pick_list_no").Q("popup"));
            }
            // Selects the placeholder so that no batch looks chosen until one is picked or
            // scanned.
            Q("#pick_list_no").Q("popup").Q("option[data-value='0']").SetState(ElementState.STATE_CHECKED, 0);
            Q("#pick_list_div").SetAttr("show", string.Empty);
        }

        private void loadSideContainer()
        {
            // Both side panels start from the last state saved by OnContainerChanged and default
            // to hidden. The arrow image is set to match each state.
            string divPickList = LDB.Cfg.Get("pick_list_switch_left", "none");
            string divStockoutList = LDB.Cfg.Get("stockout_list_switch_right", "none");

            if (divPickList.Equals("block"))
            {
                Q("#goods_info_list_container").SetStyleAttr("display", "block");
                Q("#pick_list_switch_left").SetStyleAttr("background-image", "url(/theme/arrow_left.png)");
            }
            else
            {
                Q("#goods_info_list_container").SetStyleAttr("display", "none");
                Q("#pick_list_switch_left").SetStyleAttr("background-image", "url(/theme/arrow_right.png)");
            }

            if (divStockoutList.Equals("block"))
            {
                Q("#stockout_list_container").SetStyleAttr("display", "block");
                Q("#stockout_list_switch_right").SetStyleAttr("background-image", "url(/theme/arrow_right.png)");
            }
            else
            {
                Q("#stockout_list_container").SetStyleAttr("display", "none");
                Q("#stockout_list_switch_right").SetStyleAttr("background-image", "url(/theme/arrow_left.png)");
            }
        }

        [Htmlayout.MouseClick("#pick_list_switch_left,#stockout_list_switch_right")]
        private void OnContainerChanged(Element e)
        {
            string divPickListDisplay = Q("#goods_info_list_container").StyleAttr("display");
            string divStockoutListDisplay = Q("#stockout_list_container").StyleAttr("display");

            // Only the clicked switch flips its panel. Both states are then applied and stored, so
            // the other panel keeps its current value.
            if (e.Test("#pick_list_switch_left"))
            {
                if (divPickListDisplay.Equals("block"))
                {
                    divPickListDisplay = "none";
                    Q("#pick_list_switch_left").SetStyleAttr("background-image", "url(/theme/arrow_right.png)");
                }
                else
                {
                    divPickListDisplay = "block";
                    Q("#pick_list_switch_left").SetStyleAttr("background-image", "url(/theme/arrow_left.png)");
                }
            }

            if (e.Test("#stockout_list_switch_right"))
            {
                if (divStockoutListDisplay.Equals("block"))
                {
                    divStockoutListDisplay = "none";
                    Q("#stockout_list_switch_right").SetStyleAttr("background-image", "url(/theme/arrow_left.png)");
                }
                else
                {
                    divStockoutListDisplay = "block";
                    Q("#stockout_list_switch_right").SetStyleAttr("background-image", "url(/theme/arrow_right.png)");
                }
            }

            Q("#goods_info_list_container").SetStyleAttr("display", divPickListDisplay);
            Q("#stockout_list_container").SetStyleAttr("display", divStockoutListDisplay);
            LDB.Cfg.Set("pick_list_switch_left", divPickListDisplay);
            LDB.Cfg.Set("stockout_list_switch_right", divStockoutListDisplay);

            // Layout runs after a 200 ms delay because adjustPanelLayout measures #panel, whose
            // width changes when a side panel is shown or hidden.
            Window.SetTimeout(delegate
            {
                adjustPanelLayout();
            }, 200, false);
        }

        [Htmlayout.SelectChanged("#sort_type")]
        private void OnSortTypeChanged(Element e)
        {
            // With no collections yet, only the value is stored.
            if (stockoutSpecInfoAll == null)
            {
                sortType = sortType = e.IntegerValue;
                return;
            }
            // An unfinished batch is saved only on confirmation. The batch is then unloaded either
            // way, so unsaved progress is lost.
            if (stockoutSpecInfoAll.Count() > 0 && !isSortFinished && Confirm("当前波次未完成,确定保存当前分货进度？"))
            {
                saveStockoutSortProgress();
            }
            sortType = e.IntegerValue;
            // Goods mode hides one-by-one printing. If it was selected, the print selection falls
            // back to none.
            if (SORT_BY_GOODS == sortType)
            {
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_ONE_BY_ONE).SetStyleAttr("display", "none");

                if (printType == PRINT_TYPE_ONE_BY_ONE)
                {
                    Q("#print_type").Q("popup").Q("option[value='0']").SetState(ElementState.STATE_CHECKED, 0);
                    printType = PRINT_TYPE_NONE;
                }
            }
            else
            {
                Q("#print_type").Q("option[value='{0}']", PRINT_TYPE_ONE_BY_ONE).SetStyleAttr("display", "block");
            }
            // Clears the baskets, batch id and state, and resets the scan type. The user must scan
            // the batch again under the new sort type.
            Element panel = Q("#panel");
            panel.Clear().RemoveAttr("complete");
            pickId = 0;
            lastSpecId = 0;
            initGlobalData();
            elScanType.SetValue(SCAN_TYPE_PICKLIST);
            loadPickListRecord();
        }

        //分拣界面设置打印方式
        [Htmlayout.SelectChanged("#print_type")]
        private void OnPrintTypeChanged(Element e)
        {
            // Takes effect on the next print decision. Nothing already printed is affected.
            printType = e.IntegerValue;
        }

        // 选择波次单号直接触发分拣
        [Htmlayout.SelectChanged("#pick_list_no")]
        private void OnPickListNoChanged(Element e)
        {
            //若当前分拣进度未完成则保存分拣进度
            if (stockoutSpecInfoAll != null && stockoutSpecInfoAll.Count() > 0 && !isSortFinished && Confirm("当前波次未完成,确定保存当前分货进度？"))
            {
                // Same save prompt as a sort-type change. ScanPicklist then reloads from the
                // server, so unsaved progress is dropped.
                saveStockoutSortProgress();
            }
            // The selected option value is the batch number, so choosing an entry works like
            // scanning it.
            ScanPicklist(e.StringValue);
            if (printType == PRINT_TYPE_IMMEDIAELY)
            {
                if (pickTip != PICK_TIP_NONE)
                {
                    ShowMsg("存在“" + convertPickTipMessage(pickTip) + "”订单,请排查");
                }
                OnClickPrint();
            }
        }

        //设置播放音效和消息框
        [Htmlayout.ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            // Each checkbox carries the settings key in lp_key. Only the audio and message-box
            // keys change fields here.
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_sort_audio":
                    enableAudio = e.BoolValue;
                    break;
                case "stockout_sales_sort_msgbox":
                    enableMsgbox = e.BoolValue;
                    break;
            }
        }

        //设置分拣栏位
        [Htmlayout.LostFocus("#column_count")]
        private void OnBasketsColumnCountChange(Element e)
        {
            // Stores the value locally and re-lays out after a delay. Values outside 2 to 15 turn
            // off the column-based sizing.
            basketsColumnCount = Q("#column_count").IntegerValue;
            LDB.Cfg.Set("stockout_sales_sort_column_count", basketsColumnCount);
            if (basketsColumnCount >= 2 && basketsColumnCount <= 15) //配置值小于2的设置为默认值2，大于15间距太小显示不全
            {
                enableBaskets = true;
            }
            else
            {
                enableBaskets = false;
            }
            Window.SetTimeout(delegate
            {
                adjustPanelLayout();
            }, 200, false);
        }

        //分拣行数
        [Htmlayout.LostFocus("#row_count")]
        private void OnBasketsRowCountChange(Element e)
        {
            // Only stored. The new row count takes effect the next time a batch is loaded in
            // dynamic mode.
            basketsRowCount = Q("#row_count").IntegerValue;
            LDB.Cfg.Set("stockout_sales_sort_row_count", basketsRowCount);
        }

        //初始化全局数据
        private void initGlobalData()
        {
            // Every per-batch collection is replaced rather than cleared, so no list from the
            // previous batch can be reused.
            stockoutListNormal = new List<int>();
            stockoutListAll = new List<OrderFlag>();
            stockoutSpecInfoMap = new Dictionary<int, OrderSpec>();
            stockoutSpecInfoAll = new Dictionary<int, OrderSpec>();
            stockoutIdLogisticsIdMap = new Dictionary<int, int>();
            goodsMap = new Dictionary<int, List<int>>();
            numMap = new Dictionary<int, NumInfo>();
            stockoutListComplete = new List<int>();
            stockoutListAlreadyComplete = new List<int>();
            lackSpecList = new List<int>();
            restoredSpecList = new List<int>();
            specNumInfoMap = new Dictionary<int, decimal>();
            // Dynamic mode starts a batch as unfinished. Static mode starts as finished until
            // ScanPicklist finds an order that still needs sorting.
            isSortFinished = !isDynamicSort;
            lastSpecId = 0;
            stockoutIdSeqMap = new Dictionary<int, int>();
            sortingBlockedStockoutMap = new Dictionary<int, OrderSpec>();
            curStockoutId = 0;

            stockoutListTable.ListViewClear();
            goodsInfoList.ListViewClear();
            Q("#txt_tradeerror").SetValue(string.Empty);
        }

        private bool ShowErrorList(Window owner, IList errorList)
        {
            // An empty list hides any open error window and returns false, so ScanPicklist carries
            // on loading the batch.
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList() { { string.Empty, "选择出库单" } };

            // The window stays open for the user to pick an order. Both the button and a
            // double-click feed that order number back into the scan input.
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams
            {
                Title = "出库单信息列表",
                Head = new TupleList
                {
                    {"order_no", "出库单单号"}, {"error", "备注信息"}, { "name", "状态" }},
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = (Window self, string btn) => ErrorListHandle(self, btn),
                DblClick = OnDblClickErrorList
            });
            // Returning true tells ScanPicklist to stop before loading the batch.
            return true;
        }

        private void OnDblClickErrorList(Window self, Element tr)
        {
            // Rows without an order number are ignored.
            string orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            edtPicklistNo.SetValue(orderNo);
            // Runs the normal confirm path, so the number is handled according to the current scan
            // type.
            OnClickConfirm(Q("#btn_confirm"), new BehaviorArguments());
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            // Nothing happens if no row is selected when the button is pressed.
            Element el = self.Q("#error_list").SelectedRow();

            if (el == null)
            {
                return;
            }
            string orderNo = el.Field("order_no").Text;
            edtPicklistNo.SetValue(orderNo);
            OnClickConfirm(Q("#btn_confirm"), new BehaviorArguments());
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// Loads one batch and rebuilds all sorting state. It applies any saved progress, draws the
        /// baskets and points the scan type at goods if work remains.
        /// </summary>
        private void ScanPicklist(string scanNo)
        {
            // State is cleared before the server call, so a failed fetch leaves an empty window
            // rather than the old batch.
            Element panel = Q("#panel");
            panel.Clear().RemoveAttr("complete");
            Q("#tips_div").SetStyleAttr("display", "block");
            initGlobalData();

            if (reuseLogisticsNo)
            {
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", scanNo);
                if(ShowErrorList(this, errorList))
                {
                    return;
                }
            }

            // Any DbException from the start call is shown as the message and ends the load.
            IDictionary<string, object> rsp;
            try
            {
                rsp = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.startSortAndFetch", scanNo.Trim());

                pickId = rsp["pick_id"].ToInteger();
            }
            catch (DbException ex)
            {
                ShowMsg(ex.ToString());
                return;
            }
            // The response supplies the batch id, the picked quantity, the ordered order list and
            // saved progress rows with spec_id, num, total_num and sort_sequence.
            pickedNum = rsp["picked_num"].ToDecimal();//波次级别已拣数量
            // Template row cloned for each order in the order table.
            Element sprite = Q("#stockout_list_temp > tr");
            // Tips are rebuilt from scratch for this batch.
            pickTip = PICK_TIP_NONE;
            //已排序的列表
            List<OrderedDictionary<string, object>> resultList = ((IList)rsp["order_list"]).Cast<OrderedDictionary<string, object>>().ToList();
            //进度数据
            IList sortProgressList = (IList)rsp["sort_progress_list"];

            //本次未完成的分拣进度
            IList<OrderedDictionary<string, object>> isCompleteList = new List<OrderedDictionary<string, object>>();
            // The saved mode is checked only while the batch status equals PICK_STATUS_SORTING and
            // some saved row has a positive num.
            if (PICK_STATUS_SORTING == rsp["pick_status"].ToInteger())
            {
                // Rows with a positive num show that sorting already started.
                var sorting = sortProgressList.Cast<OrderedDictionary<string, object>>().ToList().Where(p => p.GetValue("num", 0).ToInteger() > 0).ToList();
                if (sorting.Count > 0)
                {
                    // A positive sort_sequence means the progress was saved in dynamic mode. The
                    // current mode must match, or the load stops with a message.
                    isCompleteList = sortProgressList.Cast<OrderedDictionary<string, object>>().ToList().Where(p => p.GetValue("sort_sequence", 0).ToInteger() > 0).ToList();
                    if (isDynamicSort && isCompleteList.Count == 0)
                    {
                        ShowMsg("请关闭动态分拣后继续");
                        return;
                    }
                    if (!isDynamicSort && isCompleteList.Count > 0)
                    {
                        ShowMsg("请在动态分拣模式下继续");
                        return;
                    }
                }
            }

            // Rebuilds basket numbers from saved progress: each order keeps the first non-zero
            // sort_sequence seen, and unsaved orders are numbered after the highest one.
            if (isDynamicSort && isCompleteList.Count > 0)
            {
                int stockout_id = 0;
                int seqGoodsCount = 0;
                foreach (var p in sortProgressList)
                {
                    stockout_id = ((IDictionary<string, object>)p)["stockout_id"].ToInteger();
                    seqGoodsCount = ((IDictionary<string, object>)p)["sort_sequence"].ToInteger();
                    // A zero sequence means the order had no basket when progress was saved.
                    if (seqGoodsCount == 0) //排除分拣框编号为0的情形，分拣进度为0情形
                    {
                        continue;
                    }
                    if (!stockoutIdSeqMap.ContainsKey(stockout_id))
                    {
                        stockoutIdSeqMap.Add(stockout_id, seqGoodsCount);
                    }
                }
                //已分拣行的最大筐号
                int maxBasketCount = 0;
                int resultId = 0;
                // The map is never empty here, because the saved progress check above found at
                // least one row with a positive sequence.
                maxBasketCount = stockoutIdSeqMap.Select(p => p.Value).Max();
                foreach (var stockout in resultList)
                {
                    resultId = stockout["stockout_id"].ToInteger();
                    if (stockoutIdSeqMap.ContainsKey(resultId))
                    {
                        stockout["picklist_seq"] = stockoutIdSeqMap[resultId];
                    }
                    else
                    {
                        // Example: saved baskets A=1 and B=2 with further orders C and D gives C=3
                        // and D=4 in list order.
                        stockout["picklist_seq"] = ++maxBasketCount;
                    }
                }

                // Orders are re-sorted by basket number because baskets are later filled in list
                // order.
                resultList = resultList.OrderBy(o => o["picklist_seq"].ToInteger()).ToList(); //按照筐号排序, 根据此序号加载分拣筐信息
            }

            // 缺货被拦截的stock_out_id集合
            List<int> sortingBlockedStockOutId = new List<int>();
            // For each order this builds a table row, the two demand maps, an OrderFlag, the goods
            // index and the count totals.
            foreach (var stockout in resultList)
            {
                Element tr = sprite.Clone();
                stockoutListTable.Append(tr);
                // Binds the row to the order's data, keyed by stockout_id.
                tr.Bind(stockout, "stockout_id", "wms.stockout.Sales.startSortAndFetch");

                int stockoutId = stockout["stockout_id"].ToInteger();
                int logisticsId = stockout["logistics_id"].ToInteger();
                int blockReason = stockout["block_reason"].ToInteger();
                int noNeedSort = stockout["no_need_sort"].ToInteger();
                int behaviourMask = stockout["wms_behaviour_mask"].ToInteger();
                int isConsign = stockout["is_consign"].ToInteger();
                int sortIndex = stockout["picklist_seq"].ToInteger();
                int consignStatus = stockout["consign_status"].ToInteger();
                int hasInvoice = stockout["has_invoice"].ToInteger();
                // Any non-zero block reason becomes PICK_TIP_BLOCK, so the flag is non-zero for
                // every blocked, rejected or consigned order.
                if (0 != blockReason)
                {
                    blockReason = PICK_TIP_BLOCK;
                }

                // Two separate OrderSpec objects are built. The first is the remaining demand that
                // scans lower, and the second keeps the full demand and basket index for restore,
                // save and redraw.
                stockoutSpecInfoMap.Add(stockoutId, new OrderSpec { index = sortIndex, specNumMap = new Dictionary<int, decimal>() });
                //动态分拣完成后还原订单用
                stockoutSpecInfoAll.Add(stockoutId, new OrderSpec { index = sortIndex, specNumMap = new Dictionary<int, decimal>() });

                // flag ORs the three raw values, so it is 0 only for a normal order. The bool
                // fields record each cause separately.
                OrderFlag of = new OrderFlag()
                {
                    stockoutId = stockoutId,
                    flag = blockReason | noNeedSort | isConsign,
                    consignStatus = consignStatus,
                    invoiceType = hasInvoice,
                    blocked = !(0 == blockReason),
                    canceled = !(0 == noNeedSort),
                    consigned = !(0 == isConsign)
                };

                stockoutListAll.Add(of);
                // Only orders with no flag count as normal. ConfirmSort and the completion check
                // compare against this list.
                if (0 == of.flag)
                {
                    stockoutListNormal.Add(stockoutId);
                }
                // Logistics id is kept for single-order printing.
                stockoutIdLogisticsIdMap.Add(stockoutId, logisticsId);
                // Each abnormal cause adds its tip bit once per batch, whatever the number of
                // orders.
                if ((blockReason | noNeedSort | isConsign) != 0)
                {
                    if (blockReason != 0)
                    {
                        pickTip |= PICK_TIP_BLOCK;
                    }
                    if (noNeedSort != 0)
                    {
                        pickTip |= PICK_TIP_CANCEL;
                    }
                    if (isConsign != 0)
                    {
                        pickTip |= PICK_TIP_CONSIGNED;
                    }
                }
                // Bit 2 of wms_behaviour_mask marks a lacking order. This adds the lack tip
                // without making the order abnormal.
                if ((behaviourMask & 2) != 0)
                {
                    pickTip |= PICK_TIP_LACK;
                }

                IList goodsList = (IList)stockout["goods_list"];
                // goods_list must not repeat a spec_id within one order, since Dictionary.Add
                // throws on a duplicate key.
                foreach (IDictionary<string, object> goods in goodsList)
                {
                    int specId = goods["spec_id"].ToInteger();
                    decimal num = goods["num"].ToDecimal();

                    stockoutSpecInfoMap[stockoutId].specNumMap.Add(specId, num);

                    stockoutSpecInfoAll[stockoutId].specNumMap.Add(specId, num);

                    // Only normal orders are indexed by spec. A scan therefore never routes goods
                    // into a blocked, rejected or consigned order.
                    if ((blockReason | noNeedSort | isConsign) == (PICK_TIP_NONE))
                    {
                        if (!goodsMap.ContainsKey(specId))
                            goodsMap.Add(specId, new List<int>());
                        goodsMap[specId].Add(stockoutId);
                    }

                    // firstNum sums all goods of the order. For example, lines of 2 and 3 give 5,
                    // and secondNum starts at 0.
                    if (numMap.ContainsKey(stockoutId))
                    {
                        numMap[stockoutId].firstNum += num;
                    }
                    else
                    {
                        NumInfo numInfo = new NumInfo
                        {
                            firstNum = num,
                            secondNum = 0
                        };
                        numMap.Add(stockoutId, numInfo);
                    }
                }
            }

            // Static mode draws one basket per order.
            int listPanelCount = stockoutListAll.Count();

            if (isDynamicSort) //如果动态分拣，则只显示部分
            {
                // Example: 5 rows by 5 columns with 30 distinct saved baskets gives 30. The count
                // is then capped at MAX_BASKETS_COUNT, so a 10 by 6 grid gives 50.
                listPanelCount = Math.Max(basketsRowCount * basketsColumnCount, stockoutIdSeqMap.Select(p => p.Value).Distinct().Count()); //防止小于上次已分拣的筐数
                listPanelCount = Math.Min(listPanelCount, MAX_BASKETS_COUNT);
            }
            //一个筐一个div
            for (int j = 1; j <= listPanelCount; j++)
            {
                // data-stockout_id 0 marks an empty basket. The top label carries the 1-based
                // basket number.
                Element div = new Element("div").SetData("stockout_id", 0)
                    .Append(new Element("div").SetAttr("left_top", string.Empty))
                    .Append(new Element("div").SetAttr("left_bottom", string.Empty))
                    .Append(new Element("span"));

                panel.Append(div);
                div.Q("div[left_top]").SetValue(j + "号");
            }

            // Index of the next basket div to fill, moving in list order.
            int postion = 0;

            //stockoutIdSeqMapDisTistinct中筐号相同的取第一个订单，去重，对应后续动态分拣保存操作
            var stockoutIdSeqMapDisTistinct = stockoutIdSeqMap.GroupBy(p => p.Value).Select(p => p.First()).ToDictionary(p => p.Key, p => p.Value);

            foreach (OrderFlag orderFlag in stockoutListAll)
            {
                // Dynamic mode places only orders that already have a basket and stops once every
                // div is used.
                if (isDynamicSort)
                {
                    if (!stockoutIdSeqMap.ContainsKey(orderFlag.stockoutId)) //获取本次分拣的筐
                    {
                        continue;
                    }
                    if (postion >= panel.ChildrenCount)
                    {
                        break;
                    }
                }

                Element div = panel.Child(postion++).SetData("stockout_id", orderFlag.stockoutId);

                // Bit 64 of consign_status is treated as already complete. Such orders count as
                // fully sorted and do not reopen the batch.
                bool isComplete = (0 != (orderFlag.consignStatus & 64));//已标记发货状态的不显示波次

                // A normal order already complete is shown as total/total. It is taken out of
                // every spec list and of the remaining map, so scans skip it.
                if (orderFlag.flag <= 0 && isComplete) //已标记发货状态数据在更改为动态分拣模式之前已经分拣完成
                {
                    div.SetAttr("status", STATUS_FULL_SORTED);
                    stockoutListAlreadyComplete.Add(orderFlag.stockoutId);//isComplete为true
                    NumInfo numInfo = numMap[orderFlag.stockoutId];
                    numInfo.secondNum = numInfo.firstNum;
                    string result = "总货品:" + numInfo.firstNum.ToInteger() + "/" + numInfo.firstNum.ToInteger();
                    div.Q("div[left_bottom]").SetValue(result);

                    foreach (var p in goodsMap)
                    {
                        goodsMap[p.Key].Remove(orderFlag.stockoutId);
                    }
                    stockoutSpecInfoMap.Remove(orderFlag.stockoutId);//分拣完成,直接移除
                }
                else if (orderFlag.flag <= 0)//正常订单,还原,刷新 
                {
                    // Replays saved progress for a normal order. secondNum becomes the sum of the
                    // saved num values.
                    NumInfo numInfo = numMap[orderFlag.stockoutId];
                    int stockoutId = orderFlag.stockoutId;
                    int secondNum = 0;
                    int progressSpecId = 0;
                    int progressNum = 0;
                    foreach (IDictionary<string, object> progressGoods in sortProgressList)
                    {
                        if (progressGoods["stockout_id"].ToInteger() == stockoutId)
                        {
                            progressSpecId = progressGoods["spec_id"].ToInteger();
                            progressNum = progressGoods["num"].ToInteger();

                            // When num equals total_num the spec is done for this order and
                            // removed. Otherwise the remaining quantity is lowered, so total 3
                            // with saved num 2 leaves 1.
                            if (progressGoods["total_num"].ToInteger() == progressNum)
                            {
                                if (goodsMap.ContainsKey(progressSpecId))
                                {
                                    goodsMap[progressSpecId].Remove(orderFlag.stockoutId);
                                }
                                if (stockoutSpecInfoMap.ContainsKey(stockoutId))
                                {
                                    if (stockoutSpecInfoMap[stockoutId].specNumMap.ContainsKey(progressSpecId))
                                    {
                                        stockoutSpecInfoMap[stockoutId].specNumMap.Remove(progressSpecId);
                                    }
                                }
                                // Shows the basket's spec area once any spec of the order is
                                // complete.
                                div.Q("span").SetStyleAttr("display", "block");
                            }
                            else
                            {
                                stockoutSpecInfoMap[stockoutId].specNumMap[progressSpecId] -= progressNum;//更新剩余规格数量
                            }
                            secondNum += (progressNum);
                        }
                        // Checked after every progress row. Once the order has no spec left it is
                        // marked complete and the loop ends before the map entry is read again.
                        if (stockoutSpecInfoMap[stockoutId].specNumMap.Count() == (0))
                        {
                            div.SetAttr("status", STATUS_FULL_SORTED);
                            stockoutListAlreadyComplete.Add(orderFlag.stockoutId);
                            stockoutListComplete.Add(orderFlag.stockoutId);
                            stockoutSpecInfoMap.Remove(orderFlag.stockoutId);//分拣完成,直接移除
                            break;
                        }
                    }
                    numInfo.secondNum = secondNum;
                    div.Q("div[left_bottom]").SetValue("总货品:" + secondNum + "/" + numInfo.firstNum.ToInteger());

                    // Any normal order not already complete keeps the batch open for scanning.
                    if (!isComplete)
                    {
                        isSortFinished = false;
                    }
                }
                else
                {
                    // Abnormal orders show 0 sorted out of their total.
                    NumInfo numInfo = numMap[orderFlag.stockoutId];
                    if (orderFlag.blocked || orderFlag.canceled)
                    {
                        div.SetAttr("status", STATUS_BLOCKED);
                        div.Q("div[left_bottom]").SetValue("总货品:" + (0) + "/" + numInfo.firstNum.ToInteger());
                        // In dynamic mode, a blocked order with some but not all of its goods
                        // saved is collected. Example: 2 of 5 saved means the partly filled basket
                        // must be emptied.
                        if (isDynamicSort)
                        {
                            int progressSpecNum = 0, progressTotalNum = 0;
                            foreach (IDictionary<string, object> progressGoods in sortProgressList)
                            {
                                if (progressGoods["stockout_id"].ToInteger() == orderFlag.stockoutId)
                                {
                                    progressSpecNum += progressGoods["num"].ToInteger();
                                    progressTotalNum += progressGoods["total_num"].ToInteger();
                                }
                            }

                            if (progressSpecNum > 0 && progressSpecNum < progressTotalNum)
                            {
                                sortingBlockedStockOutId.Add(orderFlag.stockoutId);
                            }
                        }
                    }
                    else
                    {
                        // Abnormal orders that are neither blocked nor rejected are shown as full.
                        div.SetAttr("status", STATUS_FULL_SORTED);
                        div.Q("div[left_bottom]").SetValue("总货品:" + numInfo.firstNum.ToInteger() + "/" + numInfo.firstNum.ToInteger());
                    }

                    // An abnormal order without bit 1 of its flag and not already complete also
                    // keeps the batch open.
                    if (!isComplete && (orderFlag.flag & PICK_TIP_CANCEL) == 0)
                    {
                        isSortFinished = false;
                    }
                }

                //规格数量
                div.Q("span").SetValue("--").SetStyleAttr("display", "block");
                // In dynamic mode the span and count are cleared where no order stays in the
                // basket.
                if (isDynamicSort)
                {
                    // An order that is not the first in its basket gives its div back: the index
                    // steps back and the div is cleared for the next order.
                    if (!stockoutIdSeqMapDisTistinct.ContainsKey(orderFlag.stockoutId))
                    {
                        postion--;
                        div.RemoveAttr("status");
                        div.Q("span").SetValue(string.Empty);
                        div.Q("div[left_bottom]").SetValue(string.Empty);
                    }

                    else if (div.Attr("status").ToInteger() == STATUS_FULL_SORTED
                            || (div.Attr("status").ToInteger() == STATUS_BLOCKED && !sortingBlockedStockOutId.Contains(orderFlag.stockoutId)))
                    {
                        // Full baskets, and blocked ones that were not partly sorted, are shown as
                        // removed so they can be handed to a new order.
                        div.SetAttr("status", STATUS_REMOVED);
                        div.Q("span").SetValue(string.Empty);
                        div.Q("div[left_bottom]").SetValue(string.Empty);
                    }
                }
            }

            // Sizes are set once all divs exist, since fonts depend on each basket's order total.
            adjustPanelLayout();

            // Abnormal orders are dropped from the remaining map. ScanSpec then rejects them, and
            // saving treats them as having nothing left.
            foreach (OrderFlag orderFlag in stockoutListAll)
            {
                if (orderFlag.flag > 0)//将被拦截订单移除
                {
                    stockoutSpecInfoMap.Remove(orderFlag.stockoutId);
                }
            }

            // A batch past the sorting status cannot be sorted here, whatever remains.
            if (rsp["pick_status"].ToInteger() > PICK_STATUS_SORTING)//已合单，不可用合单界面分拣
            {
                isSortFinished = true;
            }
            // With work left, the next input is read as a goods barcode.
            if (!isSortFinished)
            {
                elScanType.SetValue(SCAN_TYPE_GOODS);
            }

            //加载data-tr绑定数据
            goodsInfoList.DbBind("wms.stockout.Sales.queryGoodsInfoByPickId", pickId);
            // Tooltips must be set after DbBind refills the rows. The following ForEach seeds
            // specNumInfoMap from each row's rec_id and num cell.
            addTitleToGoodsInfo();

            //计算
            ForEach(tr => specNumInfoMap.Add(tr.RecId(), tr.Q("td[field='num']").Value.ToDecimal()), "#goods_info_list > tr:not(.header)");

            // Remembered so the batch can be selected in the refreshed drop-down.
            curPicklistNO = rsp["pick_no"].ToString(); //记录当前picklist_no, 分拣结束后选中对应客户端

            // Renumbers the sequence column of the order table.
            stockoutListTable.Xcall("fix_seq");

            // The drop-down is rebuilt from the server list.
            RowSet rows = DB.Rows("wms.stockout.Sales.queryPrintRecord", SCAN_TYPE_GOODS);
            Q("#pick_list_no").Q("popup").ListViewClear();
            foreach (Row row in rows)
            {
                String orderNo = (string)row["order_no"];
                Element el = new Element("option").SetData("value", orderNo).SetText(orderNo);
                el.AppendTo(Q("#pick_list_no").Q("popup"));
            }

            // If the current batch is missing from the list it is appended. Either way it is
            // checked and coloured green.
            Element curElem = Q("#pick_list_no").Q("popup").Q("option[data-value=" + curPicklistNO + "]");
            if (curElem == null)
            {
                Element e = new Element("option").SetData("value", curPicklistNO).SetText(curPicklistNO);
                e.AppendTo(Q("#pick_list_no").Q("popup"));

                Q("#pick_list_no").Q("popup").Q("option[data-value=" + curPicklistNO + "]")
                .SetState(ElementState.STATE_CHECKED, 0).SetStyleAttr("background-color", "green");
            }
            else
            {
                curElem.SetState(ElementState.STATE_CHECKED, 0)
                .SetStyleAttr("background-color", "green");
            }
            Q("#pick_list_div").SetAttr("show", string.Empty);

            //拦截中，需提示取出
            if (isDynamicSort && sortingBlockedStockOutId.Count > 0)
            {
                // The user is told to empty every partly sorted blocked basket. Each one is then
                // marked removed by its first-order basket number, and 0 means it has none.
                Alert("存在拦截订单，请全部取出");
                sortingBlockedStockOutId.ForEach(p =>
                {
                    int pos = stockoutIdSeqMapDisTistinct.GetValue(p, 0);
                    if (pos != 0)
                    {
                        Element div = panel.Child(pos - 1);
                        div.SetAttr("status", STATUS_REMOVED);
                        div.Q("span").SetValue(string.Empty);
                        div.Q("div[left_bottom]").SetValue(string.Empty);
                    }
                });

                // Copies each such order's demand into a new map so later edits do not touch
                // stockoutSpecInfoAll, then saves progress at once.
                stockoutSpecInfoAll.ForEach(p =>
                {
                    if (!sortingBlockedStockoutMap.ContainsKey(p.Key) && sortingBlockedStockOutId.Contains(p.Key))
                    {
                        var blockedSpecInfo = stockoutSpecInfoAll[p.Key];
                        Dictionary<int, decimal> editableSpecNumMap = new Dictionary<int, decimal>();
                        blockedSpecInfo.specNumMap.ForEach(o =>
                        {
                            editableSpecNumMap.Add(o.Key, o.Value);
                        });
                        sortingBlockedStockoutMap.Add(p.Key, new OrderSpec
                        {
                            index = blockedSpecInfo.index,
                            specNumMap = editableSpecNumMap
                        });
                    }
                });
                saveStockoutSortProgress();

            }
        }

        //临时解决动态分拣模式下重新分拣布局错乱的BUG
        private void adjustPanelLayout()
        {
            // Nothing is sized before a batch is loaded or while the panel is empty.
            Element panel = Q("#panel");
            if (panel.ChildrenCount < 1 || pickId == 0)
            {
                return;
            }

            RECT rc = Q("#panel").GetLocation(ElementAreas.SELF_RELATIVE);
            // The panel width keeps 20px for other spacing.
            int totalWidth = rc.Width - 20;
            int totalHeight = rc.Height;
            int spanWidth = 160;
            int spanMargin = 10;
            int spanMarginLeft = 10;
            int spanBorder = 4;

            // Example: width 800, height 500 and 4 columns give a width-based size of 200 and a
            // height-based size of 100.
            if (enableBaskets)
            {
                int spanWidth1 = totalWidth / basketsColumnCount; //按宽度计算分拣框大小
                // The height is always divided by 5, whatever the row setting.
                int spanWidth2 = totalHeight / 5; //按高度计算分拣框大小，因页面仅支持每列5个固定的分拣框
                // The smaller size wins, and the leftover width per column becomes the gap. In the
                // example the gap is 200-100 = 100.
                spanWidth = (spanWidth2 < spanWidth1 ? spanWidth2 : spanWidth1);
                if (spanWidth < spanWidth1)
                {
                    spanMargin = spanWidth1 - spanWidth;
                }
                // The basket loses 12px plus the 4px border, giving 84 in the example.
                spanWidth = spanWidth - 12 - spanBorder;

                // What the grid leaves unused is split to centre it. In the example,
                // 800-3*(100+84+4)-84-4 = 148, so the first column gets 74.
                int restWidth = totalWidth - (basketsColumnCount - 1) * (spanMargin + spanWidth + spanBorder) - spanWidth - spanBorder;
                spanMarginLeft = restWidth / 2;
            }

            //默认单据格子为40px, 号码为20px, 出库单金额和规格信息为18px
            //格子改动的时候号码、金额和规格字号跟着变
            baseFontSize = (spanWidth * 2) / 15;

            // In the example, fonts become 168/15 = 11px, the line height 84/6 = 14px, and the
            // largest quantity font 33px.
            int div3FontSize = spanWidth / 6; //行高控制
            int spanFontSizeMax = 3 * baseFontSize;

            // Divs are sized in order, and every first div of a row takes the centring margin
            // instead of the gap.
            for (int i = 1; i <= panel.ChildrenCount; i++)
            {
                Element div = panel.Child(i - 1);

                int currentMargin = spanMargin;
                if (enableBaskets && i % basketsColumnCount == 1)
                {
                    currentMargin = spanMarginLeft;
                }

                // An empty basket sizes its numbers as if its order had 1 item.
                int currentStockoutId = div.Attr("data-stockout_id").ToInteger();
                int count = 1;
                if (currentStockoutId != 0)
                {
                    count = numMap[currentStockoutId].firstNum.ToInteger();
                }

                // Larger order totals get a smaller font so more digits fit.
                int spanFontSize = calculateMidNumSize(count, spanFontSizeMax);

                //单据格子样式
                div.SetStyleAttr("width", spanWidth)
                    .SetStyleAttr("height", spanWidth)
                    .SetStyleAttr("line-height", spanWidth)
                    .SetStyleAttr("margin", "auto 0 auto " + currentMargin);

                //号码样式
                div.Q("div[left_top]").SetStyleAttr("font-size", baseFontSize + "px")
                    .SetStyleAttr("line-height", div3FontSize + "px");

                //规格样式
                div.Q("span").SetStyleAttr("font-size", spanFontSize + "px")
                    .SetStyleAttr("font-family", "SimHei");

                //单据金额样式
                div.Q("div[left_bottom]").SetStyleAttr("width", spanWidth + 10 + "px")
                    .SetStyleAttr("line-height", div3FontSize + "px")
                    .SetStyleAttr("font-size", baseFontSize + "px");


                // Very narrow baskets in grids over 10 columns get a min value of 1 or 2. Every
                // other case gets 3.
                if (enableBaskets && basketsColumnCount > 10 && spanWidth <= 95)
                {
                    div.SetAttr("min", 1);
                }
                else if (enableBaskets && basketsColumnCount > 10 && spanWidth > 95 && spanWidth < 120)
                {
                    div.SetAttr("min", 2);
                }
                else
                {
                    div.SetAttr("min", 3);
                }

            }
        }

        //根据规格的位数自动调整字体大小
        private int calculateMidNumSize(int num, int spanFontSize)
        {
            // Shrinks the font by 10, 20 or 30 for 2, 3 or 4+ digit quantities. With a maximum of
            // 33: 25 gives 23, 150 gives 13 raised to 14, and 1500 gives 3 raised to 12.
            int midFontSize = spanFontSize;
            if (num > 9 && num < 100)
            {
                midFontSize = midFontSize - 10;
            }
            else if (num >= 100 && num < 1000)
            {
                midFontSize = midFontSize - 20;
            }
            else if (num >= 1000)
            {
                midFontSize = midFontSize - 30;
            }

            // The floor is 14px below 1000 and 12px from 1000 up.
            return midFontSize = (midFontSize < 14 && num < 1000) ? 14 :
                (midFontSize < 12 && num >= 1000) ? 12 : midFontSize;
        }

        //扫描条码触发波次分拣
        private void ScanBarcode(string barcode)
        {
            // The error text is cleared before each scan so old messages do not mix with this one.
            Q("#txt_tradeerror").SetValue(string.Empty);
            // A scan needs a loaded, unfinished batch.
            if (stockoutSpecInfoAll == null || stockoutSpecInfoAll.Count == 0)
            {
                ShowMsg("请扫描分拣波次");
                return;
            }

            if (isSortFinished)
            {
                ShowMsg("分货已完成");
                return;
            }

            // Unknown barcodes and suites are rejected, and the current basket loses its
            // highlight.
            GoodsBriefInfo gbi = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false);
            if (gbi == null)
            {
                Element selElem = Q("#panel > div:current");
                if (selElem != null)
                {
                    selElem.SetState(0, ElementState.STATE_CURRENT);
                }

                ShowMsg("条码" + barcode + "不存在");
                return;
            }
            if (gbi.IsSuite)
            {
                ShowMsg("不支持扫描组合装");
                return;
            }

            // On success the blue message uses sound index 1. tmpPlayAudio stops the sound when
            // ScanSpec already played the basket number.
            if (sortType != SORT_BY_GOODS)//按规格或按筐分拣
            {
                if (ScanSpec(gbi.TargetId, 0, 1))
                {
                    ShowMsg("条码:" + barcode, 1, tmpPlayAudio);
                    lastSpecId = gbi.TargetId;
                }
            }
            else
            {
                if (scanGoods(gbi.TargetId))
                {
                    ShowMsg("条码:" + barcode, 1, tmpPlayAudio);
                    lastSpecId = gbi.TargetId;
                }
            }
        }

        /// <summary>
        /// Set to true at the start of each ScanSpec and to false when it plays a basket number, so
        /// only one sound plays per scan.
        /// </summary>
        private bool tmpPlayAudio = true;
        /// <summary>
        /// Puts sortCount units of specId into an order, or into an automatically chosen order when
        /// stockoutId is 0. It returns true when the goods were placed, and false when they were
        /// rejected or when they finished the whole batch.
        /// </summary>
        private bool ScanSpec(int specId, int stockoutId, decimal sortCount)
        {
            tmpPlayAudio = true; // 扫描条码要播放音效
            // Only specs of normal orders are indexed. Any other spec is rejected below.
            if (goodsMap.ContainsKey(specId))//扫描分拣条码所属订单经过排序过滤
            {
                var stockoutIdList = goodsMap[specId];
                // An empty list means every normal order already has this spec, so the item is
                // extra.
                if (stockoutIdList.Count == 0)
                {
                    Element selElem = Q("#panel > div:current");
                    if (selElem != null)
                    {
                        selElem.SetState(0, ElementState.STATE_CURRENT);
                    }

                    if (isDynamicSort)
                    {
                        // In dynamic mode an extra item is reported as belonging to a blocked
                        // order when any non-normal order in the batch needs the spec.
                        List<int> abnormalStockoutListAll = stockoutListAll.Select(p =>
                        {
                            return p.stockoutId;
                        }).ToList();
                        abnormalStockoutListAll.RemoveAll(p => stockoutListNormal.Contains(p));
                        //避雷，防止筐都清完，但界面仍有包含该货品的被拦截订单
                        int countSpecId = stockoutSpecInfoAll.Where(p =>
                        {
                            return abnormalStockoutListAll.Contains(p.Key) && p.Value.specNumMap.ContainsKey(specId);
                        }).ToDictionary(p => p.Key, p => p.Value).Count;
                        if (countSpecId > 0)
                        {
                            ShowMsg("扫描货品所属单据已被拦截");
                            return false;
                        }
                    }

                    ShowMsg("扫描货品过多");
                    return false;
                }

                // Order 0 asks this method to choose. Static mode takes the first order in the
                // spec's list, which follows basket order.
                if (stockoutId == 0)
                {
                    // Orders that already have a basket and still need the spec come first. Only
                    // if none exists is a new order taken from all remaining ones.
                    if (isDynamicSort)
                    {
                        //获取扫描货品所属订单集合.
                        var stockoutSpecInfoListTemp = stockoutSpecInfoMap.Where(p =>
                        {
                            return p.Value.specNumMap.ContainsKey(specId)
                                && p.Value.specNumMap[specId] > 0 && stockoutIdSeqMap.ContainsKey(p.Key);
                        }).ToDictionary(p => p.Key, p => p.Value);

                        //本次打包新增筐数
                        int basketsCount = stockoutIdSeqMap.Select(p => p.Value).Distinct().Count(); //1、2、3、4、5

                        //非已分拣过的筐，未包含在界面某包裹
                        if (stockoutSpecInfoListTemp.Count() == 0)
                        {
                            // A new order gets the next basket number. For example, with baskets 1
                            // to 5 in use it gets 6.
                            stockoutId = getOptimalStockoutId(stockoutSpecInfoMap.Select(p => p.Key).ToList(), specId);
                            basketsCount++; //6、7、8、9
                        }
                        //已分拣过的筐，包含在界面下个可用的包裹
                        else
                        {
                            stockoutId = getOptimalStockoutId(stockoutSpecInfoListTemp.Select(p => p.Key).ToList(), specId);
                        }

                        //动态分拣中已分拣过的筐
                        var stockoutIdSeqMapDynamic = stockoutIdSeqMap.Where(p =>
                         {
                             // Baskets whose order is full or removed can be reused. The first
                             // such entry replaces the new number.
                             return Q("#panel").Child(p.Value - 1).Attr("status").ToInteger() == STATUS_FULL_SORTED
                             || Q("#panel").Child(p.Value - 1).Attr("status").ToInteger() == STATUS_REMOVED;
                         }).ToDictionary(p => p.Key, p => p.Value);

                        if (stockoutIdSeqMapDynamic.Count() != 0)
                        {
                            //最小筐号位置
                            basketsCount = stockoutIdSeqMapDynamic.First().Value;
                        }
                        //如果扫描分拣条码过多超过配置的分拣框最大限制则提示重扫
                        if (basketsCount > MAX_BASKETS_COUNT)
                        {
                            ShowMsg("筐位不足,请尝试扫描其他货品");
                            return false;
                        }

                        // Only an order without a basket gets one. The map is re-sorted, both
                        // OrderSpec copies take the number, and a div is added if the panel is too
                        // short.
                        if (!stockoutIdSeqMap.ContainsKey(stockoutId))
                        {
                            stockoutIdSeqMap.Add(stockoutId, basketsCount);
                            //按照分拣筐号排序
                            stockoutIdSeqMap = stockoutIdSeqMap.OrderBy(p => p.Value).ToDictionary(p => p.Key, p => p.Value);

                            stockoutSpecInfoMap[stockoutId].index = basketsCount;
                            stockoutSpecInfoAll[stockoutId].index = basketsCount;
                            if (Q("#panel").ChildrenCount < basketsCount)
                            {
                                Element newDiv = new Element("div").SetData("stockout_id", stockoutId)
                                .Append(new Element("div").SetAttr("left_top", string.Empty))
                                .Append(new Element("div").SetAttr("left_bottom", string.Empty))
                                .Append(new Element("span"));

                                Q("#panel").Append(newDiv);
                                newDiv.Q("div[left_top]").SetValue(basketsCount + "号");
                                adjustPanelLayout();
                            }
                            // Takes over the basket div and clears its status. fillDivContent
                            // later skips the previous order because the div's stockout id no
                            // longer matches.
                            Q("#panel").Child(basketsCount - 1).SetData("stockout_id", stockoutId).RemoveAttr("status");
                        }

                    }
                    else
                    {
                        // The first order in the spec's list is filled first, so baskets fill in
                        // order.
                        stockoutId = stockoutIdList[0];
                    }
                    // Remembered so fillDivContent highlights this basket.
                    curStockoutId = stockoutId;
                }

                // The order may already be finished or abnormal, in which case nothing is placed.
                if (!stockoutSpecInfoMap.ContainsKey(stockoutId))
                {
                    return false;
                }

                OrderSpec orderSpec = stockoutSpecInfoMap[stockoutId];
                // Basket index is 1-based, and the divs are 0-based.
                Element div = Q("#panel").Child(orderSpec.index - 1);

                Dictionary<int, decimal> tempSpecNumMap = orderSpec.specNumMap;

                //已拦截单只显示数量,不分拣
                if (div.AttrExists("status") && div.Attr("status").ToInteger() == STATUS_BLOCKED)
                {
                    string blockedValue = "--";
                    if (tempSpecNumMap.ContainsKey(specId))//包裹里有商品
                    {
                        blockedValue = ((0) + "/" + tempSpecNumMap[specId].ToInteger());
                    }
                    div.Q("span").SetValue(blockedValue).SetStyleAttr("display", "block");
                }
                else
                {
                    // In basket mode the whole remaining need is placed at once. For example, a
                    // need of 3 moves 3 in one scan.
                    if (sortType == SORT_BY_BASKETS)
                    {
                        sortCount = tempSpecNumMap[specId];//按筐分拣是筐包含指定规格的全部数量
                    }
                    // The same count is taken from the order, the batch total and the goods list
                    // cell, and added to the order's sorted count, so the four stay equal.
                    tempSpecNumMap[specId] -= (sortCount);
                    specNumInfoMap[specId] -= sortCount;
                    Element tr = Q("#goods_info_list").Q("tr[rec_id=" + specId + "]").Q("td[field='num']");
                    tr.SetText((tr.Value.ToDecimal() - sortCount).ToInteger());
                    if (numMap.ContainsKey(stockoutId))
                    {
                        NumInfo numInfo = numMap[stockoutId];
                        numInfo.secondNum = ((numInfo.secondNum + (sortCount)));
                    }

                    // Goods mode redraws afterwards from scanGoods or its callers, so the baskets
                    // are redrawn here only in the other modes.
                    if (sortType != SORT_BY_GOODS)
                    {
                        fillDivContent(specId);
                    }
                    // Once this order has all of the spec, the spec leaves the order and the order
                    // leaves the spec's list. If no order needs the spec any more, the goods list
                    // is re-sorted.
                    if (tempSpecNumMap[specId] == 0)//提取一个key结束后, 进行排除判断
                    {
                        tempSpecNumMap.Remove(specId);
                        stockoutIdList.Remove(stockoutId);
                        if (stockoutIdList.Count == (0))
                        {
                            refreshGoodsInfoList();
                        }
                        // When the order has nothing left it leaves the remaining map and is
                        // marked full and complete. In the other modes it is saved in dynamic mode
                        // and printed.
                        if (tempSpecNumMap.Count == (0))
                        {
                            stockoutSpecInfoMap.Remove(stockoutId);
                            div.SetAttr("status", STATUS_FULL_SORTED);
                            stockoutListComplete.Add(stockoutId);

                            if (sortType != SORT_BY_GOODS)
                            {
                                if (isDynamicSort)
                                {
                                    saveStockoutSortProgress();
                                }
                                AtOncePrint(stockoutId);
                            }

                            // The last order of the batch clears the highlight, marks the panel
                            // complete and keeps the basket number for the final sound. In the
                            // other modes it saves and ends the batch.
                            if (stockoutSpecInfoMap.Count == (0))
                            {
                                div = Q("#panel > div:current");
                                if (div != null)
                                {
                                    div.SetState(0, ElementState.STATE_CURRENT);
                                }
                                Q("#panel").SetAttr("complete", string.Empty);
                                audioStr = Convert.ToString(orderSpec.index);
                                if (sortType != SORT_BY_GOODS)
                                {
                                    saveStockoutSortProgress();
                                    ConfirmSort();
                                }
                                // Returns false so the caller does not add its scan message on top
                                // of the completion messages.
                                return false;
                            }
                        }
                    }
                    //部分分拣播放音效, 扫描分拣放错格子也播放音效
                    if (stockoutSpecInfoMap.Count > 0)
                    {
                        // While orders remain, the basket number is played as the sound and the
                        // scan message stays silent.
                        if (enableAudio && audio != null)
                        {
                            audio.Play(Convert.ToString(orderSpec.index));
                            tmpPlayAudio = false;
                        }
                    }
                    //获取焦点
                    div.SetState(ElementState.STATE_CURRENT, 0).ScrollToView();
                }
            }
            else
            {
                // The spec is not in any normal order of the batch.
                Element selElem = Q("#panel > div:current");
                if (selElem != null)
                {
                    selElem.SetState(0, ElementState.STATE_CURRENT);
                }

                ShowMsg("分拣波次中无此货品或属于拦截订单货品");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one row per order and spec: num is full demand minus what is still unsorted, and
        /// sort_sequence is the basket number or 0.
        /// </summary>
        private void saveStockoutSortProgress()
        {
            // Orders that are not normal are collected, minus those pulled out after partial
            // dynamic sorting. Dynamic mode leaves these out of the save.
            List<Dictionary<string, object>> sortProgressList = new List<Dictionary<string, object>>();
            //生成hisBlockedStockoutMap并先干掉
            Dictionary<int, OrderSpec> hisBlockedStockoutMap = stockoutSpecInfoAll.Where(p =>
            {
                return !stockoutListNormal.Contains(p.Key);
            }).ToDictionary(p => p.Key, p => p.Value);
            sortingBlockedStockoutMap.ForEach(p =>
            {
                hisBlockedStockoutMap.Remove(p.Key);
            });

            stockoutSpecInfoAll.ForEach(o =>
            {
                int sortSequence = 0;
                // Orders without a basket are saved with sequence 0.
                if (stockoutIdSeqMap.ContainsKey(o.Key))
                {
                    sortSequence = stockoutIdSeqMap[o.Key].ToInteger();
                }
                Dictionary<int, decimal> tempSpecNumMap = o.Value.specNumMap;
                OrderSpec tempStockoutSpec = null;
                if (stockoutSpecInfoMap.ContainsKey(o.Key))
                {
                    tempStockoutSpec = stockoutSpecInfoMap[o.Key];
                }
                tempSpecNumMap.ForEach(s =>
                {
                    int sortedNum = 0;
                    // sortedNum holds the quantity still unsorted. When the order or spec is gone
                    // it stays 0 and the full demand is saved. For example, demand 4 with 1 left
                    // saves 3.
                    if (tempStockoutSpec != null && tempStockoutSpec.specNumMap.ContainsKey(s.Key))
                    {
                        sortedNum = tempStockoutSpec.specNumMap[s.Key].ToInteger();
                    }
                    // Static mode saves every order. Dynamic mode skips the collected blocked
                    // orders.
                    if ((!isDynamicSort) || (!hisBlockedStockoutMap.ContainsKey(o.Key)))//动态模式下，拦截单不计入保存没分拣的单
                    {
                        sortProgressList.Add(new Dictionary<string, object>
                        {
                            { "pick_id", this.pickId },
                            { "stockout_id", o.Key },
                            { "spec_id", s.Key },
                            { "num", (s.Value - sortedNum) },
                            { "sort_sequence", sortSequence},
                            { "sort_mode", isDynamicSort}
                        });
                    }
                });
            });
            // The whole list is sent in one call for the batch.
            DB.Call("wms.stockout.Sales.saveStockoutSortProgress", pickId, sortProgressList);
        }

        //扫描商品条码分拣
        private bool scanGoods(int specId)
        {
            // Specs not in the batch's goods list are rejected.
            if (specNumInfoMap != null && !specNumInfoMap.ContainsKey(specId)) //避雷
            {
                Element selElem = Q("#panel > div:current");
                if (selElem != null)
                {
                    selElem.SetState(0, ElementState.STATE_CURRENT);
                }

                ShowMsg("分拣波次中无此货品或属于拦截订单货品");
                return false;
            }

            // Undoes any earlier handing-out of the scanned spec unless it was marked lacking, so
            // it can be handed out again from full demand.
            if (!lackSpecList.Contains(specId))
            {
                //如果此规格上次扫描时扫描的订单未完成,而本次扫描不为列表中缺货规格,还原
                restoreSortedSpecId(specId);
            }

            // A new spec completes the previous one: each order still needing it receives its
            // whole remaining quantity, and the spec can then be restored again later.
            if (lastSpecId != 0 && specId != lastSpecId && !lackSpecList.Contains(lastSpecId))
            {
                foreach (var p in stockoutSpecInfoAll)
                {
                    if (stockoutSpecInfoMap.ContainsKey(p.Key) && stockoutSpecInfoMap[p.Key].specNumMap.ContainsKey(lastSpecId))
                    {
                        ScanSpec(lastSpecId, p.Key, stockoutSpecInfoMap[p.Key].specNumMap[lastSpecId]);
                    }
                }
                //扫描还原的结束的商品规格需要移除
                restoredSpecList.Remove(lastSpecId);
            }

            //扫描本条码属于缺货规格则刷新
            lackSpecList.Remove(specId);
            // Always returns true once the spec is known, even when nothing was handed out.
            fillDivContent(specId);
            return true;
        }
        /// <summary>
        /// Redraws every basket for one spec. It writes the order totals, sorted/needed for the
        /// spec, and the status colour.
        /// </summary>
        private void fillDivContent(int specId)
        {
            foreach (var p in stockoutSpecInfoAll)
            {

                OrderSpec orderSpec = p.Value;
                //动态模式下已分拣完成的筐标记为已移除
                Element div;
                // Dynamic mode skips orders without a basket, orders whose basket now holds
                // another order, and removed baskets. A full basket is turned into a removed one.
                if (isDynamicSort)
                {
                    if (!stockoutIdSeqMap.ContainsKey(p.Key)
                        || Q("#panel").Child(orderSpec.index - 1).Attr("data-stockout_id") != (p.Key.ToString())
                        || Q("#panel").Child(orderSpec.index - 1).Attr("status").ToInteger() == STATUS_REMOVED)
                    {
                        continue;
                    }
                    div = Q("#panel").Child(orderSpec.index - 1);
                    if (div.Attr("status").ToInteger() == STATUS_FULL_SORTED)
                    {
                        div.SetAttr("status", STATUS_REMOVED);
                        div.Q("span").SetValue(string.Empty);
                        div.Q("div[left_bottom]").SetValue(string.Empty);
                        continue;
                    }
                }

                div = Q("#panel").Child(orderSpec.index - 1);
                // specNumMap here is the full demand from stockoutSpecInfoAll.
                Dictionary<int, decimal> tempSpecNumMap = orderSpec.specNumMap;

                //被拦截订单
                if (div.AttrExists("status") && div.Attr("status").ToInteger() == STATUS_BLOCKED)
                {
                    // A blocked basket shows 0 out of its need for this spec, or "--" when the
                    // order lacks it.
                    string value = "--";
                    if (tempSpecNumMap.ContainsKey(specId))
                    {
                        int hasScanNum = tempSpecNumMap[specId].ToInteger();
                        value = (0) + "/" + hasScanNum;

                        int fontSize = calculateMidNumSize(hasScanNum, 3 * baseFontSize);
                        div.Q("span").SetStyleAttr("font-size", fontSize + "px")
                        .SetStyleAttr("font-family", "SimHei");
                    }
                    div.Q("span").SetValue(value).SetStyleAttr("display", "block");
                    continue;
                }

                //刷新总计规格数
                div.Q("div[left_bottom]").SetValue("总货品:" + numMap[p.Key].secondNum.ToInteger() + "/" + numMap[p.Key].firstNum.ToInteger());

                // Shows sorted out of needed. For example, need 3 with 1 unsorted shows "2/3".
                if (tempSpecNumMap.ContainsKey(specId))
                {
                    int allNumForStockout = tempSpecNumMap[specId].ToInteger();
                    int restNumForStockout = 0;
                    if (stockoutSpecInfoMap.ContainsKey(p.Key))
                    {
                        Dictionary<int, decimal> havaScanSpecMap = stockoutSpecInfoMap[p.Key].specNumMap;
                        if (havaScanSpecMap.ContainsKey(specId))
                        {
                            restNumForStockout = havaScanSpecMap[specId].ToInteger();
                        }
                    }

                    int spanFontSize = calculateMidNumSize(allNumForStockout, 3 * baseFontSize);
                    div.Q("span").SetValue((allNumForStockout - restNumForStockout) + ("/") + allNumForStockout).SetStyleAttr("display", "block")
                    .SetStyleAttr("font-size", spanFontSize + "px");

                    // In the other modes only the current order's basket is coloured. Once its
                    // spec is done it turns part-sorted while the order remains and full when the
                    // order is gone.
                    if (sortType != SORT_BY_GOODS)
                    {
                        if (restNumForStockout == 0)
                        {
                            if (stockoutSpecInfoMap.ContainsKey(p.Key))
                            {
                                if (p.Key == curStockoutId)
                                {
                                    div.SetAttr("status", STATUS_PART_SORTED);
                                }
                                else
                                {
                                    div.RemoveAttr("status");
                                }
                            }
                            else
                            {
                                div.SetAttr("status", STATUS_FULL_SORTED);
                            }
                        }
                        else
                        {
                            // Other baskets with this spec still open lose their colour.
                            if (p.Key == curStockoutId)
                            {
                                div.SetAttr("status", STATUS_SORTING);
                            }
                            else
                            {
                                div.RemoveAttr("status");
                            }
                        }
                    }
                    else if (restNumForStockout == 0)
                    {
                        // In goods mode every basket is coloured. A done spec shows part or full,
                        // a spec marked lacking shows lack, and any other spec shows sorting.
                        if (stockoutSpecInfoMap.ContainsKey(p.Key))
                        {//按货品分拣模式下分拣同一个筐需更改顺序变蓝
                            div.SetAttr("status", STATUS_PART_SORTED);
                        }
                        else
                        {
                            div.SetAttr("status", STATUS_FULL_SORTED);
                        }
                    }
                    else if (lackSpecList.Contains(specId))//本规格已经发生了缺货也将其标记为缺货
                    {
                        div.SetAttr("status", STATUS_LACK_GOODS);
                    }
                    else
                    {
                        div.SetAttr("status", STATUS_SORTING);
                    }
                }
                else
                {
                    //将曾经部分分拣的订单变为未分拣状态
                    if (div.AttrExists("status") && (div.Attr("status").ToInteger()) != STATUS_FULL_SORTED)
                    {
                        // Baskets that do not need this spec lose any partial colour but keep a
                        // full one.
                        div.RemoveAttr("status");
                    }
                    div.Q("span").SetValue("--").SetStyleAttr("display", "block");
                }

            }
        }

        //扫描的条码规格属于缺货规格，而扫描的lastGoodId是已被扫描过的
        //需把“满足lastGoodId且本次扫描规格未满足的”之前减去的全部还原回来
        //但是在扫描当前规格后将扫描的部分立即扣除了
        //因此在还原订单需要还原未扫描的订单
        //还原完要将对应规格扣除回去
        private void restoreSortedSpecId(int specId)
        {
            // Each spec is restored only once until it is taken off restoredSpecList, so repeated
            // scans do not add the same quantity twice.
            if (restoredSpecList.Contains(specId))
            {
                return;
            }

            restoredSpecList.Add(specId);

            // Every order that needs the spec has it set back to its full demand, and the taken
            // quantity is returned to the counts.
            foreach (var para in stockoutSpecInfoAll) //p.Key 订单ID, value 包裹需求商品数量
            {
                int stockoutId = para.Key;
                OrderSpec orderSpec = para.Value;
                Element div = Q("#panel").Child(orderSpec.index - 1);

                // Blocked baskets only have their display refreshed.
                if (div.AttrExists("status") && div.Attr("status").ToInteger() == STATUS_BLOCKED)
                {
                    string blockedValue = "--";
                    if (orderSpec.specNumMap.ContainsKey(specId))
                    {
                        blockedValue = ((0) + "/" + orderSpec.specNumMap[specId].ToInteger());
                    }
                    div.Q("span").SetValue(blockedValue).SetStyleAttr("display", "block");
                    continue;
                }

                Element tr = Q("#goods_info_list").Q("tr[rec_id=" + specId + "]").Q("td[field='num']");
                if (orderSpec.specNumMap.ContainsKey(specId))
                {
                    // A finished order is reopened for this spec and removed from both completed
                    // lists.
                    if (!stockoutSpecInfoMap.ContainsKey(stockoutId))
                    {
                        stockoutSpecInfoMap.Add(stockoutId, new OrderSpec { index = orderSpec.index, specNumMap = new Dictionary<int, decimal>() });
                        stockoutListComplete.Remove(stockoutId);
                        stockoutListAlreadyComplete.Remove(stockoutId);
                    }

                    // The amount returned is demand minus what is still unsorted. For example,
                    // demand 3 with 1 left returns 2. An order that had the spec fully placed
                    // returns all 3.
                    decimal sortCount = orderSpec.specNumMap[specId];
                    if (stockoutSpecInfoMap[stockoutId].specNumMap.ContainsKey(specId))//之前已扫描销货商品
                    {
                        sortCount = orderSpec.specNumMap[specId] - stockoutSpecInfoMap[stockoutId].specNumMap[specId];
                        stockoutSpecInfoMap[stockoutId].specNumMap[specId] = orderSpec.specNumMap[specId];
                    }

                    // The goods list cell, the order's sorted count and the batch total all move
                    // back by the same amount.
                    tr.SetText((tr.Value.ToDecimal() + sortCount).ToInteger());
                    numMap[stockoutId].secondNum -= (sortCount);
                    specNumInfoMap[specId] += (sortCount);

                    if (!stockoutSpecInfoMap[stockoutId].specNumMap.ContainsKey(specId)) //之前未扫描销货商品
                    {
                        stockoutSpecInfoMap[stockoutId].specNumMap.Add(specId, orderSpec.specNumMap[specId]);
                    }

                    // The order is put back into the spec's list so scans can reach it again.
                    if (!goodsMap.ContainsKey(specId))
                    {
                        goodsMap.Add(specId, new List<int>());
                    }

                    if (!goodsMap[specId].Contains(stockoutId))
                    {
                        goodsMap[specId].Add(stockoutId);
                    }
                }
            }
            // The goods list is re-sorted because unsorted amounts grew.
            refreshGoodsInfoList();
        }

        //当分拣频次为按货品分拣时右键菜单分拣缺货
        private void markLackGoods(int stockoutId, decimal sortCount)
        {
            // Runs under the print lock so a delayed print job cannot interleave with the changes.
            lock (BatchPrintUtils.lockProtect)
            {
                OrderSpec orderSpec = stockoutSpecInfoAll[stockoutId];
                // The clicked basket must need the pending spec.
                if (!orderSpec.specNumMap.ContainsKey(lastSpecId)) //避雷当前波次订单禁用了刚才选中条形码的菜单项，防止多波次分拣时分拣缺货商品Bug
                {
                    ShowMsg("该筐不存在当前货品");
                    return;
                }
                // The spec is first set back to full demand everywhere and then marked lacking.
                restoreSortedSpecId(lastSpecId);//还原

                lackSpecList.Add(lastSpecId);//添加缺货记录

                int sortIndex = orderSpec.index;
                decimal countNum = sortCount;

                //扫描条码并视为信息为缺货
                foreach (var p in stockoutSpecInfoAll)
                {
                    int index = p.Value.index;
                    Dictionary<int, decimal> specNumMap = p.Value.specNumMap;
                    if (!specNumMap.ContainsKey(lastSpecId))
                    {
                        continue;
                    }
                    // Baskets before the clicked one get their full need, the clicked one gets the
                    // entered count, and later baskets get nothing. For example, needs of 2 in
                    // baskets 1, 3 and 5 with count 1 at basket 3 give 2, 1 and 0.
                    countNum = (index == sortIndex) ? sortCount : specNumMap[lastSpecId];
                    if (index <= sortIndex)
                    {
                        ScanSpec(lastSpecId, p.Key, countNum);
                        continue;
                    }
                }
                // Taken off the restored list so a later scan of this spec can restore it again.
                restoredSpecList.Remove(lastSpecId); //上述缺货条码扫描结束后，移除
                // The redraw marks unfinished baskets of this spec as lacking.
                fillDivContent(lastSpecId);//为缺货相关的所有筐号下的规格打上缺货标记
                refreshGoodsInfoList();
            }
        }

        //右键查看订单状态
        [Htmlayout.Command("#mun_btn_query_status")]
        private void OnClickQueryStatus()
        {
            Q("#txt_tradeerror").SetValue(string.Empty);
            // Uses the checked goods row. The spec becomes lastSpecId, so in goods mode the next
            // different scan hands it out.
            int specId = Q("#goods_info_list > tr:checked").RecId();

            // In dynamic mode the basket to highlight is chosen the same way as for a scan, among
            // orders that already have a basket.
            if (isDynamicSort)
            {
                var stockoutSpecInfoMapTemp = stockoutSpecInfoMap.Where(p =>
                {
                    return p.Value.specNumMap.ContainsKey(specId)
                        && p.Value.specNumMap[specId] > 0 && stockoutIdSeqMap.ContainsKey(p.Key);
                }).ToDictionary(p => p.Key, p => p.Value);
                List<int> stockoutIdList = stockoutSpecInfoMapTemp.Select(p => p.Key).ToList();
                if (stockoutIdList.Count() > 0)
                {
                    curStockoutId = getOptimalStockoutId(stockoutIdList, specId);
                }
            }
            fillDivContent(specId);
            lastSpecId = specId;
        }

        //右键无码分拣
        [Htmlayout.Command("#mun_btn_sort")]
        private void OnClickNoBarcodeSort()
        {
            Q("#txt_tradeerror").SetValue(string.Empty);

            // No-barcode sort needs an open batch, a selected spec that some order still needs,
            // and a checked row that matches it.
            if (isSortFinished)
            {
                ShowMsg("分货已完成");
                return;
            }

            if (lastSpecId == 0)
            {
                ShowMsg("未选择货品");
                return;
            }

            //避雷,如果已分拣完则给出提示且不触发无码分拣
            if (!goodsMap.ContainsKey(lastSpecId) || goodsMap[lastSpecId].Count == 0)
            {
                ShowMsg("当前货品已完成分货");
                return;
            }

            int firstCurrentSelectGoodId = Q("#goods_info_list > tr:checked").RecId();
            if (firstCurrentSelectGoodId != lastSpecId)
            {
                ShowMsg("选中货品和分货货品不一致");
                return;
            }

            // Asks for confirmation before placing goods without a scan.
            if (!Confirm("是否确认无码分货?"))
            {
                return;
            }

            // Held against delayed print jobs while placing goods.
            lock (BatchPrintUtils.lockProtect)
            {
                // In the other modes this acts as one scan of the spec.
                if (sortType != SORT_BY_GOODS)//分拣方式为筐分拣或规格分拣
                {
                    ScanSpec(firstCurrentSelectGoodId, 0, 1);
                }
                else
                {
                    // In goods mode the spec's whole remaining quantity is handed out to every
                    // order at once, and its lack and restore marks are cleared.
                    foreach (var p in stockoutSpecInfoAll)
                    {
                        if (stockoutSpecInfoMap.ContainsKey(p.Key) && stockoutSpecInfoMap[p.Key].specNumMap.ContainsKey(lastSpecId))
                        {
                            ScanSpec(lastSpecId, p.Key, stockoutSpecInfoMap[p.Key].specNumMap[lastSpecId]);
                        }
                    }

                    lackSpecList.Remove(firstCurrentSelectGoodId);
                    restoredSpecList.Remove(firstCurrentSelectGoodId);
                    fillDivContent(firstCurrentSelectGoodId);
                }
            }
            lastSpecId = firstCurrentSelectGoodId;
        }

        private void refreshGoodsInfoList()
        {
            // Orders specs by unsorted quantity, largest first. For example, {A:0, B:5, C:2}
            // becomes B, C, A.
            specNumInfoMap = (from entry in specNumInfoMap orderby entry.Value descending select entry).
                ToDictionary(pair => pair.Key, pair => pair.Value);

            // Rows are copied out first because clearing the list removes them. They are then put
            // back in the new order.
            Element temp = goodsInfoList.Clone(); //临时集合存储同步样式

            goodsInfoList.ListViewClear();
            foreach (var p in specNumInfoMap.Keys)
            {
                goodsInfoList.Append(temp.Q("tr[rec_id=" + p + "]"));
            }

            // Renumbers the rows and rebuilds their tooltips.
            goodsInfoList.Update().Xcall("fix_seq");
            addTitleToGoodsInfo();
        }

        //鼠标点击事件
        [Htmlayout.ClickTR("#goods_info_list")]
        private void addTitleToGoodsInfo()
        {
            // Tooltip shows name, spec and unsorted quantity. It also runs on a row click, which
            // picks up changed counts.
            string content = string.Empty;
            ForEach(tr =>
            {
                content = "\t货品名称:" + tr.Q("td[field='goods_name']").GetValue() +
                    "\r\n规格名称:" + tr.Q("td[field='spec_name']").GetValue() +
                    "\r\n未拣数量:" + tr.Q("td[field='num']").GetValue();
                tr.SetAttr("title", content);
            }, "#goods_info_list > tr:not(.header)");
        }

        //保存当前框内分拣进度
        [Htmlayout.Click("#btn_confirm_sort")]
        private void OnClickConfirmSort()
        {

            // Confirm needs a loaded, unfinished batch. Scanning the literal confirm code in the
            // input calls this too.
            if (stockoutSpecInfoAll == null || stockoutSpecInfoAll.Count == 0)
            {
                ShowMsg("请扫描分拣波次");
                return;
            }

            if (isSortFinished)
            {
                ShowMsg("分货已完成");
                return;
            }

            // In goods mode the pending spec is handed out first, unless it is marked lacking.
            // Progress is then saved and the batch ended.
            lock (BatchPrintUtils.lockProtect)
            {
                //指单位最后扫描商品条码键入回车后分拣情况
                if (sortType == SORT_BY_GOODS && stockoutSpecInfoMap.Count() != 0
                    && goodsMap.ContainsKey(lastSpecId) && !lackSpecList.Contains(lastSpecId))
                {
                    foreach (var p in stockoutSpecInfoAll)
                    {
                        if (stockoutSpecInfoMap.ContainsKey(p.Key) && stockoutSpecInfoMap[p.Key].specNumMap.ContainsKey(lastSpecId))
                        {
                            ScanSpec(lastSpecId, p.Key, stockoutSpecInfoMap[p.Key].specNumMap[lastSpecId]);
                        }
                    }
                    fillDivContent(lastSpecId);
                }
                saveStockoutSortProgress();
                ConfirmSort();
            }
        }

        /// <summary>
        /// 分拣按钮，完成本次分拣
        /// </summary>
        /// <returns></returns>
        private bool ConfirmSort()
        {
            // Counts only normal orders, since abnormal orders are settled without sorting. An
            // order with fewer sorted than total goes in the unfinished list.
            decimal secondNum = 0;
            List<int> uncompleteList = new List<int>();//未完成订单
            // Nothing is done when no batch was ever loaded.
            if (numMap == null)//波次全部订单被移除（动态模式下）
            {
                return false;
            }
            //动态分拣时会出现存的分拣进度不是全部的情况
            foreach (var p in numMap)
            {
                int stockoutId = p.Key;
                if (!stockoutListNormal.Contains(stockoutId))//排除拦截的商品 数量在分拣时已经统计过了 否则就会出现重复统计的bug
                {
                    continue;
                }
                decimal firstNum = p.Value.firstNum;
                decimal _secondNum = p.Value.secondNum;
                if (_secondNum.CompareTo(firstNum) < 0)
                {
                    uncompleteList.Add(stockoutId);
                }
                secondNum += (_secondNum);
            }

            // A non-zero picked quantity that differs from the sorted sum must be confirmed. For
            // example, 10 picked and 8 sorted shows both counts.
            if (pickedNum != 0 && pickedNum != secondNum)
            {
                string msg = "未完成分货单据数量：" + uncompleteList.Count + "\n";
                msg += "已拣货品数量：" + pickedNum + "\n";
                msg += "已分货品数量：" + secondNum + "\n";
                msg += "请确认是否结束分货？";
                ShowMsg2("请确认是否结束分货", 2);
                if (!Confirm(msg)) return false;
            }
            else if (uncompleteList.Count > 0 && !Confirm("还有" + uncompleteList.Count + "单未分货，确定结束批次？"))
            {
                return false;
            }

            //将分拣波次单内的所有完成单据取消分拣状态以及分拣数
            try
            {
                // Sends this session's completed orders and the unfinished ones. The returned list
                // holds orders the server could not settle.
                IList errorList = (IList)DB.Call("wms.stockout.Sales.confirmSort", pickId, stockoutListComplete, uncompleteList); //此时分拣状态已经改变,可在管理界面查看已完成单据
                // A usage counter is raised for the mode used.
                ConfirCountRecord();
                if (errorList.Count > 0)
                {
                    //错误提示框内会关联分拣
                    if (isDynamicSort)
                    {
                        // Dynamic mode fills each error's name with the order's basket number, or
                        // 0 when it has none.
                        errorList.Cast<IDictionary<string, object>>().ToList().ForEach(p =>
                        {
                            p["name"] = stockoutIdSeqMap.GetValue(p["id"].ToInteger(), 0);
                        });
                    }
                    else
                    {
                        // Static mode marks the failed orders' baskets as blocked.
                        IList stockoutIds = errorList.Cast<IDictionary<string, object>>().ToList()
                        .Select<IDictionary<string, object>, int>(p => { return p["id"].ToInteger(); }).ToList();
                        Element div1 = Q("#panel");
                        foreach (Element div in div1.Children)
                        {
                            if (stockoutIds.Contains(div.Attr("data-stockout_id").ToInteger()))
                            {
                                div.SetAttr("status", STATUS_BLOCKED);
                            }
                        }
                    }

                    // Errors are listed by basket.
                    errorList = errorList.Cast<IDictionary<string, object>>().ToList().OrderBy(p => { return p["name"]; }).ToList();
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "错误列表",
                        Key = "id",
                        Head = new TupleList
                        {
                            {"no", "物流单号"}, {"name", "关联筐号"}, {"error", "错误原因"}
                        },
                        Rows = errorList
                    });
                }
                // The batch is finished even when errors are shown. On a DbException it stays open
                // and the pending sound is dropped.
                isSortFinished = true;
            }
            catch (DbException ex)
            {
                ShowMsg(ex.ToString());
                audioStr = string.Empty;
                return false;
            }

            //分拣完成后自动进行标记发货
            int mask = DB.Cfg.Get("stockout_consign_after_sort_pick", 0);
            // Bit 1 of this setting offers consignment after sorting.
            bool isSellerWantConsign = ((mask & STOCKOUT_CONSIGN_AFTER_SORT_MARK) != 0);
            // This session's completed orders are merged into the overall list without repeats.
            stockoutListAlreadyComplete.AddRange(stockoutListComplete.Except(stockoutListAlreadyComplete).ToList());
            // Only this session's completed orders are consigned, plus the unfinished ones when
            // open_sort_mark_lack is off.
            List<int> consignMerge = new List<int>(); //标记发货的数据集合
            consignMerge.AddRange(stockoutListComplete);
            bool onoffSortMarkLack = DB.Cfg.Get("open_sort_mark_lack", true);
            if (!onoffSortMarkLack)
            {
                consignMerge.AddRange(uncompleteList);
            }

            // All normal orders complete means full completion. That path prints in after-sort
            // mode and offers full consignment. Partial completion asks before each step.
            if (intListEquals(stockoutListAlreadyComplete, stockoutListNormal))//包含动态分拣
            {
                ShowMsg2("分拣全部完成", 2);
                if (printType == PRINT_TYPE_AFTER_SORT)
                {
                    OnClickPrint();
                }
                if (isSellerWantConsign && Confirm("分拣全部完成,确认全部发货？"))
                {
                    Consign(consignMerge);
                }
            }
            else if (stockoutListComplete.Count > 0)
            {
                ShowMsg2("分拣部分完成", 2);
                if (printType == PRINT_TYPE_AFTER_SORT && Confirm("分拣部分完成,确认打印单据？"))
                {
                    OnClickPrint();
                }
                if (isSellerWantConsign && Confirm("分拣部分完成,确认部分发货？"))
                {
                    Consign(consignMerge);
                }
            }
            else
            {
                ShowMsg2("分拣未完成", 2);
            }
            // Next input is read as a batch number.
            elScanType.SetValue(SCAN_TYPE_PICKLIST);

            return true;
        }

        private void ConfirCountRecord()
        {
            int count = 0;
            // Dynamic mode counts only spec and basket sorting. Static mode counts all three
            // types.
            if (isDynamicSort)
            {
                if (sortType == SORT_BY_SPEC)
                {
                    count = DB.Cfg.Get("dynamic_sort_by_spec_count", 0).ToInteger();
                    DB.Cfg.Set("dynamic_sort_by_spec_count", ++count);
                }
                else if (sortType == SORT_BY_BASKETS)
                {
                    count = DB.Cfg.Get("dynamic_sort_by_baskets_count", 0).ToInteger();
                    DB.Cfg.Set("dynamic_sort_by_baskets_count", ++count);
                }
            }
            else
            {
                if (sortType == SORT_BY_SPEC)
                {
                    count = DB.Cfg.Get("sort_by_spec_count", 0).ToInteger();
                    DB.Cfg.Set("sort_by_spec_count", ++count);
                }
                else if (sortType == SORT_BY_BASKETS)
                {
                    count = DB.Cfg.Get("sort_by_baskets_count", 0).ToInteger();
                    DB.Cfg.Set("sort_by_baskets_count", ++count);
                }
                else
                {
                    count = DB.Cfg.Get("sort_by_goods_count", 0).ToInteger();
                    DB.Cfg.Set("sort_by_goods_count", ++count);
                }
            }
        }

        private void Consign(List<int> orders)
        {
            RowSet errorList;

            // The consign call runs inside DB.Protect with the configured time.
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                errorList = DB.Rows("wms.stockout.Sales.consign", orders, string.Empty);
            }
            // An empty result means every order was consigned. Otherwise the failures are listed.
            if (errorList.Count == 0)
            {
                Alert("发货成功");
            }
            else
            {
                ShowConsignErrorList(errorList);
            }
        }

        private void ShowConsignErrorList(RowSet rows)
        {
            List<IDictionary<string, object>> errorList = rows.ToList();
            if (errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "直接出库失败列表",
                    Key = "order_id",
                    Head = new TupleList
                        {
                            {"order_name", "波次序号"}, {"order_no", "物流单"}, {"error", "错误原因"}
                        },
                    Rows = errorList,
                    Params = new object[] { this }
                });
            }
        }

        private bool intListEquals(List<int> left, List<int> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            // Both lists are sorted in place, so the caller's lists are reordered. The lists are
            // equal when they hold the same ids, including repeats.
            left.Sort();
            right.Sort();

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        //扫描出库单 - 回车
        [Htmlayout.Click("#btn_confirm")]
        private void OnClickConfirm(Element btn, BehaviorArguments evt)
        {
            // The input is read, then cleared and refocused before anything else, so the next scan
            // starts empty whatever happens below.
            string scanNo = edtPicklistNo.StringValue.Trim();
            Q("#txt_tradeerror").SetValue(string.Empty);

            edtPicklistNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);

            if (string.IsNullOrEmpty(scanNo)) return;

            // Held against delayed print jobs while the input is handled.
            lock (BatchPrintUtils.lockProtect)
            {
                // This fixed code ends the batch as if the confirm button were pressed.
                if ("confirm_sort_0101".Equals(scanNo))
                {
                    OnClickConfirmSort();
                    return;
                }

                // The scan type field decides whether this is a batch number or a barcode.
                int type = elScanType.IntegerValue;
                if (type == SCAN_TYPE_PICKLIST)
                {
                    if (stockoutSpecInfoAll != null && stockoutSpecInfoAll.Count() > 0 && !isSortFinished && Confirm("当前波次未完成,确定保存当前分货进度？"))
                    {
                        saveStockoutSortProgress();
                    }

                    ScanPicklist(scanNo);
                    // Immediate printing happens only when the event reason is 2, after listing
                    // any problem types.
                    if (printType == PRINT_TYPE_IMMEDIAELY && evt.Reason == 2)
                    {
                        if (pickTip != PICK_TIP_NONE)
                        {
                            ShowMsg("存在“" + convertPickTipMessage(pickTip) + "”订单,请排查");
                        }
                        OnClickPrint();
                    }
                }
                else if (type == SCAN_TYPE_GOODS)
                {
                    ScanBarcode(scanNo);
                }
            }
        }

        // 单击按钮后弹出未分货货品列表
        [Htmlayout.Click("#btn_unsort_goods")]
        private void OnClickUnsortGoods()
        {
            // Sums, per spec, the remaining need of the orders still listed for it. This relies on
            // each listed order still being in the remaining map with that spec.
            if (goodsMap == null || pickId == 0)
            {
                return;
            }
            List<Dictionary<string, object>> myGoodsNumList = new List<Dictionary<string, object>>();
            foreach (KeyValuePair<int, List<int>> pair in goodsMap)
            {
                if (pair.Value.Count > 0)
                {
                    decimal num = 0;
                    foreach (var stockoutId in pair.Value)
                    {
                        OrderSpec orderSpec = stockoutSpecInfoMap[stockoutId];
                        num += orderSpec.specNumMap[pair.Key];
                    }
                    if (num > 0)
                    {
                        myGoodsNumList.Add(new Dictionary<string, object>
                        {
                            {"spec_id", pair.Key},
                            {"defect", false},
                            {"num", num}
                        });
                    }
                }
            }
            // The dialog opens only when something remains unsorted.
            if (myGoodsNumList.Count <= 0) return;
            StockSalesUnSortParams param = new StockSalesUnSortParams() { goodsNumList = myGoodsNumList, pickId = pickId };
            DoModal<StockSalesUnSortWindow, StockSalesUnSortParams>(null, param);
        }

        // 单击框弹出缺货标记或未分货货品列表
        [Htmlayout.MouseDown("#panel > div")]
        private void OnClickSprite(Element e, MouseArguments evt)
        {
            int stockoutId = e.GetData("stockout_id", 0);

            // In goods mode a basket click marks lack. It needs a pending spec, an open batch and
            // a basket whose order still needs that spec.
            if (sortType == SORT_BY_GOODS) //按货品分拣
            {
                if (lastSpecId == 0 || isSortFinished || !stockoutSpecInfoMap.ContainsKey(stockoutId) ||
                    !stockoutSpecInfoMap[stockoutId].specNumMap.ContainsKey(lastSpecId))
                {
                    return;
                }

                // The dialog starts with the order's full need and basket number. markLackGoods
                // uses the count the user leaves in it.
                StockSalesMarkLackParams param = new StockSalesMarkLackParams()
                {
                    sortCount = stockoutSpecInfoAll[stockoutId].specNumMap[lastSpecId]
                    ,
                    basketsSeq = stockoutSpecInfoAll[stockoutId].index
                };
                if (DoModal<StockSalesMarkLackWindow, StockSalesMarkLackParams>(null, param) == IDOK)
                {
                    markLackGoods(stockoutId, param.sortCount);
                }
            }
            else //筐分拣或规格分拣
            {
                // In the other modes the click lists the order's unsorted specs that some order
                // still needs.
                List<Dictionary<string, object>> myGoodsNumList = new List<Dictionary<string, object>>();
                if (stockoutSpecInfoMap.ContainsKey(stockoutId))
                {
                    OrderSpec orderSpec = stockoutSpecInfoMap[stockoutId];
                    Dictionary<int, decimal> specNumMap = orderSpec.specNumMap;
                    foreach (var pair in specNumMap)
                    {
                        if (goodsMap.ContainsKey(pair.Key) && goodsMap[pair.Key].Count > 0
                            && pair.Value > 0)
                        {
                            myGoodsNumList.Add(new Dictionary<string, object>
                            {
                                {"spec_id", pair.Key},
                                {"defect", false},
                                {"num", pair.Value}
                            });
                        }
                    }
                }
                if (myGoodsNumList.Count <= 0)
                {
                    // Empty baskets stay silent. A basket with a finished or abnormal order shows
                    // a notice.
                    if (stockoutId != 0) { Alert("出库单分拣完成/驳回/已完成"); }
                    return;
                };
                StockSalesUnSortParams param = new StockSalesUnSortParams() { goodsNumList = myGoodsNumList, pickId = pickId };
                DoModal<StockSalesUnSortWindow, StockSalesUnSortParams>(null, param);
            }
        }

        /// <summary>
        /// Names come in a fixed order: rejected, lacking, blocked, consigned. For example, 6 gives
        /// the lacking and blocked names.
        /// </summary>
        private string convertPickTipMessage(int pickTip)
        {
            List<string> tipNames = new List<string>();
            if ((pickTip & PICK_TIP_CANCEL) != 0)
                tipNames.Add("驳回");
            if ((pickTip & PICK_TIP_LACK) != 0)
                tipNames.Add("缺货");
            if ((pickTip & PICK_TIP_BLOCK) != 0)
                tipNames.Add("拦截");
            if ((pickTip & PICK_TIP_CONSIGNED) != 0)
                tipNames.Add("发货");
            return string.Join(",", tipNames);
        }

        private void AtOncePrint(int stockoutId)
        {
            // Runs only in one-by-one print mode, called by ScanSpec when an order finishes.
            if (PRINT_TYPE_ONE_BY_ONE != printType)
            {
                return;
            }
            List<int> stockoutIds = new List<int>();
            stockoutIds.Add(stockoutId);

            // The order is checked on the server first. An empty result means it may not be
            // printed.
            Dictionary<int, List<int>> logistics2Stockout2Map = checkOrderBeforePrint(stockoutIds, false);
            if (logistics2Stockout2Map.Count == 0)
            {
                ShowMsg("单据已取消/已拦截/已发货,不可打印");
                return;
            }

            int logisticsId = stockoutIdLogisticsIdMap[stockoutId];
            // Printing is deferred through a timer and takes the print lock itself.
            Window.SetTimeout(delegate
            {
                lock (BatchPrintUtils.lockProtect)
                {
                    string msg = BatchPrintUtils.PrintOrders(this, printContext, false, 1,
                        new BatchPrintUtils.SingleStockoutAdapter(stockoutId, logisticsId), null, false, true,
                        string.Empty, 0, 0, false);
                    if (msg != null)
                    {
                        ShowMsg(msg);
                    }
                }
            }, 1, false);
        }

        // 打印快递单和波次单
        [Htmlayout.Click("#btn_print")]
        private void OnClickPrint()
        {
            //避雷, 按钮需要分拣后才可打印
            if (stockoutListAll == null || stockoutListAll.Count == 0)
            {
                // Printing needs a loaded batch.
                Alert("请扫描分拣波次");
                return;
            }
            // 获取所有单据id
            PrintStockoutList();
        }

        // 重新打印
        [Htmlayout.Command("#mun_btn_reprint")]
        private void OnClickReprint()
        {
            // Reprints the rows checked in the order table. Orders never printed are excluded by
            // the check.
            if (!Confirm("确定要重打选中订单吗?"))
            {
                return;
            }

            List<int> reprintStockoutIdList = new List<int>(); // 选中要重新打印的单据
            stockoutListTable.ForEach(tr => reprintStockoutIdList.Add(tr.RecId()), ":root > tr:checked");

            // 打印前对选中的单据进行检查，返回key=>物流id, value=>单据ID集合
            Dictionary<int, List<int>> logistics2Stockout2Map = checkOrderBeforePrint(reprintStockoutIdList, true);
            if (logistics2Stockout2Map.Count == 0)
            {
                ShowMsg("单据未打印/已取消/已拦截/已发货,不可重打");
                return;
            }

            // 遍历每个物流ID下对应的单据集合
            Window.SetTimeout(delegate
            {
                lock (BatchPrintUtils.lockProtect)
                {
                    foreach (var p in logistics2Stockout2Map)
                    {
                        int logisticsId = p.Key;
                        List<int> stockoutIdList = p.Value;
                        string msg = BatchPrintUtils.PrintOrders(this, printContext, true, 1,
                            new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId, stockoutListTable), null, false, true, string.Empty, 0, 0, false);
                        if (msg != null)
                        {
                            ShowMsg(msg);
                        }
                    }
                }
            }, 1, false);
        }

        private void PrintStockoutList()
        {
            // Prints every order of the batch. The server check removes those that may not be
            // printed.
            List<int> stockoutIdListAll = new List<int>();
            stockoutListAll.ForEach(o => stockoutIdListAll.Add(o.stockoutId));

            // 打印前对选中的单据进行检查，返回key=>物流id, value=>单据ID集合
            Dictionary<int, List<int>> logistics2Stockout2Map = checkOrderBeforePrint(stockoutIdListAll, false);
            if (logistics2Stockout2Map.Count == 0)
            {
                ShowMsg("单据已取消/已拦截/已发货,不可打印");
                return;
            }

            // 遍历每个物流ID下对应的单据集合
            Window.SetTimeout(delegate
            {
                // Groups are printed one logistics id at a time under the print lock.
                lock (BatchPrintUtils.lockProtect)
                {
                    foreach (var p in logistics2Stockout2Map)
                    {
                        int logisticsId = p.Key;
                        List<int> stockoutIdList = p.Value;
                        string msg = BatchPrintUtils.PrintOrders(this, printContext, false, 1,
                            new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId, stockoutListTable), null, false, true, string.Empty, 0, 0, false);
                        if (msg != null)
                        {
                            ShowMsg(msg);
                        }
                    }
                }
            }, 1, false);
        }

        //打印前对所有单子有效性校验
        private Dictionary<int, List<int>> checkOrderBeforePrint(List<int> stockoutIdListAll, bool isReprint)
        {
            // Queries the orders and groups the printable ones by logistics id. For example,
            // orders 1 and 3 on carrier 7 and order 2 on carrier 9 give {7:[1,3], 9:[2]}.
            Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
            IList orderList = (IList)DB.Call("wms.stockout.Sales.batchQuery", stockoutIdListAll);
            foreach (var p in orderList)
            {
                IDictionary<string, object> d = (IDictionary<string, object>)p;
                int checkStatus = d.GetValue("status", 0).ToInteger();

                if (isReprint)
                {
                    // For a reprint, orders whose print status is 0 are skipped.
                    if (PRINT_STATUS_NOT_PRINTED.Equals(d.GetValue("logistics_print_status", 0)))
                    {
                        continue;
                    }
                }

                // Status 110 is always skipped. The other skips depend on notPrintExcepOrderMask.
                if (checkStatus <= 65 && notPrintExcepOrderMask > 0)
                {
                    continue;
                }
                if (d.GetValue("block_reason", 0).ToBool() && notPrintExcepOrderMask == 2)
                {
                    continue;
                }
                if (checkStatus == 110)
                {
                    continue;
                }

                int stockoutId = d.GetValue("stockout_id", 0).ToInteger();
                int logisticsId = d.GetValue("logistics_id", 0).ToInteger();
                List<int> stockoutIdList;
                if (!result.ContainsKey(logisticsId))
                {
                    stockoutIdList = new List<int>();
                    result.Add(logisticsId, stockoutIdList);
                }
                else
                {
                    stockoutIdList = result[logisticsId];
                }

                stockoutIdList.Add(stockoutId);
            }

            return result;
        }

        [Htmlayout.Click("#btn_printer_setting")]
        private void OnClickSetting()
        {
            // After the settings dialog closes, the print context is cleared so the next print
            // starts from an empty context.
            StockoutSalesPostPrintSettingParams param = new StockoutSalesPostPrintSettingParams();
            param.sendbill = "sales_sort";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, param);
            printContext.Clear();
        }

        private void ShowMsg(string msg, int voiceType = 0, bool playAudio = true)
        {
            // Sound index 0 (error) colours the message red and plays "f". Index 1 plays "n",
            // index 2 plays "s", and any other index throws.
            Q("#txt_tradeerror").SetValue(msg).SetStyleAttr("color", voiceType == 0 ? "red" : "blue");
            if (enableAudio && audio != null && playAudio)
            {
                audio.Play(new[] { "f", "n", "s" }[voiceType]);
            }
            // Only errors open a message box, and only when that option is on.
            if (enableMsgbox && voiceType == 0) { Alert(msg); }
            // Focus returns to the input for the next scan.
            edtPicklistNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
        }

        private void ShowMsg2(string msg, int i)
        {
            Q("#txt_tradeerror").SetValue(msg).SetStyleAttr("color", i == 0 ? "red" : "blue");
            if (enableAudio && audio != null)
            {
                // Plays the stored basket number followed by "s", for example "12s", or just "s"
                // when none is stored, then clears it.
                audio.Play(audioStr + "s");
            }
            if (enableMsgbox && i == 0) { Alert(msg); }
            edtPicklistNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
            audioStr = string.Empty;
        }

        //为动态分拣选择最合适的单子, 用于计算当前分拣的规格
        private int getOptimalStockoutId(List<int> stockoutIdList, int specId)
        {
            // Picks, among candidate orders that need the spec, one whose remaining need of it is
            // the smallest. Ties go to the order with the least left overall, then the lower
            // basket number.
            List<StockoutSchedule> scheduleList = new List<StockoutSchedule>();
            //在下单规格还剩余订单中的最少需求量
            decimal currentSpecNeedMin = 0;
            foreach (int i in stockoutIdList)
            {
                if (numMap.ContainsKey(i))
                {
                    NumInfo numInfo = numMap[i];
                    decimal countNumDiff = (numInfo.firstNum - numInfo.secondNum);
                    // Each candidate must be in stockoutSpecInfoMap, since the indexer throws on a
                    // missing key.
                    OrderSpec orderSpec = stockoutSpecInfoMap[i]; //获取规格包含的订单商品集合
                    if (orderSpec == null)
                    {
                        continue;
                    }
                    if (!orderSpec.specNumMap.ContainsKey(specId))
                    {
                        continue;
                    }
                    decimal currentSpecNum = orderSpec.specNumMap[specId]; //获取规格的需求数量
                    // The minimum starts at the first non-zero need and then keeps the smaller
                    // value.
                    if (currentSpecNeedMin.CompareTo(0) == 0)
                    {
                        currentSpecNeedMin = currentSpecNum;
                    }

                    if (currentSpecNeedMin.CompareTo(currentSpecNum) > 0)
                    {
                        currentSpecNeedMin = currentSpecNum;
                    }
                    // Orders without a basket sort with number 0.
                    int sortSequence = stockoutIdSeqMap.GetValue(i, 0);

                    scheduleList.Add(new StockoutSchedule(i, countNumDiff, currentSpecNum, sortSequence));
                }
            }

            scheduleList.Sort((StockoutSchedule left, StockoutSchedule right) =>
            {
                if (left.countNumDiff > right.countNumDiff)
                {
                    return 1;
                }
                else if (left.countNumDiff < right.countNumDiff)
                {
                    return -1;
                }
                else
                {
                    return left.sortSequence.CompareTo(right.sortSequence);
                }
            });
            // Example: A (2 left overall, needs 2), B (3 left, needs 1) and C (5 left, needs 2)
            // give a minimum need of 1 and order A, B, C, so B is chosen.
            StockoutSchedule optimalSchedule = scheduleList.Find(delegate(StockoutSchedule schedule)
            {
                return schedule.currentSpecNum == currentSpecNeedMin;
            });//查询包含最小规格数的最小订单差的List
            // With no matching candidate, the first order passed in is returned.
            if (optimalSchedule == null) return stockoutIdList[0];
            return optimalSchedule.stockoutId;

        }
    }
}
