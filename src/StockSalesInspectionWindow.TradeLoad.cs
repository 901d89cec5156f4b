/*
 * Drives the stockout-loading side of sales inspection: scanning a pick order or cart fills the
 * stockout list, and a stockout is then chosen by double-clicking a row or, in picklist mode, by
 * scanning goods. loadTrade shows the chosen stockout and its goods, and
 * refreshStockoutListColorAndStatus recolours the list from the same result. Package barcode scans
 * and controlList then move the window to its next step. The methods share window state, mainly
 * lastPickOrderId, lastPickOrderOrCart, stockoutId, errorStockoutIdList, isAllExamined and
 * packageId/lastPackageId. scanGoodsFindTrade relies on ScanPickOrderOrCart having set
 * lastPickOrderId and on stockoutId still being 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using fastJSON;
namespace LorreZo.Control
{
    partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// 扫描波次号或挂筐号
        /// </summary>
        /// <param name="pickOrderOrCart">波次号或挂筐号</param>
        /// <returns></returns>
        private bool ScanPickOrderOrCart(string pickOrderOrCart)
        {
            // When operate-table mode is on, nothing can be scanned until an operate table has
            // been scanned.
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 5, true, false, false, string.Empty);
                return false;
            }

            if (string.IsNullOrEmpty(pickOrderOrCart))
            {
                ShowErrorMsg("输入不能为空", false, 5, true, false, false, string.Empty);
                return false;
            }

            // Scanning the code that is already loaded returns false with no message, so the
            // current list is not rebuilt.
            if (lastPickOrderOrCart == pickOrderOrCart)
            {
                return false;
            }

            // stockoutId is reset before the query, so it stays 0 even when no stockouts are
            // found. scanGoodsFindTrade only proceeds while it is 0.
            stockoutId = 0;
            // Each element is a dictionary for one stockout row. The code reads them through
            // IDictionary<string, object> below.
            var stockoutList = (System.Collections.IList)DB.Call("wms.stockout.Sales.getStockoutListByPickOrderOrCart", new object[]{ pickOrderOrCart });
            // The code is only remembered and the list only cleared when rows come back. An empty
            // result leaves the previous list on screen.
            if (stockoutList.Count > 0)
            {
                Q("#error_tip").SetValue(string.Empty);
                lastPickOrderOrCart = pickOrderOrCart;
                Q("#stockout_list").ListViewClear();
            }
            else
            {
                ShowErrorMsg("波次中无可用出库单", false, 5, true, false, true, "波次中无可用出库单");
                return false;
            }
            var hasRedOrder = false;
            foreach (System.Collections.Generic.IDictionary<string, object> item in stockoutList)
            {
                // After the loop, lastPickOrderId holds the pick_order_id of the last row, or 0
                // when that key is missing.
                if (lastPickOrderId != CommonUtil.ExtensionMethods.ToInteger(CommonUtil.ExtensionMethods.GetValue(item, "pick_order_id", 0)))
                {
                    lastPickOrderId = CommonUtil.ExtensionMethods.ToInteger(CommonUtil.ExtensionMethods.GetValue(item, "pick_order_id", 0));
                }
                var src_order_no = CommonUtil.ExtensionMethods.GetValue(item, "src_order_no", string.Empty);
                var stockout_id = CommonUtil.ExtensionMethods.GetValue(item, "stockout_id", 0);
                var stockout_no = CommonUtil.ExtensionMethods.GetValue(item, "stockout_no", string.Empty);
                var picklist_seq = CommonUtil.ExtensionMethods.GetValue(item, "picklist_seq", 0);
                var status_str = CommonUtil.ExtensionMethods.GetValue(item, "status_str", string.Empty);
                var consign_status_str = CommonUtil.ExtensionMethods.GetValue(item, "consign_status_str", string.Empty);
                var block_reason = CommonUtil.ExtensionMethods.GetValue(item, "block_reason", string.Empty);
                string color = CommonUtil.ExtensionMethods.GetValue(item, "color", string.Empty).ToString();

                // Each row is a clone of the hidden template row. Its attributes are read back
                // later by the double-click, clear-flag and refresh handlers.
                var stockoutTr = Q("#stockout_list_temp>tr").Clone().AppendTo(Q("#stockout_list"));
                stockoutTr.SetAttr("stockout_id", stockout_id).SetAttr("stockout_no", stockout_no).SetAttr("picklist_seq", picklist_seq);
                stockoutTr.Field("src_order_no").SetValue(src_order_no);
                stockoutTr.Field("picklist_seq").SetValue(picklist_seq);
                stockoutTr.Field("status_str").SetValue(status_str);
                stockoutTr.Field("block_reason").SetValue(block_reason);
                stockoutTr.Field("consign_status_str").SetValue(consign_status_str);
                stockoutTr.SetStyleAttr("background-color", color);
                // A green or red row counts as examined, and double-click refuses to load it. Any
                // other colour, including none, leaves the row selectable.
                var hasExamined = color == "green" || color == "red";
                stockoutTr.SetAttr("has_examined", hasExamined ? true : false);
                // A red row counts as blocked only if it is not in errorStockoutIdList; rows whose
                // flag was cleared are not counted.
                if (!hasRedOrder && color == "red" && !errorStockoutIdList.Contains((int)stockout_id))
                {
                    hasRedOrder = true;
                }
            }

            // With a blocked row the method returns false even though the list was built and
            // lastPickOrderOrCart was set. Scanning the same code again then returns silently.
            if (hasRedOrder)
            {
                var allOrderExamined = true;
                // Checks every data row. If all of them are examined the error uses step 5,
                // otherwise step 3.
                this.ForEach(tr =>
                {
                    var hasExamined = CommonUtil.ExtensionMethods.ToBool(tr.Attr("has_examined"));
                    if (allOrderExamined && !hasExamined)
                    {
                        allOrderExamined = false;
                    }
                },"#stockout_list>tr:not(.header)");

                ShowErrorMsg("存在拦截订单", false, allOrderExamined ? 5 : 3, true, false, true, "存在拦截订单");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Context-menu command that removes the short-pick or wrong-pick flag from the checked
        /// stockout row.
        /// </summary>
        [Command("#mnu_stockout_clear_flag")]
        private void OnClearErrorFlag(Element e)
        {
            // Only one checked row is handled; its stockout_id attribute identifies the stockout.
            var checkedTr = Q("#stockout_list>tr:checked");
            if (checkedTr == null)
            {
                Alert("请选择单据");
            }

            else if (Confirm("是否要清除单据的拣缺拣错标记？"))
            {
                // Only ids in errorStockoutIdList carry the flag. Any other id just gets an
                // informational alert.
                int stockoutId = CommonUtil.ExtensionMethods.ToInteger(checkedTr.Attr("stockout_id"));
                if (!errorStockoutIdList.Contains(stockoutId))
                {
                    Alert("单据无拣缺拣错标记，无需清除");
                }
                else
                {
                    // Clearing the colour and has_examined lets the row be double-clicked again.
                    // Removing the id also drops it from the list that scanGoodsFindTrade sends
                    // with each query.
                    checkedTr.SetStyleAttr("background-color", string.Empty);
                    checkedTr.SetAttr("has_examined", false);
                    errorStockoutIdList.Remove(stockoutId);

                    // Step 0 is passed here, the same value used for the invalid-package error in
                    // OnClickInputBarcode.
                    ShowErrorMsg("清除标记成功", false, 0, false, false, false, string.Empty);
                }
            }
        }

        /// <summary>
        /// 双击出库单列表，加载选中的出库单进行验货
        /// </summary>
        /// <param name="e"></param>
        [DblClickTR("#stockout_list>tr:not(.header)")]
        private void OnDclickStockoutList(Element e)
        {

            //验货中切换出库单需确认
            if (isStartExamine)
            {
                // Confirmation is skipped only when the current stockout is both complete and hung
                // up. Every other state asks first.
                if (!CheckIfExamineComplete(false) || !isHangUp)
                {
                    if (!Confirm("单子未完成验货、未挂起，切换单子将会导致无法保存进度，是否继续？"))
                    {
                        // On cancel the selection is cleared, so the double-clicked row does not
                        // stay highlighted.
                        Q("#stockout_list").UnselectAll();

                        return;
                    }
                }
            }

            // Read from the row attribute set when the row was built in ScanPickOrderOrCart.
            int selectedStockoutId = CommonUtil.ExtensionMethods.ToInteger(e.Attr("stockout_id"));

            // 判断该出库单是否已经验货
            var hasExamined = CommonUtil.ExtensionMethods.ToBool(e.Attr("has_examined"));
            // A row with has_examined true is rejected. The step is 5 when no pick order is
            // loaded, otherwise 3.
            if (hasExamined)
            {
                ShowErrorMsg("该出库单不可进行验货", false, lastPickOrderId == 0 ? 5 : 3, true, false, false, string.Empty);
                return;
            }

            //被标记为拣缺拣错的出库单不可验货
            if (errorStockoutIdList.Contains(selectedStockoutId))
            {
                // Flagged stockouts must have their flag cleared through the context-menu command
                // before they can be loaded.
                Alert("当前单据被标记为“拣缺、拣错”，请先处理再验货!");
                return;
            }

            // Both flags are reset before loading, so the new stockout starts outside the
            // examine-in-progress state.
            isStartExamine = false;
            isHangUp = false;
            Q("#error_tip").SetValue(string.Empty);
            string stockoutNo = e.Attr("stockout_no");
            // stockoutId is set before ScanTradeNo runs. From then on scanGoodsFindTrade rejects
            // goods scans until ScanPickOrderOrCart resets stockoutId to 0.
            stockoutId = CommonUtil.ExtensionMethods.ToInteger(e.Attr("stockout_id"));
            // Passes the stockout number and step 5 on to ScanTradeNo.
            ScanTradeNo(stockoutNo, 5);
        }

        /// <summary>
        /// 当出库单与波次勾选时候，需要使用扫商品时使用，由于执行查询同时使用UI控制，因此为同步
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private bool scanGoodsFindTrade(string barcode)
        {
            // Same operate-table guard as the pick-order scan, but errors use step 3.
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 3, true, false, false, string.Empty);
                return false;
            }

            if (string.IsNullOrEmpty(barcode))
            {
                ShowErrorMsg("扫描码不能为空", false, 3, true, false, false, string.Empty);
                return false;
            }

            // Proceeds only in picklist mode and only before a stockout has been chosen, meaning
            // stockoutId is 0.
            if (stockoutId != 0 || !examineByPicklist)
            {
                ShowErrorMsg("非波次验货（非波次验货的首次扫货品）", false, 3, true, false, false, string.Empty);
                return false;
            }

            //万能条码或者扫描了条码，直接返回，禁止使用万能条码和单品码验货
            if (barcode == universalBarcode || allScCodeList.Count > 0)
            {
                // Rejects both the universal barcode and any state in which unique codes were
                // already scanned, meaning allScCodeList is non-empty.
                ShowErrorMsg("波次验货不支持使用万能条码、唯一码验货", false, 3, true, false, false, string.Empty);
                return false;
            }

            IDictionary<string, object> tradeInfo = null;
            try
            {
                // Asks DB.Call for a stockout in the loaded pick order that still needs this
                // barcode. suiteInfo and the flagged stockout ids are passed along with it.
                tradeInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.findTradeAndDetaiInPickOrderByGoods", new object[]{
                    lastPickOrderId,
                    barcode,
                    suiteInfo,
                    errorStockoutIdList
                });
                // current_user_name is optional in the result, so currentUserName keeps its old
                // value when the key is absent.
                if (tradeInfo.ContainsKey("current_user_name"))
                {
                    currentUserName = (string)tradeInfo["current_user_name"];
                }

                // The unique-code barcode counts are emptied here because loadTrade rebuilds them
                // from the found stockout.
                if (isScOpen)
                {
                    barcode2numInSc.Clear();
                }
            }
            catch (DbException ex)
            {
                // Only a DbException whose SubCode is not "goods_ex" refreshes the stockout list,
                // through refreshStockoutListAfterExamine for lastPickOrderId.
                bool isNotAllExamine = ex.SubCode == "goods_ex";
                if (!isNotAllExamine)
                {
                    //这儿抛出异常又有两种情况：1.波次中的订单全部验货完毕；2.本次扫描的商品无可用订单
                    refreshStockoutListAfterExamine(lastPickOrderId);
                }

                // isAllExamined is read after that refresh, which can change it. The error then
                // uses step 5 when every order is done and step 3 otherwise.
                ShowErrorMsg(ex.Message, false, isAllExamined ? 5 : 3, true, false, false, string.Empty);
                Q("#stockout_list").UnselectAll();

                //波次中所有订单已经验货完毕，需要重置lastPickOrderId和lastPickOrderOrCart，
                //和重置isAllExamined，防止影响后续验货。
                if (isAllExamined)
                {
                    // Clearing lastPickOrderId and lastPickOrderOrCart means scanning the same
                    // wave code again is no longer ignored by ScanPickOrderOrCart's repeat check.
                    lastPickOrderId = 0;
                    lastPickOrderOrCart = string.Empty;
                    isAllExamined = false;
                    errorStockoutIdList.Clear();

                    //发送消息
                    if (sendMsg)
                        DB.Call("setting.SysSetting.sendMessageToBot", new object[]
                        {
                            "scanGoodsFindTrade : \r\nisAllExamined:" + isAllExamined + "\r\n" + Q("#stockout_list").Html
                        });
                }

                // Focus goes back to the scan box so the next barcode can be scanned straight
                // away.
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return false;
            }
            catch (System.Exception ex)
            {
                // Any other failure shows the message with step 3 and leaves the wave state
                // untouched.
                ShowErrorMsg(ex.Message, false, 3, true, false, false, string.Empty);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return false;
            }

            // These casts need the values to be boxed ints; any other numeric type would throw an
            // InvalidCastException.
            stockoutId = (int)tradeInfo["stockout_id"];
            logisticsPrintStatus = (int)tradeInfo["logistics_print_status"];

            //播放语音
            loadTrade(tradeInfo, 3);
            //刷新波次中所有订单的验货情况
            this.refreshStockoutListColorAndStatus(tradeInfo, chooseThis: true);

            // Marks inspection as started, so a later double-click on another row asks for
            // confirmation first.
            isStartExamine = true;

            //播报框号
            string msg = string.Empty;
            // Finds the row of the loaded stockout and builds its basket announcement. For
            // example, picklist_seq 7 gives "7筐".
            ForEach(tr =>
            {
                int rowStockoutId = CommonUtil.ExtensionMethods.ToInteger(tr.Attr("stockout_id"));
                if (rowStockoutId == stockoutId)
                {
                    int picklist_seq = CommonUtil.ExtensionMethods.ToInteger(tr.Attr("picklist_seq"));
                    msg = picklist_seq + "筐";
                }
            },"#stockout_list>tr:not(.header)");
            // Nothing is spoken if no row matches stockoutId.
            if (msg != string.Empty)
                playVoice(msg);
            return true;
        }

        /// <summary>
        /// 根据扫描结果、刷新波次中所有订单验货情况
        /// </summary>
        /// <param name="tradeInfo"></param>
        private void refreshStockoutListColorAndStatus(IDictionary<string, object> tradeInfo, int controlType = 3, bool chooseThis = false, bool checkIsAllExamine=true)
        {

            // Without a loaded pick order there is no list to refresh.
            if (lastPickOrderId <= 0)
            {
                return;
            }

            if (tradeInfo == null)
            {
                return;
            }

            Element lineTr = null;
            // 是否存在错误的订单
            bool existErrorOrder = false;
            // Starts as true and is cleared by the first row that is not examined. After the loop
            // it means every row is done.
            isAllExamined = true;
            // Rows are matched to this list by position first. The list therefore needs at least
            // as many entries as the table has data rows, or the indexing below throws.
            IList stockoutOrderList = (IList)tradeInfo["color_stockout_order"];
            if (stockoutOrderList.Count <= 0)
            {
                ShowErrorMsg("波次中无可用出库单", false, 5, true, false, false, string.Empty);
                return;
            }
            // Position of the current row among the data rows. It is advanced at the end of each
            // callback.
            int stockoutIndex = 0;
            // Selection and the cell-level current markers are wiped from every row before the
            // loaded stockout is marked again.
            Q("#stockout_list").UnselectAll();
            this.ForEach(tr =>
            {
                for (int i = 0; i < tr.ChildrenCount; i++)
                {
                    tr.Child(i).RemoveAttr("current");
                    tr.Child(i).RemoveAttr("current-top");
                    tr.Child(i).RemoveAttr("current-bottom");
                    tr.Child(i).RemoveAttr("current-left");
                    tr.Child(i).RemoveAttr("current-right");
                }
            },"#stockout_list>tr:not(.header)");
            //索引为index的出库单商品
            this.ForEach(tr =>
            {
                // The entry at the same position as the row is the first candidate for that row.
                IDictionary<string, object> orderInfo = (IDictionary<string, object>)stockoutOrderList[stockoutIndex];
                var rowStockoutId = CommonUtil.ExtensionMethods.ToInteger(tr.Attr("stockout_id"));
                int stockout_id = CommonUtil.ExtensionMethods.ToInteger(CommonUtil.ExtensionMethods.GetValue(orderInfo, "stockout_id", 0));
                var status_str = CommonUtil.ExtensionMethods.GetValue(orderInfo, "status_str", string.Empty);
                var consign_status_str = CommonUtil.ExtensionMethods.GetValue(orderInfo, "consign_status_str", string.Empty);
                var block_reason = CommonUtil.ExtensionMethods.GetValue(orderInfo, "block_reason", string.Empty);
                string color = CommonUtil.ExtensionMethods.GetValue(orderInfo, "color", string.Empty).ToString();

                //设置当前选中出库单
                if (rowStockoutId == stockoutId)
                {
                    // The row of the loaded stockout is kept for scrolling even when chooseThis is
                    // false.
                    lineTr = tr;
                    // Only with chooseThis are the current attributes put on each cell of that
                    // row, to mark it as the active stockout.
                    if (chooseThis)
                    {
                        for (int i = 0; i < tr.ChildrenCount; i++)
                        {
                            tr.Child(i).SetAttr("current", string.Empty);
                            tr.Child(i).SetAttr("current-top", string.Empty);
                            tr.Child(i).SetAttr("current-bottom", string.Empty);
                            tr.Child(i).SetAttr("current-left", string.Empty);
                            tr.Child(i).SetAttr("current-right", string.Empty);
                        }
                    }
                }

                // Fast path: the entry at the same position belongs to this row.
                if (rowStockoutId == stockout_id)
                {
                    tr.Field("status_str").SetValue(status_str);
                    tr.Field("block_reason").SetValue(block_reason);
                    tr.Field("consign_status_str").SetValue(consign_status_str);
                    tr.SetStyleAttr("background-color", color);
                }
                else
                {
                    //因为验货页面的出库单是有序列表，可以用快捷方式。
                    foreach (IDictionary<string, object> order in stockoutOrderList)
                    {
                        if (rowStockoutId == CommonUtil.ExtensionMethods.ToInteger(CommonUtil.ExtensionMethods.GetValue(order, "stockout_id", 0)))
                        {
                            stockout_id = CommonUtil.ExtensionMethods.ToInteger(CommonUtil.ExtensionMethods.GetValue(order, "stockout_id", 0));
                            status_str = CommonUtil.ExtensionMethods.GetValue(order, "status_str", string.Empty);
                            block_reason = CommonUtil.ExtensionMethods.GetValue(order, "block_reason", string.Empty);
                            consign_status_str = CommonUtil.ExtensionMethods.GetValue(order, "consign_status_str", string.Empty);
                            color = CommonUtil.ExtensionMethods.GetValue(order, "color", string.Empty).ToString();
                            break;
                        }
                    }

                    // If the loop found no entry with this row's id, the row still receives the
                    // values of the entry at its own position.
                    tr.Field("status_str").SetValue(status_str);
                    tr.Field("block_reason").SetValue(block_reason);
                    tr.Field("consign_status_str").SetValue(consign_status_str);
                    tr.SetStyleAttr("background-color", color);

                }
                //有颜色，且没有被标记为验货错误
                bool hasExamined = (color == "green" || color == "red") && !errorStockoutIdList.Contains(stockout_id);
                // The value is written as an attribute so that double-click and the all-examined
                // check in ScanPickOrderOrCart can read it from the row.
                tr.SetAttr("has_examined", hasExamined ? true : false);
                if (isAllExamined && !hasExamined)
                {
                    isAllExamined = false;
                }

                // A red order that is not flagged counts as an error order.
                if (!existErrorOrder && color == "red" && !errorStockoutIdList.Contains(stockout_id))
                {
                    existErrorOrder = true;
                }

                // The index moves forward for every row, whether or not the row matched its
                // positional entry.
                stockoutIndex++;
            },"#stockout_list>tr:not(.header)");

            //刷新滚动条
            if (lineTr != null)
            {
                // Scrolls the loaded stockout's row into view.
                lineTr.ScrollToView(false, false);
            }

            //消息会在全部订单扫描的时候出现，页面显示了波次中并无可用出库单。
            if (isAllExamined && checkIsAllExamine)
            {
                // Callers can pass checkIsAllExamine false to get the state update without this
                // message.
                ShowErrorMsg("波次中无可用出库单", false, 5, true, false, false, "波次中无可用出库单");
            }

            //发送消息
            if (sendMsg)
                DB.Call("setting.SysSetting.sendMessageToBot", new object[]
                {
                    "refreshStockoutListColorAndStatus : \r\nisAllExamined:" + isAllExamined + "\r\n" + Q("#stockout_list").Html
                });

            //如果全部订单都验货结束，则跳转后续操作
            if (isAllExamined)
            {
                // When every order is done, the goods table is emptied and the window goes to step
                // 5.
                Q("#goods_list").ListViewClear();
                controlList.SetValue(5);
            }
        }

        /// <summary>
        /// 将成功扫描到的订单信息加载到页面
        /// </summary>
        private bool loadTrade(IDictionary<string, object> tradeInfo, int controlType, int scanSpecId = 0, string logisticsOrtradeNo = "")
        {
            //是为扫描到出库单,异常信息已经被提示出来
            if (tradeInfo == null)
                return false;

            // details holds one dictionary per goods line. Each line becomes a row of #goods_list
            // below.
            System.Collections.IList details = (System.Collections.IList)tradeInfo["details"];
            // This overwrites stockoutId with the id returned in the result, whatever row was
            // double-clicked.
            stockoutId = (int)tradeInfo["stockout_id"];

            // Entries from both lists are appended. This method does not clear
            // barcodeAndSpecAndNum or barcode2spec2targetNum first.
            System.Collections.IList barcodeAndSpecAndNumList = (System.Collections.IList)tradeInfo["barcode_specId_uncheck_num"];
            System.Collections.IList spec2targetList = (System.Collections.IList)tradeInfo["spec_target_num"];

            foreach (object o in barcodeAndSpecAndNumList)
            {
                barcodeAndSpecAndNum.Add((IDictionary<string, object>)o);
            }

            foreach (object o in spec2targetList)
            {
                barcode2spec2targetNum.Add((IDictionary<string, object>)o);
            }

            //非波次验货为订单ID
            if (!examineByPicklist)
            {
                // Outside picklist mode the result supplies the full id list. In picklist mode the
                // list holds only the current stockout.
                IList stockoutIdArray = (IList)tradeInfo["stockout_id_list"];
                stockoutIdList.Clear();
                foreach (object s in stockoutIdArray)
                {
                    stockoutIdList.Add((int)s);
                }
            }
            else//波次验货为波次ID及子出库单ID
            {
                stockoutIdList.Clear();
                stockoutIdList.Add(stockoutId);
            }

            // These direct casts throw if a key is missing or holds another type, and then nothing
            // below runs.
            warehouseId = (int)tradeInfo["warehouse_id"];

            //加载物流ID
            logisticsId = (int)tradeInfo["logistics_id"];
            logisticsNo = (string)tradeInfo["logistics_no"];

            shopId = (int)tradeInfo["shop_id"];
            orderContainsSn = (bool)tradeInfo["order_contains_sn"];

            //加载筐号数和筐数
            int basketIndex = (int)tradeInfo["basket_index"];
            // Basket index and count are shown in the summary fields near the end of the method.
            int basketNum = (int)tradeInfo["basket_num"];

            //加载包装信息
            specIdArr.Clear();
            // The per-spec lookups are emptied here and refilled from details.
            suiteIdArr.Clear();
            snMap.Clear();
            barcodeMap.Clear();

            // Fuzzy receives the raw result before it is bound to the base-info panel.
            Fuzzy(tradeInfo);

            // Binds the stockout's base fields to the panel.
            Q("#sales_trade_base_info").Bind(tradeInfo);

            // After binding, the fuzzy attribute on the address, receiver and nickname fields is
            // set to an empty value.
            Q("#edt_adrr").SetAttr("fuzzy", string.Empty);
            Q("#edt_sendto").SetAttr("fuzzy", string.Empty);
            Q("#customer_nickname").SetAttr("fuzzy", string.Empty);

            // is_split only changes the label text: empty for false, the split marker for true.
            bool isSplit = (bool)tradeInfo["is_split"];
            // 判断是否拆分
            if (!isSplit)
            {
                Q("#lab_is_split").SetValue(string.Empty);
            }
            else
            {
                Q("#lab_is_split").SetValue("拆分过");
            }

            // Picker precedence: first the order's own picker, then 0 when picker registration is
            // off, then the saved pickerId, and otherwise 0.
            var orderPickerId = (int)tradeInfo["picker_id"];
            //如果订单上有打单人，那么显示订单上的打单人
            //如果订单上没有打单人，且有扫描按钮，那么下一次不需要查询打单人，肯定也是空白
            //如果订单上没有打单人，且有扫描按钮，那么下一次不需要查询打单人，初始值为扫描按钮后保存的值，扫描按钮后的切订单，不需要判定是否
            //包含打单人的值，因为切订单是以扫描波次/框开始的，扫描波次/框中没有判定上限制，会将第一个订单的值清空
            //如果订单上没有打单人，且没有扫描按钮，那么写入初始值为0
            if (orderPickerId > 0)
            {
                Q("#picker_list").SetValue(orderPickerId);
                // GetEmployee may return null, and the employee-number field is then left empty.
                Employee employee = EmployeeModel.GetEmployee(orderPickerId, EmployeeRole.PICKER);
                Q("#edt_user_no_picker").SetValue(employee == null ? string.Empty : ("工号:" + employee.NO));
            }
            else if (!examineRegPicker)
            {
                Q("#picker_list").SetValue(0);
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
            else if (pickerId > 0) // pickerId指扫描按钮后保存的永远不变的值
            {
                Q("#picker_list").SetValue(pickerId);
                Q("#edt_user_no_picker").SetValue("工号:" + pickerEmployeeNo);
            }
            else
            {
                Q("#picker_list").SetValue(0); //扫描波次之后，下一步骤时为0
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }


            // packageId -1 means no package is designated. A non-zero package_id from the order
            // replaces it.
            packageId = -1;
            int orderPackageId = (int)tradeInfo["package_id"];// 订单指定包装
            if (orderPackageId != 0)
            {
                packageId = orderPackageId;
            }

            // A package check is required again before submit until a package barcode is accepted
            // in OnClickInputBarcode.
            needCheckPackageBeforeSubmit = true;
            lastPackageId = packageId;
            // In display mode only the recommended package name is shown; otherwise the package
            // selector is set to packageId.
            if (isDisplayPack)
            {
                Q("#recommend_package").SetValue(tradeInfo["package_name"].ToString());
            }
            else
            {
                Q("[field='package_id']").SetValue(packageId);
            }

            Element goodsList = Q("#goods_list");
            goodsList.ListViewClear();
            Q("#stockout_sn_list").ListViewClear();
            specIdSet.Clear();
            goodsList.ListViewClear();
            // speakInfo is refilled by prePlayVoice for each goods line and spoken as one joined
            // message later.
            speakInfo.Clear();

            // 显示包装明细
            foreach (object detail in details)
            {
                IDictionary<string, object> dict = (IDictionary<string, object>)detail;
                // Each goods row is cloned from the template and bound by rec_id to the examine
                // detail query.
                Q("#goods_list_temp>tr").Clone().AppendTo(goodsList)
                    .Bind(dict, "rec_id", "wms.stockout.Sales.getDetailForExamine");

                long goodsLabel = CommonUtil.ExtensionMethods.ToLong(dict["goods_label"]);
                prePlayVoice(goodsLabel);

                // snMap groups serial numbers by spec id. A spec's list is only created when it
                // has at least one serial.
                var specId = CommonUtil.ExtensionMethods.ToInteger(dict["spec_id"]);
                System.Collections.IList snList = (System.Collections.IList)dict["sn_list"];
                List<string> specSnList = null;
                foreach (object sn in snList)
                {
                    if (snMap.ContainsKey(specId))
                    {
                        specSnList = snMap[specId];
                    }
                    else
                    {
                        specSnList = new List<string>();
                        snMap[specId] = specSnList;
                    }
                    specSnList.Add((string)sn);
                }

                // barcodeMap is built the same way as snMap, so specs without barcodes get no
                // entry.
                System.Collections.IList barcodeList = (System.Collections.IList)dict["barcode_list"];
                List<string> specBarcodeList = null;
                foreach (object barcode in barcodeList)
                {
                    if (barcodeMap.ContainsKey(specId))
                    {
                        specBarcodeList = barcodeMap[specId];
                    }
                    else
                    {
                        specBarcodeList = new List<string>();
                        barcodeMap[specId] = specBarcodeList;
                    }
                    specBarcodeList.Add((string)barcode);
                }
            }

            // 遍历订单中的所有包装,
            int count = 0;
            int check_count = 0;
            // Totals and row status come from the bound num and check_num fields, not from the raw
            // details.
            foreach (Element tr in goodsList.Rows())
            {
                var specId = tr.GetData("spec_id", 0);
                specIdSet.Add(specId);
                int num = tr.Field("num").IntegerValue;
                int checkNum = tr.Field("check_num").IntegerValue;
                count += num;
                check_count += checkNum;
                // Status rules: equal counts pass, fewer checked examining, more checked fail. For
                // example, num 3 with check 1 is examining and num 2 with check 3 is fail. A row
                // with nothing checked and num above 0 gets no status.
                if (num == checkNum)
                {
                    tr.SetAttr("status", "pass");
                    tr.SetAttr("pass", 1);
                    //单实物码规格验货结束后，添加到已验货单品码列表中，防止扫描过程中包装信息的示实物码数量为0
                    if (isScOpen && allScCode2Spec.ContainsValue(specId))
                    {
                        // Every unique code mapped to this spec is added to scanScCodeList once
                        // the spec is fully examined.
                        foreach (KeyValuePair<string, int> barcode2spec in allScCode2Spec)
                        {
                            if (specId == barcode2spec.Value)
                            {
                                scanScCodeList.Add(barcode2spec.Key);
                            }
                        }
                    }
                }
                else if (checkNum > 0 && num > checkNum)
                {
                    tr.SetAttr("status", "examining");
                }
                else if (checkNum > 0 && num < checkNum)
                {
                    tr.SetAttr("status", "fail");
                }
                // The check count is shown read-only, so it only changes through scanning.
                tr.Field("check_num").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);

                //无须验货设置警告色
                if (tr.GetData("is_not_need_examine", 0) != 0)
                {
                    // Warn replaces any pass, examining or fail status set above.
                    tr.SetAttr("status", "warn");

                    //单实物码规格验货结束后，添加到已验货单品码列表中，防止扫描过程中包装信息的示实物码数量为0
                    if (isScOpen && allScCode2Spec.ContainsValue(specId))
                    {
                        foreach (KeyValuePair<string, int> barcode2spec in allScCode2Spec)
                        {
                            if (specId == barcode2spec.Value)
                            {
                                scanScCodeList.Add(barcode2spec.Key);
                            }
                        }
                    }
                }

                //加载统一条码剩余数量
                var barcode = tr.Field("barcode").StringValue.Trim();
                // barcode2numInSc is keyed by the upper-cased barcode, so barcodes differing only
                // in case share one entry.
                if (isScOpen)
                {
                    if (tr.GetData("is_not_need_examine", 0) != 0)
                    {
                        // Rows that share the same upper-cased barcode add to one entry.
                        if (!barcode2numInSc.ContainsKey(barcode.ToUpper()))
                            barcode2numInSc.Add(barcode.ToUpper(), 0);
                    }
                    else
                    {
                        //这儿减掉唯一码的数量防止出错
                        if (allScCode2Spec.ContainsValue(specId))
                        {
                            // One is subtracted for each unique code mapped to this spec. For
                            // example, num 5 with two mapped codes becomes 3, and with check 1
                            // adds 2.
                            foreach (int specTemp in allScCode2Spec.Values)
                            {
                                if (specTemp == specId)
                                {
                                    num--;
                                }
                            }
                        }
                        // When the subtraction goes negative, the negative num is added and
                        // checkNum is ignored. For example, num 1 with three mapped codes adds -2.
                        if (num >= 0)
                            barcode2numInSc[barcode.ToUpper()] = barcode2numInSc.GetValue(barcode.ToUpper(), 0) + (num - checkNum);
                        else//数量为负时直接记录
                        {
                            barcode2numInSc[barcode.ToUpper()] = barcode2numInSc.GetValue(barcode.ToUpper(), 0) + num;
                        }
                    }
                }
            }

            // 更新商品总数量和已扫描数量
            Q("#txt_goodscount").SetValue(count.ToString());
            // The counts are totals over all goods rows: num into the goods count and check_num
            // into the scanned count.
            Q("#txt_scan_goodscount").SetValue(check_count.ToString());
            Q("#txt_basket_index").SetValue(basketIndex);
            Q("#txt_basket_num").SetValue(basketNum);

            // 如果已发货或已验货，则不需要再验货
            int consign_status = (int)tradeInfo["consign_status"];
            // Bit 1 of consign_status marks the stockout as already examined. For example, 3 & 1
            // is 1, so the method stops before any voice is played.
            if ((consign_status & 1) > 0)
            {
                ShowErrorMsg("出库单已验货", false, controlType, true, false, false, string.Empty);
                return false;
            }
            else
            {
                //一次播单品的语音,合集合并播放
                playVoice(string.Join(" ", speakInfo.ToArray()));
            }

            // If the stockout already counts as complete, the method returns false before any
            // scan, submit or recording step.
            if (CheckIfExamineComplete(true))
            {
                return false;
            }

            // A positive scanSpecId makes the method continue by scanning logisticsOrtradeNo
            // through ScanGoods.
            if (scanSpecId > 0)
            {
                ScanGoods(logisticsOrtradeNo);
            }

            // Recording is tied to the stockout that was just loaded.
            videoStockoutId = stockoutId;

            // Fast mode submits straight after loading, without waiting for further scans.
            if (fastExamine)
            {
                SubmitExamine(true);
            }

            //验证客户标注
            var tradeId = CommonUtil.ExtensionMethods.GetValue(tradeInfo, "trade_id", 0);
            // trade_id defaults to 0 when absent, and the cast needs a boxed int.
            List<int> tradeIds = new List<int>();
            tradeIds.Add((int)tradeId);
            CheckCustomerLabel(tradeIds);

            //启动时间录制
            if (isOpenTimeOut)
            {
                // With the timeout option, recording starts under plan 1, or under plan 0 only
                // while the plugin reports that it is working.
                if (isRecordVideo && isRecordVideoRight)
                {
                    //插件正在录制 || 不依赖插件录制
                    if ((videoRecordPlan == 0 && isZalnozaVideoWorking) || videoRecordPlan == 1)
                    {
                        BeginRecordVideoTimeOut(string.Empty);
                    }

                }
            }
            else
            {
                if (isRecordVideo && isRecordVideoRight)
                {
                    BeginRecordVideo(string.Empty);
                }
            }

            // Plays the "n" prompt only when voice prompts are enabled and an audio player exists.
            if (openVoicePrompt && audio != null)
            {
                this.audio.Play("n");
            }
            return true;
        }

        /// <summary>
        /// Picks the next step. Picklist mode goes to 5 if no pick order is loaded, otherwise 3.
        /// Unique-code mode goes to 3. Picker scanning goes to 1 when both the setting and picker
        /// registration are on, and everything else goes to 2.
        /// </summary>
        private void scanNextTrade()
        {
            //控制界面跳转
            if (examineByPicklist)
            {
                controlList.SetValue(lastPickOrderId == 0 ? 5 : 3);
                return;
            }

            if (useScCode)
            {
                controlList.SetValue(3);
                return;
            }

            // stockout_scan_picker is read from configuration and defaults to false.
            Boolean stockoutScanPicker = LDB.Cfg.Get("stockout_scan_picker", false);
            if (stockoutScanPicker && examineRegPicker)
            {
                controlList.SetValue(1);
            }
            else
            {
                controlList.SetValue(2);
            }
        }

        /// <summary>
        /// Handles a package barcode. Without registerPackage, only the bot message and the final
        /// navigation check run, and examineSuccess stays false.
        /// </summary>
        [Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            // Stays false unless a package is accepted and inspection is then submitted or found
            // complete.
            bool examineSuccess = false;
            if (registerPackage)
            {
                //需要扫描包装条码，检验扫描的包装条码是否和当前选择的包装一致
                string barcode = Q("#edt_barcode").StringValue;
                // An empty entry refocuses the barcode box and stops here.
                if (barcode == string.Empty)
                {
                    Alert("请扫描包装条码");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    return;
                }

                // An unknown barcode gives null and is rejected with step 0.
                GoodsBriefInfo info = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode, true);
                if (info == null)
                {
                    ShowErrorMsg("无效包装", false, 0, true, false, false, string.Empty);
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    return;
                }

                // Any package is accepted when none is designated (packageId -1 or 0) or when
                // multiple packages are allowed. Otherwise a different package must be scanned
                // twice. For example, designated 12, scan 15: rejected and lastPackageId becomes
                // 15; scanning 15 again is accepted.
                if (((packageId <= 0) && (packageId >= -1)) || scanMutilPackage)
                {
                    packageId = info.TargetId;
                }
                else if (lastPackageId == info.TargetId)
                {
                    packageId = info.TargetId;
                }
                else
                {
                    // Remembering the rejected package is what lets a second scan of the same
                    // barcode through.
                    lastPackageId = info.TargetId;
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    ShowErrorMsg("当前选择包装为非指定包装，请重复扫描该包装以确认使用该包装", false, 0, true, true, true, "包装不一致，请重复扫描");
                    return;
                }
                // After acceptance both ids agree, and the pre-submit package check is no longer
                // needed.
                lastPackageId = packageId;
                needCheckPackageBeforeSubmit = false;

                // Shows the accepted package in the selector.
                Q("[field='package_id']").SetValue(packageId);


                //重置扫描包装栏
                Q("#edt_barcode").SetValue(string.Empty);
                //设置扫描焦点
                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);

                //判断是否需要快速提交
                if (fastExamine)
                {
                    // Fast mode submits at once and counts as a successful inspection.
                    SubmitExamine(true);
                    examineSuccess = true;
                }
                else//判断是否需要验证完毕
                    if (CheckIfExamineComplete(true))
                    examineSuccess = true;
                else
                {
                    // Neither submitted nor complete, so the window goes back to step 3 for more
                    // scanning.
                    controlList.SetValue(3);
                    examineSuccess = false;
                }
            }

            //发送消息
            if (sendMsg)
                DB.Call("setting.SysSetting.sendMessageToBot", new object[]
                {
                    "OnClickInputBarcode : \r\nregisterPackage:" + registerPackage + "\r\nexamineSuccess:" + examineSuccess + "\r\nisAllExamined:" + isAllExamined + "\r\n" + Q("#stockout_list").Html
                });

            //跳转后续页面
            if (examineSuccess)
            {
                // Picker scanning takes precedence: it goes to step 1 and resets the picker,
                // packager and employee-number fields. Otherwise the step follows the same
                // picklist and unique-code rules as scanNextTrade.
                Boolean stockoutScanPicker = LDB.Cfg.Get("stockout_scan_picker", false);
                if (examineRegPicker)
                {
                    if (stockoutScanPicker)
                    {
                        controlList.SetValue(1);
                        Q("#picker_list").SetValue(0);
                        Q("#packager_list").SetValue(0);
                        Q("#edt_user_no_picker").SetValue(string.Empty);
                    }
                    else
                        if (examineByPicklist)
                        controlList.SetValue(isAllExamined ? 5 : 3);
                    else
                        controlList.SetValue(useScCode ? 3 : 2);
                }
                else
                    if (examineByPicklist)
                    controlList.SetValue(isAllExamined ? 5 : 3);
                else
                    controlList.SetValue(useScCode ? 3 : 2);
            }

            //禁止重复扫描包装
            if (registerPackage && !scanPackagerAfterExamin && packageId != -1)
            {
                // Once a package is set and packaging is not scanned after inspection, no further
                // package scan is requested.
                toScanPackage = false;
            }
        }

        /// <summary>
        /// A manual selection updates both ids. A later scan of a different package then needs the
        /// repeat-scan confirmation unless packageId is -1 or 0.
        /// </summary>
        [SelectChanged("[field='package_id']")]
        private void OnSelectChangePackage(Element e)
        {
            packageId = e.IntegerValue;
            lastPackageId = packageId;
        }
    }
}
