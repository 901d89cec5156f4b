/*
 * Looks up outbound sales orders from one or more scanned goods barcodes, then prints, tags and
 * may ship them in the same pass. OnLoad reads options from LDB.Cfg and DB.Cfg into fields, and
 * the checkbox and select handlers keep those fields current afterwards. A scan goes through
 * OnBtnInputScanNo. It checks the barcode with OnSearchPosition and collects barcodes until an end
 * barcode or end count allows a query. It then binds the matched orders into the trade list and
 * may record video, print tags with PrintTags, print documents with PrintOrders and consign
 * through Consign. CheckLogisticsNo and RefreshRowColor let an operator tick off the listed orders
 * by logistics number, and a history list keeps up to 30 recent pick list numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using System.Timers;
using WebSocketSharp;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// The attribute ties the class to its HTML view and a fixed window size; the selectors used by
    /// the handlers below, such as #edt_scan_code and #trade_list, are looked up in that view.
    /// </summary>
    [Window(View = "stock/stock_sales/stock_sales_single_inspection.html", Title = "以货找单", Style = Style.WS_OVERLAPPED, Width = 700, Height = 350)]    
    class StockSalesSingleInspectionWindow : BaseWindow<object>
    {
        #region 打印字段

        /// <summary>
        /// Print context passed to every BatchPrintUtils.PrintOrders call; OnLoad ends by assigning
        /// a new context named single_inspection, and the settings dialog clears it.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;

        #endregion

        #region 界面字段

        /// <summary>
        /// Selected warehouse; zero means none is chosen and stops every scan in OnBtnInputScanNo.
        /// </summary>
        private int warehouseId;
        /// <summary>
        /// Selected outbound position; zero stops a scan, and OnLoad and OnSearchPosition turn any
        /// positive value into -2.
        /// </summary>
        private int positionId;
        private int logisticsId;
        /// <summary>
        /// Number of rows confirmed by logistics number in RefreshRowColor; it returns to zero once
        /// it reaches the trade list row count.
        /// </summary>
        private int checkNum = 0;
        [Bind("#trade_list")]
        Element tradeList;

        private bool continuityPrint; // 连续打印
        private bool autoPrintTags; // 自动打印吊牌
        private bool checkLogisticsNo; // 物流单号快速复核
        private bool consignAfterPrinted; // 波次单打印发货
        /// <summary>
        /// Read only when openEndNum is on and openEndBarcode is off; the value is saved to LDB
        /// when its box loses focus.
        /// </summary>
        private int endNum; // 发货单扫描多少次视同一单
        private CommonUtil.WaveOut audio;
        private bool openVoicePrompt; // 组装音频语音提示

        /// <summary>
        /// Bit value 64 in a goods row's wms_process_mask; PrintTags skips such rows only during
        /// automatic tag printing.
        /// </summary>
        private const int NO_AUTO_PRINT_TAG = 1 << 6;
        /// <summary>
        /// Custom goods and spec property headers loaded in OnLoad and passed to the tag detail
        /// query in PrintTags.
        /// </summary>
        Dictionary<string, string> goodsCustHeaders;
        private const int SELECT_BY_TRADE_NO = 1;

        /// <summary>
        /// Last barcode that passed OnSearchPosition; scanning it again skips the barcode lookup
        /// and the position rebind.
        /// </summary>
        private string lastScanNo = String.Empty;
        /// <summary>
        /// Pick list numbers shown in #pick_list, seeded by loadPrintRecord and added after each
        /// successful match; its count caps the list at 30 rows.
        /// </summary>
        HashSet<string> pickListNoSet = new HashSet<string>();

        private bool isRecordVideo = false; // 是否开启录制短视频
        private bool isRecordVideoRight = false; // 是否有短视频录制权限
        private VideoHelper videoHelper;

        #endregion

        #region 消息泵

        /// <summary>
        /// Milliseconds passed to DB.Protect during consign, 5 minutes unless OnLoad finds a shared
        /// setting.
        /// </summary>
        private int messagePumpDelayExecTime = 5 * 60 * 1000; // 单次发货消息泵延迟执行时间

        #endregion

        // 发货优化
        private const int STOCKOUT_CONSIGN_AFTER_SORT_MARK = 1 << 3;

        private bool packagerReg = false;
        private bool pickerReg = false;
        private bool openEndBarcode = false;
        private string endBarcodeNo = String.Empty;
        /// <summary>
        /// Barcodes collected for one query; several scans accumulate here in end-barcode or
        /// end-count mode, and the list is emptied after every query attempt or reset.
        /// </summary>
        private List<String> barcodeList = new List<String>();
        /// <summary>
        /// Scans counted toward endNum in end-count mode; reset together with barcodeList.
        /// </summary>
        private int scanNum = 0;
        private bool openEndNum = false;
        /// <summary>
        /// Picker sent with the order query; held at zero whenever picker registration is off.
        /// </summary>
        private int pickerId = 0;

        public StockSalesSingleInspectionWindow()
        {
        }

        protected override void OnLoad()
        {
            // Every option is copied into fields before the view is wired, because later handlers
            // read only the fields; the custom property headers loaded first are the columns
            // PrintTags needs.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, Model.CustomAttrType.GOODS_PROP, "prop", String.Empty, String.Empty, true);
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, Model.CustomAttrType.SPEC_PROP, "p", String.Empty, String.Empty, true);

            audio = ControlUtils.LoadStdWave(this, "sfn", false);

            
            printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_single_inspection");

            continuityPrint = LDB.Cfg.Get("stock_sales_single_continue", false);
            // Without the tag print right, automatic tag printing is forced off whatever the saved
            // setting says.
            bool printTagsRight = ModelUtils.HasRight("stock_print_tags_print", true);
            autoPrintTags = LDB.Cfg.Get("stock_sales_single_auto_print_label", false);
            if (!printTagsRight) autoPrintTags = false;
            openVoicePrompt = LDB.Cfg.Get("stock_sales_single_open_voice", false);
            packagerReg = LDB.Cfg.Get("stock_sales_single_packager_reg", false);
            pickerReg = LDB.Cfg.Get("stock_sales_single_picker_reg", false);
            openEndNum = LDB.Cfg.Get("stock_sales_open_end_num", false);
            endNum = LDB.Cfg.Get("stock_sales_end_num", 0);
            openEndBarcode = DB.Cfg.Get("stockout_open_end_barcode", false);
            endBarcodeNo = DB.Cfg.Get("stockout_end_barcode", string.Empty);
            Q("#stock_sales_end_num").SetValue(endNum, true);

            checkLogisticsNo = LDB.Cfg.Get("stock_sales_check_logistics_no", false);
            consignAfterPrinted = LDB.Cfg.Get("stock_sales_single_auto_after_print_consign", false);
            warehouseId = LDB.Cfg.Get("stock_sales_single_inspection_warehouse", 0);
            Q("#warehouse_list").SetValue(warehouseId, true);

            // 初始化货位
            positionId = LDB.Cfg.Get("stock_sales_single_inspection_position", -2);
            // Only zero or negative saved positions are kept; a positive id becomes -2 before the
            // select is set.
            if (positionId > 0) positionId = -2;
            Q("#position_list").SetValue(positionId, true);

            printContext = new BatchPrintUtils.BatchPrintContext("single_inspection");
            Q("#trade_list").Xcall("attach", "wms.stockout.SalesPick.fetchOrdersByGoods");

            loadPrintRecord();
            logisticsId = LDB.Cfg.Get("stock_sales_single_inspection_logistics", 0);
            Q("#logistics_list").SetValue(logisticsId, true);
            // The body attributes are present while a feature is off. continueprint is removed
            // only for continuous printing, and checkno only when logistics checking is also on,
            // the same rule OnClickTarget applies when the switches change.
            if (continuityPrint)
            {
                Q("body").RemoveAttr("continueprint");
                if (checkLogisticsNo) Q("body").RemoveAttr("checkno");
                else Q("body").SetAttr("checkno", String.Empty);
            }
            else
            {
                Q("body").SetAttr("continueprint", String.Empty);
                Q("body").SetAttr("checkno", String.Empty);
            }

            messagePumpDelayExecTime = DB.Cfg.Get("message_pump_delay_exec_time", 5 * 60 * 1000);

            // 视频录制
            isRecordVideo = DB.Cfg.Get("sys_video_ext_open", false);
            isRecordVideoRight = ModelUtils.HasRight("stock_salesout_picking_single_inspection_video_record", true);
            // The video area is hidden unless both the shared video switch and the user right are
            // on, and only then is a VideoHelper created, so every later video call checks it for
            // null.
            if (!isRecordVideo || !isRecordVideoRight)
            {
                Q("#video_show").SetStyleAttr("display", "none");
            }
            else
            {
                videoHelper = new VideoHelper(this, 3);
            }

            // Applies the picker registration setting to the picker field and clears pickerId when
            // it is off.
            isOpenPickerReg();
        }

        protected override bool OnWindowClosing()
        {
            // Closing is never blocked; when a helper exists, its recording and preview are closed
            // first.
            if (videoHelper == null) return true;
            videoHelper.CloseRecordAndPreviewVideo();
            return true;
        }

        [MouseClick("#close_video")]
        private void setVideoMix()
        {
            // Shrinks the preview and puts focus back in the scan box so scanning can continue.
            if (videoHelper != null)
            {
                videoHelper.SetVideoMix("1%", String.Empty, String.Empty, "75px");
            }
            Q("#edt_scan_code").SetState(STATE_FOCUS);
        }

        [MouseClick("#max_video")]
        private void setVideoMax()
        {
            if (videoHelper == null) return;
            videoHelper.SetVideoMax();
        }

        private void loadPrintRecord()
        {
            // Fills the history list from the print record query and adds each order_no to
            // pickListNoSet, so the 30-row cap counts these rows too.
            var orderTemp = Q("#pick_list_temp > tr");
            var orderList = Q("#pick_list");

            var rows = DB.Rows("wms.stockout.Sales.queryPrintRecord", 4);
            foreach (Row row in rows)
            {
                var order_no = (string)row["order_no"];
                pickListNoSet.Add(order_no);
                var order = orderTemp.Clone();
                orderList.Append(order);
                order.Field("order_no").SetValue(order_no);
            }
            
        }

        [Click("#btn_search_positon")]
        bool OnSearchPosition()
        {
            // Accepts a barcode only if it resolves to a single goods spec, and then rebinds the
            // position list to positions for that spec in the current warehouse. A false return
            // makes the caller reset the scan box. The end barcode and a repeat of the last
            // accepted barcode pass without a lookup, so the position list is not rebound for
            // them.
            var idStr = Q("#edt_scan_code").StringValue;
            if (idStr == String.Empty)
            {
                ShowMsg("请扫描条码", false);
                return false;
            }
            if (openEndBarcode && idStr == endBarcodeNo) return true;
            if (idStr == lastScanNo) return true;

            var rows = DB.Rows("goods.Barcode.get", idStr);
            if (rows == null || rows.Count == 0)
            {
                ShowMsg("条码错误，请重新扫描!", false);
                return false;
            }

            // A barcode that maps to more than one row is refused, so each accepted scan yields
            // exactly one target_id.
            if (rows.Count > 1)
            {
                ShowMsg("不支持组合装或一码对多货搜索!", false);
                return false;
            }

            var specId = rows.CurrentRow["target_id"].ToInteger();//spec_id

            // 通过货品查找出库货位
            Q("#position_list").DbBindSelect("wms.stockout.SalesPick.getPositionListBySpecId", warehouseId, specId);
            // The field is not read back from the rebound select here; only a positive value is
            // changed, to -2.
            if (positionId > 0) positionId = -2;
            lastScanNo = idStr;
            return true;
        }

        [DblClickTR("#pick_list")]
        void OnDblClickPickList()
        {
            // Reloads the trade list for the pick list number in the double-clicked history row,
            // then greys out and disables rows that cannot be acted on.
            var order_no = Q("#pick_list").SelectedRow().Field("order_no").StringValue;
            tradeList.DbBind("wms.stockout.Sales.fetchByPicklistNoWithPic", order_no, null);

            tradeList.ForEach(trade =>
            {
                int status = trade.GetData("status", 0).ToInteger();
                int blockReason = trade.GetData("block_reason", 0).ToInteger();
                // For example, status 55 with block_reason 0 stays active, while status 110 or any
                // non-zero block_reason disables the row.
                if (status < 54 || status == 110 || blockReason != 0) // 关闭、已发货、已作废
                {
                    trade.SetStyleAttr("background", "gray");
                    trade.SetState(STATE_DISABLED);
                }
            }, "tr:not(.header)");
        }

        [Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            // The lp_key attribute names the option a checkbox controls and is held in a variable
            // called size; each branch copies the checkbox value into its field.
            var size = e.Attr("lp_key");
            if (size == "stock_sales_single_continue")
            {
                if (e.BoolValue)
                {
                    // Continuous printing is refused while video recording is working: the saved
                    // option and the checkbox are reset, and the field stays false.
                    if (VideoService.VideoGetIsWorking())
                    {
                        // 录制视频开启不能开这个
                        Model.LDB.Cfg.Set("stock_sales_single_continue", false);
                        continuityPrint = false;
                        e.SetValue(false);
                        Alert("视频录制和连续打印不能同时开启");
                        return;
                    }

                    Q("body").RemoveAttr("continueprint");
                    if (checkLogisticsNo) Q("body").RemoveAttr("checkno");
                    else Q("body").SetAttr("checkno", String.Empty);
                }
                else
                {
                    Q("body").SetAttr("continueprint", String.Empty);
                    Q("body").SetAttr("checkno", String.Empty);
                }
                // Reached only when the switch is accepted, so continuityPrint follows the
                // checkbox.
                continuityPrint = e.BoolValue;
            }
            else if (size == "stock_sales_single_auto_print_label")
            {
                autoPrintTags = e.BoolValue;
            }
            else if (size == "stock_sales_check_logistics_no")
            {
                checkLogisticsNo = e.BoolValue;
                // checkno is removed only when both logistics checking and continuous printing are
                // on, the same rule OnLoad uses.
                if (checkLogisticsNo && continuityPrint)
                {
                    Q("body").RemoveAttr("checkno");
                }
                else
                {
                    Q("body").SetAttr("checkno", String.Empty);
                }
            }
            else if (size == "stock_sales_single_auto_after_print_consign")
            {
                consignAfterPrinted = e.BoolValue;
            }
            else if (size == "stockout_open_voice_prompt")
            {
                openVoicePrompt = e.BoolValue;
            }
            else if (size == "stock_sales_single_packager_reg")
            {
                packagerReg = e.BoolValue;
            }
            else if (size == "stock_sales_single_picker_reg")
            {
                pickerReg = e.BoolValue;
                // Picker field visibility follows the switch at once, and turning it off clears
                // pickerId.
                isOpenPickerReg();
            }
            else if(size == "stock_sales_open_end_num")
            {
                openEndNum = e.BoolValue;
            }
        }

        [LostFocus("#stock_sales_end_num")]
        void OnLostFocus(Element e)
        {
            // The end count is taken from the box on lost focus and written to LDB, so later
            // sessions start with it.
            endNum = e.IntegerValue;
            LorreZo.Model.LDB.Cfg["stock_sales_end_num"] = endNum;
        }

        private void isOpenPickerReg()
        {
            // Shows the picker field when picker registration is on; otherwise it hides the field
            // and sets pickerId to 0, so the order query receives no picker.
            if (pickerReg)
            {
                Q("#picker_id").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#picker_id").SetStyleAttr("display", "none");
                pickerId = 0;
            }
        }

        [SelectChanged("#warehouse_list")]
        void OnChangeWarehouse()
        {
            // These select handlers only copy the chosen id into the field that the next scan or
            // print reads.
            warehouseId = Q("#warehouse_list").IntegerValue;
        }

        [SelectChanged("#position_list")]
        void OnChangePosition()
        {
            positionId = Q("#position_list").IntegerValue;
        }

        [SelectChanged("#logistics_list")]
        void OnChangeLogistics()
        {
            logisticsId = Q("#logistics_list").IntegerValue;
        }

        [SelectChanged("#picker_list")]
        void OnChangePickerId()
        {
            pickerId = Q("#picker_list").IntegerValue;
        }

        [Click("#btn_setting")]
        void OnClickSetting()
        {
            // Opens this screen's post-print settings modally; after the dialog returns, the print
            // context is cleared so the next print starts from an empty context.
            var para = new StockoutSalesPostPrintSettingParams();
            para.sendbill = "sales_single_inspection";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, para);
            this.printContext.Clear();
        }

        // 强制打印
        [Click("#btn_reprint")]
        void OnClickReprint()
        {
            Q("#txt_error").Clear();

            // A forced print runs PrintOrders with rePrint true on whatever rows the trade list
            // currently holds.
            if (!Confirm("要强制打印所选订单吗,请确保不要重复打印?"))
            {
                return;
            }

            PrintOrders(true);
        }

        /// <summary>
        /// 搜索出库单条码
        /// </summary>
        [Click("#btn_scan_code")]
        void OnBtnInputScanNo()
        {
            // Clears old error and logistics inputs, then stops at the first missing warehouse,
            // barcode, valid goods or position, emptying the scan box in most of those cases.
            Q("#txt_error").Clear();
            Q("#edt_logistics_no").Clear();

            if (warehouseId == 0)
            {
                ShowMsg("请选择仓库", false);
                Q("#edt_scan_code").SetValue(String.Empty).SetState(STATE_FOCUS);
                return;
            }

            var barcode = Q("#edt_scan_code").StringValue;
            if (barcode == String.Empty)
            {
                ShowMsg("请扫码后继续", false);
                Q("#edt_scan_code").SetValue(String.Empty).SetState(STATE_FOCUS);
                return;
            }

            // 条码查询
            if (!OnSearchPosition())
            {
                Q("#edt_scan_code").SetValue(String.Empty).SetState(STATE_FOCUS);
                return;
            }

            // The barcode is accepted at this point and the box is cleared for the next scan; a
            // missing position returns without touching collected barcodes.
            this.Q("#edt_scan_code").Clear();
            if (positionId == 0)
            {
                ShowMsg("请选择出库货位", false);
                return;
            }

            // One order per scan unless continuous printing is on, in which case the order count
            // box must be non-zero.
            int orderCount = 1;
            if (continuityPrint)
            {
                orderCount = Q("#edt_order_num").IntegerValue;
                if (orderCount == 0)
                {
                    ShowMsg("请输入数量", false);
                    Q("#edt_order_num").SetValue(String.Empty).SetState(STATE_FOCUS);
                    return;
                }
            }

            // The barcode is added before the end-mode checks, so several scans can build up
            // before one query.
            barcodeList.Add(barcode);
            // In end-barcode mode every scan returns here until the end barcode arrives. That end
            // barcode is then removed, so only goods barcodes are queried. If no end barcode is
            // configured, everything collected is discarded.
            if (openEndBarcode)
            {
                if (endBarcodeNo == String.Empty)
                {
                    ShowMsg("开启以货找单条码指令，但未设置结束扫描货品", false);
                    Q("#edt_scan_code").SetValue(String.Empty).SetState(STATE_FOCUS);
                    scanNum = 0;
                    barcodeList.Clear();
                    return;
                }
                if (barcode != endBarcodeNo) return;

                barcodeList.RemoveAt(barcodeList.Count - 1);
            }

            // End-count mode applies only without end-barcode mode. With endNum 3, the first two
            // scans return and the third queries all three barcodes; an endNum of 0 or 1 queries
            // on the first scan.
            if (openEndNum && !openEndBarcode)
            {
                scanNum += 1;
                if (scanNum < endNum) return;
            }

            try
            {
                // Binds matched orders using every current option; a failing query shows the
                // exception text and discards the collected barcodes and count.
                Q("#trade_list").DbBind("wms.stockout.SalesPick.fetchOrdersByGoods", warehouseId, barcodeList, positionId, logisticsId, orderCount, consignAfterPrinted, packagerReg, pickerId);
            }
            catch (Exception e)
            {
                ShowMsg(e.ToString(), false);
                Q("#edt_scan_code").SetValue(String.Empty).SetState(STATE_FOCUS);
                scanNum = 0;
                barcodeList.Clear();
                return;
            }
            // A successful query also resets the collection, so the next scan starts a new group.
            scanNum = 0;
            barcodeList.Clear();

            // 录制短视频
            if (videoHelper != null && isRecordVideo && isRecordVideoRight && tradeList != null && tradeList.Length == 2)
            {
                var trade = tradeList[1];
                String subStr = string.Empty;
                if (videoHelper.GetIsOpenSubtitleShow())
                {
                    if (videoHelper.SubtitleShowTypeContains("0")) // 条码
                    {
                        subStr += "&" + trade.Field("barcode").StringValue;
                    }
                    if (videoHelper.SubtitleShowTypeContains("1")) // 商家编码
                    {
                        subStr += "&" + trade.Field("spec_no").StringValue;
                    }
                    if (videoHelper.SubtitleShowTypeContains("2")) // 货品名称
                    {
                        subStr += "&" + trade.Field("goods_name").StringValue;
                    }
                }
                videoHelper.RecordVideo(trade.GetData("stockout_id", 0), () => ShowMsg("视频录制失败", false), subStr, "以货找单", String.Empty);
            }

            // 拦截订单、问题件
            tradeList.ForEach(trade => {
                int blockReason = trade.GetData("block_reason", 0);
                if (blockReason > 0)
                {
                    trade.SetStyleAttr("background-color", "red");
                }
            }, "tr:not(.header)");

            // Fewer than two children means only the header row is present, so nothing is printed
            // or shipped.
            if (Q("#trade_list").ChildrenCount < 2)
            {
                ShowMsg("没有匹配的订单", false);
                return;
            }
            // The first order row's picklist_no is added to the history list.
            var picklist_no = Q("#trade_list").Child(1).GetData("picklist_no", String.Empty);
            // At 30 entries, one number is removed from the set and the last row is cleared before
            // the new row is inserted at index 1.
            if (pickListNoSet.Count() >= 30)
            {
                pickListNoSet.Remove(pickListNoSet.First());
                Q("#pick_list").Rows().Last().Clear();
            }
            var order = Q("#pick_list_temp > tr").Clone();
            Q("#pick_list").Insert(order, 1);
            order.Field("order_no").SetValue(picklist_no);
            pickListNoSet.Add(picklist_no);

            // Focus moves to the logistics number box so the operator can start confirming rows.
            if (continuityPrint && checkLogisticsNo)
            {
                Q("#edt_logistics_no").SetState(ElementState.STATE_FOCUS);
            }

            // Automatic tag printing calls PrintTags once per row with isAutoPrint true; a blocked
            // row still makes a call, but with an empty trade number list.
            if (autoPrintTags)
            {
                var isBlockReason = false;
                foreach (Element trade in tradeList.Rows())
                {
                    var tradeNo = trade.Field("trade_no").StringValue;
                    var shopId = trade.GetData("shop_id", 0);
                    var tradeNoList = new List<Object>();

                    //是否拦截订单
                    int blockReason = trade.GetData("block_reason", 0);
                    if (blockReason <= 0)
                    {
                        tradeNoList.Add(tradeNo);
                    }
                    else
                    {
                        isBlockReason = true;
                    }
                    PrintTags(tradeNoList, shopId, true);
                }

                if (isBlockReason)
                {
                    Alert("背景红色的是拦截订单,会跳过打印");
                }
            }

            // A print failure stops here, so nothing is consigned.
            if (!PrintOrders(false))
            {
                return;
            }

            // 打印完成之后发货
            int mark = DB.Cfg.Get("stockout_consign_after_sort_pick", 0);
            // Bit 3 (value 8) of the shared mark, or the local switch, turns consigning on. For
            // example, mark 12 gives 12 & 8 = 8 and consigns, while mark 4 gives 0 and leaves the
            // decision to consignAfterPrinted.
            bool 波次发货 = ((mark & STOCKOUT_CONSIGN_AFTER_SORT_MARK) == STOCKOUT_CONSIGN_AFTER_SORT_MARK)
                || consignAfterPrinted;
            if (波次发货)
            {
                Consign();
            }

        }

        private void Consign()
        {
            // Collects the stockout_id of each row for one consign call, but returns without
            // consigning anything if any row has a zero stockout_id.
            var list = new List<int>();
            foreach (var trade in tradeList.Rows())
            {
                //判断是否正式保存了订单
                if (trade.GetData("stockout_id", 0) == 0)
                {
                    return;
                }

                list.Add(trade.GetData("stockout_id", 0));
            }

            RowSet rows;
            // The consign query runs inside DB.Protect with messagePumpDelayExecTime as its delay.
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                rows = DB.Rows("wms.stockout.Sales.consign", list, String.Empty);
            }

            // An empty result means every order was consigned; any returned rows are per-order
            // errors.
            if (rows.Count == 0)
            {
                this.ShowMsg("发货成功", false);
                Q("#edt_scan_code").SetValue(String.Empty).SetState(STATE_FOCUS);
            }
            else
            {
                ShowConsignErrorList(rows);
            }
        }

        void ShowConsignErrorList(RowSet rows)
        {
            // Shows the returned rows in the error list window keyed by order_id, with columns for
            // wave sequence, logistics number and reason; an empty set shows nothing.
            var rowList = rows.ToList();
            if (rowList.Count > 0)
            {
                var errorListParams = new ErrorListParams
                {
                    Title = "发货失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_name", "波次序号" }, { "order_no", "物流单" }, { "error", "错误原因" } },
                    Rows = rowList
                };
                errorListParams.Params = new Object[] { this };
                ErrorListWindow.Show(this, errorListParams);
            }
        }

        [Click("#btn_check_logistics")]
        void CheckLogisticsNo()
        {
            Q("#txt_error").Clear();

            // The input is cleared right after it is read, so each confirmation needs a fresh
            // scan.
            var logistics_no = Q("#edt_logistics_no").StringValue;
            Q("#edt_logistics_no").Clear();
            if (logistics_no == String.Empty)
            {
                Alert("请扫描/输入物流单号!");
                return;
            }

            // The scanned text is placed directly into the attribute selector that finds the trade
            // row by data-logistics_no.
            var tr = Q(String.Format("#trade_list>tr[data-logistics_no={0}]", logistics_no));
            if (tr == null)
            {
                Alert("此物流单无匹配订单,请确认！");
                return;
            }

            tr.ScrollToView();
            RefreshRowColor(tr);
        }

        void RefreshRowColor(Element tr)
        {
            // A row that was already confirmed keeps its flag and is not counted a second time.
            bool checkLogtistics = tr.GetData("checkLogtistics", false);
            if (checkLogtistics)
            {
                Alert("此物流单已复核物流单号，请检查！");
                return;
            }

            tr.SetStyleAttr("background", "green");
            tr.SetData("checkLogtistics", true);

            // With 3 rows in the list, the third distinct confirmation shows the completion alert,
            // resets the counter and returns focus to the scan box.
            checkNum++;
            if (checkNum == Q("#trade_list").RowCount())
            {
                Alert("物流单全部复核完毕");
                checkNum = 0;
                Q("#edt_scan_code").Clear();
                Q("#edt_scan_code").SetState(ElementState.STATE_FOCUS);
            }
        }

        /// <summary>
        /// 打印吊牌
        /// </summary>
        [Click("#btn_print_tags")]
        void OnClickPrintTags()
        {
            // Manual tag printing covers checked rows only. Rows without stockout_id are skipped,
            // and a blocked row still calls PrintTags with an empty list.
            Q("#txt_error").Clear();
            if (Q("#trade_list > tr:checked") == null)
            {
                Alert("请选择订单");
                return;
            }

            var isBlockReason = false;
            //订单循环
            Q("#trade_list").ForEach(tr => {
                if (tr.GetData("stockout_id", 0) == 0)
                {
                    return;
                }

                var tradeNo = tr.Field("trade_no").StringValue;
                var shopId = tr.GetData("shop_id", 0);
                var tradeNoList = new List<Object>();

                //是否拦截订单
                int blockReason = tr.GetData("block_reason", 0);
                if (blockReason <= 0)
                {
                    tradeNoList.Add(tradeNo);
                }
                else
                {
                    isBlockReason = true;
                }
                PrintTags(tradeNoList, shopId);
            }, ":root > tr:checked");

            if (isBlockReason)
            {
                Alert("背景红色的是拦截订单,会跳过打印");
            }
        }

        // 打印
        bool PrintOrders(bool rePrint)
        {
            // Groups non-blocked trade rows by their own logistics_id, using the lambda's local
            // value and not the window's selected logisticsId, and prints each group with one
            // BatchPrintUtils call.
            try
            {
                // 批量打印对象集合
                var logistics2Stockout2Map = new Dictionary<int, List<int>>();

                bool isBlockReason = false;
                // 订单循环
                tradeList.ForEach(trade =>
                {
                    int keyAsStockout = trade.RecId();
                    int logisticsId = trade.GetData("logistics_id", 0);
                    //是否拦截订单
                    int blockReason = trade.GetData("block_reason", 0);
                    if (blockReason > 0)
                    {
                        isBlockReason = true;
                        return;
                    }

                    List<Int32> stockoutId_2_ListMap;
                    if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                    {
                        // 创建物流单对应的出库单集合
                        stockoutId_2_ListMap = new List<int>();
                        logistics2Stockout2Map.Add(logisticsId, stockoutId_2_ListMap);
                    }
                    else
                    {
                        stockoutId_2_ListMap = logistics2Stockout2Map[logisticsId];
                    }

                    // A record id appears once per group even if rows repeat it; for example, rows
                    // (7, logistics 2), (9, logistics 2) and (7, logistics 2) give {2: [7, 9]}.
                    if (!stockoutId_2_ListMap.Contains(keyAsStockout))
                    {
                        stockoutId_2_ListMap.Add(keyAsStockout);
                    }
                }, "tr:not(.header)");

                if (isBlockReason)
                {
                    Alert("背景红色的是拦截订单,会跳过打印");
                }

                // 物流单循环
                foreach (var logistics2StockoutEntry in logistics2Stockout2Map)
                {
                    int logisticsId = logistics2StockoutEntry.Key;
                    var stockoutId_2_List = logistics2StockoutEntry.Value;// 同一物流单下的出库单

                    //----以下为物流单循环中的循环----
                    var ret = BatchPrintUtils.PrintOrders(this, printContext, rePrint, 1, new BatchPrintUtils.SomeStockoutAdapter(stockoutId_2_List, logisticsId, tradeList), null, false, true, String.Empty);
                    if (ret != null)
                    {
                        ShowMsg(ret, false);
                        return false;
                    }

                    // The success sound plays once for each printed group.
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("s");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is shown and reported as false, which stops the caller before
                // consigning.
                ShowMsg(e.ToString(), false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 打印吊牌
        /// </summary>
        private void PrintTags(List<Object> rows, int shopId, bool isAutoPrint = false)
        {
            // Needs a running BarTender reached through BarTender.Application. Tag detail rows for
            // the trade numbers are bound into #goods_list; its first row gives the field titles,
            // and each later row prints as one set of labels.
            var goods = Q("#goods_list");
            dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");

            if (bartender == null)
            {
                ShowMsg("请打开BarTender条码打印软件！", false);
                return;
            }
            
            goods.DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, rows, 1);
            if (goods.ChildrenCount < 2)
            {
                ShowMsg("吊牌打印失败", false);
                return;
            }

            var printName = LDB.Cfg.Get("cfg_print_tags_printer", String.Empty);
            if (printName == String.Empty)
            {
                ShowMsg("请选择吊牌打印机！", false);
                return;
            }

            // The template is chosen per shop from the LDB key print_temp_tags_ plus the shop id;
            // zero means none is chosen.
            var tempTags = LDB.Cfg.Get("print_temp_tags_" + shopId).ToInteger();

            if (tempTags == 0)
            {
                ShowMsg("请选择吊牌打印模板！", false);
                return;
            }

            dynamic printer;
            // Opening the format and setting the printer happen once before the row loop, and any
            // failure here ends the whole call.
            try
            {
                var Formats = bartender.Formats;
                printer = Formats.GetFormat(tempTags);
                var PrintSetup = printer.PrintSetup;
                PrintSetup.Printer = printName;
                printer.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowMsg("BarTender调用失败！", false);
                return;
            }

            // 吊牌数据                
            var row = goods.Child(0);
            var titles = new List<String>();
            // Header cell texts become the named field names and are matched to data cells by
            // column position.
            for (int i = 0; i < row.ChildrenCount; i++)
            {
                var t = row.Child(i).Text;
                titles.Add(t);
            }

            //打印过程
            for (int j = 1; j < goods.ChildrenCount; j++)
            {
                var row2 = goods.Child(j);
                // In automatic mode, a row whose wms_process_mask has bit 64 is skipped; for
                // example, mask 65 gives 65 & 64 = 64 and that row is skipped.
                if (isAutoPrint)
                {
                    if (autoPrintTags)
                    {
                        int wms_process_mask = row2.GetData("wms_process_mask", 0);
                        if ((wms_process_mask & NO_AUTO_PRINT_TAG) != 0)
                        {
                            continue;
                        }
                    }
                }

                // The num field is the copy count; a row with zero or negative num prints nothing.
                int copyCount = row2.Field("num").Value.ToInteger();
                if (copyCount < 1) continue;
                for (int k = 0; k < row2.ChildrenCount; k++)
                {
                    var value = row2.Child(k).Text;
                    // A failure on one named field is ignored, and the next cell is still tried.
                    try
                    {
                        printer.SetNamedSubStringValue(titles[k], value);
                    }
                    catch (Exception)
                    {
                    }
                }
                // 单单吊牌复核
                ControlUtils.AddCateJson(row2, printer, "cat_json", "类目", "类目属性值");

                // 打印吊牌
                try
                {
                    // Prints copyCount identical labels for the row; a failure ends the loop, so
                    // remaining rows are not printed.
                    printer.IdenticalCopiesOfLabel = copyCount;
                    printer.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowMsg("BarTender调用失败！", false);
                    break;
                }
            }
        }

        /// <summary>
        /// 显示提示信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="success"></param>
        private void ShowMsg(String msg, bool success)
        {
            // Success messages appear in blue. Failure messages appear in red and play "f" when
            // the voice prompt is on, except the exact text "发货成功", which Consign passes as a
            // failure and which plays "s" instead.
            if (success)
            {
                Q("#txt_error").SetValue(msg).SetStyleAttr("color", "blue");
            }
            else
            {
                if(openVoicePrompt && audio != null && !"发货成功".Equals(msg))
                {
                    audio.Play("f");
                }
                else if (openVoicePrompt && audio != null && "发货成功".Equals(msg))
                {
                    audio.Play("s");
                }
                Q("#txt_error").SetValue(msg).SetStyleAttr("color", "red");
            }
        }

    }

}
