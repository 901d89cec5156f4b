/*
 * Drives the scan-to-find-order flows of a sales outbound inspection window: scanning a barcode to
 * pick a sorting wall, a barcode on a wall or a unique code to find orders, a pick order or cart
 * to list its orders, and a barcode inside a picking wave to pick one order. Candidate orders live
 * in scCodeOrderIdList, and their remaining per-spec quantities live in scCodeOrderDetailList.
 * matchScCodeOrdersByGoods narrows both on every scan, and drawStockoutList rebuilds the
 * #stockout_list rows from the survivors. Scanned goods are counted in #goods_list rows and in
 * scanedSpecAndNum. Once one order is chosen, control passes to ScanTradeNo or loadTrade, with
 * stockoutId holding the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Linq;
using System.Numerics;

namespace LorreZo.Control
{
    partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object>
    {
        /**
         * 根据扫描条码找出分拣墙，自动设置分拣墙
         */
        private bool scanGoodsFindWall(String scanNo)
        {
            // theSpecId above zero means a goods scan is already waiting for a wall choice, so a
            // second goods scan is refused until a wall is picked.
            if (theSpecId > 0)
            {
                //界面上已经有货
                ShowErrorMsg("已有货品，请选择/扫描分拣墙!", false, 6, true, false, true, string.Empty);
                return false;
            }

            // Resolves the barcode to a goods record; TargetId is the spec id used as the key for
            // walls, order details and goods rows.
            StockGoodsBriefInfo briefInfo = getGoodsByBarcode(scanNo);
            Q("#error_tip").SetValue(string.Empty);
            if (briefInfo.IsSuite)
            {
                ShowErrorMsg("唯一码：条码找单不支持组合装!", false, 3, true, false, true, string.Empty);
                return false;
            }
            // Resets the wall selector, enables it and reloads its options with only the walls
            // that hold this spec.
            Q("#wall_list").SetValue(-1);
            Q("#wall_list").RemoveAttr("disabled");
            Q("#wall_list").DbBindSelect("wms.stockout.Sales.getWallListByGoods", briefInfo.TargetId);
            // The count check treats one option as no matching wall, so at least two options are
            // needed before the spec is remembered in theSpecId for the wall scan that follows.
            if (A("#wall_list > popup > option").Count > 1) //#wall_list多于一个item说明有货品对应的分拣墙
            {
                ShowErrorMsg("请选择/扫描分拣墙", false, 6, false, false, true, string.Empty);
                theSpecId = briefInfo.TargetId;
            }
            else
            {
                ShowErrorMsg("没有分拣墙包含该货品", false, 3, true, false, true, string.Empty);
                return false;
            }

            // The goods row is added only after a wall is found, so a failed lookup leaves
            // #goods_list unchanged.
            addGoodsList(briefInfo.TargetId);
            return true;
        }

        /// <summary>
        /// Loads the orders on a wall that contain the spec, counts the first scanned unit against
        /// them, and draws only the orders that can still take it; returns the number of rows
        /// drawn, or 0.
        /// </summary>
        private int findScCodeTradeByWallAndSpecId(int wallId,int specId)
        {
            // The call returns a map with an "orders" list (one row per stockout) and a "details"
            // list whose rows carry stockout_id and a stockout2num map of spec id (as a string
            // key) to remaining quantity.
            var rowData = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.findScCodeTradeByWallAndSpecId", wallId,specId);

            var orderList=(IList)rowData["orders"];
            int num = orderList.Count;
            if (num < 1)
            {
                ShowErrorMsg("无可验订单！", false, 3, true, false, true, string.Empty);
                return 0;
            }
            var orderDetailList = (IList)rowData["details"];
            // Only stockout_id and stockout2num are copied, into fresh dictionaries, so the later
            // decrements in matchScCodeOrdersByGoods change these copies and not the rows of the
            // result map.
            scCodeOrderDetailList.Clear();
            foreach (IDictionary<string,object> row in orderDetailList)
            {
                IDictionary<string, object> hashDetail = new Dictionary<string, object>();
                hashDetail.Add("stockout_id", row["stockout_id"]);
                hashDetail.Add("stockout2num", row["stockout2num"]);
                scCodeOrderDetailList.Add(hashDetail);
            }
            // The scan that triggered this lookup counts as the first unit of the spec, so the
            // scanned tally restarts at 1.
            scanedSpecAndNum.Clear();
            scanedSpecAndNum.Add(specId, 1);
            scCodeOrderIdList.Clear();
            foreach (IDictionary<string, object> row in orderList)
            {
                scCodeOrderIdList.Add(row.GetValue("stockout_id", 0).ToInteger());
            }
            // destory is false here because the list has not been drawn yet; rows are drawn only
            // for ids that survive the match, filtered from the full order list.
            if (matchScCodeOrdersByGoods(specId, false))
            {
                return drawStockoutList(orderList.Cast<IDictionary<string, object>>()
                    .Where(o => scCodeOrderIdList.Contains(o.GetValue("stockout_id", 0).ToInteger())).ToList());
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Rebuilds #stockout_list from the given rows and makes scCodeOrderIdList equal to the ids
        /// drawn, so the list and the visible rows stay in step; returns the row count.
        /// </summary>
        private int drawStockoutList(IList orders)
        {
            Q("#stockout_list").ListViewClear();

            // An empty input leaves the list cleared, shows an error and returns 0 without
            // touching scCodeOrderIdList.
            if (orders.Count > 0)
            {
                Q("#error_tip").SetValue(string.Empty);
            }
            else
            {
                ShowErrorMsg("无可用出库单", false, 3, true, false, true, "无可用出库单");
                return 0;
            }

            scCodeOrderIdList.Clear();
            foreach (IDictionary<string, object> row in orders)
            {
                object src_order_no = row.GetValue("src_order_no", string.Empty);
                int stockout_id = row.GetValue("stockout_id", 0).ToInteger();
                object stockout_no = row.GetValue("stockout_no", string.Empty);
                object picklist_seq = row.GetValue("picklist_seq", 0);
                object status_str = row.GetValue("status_str", string.Empty);
                object consign_status_str = row.GetValue("consign_status_str", string.Empty);
                object block_reason = row.GetValue("block_reason", string.Empty);

                // Each row is cloned from the hidden template; stockout_id, stockout_no and
                // picklist_seq are kept as attributes because later code reads them back from the
                // row and not from the fields.
                Element tr = Q("#stockout_list_temp > tr").Clone().AppendTo(Q("#stockout_list"))
                    .SetAttr("stockout_id", stockout_id)
                    .SetAttr("stockout_no", stockout_no)
                    .SetAttr("picklist_seq", picklist_seq);

                tr.Field("src_order_no").SetValue(src_order_no); // 系统单号
                tr.Field("picklist_seq").SetValue(picklist_seq); // 订单序号
                tr.Field("status_str").SetValue(status_str); // 订单状态
                tr.Field("block_reason").SetValue(block_reason); // 拦截原因
                tr.Field("consign_status_str").SetValue(consign_status_str); // 原单状态

                scCodeOrderIdList.Add(stockout_id);
            }

            return scCodeOrderIdList.Count;
        }

        /// <summary>
        /// Adds one unit of the spec to the goods list, either by creating a new row at count 1 or
        /// by adding one to the matching row; it always returns true.
        /// </summary>
        private bool addGoodsList(int specId)
        {
            //分拣墙中是否已经添加了该货品，原来的插入方式对于相同的货品会加多条，需改为相同的货品只添加一条
            Element lastTr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-suite_id=0]", specId));
            // A row with suite_id 0 (a plain item) is preferred; a row of the same spec under a
            // suite is the fallback before a new row is built.
            if (lastTr == null)
            {
                lastTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
                if ((lastTr == null))
                {
                    // The goods data comes from the database by target type 1 and the spec id, and
                    // fills a new template row.
                    Row row = DB.Row("goods.Goods.getByTarget", 1, specId);

                    Element tr = Q("#goods_list_temp > tr").Clone().AppendTo(Q("#goods_list"));
                    tr.SetData("spec_id", specId);
                    tr.Field("barcode").SetValue(row.GetValue("barcode", string.Empty));
                    tr.Field("spec_no").SetValue(row.GetValue("spec_no", string.Empty));
                    tr.Field("goods_no").SetValue(row.GetValue("goods_no", string.Empty));
                    tr.Field("goods_name").SetValue(row.GetValue("goods_name", string.Empty));
                    tr.Field("short_name").SetValue(row.GetValue("short_name", string.Empty));
                    tr.Field("spec_name").SetValue(row.GetValue("spec_name", string.Empty));
                    tr.Field("spec_code").SetValue(row.GetValue("spec_code", string.Empty));
                    tr.Field("remark").SetValue(string.Empty);
                    // A new row starts with num and check_num at 1, so this scan is already
                    // counted and the increment branch below must not run for it.
                    tr.Field("num").SetValue(1);
                    tr.Field("check_num").SetValue(1).SetState(ElementState.STATE_DISABLED, 0);
                    tr.Field("position_no").SetValue(string.Empty);
                    tr.Field("suite_name").SetValue(string.Empty);//这三个suite字段用来标识套包货品
                    tr.Field("suite_no").SetValue(string.Empty);//suite_name，suite_no，suite_num
                    tr.Field("suite_num").SetValue(0);
                    // The new spec is entered into the scanned tally at 1, matching the row's
                    // counts.
                    scanedSpecAndNum.Add(specId,1);
                }
            }

            // lastTr is still null only when a row was just created, so it is looked up again for
            // scrolling and colouring, with no increment.
            if (lastTr == null)
            {
                lastTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
                lastTr.ScrollToView();
            }
            else
            {
                lastTr.ScrollToView();
                
                // An existing row gets one more checked unit; num (the expected quantity) is
                // raised too only when no order is selected (stockoutId <= 0), since without an
                // order the expected count follows the scans.
                Element checkNumEdt = lastTr.Q("td>edit[field='check_num']");
                int checkNum = checkNumEdt.IntegerValue;
                int num = lastTr.Field("num").IntegerValue;

                int addNum = 1;
                checkNumEdt.SetValue(checkNum + addNum);
                if (stockoutId <= 0)
                    lastTr.Field("num").SetValue(num + addNum);
                // Indexer assignment with a default of 0 updates the tally whether or not the spec
                // is already a key.
                scanedSpecAndNum[specId] = scanedSpecAndNum.GetValue(specId, 0) + 1; //特意update一下，以防止重复
            }

            // Row colour and the total count are refreshed on both paths, after the counts change.
            RefreshRowColor(lastTr);
            RefreshGoodsCount();
            return true;
        }

        /// <summary>
        /// Handles a goods scan while finding an order by wall: loads candidate orders on the first
        /// scan, narrows them with each scan, counts the goods, and opens the order once exactly
        /// one candidate is left.
        /// </summary>
        private bool scanGoodsFindScCodeTrade(String scanNo)
        {
            StockGoodsBriefInfo briefInfo = getGoodsByBarcode(scanNo);
            Q("#error_tip").SetValue(string.Empty);
            if(briefInfo.IsSuite)
            {
                ShowErrorMsg("唯一码：条码找单不支持组合装!", false, 3, true, false, true, string.Empty);
                return false;
            }
            // An empty candidate list means this is the first scan on the current wall (or the
            // last set ran out), so candidates are loaded for wallId and this spec.
            if (scCodeOrderIdList.Count <= 0)
            {
                //没有可扫的订单，显示。或者提示换一个分拣墙
                var rowData = (IDictionary<string, object>) DB.Call("wms.stockout.Sales.findScCodeTradeByWallAndSpecId", wallId, briefInfo.TargetId);

                var orderList = (IList) rowData["orders"];
                int num = orderList.Count;
                if (num < 1)
                {
                    // When the wall has no orders for the spec, the user can switch walls: wallId
                    // and theSpecId are reset and the same barcode is run through the wall lookup;
                    // either way this scan is not counted and the method returns false.
                    if (Confirm("无可验订单，是否切换分拣墙？"))
                    {
                        wallId = -1;
                        theSpecId = -1;
                        scanGoodsFindWall(scanNo);
                        return false;
                    }
                    else
                    {
                        theSpecId = -1;
                        ShowErrorMsg("请重新扫描条码!", false, 3, true, false, true, string.Empty);
                        return false;
                    }
                }
                // Ids and detail copies are rebuilt from the fresh result, then drawn;
                // drawStockoutList rebuilds scCodeOrderIdList again from the same rows.
                scCodeOrderIdList.Clear();
                foreach (IDictionary<string, object> tr in orderList)
                {
                    int stockoutId = tr.GetValue("stockout_id", 0).ToInteger();
                    scCodeOrderIdList.Add(stockoutId);
                }
                var orderDetailList = (IList) rowData["details"];
                scCodeOrderDetailList.Clear();
                foreach (IDictionary<string, object> row in orderDetailList)
                {
                    IDictionary<string, object> hashDetail = new Dictionary<string, object>();
                    hashDetail.Add("stockout_id", row["stockout_id"]);
                    hashDetail.Add("stockout2num", row["stockout2num"]);
                    scCodeOrderDetailList.Add(hashDetail);
                }
                drawStockoutList(orderList);
            }

            // Here the match removes the rows of dropped orders from the screen; false means no
            // candidate still needs this spec, and nothing is changed.
            if (!matchScCodeOrdersByGoods(briefInfo.TargetId))
            {
                ShowErrorMsg("无可验订单了，请换一个条码!", false, 3, true, false, true, string.Empty);
                return false;
            }
            //分拣墙中是否已经添加了该货品，原来的插入方式对于相同的货品会加多条，需改为相同的货品只添加一条
            Element lastTr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-suite_id=0]", briefInfo.TargetId));
            if (lastTr == null)
            {
                lastTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", briefInfo.TargetId));
                if ((lastTr == null))
                {
                    Row row = DB.Row("goods.Goods.getByTarget", 1, briefInfo.TargetId);
                    int targetId = row.GetValue("target_id", 0).ToInteger();

                    Element tr = Q("#goods_list_temp > tr").Clone().AppendTo(Q("#goods_list"));
                    tr.SetData("spec_id", targetId);
                    tr.Field("barcode").SetValue(scanNo);
                    tr.Field("spec_no").SetValue(row.GetValue("spec_no", string.Empty));
                    tr.Field("goods_no").SetValue(row.GetValue("goods_no", string.Empty));
                    tr.Field("goods_name").SetValue(row.GetValue("goods_name", string.Empty));
                    tr.Field("short_name").SetValue(row.GetValue("short_name", string.Empty));
                    tr.Field("spec_name").SetValue(row.GetValue("spec_name", string.Empty));
                    tr.Field("spec_code").SetValue(row.GetValue("spec_code", string.Empty));
                    tr.Field("remark").SetValue(string.Empty);
                    tr.Field("num").SetValue(1);
                    tr.Field("check_num").SetValue(1).SetState(ElementState.STATE_DISABLED, 0);
                    tr.Field("position_no").SetValue(string.Empty);
                    tr.Field("suite_name").SetValue(string.Empty);//这三个suite字段用来标识套包货品
                    tr.Field("suite_no").SetValue(string.Empty);//suite_name，suite_no，suite_num
                    tr.Field("suite_num").SetValue(0);
                    scanedSpecAndNum.Add(targetId, 1);
                }
            }

            // A null lastTr here means a row was just created at count 1, so it is only looked up
            // and scrolled to.
            if (lastTr == null)
            {
                lastTr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", briefInfo.TargetId));
                lastTr.ScrollToView();
            }
            else
            {
                lastTr.ScrollToView();

                Element checkNumEdt = lastTr.Q("td>edit[field='check_num']");
                int checkNum = checkNumEdt.IntegerValue;
                int num = lastTr.Field("num").IntegerValue;

                int addNum = 1;
                checkNumEdt.SetValue(checkNum + addNum);
                // num follows the scans only while no single order is selected.
                if (stockoutId <= 0)
                    lastTr.Field("num").SetValue(num + addNum);
                scanedSpecAndNum[briefInfo.TargetId] = scanedSpecAndNum.GetValue(briefInfo.TargetId, 0) + 1; //特意update一下，以防止重复
            }

            RefreshRowColor(lastTr);
            RefreshGoodsCount();
            // With one candidate left, the single list row must match that id; a row count other
            // than one is treated as a load error and the user is told to reopen the window.
            if(scCodeOrderIdList.Count == 1)
            {
                if(Q("#stockout_list").RowCount() != 1)
                {
                    ShowErrorMsg("单据加载有误，请关闭页面重试!", false, 3, true, false, true, string.Empty);
                    return false;
                }
                // The remaining order becomes the current stockout and is opened by its
                // stockout_no with mode 3, as the other scan-to-find paths do.
                stockoutId = scCodeOrderIdList[0];
                String scanOrderNo = A("#stockout_list>tr:not(.header)")[0].Attr("stockout_no");
                ScanTradeNo(scanOrderNo, 3);
            }
            return true;
        }

        /// <summary>
        /// Counts one unit of specId against the candidate orders: orders that lack the spec or
        /// have none left are dropped from both lists, and with destory true their #stockout_list
        /// rows are destroyed; returns false and changes nothing when no order has a positive
        /// quantity left.
        /// </summary>
        private bool matchScCodeOrdersByGoods(int specId,bool destory = true)
        {
            //循环看看有没有剩余的货品，如果没有，不进行任何移除
            bool exists = false;
            // The first pass only checks; quantities are string-keyed, so the int spec id is
            // turned into a string for each lookup.
            for (int index = scCodeOrderDetailList.Count-1; index >= 0; index--)
            {
                IDictionary<string, object> dict = scCodeOrderDetailList[index];
                var stockout2num = (IDictionary<string, object>)dict["stockout2num"];
                if (stockout2num.ContainsKey(specId.ToString()) && (stockout2num[specId.ToString()].ToInteger() > 0))
                {
                    exists = true;
                    break;
                }
            }
            if (!exists) return false;

            // Iterates backwards so RemoveAt does not shift entries not yet visited. Example: A
            // {7:2}, B {7:0}, C {9:1}, scan 7 → A stays at 1, B drops to -1 and is removed, C is
            // removed for lacking spec 7.
            for (int index = scCodeOrderDetailList.Count-1; index >= 0; index--)
            {
                IDictionary<string, object> dict = scCodeOrderDetailList[index];
                var stockout2num = (IDictionary<string, object>) dict["stockout2num"];
                int stockoutId = dict.GetValue("stockout_id", 0).ToInteger();
                if (stockout2num.ContainsKey(specId.ToString()))
                {
                    decimal num = (stockout2num.GetValue(specId.ToString(), 0)).ToDecimal();
                    // The entry is removed and re-added with the decremented value; a result of 0
                    // keeps the order, meaning this scan used up its last needed unit.
                    stockout2num.Remove(specId.ToString());
                    num = num - 1; //-1
                    if (num >= 0)
                    {
                        stockout2num.Add(specId.ToString(), num);
                    }
                    else
                    {
                        scCodeOrderDetailList.RemoveAt(index);
                        scCodeOrderIdList.Remove(stockoutId);
                    }
                }
                else
                {
                    scCodeOrderDetailList.RemoveAt(index);
                    scCodeOrderIdList.Remove(stockoutId);
                }
            }
            // With destory false only the in-memory lists change; the caller draws the rows
            // itself.
            if (!destory) return true;

            // Rows to remove are gathered first and destroyed after the ForEach, so the traversal
            // never runs over rows it is deleting.
            List<Element> trs = new List<Element>();
            ForEach(element =>
            {
                int stockoutId = element.Attr("stockout_id").ToInteger();
                if (!scCodeOrderIdList.Contains(stockoutId))
                {
                    trs.Add(element);
                }
            }, "#stockout_list>tr:not(.header)");
            foreach (Element element in trs)
            {
                element.Destroy();
            }
            return true;
        }

        /// <summary>
        /// Starts unique-code inspection: it checks the mode and inputs, loads the order owning the
        /// scanned unique code with all its unique codes, draws that single order, checks the
        /// logistics print setting, then hands the result to loadTrade with mode 3.
        /// </summary>
        private bool scanScCodeFindTrade(String scCode)
        {
            // When operating-table mode is on, a table must be scanned first.
            if(operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 3, true, false, false, string.Empty);
                return false;
            }

            if(string.IsNullOrEmpty(scCode))
            {
                ShowErrorMsg("扫描码不能为空", false, 3, true, false, false, string.Empty);
                return false;
            }

            // Accepted only as the first scan of a unique-code session: useScCode must be on and
            // no unique codes loaded yet.
            if (allScCodeList.Count != 0 || !useScCode)
            {
                ShowErrorMsg("非唯一码验货（非唯一码验货的首次扫唯一码）", false, 3, true, false, false, string.Empty);
                return false;
            }

            if (scCode == universalBarcode)
            {
                ShowErrorMsg("唯一码验货不支持使用万能条码", false, 3, true, false, false, string.Empty);
                return false;
            }
            // Unique-code inspection cannot run alongside wave, fast or identical-goods
            // inspection, nor while a pick order is loaded (lastPickOrderId non-zero).
            if(examineByPicklist || fastExamine || IdenticalExamine || lastPickOrderId != 0)
            {
                ShowErrorMsg("唯一码验货不支持按波次验货、快速验货、爆款验货", false, 3, true, false, false, string.Empty);
                return false;
            }

            IDictionary<string, object> rowData = null;
            try
            {
                rowData = (IDictionary<string, object>) DB.Call("wms.stockout.Sales.getTradeForScCodeExamine", scCode);
                // isScCode is set only after the lookup returns; if the call throws, the catch
                // below leaves it unchanged.
                isScCode = true;

                // All session state from the previous order (code lists, code-to-spec map, barcode
                // counts) is cleared before the new codes are loaded.
                allScCodeList.Clear();
                scanScCodeList.Clear();
                allScCode2Spec.Clear();
                barcode2numList.Clear();

                IList scCodeList = (IList)rowData["sc_code_list"];
                foreach (var o in scCodeList)
                {
                    string s = ((IDictionary) o)["sc_code"].ToString();
                    int specId = ((IDictionary) o)["spec_id"].ToInteger();
                    // Codes are stored upper-cased in both the list and the map, so later matching
                    // works on the upper-case form.
                    allScCodeList.Add(s.ToUpper());
                    allScCode2Spec.Add(s.ToUpper(), specId);
                }

                // The order list is cleared and holds just the one order that owns the code.
                Q("#stockout_list").ListViewClear();

                object src_order_no = rowData.GetValue("src_order_no", string.Empty);
                object stockout_id = rowData.GetValue("stockout_id", 0);
                object stockout_no = rowData.GetValue("stockout_no", string.Empty);
                object picklist_seq = rowData.GetValue("picklist_seq", 0);
                object status_str = rowData.GetValue("status_str", string.Empty);
                object consign_status_str = rowData.GetValue("consign_status_str", string.Empty);
                object block_reason = rowData.GetValue("block_reason", string.Empty);

                Element tr = Q("#stockout_list_temp > tr").Clone().AppendTo(Q("#stockout_list"))
                    .SetAttr("stockout_id", stockout_id)
                    .SetAttr("stockout_no", stockout_no)
                    .SetAttr("picklist_seq", picklist_seq);

                tr.Field("src_order_no").SetValue(src_order_no); // 系统单号
                tr.Field("picklist_seq").SetValue(picklist_seq); // 订单序号
                tr.Field("status_str").SetValue(status_str); // 订单状态
                tr.Field("block_reason").SetValue(block_reason); // 拦截原因
                tr.Field("consign_status_str").SetValue(consign_status_str); // 原单状态

                //物流单打印检测
                logisticsPrintStatus = (int)rowData["logistics_print_status"];
                logisticsId = (int)rowData["logistics_id"];
                // When the logistics slip is not printed yet, the print service type and then the
                // template setting for this logistics id are read from local config; a missing or
                // "0" template lets the user open the settings.
                if (logisticsPrintStatus == 0)
                {
                    PrintTemplateType service = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                    String printSet = LDB.Cfg.Get("print_temp_logistics_" + BatchPrintUtils.GetNameFromType(service, false) + "_" + logisticsId);
                    if (printSet == null || printSet.Equals("0"))
                    {
                        if (Confirm("物流单未打印，是否马上设置物流单模板？"))
                        {
                            OnClickSetting();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the lookup or setup is shown to the user, focus goes back to the
                // scan box, and the order is not loaded.
                ShowErrorMsg(e.Message, false, 3, true, false, false, string.Empty);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0);
                return false;
            }

            return loadTrade(rowData, 3, 0);
        }

        /// <summary>
        /// Runs when the control-mode selector changes; only value 5 (wave mode) triggers a reset.
        /// </summary>
        [Htmlayout.SelectChanged("#control_list")]
        void OnControlListSelectChanged(Element e)
        {
            int type = Q("#control_list").IntegerValue;
            if (type == 5)
            {
                //如果当前订单都是已验完成的订单，那么切换波次的时候，不出提示;否则提示切换波次导致订单没有被验完，是否继续验货
                bool isAllExamine = true;
                // The return only ends the callback for the current row; the isAllExamine guard
                // keeps later rows from changing the result.
                ForEach(element =>
                {
                    bool has_examined = element.Attr("has_examined").ToBool();
                    if (isAllExamine && has_examined == false)
                    {
                        isAllExamine = false;
                        return;
                    }
                }, "#stockout_list>tr:not(.header)");
                // Unexamined rows, or any order flagged as short or wrong pick, need confirmation
                // before the wave is discarded.
                if (!isAllExamine || errorStockoutIdList.Count > 0)
                {
                    if (!Confirm("当前波次存在未验货完成或标记拣缺拣错的单据，是否要验新的波次？"))
                    {
                        controlList.SetValue(5);
                        return;
                    }
                }
                
                // Clears the current order, the pick order, the last scanned pick order or cart
                // and the error flags, and empties both lists, so the next wave scan starts fresh.
                stockoutId = 0;
                lastPickOrderId = 0;
                lastPickOrderOrCart = string.Empty;
                errorStockoutIdList.Clear();
                Q("#stockout_list").ListViewClear();
                Q("#goods_list").ListViewClear();
            }
        }

        /// <summary>
        /// Loads every order of a pick order or cart into #stockout_list, colours each row by its
        /// status, and returns false when the wave has no orders, when the same value is scanned
        /// again, or when an intercepted order is present.
        /// </summary>
        private bool ScanPickOrderOrCart(string pickOrderOrCart)
        {
            if(operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 5, true, false, false, string.Empty);
                return false;
            }

            if(string.IsNullOrEmpty(pickOrderOrCart))
            {
                ShowErrorMsg("输入不能为空", false, 5, true, false, false, string.Empty);
                return false;
            }

            // Scanning the same pick order or cart again is ignored so the loaded list and its
            // examined marks are kept.
            if(lastPickOrderOrCart == pickOrderOrCart)
            {
                return false;
            }

            // The current order is cleared before the query, so it ends up cleared even when the
            // wave turns out empty.
            stockoutId = 0;
            IList rows = (IList) DB.Call("wms.stockout.Sales.getStockoutListByPickOrderOrCart", pickOrderOrCart, 0, null);
            if (rows.Count > 0)
            {
                Q("#error_tip").SetValue(string.Empty);
                // The list is cleared and the wave remembered only when rows came back; an empty
                // result keeps the previous list on screen.
                lastPickOrderOrCart = pickOrderOrCart;
                lastPickOrderId = 0;
                Q("#stockout_list").ListViewClear();
            }
            else
            {
                ShowErrorMsg("波次中无可用出库单", false, 5, true, false, true, "波次中无可用出库单");
                return false;
            }

            bool has_red = false;
            foreach (IDictionary<string, object> row in rows)
            {
                // lastPickOrderId is taken from the first row whose pick_order_id is non-zero.
                if (lastPickOrderId == 0)
                {
                    lastPickOrderId = row.GetValue("pick_order_id", 0).ToInteger();
                }
                object src_order_no = row.GetValue("src_order_no",string.Empty);
                object stockout_id = row.GetValue("stockout_id",0);
                object stockout_no = row.GetValue("stockout_no",string.Empty);
                object picklist_seq = row.GetValue("picklist_seq",0);
                object status_str = row.GetValue("status_str",string.Empty);
                object consign_status_str = row.GetValue("consign_status_str",string.Empty);
                object block_reason = row.GetValue("block_reason",string.Empty);
                String color = row.GetValue("color", string.Empty).ToString();

                Element tr = Q("#stockout_list_temp > tr").Clone().AppendTo(Q("#stockout_list"))
                    .SetAttr("stockout_id", stockout_id)
                    .SetAttr("stockout_no", stockout_no)
                    .SetAttr("picklist_seq", picklist_seq);

                tr.Field("src_order_no").SetValue(src_order_no); // 系统单号
                tr.Field("picklist_seq").SetValue(picklist_seq); // 订单序号
                tr.Field("status_str").SetValue(status_str); // 订单状态
                tr.Field("block_reason").SetValue(block_reason); // 拦截原因
                tr.Field("consign_status_str").SetValue(consign_status_str); // 原单状态
                tr.SetStyleAttr("background-color", color);
                // Green or red rows count as examined, which blocks double-click examination of
                // them later.
                bool has_examined = color == "green" || color == "red" ? true : false;
                tr.SetAttr("has_examined", has_examined);
                if (!has_red)
                {
                    // A red row blocks the wave unless it is already flagged in
                    // errorStockoutIdList; the unboxing cast expects stockout_id to be stored as
                    // an int.
                    if(color == "red" && !errorStockoutIdList.Contains((int)stockout_id))
                    {
                        has_red = true;
                    }
                }
            }

            if (has_red)
            {
                // When an intercepted order exists, the message's third argument is 5 if every row
                // is examined and 3 otherwise, and the method returns false although the list
                // stays loaded.
                bool allOrderExamined = true;
                ForEach(tr =>
                {
                    bool has_examined = tr.Attr("has_examined").ToBool();
                    if (allOrderExamined && has_examined == false)
                    {
                        allOrderExamined = false;
                        return;
                    }
                }, "#stockout_list>tr:not(.header)");
                ShowErrorMsg("存在拦截订单", false, allOrderExamined ? 5 : 3, true, false, true, "存在拦截订单");
                return false;
            }

            return true;
        }

        [Htmlayout.Command("#mnu_stockout_clear_flag")]
        void OnClearErrorFlag(Element e)
        {
            // Clears the short- or wrong-pick flag of the checked order row, after confirmation
            // and only if the order is in errorStockoutIdList.
            Element curTr = Q("#stockout_list > tr:checked");
            if(curTr == null)
            {
                Alert("请选择单据");
                return;
            }

            if(!Confirm("是否要清除单据的拣缺拣错标记？"))
            {
                return;
            }

            int curStockoutId = curTr.Attr("stockout_id").ToInteger();
            if(!errorStockoutIdList.Contains(curStockoutId))
            {
                Alert("单据无拣缺拣错标记，无需清除");
                return;
            }

            // Removing the colour and resetting has_examined makes the row eligible for
            // double-click examination again.
            curTr.SetStyleAttr("background-color", string.Empty);
            curTr.SetAttr("has_examined", false);
            errorStockoutIdList.Remove(curStockoutId);

            ShowErrorMsg("清除标记成功", false, 0, false, false, false, string.Empty);
        }

        [Htmlayout.DblClickTR("#stockout_list > tr:not(.header)")]
        void OnDclickStockoutList(Element e)
        {
            // Double-clicking an order row opens it for examination with mode 5, unless it is
            // already the current order.
            int selectedStockoutId = e.Attr("stockout_id").ToInteger();
            if (stockoutId == selectedStockoutId)
            {
                return;
            }
            if (isStartExamine)
            {
                // While an examination is running, switching needs confirmation unless the current
                // order is both complete and hung up, since otherwise its progress is not saved.
                if (!CheckIfExamineComplete(false) || !isHangUp)
                {
                    if (!Confirm("单子未完成验货、未挂起，切换单子将会导致无法保存进度，是否继续？"))
                    {
                        Q("#stockout_list").UnselectAll();
                        return;
                    }
                }
            }
            bool has_examined = e.Attr("has_examined").ToBool();

            // Rows marked examined (green or red when loaded) cannot be opened; the message's
            // third argument is 5 outside a pick order and 3 inside one.
            if (has_examined)
            {
                //如果订单已经被验了的话，是不能再验的
                ShowErrorMsg("该出库单不可进行验货", false, lastPickOrderId == 0 ? 5 : 3, true, false, false, string.Empty);
                return;
            }

            // Flagged orders must be cleared through the menu command before they can be examined.
            if (errorStockoutIdList.Contains(selectedStockoutId))
            {
                Alert("当前单据被标记为“拣缺、拣错”，请先处理再验货!");
                return;
            }

            // Examination and hang-up flags are reset before the new order is loaded, so the next
            // switch starts from a clean state.
            isStartExamine = false;
            isHangUp = false;
            Q("#error_tip").SetValue(string.Empty);
            String scanOrderNo = e.Attr("stockout_no");
            stockoutId = e.Attr("stockout_id").ToInteger();
            ScanTradeNo(scanOrderNo, 5);
        }

        /// <summary>
        /// On the first goods scan of wave inspection, asks the server for an order in the current
        /// pick order that needs this barcode (skipping flagged orders), loads it, and announces
        /// its basket number by voice.
        /// </summary>
        private bool scanGoodsFindTrade(String barcode)
        {
            if(operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 3, true, false, false, string.Empty);
                return false;
            }

            if(string.IsNullOrEmpty(barcode))
            {
                ShowErrorMsg("扫描码不能为空", false, 3, true, false, false, string.Empty);
                return false;
            }

            // Only valid in wave mode and only before an order is chosen (stockoutId 0).
            if (stockoutId != 0 || !examineByPicklist)
            {
                ShowErrorMsg("非波次验货（非波次验货的首次扫货品）", false, 3, true, false, false, string.Empty);
                return false;
            }

            if (barcode == universalBarcode || allScCodeList.Count > 0)
            {
                ShowErrorMsg("波次验货不支持使用万能条码、唯一码验货", false, 3, true, false, false, string.Empty);
                return false;
            }

            IDictionary<string, object> rowData = null;
            try
            {
                // The query gets the pick order id, the barcode, suiteInfo and the flagged order
                // ids; a failure is shown and focus returns to the scan box.
                rowData = (IDictionary<string, object>) DB.Call("wms.stockout.Sales.findTradeAndDetaiInPickOrderByGoods",
                                                                lastPickOrderId,
                                                                barcode, suiteInfo, errorStockoutIdList);
                //分单没有数量概念
                if(isScOpen)
                {
                    // With isScOpen on, the per-barcode counts are cleared after the lookup.
                    barcode2numList.Clear();
                }
            }
            catch (Exception e)
            {
                ShowErrorMsg(e.Message, false, 3, true, false, false, string.Empty);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0);
                return false;
            }
            // The order found becomes current before loadTrade, and the list colours are refreshed
            // after it loads; isStartExamine marks an examination as under way for the
            // double-click switch check.
            stockoutId = (int) rowData["stockout_id"];
            loadTrade(rowData, 3, 0);
            refreshStockoutListColor(3);
            isStartExamine = true;

            string basketMsg = string.Empty;
            // The picklist_seq of the matching row becomes the basket number in the voice prompt;
            // if no row matches, no voice is played.
            ForEach(tr =>
            {
                int rowStockoutId = tr.Attr("stockout_id").ToInteger();
                if (rowStockoutId == stockoutId)
                {
                    int picklistSeq = tr.Attr("picklist_seq").ToInteger();
                    basketMsg = picklistSeq + "筐";
                    return;
                }
            }, "#stockout_list>tr:not(.header)");
            if(basketMsg != string.Empty)
            {
                playVoice(basketMsg);
            }
            return true;

        }
    }
}
