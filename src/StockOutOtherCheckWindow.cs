/*
 * Runs a scan-driven check of an "other" stockout order. The first scan in the input box loads an
 * order and its detail rows. Later scans add counted quantities to the matching goods rows until
 * each row's checked count equals its ordered count. controlList decides whether the next scan is
 * read as an order number or a goods code, and it flips after each successful step. Row status,
 * totals, sounds and optional row reordering are refreshed after every change. Once all rows
 * match, SubmitExamine sends the counts and clears stockoutId, keeping prevStockoutId for
 * printing.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/stock_out_other_check.html", Title = "其它出库验货", Width = 1024, Height = 768, Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    class StockOutOtherCheckWindow : BaseWindow<object>
    {
        /// <summary>
        /// Id of the order being checked. 0 means none is loaded, and ScanGoods, OnClickHang,
        /// SubmitExamine and PrintStockOrder all test for that.
        /// </summary>
        private int stockoutId;
        /// <summary>
        /// Id of the last submitted order. It survives the reset of stockoutId, so the print button
        /// still has an order to print after submission.
        /// </summary>
        private int prevStockoutId;
        private int warehouseId;
        /// <summary>
        /// When true, goods scans skip the per-order lookup and always go through StockGoodsFacade
        /// with auto-select passed as false.
        /// </summary>
        private bool forbidAutoSelectGoods;
        private bool autoSelectOneGoods;
        /// <summary>
        /// Sound player loaded in OnLoad and closed in OnUnload. Every Play call first checks
        /// openVoicePrompt and that this is not null.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// When true, RefreshRowColor moves passed and over-counted rows to other positions in the
        /// goods list.
        /// </summary>
        private bool openGoodsSequence;
        private bool openVoicePrompt;
        /// <summary>
        /// When true, ScanGoods clears the disabled state of the scanned row's check_num edit after
        /// each scan, so the count can then be typed by hand.
        /// </summary>
        private bool autoEditable;
        /// <summary>
        /// When true, ShowErrorMsg writes errors only to the tip line and never pops up an alert.
        /// </summary>
        private bool isExamAlert;
        /// <summary>
        /// Set from the loaded order. While true, every goods scan is refused.
        /// </summary>
        private bool haveSnGoods;
        private int curSpecId = 0;
        /// <summary>
        /// Number of orders submitted in this window, shown in #txt_tradecount and reset by the
        /// clear-zero button.
        /// </summary>
        private int tradeCount = 0;
        private Element controlList;
        /// <summary>
        /// Values stored in controlList to choose how the scan box is read: 1 for an order or
        /// logistics number, 2 for a goods code.
        /// </summary>
        private const int CONTROL_LIST_STOCKOUT_ORDER = 1;
        private const int CONTROL_LIST_GOODS = 2;
        /// <summary>
        /// scan_type values kept on each row and sent to the server: 1 when the count came from
        /// scanning, 2 when it was set by hand (edit, checkbox or forced modify).
        /// </summary>
        private const int SCAN_TYPE_SCAN = 1;
        private const int SCAN_TYPE_MAN = 2;
        private Dictionary<string, string> goodsCustHeaders;

        public StockOutOtherCheckWindow()
        {
        }

        protected override void OnLoad()
        {
            // Without the right, the local option is forced to false, so LoadLocalConfiguration
            // puts the matching attribute on body.
            if (!ModelUtils.HasRight("stock_otherout_check_checkbox", true))
            {
                LDB.Cfg.Set("stock_otherout_exam_nocheck", false);
            }
            if (!ModelUtils.HasRight("stock_otherout_check_show_barcode", true))
            {
                LDB.Cfg.Set("stock_otherout_exam_nobarcode", false);
            }
            // Goods property headers are loaded first, and the spec property headers are then
            // added to the same dictionary.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p");
            controlList = Q("#control_list");
            // Four shared options are read in one batch. A missing key counts as false.
            var cfgValues = DB.Cfg.GetBatch(new[] { "stockout_examine_barcode_forbid_auto_select_goods", "stockout_examine_checknum_editable", "stockout_examine_alert", "stockout_examine_barcode_auto_select_one_goods" });
            this.forbidAutoSelectGoods = cfgValues.GetValue("stockout_examine_barcode_forbid_auto_select_goods", false).ToBool();
            this.autoSelectOneGoods = cfgValues.GetValue("stockout_examine_barcode_auto_select_one_goods", false).ToBool();
            this.autoEditable = cfgValues.GetValue("stockout_examine_checknum_editable", false).ToBool();
            this.isExamAlert = cfgValues.GetValue("stockout_examine_alert", false).ToBool();
            LoadLocalConfiguration();
            // The detail query name attached here is the same one passed when each row is bound in
            // ScanTradeNo.
            Q("#goods_list").Xcall("attach", "wms.stockout.Base.getStockOutDetailForExamine");
            audio = ControlUtils.LoadStdWave(this, "sfn");
            // Puts the scan box in focus 10 ms after load.
            SetTimeout(() => Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS), 10);
        }

        /// <summary>
        /// Reads display options from LDB. For each of the five flags that is false, an empty
        /// attribute of the same name is set on body; a true flag leaves the attribute off. It also
        /// loads the voice and sequence flags, and removes the save button's accesskey when the
        /// close option is on.
        /// </summary>
        private void LoadLocalConfiguration()
        {
            string[] propStrings = new string[] { "nowarehouse", "nocheck", "nopic", "nobarcode", "nologisticsinfo" };
            Element body = Q("body");
            foreach (var item in propStrings)
            {
                if (!LDB.Cfg.Get("stock_otherout_exam_" + item, false))
                {
                    body.SetAttr(item, string.Empty);
                }
            }
            openVoicePrompt = LDB.Cfg.Get("stock_otherout_open_voice_prompt", false);
            openGoodsSequence = LDB.Cfg.Get("stock_otherout_open_goods_sequence", false);
            bool close_accesskey = LDB.Cfg.Get("stock_otherout_close_accesskey", false);
            if (close_accesskey)
            {
                Q("#btn_save").RemoveAttr("accesskey");
            }
        }

        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
        }

        /// <summary>
        /// Handles every element that carries lp_key. A name with the stock_otherout_exam_ prefix
        /// maps to a body attribute in the same way LoadLocalConfiguration does: lp_key
        /// "stock_otherout_exam_nopic" checked removes "nopic", and unchecked adds it. The other
        /// names update flags used by later scans, or the save button's accesskey.
        /// </summary>
        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            string name = e.Attr("lp_key");
            if (name.StartsWith("stock_otherout_exam_"))
            {
                name = name.Substring("stock_otherout_exam_".Length);
                if (e.BoolValue)
                {
                    Q("body").RemoveAttr(name);
                }
                else
                {
                    Q("body").SetAttr(name, string.Empty);
                }
            }
            else if (name == "stock_otherout_open_goods_sequence")
            {
                openGoodsSequence = e.BoolValue;
            }
            else if (name == "stock_otherout_open_voice_prompt")
            {
                openVoicePrompt = e.BoolValue;
            }
            else if (name == "stock_otherout_close_accesskey")
            {
                if (e.BoolValue)
                {
                    Q("#btn_save").RemoveAttr("accesskey");
                }
                else
                {
                    // Unchecking the option restores "!SPACE" as the save accesskey.
                    Q("#btn_save").SetAttr("accesskey", "!SPACE");
                }
            }
        }

        /// <summary>
        /// Loads an order by logistics or stockout number and fills the header and goods rows. It
        /// returns true only when the order was found, is not already checked, has no
        /// serial-managed goods and is not already complete. If every row already matches,
        /// CheckIfExamineComplete submits it at once and false is returned, so the scan box stays
        /// in order mode.
        /// </summary>
        private bool ScanTradeNo(string logisticsOrStockoutNo)
        {
            if (string.IsNullOrEmpty(logisticsOrStockoutNo))
            {
                ShowErrorMsg("输入不能为空", false, CONTROL_LIST_STOCKOUT_ORDER);
                return false;
            }
            IDictionary<string, object> data;
            int goodsNum = 0;
            try
            {
                data = (IDictionary<string, object>)DB.Call("wms.stockout.Base.getStockOutAndDetailForExamine", logisticsOrStockoutNo);
            }
            catch (Exception err)
            {
                ShowErrorMsg(err.Message, false, CONTROL_LIST_STOCKOUT_ORDER);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return false;
            }
            // The list is rebuilt from "details" on every order scan, so rows from a previous
            // order never stay.
            System.Collections.IList details = (System.Collections.IList)data["details"];
            // stockoutId is set before the status checks and reset to 0 below if the order can't
            // be checked, so later goods scans are refused.
            stockoutId = (int)data["stockout_id"];
            warehouseId = (int)data["warehouse_id"];
            Q("#sales_trade_base_info").Bind(data);
            Element goodsList = Q("#goods_list");
            goodsList.ListViewClear();
            foreach (IDictionary<string, object> goods in details)
            {
                Q("#goods_list_temp>tr").Clone().AppendTo(goodsList).Bind(goods, "rec_id", "wms.stockout.Base.getStockOutDetailForExamine");
            }
            int totalNum = 0, totalCheckNum = 0;
            // Totals both columns, and marks rows already fully counted as pass. Example: rows 3/3
            // and 5/2 give 8 ordered and 5 scanned, with only the first row passed. Every
            // check_num edit is disabled, so counts change only through scans, the checkbox or
            // forced modify.
            foreach (Element tr in goodsList.Rows())
            {
                int qty = tr.Field("num").IntegerValue;
                int checkNum = tr.Field("check_num").IntegerValue;
                totalNum += qty;
                totalCheckNum += checkNum;
                if (qty == checkNum)
                {
                    tr.SetAttr("status", "pass");
                    tr.SetAttr("pass", 1);
                }
                tr.Field("check_num").SetState(ElementState.STATE_DISABLED);
            }
            Q("#txt_goodscount").SetValue(totalNum.ToString());
            Q("#txt_scan_goodscount").SetValue(totalCheckNum.ToString());
            int consign_status = (int)data["consign_status"];
            // Bit 0 of consign_status marks the order as already checked.
            if ((consign_status & 0x1) > 0)
            {
                stockoutId = 0;
                ShowErrorMsg("出库单已验货", false, CONTROL_LIST_STOCKOUT_ORDER);
                return false;
            }
            haveSnGoods = (bool)data["haveSnGoods"];
            if (haveSnGoods)
            {
                stockoutId = 0;
                ShowErrorMsg("包含启用序列号的货品，不可在此验货", false, CONTROL_LIST_STOCKOUT_ORDER);
                return false;
            }
            //结单时自动保存
            if (CheckIfExamineComplete(true))
            {
                return false;
            }
            if (goodsNum > 0)
            {
                ScanGoods(logisticsOrStockoutNo);
            }
            return true;
        }

        /// <summary>
        /// Resolves a scanned code to a spec id and quantity, then adds that quantity to the
        /// matching row. It returns true only when this scan makes every row match, in which case
        /// CheckIfExamineComplete has already submitted the order.
        /// </summary>
        private bool ScanGoods(string scanNo)
        {
            if (string.IsNullOrEmpty(scanNo))
            {
                ShowErrorMsg("扫描码不能为空", false, CONTROL_LIST_GOODS);
                return false;
            }
            if (stockoutId == 0)
            {
                ShowErrorMsg("请先扫描订单", false, CONTROL_LIST_STOCKOUT_ORDER);
                return false;
            }
            if (haveSnGoods)
            {
                ShowErrorMsg("包含启用序列号的货品，不可在此验货", false, CONTROL_LIST_STOCKOUT_ORDER);
                return false;
            }

            StockGoodsBriefInfo goods;
            try
            {
                // The per-order lookup is tried first, and a single hit is used directly.
                // Otherwise StockGoodsFacade resolves the code, given the spec ids of rows not yet
                // full so those are matched first.
                if (!forbidAutoSelectGoods)
                {
                    var resultCursor = DB.Rows("wms.stockout.Base.scanGoodsForOtherStock", stockoutId, scanNo);
                    if (resultCursor.Count == 1)
                    {
                        var result = resultCursor.CurrentRow;
                        goods = new StockGoodsBriefInfo
                        {
                            TargetId = result["target_id"].ToInteger(),
                            TargetNum = result["target_num"].ToInteger()
                        };
                    }
                    else
                    {
                        List<int> sortSpecIdList = new List<int>();
                        // 优先匹配未验货完成的货品
                        foreach (Element element in Q("#goods_list").Rows())
                        {
                            int number = element.Field("num").IntegerValue;
                            int currCheckNum = element.Field("check_num").IntegerValue;
                            if (currCheckNum < number)
                            {
                                sortSpecIdList.Add(element.GetData("spec_id", 0));
                            }
                        }
                        // autoSelectOneGoods takes effect only on this path. When
                        // forbidAutoSelectGoods is on, false is always passed instead.
                        goods = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, sortSpecIdList, autoSelectOneGoods);
                    }
                }
                else
                {
                    List<int> sortSpecIdList = new List<int>();
                    // 优先匹配未验货完成的货品
                    foreach (Element element in Q("#goods_list").Rows())
                    {
                        int number = element.Field("num").IntegerValue;
                        int currCheckNum = element.Field("check_num").IntegerValue;
                        if (currCheckNum < number)
                        {
                            sortSpecIdList.Add(element.GetData("spec_id", 0));
                        }
                    }
                    goods = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, sortSpecIdList, false);
                }
            }
            catch (DbException err)
            {
                ShowErrorMsg(err.ToString(), false, CONTROL_LIST_GOODS);
                return false;
            }
            // A null result means the code matched no goods, which differs from a goods that isn't
            // in this order (handled below).
            if (goods == null)
            {
                ShowErrorMsg("该输入码: " + scanNo + " 不存在!", false, CONTROL_LIST_GOODS);
                return false;
            }
            Q("#error_tip").SetValue(string.Empty);
            // Rows are found by their data-spec_id. No row means the order doesn't contain the
            // scanned goods.
            Element tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", goods.TargetId));
            if (tr == null)
            {
                tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", goods.TargetId));
                if (tr == null)
                {
                    ShowErrorMsg("不包含该货品!", false, CONTROL_LIST_GOODS);
                    return false;
                }
            }
            tr.ScrollToView(false, false);
            if (goods.TargetId != curSpecId)
            {
                curSpecId = goods.TargetId;
            }            
            Element inputElement = tr.Q("td>edit[field='check_num']");
            int checkNum = inputElement.IntegerValue;
            int qty = tr.Field("num").IntegerValue;
            int scanNum = goods.TargetNum;
            // The quantity goes to this row when it fits. If not, chooseOtherSpec tries another
            // row of the same spec, and only if that also fails is it added here anyway. Example:
            // row num 5 with check 4 and a scan of 2 gives 6 > 5. With no other row that has room,
            // the row becomes 6 and RefreshRowColor marks it fail.
            if (checkNum + scanNum <= qty || checkNum + scanNum > qty && !chooseOtherSpec(goods.TargetId, scanNum))
            {
                inputElement.SetValue(checkNum + scanNum);
            }

            if (autoEditable)
            {
                inputElement.SetState(0, ElementState.STATE_DISABLED);
            }
            // RefreshRowColor may move tr when openGoodsSequence is on, so it runs before the
            // totals and the completion check.
            RefreshRowColor(tr);
            RefreshGoodsCount();
            return CheckIfExamineComplete(true);
        }

        /// <summary>
        /// Adds scanNum to the first non-deleted row of this spec that can take it without going over.
        /// It returns false when no row has room.
        /// </summary>
        private bool chooseOtherSpec(int specId, int scanNum)
        {
            bool hasSpec = false;
            // The selector skips header rows and rows with a deleted attribute. The walk stops at
            // the first row with room, so at most one row receives the quantity.
            Q("#goods_list").ForEach(element =>
            {
                if (element.GetData("spec_id", 0) == specId)
                {
                    int _num = element.Field("num").IntegerValue;
                    int _checkNum = element.Field("check_num").IntegerValue;
                    if (_checkNum + scanNum <= _num)
                    {
                        element.Q("td > edit[field='check_num']").SetValue(_checkNum + scanNum);
                        RefreshRowColor(element);
                        //返回真退出委托方法
                        hasSpec = true;
                        return true;
                    }
                }
                return false;
            }, ":root > tr:not([deleted]):not(.header)");
            return hasSpec;
        }

        /// <summary>
        /// Recomputes only the scanned total, as the sum of check_num over all non-header rows. The
        /// ordered total set in ScanTradeNo is left as is.
        /// </summary>
        private void RefreshGoodsCount()
        {
            int totalNum = 0;
            ForEach(element=>
            {
                int checkNum = element.Field("check_num").IntegerValue;
                totalNum += checkNum;
            }, "#goods_list>tr:not(.header)");
            Q("#txt_scan_goodscount").SetValue(totalNum.ToString());
        }
        /// <summary>
        /// 判断是否验货完成
        /// </summary>
        /// <param name="autoSubmit">当验货结束时，是否自动提交</param>
        /// <returns>true表示已经验货完成</returns>
        private bool CheckIfExamineComplete(bool autoSubmit)
        {
            // Stays true when the list has no rows. Any single row where num differs from
            // check_num (over or under) makes it false and stops the walk.
            bool bCheck = true;
            Element goodsList = Q("#goods_list");
            goodsList.ForEach(element =>
            {
                int qty = element.Field("num").IntegerValue;
                int checkNum = element.Field("check_num").IntegerValue;
                if (qty != checkNum)
                {
                    bCheck = false;
                    return true;
                }
                return false;
            }, "tr:not(.header)");
            //验货完成，且要求自动提交
            if (bCheck && autoSubmit)
            {
                SubmitExamine();
            }
            return bCheck;
        }

        /// <summary>
        /// Compares num with check_num. Equal sets status pass, lower sets examining, and higher
        /// sets fail and shows an error. The pass attribute, 1 or 0, is what the sequence
        /// reordering looks for.
        /// </summary>
        private void RefreshRowColor(Element tr)
        {
            int number = tr.Field("num").IntegerValue;
            int checkNum = tr.Field("check_num").IntegerValue;
            if (number == checkNum)
            {
                tr.SetAttr("status", "pass");
                if (openGoodsSequence)
                {
                    // The passed row is inserted at the 1-based position of the first row already
                    // marked pass, or at ChildrenCount when none is. Example: with rows A,
                    // B(pass), C, a newly passed row goes to position 2. Passed rows therefore
                    // collect in one block.
                    int index = 0, passIndex = 0;
                    foreach (Element to in Q("#goods_list").Rows())
                    {
                        index++;
                        if (to.AttrInt("pass", 0) == 1)
                        {
                            passIndex = index;
                            break;
                        }
                    }
                    Q("#goods_list").Insert(tr, passIndex != 0 ? passIndex : Q("#goods_list").ChildrenCount);
                }
                // pass is set after the move, so the search above finds only rows that passed
                // earlier.
                tr.SetAttr("pass", 1);
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("n");
                }
                return;
            }
            if (number > checkNum)
            {
                tr.SetAttr("status", "examining");
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("n");
                }
                return;
            }
            tr.SetAttr("status", "fail");
            if (openGoodsSequence)
            {
                // An over-counted row is moved to position 1 so it shows near the top.
                Q("#goods_list").Insert(tr, 1);
            }
            tr.SetAttr("pass", 0);
            if (openVoicePrompt && audio != null)
            {
                audio.Play("f");
            }
            ShowErrorMsg(string.Concat(new object[]{"商家编码：",tr.Field("spec_no").StringValue," 条码：",tr.Field("barcode").StringValue, "校验量超过货品实际数量!"}), false, CONTROL_LIST_GOODS);
        }

        [EditValueChanged("[field='check_num']")]
        private void OnEditCheckNumChange(Element e)
        {
            // oldval holds the last text handled, so a repeated event with unchanged text does
            // nothing. The first change, when oldval is still null, is always processed.
            string oldText = e.Attr("oldval");
            string newText = e.StringValue;
            if (oldText != null && oldText == newText)
            {
                return;
            }
            e.SetAttr("oldval", newText);
            Element tr = e.SelectParent("tr");
            // Any hand edit marks the row as manual, and that value is sent on hang and submit.
            tr.SetData("scan_type", SCAN_TYPE_MAN);
            RefreshRowColor(tr);
            RefreshGoodsCount();
            e.SetState(ElementState.STATE_FOCUS);
        }

        [Command("#mnu_goods_modify")]
        private void OnForceModifyCheckNum(Element e)
        {
            // Acts on the checked row only. It clears the disabled state of that row's check_num
            // edit unless the row is serial-managed or already has is_checked, which SubmitExamine
            // sets on submitted rows.
            var tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            if (tr.GetData("sn_type", 0)!=0)
            {
                Alert("开启序列号管理货品不可强制修改校验量");
                return;
            }
            if (!tr.AttrExists("is_checked"))
            {
                tr.Field("check_num").SetState(0, ElementState.STATE_DISABLED);
                tr.SetData("scan_type", SCAN_TYPE_MAN);
            }
        }

        [ButtonStateChanged("[field='is_checked']")]
        private void OnBtnStateChange(Element e)
        {
            // Checking the box sets check_num to num, and unchecking sets it to 0. The change is
            // marked manual and may finish and submit the order. On a serial-managed row the box
            // is reset to false instead.
            bool bCheck = e.BoolValue;
            Element tr = e.SelectParent("tr");
            if (tr.GetData("sn_type", 0) > 0)
            {
                ShowErrorMsg(string.Concat(new object[]{"商家编码：", tr.Field("spec_no").Value," 条码：", tr.Field("barcode").Value, "使用序列号,禁止勾选验货" }), false, CONTROL_LIST_GOODS);
                e.SetValue(false);
                return;
            }
            if (bCheck)
            {
                tr.Field("check_num").SetValue(tr.Field("num").Value);
            }
            else
            {
                tr.Field("check_num").SetValue(0);
            }
            tr.SetData("scan_type", SCAN_TYPE_MAN);
            RefreshRowColor(tr);
            RefreshGoodsCount();
            CheckIfExamineComplete(true);
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Submission itself happens inside CheckIfExamineComplete(true). The button only
            // alerts and refocuses when some row still differs.
            if (!CheckIfExamineComplete(true))
            {
                Alert("请确认出库数量正确!");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
        }

        [Click("#btn_hang")]
        private void OnClickHang()
        {
            // Hang runs only while the order is incomplete; a complete order is left alone,
            // because autoSubmit is false here.
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, CONTROL_LIST_STOCKOUT_ORDER);
                return;
            }
            if (!CheckIfExamineComplete(false))
            {
                List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
                int specNum = 0, checkNum = 0;
                // Only rows whose count already matches are sent, as spec_id and scan_type. A
                // serial-managed row throws AlertException, which aborts before the database call.
                ForEach(element =>
                {
                    if (element.GetData("sn_type", 0) != 0)
                    {
                        throw new AlertException("包含序列号管理货品，无法挂起");
                    }
                    int specId = element.GetData("spec_id",0);
                    int scanType=element.GetData("scan_type",0);
                    specNum = element.Field("num").IntegerValue;
                    checkNum = element.Field("check_num").IntegerValue;
                    if (specNum == checkNum)
                    {
                       Dictionary<string, object> goods = new Dictionary<string, object>
                        {
                            { "spec_id", specId },
                            { "scan_type", scanType }
                        };
                        detailList.Add(goods);
                    }
                }, "#goods_list>tr:not(.header)");
                DB.Call("wms.stockout.Base.examineOtherHang",stockoutId,detailList);
                // After hanging, the window returns to order mode and clears the order, the rows
                // and the header fields.
                controlList.SetValue(CONTROL_LIST_STOCKOUT_ORDER);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                stockoutId = 0;
                prevStockoutId = 0;
                warehouseId = 0;
                Q("#goods_list").ListViewClear();
                Q("#sales_trade_base_info").ForEach(e => e.SetValue(string.Empty), "edit[field]");
            }
        }

        /// <summary>
        /// Sends one entry per row with spec_id, num taken from check_num, and scan_type, where 0
        /// becomes 1. On a database error it shows the message with type 0, so controlList stays as
        /// it is and the order can be retried. On success it clears or locks the rows, optionally
        /// prints, and resets the order state.
        /// </summary>
        private void SubmitExamine()
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, CONTROL_LIST_STOCKOUT_ORDER);
                return;
            }
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            foreach (Element tr in Q("#goods_list").Rows())
            {
                int specId = tr.GetData("spec_id",0);
                int scanType = tr.GetData("scan_type",0);
                if (scanType == 0)
                {
                    scanType = SCAN_TYPE_SCAN;
                }
                int checkNum = tr.Field("check_num").IntegerValue;
                Dictionary<string, object> goods = new Dictionary<string, object>
                {
                    { "spec_id", specId },
                    { "num", checkNum },
                    { "scan_type", scanType }
                };
                detailList.Add(goods);
            }
            try
            {
                DB.Call("wms.stockout.Base.examineOther", stockoutId, detailList);
            }
            catch (DbException err)
            {
                ShowErrorMsg(err.ToString(), false, 0);
                return;
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }
            bool isOpenGoodsListClear = LDB.Cfg.Get("stock_otherout_open_goods_list_clear", false);
            if (isOpenGoodsListClear)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                ForEach(e =>
                {
                    // Rows kept on screen are disabled and given is_checked, which stops forced
                    // modification in OnForceModifyCheckNum.
                    e.SetState(ElementState.STATE_DISABLED).SetAttr("is_checked", string.Empty);
                }, "#goods_list >tr:not(.header)");
            }
            ShowErrorMsg("验货完成", true, CONTROL_LIST_STOCKOUT_ORDER);
            if (Q("#open_examine_print").BoolValue)
            {
                // Runs while stockoutId is still set, so it prints the order just submitted.
                PrintStockOrder(false);
            }
            // With stockoutId at 0, goods scans are refused until a new order is scanned.
            // prevStockoutId lets the print button reprint this order.
            prevStockoutId = stockoutId;
            stockoutId = 0;
            warehouseId = 0;
            Q("#txt_scan_goodscount").SetValue(0);
            ++tradeCount;
            Q("#txt_tradecount").SetValue(tradeCount.ToString());
        }

        [Click("#btn_clear_zero")]
        private void OnclickClearZero()
        {
            Q("#txt_tradecount").SetValue(0);
            tradeCount = 0;
        }

        [Click("#btn_print")]
        private void OnClickPrint()
        {
            this.PrintStockOrder(true);
        }

        /// <summary>
        /// Prints the current order, or the last submitted one when none is loaded. #src_order_type
        /// picks the template and the print-data query. Each callback passes a field mask built
        /// from the chosen template, with sortType fixed at 0. A print log entry is written only
        /// when PrintHelper.Print returns true.
        /// </summary>
        private void PrintStockOrder(bool force, bool slient = false)
        {
            if (stockoutId == 0 && prevStockoutId == 0)
            {
                Alert("请扫描出库单");
                return;
            }
            List<int> stockoutIdList = new List<int>() { stockoutId == 0 ? prevStockoutId : stockoutId };
            int src_order_type = Q("#src_order_type").IntegerValue;
            int sortType = 0;
            switch (src_order_type)
            {
                case (int)OrderCategory.STOCKOUT_TRANSFER:
                    Func<PrintTemplate, List<int>, object, System.Collections.IList> getTransferPrintData = (template, orderIds, ext) =>
                    {
                        int fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                        return (System.Collections.IList)DB.Call("wms.stockout.Transfer.getPrintData", orderIds, sortType, fieldMask);
                    };
                    if (PrintHelper.Print(this, "调拨出库单", "transfer_stockout", stockoutIdList, getTransferPrintData, slient))
                    {
                        DB.Call("wms.StockLog.addPrintLog", stockoutIdList, "打印调拨出库单", (int)LogCategory.STOCKOUT);
                    }
                    break;
                case (int)OrderCategory.STOCKOUT_PROCESS:
                    Func<PrintTemplate, List<int>, object, System.Collections.IList> getProcessPrintData = (template, orderIds, ext) =>
                    {
                        int fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                        return (System.Collections.IList)DB.Call("wms.stockout.Process.getPrintData", orderIds, sortType, fieldMask);
                    };
                    if (PrintHelper.Print(this, "生产出库单", "stockout", stockoutIdList, getProcessPrintData, slient))
                    {
                        DB.Call("wms.StockLog.addPrintLog", stockoutIdList, "打印生产出库单", (int)LogCategory.STOCKOUT);
                    }
                    break;
                case (int)OrderCategory.STOCKOUT_PURCHASE_REFUND:
                    Func<PrintTemplate, List<int>, object, System.Collections.IList> getPurchaseReturnPrintData = (template, orderIds, ext) =>
                    {
                        int fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                        return (System.Collections.IList)DB.Call("wms.stockout.PurchaseReturn.getPrintData", orderIds, sortType, fieldMask);
                    };
                    if (PrintHelper.Print(this, "采购退货出库单", "purchase_return_stockout", stockoutIdList, getPurchaseReturnPrintData, slient))
                    {
                        DB.Call("wms.StockLog.addPrintLog", stockoutIdList, "打印采购退货出库单", (int)LogCategory.STOCKOUT);
                    }
                    break;
                case (int)OrderCategory.STOCKOUT_OTHER:
                    Func<PrintTemplate, List<int>, object, System.Collections.IList> getOtherPrintData = (template, orderIds, ext) =>
                    {
                        int fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                        return (System.Collections.IList)DB.Call("wms.stockout.Base.getPrintData", orderIds, sortType, fieldMask);
                    };
                    if (PrintHelper.Print(this, "其它出库单", "stockout", stockoutIdList, getOtherPrintData, slient))
                    {
                        DB.Call("wms.StockLog.addPrintLog", stockoutIdList, "打印其他出库单", (int)LogCategory.STOCKOUT);
                    }
                    break;
                default:
                    Alert("出库单类型不正确！");
                    break;
            }
        }

        /// <summary>
        /// Writes msg to the tip line. Success shows it in blue and always sets controlList to
        /// type. Failure shows it in red, plays "f", pops up an alert unless isAlert is false or
        /// isExamAlert is on, and changes controlList only when type is above 0.
        /// </summary>
        private void ShowErrorMsg(string msg, bool isSucceed, int type, bool isAlert = true)
        {
            Element errorTip = Q("#error_tip");
            errorTip.SetValue(msg);
            if (isSucceed)
            {
                errorTip.SetStyleAttr("color", "blue");
                controlList.SetValue(type);
            }
            else
            {
                errorTip.SetStyleAttr("color", "red");
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                if (isAlert && !isExamAlert)
                {
                    Alert(msg);
                }
                if (type > 0)
                {
                    controlList.SetValue(type);
                }
            }
        }

        /// <summary>
        /// Handles each entered scan according to the current mode. In order mode, a successful
        /// load switches to goods mode. In goods mode, a scan that completes the order switches
        /// back to order mode for the next one. The box is cleared and refocused after every
        /// attempt.
        /// </summary>
        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            Element inputScanNo = Q("#edt_scan_no");
            string scanNo = inputScanNo.StringValue.Trim();
            switch (controlList.IntegerValue)
            {
                case CONTROL_LIST_STOCKOUT_ORDER:
                    if (ScanTradeNo(scanNo))
                    {
                        controlList.SetValue(CONTROL_LIST_GOODS);
                        Q("#error_tip").SetValue(string.Empty);
                    }
                    break;
                case CONTROL_LIST_GOODS:
                    if (ScanGoods(scanNo))
                    {
                        scanNextTrade();
                    }
                    break;
            }
            inputScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        private void scanNextTrade()
        {
            controlList.SetValue(CONTROL_LIST_STOCKOUT_ORDER);
        }

        [Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }
    }
}
