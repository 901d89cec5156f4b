/*
 * Runs a multi-wave goods examination screen. A scanned pick-list number is merged into the
 * examine pool of the chosen warehouse. A scanned goods code then matches and examines stock-out
 * orders from that pool, which are shown in #trade_list and printed in groups by logistics id.
 * When scanPackagerAfterExamin is on, the goods scan only matches orders and stores stockoutIds,
 * orderPackageId and lastBarcode. A later package scan or package selection must use that state to
 * finish the examination. When the auto-baler checkbox is on, each outcome is also sent as a JSON
 * message through AutoBalerClient.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Window with no input parameter. Its fields keep the four locally stored switches, the
    /// auto-baler message keys and the examination state shared between the goods scan and the
    /// package step.
    /// </summary>
    [WindowAttribute(View = "stock/stock_sales/stock_sales_mutil_pick_list_examine.html", Title = "多波次验货", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX, Width = 700, Height = 350)]
    class StockSalesMultiPickListExamine : BaseWindow<object>
    {
        /// <summary>
        /// Looked up once by a key that is the same string the settings dialog receives as
        /// sendbill. It is cleared after that dialog closes.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        [BindAttribute("#trade_list")]
        Element tradeList;
        /// <summary>
        /// Its integer value picks the scan mode: CONTROL_LIST_PICKNO merges a pick list,
        /// CONTROL_LIST_GOODS examines goods, and any other value does nothing.
        /// </summary>
        [BindAttribute("#scan_type")]
        Element controlList;
        [BindAttribute("#edt_scan_no")]
        Element editScanNo;
        /// <summary>
        /// Loaded in OnLoad. "s" is played on success paths, "f" on failure paths, and "m" while a
        /// goods scan runs with the auto baler and loop audio on.
        /// </summary>
        private WaveOut audio;

        /// <summary>
        /// Each LocalConfig key here is also the lp_key value that OnSwitchChange matches, so a
        /// popup checkbox updates its field directly.
        /// </summary>
        [LocalConfig("stock_sales_mutil_pick_list_examine_audio")]
        private bool enableAudio;

        [LocalConfig("stock_sales_mutil_pick_list_examine_print")]
        private bool executePrint;

        [LocalConfig("stock_sales_mutil_pick_list_examine_immediate_consign")]
        private bool immediateConsign ;
        [LocalConfig("stock_sales_mutil_pick_list_examine_packager")]
        private bool registerPackager ;

        const int CONTROL_LIST_PICKNO = 0;
        const int CONTROL_LIST_GOODS = 1;

        /// <summary>
        /// Filled in OnLoad with goods property names, then extended with spec property names.
        /// </summary>
        private Dictionary<string, string> goodsCustHeaders;
        /// <summary>
        /// Holds the last error list window shown. OnUnload ends it, and an empty list hides it.
        /// </summary>
        private ErrorListWindow errorWin;

        /// <summary>
        /// True only while an AutoBalerClient has connected; returnFalse and returnTrue send
        /// nothing otherwise.
        /// </summary>
        private bool useAutoBaler = false;
        private AutoBalerClient autoBalerClient = null;
        /// <summary>
        /// The packWeb fields are read from LDB config in OnLoad and again after the auto-pack
        /// settings dialog. Most of them are JSON key names, plus the two code values, used to
        /// build baler messages.
        /// </summary>
        private int packWebPort;//端口
        private string packWebSubpath;//后缀
        private string packWebBarcode;//单据号返回键
        private string packWebLogisticsNo;//物流单号返回键
        private string packWebErrorMsg;//错误信息返回键
        private string packWebEncode;//返回码
        private string packWebTrueCode;
        private string packWebFalseCode;
        private bool packLoopAudio;
        private string packWebDataName;//数据返回键
        /// <summary>
        /// -1 means no packager. ScanGoodsNo refreshes it from #packager_list, and turning off the
        /// packager switch resets it.
        /// </summary>
        private int packagerId = -1;
        private string packWebLogisticsType;
        private string packWebTradeNo;
        /// <summary>
        /// Loaded lazily on the first returnTrue and kept for the window's life; keys are logistics
        /// ids as strings.
        /// </summary>
        private IDictionary<string, object> packWebLogisticsIdToCode;


        /// <summary>
        /// Read from DB config on load. When true, ScanPicklist first asks the server for stock-out
        /// orders to list before merging.
        /// </summary>
        private bool reuseLogisticsNo = false;


        /// <summary>
        /// Two-step mode: a goods scan only matches orders, and examination happens after a package
        /// is scanned or selected.
        /// </summary>
        [LocalConfig("stockout_multi_picklist_examine_scan_package_after_examine")]
        private bool scanPackagerAfterExamin;
        /// <summary>
        /// Stock-out ids returned by the last match or examination. They are the input to
        /// examineAndRegisterPackage and are replaced by its result.
        /// </summary>
        IList stockoutIds;
        /// <summary>
        /// Package required for the matched orders. -1 is set before each match, and values of 0 or
        /// -1 let any scanned package be accepted.
        /// </summary>
        int orderPackageId = -1;
        /// <summary>
        /// Package last scanned or chosen. A package that differs from the order's must be scanned
        /// twice in a row to be accepted.
        /// </summary>
        int lastPackageId = -1;
        /// <summary>
        /// Goods code waiting for the package step. While it is non-empty the two-step switch can't
        /// be changed, and it is cleared only after a successful examineAndRegisterPackage.
        /// </summary>
        string lastBarcode = string.Empty;

        /// <summary>
        /// Sets up the audio, print context, custom property headers, the table's bound DB call,
        /// packager visibility and baler keys. It also shows or hides the package panel to match
        /// the stored switches.
        /// </summary>
        protected override void OnLoad()
        {
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
            //音频文件设置
            this.audio = ControlUtils.LoadStdLoopWave(this, 'm', "/wav/normal.wav", 20, "sf", false);

            this.printContext = BatchPrintUtils.BatchPrintContext.getRef("mutil_pick_list_examine_examine");

            this.goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p");
            // Registers the DB call that DbBind later uses to fill the table from a list of
            // stock-out ids.
            tradeList.Xcall("attach", "wms.stockout.Sales.examineSingleGoodsOrderInfo");

            this.Q("#packager").SetStyleAttr("display", registerPackager ? "block":"none");

            //初始化打包机设置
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


            // Restores the auto-baler state saved in OnUnload. After a 100 ms delay it ticks the
            // checkbox and then calls the handler itself, so the connection is attempted without
            // waiting for a click event.
            if (LDB.Cfg.Get("auto_mutil_pack_auto_start", false))
            {
                SetTimeout(() =>
                {
                    Q("#chk_use_auto_baler").SetValue(true);
                    OnChangeAutoBaler(Q("#chk_use_auto_baler"));
                }, 100);
            }


            // The package panel (barcode box and package selector) is shown only in two-step mode.
            if (scanPackagerAfterExamin)
            {
                this.Q("#package").SetStyleAttr("display", "block");
            }
            else
            {
                this.Q("#package").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Releases the audio, error window and baler client. It saves whether the baler checkbox
        /// is ticked so the next open reconnects on its own.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
                audio.Close();
            if (errorWin != null)
                errorWin.EndDialog(1);
            if (autoBalerClient != null)
                autoBalerClient.Dispose();
            LDB.Cfg.Set("auto_mutil_pack_auto_start", this.Q("#chk_use_auto_baler").BoolValue);
        }


        /// <summary>
        /// Handles the popup switches, matching on their lp_key and copying the new state into the
        /// matching field.
        /// </summary>
        [Htmlayout.ButtonStateChanged("popup widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            switch (e.Attr("lp_key"))
            {
                case "stock_sales_mutil_pick_list_examine_audio":
                    this.enableAudio = e.BoolValue;
                    break;
                case "stock_sales_mutil_pick_list_examine_print":
                    this.executePrint = e.BoolValue;
                    break;
                case "stock_sales_mutil_pick_list_examine_packager":
                    this.registerPackager = e.BoolValue;
                    // Turning the packager switch off clears the selection and sets packagerId
                    // back to -1, so later scans register no packager.
                    if (!registerPackager)
                    {
                        this.Q("#packager_list").Value = -1;
                        this.packagerId = -1;
                    }
                    this.Q("#packager").SetStyleAttr("display", registerPackager ? "block" : "none");
                    break;
                case "stock_sales_mutil_pick_list_examine_immediate_consign":
                    this.immediateConsign = e.BoolValue;
                    break;
                case "stockout_multi_picklist_examine_scan_package_after_examine":
                    //在有未完成验货的单据，禁止改变设置
                    this.scanPackagerAfterExamin = e.BoolValue;
                    // While a goods code waits for its package, the change is undone in config, in
                    // the checkbox and in the field. For example, with two-step on and lastBarcode
                    // set, unticking stores true again, sets the box back on and keeps the field
                    // true.
                    if (lastBarcode != string.Empty)
                    {
                        LDB.Cfg.Set("stockout_multi_picklist_examine_scan_package_after_examine", !scanPackagerAfterExamin);
                        e.SetValue(!scanPackagerAfterExamin);
                        this.scanPackagerAfterExamin = !scanPackagerAfterExamin;
                        this.ShowMsg("当前单据未结束验货，不可修改包装配置！");
                        return;
                    }
                    // Turning two-step mode on focuses the barcode box. Turning it off clears that
                    // box, removes its read-only state and resets the package selection to -1.
                    if (scanPackagerAfterExamin)
                    {
                        this.Q("#package").SetStyleAttr("display", "block");
                        this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    }
                    else
                    {
                        this.Q("#package").SetStyleAttr("display", "none");
                        this.Q("#edt_barcode").Clear().SetState(0, ElementState.STATE_READONLY);
                        lastPackageId = -1;
                        this.Q("[field='package_id']").SetValue(lastPackageId);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the trimmed input to the merge or the goods scan according to the mode list. The
        /// error list handlers also call it after filling the box with an order number.
        /// </summary>
        [Htmlayout.Click("#btn_input_scan_no")]
        void OnBtnInputScanNo()
        {
            string scanNo = this.editScanNo.StringValue.Trim();
            if (scanNo == String.Empty)
            {
                ShowMsg("请扫码后继续");
                return;
            }
            int scanType = this.controlList.IntegerValue;
            if (scanType == CONTROL_LIST_PICKNO)
            {
                this.ScanPicklist(scanNo);
                return;
            }
            if (scanType == CONTROL_LIST_GOODS)
            {
                this.ScanGoodsNo(scanNo);
                return;
            }
        }

        /// <summary>
        /// Returns true when a window with rows was shown, so the caller stops. An empty list hides
        /// any open error window and returns false.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                this.HideErrorList();
                return false;
            }
            // One button with an empty id. ErrorListHandle ignores the id and uses the selected
            // row instead.
            var buttons = new TupleList()
            {
                { "", "选择出库单" }
            };
            this.errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "出库单信息列表",
                Head = new TupleList
                {
                    { "order_no", "出库单单号" },
                    { "error", "备注信息" },
                    { "name", "状态" }
                },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = new Action<Window, string>((self, btn) => this.ErrorListHandle(self, btn)),
                DblClick = (this.OnDblClickErrorList)
            });
            return true;
        }

        /// <summary>
        /// Puts the double-clicked order number into the scan box and runs it in whatever mode is
        /// selected now. Rows without an order number are ignored.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            var orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            this.editScanNo.SetValue(orderNo);
            this.OnBtnInputScanNo();
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            Element selectedRow = self.Q("#error_list").SelectedRow();
            if (selectedRow == null) return;
            string orderNo = selectedRow.Field("order_no").Text;
            this.editScanNo.SetValue(orderNo);
            this.OnBtnInputScanNo();
        }

        private void HideErrorList()
        {
            if (this.errorWin != null)
            {
                this.errorWin.Hide();
            }
        }

        /// <summary>
        /// Clears the message and the scan box first, so on failure the code has to be scanned
        /// again. A warehouse value of 0 means none is selected.
        /// </summary>
        private void ScanPicklist(string scanNo)
        {
            this.Q("#txt_error").Clear();
            this.editScanNo.Clear();
            int warehouseId = this.Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                this.ShowMsg("请选择仓库");
                return;
            }

            // If the server returns any rows, they are listed and the merge is skipped; choosing a
            // row rescans that order number.
            if (reuseLogisticsNo)
            {
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", scanNo);
                if (this.ShowErrorList(this, errorList))
                {
                    return;
                }
            }

            try
            {
                // Only DbException is caught here; the message is shown and the scan box is
                // focused again.
                DB.Call("wms.stockout.Sales.mergePickListToExaminePool", warehouseId, scanNo.Trim());
                this.ShowMsg("合并成功", true);
            }
            catch (DbException ex)
            {
                this.ShowMsg(ex.ToString());
                this.editScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
            }
        }

        /// <summary>
        /// Examines or matches one goods code against the pool. It rebinds the table to the
        /// returned orders and checks that the table holds exactly those ids. In one-step mode it
        /// then prints, and it reports the outcome to the baler.
        /// </summary>
        private void ScanGoodsNo(string scanNo)
        {
            this.Q("#txt_error").Clear();
            bool isStrongSn = false;
            Element clone = null;
            // The first table row, taken before the rebind, is appended back after a successful
            // scan.
            if (tradeList.Rows().Count() > 0)
            {
                clone = tradeList.Rows().First();
            }
            int warehouseId = this.Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                // Failures are sent to the baler (when it is on) before the message is shown, so
                // the machine gets the code that was rejected.
                this.returnFalse(scanNo, "请选择仓库");
                this.ShowMsg("请选择仓库");
                return;
            }

            // Stored in the field so the later package step registers the same packager.
            packagerId = this.Q("#packager_list").IntegerValue;
            if (registerPackager && packagerId <= 0)
            {
                this.returnFalse(scanNo, "已勾选登记打包员，打包员不能为空");              
                this.ShowMsg("已勾选登记打包员，打包员不能为空");
                return;
            }
            int logisticsId = this.Q("#logistics_list").IntegerValue;
            // The scan box stays disabled until the catch block, the no-print branch or the print
            // callback's finally re-enables it. In two-step mode, examineAndRegisterPackage
            // re-enables it instead.
            this.editScanNo.SetState(ElementState.STATE_DISABLED);
            if (packLoopAudio && this.useAutoBaler && audio != null)
            {
                audio.Play("m");
            }
            try
            {
                IDictionary<string, object> matchSingleResult;
                // One-step mode examines at once and reads is_strong_sn. Two-step mode only
                // matches: it resets both package ids to -1 and then takes the order's package
                // from the result. It shows that package, stores the goods code in lastBarcode and
                // moves focus to the barcode box.
                if (!scanPackagerAfterExamin)
                {
                    matchSingleResult = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.examineSingleGoodsInPool", warehouseId, scanNo, logisticsId, this.immediateConsign, packagerId);
                    isStrongSn = ExtensionMethods.ToBool(matchSingleResult["is_strong_sn"]);
                }
                else
                {
                    orderPackageId = -1;
                    lastPackageId = orderPackageId;
                    matchSingleResult = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.matchSingleGoodsInPool", warehouseId, scanNo, logisticsId);
                    orderPackageId = ExtensionMethods.ToInteger(matchSingleResult["order_package_id"]);
                    lastPackageId = orderPackageId;
                    this.Q("[field='package_id']").SetValue(orderPackageId);
                    lastBarcode = scanNo;
                    this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                }
                // Both server calls return stockout_ids; the table is rebound from them.
                this.stockoutIds = (IList)matchSingleResult["stockout_ids"];

                this.tradeList.DbBind("wms.stockout.Sales.examineSingleGoodsOrderInfo", this.stockoutIds);
                // Only the one-step call's result is read for error_list here; in two-step mode
                // the examination errors come from examineAndRegisterPackage.
                if (!scanPackagerAfterExamin)
                {
                    IList errorList = (IList)matchSingleResult["error_list"];
                    if (errorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "验货失败列表",
                            Key = "order_id",
                            Head = new TupleList
                            {
                                { "order_no", "出库单" },
                                { "error", "错误原因" }
                            },
                            Rows = errorList
                        });
                    }
                }

                // Zero rows, or a row count that differs from the id count, counts as a failure.
                // The AlertException lands in the catch below, which reports to the baler again
                // with the exception text.
                int rowCount = this.tradeList.RowCount();
                if (rowCount == 0)
                {
                    this.returnFalse(scanNo, "订单发生错误");
                    throw new AlertException("订单发生错误");
                }
                if (rowCount != this.stockoutIds.Count)
                {
                    this.returnFalse(scanNo, "订单异常");
                    throw new AlertException("订单异常");
                }
            }
            catch (Exception ex)
            {
                this.returnFalse(scanNo, ex.ToString());
                this.ShowMsg(ex.ToString());
                this.editScanNo.SetValue(string.Empty).SetState(0, ElementState.STATE_DISABLED).SetState(ElementState.STATE_FOCUS);
                if (packLoopAudio && this.useAutoBaler)
                {
                    audio.Pause();
                }
                if (enableAudio && audio != null)
                    audio.Play("f");
                return;
            }
            this.editScanNo.SetValue(string.Empty);
            if (!scanPackagerAfterExamin)
            {
                // A strong serial-number result forces printing even when the print switch is off.
                // Logistics number, trade number and logistics id come from the first non-header
                // row; trade_no falls back to src_order_no when that field is absent.
                if (executePrint || isStrongSn)
                {
                    string logisticsNo = tradeList.Q("tr:not(.header) [field=logistics_no]").StringValue;
                    string tradeNo = string.Empty;
                    if (tradeList.Q("tr:not(.header) [field=trade_no]") != null)
                    {
                        tradeNo = tradeList.Q("tr:not(.header) [field=trade_no]").StringValue;
                    }
                    else
                    {
                        tradeNo = tradeList.Q("tr:not(.header) [field=src_order_no]").StringValue;
                    }

                    int tmpLogisticsId = tradeList.Q("tr:not(.header)").GetData("logistics_id", 0);
                    // Built before the deferred call, so it holds the rows bound now.
                    var logistics2Stockout2Map = this.GetPrintStockoutMap(true);
                    // Printing is deferred by 1 ms so this method finishes first. The baler gets a
                    // success message only if every logistics group printed, and the finally block
                    // re-enables the scan box either way.
                    SetTimeout(() =>
                    {
                        try
                        {
                            bool success = this.PrintOrders(logistics2Stockout2Map, false, logisticsNo);
                            if (success)
                            {
                                returnTrue(scanNo, logisticsNo, tradeNo, tmpLogisticsId);
                            }
                        }
                        finally
                        {
                            this.editScanNo.SetState(0, ElementState.STATE_DISABLED).SetState(ElementState.STATE_FOCUS);
                            if (packLoopAudio&&this.useAutoBaler)
                            {
                                audio.Pause();
                            }
                        }
                    }, 1);
                }
                else
                {
                    this.editScanNo.SetState(0, ElementState.STATE_DISABLED).SetState(ElementState.STATE_FOCUS);
                    if (packLoopAudio && this.useAutoBaler && audio != null)
                    {
                        audio.Pause();
                    }
                }
            }

            // Puts back the row saved before the rebind.
            if (clone != null)
            {
                tradeList.Append(clone);
            }
            if (enableAudio && audio != null)
                audio.Play("s");
        }

        /// <summary>
        /// Acts only in two-step mode. It resolves the scanned package barcode and decides whether
        /// to accept it, then passes the package on to examineAndRegisterPackage.
        /// </summary>
        [Htmlayout.Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            if (scanPackagerAfterExamin)
            {
                var barcode = Q("#edt_barcode").StringValue;
                if (barcode == string.Empty)
                {
                    this.Alert("请扫描包装条码");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                var pkg = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode, true);
                if (pkg == null)
                {
                    ShowMsg("无效包装");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }

                // True only for -1 or 0, meaning the order names no package, so the scanned one is
                // taken. Example: the order's package is 5 and package 8 is scanned. lastPackageId
                // is 5, not 8, so it becomes 8 and a warning asks to scan again; a second scan of
                // 8 matches and sets orderPackageId to 8. Scanning 5 first matches at once.
                if (this.orderPackageId <= 0 && this.orderPackageId >= -1)
                {
                    this.orderPackageId = pkg.TargetId;
                }
                else
                {
                    if (this.lastPackageId == pkg.TargetId)
                    {
                        orderPackageId = pkg.TargetId;
                    }
                    else
                    {
                        lastPackageId = pkg.TargetId;
                        this.Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        ShowMsg("当前选择包装为非指定包装，请重复扫描该包装以确认使用该包装");
                        return;
                    }
                }
                // Keeps the selector and lastPackageId in line with the accepted package before
                // examining.
                lastPackageId = orderPackageId;
                this.Q("[field='package_id']").SetValue(orderPackageId);
                this.Q("#edt_barcode").SetValue(string.Empty);
                this.examineAndRegisterPackage();
            }
        }

        /// <summary>
        /// Second step of two-step mode. It needs stockoutIds from a prior goods scan, examines
        /// those orders with orderPackageId and packagerId, then rebinds and checks the table as
        /// ScanGoodsNo does. Printing follows only when the print switch is on.
        /// </summary>
        private void examineAndRegisterPackage()
        {
            // Without matched orders nothing is sent, and lastBarcode is left as it is.
            if (this.stockoutIds == null || this.stockoutIds.Count < 1)
            {
                ShowMsg("无匹配单据！");
                return;
            }
            try
            {
                // The server returns the ids still examined and an error_list, which replace
                // stockoutIds and are listed like the one-step errors.
                var examineResult = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.examineAndRegisterPackageSingleGoodsInPool",
                    this.stockoutIds, this.orderPackageId, this.immediateConsign, packagerId);
                this.stockoutIds = (IList)examineResult["stockout_ids"];
                this.tradeList.DbBind("wms.stockout.Sales.examineSingleGoodsOrderInfo", this.stockoutIds);
                IList errorList = (IList)examineResult["error_list"];
                if (errorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "验货失败列表",
                        Key = "order_id",
                        Head = new TupleList
                            {
                                { "order_no", "出库单" },
                                { "error", "错误原因" }
                            },
                        Rows = errorList
                    });
                }

                int rowCount = this.tradeList.RowCount();
                if (rowCount == 0)
                {
                    this.returnFalse(lastBarcode, "订单发生错误");
                    throw new AlertException("订单发生错误");
                }
                if (rowCount != this.stockoutIds.Count)
                {
                    this.returnFalse(lastBarcode, "订单异常");
                    throw new AlertException("订单异常");
                }
            }
            catch (Exception ex)
            {
                this.returnFalse(lastBarcode, ex.ToString());
                this.ShowMsg(ex.ToString());
                this.editScanNo.SetValue(string.Empty).SetState(0, ElementState.STATE_DISABLED).SetState(ElementState.STATE_FOCUS);
                if (packLoopAudio && this.useAutoBaler)
                {
                    audio.Pause();
                }
                if (enableAudio && audio != null)
                    audio.Play("f");
                return;
            }
            this.editScanNo.SetValue(string.Empty);
            if (executePrint)
            {
                string logisticsNo = tradeList.Q("tr:not(.header) [field=logistics_no]").StringValue;
                string tradeNo = string.Empty;
                if (tradeList.Q("tr:not(.header) [field=trade_no]") != null)
                {
                    tradeNo = tradeList.Q("tr:not(.header) [field=trade_no]").StringValue;
                }
                else
                {
                    tradeNo = tradeList.Q("tr:not(.header) [field=src_order_no]").StringValue;
                }

                int logisticsId = tradeList.Q("tr:not(.header)").GetData("logistics_id", 0);
                var logistics2Stockout2Map = this.GetPrintStockoutMap(true);
                // Copied because lastBarcode is cleared at the end of this method, before the 1 ms
                // callback runs.
                string pendingBarcode = lastBarcode;
                SetTimeout(() =>
                {
                    try
                    {
                        bool success = this.PrintOrders(logistics2Stockout2Map, false, logisticsNo);
                        if (success)
                        {
                            returnTrue(pendingBarcode, logisticsNo, tradeNo, logisticsId);
                        }                       
                    }
                    finally
                    {
                        this.editScanNo.SetState(0, ElementState.STATE_DISABLED).SetState(ElementState.STATE_FOCUS);
                        if (packLoopAudio && this.useAutoBaler)
                        {
                            audio.Pause();
                        }
                    }
                }, 1);
            }
            else
            {
                this.editScanNo.SetState(0, ElementState.STATE_DISABLED).SetState(ElementState.STATE_FOCUS);
                if (packLoopAudio && this.useAutoBaler && audio != null)
                {
                    audio.Pause();
                }
            }

            if (enableAudio && audio != null)
                audio.Play("s");
            // Ends the cycle: the next package scan needs a new goods scan, and the two-step
            // switch can be changed again.
            lastPackageId = -1;
            lastBarcode = string.Empty;
        }

        /// <summary>
        /// Lets a package be picked from the list instead of scanned. It does nothing until orders
        /// are matched, and a package that differs from a positive order package must be confirmed.
        /// Declining restores the order's package.
        /// </summary>
        [Htmlayout.SelectChanged("[field='package_id']")]
        private void OnSelectChangePackage(Element e)
        {
            if (this.stockoutIds == null || this.stockoutIds.Count < 1)
                return;

            if (this.orderPackageId > 0 && this.orderPackageId != e.IntegerValue
               && !Confirm("所选包装与单据包装不一致，是否要使用所选包装完成验货？"))
            {
                this.Q("[field='package_id']").SetValue(this.orderPackageId);
                return;
            }
            this.orderPackageId = e.IntegerValue;
            lastPackageId = orderPackageId;
            this.examineAndRegisterPackage();
        }



        /// <summary>
        /// Opens the post-print settings with the same key the print context uses. The cached
        /// context is cleared afterwards.
        /// </summary>
        [Htmlayout.Click("#btn_setting")]
        void OnClickSetting()
        {
            var ssPstSettingParam = new StockoutSalesPostPrintSettingParams();
            ssPstSettingParam.sendbill = "mutil_pick_list_examine_examine";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, ssPstSettingParam);
            printContext.Clear();
        }

        /// <summary>
        /// Opens the waiting-examination window with the current warehouse, switches and packager.
        /// This packagerId is a local copy and does not update the field.
        /// </summary>
        [Htmlayout.Click("#wait_examine")]
        void OnClickWaitExamine()
        {
            int warehouseId = this.Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                this.ShowMsg("请选择仓库");
                return;
            }
            int packagerId = this.Q("#packager_list").IntegerValue;
            if (registerPackager && packagerId <= 0)
            {
                this.ShowMsg("已勾选登记打包员，打包员不能为空");
                return;
            }

            var waitExaminedarams = new StockSalesMultiPickListWaitExamineParams
            {
                warehouseId = warehouseId,
                ExecutePrint = this.executePrint,
                immediateConsign = this.immediateConsign,
                registerPackager = this.registerPackager,
                packagerId = packagerId
            };
            DoModal<StockSalesMultiPickListWaitExamineWindow, StockSalesMultiPickListWaitExamineParams>(null, waitExaminedarams);
        }

        /// <summary>
        /// Force-prints the checked, visible rows grouped by logistics id after a confirmation,
        /// passing rePrint as true.
        /// </summary>
        [Htmlayout.Click("#btn_reprint")]
        void OnClickReprint()
        {
            if (this.tradeList.SelectedRowsId().Count == 0)
            {
                this.Alert("请选择要打印的单据");
                return;
            }
            this.Q("#txt_error").Clear();
            if (!Confirm("要强制打印所选订单吗,请确保不要重复打印?"))
            {
                return;
            }
            var logistics2Stockout2Map = this.GetPrintStockoutMap(false);
            this.PrintOrders(logistics2Stockout2Map, true);
        }

        /// <summary>
        /// Groups the rows' record ids by logistics_id: every data row when isAll is true,
        /// otherwise only checked, visible rows. Example: rows 11, 12 with logistics 5 and row 13
        /// with logistics 7 give {5: [11, 12], 7: [13]}. Rows without logistics_id fall under 0. An
        /// empty result plays the failure sound and throws AlertException.
        /// </summary>
        private Dictionary<int, List<int>> GetPrintStockoutMap(bool isAll)
        {
            var logistics2Stockout2Map = new Dictionary<int, List<int>>();
            this.tradeList.ForEach(trade =>
            {
                int stockoutID = trade.RecId();
                int logisticsId = trade.GetData("logistics_id", 0);
                List<int> stockoutId;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    stockoutId = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, stockoutId);
                }
                else
                {
                    stockoutId = logistics2Stockout2Map[logisticsId];
                }
                stockoutId.Add(stockoutID);
            }, isAll ? "tr:not(.header)" : "tr:checked:not([hidden]):not(.header)");
            if (logistics2Stockout2Map.Count == 0)
            {
                if (enableAudio && audio != null)
                    audio.Play("f");
                throw new AlertException("无打印订单");
            }
            return logistics2Stockout2Map;
        }

        /// <summary>
        /// Runs one batch print per logistics group and keeps going after a failed group. It
        /// returns true only when no group returned an error message and nothing threw; thrown
        /// exceptions are shown and give false. taskTitle receives the logistics number on
        /// scan-driven prints.
        /// </summary>
        private bool PrintOrders(Dictionary<int, List<int>> logistics2Stockout2Map,  bool rePrint,  string taskTitle = "")
        {
            try
            {
                bool anyError = false;
                foreach (var each in logistics2Stockout2Map)
                {
                    int logisticsId = each.Key;
                    List<int> stockoutIds = each.Value;
                    var errorMsg = BatchPrintUtils.PrintOrders(this, printContext, rePrint, 1, new BatchPrintUtils.SomeStockoutAdapter(stockoutIds, logisticsId, tradeList), null, false, true, taskTitle);
                    if (errorMsg != null)
                    {
                        this.ShowMsg(errorMsg);
                        anyError = true;
                    }
                }
                return !anyError;
            }
            catch (Exception ex)
            {
                this.ShowMsg(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Shows success text in blue or failure text in red and plays the matching sound when
        /// audio is on.
        /// </summary>
        void ShowMsg(string msg, bool success = false)
        {
            if (success)
            {
                if (enableAudio && audio != null)
                    audio.Play("s");
                this.Q("#txt_error").SetValue(msg).SetStyleAttr("color", "blue");
            }
            else
            {
                if (enableAudio && audio != null)
                    audio.Play("f");
                this.Q("#txt_error").SetValue(msg).SetStyleAttr("color", "red");
            }
        }

        /// <summary>
        /// Reloads all baler keys only when the settings dialog returns IDOK; an open client keeps
        /// its old port until it reconnects.
        /// </summary>
        [Htmlayout.Click("#btn_auto_pack_setting")]
        void OnClickPackScaleSetting()
        {
            if (this.DoModal<AutoPackSettingWindow, bool>(null, false) == IDOK)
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
        /// Turning on creates a client and connects. Connect returning null means success;
        /// otherwise the client is disposed and the box unticked. A zero port or any empty required
        /// key forces the box off; the subpath, data-name, logistics-type and trade-number keys are
        /// not checked.
        /// </summary>
        [Htmlayout.ButtonStateChanged("#chk_use_auto_baler")]
        void OnChangeAutoBaler(Element e)
        {
            useAutoBaler = e.BoolValue;
            if (packWebPort == 0 || string.IsNullOrEmpty(packWebBarcode) || string.IsNullOrEmpty(packWebLogisticsNo) || string.IsNullOrEmpty(packWebErrorMsg) || string.IsNullOrEmpty(packWebEncode) || string.IsNullOrEmpty(packWebTrueCode) || string.IsNullOrEmpty(packWebFalseCode))
            {
                if (autoBalerClient != null)
                {
                    autoBalerClient.Dispose();
                    autoBalerClient = null;
                }
                useAutoBaler = false;
                e.SetValue(false);
                ShowMsg("请正确配置自动打包机设置");
                return;
            }
            if (useAutoBaler)
            {
                autoBalerClient = new AutoBalerClient(packWebPort, packWebSubpath);
                string errorMsg = autoBalerClient.Connect();
                if (errorMsg != null)
                {
                    ShowMsg(errorMsg);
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
        /// With the default keys it sends {"code": "1", "msg": msg, "data": {"logistics_no": "",
        /// "barcode": scanNo, "logistic_type": "", "trade_no": ""}}. A send error is shown as a
        /// failure message.
        /// </summary>
        private void returnFalse(string scanNo, string msg)
        {
            if (!useAutoBaler)
            {
                return;
            }
            Dictionary<string, object> wholeMsg = new Dictionary<string, object>();
            wholeMsg.Add(packWebEncode, packWebFalseCode);
            wholeMsg.Add(packWebErrorMsg, msg);
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add(packWebLogisticsNo, string.Empty);
            data.Add(packWebBarcode, scanNo);
            data.Add(packWebLogisticsType, string.Empty);
            data.Add(packWebTradeNo, string.Empty);
            wholeMsg.Add(packWebDataName, data);
            string errormsg = autoBalerClient.Send(JSON.Stringify(wholeMsg));
            if (errormsg != null)
            {
                ShowMsg(errormsg);
            }
        }

        /// <summary>
        /// Same layout with the true code and the text "成功". logistic_type is the code mapped from
        /// logisticsId, or empty when that id is missing. A good send clears the message area with
        /// the success style and sound.
        /// </summary>
        private void returnTrue(string scanNo, string logisticNo, string tradeNo, int logisticsId)
        {
            if (!useAutoBaler)
            {
                return;
            }
            if (packWebLogisticsIdToCode == null)
            {
                packWebLogisticsIdToCode = (IDictionary<string, object>)DB.Call("setting.Logistics.getLogisticsIdAndCode");
            }
            Dictionary<string, object> wholeMsg = new Dictionary<string, object>();
            Dictionary<string, object> data = new Dictionary<string, object>();
            wholeMsg.Add(packWebEncode, packWebTrueCode);
            wholeMsg.Add(packWebErrorMsg, "成功");
            data.Add(packWebLogisticsNo, logisticNo);
            data.Add(packWebBarcode, scanNo);
            data.Add(packWebLogisticsType, packWebLogisticsIdToCode.GetValue(logisticsId.ToString(), string.Empty));
            data.Add(packWebTradeNo, tradeNo);
            wholeMsg.Add(packWebDataName, data);
            string errormsg = autoBalerClient.Send(JSON.Stringify(wholeMsg));
            if (errormsg != null)
            {
                ShowMsg(errormsg);
            }
            else
            {
                ShowMsg(string.Empty, true);
            }
        }

    }
}
