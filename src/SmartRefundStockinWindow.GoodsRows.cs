/*
 * Manages the goods rows of the smart refund stock-in window. This covers per-row serial number,
 * batch and expiry pickers, adding goods by scan, spec picker or suite, clearing the form, copying
 * refund quantities into stock-in quantities, and prorating actual weight. Goods go first through
 * AddExistsGoods, which tries to add a unit to a row already showing that spec. Only when it
 * returns false does AddGoods clone the template row, bind the data, look up a stock position and
 * set up the row's inputs. Window fields such as addScCode, giveScanTips, sendWarehouseType and
 * the cache lists carry state between these handlers, and clearTable and ClearUiInfo reset them.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using LorreZo.Service;
using WebSocketSharp;
using RowSet = LorreZo.Model.RowSet;

namespace LorreZo.Control
{
    partial class SmartRefundStockinWindow : BaseWindow<object>
    {
        /// <summary>
        /// Opens the serial editor only for rows whose sn_type data is 1, then rebuilds the row's
        /// serial list from what the user accepts. Serials from the old list are first removed from
        /// stockinDetailSnList, so re-entering one of this row's own serials is not reported as a
        /// duplicate. Each remaining new serial goes through AddAutoWmsSnGoods, whose empty return
        /// code means success. Only the successful serials are written back to sn_list; failures
        /// appear in an error list.
        /// </summary>
        [Click(".btn_setting_sn")]
        protected void OnClickSettingSn(Element e)
        {
            var td = e.Parent;
            var tRow = td.Parent;
            var sn_type = tRow.GetData("sn_type", 0);
            if (sn_type != 1)
            {
                ShowErrMsg("非强序列号货品，不可录入序列号", false, errAttention);
                return;
            }
            var curSnList = tRow.Field("sn_list").GetValue() == null ? string.Empty : tRow.Field("sn_list").GetValue().ToString();
            SettingSnParam settingSnParam = new SettingSnParam
            {
                snListStr = curSnList
            };

            if (DoModal<SettingSnWindow, SettingSnParam>(null, settingSnParam) == IDOK)
            {
                //多选的去除
                var deleteSnTrList = new List<Element>();
                // The old list may be separated by CRLF or commas: "A\r\nB,C" becomes
                // ["A","B","C"].
                var selectSnList = curSnList.Replace("\r\n", ",").Split(',');
                for (var i = 0; i < selectSnList.Length; i++)
                {
                    var storedSn = selectSnList[i];
                    // Matching rows are gathered here and destroyed in a separate pass after all
                    // old serials have been checked.
                    stockinDetailSnList.ForEach(element =>
                    {
                        var curSn = element.Q("[field=sn]").StringValue;
                        if (curSn == storedSn)
                        {
                            deleteSnTrList.Add(element);
                        }
                    }, "tr:not(.header)");
                }

                foreach (var deleteSnTr in deleteSnTrList)
                {
                    deleteSnTr.Destroy();
                }


                // After the removal, snList holds the serials still recorded for other rows; it is
                // the pool for the duplicate check below.
                var snList = new List<string>();
                stockinDetailSnList.ForEach(element =>
                {
                    //先去除选中的，再录入

                    var curSn = element.Q("[field=sn]").StringValue;
                    snList.Add(curSn);
                }, "tr:not(.header)");
                // The quantity restarts at 0 before the new serials are added one by one through
                // AddAutoWmsSnGoods.
                tRow.Field("stockin_num").SetValue(0);

                List<Dictionary<string, object>> failedRows = new List<Dictionary<string, object>>();
                string addedSnListStr = string.Empty;
                // The editor result is split on commas only; empty pieces such as the one after a
                // trailing comma are skipped. The duplicate check compares the trimmed serial, but
                // the untrimmed value is what gets added and stored.
                foreach (var sn in settingSnParam.snListStr.Split(','))
                {
                    if (string.IsNullOrEmpty(sn))
                    { 
                        continue;
                    }

                    if (snList.Contains(sn.Trim()))
                    {
                        Dictionary<string, object> snFailedInfo = new Dictionary<string, object>();
                        snFailedInfo.Add("sn", sn);
                        snFailedInfo.Add("error", "序列号已经被录入");
                        failedRows.Add(snFailedInfo);
                    }
                    else
                    {
                        // An empty message code means the serial was added; any other text becomes
                        // the error shown next to that serial.
                        string messageCode = AddAutoWmsSnGoods(sn, tRow);

                        if (string.IsNullOrEmpty(messageCode))
                        {
                            //添加序列号成功
                            addedSnListStr += sn + ',';
                        }
                        else {
                            //添加序列号失败
                            Dictionary<string, object> snFailedInfo = new Dictionary<string, object>();
                            snFailedInfo.Add("sn", sn);
                            snFailedInfo.Add("error", messageCode);
                            failedRows.Add(snFailedInfo);
                            continue;
                        }
                    }
                }

                // The error window opens only when at least one serial failed, and its handle is
                // kept in errorWin.
                if (failedRows.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败原因",
                        Head = new TupleList { { "sn", "序列号" }, { "error", "错误原因" } },
                        Rows = failedRows
                    });
                }
                // The trailing separator is dropped, so "A,B," is stored as "A,B"; if every serial
                // failed, sn_list becomes empty.
                tRow.Field("sn_list").SetValue(addedSnListStr.TrimEnd(','));
            
            }
        }
        /// <summary>
        /// Batch picker for one row, refused when needStockinPosition is set and the stock-in
        /// warehouse differs from the position warehouse. Rows linked to a trade order
        /// (trade_order_id &gt; 0) use BatchIdSelectWindow with the window's warehouseId field.
        /// Other rows use StockBatchSelectWindow over the warehouse chosen in #warehouse_list. On
        /// OK the batch number, expiry date and batch_id data attribute are written to the row.
        /// </summary>
        [Click(".btn_sel_bat")]
        protected void OnClickBatchSelect(Element e)
        {
            var td = e.Parent;
            var tRow = td.Parent;
            int stockinWarehouseId = Q("#stockin_warehouse_list").IntegerValue;
            int listWarehouseId = Q("#warehouse_list").IntegerValue;
            if (needStockinPosition && !stockinWarehouseId.Equals(listWarehouseId))
            {
                this.Alert("入库仓与货位仓不一致,不允许进行选择", false, "示例仓储系统");
                return;
            }
            var tradeOrderId = tRow.GetData("trade_order_id", 0).ToInteger();
            if (tradeOrderId > 0)
            {
                BatchIdSelectParams param = new BatchIdSelectParams()
                {
                    SpecId = tRow.GetData("spec_id", 0).ToInteger(),
                    SpecNo = tRow.Field("spec_no").GetValue().ToString(),
                    Defect = tRow.GetData("defect", 0).ToBool(),
                    WarehouseId = warehouseId,
                    TradeOrderId = tradeOrderId
                };
                if (DoModal<BatchIdSelectWindow, BatchIdSelectParams>(null, param) == IDOK)
                {
                    td.Q("[field='batch_no']").SetValue(param.BatchNo);
                    tRow.Field("expire_date").SetValue(param.ExpireDate);
                    tRow.SetData("batch_id", param.BatchId);
                    // In the trade-order branch both the batch and expiry buttons show "..."
                    // because one picker fills both fields.
                    e.SetText("...");
                    tRow.Q(".btn_sel_expire").SetText("...");
                }
            }
            else
            {
                StockBatchSelectParams param = new StockBatchSelectParams()
                {
                    WarehouseId = listWarehouseId,
                    OtherBatch = false,
                    SpecNo = tRow.Field("spec_no").StringValue,
                    Defect = tRow.GetData("defect", 0).ToBool(),
                };

                if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
                {
                    tRow.Q("[field='expire_date']").SetValue(param.ExpireDate);
                    td.Q("[field='batch_no']").SetValue(param.BatchNO);
                    tRow.SetData("batch_id", param.BatchId);

                }
            }
        }
        /// <summary>
        /// Expiry picker with the same warehouse check. It acts only for trade-order rows; AddGoods
        /// hides this button on rows without a trade order, and for them the handler does nothing.
        /// </summary>
        [Click(".btn_sel_expire")]
        protected void OnClickExpireSelect(Element e)
        {
            var td = e.Parent;
            var tRow = td.Parent;

            int stockinWarehouseId = Q("#stockin_warehouse_list").IntegerValue;
            int listWarehouseId = Q("#warehouse_list").IntegerValue;
            if (needStockinPosition && !stockinWarehouseId.Equals(listWarehouseId))
            {
                this.Alert("入库仓与货位仓不一致,不允许进行选择", false, "示例仓储系统");
                return;
            }
            var tradeOrderId = tRow.GetData("trade_order_id", 0).ToInteger();
            if (tradeOrderId > 0)
            {
                BatchIdSelectParams param = new BatchIdSelectParams()
                {
                    SpecId = tRow.GetData("spec_id", 0).ToInteger(),
                    SpecNo = tRow.Field("spec_no").GetValue().ToString(),
                    Defect = tRow.GetData("defect", 0).ToBool(),
                    WarehouseId = warehouseId,
                    TradeOrderId = tradeOrderId
                };
                if (DoModal<BatchIdSelectWindow, BatchIdSelectParams>(null, param) == IDOK)
                {
                    // Mirrors the batch picker: the chosen batch fills expiry, batch number and
                    // batch_id together.
                    td.Q("[field='expire_date']").SetValue(param.ExpireDate);
                    tRow.Field("batch_no").SetValue(param.BatchNo);
                    tRow.SetData("batch_id", param.BatchId);
                    e.SetText("...");
                    tRow.Q(".btn_sel_bat").SetText("...");
                }
            }
        }

        /// <summary>
        /// Tries to count one scanned or picked unit against a row already showing specId. It
        /// returns false only when no such row exists, which tells the caller to create a new row.
        /// It returns true whether the unit was added or the scan was refused with an alert. When
        /// add is false, the matched row is only selected and optionally printed, and no quantity
        /// changes.
        /// </summary>
        private bool AddExistsGoods(int specId, bool print,bool add)
        {
            Element selectRow = null;
            var existsRows = FindAll(string.Format("#stock_refund_goods_detail > tr[data-spec_id={0}]", specId));
            if (existsRows.Count == 0)
                return false;
            if (existsRows.Count == 1)
                selectRow = existsRows[0];
            // With several rows for the same spec, the checked state decides which row receives
            // the unit.
            if (existsRows.Count > 1)
            {
                var checkedRows = existsRows.FindAll(element => element.GetState(ElementState.STATE_CHECKED));
                // More than one checked row is ambiguous, so the scan is rejected and addScCode is
                // cleared.
                if (checkedRows.Count > 1)
                {
                    Alert("请不要同时选中多行货品", false, "示例仓储系统");
                    addScCode = false;
                    return true;
                }
                if (checkedRows.Count == 0)
                {
                    // giveScanTips controls a one-time warning. In strict scan mode the flag is
                    // switched off and this scan is not counted, so the next unselected scan falls
                    // through to automatic distribution. Otherwise the first row is highlighted
                    // and the user is asked to choose, and the flag stays on.
                    if (giveScanTips)
                    {
                        if (scanStrict)
                        {
                            giveScanTips = false;
                            Alert("该货品在页面中存在多条，未选中则自动分配入库数量", false, "示例仓储系统");
                            return true;
                        }
                        SelectThisRow(existsRows[0]);
                        Alert("该货品在页面中存在多条，请选中要添加数量的行", false, "示例仓储系统");
                        addScCode = false;
                        return true;
                    }
                    // Automatic distribution fills rows in order until each reaches its refund
                    // quantity. For example, with rows (stock-in 2, refund 2) and (stock-in 0,
                    // refund 1), the first is skipped and the second gets 1. The last row is never
                    // skipped, so it absorbs any excess and the loop always returns.
                    foreach(var row in existsRows)
                    {
                        var inNumElement = row.Field("stockin_num");
                        var inNum = inNumElement.DecimalValue;
                        var outNum = row.Field("refund_num").DecimalValue;
                        if (inNum >= outNum && existsRows.IndexOf(row) != existsRows.Count - 1)
                            continue;
                        if (add)
                        {
                            inNumElement.SetValue(ModelUtils.ToGoodsNum(inNum + 1));
                            OnInNumChange(inNumElement);
                        }
                        SelectThisRow(row);
                        if (print)
                            PrintOnce(row);
                        return true;
                    }
                }
                // Reached only when exactly one of several rows is checked.
                selectRow = checkedRows[0];
            }
            // Guards against a selected row whose spec_id data differs from the scanned spec.
            int selectedSpecId = selectRow.GetData("spec_id", 0);
            if (selectedSpecId != specId)
            {
                Alert("选择货品和扫描货品不一致", false, "示例仓储系统");
                addScCode = false;
                return true;
            }
            if (add)
            {
                var inNumElement = selectRow.Field("stockin_num");
                var inNum = inNumElement.DecimalValue;
                inNumElement.SetValue(ModelUtils.ToGoodsNum(inNum + 1));
                OnInNumChange(inNumElement);
            }
            SelectThisRow(selectRow);
            if (print)
                PrintOnce(selectRow);
            // addScCode is set true only on this path; the distribution path above leaves it
            // unchanged.
            addScCode = true;
            return true;
        }

        /// <summary>
        /// Appends a goods row built from a data dictionary and returns it, or returns null when
        /// merge is on and AddExistsGoods absorbed the goods. The dictionary is modified in place:
        /// refund_num is normalized and defect and off_shelves are added before binding. Data
        /// attributes set here (trade_order_id, spec_id, defect, sn_type, batch_id and others) are
        /// what the pickers and AddExistsGoods read later.
        /// </summary>
        private Element AddGoods(IDictionary<string, object> row, bool merge, Element tempTr, bool print, bool scroll, bool add = false)
        {
            var specId = (int)row["spec_id"];
            if (merge && AddExistsGoods(specId, print, add))
                return null;
            var refundNum = row["refund_num"].ToDecimal(0);
            var tradeOrderId = (int)row["trade_order_id"];
            row["refund_num"] = ModelUtils.ToGoodsNum(refundNum);
            int platformId = 0;
            // platform_id and swap_refund_id are optional keys; missing ones default to 0 and an
            // empty string.
            if (row.ContainsKey("platform_id"))
                platformId = (int)row["platform_id"];
            string swapRefundId = string.Empty;
            if (row.ContainsKey("swap_refund_id"))
                swapRefundId = (string)row["swap_refund_id"];
            int defect = 0;
            var goodsLabel = row["goods_label"].ToLong();
            string offShelves = string.Empty;
            // A row is marked defective when defaultDefect is set or when goods_label has the
            // off-shelves bit. Off-shelf goods are therefore always defective and also get the
            // off_shelves text.
            if (defaultDefect)
            {
                defect = 1;
            }
            if ((goodsLabel & (long)Model.GoodsLabel.LABEL_OFF_SHELVES) != 0)
            {
                offShelves = "已下架";
                defect = 1;
            }
            row["defect"] = defect;
            row["off_shelves"] = offShelves;
            // Callers adding many rows pass the template in to avoid looking it up again for each
            // row.
            if (tempTr == null)
                tempTr = Q("#stock_refund_goods_detail_temp > tr");
            var tr = tempTr.Clone().AppendTo(goodsDetailList);

            tr.Bind(row, string.Empty, "wms.stockin.SmartRefund.dummyGoodsSpec");
            tr.SetData("trade_order_id", tradeOrderId);
            tr.SetData("spec_id", specId);
            tr.SetData("defect", defect);
            tr.SetData("goods_label", goodsLabel);
            tr.SetData("platform_id", platformId);
            tr.SetData("swap_refund_id", swapRefundId);

            // sn_type is stored only in this branch; elsewhere row readers fall back to their
            // default of 0. Showing or hiding the sn_list column applies to the whole table and
            // follows the warehouse type of the most recently added row. sendWarehouseType and
            // autoWmsAndDaifaStrongSNStockin are window-wide.
            if (notCheckStrongSnAutoWmsAndDaifa && row.ContainsKey("warehouse_type"))
            {
                tr.SetData("sn_type", (int)row["sn_type"]);
                sendWarehouseType = (int)row["warehouse_type"];
                if (sendWarehouseType == (int)ModelUtils.WarehouseType.WMS || sendWarehouseType == (int)ModelUtils.WarehouseType.Suning)
                {
                    autoWmsAndDaifaStrongSNStockin = true;
                    //显示sn_list列
                    Q("#stock_refund_goods_detail td[hf=sn_list]").SetStyleAttr("display", "block");
                    Q("#stock_refund_goods_detail").ForEach(detailTr => {
                        detailTr.Q(".sn_list").SetStyleAttr("display", "block");
                    }, "tr:not(.header)");
                }
                else
                {
                    autoWmsAndDaifaStrongSNStockin = false;
                    //隐藏sn_list列
                    Q("#stock_refund_goods_detail td[hf=sn_list]").SetStyleAttr("display", "none");
                    Q("#stock_refund_goods_detail").ForEach(detailTr => {
                        detailTr.Q(".sn_list").SetStyleAttr("display", "none");
                    }, "tr:not(.header)");
                }
            }

            List<Dictionary<string, object>> getPositionSpecInfo = new List<Dictionary<string, object>>();
            Dictionary<string, object> specInfo = new Dictionary<string, object>()
            {
                {"spec_id", specId},
                {"defect",defect }
            };
            getPositionSpecInfo.Add(specInfo);
            string positionNo = string.Empty;
            int positionId = 0;
            // A position is looked up only when both the stock-in warehouse and zone fields are
            // nonzero. If several positions come back, the last one wins. A null result leaves
            // positionNo empty and position_id 0.
            if (stockinWarehouseId != 0 && stockinZoneId != 0)
            {
                var result = DB.Call("wms.PositionCapacity.getPosition", stockinWarehouseId, stockinZoneId, getPositionSpecInfo) as IList;
                foreach (IDictionary<string, object> position in result ?? new ArrayList())
                {
                    positionNo = position["position_no"] as string;
                    positionId = (int)position["position_id"];
                }
            }
            // Rows added by hand come from goods.GoodsSpec.get and carry "remark"; other rows
            // carry "spec_remark".
            var specRemark = add ? row["remark"] : row["spec_remark"];
            if (specRemark != null)
                tr.Field("spec_remark").SetValue(specRemark.ToString());
            tr.Field("position_no").SetValue(positionNo);
            tr.SetData("position_id", positionId);
            // Both branches start batch_id at -1 until a picker sets it. Rows without a trade
            // order also lose the expiry button and have expire_date disabled, leaving the batch
            // picker as their only selector.
            if (tradeOrderId > 0)
                tr.SetData("batch_id", -1);
            else
            {
                tr.Q(".btn_sel_expire").SetStyleAttr("display", "none");
                tr.Q(".btn_sel_bat").SetText("...");
                tr.SetData("batch_id", -1);
                tr.Field("expire_date").SetState(0, ElementState.STATE_DISABLED, true);
            }
            Element inNumElement = tr.Field("stockin_num");
            // Only hand-added rows take stock-in quantity from the dictionary. Other rows keep the
            // template value, but OnInNumChange runs for both so dependent fields are
            // recalculated.
            if (add)
            {
                var inNum = row["stockin_num"].ToDecimal(0);
                inNumElement.SetValue(ModelUtils.ToGoodsNum(inNum));
            }
            OnInNumChange(inNumElement);
            setOneStockinNumDisable(tr);
            if (scroll)
                SelectThisRow(tr);
            if (print)
                PrintOnce(tr);
            return tr;
        }
        /// <summary>
        /// Adds one unit of a spec by hand: an existing row is incremented if possible, otherwise a
        /// new row with refund 0, stock-in 1 and no trade order is created. Merge is off in that
        /// AddGoods call because AddExistsGoods has already been tried. Stock numbers are refreshed
        /// afterwards.
        /// </summary>
        private void AddOneGoods(int toAddSpecId, bool print,bool add)
        {
            if (AddExistsGoods(toAddSpecId, print,add))
                return;
            var row = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.get", toAddSpecId);
            row["refund_num"] = 0m;
            row["stockin_num"] = 1m;
            row["trade_order_id"] = 0;
            AddGoods(row, false, null, print, true, true);
            OnRefreshStockNum();
        }
        /// <summary>
        /// Expands a suite into unit-by-unit additions of its component specs, each printed. A
        /// component with num 2 and targetNum 3 makes 6 AddOneGoods calls: the first creates the
        /// row and the rest increment it. A fractional product is rounded up by the loop; 1.5 runs
        /// for i = 0 and 1.
        /// </summary>
        private void AddSuiteGoods(int suiteId, decimal targetNum)
        {
            var details = DB.Rows("goods.Suite.getDetail", suiteId);
            foreach (Row detail in details)
            {
                var needNum = detail["num"].ToDecimal(0);
                for (int i = 0; i < needNum * targetNum; i++)
                    AddOneGoods(detail["spec_id"].ToInteger(), true, true);
            }
        }
        /// <summary>
        /// Resets the window-wide scan, trade and weight-cache state and rebuilds #stockout_list
        /// with only its header row. It does not remove goods rows; ClearUiInfo does that.
        /// </summary>
        private void clearTable()
        {
            sendWarehouseType = 0;
            autoWmsAndDaifaStrongSNStockin = false;
            scCode = null;
            tradeIdScs = new List<int>();
            Q("#stockout_list_container").SetStyleAttr("display", "none");
            Q("#btn_copy_num").SetStyleAttr("display", "block");
            tradeSpecCount = new Dictionary<String, int>();
            scRows = new List<IDictionary<string, object>>();
            allRows = new List<IDictionary<string, object>>();
            tradeActualWeightCacheList = new List<IDictionary<string, object>>();
            var html = string.Empty;
            html += "<tr .header><td hf='logistics_name'>订单号</td><td hf='logistics_no'>唯一码编号</td><td hf='logistics_print_status'>商家编码</td><td hf='sendbill_print_status'>供应商</td></tr>";
            Q("#stockout_list").SetHtml(html);
            SumExpectNumAndStockinNum();
        }
        [Click("#btn_clear")]
        private void OnClickClear()
        {
            // The confirmation is asked only when bombBoxHints is on; otherwise clearing is
            // immediate.
            if (bombBoxHints && !Confirm("确定清空信息吗?", "示例仓储系统"))
            {
                return;
            }
            // The summary table and scan state are cleared once the user confirms.
            clearTable();
            retainRefundInfo = false; 
            // The first call clears the search box and closes the picture preview. The second
            // passes a combined mask that ClearUiInfo tests flag by flag.
            ClearUiInfo(CLEAR_FLAG_ZERO);
            ClearUiInfo(31);
            searchValueElement.SetState(ElementState.STATE_FOCUS);
            // giveScanTips is restored so the next ambiguous multi-row scan warns again.
            giveScanTips = true;
            ChangeSearchType(searchType);
            SumExpectNumAndStockinNum();
            
        }

        /// <summary>
        /// Clears parts of the UI by flag. CLEAR_FLAG_ZERO is matched by equality, while the other
        /// flags are tested as bits, so one combined value can clear several sections in a single
        /// call.
        /// </summary>
        private void ClearUiInfo(int flag)
        {
            if (flag == CLEAR_FLAG_ZERO)
            {
                searchValueElement.SetValue(string.Empty);
                Element element = Q("#picture_preview_popup");
                if (element != null)
                {
                    element.HidePopup();
                }
            }
            if ((flag & CLEAR_FLAG_ORDER_INFO) > 0)
            {
                Q("#buyer_nick").SetValue(string.Empty).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY, true);
                Q(".show_plain[plainType=0]").RemoveAttr("fuzzy");
                Q("#return_name").SetValue(string.Empty).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY, true);
                Q(".show_plain[plainType=1]").RemoveAttr("fuzzy");
                Q("#return_mobile").SetValue(string.Empty).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY, true);
                Q(".show_plain[plainType=2]").RemoveAttr("fuzzy");
                Q("#refund_reason").SetValue(string.Empty);
                Q("#refund_type_info").SetValue(string.Empty);
                Q("#attention_message").SetValue(string.Empty);
                Q("#api_trade_cs_remark").SetValue(string.Empty);
                Q("#shop_name").SetValue(string.Empty);
                Q("#logistics_name").SetValue(string.Empty);
                Q("#tid").SetValue(string.Empty);
                Q("#refund_erp_reason").SetValue(0);
                Q("#customer_buy_num").SetValue(string.Empty);
                Q("#sotckin_prop1").SetValue(string.Empty);
                Q("#sotckin_prop2").SetValue(string.Empty);
                Element element = Q("#picture_preview_popup");
                if (element != null)
                {
                    element.HidePopup();
                }

                // Resets the current trade, customer and search context held in fields, along with
                // the trade and trade-order id lists.
                tradeId = 0;
                SetRemarkFlag(uploadFlag);
                currentCustomerId = 0;
                currentSearchType = 0;
                currentSearchValue = string.Empty;
                tradeIds = null;
                selectCustomerId = 0;
                tradeOrderIds = null;
            }
            if ((flag & CLEAR_FLAG_GOODS_DETAIL) > 0)
            {
                // Goods rows, their serial rows, scanned codes and swap goods are cleared together
                // so they stay consistent with each other.
                goodsDetailList.ListViewClear();
                stockinDetailSnList.ListViewClear();
                scanScCodeList.Clear();
                swapGoodsInfoList.Clear(true);
            }
            if ((flag & CLEAR_FLAG_LOGISTICS) > 0)
            {
                Q("#logistics_no").SetValue(string.Empty);
            }
            if ((flag & CLEAR_FLAG_REFUND_MSG) > 0)
            {
                Q("#refund_message").SetValue(string.Empty);
            }
        }
        /// <summary>
        /// Copies each live row's refund quantity into its stock-in quantity and recalculates it
        /// through OnInNumChange, then forgets scanned codes.
        /// </summary>
        [Click("#btn_copy_num")]
        private void OnClickCopyNum()
        {
            foreach (var tr in goodsDetailList.Rows())
            {

                // Rows marked deleted are skipped, as are rows for which checkIsScanSn is true, so
                // their quantities stay as scanned.
                if (tr.AttrExists("deleted"))
                    continue;
                if (checkIsScanSn(tr))
                {
                    continue;
                }
                var refundNum = tr.Field("refund_num").DecimalValue;
                var inNumElement = tr.Field("stockin_num");
                inNumElement.SetValue(refundNum);
                OnInNumChange(inNumElement);
            }
            scanScCodeList.Clear();
            
        }

        /// <summary>
        /// Prorates a trade order's recorded actual weight onto a row's stock-in quantity. It
        /// returns early for a null row, when weight management is off, for serial rows (sn_type
        /// 1), for zero quantity, when no cached entry matches, or when the mixed total-weight bit
        /// is absent.
        /// </summary>
        private void refreshSeletrActualWeight(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            //根据商品的序列号管理，切换混采计算方式
            if (!openActualWeightMange)
            {
                return;
            }
            if (tr.GetData("sn_type", 0).ToInteger() == 1)
            {
                return;
            }
            var specId = tr.GetData("spec_id", 0).ToInteger();
            var selectInNums = tr.Field("stockin_num").DecimalValue;
            if(selectInNums == 0){
                return ;
            }
            var selectTradeOrderId = tr.GetData("trade_order_id", 0).ToInteger();
            // The cache entry must match both spec_id and trade_order_id of the row.
            var actualWeightCache = tradeActualWeightCacheList.FirstOrDefault(map => map["spec_id"].ToInteger() == specId &&
                                                                                        map["trade_order_id"].ToInteger().ToInteger() == selectTradeOrderId);
            if (actualWeightCache == null)
            {
                return;
            }
            var tradeOrderProcessMask = actualWeightCache["wms_process_mask"].ToInteger();
            if ((tradeOrderProcessMask & (int)ModelUtils.WmsProcessMask.TRADE_ORDER_MIXED_RECORD_TOTAL_WEIGHT) != (int)ModelUtils.WmsProcessMask.TRADE_ORDER_MIXED_RECORD_TOTAL_WEIGHT)
            {
                return;
            }
            var actualWeight = actualWeightCache["actual_weight"].ToDecimal(0);
            var actualNum = actualWeightCache["num"].ToDecimal(0);
            // If the recorded count does not exceed the quantity, the full weight is used: weight
            // 10, count 2, quantity 3 gives weight 10 and average 10/3 through ToAmount. Otherwise
            // the weight is scaled: weight 10, count 4, quantity 1 gives 2.5 and average 2.5.
            if (actualNum <= selectInNums)
            {
                tr.Field("actual_weight").SetValue(actualWeight);
                tr.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(actualWeight / selectInNums));
            }
            else {
                actualWeight = ModelUtils.ToAmount(actualWeight / actualNum * selectInNums).ToDecimal(0);
                tr.Field("actual_weight").SetValue(actualWeight);
                tr.Field("actual_avg_weight").SetValue(ModelUtils.ToAmount(actualWeight / selectInNums));
            }
        }

        //设置每行商品的输入框状态
        private void setRowsDisabled()
        {
            // Locks stock-in, refund and defect inputs on every row and hides the copy button, so
            // quantities can no longer be edited from the table.
            foreach (var tr in goodsDetailList.Rows())
            {
                tr.Field("stockin_num").SetState(ElementState.STATE_DISABLED);
                tr.Field("refund_num").SetState(ElementState.STATE_DISABLED);
                tr.Field("defect").SetState(ElementState.STATE_DISABLED);
            }
            Q("#btn_copy_num").SetStyleAttr("display", "none");
        }

        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // When needCaseNo is set, goods cannot be added until a case number is scanned, and
            // focus moves to the case scan box.
            if (Q("#goods_case").StringValue == string.Empty && needCaseNo)
            {
                ShowErrMsg("未扫描筐号！", false, errAttention);
                Q("#goods_case_scan").SetState(ElementState.STATE_FOCUS);
                return;
            }
            var param = new GoodsSpecSelectParams() { Multiple = true, WithNumber = true };
            // Adds several specs with quantities chosen in the picker, then refreshes stock
            // numbers and returns focus to the search box.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                ChangeSearchType((int)SCAN_SEARCH_TYPE.FUZZY_SEARCH);
                var tempTr = Q("#stock_refund_goods_detail_temp > tr");
                for (var i = 0; i < param.SpecIds.Count; i++)
                {
                    var row = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.get", param.SpecIds[i]);
                    row["refund_num"] = 0m;
                    row["stockin_num"] = param.Numbers[i];
                    row["trade_order_id"] = 0;
                    // A new row takes the full quantity from the dictionary. A null result means
                    // AddExistsGoods already added one unit, so the loop adds the remaining units:
                    // quantity 3 gives one unit there plus two here.
                    if (AddGoods(row, true, tempTr, false, true, true) == null)
                    {
                        for (var n = 1; n < param.Numbers[i]; n++)
                            AddExistsGoods((int)row["spec_id"], false, true);
                    }
                }
                OnRefreshStockNum();
            }
            searchValueElement.SetState(ElementState.STATE_FOCUS);
        }
        [Click("#btn_add_suite")]
        private void OnClickAddSuite()
        {
            if (Q("#goods_case").StringValue == string.Empty && needCaseNo)
            {
                ShowErrMsg("未扫描筐号！", false, errAttention);
                Q("#goods_case_scan").SetState(ElementState.STATE_FOCUS);
                return;
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams() { WithNumber = true, ShowSelectedSuite = true };
            // Each chosen suite is expanded by AddSuiteGoods with its own number, then stock
            // numbers are refreshed once.
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                ChangeSearchType((int)SCAN_SEARCH_TYPE.FUZZY_SEARCH);
                for (int i = 0; i < param.SuiteInfoList.Count; i++)
                    AddSuiteGoods(param.SuiteInfoList[i].SuiteId, param.Numbers[i]);
                OnRefreshStockNum();
            }
            searchValueElement.SetState(ElementState.STATE_FOCUS);
        }
        /// <summary>
        /// The three save buttons differ only in the arguments passed to SaveOrder.
        /// </summary>
        [Click("#btn_save_refund_goods")]
        private void OnClickSaveRefundGoods()
        {
            SaveOrder(false);
        }
        [Click("#btn_save_swap_goods")]
        private void OnClickSaveSwapGoods()
        {
            SaveOrder(true);
        }

        [Click("#btn_save_pre_stock")]
        private void OnClickSavePreStock()
        {
            SaveOrder(false, true);
        }
    }
}
