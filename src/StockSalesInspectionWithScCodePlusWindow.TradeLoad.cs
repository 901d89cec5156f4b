/*
 * Keeps the examine window in step with the current order. refreshStockoutListColor reloads the
 * pick order's stockout statuses into the stockout table and sets the shared isAllExamined field.
 * loadTrade fills the window from one trade dictionary: base info, picker, package, goods rows,
 * the wall and carried-over unique-code scans, and the per-barcode quantity table. It returns true
 * only when the order still needs scanning. scanNextTrade and OnClickInputBarcode choose the next
 * controlList step. The package scan and the package selector share packageId and lastPackageId,
 * where lastPackageId holds the package that a repeated scan will confirm.
 */
using CommonUtil;
using fastJSON;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 出库验货(唯一码)窗口Plus版本
    /// </summary>
    partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object>
    {
        /// <summary>
        /// Reloads status, block reason, consign status and background colour for every non-header
        /// row of the stockout table, using the current pick order and errorStockoutIdList. It then
        /// recomputes isAllExamined across those rows. When chooseThis is true, the row whose
        /// stockout_id equals stockoutId is also highlighted.
        /// </summary>
        private void refreshStockoutListColor(int controlType = 3, bool chooseThis = false, bool checkIsAllExamine = true)
        {
            // Without a pick order there is nothing to query, so the table and isAllExamined are
            // left untouched.
            if (lastPickOrderId <= 0) return;
            Element lineTr = null;
            bool existErrorOrder = false;
            // Starts as true and is cleared by the first row that is not examined. If the table
            // has no data rows it stays true, which clears the goods list and sets control step 5
            // below.
            isAllExamined = true;
            var stockoutOrderList = (IList)DB.Call("wms.stockout.Sales.getStockoutListByPickOrderOrCart", string.Empty, lastPickOrderId, errorStockoutIdList);
            if (stockoutOrderList.Count <= 0)
            {
                ShowErrorMsg("波次中无可用出库单", false, 5, true);
                return;
            }
            int i = 0;
            // Strips every current-* marker from all cells first, so at most the one row matched
            // below ends up highlighted.
            Q("#stockout_list").UnselectAll();
            ForEach((tr) =>
            {
                for (int a = 0; a < tr.ChildrenCount; a++)
                {
                    tr.Child(a).RemoveAttr("current", true);
                    tr.Child(a).RemoveAttr("current-top", true);
                    tr.Child(a).RemoveAttr("current-bottom", true);
                    tr.Child(a).RemoveAttr("current-left", true);
                    tr.Child(a).RemoveAttr("current-right", true);
                }
            }, "#stockout_list>tr:not(.header)");

            ForEach((tr) =>
            {
                // Row i is paired with list entry i. The list must hold at least as many entries
                // as the table has data rows, or this index goes out of range.
                var orderInfo = (IDictionary<string, object>)stockoutOrderList[i];
                int old_stockout_id = tr.Attr("stockout_id").ToInteger();
                int new_stockout_id = orderInfo.GetValue("stockout_id", 0).ToInteger();
                object status_str = orderInfo.GetValue("status_str", string.Empty);
                object consign_status_str = orderInfo.GetValue("consign_status_str", string.Empty);
                object block_reason = orderInfo.GetValue("block_reason", string.Empty);
                string color = orderInfo.GetValue("color", string.Empty).ToString();
                // Remembers the row of the order being examined so it can be scrolled into view
                // after the loop.
                if (old_stockout_id == stockoutId)
                {
                    lineTr = tr;
                    if (chooseThis)
                    {
                        for (int a = 0; a < tr.ChildrenCount; a++)
                        {
                            tr.Child(a).SetAttr("current", string.Empty, true);
                            tr.Child(a).SetAttr("current-top", string.Empty, true);
                            tr.Child(a).SetAttr("current-bottom", string.Empty, true);
                            tr.Child(a).SetAttr("current-left", string.Empty, true);
                            tr.Child(a).SetAttr("current-right", string.Empty, true);
                        }
                    }
                }
                // The fast path applies when the row and the list entry at the same position carry
                // the same stockout id.
                if (old_stockout_id == new_stockout_id)
                {
                    tr.Field("status_str").SetValue(status_str);
                    tr.Field("block_reason").SetValue(block_reason);
                    tr.Field("consign_status_str").SetValue(consign_status_str);
                    tr.SetStyleAttr("background-color", color);
                }
                else
                {
                    // Positions differ, so the row's own id is looked up in the whole list. If no
                    // entry matches, the row gets the values of entry i, and new_stockout_id stays
                    // at that entry's id.
                    foreach (IDictionary<string, object> info in stockoutOrderList)
                    {
                        if (old_stockout_id == info.GetValue("stockout_id", 0).ToInteger())
                        {
                            new_stockout_id = info.GetValue("stockout_id", 0).ToInteger();
                            status_str = info.GetValue("status_str", string.Empty);
                            block_reason = info.GetValue("block_reason", string.Empty);
                            consign_status_str = info.GetValue("consign_status_str", string.Empty);
                            color = info.GetValue("color", string.Empty).ToString();
                            break;
                        }
                    }
                    tr.Field("status_str").SetValue(status_str);
                    tr.Field("block_reason").SetValue(block_reason);
                    tr.Field("consign_status_str").SetValue(consign_status_str);
                    tr.SetStyleAttr("background-color", color);
                }
                // A row counts as examined only when its colour is green or red and its id is not
                // in errorStockoutIdList. For example, a red row whose id is in the error list
                // counts as not examined and clears isAllExamined.
                var has_examined = (color == "green" || color == "red") && !errorStockoutIdList.Contains(new_stockout_id) ? true : false;
                tr.SetAttr("has_examined", has_examined);
                if (isAllExamined && !has_examined)
                {
                    isAllExamined = false;
                }
                if (!existErrorOrder && color == "red" && !errorStockoutIdList.Contains(new_stockout_id))
                {
                    existErrorOrder = true;
                }
                i++;
            }, "#stockout_list>tr:not(.header)");
            if (lineTr != null) lineTr.ScrollToView(false, false);
            // checkIsAllExamine only controls the message. The clearing below still runs whenever
            // every row is examined.
            if (isAllExamined && checkIsAllExamine)
            {
                ShowErrorMsg("波次中无可用出库单", false, 5, true, false, false, "波次中无可用出库单");
            }
            if (isAllExamined)
            {
                Q("#goods_list").ListViewClear();
                controlList.SetValue(5, true);
            }
        }
        /// <summary>
        /// Loads one trade into the window and returns true when the order is ready to be scanned.
        /// It returns false for null input, an aborted unique-code mismatch, an order already
        /// examined, or an order that CheckIfExamineComplete reports as complete. The direct casts
        /// need stockout_id, warehouse_id, logistics_id, shop_id, picker_id, package_id,
        /// consign_status and is_split to be present with the cast types.
        /// </summary>
        private bool loadTrade(IDictionary<string, object> tradeInfo, int controlType, int scanSpecId = 0, string logisticsOrtradeNo = "")
        {
            if (tradeInfo == null) return false;
            IList details = (IList)tradeInfo["details"];
            stockoutId = (int)tradeInfo["stockout_id"];
            // When not examining by pick list, every stockout id in the trade's list is examined
            // together. Otherwise only this trade's own stockout id is used.
            if (!examineByPicklist)
            {
                IList stockoutIdArr = (IList)tradeInfo["stockout_id_list"]; ;
                stockoutIdList.Clear();
                foreach (int stockoutId in stockoutIdArr)
                {
                    stockoutIdList.Add(stockoutId);
                }
            }
            else
            {
                stockoutIdList.Clear();
                stockoutIdList.Add(stockoutId);
            }
            warehouseId = (int)tradeInfo["warehouse_id"];
            logisticsId = (int)tradeInfo["logistics_id"];
            logisticsNo = (string)tradeInfo["logistics_no"];
            shopId = (int)tradeInfo["shop_id"];
            // 出库单与子项
            specIdArr.Clear();
            suiteIdArr.Clear();
            snMap.Clear();
            // Fuzzy runs on the dictionary before it is bound, and the three address and name
            // fields are then marked with the fuzzy attribute.
            Fuzzy(tradeInfo);
            Q("#sales_trade_base_info").Bind(tradeInfo);
            Q("#edt_adrr").SetAttr("fuzzy");
            Q("#edt_sendto").SetAttr("fuzzy");
            Q("#customer_nickname").SetAttr("fuzzy");
            bool is_split = (bool)tradeInfo["is_split"];
            if (!is_split)
            {
                Q("#lab_is_split").SetValue(string.Empty);
            }
            else
            {
                Q("#lab_is_split").SetValue("拆分过");
            }
            // Picker precedence: the trade's own picker first. Without one, the picker is cleared
            // unless examineRegPicker is set and the window already holds a scanned pickerId,
            // which is then reused.
            int picker_id = (int)tradeInfo["picker_id"];
             if (picker_id > 0)
            {
                Q("#picker_list").SetValue(picker_id);
                Employee employee = EmployeeModel.GetEmployee(picker_id, EmployeeRole.PICKER);
                Q("#edt_user_no_picker").SetValue(employee == null ? string.Empty : "工号:" + employee.NO);
            }
            else if (!examineRegPicker)
            {
                Q("#picker_list").SetValue(0);
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
            else if (pickerId > 0)
            {
                Q("#picker_list").SetValue(pickerId);
                Q("#edt_user_no_picker").SetValue("工号:" + pickerEmployeeNo);
            }
            else
            {
                Q("#picker_list").SetValue(0);
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
            // The value -1 means no package. A positive package_id from the trade replaces it, and
            // lastPackageId mirrors it so that scanning that same package is accepted at once.
            packageId = -1;
            int package_id = (int)tradeInfo["package_id"];
            if (package_id > 0)
                packageId = package_id;
            // Set to true so submission checks the package until a package barcode is scanned in
            // OnClickInputBarcode.
            checkPackageBeforeSubmit = true;
            lastPackageId = packageId;

            Q("[field='package_id']").SetValue(packageId);
            Element goodsList = Q("#goods_list");
            goodsList.ListViewClear();
            Q("#stockout_sn_list").ListViewClear();
            // speakInfo is emptied before the goods loop; after the loop it is joined with spaces
            // and passed to playVoice.
            speakInfo.Clear();
            foreach (IDictionary<string, object> item in details)
            {
                // Each goods row is cloned from the hidden template row and bound to its detail
                // item by rec_id.
                Q("#goods_list_temp>tr").Clone().AppendTo(goodsList, true).Bind(item, "rec_id", "wms.stockout.Sales.getDetailForExamine");
                long goods_label = item["goods_label"].ToLong();
                prePlayVoice(goods_label);
            }
            Dictionary<int, int> diff_dic = new Dictionary<int, int>();
            if (isScCode)
            {
                wallId = (int)tradeInfo["wall_id"];
                string wallNo = (string)tradeInfo["wall_no"];
                Q("#wall_list").ListViewClear();
                // The wall selector is reduced to "-1, none" plus this trade's wall and is locked.
                // The abort path below rebuilds the full option list from wallElementList.
                OptionList wallInfos = new OptionList()
                    {
                        {-1,"无"},
                        {wallId,wallNo},
                    };
                Q("#wall_list").FillOptions(wallInfos);
                Q("#wall_list").SetValue(wallId);
                Q("#wall_list").SetAttr("disabled");
            }
            // Scans made before this trade was loaded must fit it. A spec fails when the new order
            // has no row for it, or has fewer units than were scanned. For example, 3 scanned
            // units of a spec against a row num of 2 fails.
            if (isScCode && scanedSpecAndNum.Count > 0)
            {
                // 订单与之前货品是否相同开始
                foreach (var item in scanedSpecAndNum)
                {
                    int key = item.Key;
                    int num = item.Value;
                    Element goodsTr = Q($"#goods_list>tr[data-spec_id={key}]");
                    if (goodsTr == null || num > goodsTr.Field("num").IntegerValue)
                    {
                        // Accepting discards the earlier wall, orders, scans and saved rows.
                        // diff_dic is replaced with an empty one, so the carried-over check_num
                        // values below are skipped.
                        if (Confirm("订单与之前货品不符，是否清空并验货当前订单？"))
                        {
                            wallId = -1;
                            scCodeOrderIdList.Clear();
                            scCodeOrderDetailList.Clear();
                            scanedSpecAndNum.Clear();
                            orderElementList.Clear();
                            goodsElementList.Clear();
                            diff_dic = new Dictionary<int, int>();
                            break;
                        }
                        // Declining restores the window to its earlier state. It clears the trade
                        // fields, puts back the saved goods, stockout and wall rows and reselects
                        // lastWallId, then returns false without loading this trade.
                        allScCodeList.Clear();
                        scanScCodeList.Clear();
                        allScCode2Spec.Clear();
                        barcode2numList.Clear();
                        logisticsPrintStatus = -1;
                        logisticsId = 0;
                        stockoutId = 0;
                        stockoutIdList.Clear();
                        warehouseId = 0;
                        logisticsNo = string.Empty;
                        shopId = 0;
                        Q("#sales_trade_base_info").ForEach(e => e.SetValue(string.Empty).RemoveAttr("fuzzy"), "edit[field],widget[field]");
                        Q("#lab_is_split").SetValue(string.Empty);
                        Q("#picker_list").SetValue(0);
                        Q("#edt_user_no_picker").SetValue(string.Empty);
                        packageId = -1;
                        lastPackageId = -1;
                        Q("[field='package_id']").SetValue(packageId);
                        goodsList.ListViewClear();
                        foreach (var tr in goodsElementList)
                        {
                            tr.AppendTo(goodsList,true);
                        }
                        Q("#stockout_list").ListViewClear();
                        foreach (var tr in orderElementList)
                        {
                            tr.AppendTo(Q("#stockout_list"), true);
                        }
                        speakInfo.Clear();
                        Q("#wall_list").ListViewClear();
                        OptionList wallInfos = new OptionList();
                        foreach (var item2 in wallElementList)
                        {
                            object wallNo = item2["text"];
                            object wallId = item2["value"];
                            wallInfos.Add(wallId, wallNo);
                        }
                        Q("#wall_list").FillOptions(wallInfos);
                        Q("#wall_list").SetValue(lastWallId);
                        Q("#wall_list").RemoveAttr("disabled");
                        return false;
                    }
                    diff_dic.Add(key, num);
                }
                // Every earlier scan fitted, so the scanned counts are copied into the new goods
                // rows as check_num.
                if (diff_dic.Count > 0)
                {
                    foreach (var item in scanedSpecAndNum)
                    {
                        int key = item.Key;
                        int num = item.Value;
                        Element goodsTr = Q($"#goods_list>tr[data-spec_id={key}]");
                        if (goodsTr != null)
                        {
                            goodsTr.Field("check_num").SetValue(num);
                            RefreshRowColor(goodsTr);
                        }
                    }
                }
                // 订单与之前货品是否相同结束
                List<Element> trs = new List<Element>();
                // Rows are collected first and destroyed after the ForEach finishes, so the table
                // is not changed while it is being walked. Only the row of the loaded stockout
                // remains.
                ForEach(element =>
                {
                    int old_stockout_id = element.Attr("stockout_id").ToInteger();
                    if (stockoutId != old_stockout_id)
                    {
                        trs.Add(element);
                    }
                }, "#stockout_list>tr:not(.header)");
                foreach (var element in trs)
                {
                    element.Destroy(true, true);
                }
                scanedSpecAndNum.Clear();
            }
            // 获取商品数量
            int total_num = 0, total_scan_num = 0;
            // In one pass this sums ordered and scanned units, marks fully scanned rows as pass,
            // locks check_num, and, with unique codes on, builds barcode2numList.
            foreach (Element tr in goodsList.Rows())
            {
                int specId = tr.GetData("spec_id", 0);
                int num = tr.Field("num").IntegerValue;
                int check_num = tr.Field("check_num").IntegerValue;
                total_num += num;
                total_scan_num += check_num;
                if (num == check_num)
                {
                    tr.SetAttr("status", "pass");
                    tr.SetAttr("pass", 1);
                    // For a completed row, every unique code mapped to its spec is counted as
                    // scanned.
                    if (isScOpen && allScCode2Spec.ContainsValue(specId))
                    {
                        foreach (var item in allScCode2Spec)
                        {
                            if (specId == item.Value)
                            {
                                scanScCodeList.Add(item.Key);
                            }
                        }
                    }
                }
                tr.Field("check_num").SetState(ElementState.STATE_DISABLED);
                // Rows flagged as not needing examination get the warn status. Their codes are
                // added as scanned as well, so the same code can be added twice if the row was
                // also complete.
                if (tr.GetData("is_not_need_examine", 0) != 0)
                {
                    tr.SetAttr("status", "warn");
                    if (isScOpen && allScCode2Spec.ContainsValue(specId))
                    {
                        foreach (var item in allScCode2Spec)
                        {
                            if (specId == item.Value)
                            {
                                scanScCodeList.Add(item.Key);
                            }
                        }
                    }
                }
                // 查看虚拟无需验货是否需要操作库存
                if (isScOpen)
                {
                    string barcode = tr.Field("barcode").StringValue.Trim();
                    if (tr.GetData("is_not_need_examine", 0) != 0)
                    {
                        // Rows that share the same upper-cased barcode add to one entry.
                        if (!barcode2numList.ContainsKey(barcode.ToUpper()))
                            barcode2numList.Add(barcode.ToUpper(), 0);
                    }
                    else
                    {
                        // num is reduced once for each unique code mapped to this spec. For
                        // example, num 5 with two codes and check_num 1 gives 5 - 2 = 3, then 3 -
                        // 1 = 2 is added to the barcode's entry.
                        if (allScCode2Spec.ContainsValue(specId))
                        {
                            foreach (int item in allScCode2Spec.Values)
                            {
                                if (item == specId)
                                {
                                    num--;
                                }
                            }
                        }
                        if (num >= 0)
                        {
                            barcode2numList[barcode.ToUpper()] = barcode2numList.GetValue(barcode.ToUpper()) + num - check_num;
                        }
                        else
                        {
                            barcode2numList[barcode.ToUpper()] = barcode2numList.GetValue(barcode.ToUpper()) + num;
                        }
                    }
                }
            }
            Q("#txt_goodscount").SetValue(total_num.ToString());
            Q("#txt_scan_goodscount").SetValue(total_scan_num.ToString());
            int consign_status = (int)tradeInfo["consign_status"];
            // Bit 1 of consign_status marks the stockout as already examined, so loading stops
            // after the counts are shown.
            if ((consign_status & 1) > 0)
            {
                ShowErrorMsg("出库单已验货", false, controlType, true);
                return false;
            }
            string text = string.Join(" ", speakInfo.ToArray());
            playVoice(text);
            if (CheckIfExamineComplete(true))
            {
                return false;
            }

            // A spec scanned before the order was loaded is passed on to ScanGoods together with
            // the logistics or trade number.
            if (scanSpecId > 0)
            {
                ScanGoods(logisticsOrtradeNo);
            }
            // Set before submitting so that any video recording refers to this stockout.
            videoStockoutId = stockoutId;
            if (fastExamine)
            {
                SubmitExamine(true);
            }
            if (isRecordVideo && isRecordVideoRight)
            {
                BeginRecordVideo(string.Empty);
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("n");
            }
            return true;
        }
        /// <summary>
        /// Picks the control step that follows a finished order. Pick-list mode refreshes the
        /// stockout table first and uses step 5 when no pick order is set, else step 3. Unique-code
        /// mode always uses step 3. Otherwise step 1 is used when both the stockout_scan_picker
        /// setting and examineRegPicker are on, else step 2.
        /// </summary>
        private void scanNextTrade()
        {
            if (examineByPicklist)
            {
                refreshStockoutListColor(lastPickOrderId == 0 ? 5 : 3);
                controlList.SetValue((lastPickOrderId == 0 ? 5 : 3));
                return;
            }
            if (useScCode)
            {
                controlList.SetValue(3);
                return;
            }
            bool scan_picker = LDB.Cfg.Get("stockout_scan_picker", false);
            if (scan_picker && examineRegPicker)
            {
                controlList.SetValue(1);
            }
            else
            {
                controlList.SetValue(2);
            }
        }
        [Click("#btn_input_barcode")]
        void OnClickInputBarcode()
        {
            // Stays false when package registration is off, so the click then changes no step.
            bool can_next = false;
            // 验货
            if (registerPackage)
            {
                string barcode = Q("#edt_barcode").StringValue;
                if (barcode == string.Empty)
                {
                    Alert("请扫描包装条码");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                GoodsBriefInfo info = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode, true);
                if (info == null)
                {
                    ShowErrorMsg("无效包装", false, 0, true);
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                // A packageId of -1 or 0 means no package is assigned yet, so the scanned package
                // is taken at once.
                if (packageId <= 0 && packageId >= -1)
                {
                    packageId = info.TargetId;
                }
                else
                {
                    // A package is already assigned, and a different one must be scanned twice.
                    // For example, with package 7 assigned, scanning 9 stores 9 and warns;
                    // scanning 9 again matches lastPackageId and is accepted. Scanning 7 is
                    // accepted at once because loadTrade set lastPackageId to 7.
                    if (lastPackageId == info.TargetId)
                    {
                        packageId = info.TargetId;
                    }
                    else
                    {
                        lastPackageId = info.TargetId;
                        Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        ShowErrorMsg("当前选择包装为非指定包装，请重复扫描该包装以确认使用该包装", 
                            false, 0, true, true, true, "包装不一致，请重复扫描");
                        return;
                    }
                }
                lastPackageId = packageId;
                // A confirmed package scan removes the need for the package check at submit.
                checkPackageBeforeSubmit = false;
                Q("[field='package_id']").SetValue(packageId);
                Q("#edt_barcode").SetValue(string.Empty);
                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);

                // Fast examine submits immediately. Otherwise the flow moves on only if the order
                // is already complete, and returns to step 3 when it is not.
                if (fastExamine)
                {
                    SubmitExamine(true);
                    can_next = true;
                }
                else if (CheckIfExamineComplete(true))
                {
                    can_next = true;
                }
                else
                {
                    controlList.SetValue(3);
                    can_next = false;
                }
            }
            if (can_next)
            {
                bool scan_picker = LDB.Cfg.Get("stockout_scan_picker", false);
                // After a finished order, the next step is picker scanning, with picker and
                // packager cleared, when both settings ask for it. Otherwise it is step 5 in
                // pick-list mode, step 3 with unique codes, or step 2.
                if (examineRegPicker)
                {
                    if (scan_picker)
                    {
                        controlList.SetValue(1);
                        Q("#picker_list").SetValue(0);
                        Q("#packager_list").SetValue(0);
                        Q("#edt_user_no_picker").SetValue(string.Empty);
                    }
                    else
                    {
                        if (examineByPicklist)
                        {
                            controlList.SetValue(5);
                        }
                        else
                        {
                            controlList.SetValue(useScCode ? 3 : 2);
                        }
                    }
                }
                else
                {
                    if (examineByPicklist)
                    {
                        controlList.SetValue(5);
                    }
                    else
                    {
                        controlList.SetValue(useScCode ? 3 : 2);
                    }
                }
            }
            // With a package chosen and packager scanning not required after examination,
            // isScanPackage is switched off.
            if (registerPackage && !scanPackagerAfterExamin && packageId != -1)
            {
                isScanPackage = false;
            }
        }
        [SelectChanged("[field='package_id']")]
        void OnSelectChangePackage(Element e)
        {
            // lastPackageId follows the selection, so a later barcode scan of the chosen package
            // is accepted on the first try.
            packageId = e.IntegerValue;
            lastPackageId = packageId;
        }
    }
}
