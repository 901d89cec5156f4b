/*
 * Runs a returns stock-in screen where a worker scans a return order number or a box number, opens
 * a box and scans goods into its expected-quantity rows. Refund, warehouse and stock-in ids sit in
 * fields, together with the open box row. Search, scan and click handlers update these fields and
 * the HTML lists. Each scan goes from OnClickSearch to searchGoodsRefundNo or scan, then to
 * scanGoods and editNum, which raise or lower one row's num and recolour it. OnClickBtnCheckImpl
 * then creates or updates a stock-in from the rows and can submit it, after which GoToNextBox or
 * tryRefreshGoodsList move on. A configured barcode toggles a revert mode in which scans subtract
 * instead of add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Child window bound to an HTML view; the handler attributes on its methods connect element
    /// events in that view to this class, and the base class supplies Q, DB, Alert, Confirm and the
    /// print helper used below.
    /// </summary>
    [Window(View = "stock/stock_in/jit/smart_jit_stockin.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_SYSMENU, Title = "JIT按箱快速退货入库", Width = 900, Height = 600)]
    public class SmartJitStockInWindow : CommonPrintAbstractWindow
    {
        /// <summary>
        /// Id of the loaded return order; 0 means none, and it is sent to every detail, pack-count
        /// and stock-in query.
        /// </summary>
        private int refundId = 0;
        /// <summary>
        /// Loaded return order number; an empty value is the test used across the class for
        /// "nothing loaded yet".
        /// </summary>
        private string refundNo = String.Empty;
        /// <summary>
        /// Id of the stock-in created by the last check; 0 makes the next check create a new
        /// stock-in, any other value makes it update this one.
        /// </summary>
        private int stockinId;
        private string warehouseId = String.Empty;
        /// <summary>
        /// Values for #search_type. They overlap the scan constants below: 1 is both
        /// SEARCH_BY_REFUND_NO and SCAN_BY_BOX_NO, and 2 is both SEARCH_BY_GOODS and SCAN_BY_GOODS,
        /// so setting #search_goods to SEARCH_BY_REFUND_NO selects box scanning.
        /// </summary>
        private const int SEARCH_BY_REFUND_NO = 1;
        private const int SEARCH_BY_GOODS = 2;
        /// <summary>
        /// Scan modes. SCAN_BY_REFUND_NO (0) is also the value of the config workflow that starts
        /// from a return number; SCAN_BY_BOX_NO starts from a box number, and SCAN_BY_ERROR adds
        /// goods as an exception stock-in with no quantity limit.
        /// </summary>
        private const int SCAN_BY_REFUND_NO = 0;
        private const int SCAN_BY_BOX_NO = 1;
        private const int SCAN_BY_GOODS = 2;
        private const int SCAN_BY_ERROR = 3;
        /// <summary>
        /// True while scans subtract one from a row instead of adding one; flipped only by
        /// switchScanMode.
        /// </summary>
        protected bool isRevertScanMode = false;

        /// <summary>
        /// num of a row as it was when its num field got focus, captured by OnEditNumFocus.
        /// </summary>
        private int localNum = 0;

        [Bind("#search_value")]
        private Element searchValueElement;
        /// <summary>
        /// Box row currently opened in #stock_pack_list; null until a box is opened, and compared
        /// by box_no so reopening the same box does nothing.
        /// </summary>
        private Element boxElement;
        /// <summary>
        /// Barcode that, when scanned into the search box, toggles revert mode instead of being
        /// searched.
        /// </summary>
        private string jitRevertBarcode = string.Empty;
        private bool openVoicePrompt;
        private CommonUtil.WaveOut audio;
        
        /// <summary>
        /// Goods rows last checked for each box number, keyed "error" when no box row is checked;
        /// replaced on each check and emptied by clearAll.
        /// </summary>
        private Dictionary<string, List<Element>> info = new Dictionary<string, List<Element>>();
        
        [Bind("#goods_list")]
        private Element goodsDetailList;
        
        /// <summary>
        /// Last accepted #search_goods mode, used to put the selector back when the user cancels a
        /// switch to exception stock-in.
        /// </summary>
        private int scanGoodsType = SCAN_BY_BOX_NO;
        
        /// <summary>
        /// Workflow chosen by configuration: SCAN_BY_REFUND_NO or SCAN_BY_BOX_NO; it decides which
        /// inputs are visible and which branches of the scan handlers run.
        /// </summary>
        private int returnStockinScanType;

        public SmartJitStockInWindow() { }

        protected override void OnLoad()
        {

            // The setting defaults to the return-number workflow when it is absent.
            returnStockinScanType = DB.Cfg.Get("sales_jit_return_stockin_scan_type", SCAN_BY_REFUND_NO);
            if (returnStockinScanType == SCAN_BY_REFUND_NO)
            {
                // Return-number workflow: only the return-number input shows until a return is
                // loaded, when searchGoodsRefundNo swaps the inputs.
                Q("#search_goods").SetStyleAttr("display", "none");
                Q("#refund_no").SetStyleAttr("display", "block");
            }
            else
            {
                // Box workflow: the box/goods selector shows at once, the search type is fixed to
                // goods and the return-number option is hidden, because the return is found from
                // the box.
                Q("#search_goods").SetStyleAttr("display", "block");
                Q("#refund_no").SetStyleAttr("display", "none");
                Q("#search_type").SetValue(SEARCH_BY_GOODS);
                Q("#search_type").Q("option[value='{0}']", SEARCH_BY_REFUND_NO).SetStyleAttr("display", "none");
            }

            jitRevertBarcode = DB.Cfg.Get("stockin_jit_revert_barcode", string.Empty).ToString();
            
            openVoicePrompt = LDB.Cfg.Get("jit_stockin_open_voice_prompt", false);
            
            // ShowSuccMsg plays the "s" and "f" clips from this wave when voice prompts are on.
            audio = ControlUtils.LoadStdWave(this, "sfn");

        }

        [SelectChanged("#search_type")]
        void OnSearchTypeChange(Element e)
        {
            // Goods search needs a loaded return, so picking it before a return is scanned is
            // turned back to return-number search; picking return-number search clears the whole
            // screen.
            int type = e.IntegerValue;
            
            if (type == SEARCH_BY_GOODS && refundNo.Length == 0)
            {
                e.SetValue(SEARCH_BY_REFUND_NO);
                Alert("请先扫描退货单号");
            }

            if (type == SEARCH_BY_REFUND_NO)
            {
                clearAll();
            }
        }

        [SelectChanged("#search_goods")]
        void OnSelectGoodsChange(Element e)
        {
            int type = e.IntegerValue;
            
            // In the box workflow goods can't be scanned until a box has loaded a return, so the
            // selector is reset to box scanning.
            if (returnStockinScanType == SCAN_BY_BOX_NO && type == SCAN_BY_GOODS && refundNo.Length == 0)
            {
                Alert("请先扫描箱号");
                e.SetValue(SCAN_BY_BOX_NO);
                scanGoodsType = SCAN_BY_BOX_NO;
                return;
            }
            
            // Return-number workflow, switching to box scanning: unsaved scans must be discarded
            // first. If the user keeps them the selector goes back to goods scanning; otherwise
            // the box selection and goods rows are cleared but the loaded return stays.
            if(returnStockinScanType == SCAN_BY_REFUND_NO && type == SCAN_BY_BOX_NO)
            {
                scanGoodsType = type;
                if (!CheckHasModify())
                {
                    Q("#search_goods").SetValue(SEARCH_BY_GOODS);
                    if (boxElement != null)
                    {
                        boxElement.SetState(0, ElementState.STATE_CHECKED);
                    }
                    return;
                }
                Q("#stock_pack_list").UnselectAll();
                Q("#goods_list").ListViewClear();
                return;
            }

            // Box workflow, scanning a new box: every loaded item is cleared once the user
            // confirms, so the next box scan loads a fresh return. Cancelling goes back to goods
            // scanning.
            if (returnStockinScanType == SCAN_BY_BOX_NO && type == SCAN_BY_BOX_NO)
            {
                scanGoodsType = type;
                if (!Confirm("重新扫箱号将清空当前进度？"))
                {
                    scanGoodsType = SCAN_BY_GOODS;
                    Q("#search_goods").SetValue(SCAN_BY_GOODS);
                    return;
                }
                clearAll();
            }

            // Exception stock-in: if the user agrees to clear, stockinId is reset so the exception
            // goods go into a new stock-in instead of the box's pending one. Declining puts the
            // selector back to the mode stored in scanGoodsType.
            if (type == SCAN_BY_ERROR)
            {
                if (Confirm("选择异常货品入库，如果存在未完成校验的货品列表，是否清空？"))
                {
                    stockinId = 0;
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    e.SetValue(scanGoodsType);
                }
            }
            else
            {
                scanGoodsType = type;
            }
        }



        [Click("#btn_search")]
        void OnClickSearch(Element e)
        {
            // Both inputs feed one search box; #search_type decides whether the value is a return
            // number or something to scan.
            int searchType = Q("#search_type").IntegerValue;
            string searchValue = searchValueElement.StringValue;
            //JIT退货扫描切换按钮
            if (!string.IsNullOrEmpty(jitRevertBarcode) && searchValue == jitRevertBarcode)
            {
                switchScanMode();
                return;
            }

            if (searchType == SEARCH_BY_REFUND_NO)
            {

                searchGoodsRefundNo(searchValue);
            }
            else
            {
                scan(searchValue);
            }
        }

        protected void switchScanMode()
        {
            // Turning revert mode on paints the command bar red and shows a warning; turning it
            // off restores white and hides the warning. The flag flips after the styling, so the
            // branch tests the old state.
            if (isRevertScanMode)
            {
                Q("#scan_cmdbar").SetStyleAttr("background", "white", false);
                Q("#revert_scan_alert").SetStyleAttr("display", "none", false);

            }
            else
            {
                Q("#scan_cmdbar").SetStyleAttr("background", "rgba(255, 61, 61, 0.808)", false);
                Q("#revert_scan_alert").SetStyleAttr("display", "block", false);
            }

            isRevertScanMode = !isRevertScanMode;
            searchValueElement.SetValue(null);
            Update(true);
        }

        private void searchGoodsRefundNo(string searchValue)
        {
            // An empty scan is ignored, leaving the screen as it was.
            if (String.IsNullOrEmpty(searchValue))
            {
                return;
            }

            // The box list of the return is loaded first; an unknown return number clears the
            // screen so no earlier return's ids remain.
            IList boxResult = (IList)DB.Call("wms.stockin.JitRefund.findRefundBoxListByRefundNo", searchValue);
            if (boxResult == null || boxResult.Count == 0)
            {
                Alert("输入的JIT退货单号不正确");
                clearAll();
                return;
            }

            IDictionary<string, object> refundIdResult = DB.Row("wms.stockin.JitRefund.getWarehouseIdByRefundNo", searchValue);

            // Each box becomes a clone of the template row with its server colour.
            // background-color-flag marks it so OnClickStockPackList won't reset that colour to
            // transparent.
            foreach (OrderedDictionary<string, object> row in boxResult)
            {
                string boxNo = (string)row.GetValue("box_no", string.Empty);
                string color = (string)row.GetValue("color", string.Empty);
                
                Element tr = Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).SetAttr("box_no", boxNo);
                tr.Field("box_no").SetValue(boxNo);
                tr.SetStyleAttr("background-color", color);
                tr.SetAttr("background-color-flag", 1);
            }

            Q("[field='refund_no']").SetValue(searchValue);
            // After loading, the search box switches to goods search and the box/goods selector
            // replaces the return-number input.
            Q("#search_type").SetValue(SEARCH_BY_GOODS);
            Q("#refund_no").SetStyleAttr("display", "none");
            Q("#search_goods").SetStyleAttr("display", "block");
            searchValueElement.SetValue(null);

            // The ids are stored last; if the row lookup returned no rec_id or warehouse_id, the
            // indexer throws before refundNo is set.
            refundNo = searchValue;
            refundId = refundIdResult["rec_id"].ToInteger();
            warehouseId = refundIdResult["warehouse_id"].ToString();
        }

        private void scan(string searchValue)
        {

            // #search_goods holds a SCAN_ value here, so comparing with SEARCH_BY_REFUND_NO (1)
            // means box scanning and SEARCH_BY_GOODS (2) means goods scanning.
            int searchMode = Q("#search_goods").IntegerValue;
            
            if (searchMode == SEARCH_BY_REFUND_NO && returnStockinScanType == SCAN_BY_REFUND_NO)
            {

                // Return-number workflow: the scanned box must already be in the loaded box list;
                // OnClickStockPackList shows a message when it gets a null row.
                Element scanBoxElement = Q($"#stock_pack_list > tr[box_no={searchValue}]");
                OnClickStockPackList(scanBoxElement);
            }
            else if (searchMode == SEARCH_BY_REFUND_NO && returnStockinScanType == SCAN_BY_BOX_NO)
            {
                // Box workflow: the box number looks up its return. A result without refund_count
                // is treated as a failed lookup.
                IDictionary refundInfo = (IDictionary)DB.Call("wms.stockin.JitRefund.getRefundInfoByBoxNo", searchValue);
                
                if(!refundInfo.Contains("refund_count"))
                {
                    Alert("获取退换单异常，请重试");
                    return;
                }
                
                int refundCount = refundInfo["refund_count"].ToInteger();
                
                // When several returns share the box, a modal lets the user pick one. It fills
                // refundInfoParams with the chosen return number, id, warehouse and colour, and
                // returns 1 on confirm; otherwise the scan stays in the input and nothing loads.
                if (refundCount > 1)
                {
                    SmartJitStockinSelectRefundParams refundInfoParams = new SmartJitStockinSelectRefundParams() { boxNo = searchValue };
                    var userRet = this.DoModal<SmartJitStockinSelectRefund, SmartJitStockinSelectRefundParams>(null, refundInfoParams);
                    if (userRet == 1)
                    {
                        refundNo = refundInfoParams.jitRefundNo;
                        string boxColor = refundInfoParams.color;
                        
                        Element boxTr = Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).SetAttr("box_no", searchValue);
                        boxTr.Field("box_no").SetValue(searchValue);
                        boxTr.SetStyleAttr("background-color", boxColor);
                        boxTr.SetAttr("background-color-flag", 1);
                        Q("[field='refund_no']").SetValue(refundNo);

                        refundId = refundInfoParams.refundId;
                        warehouseId = refundInfoParams.warehouseId.ToString();
                        searchValueElement.SetValue(null);
                    }
                    else
                    {
                        searchValueElement.SetValue(searchValue);
                        return;
                    }
                }
                else
                {
                    // With one matching return, its number, id, warehouse and colour come straight
                    // from the lookup.
                    refundNo = refundInfo["jit_refund_no"].ToString();

                    string boxColor = refundInfo["color"].ToString();

                    Element boxTr = Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).SetAttr("box_no", searchValue);
                    boxTr.Field("box_no").SetValue(searchValue);
                    boxTr.SetStyleAttr("background-color", boxColor);
                    boxTr.SetAttr("background-color-flag", 1);
                    Q("[field='refund_no']").SetValue(refundNo);

                    refundId = refundInfo["rec_id"].ToInteger();
                    warehouseId = refundInfo["warehouse_id"].ToString();
                    searchValueElement.SetValue(null);
                }

                // The box's goods are loaded and the selector turns to goods scanning. The row at
                // child index 1 of the box list is checked and becomes the open box, with its pack
                // counts loaded from the server.
                refreshGoodsList(searchValue, true);
                Q("#search_goods").SetValue(SEARCH_BY_GOODS);
                Element scanBoxElement1 = Q("#stock_pack_list").Child(1);
                scanBoxElement1.SetState(ElementState.STATE_CHECKED, 0);
                initPackAndPackedNum(searchValue);
                boxElement = scanBoxElement1;
            }

            else if (searchMode == SEARCH_BY_GOODS)
            {
                // Goods scanning in the box workflow needs a box scanned first, because refundNo
                // and warehouseId come from that box.
                if(returnStockinScanType == SCAN_BY_BOX_NO && refundNo.Length == 0)
                {
                    Alert("请先扫描箱号");
                    return;
                }
                
                scanGoods(searchValue, false);

            }
            else
            {
                // Any other selector value, meaning SCAN_BY_ERROR, scans the goods as exceptions.
                scanGoods(searchValue, true);
            }
        }

        private void scanGoods(string searchValue, bool isError)
        {

            if (null == searchValue || searchValue == string.Empty)
            {
                return;
            }
            //判断商品是否存在
            bool isNotExist = true;
            int count = 0;
            // Rows are captured before the scan changes anything; the completeness check at the
            // end uses this list, so rows added by an exception scan aren't part of it.
            List<Element> tbodyList = Q("#goods_list").A(":root>tr:not(.header)");
            tbodyList.ForEach(delegate (Element element)
            {
                element.SetState(0, ElementState.STATE_CHECKED);
            });
            // The scanned code is first converted with the warehouse's barcode rule; a null result
            // keeps the code as scanned.
            string goodsBarcodeByRule = (string)DB.Call("goods.Barcode.getGoodsBarcodeByRule", warehouseId, searchValue);
            if (goodsBarcodeByRule != null)
            {
                searchValue = goodsBarcodeByRule;
            }
            List<Element> finds = Q("#goods_list").A(string.Format("tr[data-barcode='{0}']", searchValue));
            if (finds != null && finds.Count > 0)
            {
                //限制每次只能扫描一种商品
                SelectThisRow(finds[0]);
                // editNum changes at most one matching row and returns 1 when it did; 0 means
                // every match is already full (or empty in revert mode), or no row matched.
                count = editNum(finds, isError, isRevertScanMode, searchValue);
                if (count > 0)
                {
                    isNotExist = false;
                }
            }
            searchValueElement.SetValue(null);
            // In the box workflow nothing else is tried, so an unknown barcode and a full row both
            // show the over-quantity message.
            if (isNotExist && returnStockinScanType == SCAN_BY_BOX_NO)
            {
                ShowSuccMsg("超出预定数量", false);
            }

            //免扫描模式
            if (isNotExist && !isError && returnStockinScanType == SCAN_BY_REFUND_NO)
            {
                // Return-number workflow: when the open box can't take the item, the server lists
                // other boxes of this return holding that barcode; none means the item isn't on
                // the return.
                IList selectBoxResult = (IList)DB.Call("wms.stockin.JitRefund.findRefundBoxListByRefundNoAndBarcode", refundNo, searchValue);
                if (selectBoxResult == null || selectBoxResult.Count == 0)
                {
                    ShowSuccMsg("不存在该货品", false);
                    return;
                }

                SmartJitSelectBoxParams selectBoxParams = new SmartJitSelectBoxParams() { refundNo = refundNo, barcode = searchValue };
                // The box-choice modal may return a message, a request to save the current box
                // first and a box number. Saving runs before the switch, because
                // OnClickStockPackList asks to discard unsaved scans when it opens another box.
                var userRet1 = this.DoModal<SmartJitSelectBox, SmartJitSelectBoxParams>(null, selectBoxParams);
                if (userRet1 == 1)
                {
                    if (!String.IsNullOrEmpty(selectBoxParams.msg))
                    {
                        ShowSuccMsg(selectBoxParams.msg, false);
                    }

                    if (selectBoxParams.btnSave == true)
                    {
                        //执行保存
                        OnClickBtnCheckImpl(true);
                    }

                    if (!String.IsNullOrEmpty(selectBoxParams.boxNo))
                    {
                        Element scanBoxElement = Q($"#stock_pack_list > tr[box_no={selectBoxParams.boxNo}]");

                        scanBoxElement.SetState(ElementState.STATE_CHECKED, 0);
                        OnClickStockPackList(scanBoxElement);


                        // After the chosen box is open its rows are searched again and the
                        // increment is retried there; the lookup must be repeated because the old
                        // rows were replaced.
                        finds = Q("#goods_list").A(string.Format("tr[data-barcode='{0}']", searchValue));
                        count = editNum(finds, isError, isRevertScanMode, searchValue);

                        if (count == 0 && !isRevertScanMode)
                        {
                            ShowSuccMsg("超出预定数量", false);
                        }
                    }
                }

                return;
            }

            else if(!isNotExist && !isError && returnStockinScanType == SCAN_BY_REFUND_NO)
            {
                // A scan that changed a row sets count to 1, so this branch's message needs count
                // to be 0.
                if (count == 0 && !isRevertScanMode)
                {
                    ShowSuccMsg("超出预定数量", false);
                }
            }
            
            //异常入库
            else if (isError)
            {

                // Exception mode: each exception detail row for the scanned value is added to the
                // list the first time its spec_id is seen; after that its num rises by one.
                // Example: scanning the same code twice gives one row with num 2.
                RowSet rows = DB.Rows("wms.stockin.JitRefund.getErrorDetailByJitRefundIdAndBoxNo", searchValue);
                foreach (Row row in rows)
                {
                    int specId = (int)row["spec_id"];
                    Element e = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                    if (e == null)
                    {
                        Element tr = Q("#goods_list_temp >tr").Clone();
                        tr.AppendTo(Q("#goods_list")).Bind(row).SetAttr("data-spec_id", specId);
                    }
                    else
                    {
                        Element numField = e.Field("num");
                        numField.SetValue((numField.Value.ToDecimal(0) + 1).ToGoodsNum());
                    }
                }
            }
            if(tbodyList.Count > 0)
            {
                // The box counts as complete only when every captured row has num exactly equal to
                // expect_num. Example: rows 3/3 and 2/3 fail, and rows 3/3 and 4/3 also fail
                // because of the excess.
                bool isAllScan = true;
                tbodyList.ForEach(delegate (Element element) {
                    int inputNum = element.Field("num").IntegerValue;
                    int expectNum = element.Field("expect_num").IntegerValue;
                    if(inputNum - expectNum != 0)
                    {
                        isAllScan = false;
                    }
                });
                
                
                // A complete box is painted green in the box list, and the user can then run
                // check-and-stock-in right away.
                if (isAllScan && boxElement != null)
                {
                    string boxNo = boxElement.Field("box_no").StringValue;
                    Element scanBoxElement = Q($"#stock_pack_list > tr[box_no={boxNo}]");
                    scanBoxElement.SetStyleAttr("background-color", "green");
                }
                if (isAllScan && Confirm("当前箱已全部扫描完毕，是否执行校验并入库?"))
                {
                    OnClickBtnCheckin();
                }                
            }
        }


        private void initPackAndPackedNum(string boxNo)
        {
            
            // Without a box number the counters are left unchanged and the user is asked to choose
            // a box.
            if (null == boxNo || boxNo == String.Empty)
            {
                Alert("请选择箱子");
                return;
            }
            // Packed and total counts for the box come from the server for the current refundId;
            // missing values count as 0.
            IDictionary<string, object> packInfo = (IDictionary<string, object>)DB.Call("wms.stockin.JitRefund.getPackAndPackedNum", refundId, boxNo);
            int packNum = packInfo.GetValue("pack_num", 0).ToInteger();
            int packedNum = packInfo.GetValue("packed_num", 0).ToInteger();
            Q("#packed_goods_num").SetValue(packedNum);
            Q("#pack_goods_num").SetValue(packNum);
        }


        private void SelectThisRow(Element tr)
        {
            if (tr != null)
            {
                // Only one row of the table stays checked; the row is scrolled into view so the
                // scanned item is visible.
                Element table = tr.SelectParent("table");
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED, 0);
                    tr.ScrollToView(false);
                }
            }
        }


        private void changePackedNumAndColor(Element e, int changeNum)
        {
            // The colour comes from the row's num after the caller has already changed it. It is
            // cleared at 0, orange below expect_num, green at expect_num and red above it.
            // Example: expect 3 and num 2 gives orange.
            int inputNum = e.Field("num").IntegerValue;
            int expectNum = e.Field("expect_num").IntegerValue;
            int packedNum = Q("#packed_goods_num").GetValue().ToInteger();
            // The packed counter moves by changeNum (+1 for a scan, -1 in revert mode) and is not
            // recounted from the rows.
            Q("#packed_goods_num").SetValue(packedNum + changeNum);
            // With voice prompts on this plays the success clip; with them off it shows nothing,
            // because isShow is false.
            ShowSuccMsg(string.Empty, true, false);
            // Marks the row as scanned but not yet stocked in; CheckHasModify reads this mark
            // before letting a box be switched.
            e.SetData("changed", 1);
            if (inputNum == 0)
            {
                e.SetStyleAttr("background-color", string.Empty);
            }
            else if (inputNum < expectNum)
            {
                e.SetStyleAttr("background-color", "orange");
            }
            else if (inputNum == expectNum)
            {
                e.SetStyleAttr("background-color", "green");
            }
            else
            {
                e.SetStyleAttr("background-color", "red");
            }
        }

        /// <summary>
        /// Recounts both counters from all goods rows and recolours each row by the same rules as
        /// changePackedNumAndColor, except that 0 gives white. Example: rows 2/3 and 1/1 give
        /// packed 3 and total 4. The totals replace the counts loaded from the server.
        /// </summary>
        private void recalculationPackedNumAndColor()
        {
            Element goodsList = Q("#goods_list");
            int packedNumTotal = 0;
            int expectNumTotal = 0;
            foreach (Element tr in goodsList.Rows())
            {
                int inputNum = tr.Field("num").IntegerValue;
                int expectNum = tr.Field("expect_num").IntegerValue;
                packedNumTotal += inputNum;
                expectNumTotal += expectNum;
                if (inputNum == 0)
                {
                    tr.SetStyleAttr("background-color", "white");
                }
                else if (inputNum < expectNum)
                {
                    tr.SetStyleAttr("background-color", "orange");
                }
                else if (inputNum == expectNum)
                {
                    tr.SetStyleAttr("background-color", "green");
                }
                else
                {
                    tr.SetStyleAttr("background-color", "red");
                }
            }

            Q("#packed_goods_num").SetValue(packedNumTotal);
            Q("#pack_goods_num").SetValue(expectNumTotal);
        }

        /// <summary>
        /// True when the packed counter equals the total counter, both read from the page elements.
        /// </summary>
        private bool CheckIsAllPacked()
        {
            int packedNum = Q("#packed_goods_num").GetValue().ToInteger();
            int goodsNum = Q("#pack_goods_num").GetValue().ToInteger();
            if (goodsNum == packedNum)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works through the matching rows and changes at most one, since count set to 1 skips the
        /// rest. Revert mode takes one from the first row with num above 0. Otherwise one is added
        /// to the first row below expect_num, or to the first row in exception mode, where
        /// expect_num is no limit.
        /// </summary>
        private int editNum(List<Element> list, bool isError, bool isRevertScanMode, string searchValue)
        {
            int count = 0;
            list.ForEach(delegate (Element element)
            {
                if (count == 1)
                {
                    return;
                }
                if (isRevertScanMode)
                {
                    if (element.Field("num").DecimalValue > 0)
                    {
                        element.SetState(ElementState.STATE_CHECKED, 0);
                        element.Field("num").SetValue(element.Field("num").DecimalValue - 1);
                        changePackedNumAndColor(element, -1);
                        count = 1;
                        return;
                    }
                }
                else if (element.Field("num").DecimalValue < element.Field("expect_num").DecimalValue || isError)
                {
                    element.SetState(ElementState.STATE_CHECKED, 0);
                    element.Field("num").SetValue(element.Field("num").DecimalValue + 1);
                    changePackedNumAndColor(element, 1);
                    count = 1;
                    return;
                }
            });
            return count;
        }

        /// <summary>
        /// Returns true when it is fine to replace the goods list: no rows, no row marked changed,
        /// or the user agrees to discard. It returns false only when the user declines.
        /// </summary>
        private bool CheckHasModify()

        {
            bool hasModify = false;
            List<Element> tbodyList = Q("#goods_list").A(":root>tr:not(.header)");
            if (tbodyList.Count > 0)
            {
                tbodyList.ForEach(delegate (Element element)
                {
                    int changedEnum = element.GetData("changed", 0);
                    if (changedEnum == 1)
                    {
                        hasModify = true;
                    }

                });
                if (hasModify)
                {
                    if (Confirm("存在扫描后没有入库的数据，选择'是'将清空，是否继续?"))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        [MouseClick("#stock_pack_list > tr:not(.header)")]
        void OnClickStockPackList(Element tr)
        {

            // Yellow selection highlights left by an earlier click are made transparent again;
            // rows marked with background-color-flag keep their server colour.
            List<Element> tbodyList = Q("#stock_pack_list").A(":root>tr:not(.header)");
            tbodyList.ForEach(delegate (Element element)
            {
                //处理是否有颜色问题
                if (element.StyleAttr("background-color") == "#ffff00" && !element.AttrExists("background-color-flag"))
                {
                    element.SetStyleAttr("background-color", "transparent");
                }
            });

            // A null row comes from a scanned box number with no matching row; the input is
            // cleared for the next scan.
            if (tr == null)
            {
                ShowSuccMsg("请选择正确的箱号", false);
                searchValueElement.SetValue(null);
                return;
            }

            if (!tr.AttrExists("background-color-flag"))
            {
                tr.SetStyleAttr("background-color", "yellow");
            }

            

            
            string boxNo = tr.Field("box_no").StringValue;
            if(boxElement != null)
            {
                string preBoxNo = boxElement.Field("box_no").StringValue;
                // Clicking the box that is already open does nothing, so its scanned counts stay.
                if (preBoxNo.Equals(boxNo))
                {
                    return;
                }
            }
            // If the user keeps unsaved scans, the selection goes back to the previous box.
            if (!CheckHasModify())
            {
                tr.SetState(0, ElementState.STATE_CHECKED);
                if(boxElement != null)
                {
                    boxElement.SetState(ElementState.STATE_CHECKED, 0);
                }
                return;
            }
            // A new box starts a new stock-in, so the next check creates one instead of updating
            // the previous box's.
            stockinId = 0;

            refreshGoodsList(boxNo, true);
            
            Q("#search_goods").SetValue(SEARCH_BY_GOODS);
            searchValueElement.SetValue(null);
            tr.SetState(ElementState.STATE_CHECKED, 0);
            initPackAndPackedNum(boxNo);
            boxElement = tr;
        }

        /// <summary>
        /// Loads the goods rows of one box of the current return, colours each row from its data
        /// and fills its barcode data. It returns the row count, which callers use to tell when a
        /// box has nothing left.
        /// </summary>
        private int refreshGoodsList(string boxNo, bool isSetChanged = false)
        {
            Element goodsList = Q("#goods_list");
            goodsList.DbBind("wms.stockin.JitRefund.getDetailByJitRefundIdAndBoxNo", refundId, boxNo);
            foreach (Element tr in goodsList.Rows())
            {
                string trColor = tr.GetData("color", string.Empty);
                tr.SetStyleAttr("background-color", trColor);
                changedAuxUnit(tr);
            }

            if (isSetChanged)
            {
                // isSetChanged puts a changed attribute on every row.
                goodsList.ForEach(e => e.SetAttr("changed", "1"), ":root > tr:not(.header)");
            }

            return goodsList.RowCount();

        }


        /// <summary>
        /// With voice prompts on, a success plays the "s" clip and returns without showing text,
        /// while a failure plays "f" and then shows the text. With them off, the text shows for
        /// 1500 ms when isShow is true.
        /// </summary>
        private void ShowSuccMsg(String messge, bool isSuccess, bool isShow = true)
        {
            bool success = true;
            if (openVoicePrompt && audio != null)
            {

                if (!isSuccess)
                {
                    audio.Play("f");
                }
                else if (isSuccess == success)
                {
                    audio.Play("s");
                    return;
                }
            }
            if (isShow)
            {
                Q("#jit_refund_no_tip > div").SetValue(messge);
                Q("#jit_refund_no_tip").SetAttr("show", string.Empty);
                Window.SetTimeout(() => Q("#jit_refund_no_tip").RemoveAttr("show"), 1500);
            }
        }


        protected void changedAuxUnit(Element e)
        {
            //如果基本单位为“无”，则 不显示 售出单位
            string baseUnitName = e.Field("base_unit_name").StringValue;
            // A base unit named "无" disables the unit selector and fixes the ratio at 1.00.
            if (baseUnitName == "无")
            {
                e.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                e.Field("unit_ratio").SetValue("1.00");
            }
            // The row's barcode data, used by the scan lookup, is the barcode field, or the spec
            // number when barcode is null, or empty when both are null.
            string barcode = e.Field("barcode").StringValue;
            string specNo = e.Field("spec_no").StringValue;
            if (barcode != null)
            {
                e.SetData("barcode", barcode);
            }
            else if (specNo != null)
            {
                e.SetData("barcode", specNo);
            }
            else
            {
                e.SetData("barcode", string.Empty);
            }
        }
        /// <summary>
        /// Loads the return's goods without a box filter, clears the box selection and fills each
        /// row's barcode data the same way as changedAuxUnit.
        /// </summary>
        private void OnClickErrorStockIn()
        {
            Q("#stock_pack_list").UnselectAll();
            Q("#goods_list").DbBind("wms.stockin.JitRefund.getDetailByJitRefundAdapter", refundId);
            List<Element> goodsList = Q("#goods_list").A(":root>tr:not(.header)");
            goodsList.ForEach(delegate (Element element)
            {
                string barcode = element.Field("barcode").StringValue;
                string specNo = element.Field("spec_no").StringValue;
                if (barcode != null)
                {
                    element.SetData("barcode", barcode);
                }
                else if (specNo != null)
                {
                    element.SetData("barcode", specNo);
                }
                else
                {
                    element.SetData("barcode", string.Empty);
                }
            });
           
            searchValueElement.SetValue(null);
        }

        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element tr = e.SelectParent("tr");
            // The chosen unit's base ratio comes from the server; num2 becomes num divided by it.
            // Example: num 24 with ratio 12 gives num2 2, and the volume is aux_volume × 2.
            object findResult = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);
            decimal inputNum = tr.Field("num").DecimalValue;
            decimal auxInputNum = inputNum / findResult.ToDecimal(0);
            tr.Field("num2").SetValue(auxInputNum.ToGoodsTrimNum());
            tr.Field("unit_ratio").SetValue(findResult);
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue((tr.Field("aux_volume").DecimalValue * auxInputNum).ToAmount());
            }
        }

        [Click("#btn_check_in")]
        void OnClickBtnCheckin()
        {
            // Exception stock-in always starts a new stock-in rather than adding to the box's
            // pending one.
            if (Q("#search_goods").IntegerValue == SCAN_BY_ERROR)
            {
                stockinId = 0;
            }
            
            OnClickBtnCheckImpl(true);
        }

        [Click("#btn_check")]
        void ONClickBtnCheck()
        {
            // Exception goods can only be checked together with stock-in; a check on its own is
            // refused.
            if (Q("#search_goods").IntegerValue == SCAN_BY_ERROR)
            {
                Alert("请使用校验并入库功能!");
                return;
            }
            OnClickBtnCheckImpl(false);
        }


        [MouseClick("#stock_pack_list > tr:not(.header)")]
        void MouseClickBoxList(Element e)
        {
            string boxNo = e.Field("box_no").StringValue;
            OnClickStockPackList(e);
        }

        void OnClickBtnCheckImpl(bool isStockIn)
        {
            // Collects one completeness flag per row checked: true for a full row and false for a
            // short one; the box is painted green after stock-in only when no false was added.
            ISet<bool> allIn = new HashSet<bool>();
            // Nothing can be saved before a return is loaded; the prompt names the scan that loads
            // one in the current workflow.
            if (this.refundNo.Length == 0)
            {
                if (returnStockinScanType == SCAN_BY_REFUND_NO)
                {
                    ShowSuccMsg("请扫描退货单", false);
                }
                else if (returnStockinScanType == SCAN_BY_BOX_NO)
                {
                    ShowSuccMsg("请扫描箱号", false);
                }
                return;
            }
            List<Element> goodsList = Q("#goods_list").A(":root > tr:not(.header)");
            if (goodsList.Count <= 0)
            {
                ShowSuccMsg("请扫描选择箱子", false);
                return;
            }
            int searchGoods = Q("#search_goods").IntegerValue;
            bool isSpecEmpty = false;
            bool isCheckAllScan = true;
            // Outside exception mode, any row above expect_num stops the whole check. A short row
            // asks once whether to continue. Agreeing stops the prompt for later short rows, and
            // declining lets the check go on with the next short row prompting again.
            goodsList.ForEach(delegate (Element e)
            {
                if (isSpecEmpty)
                {
                    return;
                }
                int expectNum = e.Field("expect_num").IntegerValue;
                int inputNum = e.Field("num").IntegerValue;
                string goodsName = e.Field("goods_name").StringValue;
                string specNo = e.Field("spec_no").StringValue;
                if (searchGoods != SCAN_BY_ERROR)
                {
                    if (inputNum > expectNum)
                    {
                        ShowSuccMsg("商品 " + goodsName + "(" + specNo + ") 超过预期数量", false);
                        isSpecEmpty = true;
                    }
                    else if (expectNum > inputNum && isCheckAllScan)
                    {
                        allIn.Add(false);
                        if (Confirm("商品 " + goodsName + "(" + specNo + ")存在未扫描完货品，是否继续并不再提示当前未扫描完的其他货品?"))
                        {
                            isCheckAllScan = false;
                        }
                    }
                    else
                    {
                        allIn.Add(true);
                    }
                }
            });
            if (isSpecEmpty)
            {
                return;
            }
            Element select = Q("#stock_pack_list > tr:checked");
            // The checked box row names the box; with none checked the rows are filed under
            // "error".
            string boxNo = "error";
            if (select != null)
            {
                boxNo = select.Field("box_no").StringValue;
            }
            if (info.ContainsKey(boxNo))
            {
                info[boxNo] = goodsList;
            }
            else
            {
                info.Add(boxNo, goodsList);
            }
            List<Dictionary<string, object>> goodsData = new List<Dictionary<string, object>>();
            isSpecEmpty = true;
            // First check for this box: rows with num above 0, including their defect flag, become
            // a new stock-in. The box number is sent and checked only outside exception mode, and
            // the returned id is kept for later checks.
            if (this.stockinId == 0)
            {
                info[boxNo].ForEach(delegate (Element element)
                {
                    Dictionary<string, object> goodsInfo = element.Fields(true, "rec_id", "spec_id", "base_unit_id", "batch_id", "defect");
                    goodsInfo.Append(element.Fields(false, "expect_num", "num", "num2", "unit_id", "unit_ratio"));
                    if (goodsInfo.GetValue("num", 0).ToInteger() > 0)
                    {
                        goodsData.Add(goodsInfo);
                        isSpecEmpty = false;
                    }
                });
                // All rows at 0 means nothing was scanned, so no stock-in is created.
                if (isSpecEmpty)
                {
                    ShowSuccMsg("请先扫描货品", false);
                    return;
                }
                bool validateBoxNo = searchGoods != SCAN_BY_ERROR;
                Dictionary<string, object> inputStockin = new Dictionary<string, object>();
                inputStockin.Add("src_order_id", refundId);
                inputStockin.Add("src_order_no", refundNo);
                inputStockin.Add("warehouse_id", warehouseId);
                inputStockin.Add("box_no", validateBoxNo ? boxNo : String.Empty);
                stockinId = (int)DB.Call("wms.stockin.JitRefund.create", inputStockin, goodsData, null, null, 0,string.Empty,validateBoxNo);
                 
            }
            else
            {
                // Later checks update the same stock-in. Its number, warehouse, version, flag and
                // remark are read back first and sent with the new row quantities, and the
                // counters are then recounted from the rows.
                info[boxNo].ForEach(delegate (Element element)
                {
                    Dictionary<string, object> goodsInfo = element.Fields(true, "rec_id", "spec_id", "base_unit_id", "batch_id");
                    goodsInfo.Append(element.Fields(false, "expect_num", "num", "num2", "unit_id", "unit_ratio"));
                    if (goodsInfo.GetValue("num", 0).ToInteger() > 0)
                    {
                        goodsData.Add(goodsInfo);
                        isSpecEmpty = false;
                    }
                });
                if (isSpecEmpty)
                {
                    ShowSuccMsg("请先扫描货品", false);
                    return;
                }
                Dictionary<string, object> editStockinReturn = new Dictionary<string, object>();
                IDictionary<string, object> dicGetList = DB.Row("wms.stockin.JitRefund.get", stockinId);
                editStockinReturn.Add("stockin_id", stockinId);
                editStockinReturn.Add("stockin_no", dicGetList["stockin_no"]);
                editStockinReturn.Add("warehouse_id", dicGetList["warehouse_id"]);
                editStockinReturn.Add("src_order_id", refundId);
                editStockinReturn.Add("version_id", dicGetList["version_id"]);
                editStockinReturn.Add("flag_id", dicGetList["flag_id"]);
                editStockinReturn.Add("remark", dicGetList["remark"]);
                editStockinReturn.Add("box_no", boxNo);

                DB.Call("wms.stockin.JitRefund.smartUpdate", editStockinReturn, goodsData, false, true);
                recalculationPackedNumAndColor();
            }
            if (isStockIn)
            {
                
                // Painting green needs every checked row full, an open box and a real box number.
                if (!allIn.Contains(false) && boxElement != null && boxNo != "error")
                {

                    Element scanBoxElement = Q($"#stock_pack_list > tr[box_no={boxNo}]");
                    scanBoxElement.SetStyleAttr("background-color", "green");
                }
                List<int> condition = new List<int>();
                condition.Add(stockinId);
                // Submits the one stock-in; the last argument tells the server whether it is an
                // exception stock-in. Any returned errors appear in a list window, and stockinId
                // is kept so the next try updates the same stock-in.
                IList checkErrors = (IList)DB.Call("wms.stockin.JitRefund.submitAndCheck", condition, false, false, searchGoods == SCAN_BY_ERROR);
                if (checkErrors != null && checkErrors.Count > 0)
                {
                    ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "入库失败",
                        Key = "order_id",
                        Head = new TupleList
                        {
                            {"order_no", "入库单编号"},
                            {"error", "错误原因"}
                        },
                        Rows = checkErrors
                    });
                }
                else
                {
                    // On success stockinId returns to 0, so the next check creates a new stock-in.
                    stockinId = 0;
                    if (searchGoods == SCAN_BY_ERROR)
                    {
                        Alert("异常入库成功");
                        Q("#goods_list").ListViewClear();
                    }
                    else
                    {
                        if (returnStockinScanType == SCAN_BY_REFUND_NO)
                        {
                            // In the return-number workflow the user is offered the next box in
                            // the list; in the box workflow the same box is reloaded, and an empty
                            // reload clears the screen.
                            GoToNextBox(select, "校验并入库成功", true);
                        }
                        else
                        {
                            Alert("校验并入库成功");
                            tryRefreshGoodsList(boxNo);
                            recalculationPackedNumAndColor();
                        }
                    }
                }
            }
            else
            {
                if (returnStockinScanType == SCAN_BY_REFUND_NO)
                {
                    // A check without stock-in keeps stockinId, so the next check on this box
                    // updates it rather than creating another.
                    GoToNextBox(select, "校验成功", false);
                }
                else
                {
                    Alert("校验成功");
                    recalculationPackedNumAndColor();
                }
            }
        }

        private void GoToNextBox(Element box, string msg, bool isSubmit)
        {
            string boxNo = box.Field("box_no").StringValue;
            // Accepting opens the next sibling row and sets both selectors to goods scanning, with
            // the input focused. With no next row, a submitted box is reloaded and may clear the
            // screen if empty.
            if (Confirm(msg + ", 是否进入下一箱?"))
            {
                Element next = box.Next();
                if (next != null)
                {
                    box.SetState(0, ElementState.STATE_CHECKED);
                    OnClickStockPackList(next);
                    Q("#search_type").SetValue(SEARCH_BY_GOODS);
                    Q("#search_goods").SetValue(SEARCH_BY_GOODS);
                    searchValueElement.SetValue(null).SetState(ElementState.STATE_FOCUS, 0);
                }
                else
                {
                    Alert("已是最后一箱!");

                    if (isSubmit)
                    {
                        tryRefreshGoodsList(boxNo);
                    }
                    recalculationPackedNumAndColor();
                }
            }
            else
            {
                if (isSubmit)
                {
                    // Staying on the box after a submit reloads it. An empty result resets
                    // stockinId, checks the open box again and sets the selector to value 1, which
                    // is box scanning; otherwise goods scanning goes on.
                    int rowNum = refreshGoodsList(boxNo);
                    if (rowNum <= 0)
                    {
                        stockinId = 0;
                        if(boxElement != null)
                        {
                            boxElement.SetState(ElementState.STATE_CHECKED, 0);
                        }
                        Q("#search_type").SetValue(SEARCH_BY_GOODS);
                        Q("#search_goods").SetValue(SEARCH_BY_REFUND_NO);
                    }
                    else
                    {
                        Q("#search_type").SetValue(SEARCH_BY_GOODS);
                        Q("#search_goods").SetValue(SEARCH_BY_GOODS);
                    }
                    searchValueElement.SetValue(null).SetState(ElementState.STATE_FOCUS, 0);
                }
                recalculationPackedNumAndColor();
            }
        }

        private void tryRefreshGoodsList (string boxNo)
        {
            // Reloads the box. With no rows left everything is cleared, and the return-number
            // workflow goes back to return-number search.
            int rowCount = refreshGoodsList(boxNo);
            if (rowCount <= 0)
            {
                clearAll();
                if (returnStockinScanType == SCAN_BY_REFUND_NO)
                {
                    Q("#search_type").SetValue(SEARCH_BY_REFUND_NO);
                }
                searchValueElement.SetState(ElementState.STATE_FOCUS, 0);
            }
        }

        [GotFocus("[field='num']")]
        protected void OnEditNumFocus (Element e)
        {
            localNum = e.Field("num").IntegerValue;
        }

        [LostFocus("[field='num']")]
        protected void OnEditNumChange(Element e)
        {

            // The row's num2 and volume are updated first, then the totals and the over-quantity
            // mark are checked.
            EditNumChange(e);
            checkStockinNum(e.SelectParent("tr"), true, true);
        }

        protected void EditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // A num cell marked invalid is skipped, so num2 and volume keep their last values.
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            decimal inputNum = tr.Field("num").DecimalValue;
            Element expectNumEle = tr.Field("expect_num");
            if (expectNumEle != null)
            {
                decimal expectNum = expectNumEle.DecimalValue;
                // is_enough is set once num reaches expect_num; it is never removed here.
                if (expectNum <= inputNum)
                {
                    tr.SetAttr("is_enough", string.Empty);
                }
            }
            // num2 is num divided by unit_ratio. For example, 24 with a ratio of 12 gives 2. The
            // volume is aux_volume × num / ratio. A ratio of 0 is read as 1.
            decimal ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }
            tr.Field("num2").SetValue((inputNum / ratio).ToGoodsTrimNum());
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue((tr.Field("aux_volume").DecimalValue * inputNum / ratio).ToAmount());
            }
        }


        protected void checkStockinNum (Element tr, bool isAlert, bool isUpdate)
        {
            int localInputNum = localNum;

            Console.Write(localInputNum);
            
            decimal inputNum = tr.Field("num").DecimalValue;
            decimal expectNum = tr.Field("expect_num").DecimalValue;
            recalculationPackedNumAndColor();

            // An expect_num of 0 is treated as no limit, so such rows are never marked is_more.
            // Otherwise a num above expect_num sets is_more and warns that the return quantity is
            // exceeded.
            if (expectNum == 0 || inputNum <= expectNum)
            {
                tr.RemoveAttr("is_more", isUpdate);
            }
            else
            {
                tr.SetAttr("is_more", isUpdate);

                ShowSuccMsg("超出退货量", false);
            }
        }
        [LostFocus("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {

            EditAuxNumChange(e);
            checkStockinNum(e.SelectParent("tr"), true, true);
        }

        /// <summary>
        /// Reverse of EditNumChange: num is num2 times the ratio, with 0 read as 1. Example: num2 2
        /// with ratio 12 gives num 24, and the volume is aux_volume × 2.
        /// </summary>
        protected void EditAuxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }

            decimal ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }

            decimal auxInputNum = tr.Field("num2").DecimalValue;
            decimal inputNum = auxInputNum * ratio;
            tr.Field("num").SetValue(inputNum.ToGoodsNum());
            Element expectNumEle = tr.Field("expect_num");
            if (expectNumEle != null)
            {
                decimal expectNum = expectNumEle.DecimalValue;
                if (expectNum <= inputNum)
                {
                    tr.SetAttr("is_enough", string.Empty);
                }
            }
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue((tr.Field("aux_volume").DecimalValue * auxInputNum).ToAmount());
            }
        }

        [GotFocus("#goods_list [delay_fill]")]
        [UpdatePopupUI("#goods_list [delay_fill]")]
        protected void OnLoadAuxUnit(Element e)
        {
            // The unit list in a row fills only when it gets focus or opens, using the row's base
            // unit id, which defaults to 0.
            int baseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);

            e.FillDelay(baseUnitId);
        }


        /// <summary>
        /// Resets the return, stock-in and open box and empties both lists and counters. The inputs
        /// shown are restored to the configured workflow, and the selector is set to value 1, which
        /// is box scanning.
        /// </summary>
        private void clearAll()
        {
            refundId = 0;
            refundNo = string.Empty;
            stockinId = 0;
            warehouseId = string.Empty;
            if (boxElement != null)
            {
                boxElement.SetState(ElementState.STATE_CHECKED, 0);
            }
            boxElement = null;
            Q("#stock_pack_list").ListViewClear();
            Q("#goods_list").ListViewClear();
            if (returnStockinScanType == SCAN_BY_REFUND_NO)
            {
                Q("#search_goods").SetStyleAttr("display", "none");
                Q("#refund_no").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#search_goods").SetStyleAttr("display", "block");
                Q("#refund_no").SetStyleAttr("display", "none");
            }
            searchValueElement.SetValue(null);
            Q("#search_goods").SetValue(SEARCH_BY_REFUND_NO);
            Q("[field='refund_no']").SetValue(null);
            Q("#packed_goods_num").SetValue(0);
            Q("#pack_goods_num").SetValue(0);
            info.Clear();
        }
        
        [Click("#btn_print")]
        void OnClickPrintTradeAll()
        {
            // Prints from the goods rows, with "num" given as the field name to print by.
            OnParentClickPrintTradeAll(goodsDetailList, "num");
        }

        /// <summary>
        /// Builds one print record from a goods row. A non-empty barcode argument replaces the
        /// row's barcode, refund_num is the expected quantity and stockin_num is the scanned
        /// quantity.
        /// </summary>
        public override IList getPrintData(Element tempChild, string barcode)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("spec_no", tempChild.Field("spec_no").StringValue);
            dic.Add("goods_name", tempChild.Field("goods_name").StringValue);
            dic.Add("short_name", tempChild.Field("short_name").StringValue);
            dic.Add("spec_name", tempChild.Field("spec_name").StringValue);
            dic.Add("spec_code", tempChild.Field("spec_code").StringValue);
            dic.Add("goods_no", tempChild.Field("goods_no").StringValue);
            if (string.IsNullOrEmpty(barcode))
            {
                dic.Add("barcode", tempChild.Field("barcode").StringValue);
            }
            else
            {
                dic.Add("barcode", barcode);
            }

            dic.Add("refund_num", tempChild.Field("expect_num").StringValue);
            dic.Add("stockin_num", tempChild.Field("num").StringValue);
            list.Add(dic);
            return list;
        }
    }
}
