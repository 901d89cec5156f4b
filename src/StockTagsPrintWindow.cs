/*
 * Builds a window that loads tag-print rows into the #goods_list table and prints one label set
 * per row. Rows come from a scanned trade number, goods code, sort wave or purchase order, or from
 * purchase orders picked in a dialog, or from spec/quantity pairs passed in as window arguments.
 * Each load calls the same "wms.stockout.Sales.queryTagsPrintDetail" query; the SELECT_BY_* mode
 * passed with it chooses what the keys mean. OnPrint reads the printer and template from local
 * config per shop and then picks the COM label path, the local path or the external path. The
 * inputType, autoPrint and inputPrintNum fields are shared state that changes how scanning and
 * printing behave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/tags_print/tags_print.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768, Title = "吊牌打印")]
    class StockTagsPrintWindow : BaseWindow<StockTagsPrintParams>
    {
        /// <summary>
        /// Mirrors the value of the #control_list select. It is set in OnLoad and updated in
        /// OnPrintTypeChanged, and OnBtnInputScanNo branches on it against the CONTROL_LIST_*
        /// values.
        /// </summary>
        private int inputType = 0;

        /// <summary>
        /// When true, one quantity from #print_num is used for every row instead of each row's own
        /// num field; OnSwitchChange keeps it in step with its checkbox.
        /// </summary>
        [LocalConfig("input_print_num")]
        private bool inputPrintNum = false;
        /// <summary>
        /// When true, a successful scan or purchase selection prints at once through OnPrint(true).
        /// </summary>
        [LocalConfig("auto_print")]
        private bool autoPrint = false;
        /// <summary>
        /// These values must match the option values of the #control_list select, because inputType
        /// is compared against them directly.
        /// </summary>
        private const int CONTROL_LIST_TRADE_NO = 1;
        private const int CONTROL_LIST_GOODS = 2;
        private const int CONTROL_LIST_PURCHASE_NO = 3;
        private const int CONTROL_LIST_WAVE_NO = 4;
        //订单设置不自动打印吊牌的权限标志
        public const int NO_AUTO_PRINT_TAG = 64; //2^6

        /// <summary>
        /// Query modes passed as the last argument to queryTagsPrintDetail. They decide whether the
        /// key list holds trade numbers, spec ids, purchase numbers or wave numbers.
        /// </summary>
        private const int SELECT_BY_TRADE_NO = 1;
        private const int SELECT_BY_STOCKOUT_ID = 2;
        private const int SELECT_BY_GOODS = 3;
        private const int SELECT_BY_PURCHASE_NO = 4;
        private const int SELECT_BY_PURCHASE_NO_STOCKIN = 5;
        private const int SELECT_BY_WARE_NO = 8;
        private const int SELECT_BY_TRADE_NO_EXCLUDE_REFUND = 9;//查询订单明细，退货退款的订单明细去掉
        private const int SELECT_BY_WARE_NO_EXCLUDE_REFUND = 10;//查询订单明细，退货退款的订单明细去掉
        /// <summary>
        /// Custom header map filled once in OnLoad and passed to every DbBind2 call, so it must be
        /// loaded before any rows are bound.
        /// </summary>
        private Dictionary<string, string> goodsCustHeaders;
        public StockTagsPrintWindow()
        {

        }

        protected override void OnLoad()
        {
            // Focuses the scan box after a 10 ms delay rather than at once.
            Window.SetTimeout(() => Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true), 10);
            inputType = Q("#control_list").GetValue().ToInteger();
            // Goods properties are loaded under the "prop" prefix, and then spec properties are
            // added to the same dictionary under "p".
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p");
            Q("#goods_list").Xcall("attach2", "wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, null, CONTROL_LIST_TRADE_NO);
            // Restores the last shared print quantity that was saved by OnBarTenderPrint, or 1 if
            // nothing was saved.
            Q("#print_num").Field("num").SetValue(LDB.Cfg.Get("tags_print_num", 1), true);

            LoadLocalConfiguration();

            // Arguments are present when another window opens this one with spec ids and
            // quantities to print.
            if (args != null)
            {//传入吊牌明细数据,直接加载货品
                List<int> specIds = new List<int>();
                foreach (var item in args.specNumList)
                {
                    specIds.Add(item.SpecId);
                }
                if (specIds.Count > 0)
                {
                    Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, specIds, SELECT_BY_GOODS);
                    // After binding by spec id, each non-header row gets its quantity from the
                    // argument entry with the same spec_id. For example, a row with spec_id 7
                    // takes Num from the pair whose SpecId is 7.
                    ForEach((element) =>
                    {
                        int specId = element.GetData("spec_id", 0).ToInteger();
                        var specIdNum = args.specNumList.Find(obj => { return obj.SpecId == specId; });
                        element.Field("num").SetValue(specIdNum.Num, true);
                    }, "#goods_list>tr:not(.header)");
                }

                this.Maximize();
            }
        }

        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            // Each scan first clears the previous error, trade number, shop name and rows, so a
            // failed scan leaves an empty list.
            var errSpan = Q("#txt_error");
            errSpan.Clear(true);
            Q("#trade_no").Clear(true);
            Q("#shop_name").Clear(true);
            Q("#goods_list").ListViewClear();
            string scanNo = Q("#edt_scan_no").StringValue.Trim();
            if (string.IsNullOrEmpty(scanNo))
            {
                ShowErrMsg("扫描不能为空", false);
                Q("#edt_scan_no").Clear(true);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            List<string> objKeys = new List<string>();
            // For trade numbers, the DB.Call result is used only to check that the number exists.
            // The list is then bound by a second query that may leave out refunded lines.
            if (inputType == CONTROL_LIST_TRADE_NO)
            {
                objKeys.Add(scanNo);
                IList ret = (IList)DB.Call("wms.stockout.Sales.queryTagsPrintDetail", objKeys, SELECT_BY_TRADE_NO);
                if (ret.Count == 0)
                {
                    ShowErrMsg("订单/物流:" + scanNo + "不存在,请重新输入", false);
                    Q("#edt_scan_no").Clear(true);
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                else
                {
                    if (Q("#exclude_refund").IntegerValue != 0)
                    {//去掉退货退款明细
                        Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, objKeys, SELECT_BY_TRADE_NO_EXCLUDE_REFUND);
                    }
                    else
                    {//不去掉退货退款明细
                        Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, objKeys, SELECT_BY_TRADE_NO);
                    }
                    Q("#trade_no").SetValue(Q("#edt_scan_no").StringValue, true);
                    // Child 0 is the header row, so a count above 1 means at least one data row
                    // exists; the shop name is taken from the first one.
                    if (Q("#goods_list").ChildrenCount > 1)
                    {
                        Q("#shop_name").SetValue(Q("#goods_list").Child(1).Field("shop_name").StringValue, true);
                    }
                }
            }
            else if (inputType == CONTROL_LIST_GOODS)
            {
                // ScanGoods has already shown the error when it returns null, so only the input is
                // reset here.
                var goods = ScanGoods(scanNo);
                if (goods == null)
                {
                    Q("#edt_scan_no").Clear(true);
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                // A suite is expanded into the spec ids of its parts, so labels are printed for
                // the parts rather than for the suite.
                if (goods.IsSuite)
                {
                    List<SpecIdNumPair> suiteDetailList = goods.SuiteDetailList;
                    foreach (var item in suiteDetailList)
                    {
                        objKeys.Add(item.SpecId.ToString());
                    }
                }
                else
                {
                    int specId = goods.TargetId;
                    objKeys.Add(specId.ToString());
                }
                Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, objKeys, SELECT_BY_GOODS);
            }
            else if (inputType == CONTROL_LIST_WAVE_NO)
            {
                objKeys.Add(scanNo);
                IList ret = (IList)DB.Call("wms.stockout.Sales.queryTagsPrintDetail", objKeys, SELECT_BY_WARE_NO);
                if (ret.Count == 0)
                {
                    ShowErrMsg("分拣波次:" + scanNo + "不存在,请重新输入", false);
                    Q("#edt_scan_no").Clear(true);
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                if (Q("#exclude_refund").IntegerValue != 0)
                {//去掉退货退款明细
                    Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, objKeys, SELECT_BY_WARE_NO_EXCLUDE_REFUND);
                }
                else
                {//不去掉退货退款明细
                    Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, objKeys, SELECT_BY_WARE_NO);
                }
            }
            else
            {
                // Any other input type, including CONTROL_LIST_PURCHASE_NO, is treated as a
                // purchase number.
                objKeys.Add(scanNo);
                IList ret = (IList)DB.Call("wms.stockout.Sales.queryTagsPrintDetail", objKeys, SELECT_BY_PURCHASE_NO);
                if (ret.Count == 0)
                {
                    ShowErrMsg("采购单:" + scanNo + "不存在,请重新输入", false);
                    Q("#edt_scan_no").Clear(true);
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, objKeys, SELECT_BY_PURCHASE_NO);
            }

            // isAutoPrint is true here, so OnPrint's row filters for the no-auto-print mask apply.
            if (autoPrint)
            {
                OnPrint(true);
            }
            // The scan box is cleared and refocused even after a print, so the next scan can
            // follow at once.
            Q("#edt_scan_no").Clear(true);
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }

        [Click("#btn_print_setting")]
        private void OnPrintTemplate()
        {
            // Opens the template settings dialog. Its choices reach OnPrint through the local
            // config keys it reads.
            var ret = DoModal("StockSalesPrintTagsTemplateWindow");
            if (ret != 1)
            {
                return;
            }
        }

        [SelectChanged("#control_list")]
        private void OnPrintTypeChanged(Element e)
        {
            // The body attributes notrade and addpurchase, and the visibility of the refund
            // option, follow the chosen type. The refund option is shown only for trade and wave
            // input, the two branches that read it.
            inputType = e.IntegerValue;
            switch (inputType)
            {
                case CONTROL_LIST_TRADE_NO:
                    Q("body").RemoveAttr("notrade");
                    Q("body").RemoveAttr("addpurchase");
                    Q("#exclude_refund").SetAttr("style", "display:block;");
                    break;
                case CONTROL_LIST_GOODS:
                    Q("body").SetAttr("notrade");
                    Q("body").RemoveAttr("addpurchase");
                    Q("#exclude_refund").SetAttr("style", "display:none;");
                    break;
                case CONTROL_LIST_PURCHASE_NO:
                    Q("body").SetAttr("notrade");
                    Q("body").SetAttr("addpurchase");
                    Q("#exclude_refund").SetAttr("style", "display:none;");
                    break;
                case CONTROL_LIST_WAVE_NO:
                    Q("body").SetAttr("notrade");
                    Q("body").RemoveAttr("addpurchase");
                    Q("#exclude_refund").SetAttr("style", "display:block;");
                    break;
            }

            // Rows loaded under the old input type are dropped so they cannot be printed under the
            // new one.
            Q("#goods_list").ListViewClear();
        }

        private StockGoodsBriefInfo ScanGoods(string scanNo)
        {
            StockGoodsBriefInfo goods = null;
            try
            {
                // Any DbException from the lookup is shown as text, and null is returned. A lookup
                // that finds nothing also returns null, with a not-found message.
                goods = StockGoodsFacade.stockoutScanNo(this, 0, scanNo, null, false, false);
            }
            catch (DbException ex)
            {
                ShowErrMsg(ex.ToString(), false);
                return null;
            }
            if (goods == null)
            {
                ShowErrMsg("货品: " + scanNo + " 不存在 ", false);
                return null;
            }

            return goods;
        }

        [Click("#btn_print")]
        private void OnClickPrint()
        {
            OnPrint();
        }

        private void OnPrint(bool isAutoPrint = false)
        {
            var errSpan = Q("#txt_error");
            errSpan.Clear(true);
            Element goodsList = Q("#goods_list");
            // An empty list stops here, before any printer or template checks.
            if (goodsList.RowCount() < 1)
            {
                ShowErrMsg("无可打印数据", false);
                return;
            }
            var selectedPrinter = LDB.Cfg.Get("cfg_print_tags_printer", string.Empty);
            if (selectedPrinter == string.Empty)
            {
                ShowErrMsg("请选择吊牌打印机！", false);
                return;
            }

            // The shop of the first data row chooses the template for the whole list. For example,
            // shop_id 5 with print_type_5 = 1 reads the template id from "print_temp_tags_1_5".
            var shopId = Q("#goods_list").Child(1).GetData("shop_id", 0);
            var template_type = LDB.Cfg.Get("print_type_" + shopId).ToInteger();
            var selectedPrintTemplate = LDB.Cfg.Get("print_temp_tags_" + template_type + "_" + shopId).ToInteger();
            if (selectedPrintTemplate == 0)
            {
                ShowErrMsg("请选择吊牌打印模板！", false);
                return;
            }
            int childrenLength = goodsList.ChildrenCount;
            if (childrenLength == 1)
            {
                ShowErrMsg("没有需要打印的数据，请添加！", false);
                return;
            }
            // Template type 0 prints through the COM application here, type 1 through the local
            // printer helper, and any other value through the external helper, which also receives
            // the type.
            if (template_type == 0)
            {
                OnBarTenderPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);
            }
            else if (template_type == 1)
            {
                // Auto-print behaviour is passed on only when this call came from a scan and the
                // auto-print switch is on.
                string errMsg = TagsPrintUtils.utils.OnLocalPrint(goodsList, isAutoPrint && autoPrint, inputPrintNum, selectedPrinter,
                    selectedPrintTemplate, Q("#print_num").Field("num").DecimalValue.ToInteger());
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Alert(errMsg, false, "仓储管理系统");
                    return;
                }
            }
            else
            {
                string errMsg = TagsPrintUtils.utils.OnExternalPrint(goodsList, isAutoPrint && autoPrint, inputPrintNum, selectedPrinter
                    , selectedPrintTemplate, Q("#print_num").Field("num").DecimalValue.ToInteger(), template_type);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Alert(errMsg, false, "仓储管理系统");
                    return;
                }
            }
        }

        private void OnBarTenderPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
        {
            int childrenLength = goodsList.ChildrenCount;
            // Uses a running instance of the label application's COM object. When none is found,
            // the error asks the user to open the application.
            dynamic objBarTender = DynamicScriptObject.GetObject("BarTender.Application");

            if (objBarTender == null)
            {
                ShowErrMsg("请打开BarTender条码打印软件！", false);
                return;
            }

            dynamic objFormat;
            try
            {
                dynamic objFormats = objBarTender.Formats;
                // The template id selects the label format, and its print setup is pointed at the
                // configured printer before any row is sent.
                objFormat = objFormats.GetFormat(selectedPrintTemplate);
                dynamic objPrinterSetUp = objFormat.PrintSetup;
                objPrinterSetUp.Printer = selectedPrinter;
                objFormat.UseDatabase = false;//关闭数据库连接
            }
            catch (Exception e)
            {
                ShowErrMsg("BarTender调用失败！", false);
                return;
            }

            // The confirmation prompt is skipped whenever the auto-print switch is on, for both
            // clicked and automatic prints.
            if (!autoPrint)
            {
                if (!Confirm("确定打印条码？", "提示"))
                {
                    return;
                }
            }

            // The texts of the header row become the named data-source names on the label, matched
            // to cells by column position.
            var printTitle = goodsList.Child(0);
            List<string> printHeaders = new List<string>();
            for (int i = 0; i < printTitle.ChildrenCount; ++i)
            {
                string txt = printTitle.Child(i).Text;
                printHeaders.Add(txt);
            }
            // One extra name is added after the column headers. It receives the row's sequence
            // number.
            printHeaders.Add("打印序号");
            // The counter is advanced inside the loop so that each continue still moves to the
            // next row.
            for (int row = 1; row < childrenLength;)
            {
                Element rowEle = goodsList.Child(row);
                // Rows whose wms_process_mask has the NO_AUTO_PRINT_TAG bit set are skipped only
                // when this is an auto print and auto print is on. A manual click prints them.
                if (isAutoPrint && autoPrint && (rowEle.GetData("wms_process_mask", 0).ToInteger() & NO_AUTO_PRINT_TAG) != 0)
                {
                    row += 1;
                    continue;
                }
                // A row's own quantity is used unless the shared quantity switch is on.
                int printNum = rowEle.Field("num").DecimalValue.ToInteger();
   
                if (inputPrintNum)
                {
                    printNum = Q("#print_num").Field("num").DecimalValue.ToInteger();
                    // A shared quantity of 0 stops the whole print at the first row that reaches
                    // this check, before any label is sent from it.
                    if (printNum == 0)
                    {
                        Alert("请输入大于0的打印数量", false, "仓储管理系统");
                        return;
                    }
                    // The shared quantity is saved so OnLoad restores it next time.
                    LDB.Cfg.Set("tags_print_num", printNum);
                }
                row += 1;
                // Rows with a quantity below 1 print nothing.
                if (printNum < 1)
                {
                    continue;
                }
                
                int col = 0;
                for (; col < rowEle.ChildrenCount; ++col)
                {
                    string txt = rowEle.Child(col).Text;
                    try
                    {
                        // Cells whose header does not match a named value on the label are
                        // ignored, because the exception is swallowed.
                        objFormat.SetNamedSubStringValue(printHeaders[col], txt);
                    }
                    catch (Exception e)
                    { 
                    }
                }
                try
                {
                    // Because row was already incremented, row - 1 is this row's index among the
                    // table children, with the header at 0. The first data row gets 1, and skipped
                    // rows still use up their numbers.
                    objFormat.SetNamedSubStringValue(printHeaders[col], row - 1);
                }
                catch (Exception e)
                { 
                }
                //添加类目属性
                ControlUtils.AddCateJson(rowEle, objFormat, "cat_json", "类目", "类目属性值");
                try
                {
                    // printNum copies of the same label are printed. The first failure stops the
                    // remaining rows.
                    objFormat.IdenticalCopiesOfLabel = printNum;
                    objFormat.PrintOut(0, 0);
                }
                catch (Exception e)
                {
                    ShowErrMsg("BarTender调用失败！", false);
                    break;
                }
            }
        }

        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            // The checkbox's lp_key attribute names which setting it controls; the same names
            // appear on the LocalConfig fields.
            var key = e.Attr("lp_key");
            switch (key)
            {
                case "auto_print":
                    autoPrint = e.BoolValue;
                    break;
                case "input_print_num":
                    inputPrintNum = e.BoolValue;
                    break;
            }
            // Refreshes the body attribute that depends on inputPrintNum after either switch
            // changes.
            LoadLocalConfiguration();
        }

        private void LoadLocalConfiguration()
        {
            Element body = Q("body");
            // The noprintnum attribute on body is present exactly when the shared print quantity
            // is off.
            if (inputPrintNum)
            {
                body.RemoveAttr("noprintnum");
            }
            else
            {
                body.SetAttr("noprintnum");
            }
        }

        private void ShowErrMsg(string errMsg, bool success)
        {
            // Only failures are written; a call with success true leaves the error span unchanged.
            if (!success)
            {
                Element errSpan = Q("#txt_error");
                errSpan.SetStyleAttr("color", "red", true);
                errSpan.SetValue(errMsg, true);
            }
        }

        [Click("#btn_add_purchase")]
        private void OnClickBtnAddPurchase()
        {
            PurchaseOrderSelectParams arg = new PurchaseOrderSelectParams();
            // Lets several purchase orders be chosen at once, filtered by the order and stock-in
            // status codes given here.
            arg.Multiple = true;
            arg.Status = new int[] { 40, 90 };
            arg.StockinStatus = new int[] { 0, 1, 2, 3, 4, 5 };
            var ret = DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, arg);
            // When the dialog does not return 1, the current rows stay as they are.
            if (ret != 1)
            {
                return;
            }

            // The chosen orders are passed as purchase numbers, so all their lines are bound
            // together in one query.
            List<string> purchaseNoList = new List<string>();
            foreach (var item in arg.PurchaseOrderList)
            {
                purchaseNoList.Add(item.PurchaseNo);
            }

            if(Q("#cal_pattern").IntegerValue != 0)
            {//按采购入库计算
                Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, purchaseNoList, SELECT_BY_PURCHASE_NO_STOCKIN); //按采购入库计算打印数量
            }
            else
            {//按采购数量计算
                Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, purchaseNoList, SELECT_BY_PURCHASE_NO); //按采购数量计算打印数量
            }

            // The rows are bound before this check, so an automatic print uses the lines just
            // loaded.
            if (autoPrint)
            {
                OnPrint(true);
            }
        }
    }
}
