/*
 * Runs the trade window's batch actions. It holds a dispatcher that routes button ids from an
 * error-list dialog to server calls, prunes rows after partial success, builds the filter query,
 * and wraps sales.TradeEdit server calls. Most wrappers pass tradeStatusToHandle and the trade
 * ids, and return an IList that callers show as an error list keyed by order_id.
 * ForceDefaultHandle reads ids from the dialog's #error_list selection and runs a handler or a
 * fixed call. It then refreshes or prunes #trade_list and either opens a new ErrorListWindow in
 * errorWin or ends the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Htmlayout;

using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    internal abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// 强制处理的通用处理函数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler"></param>
        /// <param name="argSuppiler"></param>
        /// <param name="ids"></param>
        /// <param name="errorTitle"></param>
        /// <param name="deleteWhenOk"></param>
        /// <param name="self"></param>
        /// <param name="btnId"></param>
        private void ForceDefaultHandle<T>(Func<List<int>, T, IList> handler, Func<Window, T> argSuppiler, List<int> ids, string errorTitle, bool deleteWhenOk, Window self, string btnId)
        {
            // arg is set only on the force path and the final else. Every other branch returns, so
            // the shared code after the try always has a value to pass to handler.
            T arg;
            try
            {
                // IndexOf must be greater than zero, so "force" has to appear after the first
                // character. For example, "btn_force" gives 4 and takes this path, while
                // "force_recompute_gift" gives 0 and falls through to its own branch below.
                if (btnId.IndexOf("force") > 0) {
                    arg = argSuppiler(self);
                } else if (btnId.Equals("mun_show_lacknum_order")) {
                    // Replaces the incoming ids with the de-duplicated selection. This branch only
                    // lists data, so an empty selection stops with an alert rather than acting on
                    // every order.
                    ids = ids = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList();
                    if (ids.Count == 0) {
                        Alert("请选择订单");
                        return;
                    }
                    // The result is shown read-only in a CommonListWindow. Nothing is changed on
                    // the server, and the dialog stays open.
                    IList dataList = (IList)DB.Call("sales.TradeQuery.getLackAvailableList", ids);
                    CommonListWindow.Show(this, new CommonListPrams() {
                        Title = "订单占用缺货列表",
                        Key = "trade_id",
                        Head = new TupleList() { { "trade_no", "订单编号" }, { "spec_no", "商家编码" }, { "num", "货品数量" }, { "reserve_num", "可用量" }, { "avail_num", "可用库存" }  },
                        Rows = dataList,
                        RowTemplate="#error_list_temp",
                        Attrs = new TupleList() { { "manual_table", string.Empty }}
                    });
                    return;
                } else if (btnId.Equals("btn_split_num") || btnId.Equals("btn_split_goods")) {
                    // With no selection the user may confirm acting on every id passed in;
                    // declining leaves everything untouched.
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList();
                    if (selectIds.Count() == 0) {
                        if (!Confirm("是否将所有订单拆分转审核？若否，请先选中订单再进行拆分")) {
                            return;
                        }
                        selectIds = ids;
                    }

                    IList list;
                    if (btnId.Equals("btn_split_num")) {
                        // true splits by quantity for btn_split_num and false by goods for
                        // btn_split_goods. extract keeps its default of true in both cases.
                        list = SplitStockLack(selectIds, true);
                    } else {
                        list = SplitStockLack(selectIds, false);
                    }

                    // The main list is refreshed before the outcome is checked, so it reflects
                    // partial splits even when some orders report errors.
                    Q("#trade_list").DbRefresh();
                    if (list != null && list.Count > 0) {
                        // On failure, errorWin is replaced with a new error window and self stays
                        // open; the dialog only closes when no errors come back.
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                            Title = errorTitle,
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = list
                        });
                    } else {
                        self.EndDialog(1);
                    }
                    return;
                } else if (btnId.Equals("check_batch_merge")) {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0) {
                        // AlertException passes through the catch below and is rethrown to the
                        // caller, unlike other exceptions, which are swallowed.
                        throw new AlertException("请选中订单");
                    }

                    // Merges the selected orders on the server in one call, scoped by
                    // tradeStatusToHandle.
                    var list = (IList)DB.Call("sales.TradeEdit.batchForceMerge", tradeStatusToHandle, selectIds);
                    if (list != null && list.Count > 0) {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                            Title = errorTitle,
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = list
                        });
                    } else {
                        self.EndDialog(1);
                        Q("#trade_list").DbRefresh();
                    }
                    return;
                } else if (btnId.Equals("stall_mask_split_check")) {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0) {
                        throw new AlertException("请选中订单");
                    }
                    // At most 50 orders per call; 51 selected rows raise an alert before anything
                    // is sent.
                    if (selectIds.Count() > 50)
                    {
                        throw new AlertException("单次拆分订单数量不能超过50条");
                    }
                    // Passes the same argument order that SplitByGoodsLabel uses: the LABEL_STALL
                    // mask, reason id "1" and splitAlone false.
                    var list = (IList)DB.Call("sales.TradeEdit.goodsSplitByGoodsLabel", tradeStatusToHandle, selectIds, GoodsLabel.LABEL_STALL, "1", false);
                    if (list != null && list.Count > 0) {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                            Title = errorTitle,
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = list
                        });
                    } else {
                        self.EndDialog(1);
                        Q("#trade_list").DbRefresh();
                    }
                    return;
                }
                else if (btnId.Equals("seize_stock_and_check"))
                {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0)
                    {
                        throw new AlertException("请选中订单");
                    }
                    // This branch is capped lower, at 20 orders per call.
                    if (selectIds.Count() > 20)
                    {
                        throw new AlertException("单次选择的订单数量不能超过20条");
                    }
                    var list = (IList)DB.Call("sales.TradeCheck.seizeReserveCheck", selectIds);
                    if (list != null && list.Count > 0)
                    {
                        // On failure the error window gets its own select-all and force-check
                        // buttons. Click points back at this method, and Params supplies five of
                        // its seven arguments, so a click on "btn_force" would reach the force
                        // path through its "force" substring.
                        var buttonList = new TupleList();
                        buttonList.Add("btn_select_all", "全选");
                        buttonList.Add("btn_force", "强制审核", "sales_check_btn_forcecheck");
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                            Title = errorTitle,
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = list,
                            Buttons = buttonList,
                            Click = new Action<Func<List<int>, T, IList>, Func<Window, T>, List<int>, string, bool, Window, string>(this.ForceDefaultHandle<T>),
                            DblClick = OnDblClickErrorList,
                            Params = new object[] { handler, argSuppiler, ids, errorTitle, deleteWhenOk }
                        });
                    }
                    else
                    {
                        self.EndDialog(1);
                        Q("#trade_list").DbRefresh();
                    }
                    return;
                }
                else if (btnId.Equals("btn_select_all")) {
                    // Selection changes only inside the dialog; no server call is made and the
                    // dialog stays open.
                    self.Q("#error_list").Xcall("select_all");
                    return;
                } else if (btnId.Equals("show_selected")) {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0) {
                        throw new AlertException("请选中订单");
                    }
                    // Rebinds the main list, with paging, to just the selected ids through
                    // batchQuery, so the user can inspect them there.
                    Q("#trade_list").DbPageBind("sales.TradeCheck.batchQuery", selectIds);
                    return;
                } else if (btnId.Equals("revert_unmerge_order")) {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0) {
                        throw new AlertException("请选中订单");
                    }
                    if(selectIds.Count() > 50)
                    {
                        throw new AlertException("单次数量不能超过50条");
                    }
                    // Checks on the server first, so the reason dialog is not shown when no
                    // matching order exists.
                    bool exist = (bool)DB.Call("sales.TradeEdit.existUnmergeTrade", selectIds);
                    if (!exist) {
                        throw new AlertException("没有已审核的同名未合并订单");
                    }

                    var param = new ReasonSelectParams() { Type = OPER_REASON_TYPE.SALES_REVERT, Title = "驳回订单" };
                    // errorWin is the owner of the reason dialog. param.ReasonID is read only
                    // after IDOK; cancelling simply returns without a server call.
                    if (DoModal<ReasonSelectWindow, ReasonSelectParams>(errorWin, null, param) == IDOK) {
                        var list = (IList)DB.Call("sales.TradeEdit.revertUnmergeOrder", selectIds, param.ReasonID);
                        if (list != null && list.Count > 0) {
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                                Title = errorTitle,
                                Key = "order_id",
                                Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                                Rows = list
                            });
                        } else {
                            // Success is reported by an alert and the dialog is left open, unlike
                            // the split branches, which end it.
                            Alert("驳回同名订单成功");
                        }
                    }
                    return;
                } else if (btnId.Equals("block_unmerge_order")) {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0)
                    {
                        throw new AlertException("请选中订单");
                    }
                    if (selectIds.Count() > 50)
                    {
                        throw new AlertException("单次数量不能超过50条");
                    }
                    // Uses the same existence query as the revert branch; only the alert text
                    // differs.
                    bool exist = (bool)DB.Call("sales.TradeEdit.existUnmergeTrade", selectIds);
                    if (!exist)
                    {
                        throw new AlertException("没有未出库的同名未合并订单");
                    }
                    // Uses the same SALES_REVERT reason type as the revert branch, with a
                    // different title.
                    var param = new ReasonSelectParams() { Type = OPER_REASON_TYPE.SALES_REVERT, Title = "拦截出库单" };
                    if (DoModal<ReasonSelectWindow, ReasonSelectParams>(errorWin, null, param) == IDOK)
                    {
                        var list = (IList)DB.Call("sales.TradeEdit.unmergeBlockStockOut", selectIds, param.ReasonID);
                        if (list != null && list.Count > 0)
                        {
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                            {
                                Title = errorTitle,
                                Key = "order_id",
                                Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                                Rows = list
                            });
                        }
                        else
                        {
                            Alert("拦截同名订单成功");
                        }
                    }
                    return;
                } else if (btnId.Equals("force_recompute_gift"))
                {
                    var selectIds = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList<int>();
                    if (selectIds.Count() == 0)
                    {
                        throw new AlertException("请选中订单");
                    }
                    // The cap here is 500 orders, far above the other branches.
                    if (selectIds.Count() > 500)
                    {
                        throw new AlertException("单次数量不能超过500条");
                    }
                    // Shows the notice when the "today_will_notice" setting is empty or holds a
                    // time not after now. An unparsable value makes DateTime.Parse throw, and the
                    // generic catch then ends the method silently.
                    if(string.IsNullOrEmpty(LDB.Cfg.Get("today_will_notice", string.Empty)) || DateTime.Compare(DateTime.Parse(LDB.Cfg.Get("today_will_notice", string.Empty)), DateTime.Now) <= 0)
                    {
                        if(DoModal<SplitTradeRecomputeGiftNoticeWindow, object>(errorWin,null, null) != IDOK)
                        {
                            return;
                        }
                    }

                    // Reuses the rem* fields from the window state; computeType 1 and
                    // isSkipSplitCheck true are fixed for this action.
                    var list = RemoveGift(selectIds, remGiftType, remType, remRuleSetId, remForcePwd, 1, remOnlyRemoveCurrentSet, true);
                    if (list != null && list.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = errorTitle,
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = list
                        });
                    }
                    else
                    {
                        Alert("强制重算赠品成功");
                    }
                    return;
                }
                else {
                    // Any other button id goes to the shared path with no extra argument.
                    arg = default(T);
                }
            } catch (Exception e) {
                // Only AlertException escapes; any other failure inside the branches above ends
                // the method with no message.
                if (e is AlertException) {
                    throw e;
                }
                return;
            }

            // The ids argument is overwritten by the current selection, so the handler always
            // works on what is checked in the dialog rather than on what was passed in.
            ids = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList();
            if (ids.Count() == 0) {
                Alert("请选择订单");
                return;
            }

            // handler runs outside the try, so its exceptions reach the caller. The IList it
            // returns lists the orders that failed.
            IList rl = handler(ids, arg);

            // With deleteWhenOk, succeeded rows are removed from the list. Otherwise, up to
            // DEFAULT_REFRESH_TRADE_MAX_COUNT rows are refreshed one by one, and larger batches
            // reload the whole list.
            if (deleteWhenOk) {
                DeleteTradeRowOfSucccess(ids, rl);
            } else {
                if (ids.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT) {
                    RefreshSelectedTrades("#trade_list", ids);
                } else {
                    Q("#trade_list").DbRefresh();
                }
            }

            if (rl != null && rl.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rl
                });
            } else {
                // Result 1 ends the dialog only when no order failed; failures keep it open behind
                // the new error window.
                self.EndDialog(1);
            }
        }

        /// <summary>
        /// Removes the #trade_list rows of trades that are not in errorList. When too many would be
        /// removed, it reloads the whole list instead.
        /// </summary>
        protected void DeleteTradeRowOfSucccess(List<int> selectTradeIds, IList errorList) {
            HashSet<int> failedIds = new HashSet<int>();
            if (errorList != null && errorList.Count > 0) {
                foreach (IDictionary<string, Object> e in errorList) {
                    // The cast needs each error row's order_id to be a boxed int. A HashSet drops
                    // repeated ids for the same trade.
                    int tid = (int)e["order_id"];
                    failedIds.Add(tid);
                }
            }

            // A count, not a set difference. For example, 10 selected and 3 failed gives 7, and 7
            // above DEFAULT_REFRESH_TRADE_MAX_COUNT reloads the list instead of removing rows.
            var okNum = selectTradeIds.Count - failedIds.Count;
            if (okNum > DEFAULT_REFRESH_TRADE_MAX_COUNT) {
                Q("#trade_list").DbRefresh();
            } else {
                foreach (var tid in selectTradeIds) {
                    if (failedIds.Contains(tid)) {
                        continue;
                    }
                    //如果失败库里没有，那么意味着可以直接删除
                    Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", tid));
                    // Ids with no matching tr[rec_id] in the list are skipped.
                    if (tr != null) {
                        tr.Destroy();
                    }
                }
                // Runs only in the row-removal branch; the full reload path does not call it here.
                RefreshTradeInfo();
            }
        }

        /// <summary>
        /// Prunes succeeded rows first, then shows any failures. Double-clicking a failure goes to
        /// OnDblClickErrorList.
        /// </summary>
        protected void DeleteTradeAndShowError(List<int> selectTradeIds, IList errorList, string errorTitle) {
            DeleteTradeRowOfSucccess(selectTradeIds, errorList);
            if (errorList != null && errorList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = errorTitle,
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                    DblClick = OnDblClickErrorList,
                    Rows = errorList
                });
            }
        }

        /// <summary>
        /// Builds the list query from every element marked with a qp attribute inside .flat_bar. It
        /// then cleans up the trade label, receiver area and logistics keys before returning.
        /// </summary>
        protected Dictionary<string, Object> getTradeQueryParams() {
            Dictionary<string, Object> queryParams = Q(".flat_bar").ToQueryParam("[qp]");
            if (queryParams.ContainsKey("trade_label")) {
                String tradeLabel = queryParams["trade_label"].ToString();
                // An empty label filter is dropped entirely rather than sent as an empty string.
                if (String.IsNullOrEmpty(tradeLabel)) {
                    queryParams.Remove("trade_label");
                } else {
                    // The option with value -1 stands for orders without a label. When it is
                    // checked, a separate boolean flag is sent and -1 is removed from the id list.
                    Element noTradeCol = Q("[qp='trade_label'] option[value='-1']");
                    if (noTradeCol != null && noTradeCol.GetState(ElementState.STATE_CHECKED)) {
                        queryParams["contain_no_trade_label"] = true;
                        // Worked example: "3,-1,5" becomes "3,5". A lone "-1" becomes empty, so
                        // trade_label is removed and only contain_no_trade_label remains.
                        var temp = new List<string>(tradeLabel.Split(','));
                        temp.Remove("-1");
                        tradeLabel = string.Join(",", temp);
                        if (String.IsNullOrEmpty(tradeLabel)) {
                            queryParams.Remove("trade_label");
                        } else {
                            queryParams["trade_label"] = tradeLabel;
                        }
                    }
                }
            }

            // receiver_area3 never reaches the server from here; area filtering is sent through
            // receiver_area instead.
            queryParams.Remove("receiver_area3");
            // receiverArea is rebuilt only when the extension element exists and is valid.
            // Otherwise the contents from the last call are kept and reused below.
            if (!allArea && Q("#receiver_area_ext_json") != null && Q("#receiver_area_ext_json").IsValid()) {
                String extJson = (String)Q("#receiver_area_ext_json").GetValue();
                receiverArea.Clear();
                if (!String.IsNullOrEmpty(extJson)) {
                    // Expects a JSON array of objects with the six province, city and district
                    // keys. Each object is read by key, so the keys must be present, though their
                    // values may be null.
                    List<Object> arr = (List<Object>)JSON.Decode(extJson);
                    if (arr.Count > 0) {
                        foreach (IDictionary<string, Object> area in arr) {
                            // A null id becomes 0 and a null name becomes an empty string.
                            receiverArea.Add(new AddressNewItem() {
                                ProvinceId = area["ProvinceId"] == null ? 0 : area["ProvinceId"].ToInteger(),
                                ProvinceName = area["ProvinceName"] == null ? string.Empty : area["ProvinceName"].ToString(),
                                DistrictId = area["DistrictId"] == null ? 0 : area["DistrictId"].ToInteger(),
                                DistrictName = area["DistrictName"] == null ? string.Empty : area["DistrictName"].ToString(),
                                CityId = area["CityId"] == null ? 0 : area["CityId"].ToInteger(),
                                CityName = area["CityName"] == null ? string.Empty : area["CityName"].ToString()
                            });
                        }
                    }
                }
            }

            // The area list is sent only when "all areas" is off and at least one area is set.
            if (!allArea && receiverArea.Count > 0) {
                queryParams["receiver_area"] = receiverArea;
            }
            // A multi_logistics value of "0" is dropped, so it is sent only when set to something
            // else.
            if (
                queryParams.ContainsKey("multi_logistics")
                && queryParams["multi_logistics"] != null
                && queryParams["multi_logistics"].ToString() == "0"
                ) {
                queryParams.Remove("multi_logistics");
            }
            return queryParams;
        }

        protected IList SplitApi(List<int> tradeIds) {
            return (IList)DB.Call("sales.TradeEdit.apiSplit", tradeStatusToHandle, tradeIds);
        }

        protected IList SplitDeep(List<int> tradeIds, bool splitGift) {
            return (IList)DB.Call("sales.TradeEdit.deepSplit", tradeStatusToHandle, splitGift, tradeIds);
        }

        protected IList SplitStockLack(List<int> tradeIds, bool splitByNum, bool extract = true) {
            // Wraps the split in DB.Protect with the longer limit noted beside it; the call
            // returns inside the using block.
            using (DB.Protect(true, 180000)) //三分钟
            {
                return (IList)DB.Call("sales.TradeEdit.stockLackSplit", tradeStatusToHandle, tradeIds, splitByNum, extract);
            }
        }

        protected IList SplitStockWeight(List<int> tradeIds, decimal weight, string forcePwd) {
            return (IList)DB.Call("sales.TradeEdit.batchWeightSplit", tradeStatusToHandle, tradeIds, weight, forcePwd);
        }

        protected IList SplitNum(List<int> tradeIds, int splitGoodsType, int splitMode, int num, string forcePwd) {
            return (IList)DB.Call("sales.TradeEdit.batchNumSplit", tradeStatusToHandle, tradeIds, splitGoodsType, splitMode, num, forcePwd);
        }

        protected IList ChangePrintSplitNum(List<int> tradeIds, int splitGoodsType, int splitMode, int num, string forcePwd)
        {
            return (IList)DB.Call("sales.TradeEdit.batchChangePrintNumSplit", tradeStatusToHandle, tradeIds, splitGoodsType, splitMode, num, forcePwd);
        }

        protected IList SplitStockVolume(List<int> tradeIds, decimal maxVolume, decimal minVolume, string forcePwd) {
            return (IList)DB.Call("sales.TradeEdit.batchVolumeSplit", tradeStatusToHandle, tradeIds, maxVolume, minVolume, forcePwd);
        }

        protected IList SplitAllGoods(List<int> tradeIds, int type) {
            return (IList)DB.Call("sales.TradeEdit.allGoodsSplit", tradeStatusToHandle, tradeIds, type);
        }

        protected IList SplitByLargeType(List<int> tradeIds, bool isSpec) {
            // isSpec chooses between the spec-level and suite-level large-goods split procedures.
            if (isSpec)
                return (IList)DB.Call("sales.TradeEdit.goodsSplitBySpecLarge", tradeStatusToHandle, tradeIds);
            else
                return (IList)DB.Call("sales.TradeEdit.goodsSplitBySuiteLarge", tradeStatusToHandle, tradeIds);
        }

        protected IList SplitByPackageCapacity(List<int> tradeIds, bool isMaxMultipleSplit, bool notAllowUnCapacityAlone) {
            return (IList)DB.Call("sales.TradeEdit.goodsSplitByPackageCapacity", tradeStatusToHandle, tradeIds, isMaxMultipleSplit, notAllowUnCapacityAlone);
        }

        protected IList SplitByGoodsPeriod(List<int> tradeIds, bool toPreorder) {
            return (IList)DB.Call("sales.TradeEdit.generatePeriodDeliveryTrade", tradeStatusToHandle, tradeIds, toPreorder);
        }

        /// <summary>
        /// labelMask is a bit mask of goods labels, as with the GoodsLabel.LABEL_STALL value passed
        /// by the stall split button.
        /// </summary>
        protected IList SplitByGoodsLabel(List<int> tradeIds, long labelMask, string reasonId, bool splitAlone) {
            return (IList)DB.Call("sales.TradeEdit.goodsSplitByGoodsLabel", tradeStatusToHandle, tradeIds, labelMask, reasonId, splitAlone);
        }

        protected IList SplitByAddressGoodsCoverage(List<int> tradeIds, bool goodsPriority, bool nearestWarehouse, bool shopWarehouse, int defaultWarehouseId){
            return (IList)DB.Call("sales.TradeEdit.goodsSplitByAddressGoodsCoverage", tradeStatusToHandle, tradeIds, goodsPriority, nearestWarehouse, shopWarehouse, defaultWarehouseId);
        }

        protected IList SplitApplyRefundGoods(List<int> tradeIds){
            return (IList)DB.Call("sales.TradeEdit.applyRefundSplit", tradeStatusToHandle, tradeIds);
        }

        protected IList batchOperate(List<int> tradeIds, TradeBatchOperateParams param, bool force)
        {
            // Uses the shared messagePumpDelayExecTime instead of a fixed limit.
            using (DB.Protect(true, messagePumpDelayExecTime)) {
                return (IList)DB.Call("sales.TradeEdit.batchOperate", tradeStatusToHandle, tradeIds, param, force);
            }
        }

        protected IList ChangeManualSealed(List<int> tradeIds, bool open){
            return (IList)DB.Call("sales.TradeEdit.changeManualSealed", tradeStatusToHandle, tradeIds, open);
        }

        protected IList ChangeFlag(List<int> tradeIds, int flagId)
        {
            return (IList)DB.Call("sales.TradeEdit.changeFlag", tradeStatusToHandle, tradeIds, flagId);
        }
        /// <summary>
        /// 更改物流方式为我的物流方式
        /// </summary>
        /// <param name="tradeIds"></param>
        /// <param name="logisticsId"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        protected IList ChangeToMyLogistics(List<int> tradeIds, int logisticsId, bool force) {
            // The overlay is raised before the protected call. The finally block lowers it even
            // when DB.Call throws, and the exception still reaches the caller.
            onLoading(tradeIds.Count);
            using (DB.Protect(true, messagePumpDelayExecTime)) {
                try {
                    return (IList)DB.Call("sales.TradeEdit.changeToMyLogistics", tradeStatusToHandle, tradeIds, logisticsId, force);
                }
                finally {
                    unLoading();
                }
            }
        }

        protected IList ChangeLogistics(List<int> tradeIds, int logisticsId, bool force){
            // Same pattern as ChangeToMyLogistics: the overlay depends on the trade count, and the
            // call runs under the shared protection time.
            onLoading(tradeIds.Count);
            using (DB.Protect(true, messagePumpDelayExecTime)) {
                try {
                    return (IList)DB.Call("sales.TradeEdit.changeLogistics", tradeStatusToHandle, tradeIds, logisticsId, force);
                }
                finally {
                    unLoading();
                }
            }
        }

        protected IList ChangeLogisticsByPlatform(List<int> tradeIds, int mainlogisticsId) {
            onLoading(tradeIds.Count);
            using (DB.Protect(true, messagePumpDelayExecTime)) {
                try {
                    // force is always false here; callers cannot force the platform-based
                    // logistics change.
                    return (IList)DB.Call("sales.TradeEdit.changeLogisticsByPlatform", tradeStatusToHandle, tradeIds, mainlogisticsId,false);
                }
                finally {
                    unLoading();
                }
            }
        }

        /// <summary>
        /// Small batches skip the overlay. Below LOADING_MIN_TRADE_NUM neither the body state nor
        /// isOnLoading is touched.
        /// </summary>
        protected void onLoading(int num) {
            if (num < LOADING_MIN_TRADE_NUM) {
                return;
            }
            // The flag is set before the #loading lookup, so the body is disabled even when that
            // element is absent.
            isOnLoading = true;
            Q("body").SetState(ElementState.STATE_DISABLED);
            Element loading = Q("#loading");
            if (loading == null) {
                return;
            }
            loading.SetStyleAttr("display", "block");
        }

        protected void unLoading() {
            // Without the flag set by onLoading, the body state is left alone; this is what
            // happens after a small batch.
            if (!isOnLoading) {
                return;
            }
            // Clears the disabled state set by onLoading; #loading is hidden only if that element
            // exists.
            Q("body").ChangeState(false, ElementState.STATE_DISABLED);
            Element loading = Q("#loading");
            if (loading == null) {
                return;
            }
            loading.SetStyleAttr("display", "none");
        }

        protected IList ChangeWarehouse(List<int> tradeIds, int warehouseId, bool force) {
            onLoading(tradeIds.Count);
            // Warehouse changes get the longest fixed limit in this file, noted beside it.
            using (DB.Protect(true, 300000)) // 5分钟
            {
                try {
                    return (IList)DB.Call("sales.TradeEdit.changeWarehouse", tradeStatusToHandle, tradeIds, warehouseId, force);
                }
                finally {
                    unLoading();
                }
            }
        }

        protected IList ChangeSalesman(List<int> tradeIds, int salesmanId) {
            return (IList)DB.Call("sales.TradeEdit.changeSalesman", tradeStatusToHandle, tradeIds, salesmanId);
        }

        protected IList ChangeTradeSender(List<int> tradeIds, int senderId) {
            return (IList)DB.Call("sales.TradeEdit.changeTradeSender", tradeStatusToHandle, tradeIds, senderId);
        }

        protected IList ChangeTradePackage(List<int> tradeIds, int packageId) {
            return (IList)DB.Call("sales.TradeEdit.changeTradePackage", tradeStatusToHandle, tradeIds, packageId);
        }

        protected IList RemoveGift(List<int> tradeIds, int giftType, int recomputeType, int ruleSetId, string batchForcePwd, int computeType, bool onlyRemoveCurrentSet, bool isSkipSplitCheck) {
            // Every argument is passed straight through to removeGift in the same order; the
            // force-recompute branch above fixes computeType at 1 and isSkipSplitCheck at true.
            return (IList)DB.Call("sales.TradeEdit.removeGift", tradeStatusToHandle, tradeIds, giftType, recomputeType, ruleSetId, batchForcePwd, computeType, onlyRemoveCurrentSet, isSkipSplitCheck);
        }

        protected IList RemoveGiftTopN(List<int> tradeIds, string batchForcePwd) {
            return (IList)DB.Call("sales.TradeEdit.removeGiftTopN", tradeStatusToHandle, tradeIds, batchForcePwd);
        }

        protected IList RemoveLadderGift(List<int> tradeIds, string batchForcePwd) {
            return (IList)DB.Call("sales.TradeEdit.removeLadderGift", tradeStatusToHandle, tradeIds, batchForcePwd);
        }

        protected IList ChangePrintType(List<int> tradeIds, int printType, string batchForcePwd) {
            return (IList)DB.Call("sales.TradeEdit.batchChangeSuitePrintMode", tradeStatusToHandle, tradeIds, printType, batchForcePwd);
        }

        protected IList FreezeTrades(List<int> tradeIds, int freezeReason) {
            return (IList)DB.Call("sales.TradeEdit.freeze", tradeStatusToHandle, tradeIds, freezeReason);
        }

        protected IList Checkout(List<int> tradeIds, string forcePwd) {
            return (IList)DB.Call("sales.TradeEdit.checkout", tradeStatusToHandle, tradeIds, forcePwd);
        }

        protected IList Checkin(List<int> tradeIds) {
            return (IList)DB.Call("sales.TradeEdit.checkin", tradeStatusToHandle, tradeIds);
        }

        protected IList AgreeRefund(List<int> tradeIds) {
            // Unlike the other wrappers, tradeStatusToHandle is not passed, so the call gets only
            // the trade ids.
            return (IList)DB.Call("sales.TradeEdit.agreeRefund", tradeIds);
        }
    }
}
