/*
 * Runs the examine (checking) step for sales stockout orders in a window where each #goods_list
 * row holds a spec's expected num and its counted check_num. Edits to check_num, checkbox ticks
 * and serial-number deletions change a row. RefreshRowColor then restyles and may move that row,
 * RefreshGoodsCount totals the counts, and RefreshUncheckNum rebuilds the list of items still
 * short. CheckIfExamineComplete compares the rows that need examining and, once they all match,
 * runs SubmitExamine. SubmitExamine validates, builds one detail entry per row for each stockout
 * id, and calls the batch examine procedure. Hang, pick-lack and pick-error actions send the rows
 * to their own database calls, sharing the spec_id-keyed snMap, forceSnMap and barcodeMap with the
 * submit path.
 */
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control
{
    partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Undoes one serial scan for the checked serial row: it lowers the matching goods row's
        /// check_num by one, restyles that row and drops the serial from forceSnMap and snMap. The
        /// goods row and an snMap entry for its spec_id must exist, since neither lookup is
        /// guarded.
        /// </summary>
        [DblClickTR("#stockout_sn_list")]
        void OnDeleteStockoutSnList()
        {
            Element e = Q("#stockout_sn_list>tr:checked");
            if (e == null) return;
            if (!Confirm("确定从序列号录入列表中删除？", "星海管理系统")) return;

            int spec_id = e.AttrInt("spec_id");
            // The serial number is the text of the row's first cell.
            string sn_no = e.Q("td").Text;
            // Rows are matched on data-spec_id, so the serial row's spec_id attribute must equal
            // the goods row's data value.
            Element goodRow = Q(string.Format("#goods_list>tr[data-spec_id={0}]", spec_id));
            int check_num = goodRow.Field("check_num").IntegerValue;
            goodRow.Field("check_num").SetValue(check_num - 1);
            RefreshRowColor(goodRow);
            if (forceSnMap.ContainsKey(spec_id))
            {
                forceSnMap[spec_id].Remove(sn_no);
            }
            List<string> snList = snMap[spec_id];
            snList.Remove(sn_no);
            e.Destroy();
        }

        /// <summary>
        /// Sums check_num over every non-header goods row into the scan-count box; rows holding 2
        /// and 3 give "5".
        /// </summary>
        void RefreshGoodsCount()
        {
            int totalNum = 0;
            ForEach(element =>
            {
                totalNum += element.Field("check_num").IntegerValue;
            }, "#goods_list>tr:not(.header)");
            Q("#txt_scan_goodscount").SetValue(totalNum.ToString());
        }



        /// <summary>
        /// Rebuilds barcodeAndSpecAndNum from scratch with only the rows still short of their
        /// target. For example, num 5 with check_num 3 adds an entry with uncheck_num 2, while rows
        /// at or above num are left out.
        /// </summary>
        void RefreshUncheckNum()
        {
            barcodeAndSpecAndNum.Clear();
            ForEach(element =>
            {
                IDictionary<string, object> item = new Dictionary<string, object>();

                int spec_id = element.GetData<int>("spec_id");
                string barcode = element.Field("barcode").StringValue;
                int num = element.Field("num").IntegerValue;
                int checkNum = element.Field("check_num").IntegerValue;

                if (num > checkNum)
                {
                    item.Add("spec_id", spec_id);
                    item.Add("barcode", barcode);
                    item.Add("uncheck_num", num - checkNum);
                    barcodeAndSpecAndNum.Add(item);
                }

            }, "#goods_list>tr:not(.header)");
        }

        /// <summary>
        /// Only rows with data-is_not_need_examine=0 are compared, so rows flagged as needing no
        /// examination never block completion. With autoSubmit a complete order is submitted at
        /// once and the submit's result is returned, so false can mean either unfinished or a
        /// refused or failed submit.
        /// </summary>
        bool CheckIfExamineComplete(bool autoSubmit = true)
        {
            bool isComplete = true;
            Element goodsList = Q("#goods_list");
            goodsList.ForEach(element =>
            {
                int num = element.Field("num").IntegerValue;
                int checkNum = element.Field("check_num").IntegerValue;
                if (num != checkNum)
                {
                    isComplete = false;
                    return true;
                }
                return false;
            }, "tr[data-is_not_need_examine=0]:not(.header)");
            if (isComplete && autoSubmit)
            {
                return SubmitExamine();
            }
            return isComplete;
        }

        /// <summary>
        /// Sets the row's status from num against check_num: equal gives pass, fewer gives
        /// examining, more gives fail. With openGoodsSequence it also moves the row. A passed row
        /// goes to where the first earlier-passed row sits, and goes to the end when there is none.
        /// Examining and failing rows go to index 1.
        /// </summary>
        void RefreshRowColor(Element tr)
        {
            int num = tr.Field("num").IntegerValue;
            int checkNum = tr.Field("check_num").IntegerValue;

            if (num == checkNum)
            {
                tr.SetAttr("status", "pass");
                if (openGoodsSequence)
                {
                    // n is raised before the test, so passIndex is the 1-based count of rows up to
                    // and including the first pass=1 row; 0 means none was found.
                    int n = 0;
                    int passIndex = 0;
                    foreach (Element r in Q("#goods_list").Rows())
                    {
                        ++n;
                        if (r.AttrInt("pass") == 1)
                        {
                            passIndex = n;
                            break;
                        }
                    }
                    Q("#goods_list").Insert(tr, passIndex == 0 ? Q("#goods_list").ChildrenCount : passIndex);
                }
                // The pass mark is set after the search above, so a row passing for the first time
                // does not find itself as the first passed row.
                tr.SetAttr("pass", 1);

                if (openVoicePrompt && audio != null)
                {
                    audio.Play("n");
                }
            }
            else if (num > checkNum)
            {
                // A row flagged as needing no examination that is still short only shows an error;
                // its status attribute is left as it was.
                if (tr.GetData<int>("is_not_need_examine") != 0)
                {
                    ShowErrorMsg("商家编码：" + tr.Field("spec_no").Value + " 条码：" + tr.Field("barcode").Value + "该货品不需要验货");
                }
                else
                {
                    tr.SetAttr("status", "examining");
                    if (openGoodsSequence)
                    {
                        Q("#goods_list").Insert(tr, 1);
                    }
                }
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("n");
                }
            }
            else
            {
                // Reaching here means check_num exceeds num. The row is marked failed and its pass
                // mark is reset to 0 so it no longer counts as passed.
                tr.SetAttr("status", "fail");
                if (openGoodsSequence)
                {
                    Q("#goods_list").Insert(tr, 1);
                }
                tr.SetAttr("pass", 0);
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                
                // The pick attribute limits pick-error registration to once per row. The first
                // overflow reports and registers, which asks for confirmation unless autoPickErr
                // is set. Later overflows only repeat the message. pick becomes 1 even when the
                // registration is declined or fails.
                if (tr.AttrInt("pick") == 0)
                {
                    ShowErrorMsg(autoPickErr ? "校验量超实际量，自动登记拣货出错!" : "商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量!");
                    RegisterPickError("商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量,");
                    tr.SetAttr("pick", 1);
                }
                else
                {
                    ShowErrorMsg("商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量,已经登记过拣货出错 !");
                }
            }
        }

        /// <summary>
        /// The oldval attribute holds the last value this handler accepted, so an unchanged value
        /// returns early. When the count drops, scanned barcodes are trimmed from the end of the
        /// spec's barcodeMap list.
        /// </summary>
        [EditValueChanged("[field='check_num']")]
        void OnEditCheckNumChange(Element e)
        {
            string oldVal = e.Attr("oldval");
            string newVal = e.StringValue;
            if (oldVal != null && oldVal == newVal) return;
            // The edit sits two levels below the row holding data-spec_id. Rows without a spec_id
            // skip the barcode bookkeeping, and non-numeric text makes int.Parse throw.
            int spec_id = e.Parent.Parent.GetData<int>("spec_id");
            if (spec_id != 0)
            {
                if (barcodeMap.ContainsKey(spec_id))
                {
                    List<string> barcodeList = barcodeMap[spec_id];
                    // Before the first edit of a row that no scan has set oldval on (an order
                    // loaded with its barcodes), the old count is the one the row holds.
                    int oldNum = oldVal != null ? int.Parse(oldVal) : e.Parent.Parent.GetData<int>("check_num");
                    int newNum = int.Parse(newVal);
                    // The trim only runs while the list is in step with the old count. For
                    // example, old 5 with 5 barcodes and new 3 removes the last 2; a list of any
                    // other length is left alone.
                    if (barcodeList != null && oldNum > newNum && barcodeList.Count == oldNum)
                    {
                        int removeNum = oldNum - newNum;
                        if (barcodeList.Count > removeNum)
                        {
                            barcodeList.RemoveRange(barcodeList.Count - removeNum, removeNum);
                        }
                        else
                        {
                            barcodeList.Clear();
                        }
                    }
                    // Dropping the count to 0 empties the list even when it was out of step with
                    // the old count.
                    if (barcodeList != null && oldNum > newNum && newNum == 0)
                    {
                        barcodeList.Clear();
                    }
                }
                
            }
            // The new value becomes the baseline for the next edit. scan_type 2 is the same value
            // the checkbox and force-modify paths set. Count, shortfall list and row style are
            // then recomputed and focus is put back on the field.
            e.SetAttr("oldval", newVal);
            Element tr = e.SelectParent("tr");
            tr.SetData("scan_type", 2);
            RefreshRowColor(tr);
            RefreshGoodsCount();
            RefreshUncheckNum();
            e.SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// Unlocks the selected row's check_num for hand editing by clearing its disabled state. It
        /// refuses in isScOpen mode, for serial-managed rows and for rows needing no examination.
        /// Rows carrying an is_checked attribute are left locked.
        /// </summary>
        [Command("#mnu_goods_modify")]
        void OnForceModifyCheckNum(Element e)
        {
            if (isScOpen)
            {
                ShowErrorMsg("开启档口模式下的验货,禁止修改校验量");
                return;
            }
            Element sel = Q("#goods_list>tr:checked");
            if (sel == null)
            {
                return;
            }
            if (sel.GetData<int>("sn_type") != 0)
            {
                Alert("开启序列号管理货品不可强制修改校验量");
                return;
            }
            if (sel.GetData<int>("is_not_need_examine") != 0)
            {
                Alert("货品无需验货不可强制修改校验量");
                return;
            }
            if (!sel.AttrExists("is_checked"))
            {
                sel.Field("check_num").SetState(0, ElementState.STATE_DISABLED);
                sel.SetData("scan_type", 2);
            }
        }

        /// <summary>
        /// Ticking a row copies num into check_num and unticking sets it to 0. The tick is reset to
        /// false for isScOpen mode, rows needing no examination and serial rows. this.isChecked is
        /// then set for the whole window, which SubmitExamineHandle uses to pick the no-check mode.
        /// </summary>
        [ButtonStateChanged("[field='is_checked']")]
        void OnBtnStateChange(Element e)
        {
            if (isScOpen)
            {
                ShowErrorMsg("开启档口模式下的验货,禁止勾选验货");
                e.SetValue(false);
                return;
            }
            bool isChecked = e.BoolValue;
            Element goodsElement = e.SelectParent("tr");
            if (goodsElement.GetData<int>("is_not_need_examine") > 0)
            {
                ShowErrorMsg("商家编码：" + goodsElement.Field("spec_no").Value + " 条码：" + goodsElement.Field("barcode").Value + "该货品无需验货,禁止勾选验货");
                e.SetValue(false);
                return;
            }
            if (goodsElement.GetData<int>("sn_type") > 0)
            {
                ShowErrorMsg("商家编码：" + goodsElement.Field("spec_no").Value + " 条码：" + goodsElement.Field("barcode").Value + "使用序列号,禁止勾选验货");
                e.SetValue(false);
                return;
            }
            if (isChecked)
            {
                goodsElement.Field("check_num").SetValue(goodsElement.Field("num").Value);
            }
            else
            {
                goodsElement.Field("check_num").SetValue(0);
            }
            goodsElement.SetData("scan_type", 2);
            RefreshRowColor(goodsElement);
            RefreshGoodsCount();
            RefreshUncheckNum();
            this.isChecked = true;
            // The tick may complete the order, in which case it is submitted here. Focus then goes
            // to the package barcode field if SubmitExamineCheck held the submit back for a
            // package scan.
            CheckIfExamineComplete(true);
            if (toScanPackage)
            {
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
            }
            else
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
            }
        }

        /// <summary>
        /// A positive id that resolves to a picker shows its number and stores its id and number.
        /// An unknown id clears all three. An id of 0 or less only clears the text and keeps
        /// pickerId and pickerEmployeeNo as they were.
        /// </summary>
        [SelectChanged("#picker_list")]
        void OnSelectChangePicker(Element e)
        {
            int id = e.IntegerValue;
            if (id > 0)
            {
                Employee employee = EmployeeModel.GetEmployee(id, EmployeeRole.PICKER);
                if (employee != null)
                {
                    Q("#edt_user_no_picker").SetValue("工号:" + employee.NO);
                    pickerId = employee.Id;
                    pickerEmployeeNo = employee.NO;
                }
                else
                {
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                    pickerId = 0;
                    pickerEmployeeNo = string.Empty;
                }
            }
            else
            {
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // The stored setting is the negation of the checkbox state.
            LDB.Cfg["stockout_sales_examine_sn"] = !e.BoolValue;
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Clearing the flag first lets SubmitExamineCheck skip the package-scan hold for this
            // explicit save. If the order is unfinished or the submit is refused, the flag is set
            // again.
            needCheckPackageBeforeSubmit = false;

            if (!CheckIfExamineComplete(true))
            {
                needCheckPackageBeforeSubmit = true;
                if (stockoutId != 0)
                {
                    Alert("请确认出库数量正确!");
                }
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                return;
            }
        }

        [Click("#btn_pick_error")]
        void OnClickPickError()
        {
            // On success the view switches to RegPickOrder, and focus returns to the scan field
            // whether or not anything was registered.
            if (RegisterPickError(string.Empty))
            {
                ShowErrorMsg("人工登记拣货出错", false, examineByPicklist ? (lastPickOrderId == 0 ? TAG.ExaminePickListList : TAG.RegPickOrder) : (useScCode ? TAG.RegPickOrder : TAG.ExaminePickList), autoPickErr);
                controlList.SetValue(TAG.RegPickOrder);
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
        }

        /// <summary>
        /// Needs a loaded order and, unless autoPickErr is set, a confirmation prefixed with msg.
        /// Every non-header row is sent with its counted check_num under the key "num" plus its
        /// serial list, against all ids in stockoutIdList. Only DbException is caught and shown,
        /// returning false; the goods list itself is not cleared here.
        /// </summary>
        bool RegisterPickError(string msg)
        {
            if (stockoutId == 0)
            {
                Alert("请选择订单");
                return false;
            }
            if (!autoPickErr)
            {
                if (!Confirm(msg + " 确定该订单拣货出错吗？", "星海管理系统"))
                {
                    return false;
                }
            }
            try
            {
                List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
                int specNum = 0;
                int checkNum = 0;
                ForEach(element =>
                {
                    int spec_id = element.GetData<int>("spec_id");
                    int defect = element.GetData<int>("defect");
                    specNum = element.Field("num").IntegerValue;
                    checkNum = element.Field("check_num").IntegerValue;
                    Dictionary<string, object> item = new Dictionary<string, object>
                        {
                            {"spec_id", spec_id},
                            {"defect", defect},
                            {"num", checkNum},
                        };
                    detailList.Add(item);
                    if (snMap.ContainsKey(spec_id))
                    {
                        item["sn_list"] = snMap[spec_id];
                    }
                }, "#goods_list>tr:not(.header)");
                DB.Exec("wms.stockout.Sales.registerPickError", stockoutIdList, detailList);
                // The order is recorded in errorStockoutIdList, and the current spec and serial
                // list are reset so the next scan starts fresh.
                errorStockoutIdList.Add(stockoutId);
                curSpecId = 0;
                Q("#stockout_sn_list").ListViewClear();
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
            // In pick-list mode the order is unloaded so the next one can be taken from the list.
            if (examineByPicklist)
            {
                stockoutId = 0;
            }
            return true;
        }

        /// <summary>
        /// Suspends an unfinished single order. It needs a loaded order, and it quietly does
        /// nothing when the order is already complete. It then sends the current counts to
        /// examineHang, switches the view and clears the window's per-order state.
        /// </summary>
        [Click("#btn_hang")]
        void OnClickHang()
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, examineByPicklist ? (lastPickOrderId == 0 ? TAG.ExaminePickListList : TAG.RegPickOrder) : (useScCode ? TAG.RegPickOrder : TAG.ExaminePickList));
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                return;
            }
            if (CheckIfExamineComplete(false))
            {
                return;
            }
            // Refused before the barcodes below are taken out of barcodeMap, so they stay for the
            // submit.
            if (stockoutIdList.Count > 1)
            {
                throw new AlertException("爆款验货状态下，无法挂起");
            }

            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            int specNum = 0;
            int checkNum = 0;
            ForEach(element =>
            {
                int spec_id = element.GetData<int>("spec_id");
                int scan_type = element.GetData<int>("scan_type");
                specNum = element.Field("num").IntegerValue;
                checkNum = element.Field("check_num").IntegerValue;
                // In isScCode mode only rows whose count equals num are sent, without serial or
                // barcode lists. Otherwise every row is sent with its serial, forced-serial and
                // barcode lists.
                if (isScCode)
                {
                    if (specNum == checkNum)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>
                        {
                            {"spec_id", spec_id},                            
                            {"scan_type", scan_type},                            
                            {"check_num", checkNum}
                        };
                        detailList.Add(item);
                    }
                }
                else
                {
                    Dictionary<string, object> item = new Dictionary<string, object>
                        {
                            {"spec_id", spec_id},
                            {"scan_type", scan_type},
                            {"check_num", checkNum}
                        };
                    if (snMap.ContainsKey(spec_id))
                    {
                        item["sn_list"] = snMap[spec_id];                        
                    }
                    if (forceSnMap.ContainsKey(spec_id))
                    {
                        item["force_sn_list"] = forceSnMap[spec_id];
                    }
                    if (barcodeMap.ContainsKey(spec_id))
                    {
                        item["barcode_list"] = barcodeMap[spec_id];
                        // The barcodes are taken out of barcodeMap once attached, so a later
                        // submit of this order does not send them again.
                        barcodeMap.Remove(spec_id);
                    }
                   
                    detailList.Add(item);
                }
            }, "#goods_list>tr:not(.header)");
            isHangUp = true;
            DB.Call("wms.stockout.Sales.examineHang", stockoutId, detailList);
            
            // With examineRegPicker and the stockout_scan_picker setting on, the view returns to
            // picking-order intake and picker, packager and picker number are cleared. Otherwise
            // pick-list mode chooses by isAllExamined, and other modes choose by useScCode.
            bool pickerRight = LDB.Cfg.Get("stockout_scan_picker", false);
            if (examineRegPicker)
            {
                if (pickerRight)             
                {
                    controlList.SetValue(TAG.TakePickingOrder);
                    Q("#picker_list").SetValue(0);
                    Q("#packager_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
                else
                {
                    if (examineByPicklist)
                    {
                        controlList.SetValue(isAllExamined ? TAG.ExaminePickListList : TAG.RegPickOrder);
                    }
                    else
                    {
                        controlList.SetValue(useScCode ? TAG.RegPickOrder : TAG.ExaminePickList);
                    }
                }
            }
            else
            {
                if (examineByPicklist)
                {
                    controlList.SetValue(isAllExamined ? TAG.ExaminePickListList : TAG.RegPickOrder);
                }
                else
                {
                    controlList.SetValue(useScCode ? TAG.RegPickOrder : TAG.ExaminePickList);
                }
            }       
            // In pick-list mode this final choice, based on lastPickOrderId, replaces the one made
            // above.
            if (examineByPicklist)
            {
                controlList.SetValue(lastPickOrderId == 0 ? TAG.ExaminePickListList : TAG.RegPickOrder);
            }
            
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
            // Resets the per-order state: ids, unique-code collections, goods and serial lists,
            // base-info fields with their fuzzy marks, and the print status of -1.
            stockoutId = 0;
            curSpecId = 0;
            prevStockoutId = 0;
            warehouseId = 0;
            allScCodeList.Clear();
            scanScCodeList.Clear();
            allScCode2Spec.Clear();
            barcode2numInSc.Clear();
            Q("#goods_list").ListViewClear();
            Q("#sales_trade_base_info").ForEach(e => { e.SetValue("").RemoveAttr("fuzzy"); }, "edit[field],widget[field]");
            Q("#stockout_sn_list").ListViewClear();
            logisticsPrintStatus = -1;
        }


        /// <summary>
        /// Registers the unfinished order as short-picked. It refuses complete orders, orders
        /// examined by unique code (non-empty allScCodeList) and multi-order batches. Rows are sent
        /// like RegisterPickError but only for the single stockoutId. Unlike hang, the unique-code
        /// collections, logisticsPrintStatus and barcodeMap are not reset here.
        /// </summary>
        [Click("#btn_pick_lack")]
        void OnClickPickLack()
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, examineByPicklist ? (lastPickOrderId == 0 ? TAG.ExaminePickListList : TAG.RegPickOrder) : (useScCode ? TAG.RegPickOrder : TAG.ExaminePickList));
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                return;
            }
            if (CheckIfExamineComplete(false))
            {
                ShowErrorMsg("货品已核验完成，请确认提交", false, 0);
                return;
            }
            if (allScCodeList.Count > 0)
            {
                throw new AlertException("唯一码验货，无法标记缺货");
            }
            if (stockoutIdList.Count > 1)
            {
                throw new AlertException("爆款验货，无法标记缺货");
            }
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            int specNum = 0;
            int checkNum = 0;
            ForEach(element =>
            {
                int spec_id = element.GetData<int>("spec_id");
                int defect = element.GetData<int>("defect");
                specNum = element.Field("num").IntegerValue;
                checkNum = element.Field("check_num").IntegerValue;
                Dictionary<string, object> item = new Dictionary<string, object>
                        {
                            {"spec_id", spec_id},
                            {"defect", defect},
                            {"num", checkNum},
                        };
                detailList.Add(item);
                if (snMap.ContainsKey(spec_id))
                {
                    item["sn_list"] = snMap[spec_id];
                }
            }, "#goods_list>tr:not(.header)");
            DB.Call("wms.stockout.Sales.examineRegisterPickLack", stockoutId, detailList);
            errorStockoutIdList.Add(stockoutId);

            bool pickerRight = LDB.Cfg.Get("stockout_scan_picker", false);
            if (examineRegPicker)
            {
                if (pickerRight)
                {
                    controlList.SetValue(TAG.TakePickingOrder);
                    Q("#picker_list").SetValue(0);
                    Q("#packager_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
                else
                {
                    if (examineByPicklist)
                    {
                        controlList.SetValue(isAllExamined ? TAG.ExaminePickListList : TAG.RegPickOrder);
                    }
                    else
                    {
                        controlList.SetValue(useScCode ? TAG.RegPickOrder : TAG.ExaminePickList);
                    }
                }
            }
            else
            {
                if (examineByPicklist)
                {
                    controlList.SetValue(isAllExamined ? TAG.ExaminePickListList : TAG.RegPickOrder);
                }
                else
                {
                    controlList.SetValue(useScCode ? TAG.RegPickOrder : TAG.ExaminePickList);
                }
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
            stockoutId = 0;
            prevStockoutId = 0;
            warehouseId = 0;
            Q("#goods_list").ListViewClear();
            Q("#sales_trade_base_info").ForEach(e => { e.SetValue("").RemoveAttr("fuzzy"); }, "edit[field],widget[field]");
            curSpecId = 0;
            Q("#stockout_sn_list").ListViewClear();
        }

        /// <summary>
        /// The post-handling only runs when both the check and the database submit succeed; either
        /// failure returns false with nothing reset.
        /// </summary>
        bool SubmitExamine(bool isUniversal = false)
        {
            if (!SubmitExamineCheck())
            {
                return false;
            }
            List<Dictionary<string, object>> examinedGoodList = SubmitExamineFillDetailList(isUniversal);
            if (!SubmitExamineHandle(examinedGoodList, isUniversal))
            {
                return false;
            }
            SubmitExaminePostHandle();
            return true;
        }

        /// <summary>
        /// A submit is held back when package registration, scan-packager-after-examine and
        /// needCheckPackageBeforeSubmit are all set. Focus then goes to the package barcode field
        /// (fast examine or package-scan frame, with toScanPackage set) or to the scan field.
        /// OnSelectChangePackage clears the flag, so choosing a package lets the next submit
        /// through.
        /// </summary>
        bool SubmitExamineCheck()
        {
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择订单", false, examineByPicklist ? (lastPickOrderId == 0 ? TAG.ExaminePickListList : TAG.RegPickOrder) : (useScCode ? TAG.RegPickOrder : TAG.ExaminePickList));
                return false;
            }
            if (registerPackage && scanPackagerAfterExamin && needCheckPackageBeforeSubmit)
            {
                int controlListTag = controlList.IntegerValue;
                if (fastExamine || controlListTag == TAG.ScanPackageFrame)
                {
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                    toScanPackage = true;
                }
                else
                {
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                    toScanPackage = false;
                }
                return false;
            }
            return true;
        }

        [SelectChanged("#package")]
        void OnSelectChangePackage()
        {
            needCheckPackageBeforeSubmit = false;
        }

        /// <summary>
        /// Builds one entry per row, then copies the whole set once for each id in stockoutIdList
        /// and stamps each copy with stockout_id. Two orders and three rows give six entries, and
        /// an empty id list gives none. The copies are shallow, so serial and barcode lists are
        /// shared between them.
        /// </summary>
        List<Dictionary<string, object>> SubmitExamineFillDetailList(bool isUniversal)
        {
            List<Dictionary<string, object>> examinedGoodList = new List<Dictionary<string, object>>();
            foreach (Element element in Q("#goods_list").Rows())
            {
                int spec_id = element.GetData<int>("spec_id");
                int scan_type = element.GetData<int>("scan_type");
                // Rows never counted (scan_type 0) get a type here: rows needing examination get
                // UniversalNotUniCode or Universal depending on isUniversal, and the others get
                // IgnoreCheck.
                if (scan_type == 0)
                {
                    if (element.GetData<int>("is_not_need_examine") == 0)
                    {
                        scan_type = isUniversal ? (int)ScanType.UniversalNotUniCode : (int)ScanType.Universal;
                    }
                    else
                    {
                        scan_type = (int)ScanType.IgnoreCheck;
                    }
                }

                int num;
                // A universal submit sends the full num whatever was counted; a normal submit
                // sends check_num.
                if (isUniversal)
                {
                    num = element.Field("num").IntegerValue;
                }
                else
                {
                    num = element.Field("check_num").IntegerValue;
                }

                Dictionary<string, object> item = new Dictionary<string, object>
                    {
                        {"spec_id", spec_id},
                        {"num", num},
                        {"scan_type", scan_type},
                        {"defect", false}
                    };

                if (snMap.ContainsKey(spec_id))
                {
                    item["sn_list"] = snMap[spec_id];
                }
                if (forceSnMap.ContainsKey(spec_id))
                {
                    item["force_sn_list"] = forceSnMap[spec_id];
                }

                if (barcodeMap.ContainsKey(spec_id))
                {                    
                    item["barcode_list"] = barcodeMap[spec_id];
                    barcodeMap.Remove(spec_id);
                }

                examinedGoodList.Add(item);
            }
            List<Dictionary<string, object>> resultList = new List<Dictionary<string, object>>();
            
            foreach (int stockoutId in stockoutIdList) 
            {
                foreach (Dictionary<string, object> dic in examinedGoodList) 
                {
                    Dictionary<string,object> newDic = new Dictionary<string, object>(dic);
                    newDic["stockout_id"] = stockoutId;
                    resultList.Add(newDic);
                }
            }
            return resultList;
        }

        bool SubmitExamineHandle(List<Dictionary<string, object>> examinedGoodList, bool isUniversal)
        {
            // The picker is read from #picker_list at submit time, and the packager only when
            // isOpenPackageId is set.
            int pickerId = Q("#picker_list").IntegerValue;
            int packagerId = 0;
            if (isOpenPackageId)
            {
                packagerId = Q("#packager_list").IntegerValue;
            }
            
            
            bool hasRight = ModelUtils.HasRight("stock_salesout_check_out_check_checkbox", true);
            bool stockout_exam_nocheck = LDB.Cfg.Get("stockout_exam_nocheck", false);

            // After this branch the no-check mode is true exactly when the user has the checkbox
            // right and a row was ticked in this window.
            if (!hasRight || !isChecked)
            {
                stockout_exam_nocheck = false;
            }
            else if (isChecked)
            {
                stockout_exam_nocheck = true;
            }
            
            // An empty weight field is sent as -1; otherwise weight keeps the value it already
            // holds.
            string weightStr = Q("[field='weight']").StringValue;
            if (weightStr == string.Empty)
            {
                weight = -1;
            }
            using (DB.Protect(true, 180000))
            {
                // The mode argument follows the nested conditional: fast examine 1, else universal
                // 2, else no-check 3, else 0.
                IList result = (IList)DB.Call("wms.stockout.Sales.batchExamine", stockoutIdList, examinedGoodList, 
                    pickerId, fastExamine ? 1 : isUniversal ? 2 : stockout_exam_nocheck ? 3 : 0, operateTableName, packageId, 
                    IdenticalExamine, weight, packagerId);

                // A non-empty result holds errors. Multi-order batches get the full error list; a
                // single order shows the first entry's "error" text.
                if (result.Count > 0)
                {
                    if (stockoutIdList.Count > 1)
                    {
                        ShowErrorList(result, examinedGoodList, pickerId, isUniversal);
                    }
                    else
                    {
                        ShowErrorMsg(((IDictionary<string, object>)result[0])["error"].ToString(), false, 0);
                    }
                    
                    return false;
                }                
            }
            bool voiceSucc = false;
            // A spoken completion message replaces the short sound; the sound only plays when
            // spoken messages are off.
            if (speakVoiceAfterExamine)
            {
                voiceSucc = playVoice(currentUserName + " 验货完成");
            }
            else if (openVoicePrompt && audio != null && !voiceSucc)
            {
                audio.Play("s");
            }
            if (sendMsg)
            {
                DB.Call("setting.SysSetting.sendMessageToBot", string.Format("SubmitExamineHandle : \r\nisAllExamined:{0}\r\nlastPickOrderId:{1}\r\n{2}", isAllExamined, lastPickOrderId, Q("#stockout_list").Html));
            }
            ShowErrorMsg("验货完成", true, examineByPicklist ? (lastPickOrderId == 0 ? TAG.ExaminePickListList : TAG.RegPickOrder) : (useScCode ? TAG.RegPickOrder : TAG.ExaminePickList));
            return true;
        }

        /// <summary>
        /// Reloads the stockout rows of a pick order into #stockout_list from its template row. An
        /// empty result shows a message and returns, leaving the list and isAllExamined untouched.
        /// Rows coloured green or red count as examined, and isAllExamined stays true only when
        /// every row is one of them.
        /// </summary>
        void refreshStockoutListAfterExamine(int tmpPickOrderId)
        {

            IList result = (IList)DB.Call("wms.stockout.Sales.getStockoutListByPickOrderId", tmpPickOrderId);

            if (result.Count > 0)
            {
                Q("#error_tip").SetValue(string.Empty);
                Q("#stockout_list").ListViewClear();
            }
            else
            {
                ShowErrorMsg("波次中无出库单", false, TAG.ExaminePickListList, true, false, true, "波次中无出库单");
                return;
            }
            isAllExamined = true;
            foreach (IDictionary<string, object> item in result)
            {
                object src_order_no = item.GetValue("src_order_no", string.Empty);
                object stockout_id = item.GetValue("stockout_id", 0);
                object stockout_no = item.GetValue("stockout_no", string.Empty);
                object picklist_seq = item.GetValue("picklist_seq", 0);
                object status_str = item.GetValue("status_str", string.Empty);
                object consign_status_str = item.GetValue("consign_status_str", string.Empty);
                object block_reason = item.GetValue("block_reason", string.Empty);
                string color = item.GetValue("color", string.Empty).ToString();

                // Each row is a clone of the hidden template row, appended so the list keeps the
                // order the database returned.
                Element trElement = Q("#stockout_list_temp > tr").Clone().AppendTo(Q("#stockout_list"));
                trElement.SetAttr("stockout_id", stockout_id).SetAttr("stockout_no", stockout_no).SetAttr("picklist_seq", picklist_seq);
                trElement.Field("src_order_no").SetValue(src_order_no);
                trElement.Field("picklist_seq").SetValue(picklist_seq);
                trElement.Field("status_str").SetValue(status_str);
                trElement.Field("block_reason").SetValue(block_reason);
                trElement.Field("consign_status_str").SetValue(consign_status_str);
                trElement.SetStyleAttr("background-color", color);
                bool hasExamined = color == "green" || color == "red";
                trElement.SetAttr("has_examined", hasExamined);

                if (isAllExamined && hasExamined == false)
                {
                    isAllExamined = false;
                }
            }
            if (sendMsg)
            {
                DB.Call("setting.SysSetting.sendMessageToBot", 
                string.Format("refreshStockoutListAfterExamine : \r\nisAllExamined:" + isAllExamined + "\r\n{0}", Q("#stockout_list").Html));
            }
        }
    }
}
