/*
 * Finishes or sets aside the examination of the loaded sales stockout orders and prints their
 * documents: it hangs up an unfinished check, registers pick shortages, submits a batch examine,
 * runs split-and-examine, and prints logistics bills, send bills and tags. All of these methods
 * share the window's order state: stockoutId, stockoutIdList, the unique-code lists, controlList
 * and the package flags. A submit runs SubmitExamine, which calls SubmitExamineCheck, then
 * SubmitExamineFillDetailList, then SubmitExamineHandle, and only after the server accepts does
 * SubmitExaminePostHandle print and call resetVariables. When several stockouts fail, the failures
 * open an error window whose buttons resubmit all or the selected orders through
 * ShowExaminErrorList. Printing groups orders by logistics and marks each group printed once it
 * succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

using Htmlayout;
using static LorreZo.Model.LDB;
using System.Security.AccessControl;
namespace LorreZo.Control
{
    partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object>
    {
        /// <summary>
        /// Hangs up an unfinished examination. It sends each row's checked count to examineHang,
        /// then clears the loaded order so another can be scanned. If the examination is already
        /// complete, the click does nothing.
        /// </summary>
        [Click("#btn_hang")]
        void OnClickHang()
        {
            // stockoutId 0 means no order is loaded. The third argument to ShowErrorMsg is the
            // same nested choice used throughout this file: in picklist mode it is 5 or 3,
            // depending on whether lastPickOrderId is set; otherwise it is 3 or 2, depending on
            // useScCode.
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (!CheckIfExamineComplete(false))
            {
                var detailList = new List<Dictionary<string, object>>();
                int specNum = 0, checkNum = 0;
                // The lambda runs for each non-header goods row. Throwing AlertException inside it
                // aborts the whole hang before any server call, so a single serial-number row
                // blocks it.
                ForEach(element =>
                {
                    if (element.GetData("sn_type", 0) != 0)
                    {
                        throw new AlertException("包含序列号管理货品，无法挂起");
                    }
                    int specId = element.GetData("spec_id", 0);
                    int scanType = element.GetData("scan_type", 0);
                    specNum = element.Field("num").IntegerValue;
                    checkNum = element.Field("check_num").IntegerValue;
                    // In unique-code mode only fully checked rows are sent; for example, a row
                    // with num 3 and check_num 2 is left out. Otherwise every row is sent,
                    // including rows with zero checks.
                    if (isScCode)
                    {
                        if (specNum == checkNum)
                        {
                            var item = new Dictionary<string, object>()
                           {
                              { "spec_id", specId },
                              { "scan_type",  scanType},
                              { "check_num", checkNum},
                           };
                            detailList.Add(item);
                        }
                    }
                    else
                    {
                        var item = new Dictionary<string, object>()
                           {
                              { "spec_id", specId },
                              { "scan_type",  scanType},
                              { "check_num", checkNum},
                           };
                        detailList.Add(item);
                    }
                }, "#goods_list>tr:not(.header)");

                // This check runs after the rows are collected but before the server call, so
                // nothing is saved while more than one stockout is loaded.
                if (stockoutIdList.Count > 1)
                {
                    throw new AlertException("爆款验货状态下，无法挂起");
                }
                if (examineByPicklist)
                {
                    isHangUp = true;
                }
                DB.Call("wms.stockout.Sales.examineHang", stockoutId, detailList);

                // With picker registration and the scan-picker setting both on, the control list
                // goes to 1 and the picker, packager and picker-number inputs are emptied, so the
                // next order starts by choosing a picker again.
                bool isScanPicker = LDB.Cfg.Get("stockout_scan_picker", false);
                if (examineRegPicker)
                {
                    if (isScanPicker)
                    {
                        controlList.SetValue(1);
                        Q("#picker_list").SetValue(0);
                        Q("#packager_list").SetValue(0);
                        Q("#edt_user_no_picker").SetValue(string.Empty);
                    }
                    else
                    {
                        if (examineByPicklist) controlList.SetValue(5);
                        else
                            controlList.SetValue(useScCode ? 3 : 2);
                    }
                }
                else
                {
                    if (examineByPicklist) controlList.SetValue(5);
                    else
                        controlList.SetValue(useScCode ? 3 : 2);
                }
                // In picklist mode this overrides the value set above with 5 or 3, depending on
                // whether a pick order is still in progress.
                if (examineByPicklist)
                {
                    refreshStockoutListColor(5, false, true);
                    controlList.SetValue(lastPickOrderId == 0 ? 5 : 3);

                }

                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                // prevStockoutId is zeroed as well, so PrintOrder refuses to print after a hang
                // until a new order is scanned.
                stockoutId = 0;
                prevStockoutId = 0;
                warehouseId = 0;
                allScCodeList.Clear();
                scanScCodeList.Clear();
                allScCode2Spec.Clear();
                barcode2numList.Clear();

                Q("#goods_list").ListViewClear();

                // Empties every field-bound edit and widget in the order info panel and removes
                // their fuzzy attribute.
                Q("#sales_trade_base_info").ForEach(e => e.SetValue(string.Empty).RemoveAttr("fuzzy"), "edit[field],widget[field]");
                // -1 means no known logistics print status; SubmitExaminePostHandle forces
                // logistics printing only when the status is 0.
                logisticsPrintStatus = -1;

            }
        }

        /// <summary>
        /// Registers a pick shortage for the loaded order. It sends each row's checked count, with
        /// its defect flag, to examineRegisterPickLack and records the order in
        /// errorStockoutIdList.
        /// </summary>
        [Click("#btn_pick_lack")]
        void OnClickPickLack()
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            // A fully checked order is refused here; the user is told to submit it instead.
            if (CheckIfExamineComplete(false))
            {
                ShowErrorMsg("货品已核验完成，请确认提交");
                return;
            }
            // Unique-code examination and multi-order examination are both rejected before any row
            // is read.
            if (allScCodeList.Count > 0)
            {
                throw new AlertException("唯一码验货，无法标记缺货");
            }
            if (stockoutIdList.Count > 1)
            {
                throw new AlertException("爆款验货，无法标记缺货");
            }
            var detailList = new List<Dictionary<string, object>>();
            int specNum = 0, checkNum = 0;
            ForEach
                (element =>
                {
                    if (element.GetData("sn_type", 0) != 0)
                    {
                        throw new AlertException("包含序列号管理货品，无法标记缺货");
                    }

                    int specId = element.GetData("spec_id", 0);
                    int defect = element.GetData("defect", 0);
                    specNum = element.Field("num").IntegerValue;
                    checkNum = element.Field("check_num").IntegerValue;
                    // The checked count goes under the key "num", unlike the hang, which sends
                    // "check_num". Every row is included whatever the mode.
                    var item = new Dictionary<string, object>()
                      {
                          { "spec_id", specId },{ "defect", defect},
                          { "num", checkNum},
                      };
                    detailList.Add(item);
                }, "#goods_list>tr:not(.header)");

            DB.Call("wms.stockout.Sales.examineRegisterPickLack", stockoutId, detailList);
            // resetVariables clears this list only once a whole pick list has been examined.
            errorStockoutIdList.Add(stockoutId);
            bool isScanPicker = LDB.Cfg.Get("stockout_scan_picker", false);
            if (examineRegPicker)
            {
                if (isScanPicker)
                {
                    controlList.SetValue(1);
                    Q("#picker_list").SetValue(0);
                    Q("#packager_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
                else
                {
                    // Unlike the hang, this path always selects 3, regardless of picklist or
                    // unique-code mode.
                    controlList.SetValue(3);
                }
            }
            else
            {
                controlList.SetValue(3);
            }
            if (examineByPicklist)
            {
                refreshStockoutListColor(5, false, true);
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
            // Unlike the hang, the unique-code lists and logisticsPrintStatus are left as they are
            // here.
            stockoutId = 0;
            prevStockoutId = 0;
            warehouseId = 0;

            Q("#goods_list").ListViewClear();

            Q("#sales_trade_base_info").ForEach(e => e.SetValue(string.Empty).RemoveAttr("fuzzy"), "edit[field],widget[field]");

        }

        //批量验货
        bool SubmitExamine(bool isUniversal = false)
        {
            // Each stage short-circuits. A false result from the check or from the server call
            // leaves all order state intact so the user can correct it and submit again; post
            // handling runs only after the server accepts.
            if (!SubmitExamineCheck()) return false;
            var examinedGoodList = SubmitExamineFillDetailList(isUniversal);
            if (!SubmitExamineHandle(examinedGoodList, isUniversal)) return false;
            SubmitExaminePostHandle();
            return true;
        }

        //提交审核前的准备工作
        bool SubmitExamineCheck()
        {
            // Same no-order guard as the hang, but focus is not moved here; SplitAndExamine moves
            // it itself.
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return false;
            }
            // When a package must be scanned after examination and none has been chosen for this
            // order yet, submission stops here. Focus moves to the barcode box (fast mode or tab
            // 3) or to the control list, and isScanPackage tells the scan handling which case
            // applies. This branch always returns false.
            if (registerPackage && scanPackagerAfterExamin && checkPackageBeforeSubmit)
            {
                int controlListTag = controlList.IntegerValue;
                if (fastExamine || controlListTag == 3) //快速验货，或者控制列表在验证唯一码页面
                {
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    isScanPackage = true;
                }
                else
                {
                    Q("#control_list").SetState(ElementState.STATE_FOCUS);
                    isScanPackage = false;
                }
                return false;
            }
            return true;
        }

        //修改组套方式,需要重新选择包装人对包装方式的限制
        [SelectChanged("#package")]
        void OnSelectChangePackage()
        {
            // Clearing this flag lets SubmitExamineCheck pass; resetVariables sets it back to
            // registerPackage for the next order, so a package is chosen once per order.
            checkPackageBeforeSubmit = false;
        }
        /// <summary>
        /// Builds one entry per goods row, then copies the whole set once for every stockout, with
        /// stockout_id added to each copy. For example, 2 rows and 3 stockouts give 6 entries; an
        /// empty stockoutIdList gives an empty result.
        /// </summary>
        List<Dictionary<string, object>>
        SubmitExamineFillDetailList(bool isUniversal)
        { //参数整理 遍历tr列表
            List<Dictionary<string, object>> singleGoodList = new List<Dictionary<string, object>>();
            foreach (Element tr in Q("#goods_list").Rows())
            {
                int specId = tr.GetData("spec_id", 0);
                int scanType = tr.GetData("scan_type", 0);
                // scan_type 0 means the row has no scan type yet. Rows that need examining get 3
                // in universal mode and 1 otherwise.
                if (scanType == 0)
                {
                    if (tr.GetData("is_not_need_examine", 0) == 0)
                    {
                        //库存0的货品，无需验货，scan_type为4
                        scanType = isUniversal ? 3 : 1;
                    }
                    else
                    {
                        scanType = 4;
                    }
                }
                // In universal mode the required count is sent instead of the checked count, so a
                // row with num 5 and check_num 0 is submitted as 5.
                int checkNum = isUniversal ? tr.Field("num").IntegerValue : tr.Field("check_num").IntegerValue;
                var item = new Dictionary<string, object>()
                {
                    { "spec_id", specId },
                    { "num", checkNum },
                    {"scan_type", scanType } 
                };
                if (snMap.ContainsKey(specId)) // 序列号管理的货品，记录其sn列表
                {
                    List<string> snList = snMap[specId];
                    // The Dictionary copy constructor below copies references, so every stockout's
                    // copy of this entry points to the same sn list.
                    item["sn_list"] = snList;
                }
                singleGoodList.Add(item);
            }
            List<Dictionary<string, object>> groupedGoodList = new List<Dictionary<string, object>>();
            foreach (int sid in stockoutIdList)
            {
                foreach (Dictionary<string, object> g in singleGoodList)
                {
                    Dictionary<string, object> g2 = new Dictionary<string, object>(g);
                    g2["stockout_id"] = sid;
                    groupedGoodList.Add(g2);
                }
            }
            return groupedGoodList;
        }

        bool SubmitExamineHandle(List<Dictionary<string, object>> examinedGoodList, bool isUniversal)
        {
            // The picker and packager ids come straight from the two selection lists at submit
            // time.
            int pickerId = Q("#picker_list").IntegerValue;
            int packager_id = Q("#packager_list").IntegerValue;
            bool hasRight = ModelUtils.HasRight("stock_salesout_check_out_check_checkbox");
            bool checkOut = LDB.Cfg.Get("stockout_exam_nocheck", false);
            // After this branch, checkOut is true exactly when the user holds the right and
            // isChecked is set; the configuration value read above is always replaced.
            if (!hasRight || !isChecked)//菜单权限 checkbox
            {
                checkOut = false;
            }
            else if (isChecked)
            {
                checkOut = true;
            }
            string str_weight = Q("[field='weight']").StringValue;
            // An empty weight field sends -1; otherwise whatever value weight already holds is
            // sent.
            if (str_weight == string.Empty)
            {
                weight = -1;
            }
            // The batch call runs inside a DB.Protect scope, which is disposed when the block
            // exits, including on the early return below.
            using (DB.Protect(true, 300000))
            {
                // The mode argument takes fast examine first, then universal, then check-out: fast
                // → 1, universal → 2, checkOut → 3, else 0. For example, fastExamine and
                // isUniversal both true still give 1.
                var errList = (IList)DB.Call("wms.stockout.Sales.batchExamine", stockoutIdList,
                     examinedGoodList, pickerId, ((fastExamine ? 1 : (isUniversal ? 2 : (checkOut ? 3 : 0)))),
                     operateTableName, packageId, IdenticalExamine,
                     weight, packager_id);
                    // The server returns one row per failed stockout. With several stockouts the
                    // failures open the retry window; with one, the first row's error is shown.
                    // Returning false skips printing and the reset.
                    if (errList.Count > 0)
                    {
                        if (stockoutIdList.Count > 1)
                        {
                            ShowErrorList(errList, examinedGoodList, pickerId, isUniversal);
                        }
                        else
                        {
                            ShowErrorMsg(((IDictionary<string, object>)errList[0])["error"].ToString());
                        }
                        return false;
                    }
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }
            ShowErrorMsg("验货完成", true, examineByPicklist ? (lastPickOrderId == 0 ? 5 : 3) : (useScCode ? 3 : 2));
            return true;
        }

        /// <summary>
        /// After a successful submit, either empties the goods and serial lists or keeps them
        /// visible but disabled, with is_checked cleared so they cannot be scanned again. It then
        /// prints and resets the order state.
        /// </summary>
        void SubmitExaminePostHandle()
        {
            bool openGoodsListClear = LDB.Cfg.Get("stockout_open_goods_list_clear", false);
            if (openGoodsListClear)
            {
                Q("#goods_list").ListViewClear();
                Q("#stockout_sn_list").ListViewClear();
            }
            else
            {
                ForEach(e => e.SetState(ElementState.STATE_DISABLED).SetAttr("is_checked", string.Empty), "#goods_list >tr:not(.header)");
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#stockout_sn_list >tr:not(.header)");
            }
            // Tags print while stockoutIdList still holds the examined orders, because
            // resetVariables runs last.
            if (autoPrintTags) PrintTags(true); //自动打印吊牌
            bool openPrint = false;
            // In unique-code mode the logistics bill prints only when logisticsPrintStatus is 0;
            // any other value, including -1, skips it. Outside that mode the checkbox decides. The
            // send-bill checkbox is passed either way.
            if (isScOpen && logisticsPrintStatus == 0) //没有物流单，先打印物流单
            {
                openPrint = true;
            }
            else if (isScOpen)
            {
                openPrint = false;
            }
            else
            {
                openPrint = Q("#open_examine_print").BoolValue;
            }
            // force is false here, unlike the manual print button.
            PrintOrder(false, openPrint, Q("#open_examine_print_sendbill").BoolValue);
            resetVariables();
        }

        /// <summary>
        /// Moves the current order into prevStockoutId before zeroing it, so the print button can
        /// still reprint the last examined order.
        /// </summary>
        void resetVariables()
        {
            prevStockoutId = stockoutId;
            stockoutId = 0; warehouseId = 0;
            specIdArr.Clear();
            suiteIdArr.Clear();
            snMap.Clear();
            Q("#txt_scan_goodscount").SetValue(0);

            // The counter grows by the number of stockouts submitted together; a burst of 4 orders
            // adds 4. OnclickClearZero sets it back to 0.
            tradeCount += stockoutIdList.Count;
            Q("#txt_tradecount").SetValue(tradeCount.ToString());
            if (registerPackage && scanPackagerAfterExamin)
            {
                // The package selection is set to -1, so the next order must choose a package
                // again.
                Q("[field='package_id']").SetValue(-1);
                packageId = -1;
                lastPackageId = packageId;
            }
            // Re-arms the package check in SubmitExamineCheck whenever package registration is on.
            checkPackageBeforeSubmit = registerPackage;
            lastPackageId = 0;
            #region 按拣货单验货
            if (examineByPicklist)
            {
                isStartExamine = false;
                isHangUp = false;
                refreshStockoutListColor(5, false, false);
                // The pick-list state is dropped only once the whole list is examined; otherwise
                // lastPickOrderId is kept and the control list returns to 3 to continue the same
                // list.
                if (isAllExamined == true)
                {
                    lastPickOrderId = 0;
                    lastPickOrderOrCart = string.Empty;
                    isAllExamined = false;
                    errorStockoutIdList.Clear();
                }
                controlList.SetValue(lastPickOrderId == 0 ? 5 : 3);
            }
            #endregion
            // In unique-code mode every code map, scanned list, order list and element cache is
            // emptied, and the wall list is enabled again.
            if (isScOpen)
            {
                allScCodeList.Clear();
                scanScCodeList.Clear();
                allScCode2Spec.Clear();
                barcode2numList.Clear();

                isScCode = false;
                theSpecId = -1;

                scCodeOrderIdList.Clear();
                scCodeOrderDetailList.Clear();
                scanedSpecAndNum.Clear();

                Q("#stockout_list").ListViewClear(); //清空列表
                Q("#goods_list").ListViewClear(); //清空列表
                Q("#wall_list").RemoveAttr("disabled"); //启动播种墙上除
                orderElementList.Clear();
                goodsElementList.Clear();
                wallElementList.Clear();
                lastWallId = -1;
            }

            logisticsPrintStatus = -1;
        }

        /// <summary>
        /// Resubmits batchExamine for the given stockout ids with the detail list and picker from
        /// the first submission, then shows the new results through ShowErrorList. Here checkOut
        /// keeps the configuration value when the right and the checkbox both hold, there is no
        /// DB.Protect scope, and a successful retry does not run SubmitExaminePostHandle.
        /// </summary>
        private void ShowExaminErrorList(IList<int> ids, List<Dictionary<string, object>> detailList, int tmpPickerId, bool isUniversal)
        {
            bool hasRight = ModelUtils.HasRight("stock_salesout_check_out_check_checkbox");
            bool checkOut = LDB.Cfg.Get("stockout_exam_nocheck", false);
            if (!hasRight || !isChecked)
            {
                checkOut = false;
            }
            string str_weight = Q("[field='weight']").StringValue;
            if (str_weight == string.Empty)
            {
                weight = -1;
            }
            int packager_id = Q("#packager_list").IntegerValue;
            var rows = (IList)DB.Call("wms.stockout.Sales.batchExamine", ids, detailList, tmpPickerId,
                (fastExamine ? 1 : (isUniversal ? 2 : (checkOut ? 3 : 0))), operateTableName, packageId, IdenticalExamine,
                weight, packager_id);
            ShowErrorList(rows, detailList, tmpPickerId, isUniversal);
        }

        /// <summary>
        /// An empty result hides any open error window. Otherwise a new window lists the failures
        /// keyed by order_id, and its button callback captures the same detail list, picker and
        /// mode for retries. errorWin is replaced on each call.
        /// </summary>
        private void ShowErrorList(IList rows, List<Dictionary<string, object>> detailList, int tmpPickerId, bool isUniversal)
        {
            if (rows.Count == 0)
            {
                if (errorWin != null) errorWin.Hide();
                return;
            }
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "验货失败列表",
                Key = "order_id",
                Head = new TupleList
                    {
                    { "order_no", "出库单信息" },
                    { "error", "错误原因" }
                    },
                Rows = rows,
                Buttons = new TupleList
                    {
                    { "btn_all_examine", "全部验货" },
                    { "btn_choose_examine", "选中验货" }
                    },
                Click = (Window self, string btn) => { ExamineErrorListCallback(self, btn, detailList, tmpPickerId, isUniversal); },
            });
        }

        private void ExamineErrorListCallback(Window self, string btnId, List<Dictionary<string, object>> detailList, int tmpPickerId, bool isUniversal)
        {
            // With no detail entries, neither button does anything.
            if (detailList == null || detailList.Count <= 0)
            {
                return;
            }
            switch (btnId)
            {
                case "btn_all_examine":
                    // "All" retries every id still listed in the window and silently does nothing
                    // if none remain; "selected" asks the user to choose an order first.
                    List<int> allIdList = self.Q("#error_list").AllRowsId();
                    if (allIdList.Count == 0)
                    {
                        return;
                    }
                    ShowExaminErrorList(allIdList, detailList, tmpPickerId, isUniversal);
                    break;
                case "btn_choose_examine":
                    List<int> checkIdList = self.Q("#error_list").SelectedRowsId();
                    if (checkIdList.Count == 0)
                    {
                        self.Alert("选择订单", false, "系统提示");
                        return;
                    }
                    ShowExaminErrorList(checkIdList, detailList, tmpPickerId, isUniversal);
                    break;
            }
        }

        /// <summary>
        /// Submits only the counts checked so far for the single loaded stockout, together with the
        /// scanned unique codes, through splitRevertAndExamine. It is refused when several
        /// stockouts are loaded or in picklist mode.
        /// </summary>
        [Click("#btn_split_and_examine")]
        void SplitAndExamine()
        {
            if (stockoutIdList.Count > 1)
            {
                Alert("爆款验货，无法拆分未验货", false, "系统提示");
                return;
            }
            if (examineByPicklist)
            {
                Alert("按波次验货，无法拆分验货", false, "系统提示");
                return;
            }
            // The confirmation warns that, once split, the unique codes of the unexamined part can
            // no longer be used. Declining leaves everything unchanged.
            if (isScOpen && allScCodeList.Count > 0)
            {
                if (!Confirm("开启档口模式验货时，拆分验货后，未验货部分订单的唯一码将不能再被使用，是否要进行拆分验货", "系统提示"))
                {
                    return;
                }
            }
            // SubmitExamineCheck has already shown its own message; focus returns to the scan box
            // only when no order is loaded.
            if (!SubmitExamineCheck())
            {
                if (stockoutId == 0)
                {
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                }
                return;
            }
            var examinedGoodList = SubmitExamineFillDetailList(false); //拆分验货
            bool hasRight = ModelUtils.HasRight("stock_salesout_check_out_check_checkbox");
            // Unlike SubmitExamineHandle, isChecked is not consulted here: the configuration value
            // applies whenever the right is held. The mode is 1 for fast examine, otherwise 3 or
            // 0, and never 2.
            bool checkOut = LDB.Cfg.Get("stockout_exam_nocheck", false);
            if (!hasRight)
            {
                checkOut = false;
            }
            int pickerId = Q("#picker_list").IntegerValue;
            int packager_id = Q("#packager_list").IntegerValue;
            var rows = (IList)DB.Call("wms.stockout.Sales.splitRevertAndExamine", stockoutIdList[0], examinedGoodList, pickerId,
                (fastExamine ? 1 : (checkOut ? 3 : 0)), operateTableName, packageId, scanScCodeList);
            // Only the first error row is shown; no retry window opens for a split.
            if (rows.Count > 0)
            {
                {
                    ShowErrorMsg(((IDictionary<string, object>)rows[0])["error"].ToString());
                }

                return;
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }
            // The picklist branch of the usual choice is not needed here, because picklist mode
            // was rejected above.
            ShowErrorMsg("拆分验货完成", true, useScCode ? 3 : 2);

            SubmitExaminePostHandle();
        }

        #region 批量打印
        [Click("#btn_clear_zero")]
        void OnclickClearZero()
        {
            Q("#txt_tradecount").SetValue(0);
            tradeCount = 0;
        }
        // 出库验货底部打印设置
        [Click("#btn_setting")]
        void OnClickSetting()
        {
            // printContext is cleared after the settings dialog closes, whatever the dialog
            // returns.
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null,
                new StockoutSalesPostPrintSettingParams() { sendbill = "sales_inspection" });
            printContext.Clear();
        }

        [Click("#btn_print")]
        void OnClickPrint()
        {
            // A manual print forces both the logistics bill and the send bill.
            PrintOrder(true, true, true);
        }
        //打印物流单，发货清单
        void PrintOrder(bool force, bool printLogistic, bool printSendBill)
        {
            // prevStockoutId lets a print run after resetVariables has zeroed stockoutId; only
            // when both are 0 is there nothing to print.
            if (stockoutId == 0 && prevStockoutId == 0)
            {
                Alert("请扫描订单", false, "系统提示");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            // A send bill alone prints once for all stockouts under logisticsId and does not mark
            // anything printed. With neither document requested, nothing happens.
            if (printSendBill && !printLogistic)
            {
                string error = BatchPrintUtils.PrintSendBill(printContext, 2, new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId),
                        force);
                if (error != null)
                {
                    ShowErrorMsg("打印失败:" + error, false, examineByPicklist ? lastPickOrderId == 0? 5:3: useScCode ? 3 : 2, false);
                }
                return;
            }
            else if (!printSendBill && !printLogistic)
            {
                return;
            }
            //按物流分配打印
            var orderLogisticsIdList = (IList<object>)DB.Call("wms.stockout.Sales.getMultiLogisticsMap", stockoutIdList);
            Dictionary<int, List<int>> logisticsToOrderMap = new Dictionary<int, List<int>>();
            // The distinct stockout ids of each group, marked printed once that group prints.
            Dictionary<int, List<int>> logisticsToStockoutMap = new Dictionary<int, List<int>>();
            foreach (IDictionary<string, object> orderLogistic in orderLogisticsIdList)
            {
                int orderId = orderLogistic["rec_id"].ToInteger();
                int tmpLogisticId = orderLogistic["logistics_id"].ToInteger();
                List<int> orderIdList;
                if (!logisticsToOrderMap.ContainsKey(tmpLogisticId))
                {
                    orderIdList = new List<int>();
                    logisticsToOrderMap[tmpLogisticId] = orderIdList;
                }
                else
                {
                    orderIdList = logisticsToOrderMap[tmpLogisticId];
                }
                orderIdList.Add(orderId);
                if (!logisticsToStockoutMap.ContainsKey(tmpLogisticId))
                {
                    logisticsToStockoutMap[tmpLogisticId] = new List<int>();
                }
                int outOrderId = orderLogistic["stockout_id"].ToInteger();
                if (!logisticsToStockoutMap[tmpLogisticId].Contains(outOrderId))
                {
                    logisticsToStockoutMap[tmpLogisticId].Add(outOrderId);
                }
            }
            //判断是否全部数据打印过物流单 
            var is_print = (bool)DB.Call("wms.stockout.Sales.isAllLogisticsOrder", stockoutIdList);
            if (is_print)
            {
                if (!Confirm("存在已经打印的物流单，是否重复打印？", "系统提示")) return;
            }
            // Printing is deferred through SetTimeout, so it runs after this method and, when
            // called from SubmitExaminePostHandle, after resetVariables. The grouping maps are
            // already built, but the flags for the error-message tab are read when the callback
            // runs.
            Window.SetTimeout(() =>
           {
               foreach (var kv in logisticsToOrderMap)
               {
                   int tmpLogisticId = kv.Key;
                   var orderIdList = kv.Value;
                   string error = BatchPrintUtils.PrintOrders(this, printContext, force, 1,
                       new BatchPrintUtils.SomeStockoutAdapter(orderIdList, tmpLogisticId),
                       new BatchPrintUtils.MultiLogisticsPrintDataFetchAdapter(), !printSendBill, true);
                   // Each logistics group prints and is marked on its own, so a failure in one
                   // group does not stop the others. The mask gets the logistic bit when logistics
                   // was requested, and the seal bit when a send-bill printer is set and a send
                   // bill was requested.
                   if (error == null)
                   {
                       int printMask = 0;
                       if (printLogistic) printMask |= (int)BatchPrintUtils.PRINT_TYPE.PRINT_LOGISTIC;
                       if (printContext.SendbillTemplatePrinter != null && printSendBill) printMask |= (int)BatchPrintUtils.PRINT_TYPE.PRINT_SEAL;
                       DB.Exec("wms.stockout.Sales.markPrinted", logisticsToStockoutMap[tmpLogisticId], printMask, 1);
                   }
                   else
                   {
                       LocalLog.ErrorLog("出库验货打印错误信息：" + error);
                       ShowErrorMsg("打印失败:" + error, false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2, false);
                   }
               }
           }, 1, false);
        }


        //吊牌模板
        [Click("#btn_tags_setting")]
        void OnPrintTagsTemplate()
        {
            if (DoModal("StockSalesPrintTagsTemplateWindow", null) == ModalResult.OK)
            {

            }
        }
        //本地打印吊牌
        void OnLocalPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
        {
            // The loop starts at child 1 and skips the first child. This matches PrintTags, which
            // requires at least two children before printing.
            var printTemplate = PrintTemplate.Load(selectedPrintTemplate, selectedPrinter, false, false);
            int count = goodsList.ChildrenCount;
            for (int i = 1; i < count;)
            {
                Element tempChild = goodsList.Child(i);
                //自动打印，使用打印吊牌按了启用的开关
                if (isAutoPrint && autoPrintTags && (tempChild.GetData("wms_process_mask", 0) & NO_AUTO_PRINT_TAG) != 0)
                {
                    i++;
                    continue;
                }

                // getPrintData yields one entry per row, so each goods row becomes one SimplePrint
                // call for num copies; num 3 prints three tags.
                int printNum = tempChild.Field("num").IntegerValue;
                ++i;
                var printDataList = PrintHelper.ListMapToPrintData(getPrintData(tempChild));
                foreach (var data in printDataList)
                {
                    PrintTemplate.SimplePrint(printTemplate, "吊牌", data, printNum);
                }
            }
        }
        /// <summary>
        /// Copies the row's field values, as strings, into a single dictionary under the same names
        /// the fields use, and wraps it in a one-item list for PrintHelper.ListMapToPrintData.
        /// </summary>
        IList getPrintData(Element tempChild)
        {

            var printDataList = new List<Dictionary<string, object>>();
            var row = new Dictionary<string, object>(); //一个商品的打印数据，先构造字典
            row.Add("shop_name", tempChild.Field("shop_name").StringValue);
            row.Add("goods_name", tempChild.Field("goods_name").StringValue);
            row.Add("short_name", tempChild.Field("short_name").StringValue);
            row.Add("spec_name", tempChild.Field("spec_name").StringValue);
            row.Add("goods_no", tempChild.Field("goods_no").StringValue);
            row.Add("spec_code", tempChild.Field("spec_code").StringValue);
            row.Add("spec_no", tempChild.Field("spec_no").StringValue);
            row.Add("num", tempChild.Field("num").StringValue);
            row.Add("provider_name", tempChild.Field("provider_name").StringValue);
            row.Add("address", tempChild.Field("address").StringValue);
            row.Add("provider_no", tempChild.Field("provider_no").StringValue);
            row.Add("class_id", tempChild.Field("class_id").StringValue);
            row.Add("brand_id", tempChild.Field("brand_id").StringValue);
            row.Add("retail_price", tempChild.Field("retail_price").StringValue);
            row.Add("market_price", tempChild.Field("market_price").StringValue);
            row.Add("barcode", tempChild.Field("barcode").StringValue);
            row.Add("cat_string", tempChild.Field("cat_string").StringValue);
            row.Add("washing_label", tempChild.Field("washing_label").StringValue);
            row.Add("prop1", tempChild.Field("prop1").StringValue);
            row.Add("prop2", tempChild.Field("prop2").StringValue);
            row.Add("prop3", tempChild.Field("prop3").StringValue);
            row.Add("prop4", tempChild.Field("prop4").StringValue);
            row.Add("prop5", tempChild.Field("prop5").StringValue);
            row.Add("prop6", tempChild.Field("prop6").StringValue);
            row.Add("p1", tempChild.Field("p1").StringValue);
            row.Add("p2", tempChild.Field("p2").StringValue);
            row.Add("p3", tempChild.Field("p3").StringValue);
            row.Add("p4", tempChild.Field("p4").StringValue);
            row.Add("p5", tempChild.Field("p5").StringValue);
            row.Add("p6", tempChild.Field("p6").StringValue);
            row.Add("src_tid", tempChild.Field("src_tid").StringValue);
            row.Add("position_no", tempChild.Field("position_no").StringValue);
            printDataList.Add(row);
            return printDataList;
        }
        //打印吊牌
        void PrintTags(bool isAutoPrint = false)
        {
            // Binds the tag details of every loaded stockout, then reads the printer, the per-shop
            // print type and the template stored under type and shop. For example, shopId 8 with
            // type 1 reads "print_temp_tags_1_8".
            Element goodsList = Q("#tags_goods_list");
            goodsList.DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, stockoutIdList, 2);
            if (goodsList.ChildrenCount < 2)
            {
                ShowErrorMsg("吊牌打印失败", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return;
            }

            string selectedPrinter = LDB.Cfg.Get("cfg_print_tags_printer", string.Empty);
            // A missing printer or a template value of 0 stops printing with a message before
            // anything is sent.
            if (selectedPrinter == string.Empty)
            {
                ShowErrorMsg("请选择吊牌打印机！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return;
            }
            int type = LDB.Cfg.Get("print_type_" + shopId).ToInteger();
            int selectedPrintTemplate = LDB.Cfg.Get("print_temp_tags_" + type + "_" + shopId).ToInteger();
            if (selectedPrintTemplate == 0)
            {
                ShowErrorMsg("请选择吊牌打印模板！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
                return;
            }
            // Type 0 prints through BarTender; any other type prints through the local template.
            if (type == 0)
            {
                OnBarTenderPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);
            }
            else
            {
                OnLocalPrint(goodsList, isAutoPrint, selectedPrinter, selectedPrintTemplate);
            }
        }

        #endregion

    }
}
