/*
 * Runs a popup window that lists stock-in orders of every source type together and performs batch
 * actions on the orders the user selects. A search binds the list through one paged query.
 * Clicking a row binds the detail, log and note tabs for that order, and double-clicking a row
 * opens the editor window for the row's source type. Each batch action follows the same steps:
 * CreateStockinMap groups the selected rows by source type, JudgeOperations or JudgeOperationsMore
 * checks the group, and then one backend procedure runs per type. The failure rows from all
 * procedures are merged into one error list. Most actions finish by rebinding the affected rows
 * through RefreshSelectedStockinOrder.
 */
using CommonUtil;
using fastJSON;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// The Window attribute sets the HTML view, popup style, title and the initial 700 by 350 size.
    /// The class calls BatchProcess, errorWin and RebindSelected without declaring them here, and
    /// it overrides RefreshSelectedStockinOrder from its base.
    /// </summary>
    [Window(View = "stock/stock_in/stockin_all.html", Style = Style.WS_POPUP, Title = "汇总入库管理", Width = 700, Height = 350)]
    class StockInAllWindow : StockInQueryEditableWindow
    {
        /// <summary>
        /// Read from the settings store in OnLoad. When true, the import-by-logistics-number search
        /// also sends the current filter bar values. When false, the imported numbers are the only
        /// filter.
        /// </summary>
        private bool usePageParam = false;
        /// <summary>
        /// Attaches the three bottom lists before the first search, reads the setting and runs an
        /// initial search with the filter bar's starting values. Focus then goes to the order
        /// number box.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.Base.getDetail");
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stockin_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");

            // The false argument is the value used when the setting is absent, so the import
            // search ignores the filter bar by default.
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            // The first search runs after the bottom lists are attached, so the lists already
            // exist when rows appear and a row is clicked.
            OnClickSearch();

            // 设置焦点
            SetTimeout(() =>
            {
                // The focus change runs from a short timer rather than directly, so it happens
                // after OnLoad has returned.
                Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);

        }

        /// <summary>
        /// Builds the query from every element marked qp inside the flat bar and binds the paged
        /// order list. It then clears the note count and re-attaches the note and log lists, as
        /// OnLoad does, until a row is chosen again.
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // A status of -2 is a combined choice. It is replaced by the string "20,30", so the
            // query receives both status codes as one comma-separated value. Status 20, for
            // example, is passed through unchanged.
            if (param.ContainsKey("status") && param["status"].ToInteger() == -2)
            {
                param["status"] = string.Join(",", new int[] { 20, 30 });
            }
            // This query name is also the list query handed to RebindSelected in
            // RefreshSelectedStockinOrder, so a refreshed row keeps the shape of a searched row.
            Q("#stockin_order_list").DbPageBind("wms.stockin.Base.getStockinAllDetail", param);
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stockin_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");
        }

        /// <summary>
        /// 点击按物流单号查询按钮(选择物流单号)
        /// </summary>
        [MouseClick("#btn_search_by_logistics_no")]
        void OnClickSearchByTransferNo(Element e)
        {
            // Opens the Excel column import dialog for logistics numbers, capped at 1000 rows, and
            // searches the list for all imported numbers in one paged query.
            string columnName = "物流单号";
            int maxRowCount = 1000;

            ExcelColumnImportParams importParams = new ExcelColumnImportParams
            {
                Title = "导入" + columnName,
                ColumnName = columnName,
                MaxRowCount = maxRowCount
            };

            // Nothing happens unless the dialog returns IDOK. ColumnData is read only after that
            // point, once the dialog has filled it.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams, null) == IDOK)
            {
                foreach(var single in importParams.ColumnData)
                {
                    // A single entry longer than 40 characters stops the whole search. The warning
                    // asks the user to check the separator, because numbers joined by a separator
                    // the import did not split arrive as one long entry.
                    if(single.Length > 40)
                    {
                        Alert(string.Format("{0}过长，请检查分隔符是否正确。", columnName));
                        return;
                    }
                }    

                // When usePageParam is true the filter bar values are combined with the numbers.
                // Add then requires that the filter bar did not already produce a no_list key.
                var param = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();

                param.Add("no_list", importParams.ColumnData);

                // Uses the same paged query as OnClickSearch, so the list keeps its columns and
                // paging. Unlike OnClickSearch, this path does not reset the note count or the
                // bottom lists.
                Q("#stockin_order_list").DbPageBind("wms.stockin.Base.getStockinAllDetail", param);
            }
        }


        /// <summary>
        /// 单击入库单列表行时，显示该入库单对应的明细、日志和备注
        /// </summary>
        [ClickTR("#stockin_order_list")]
        void OnClickStockOrderList()
        {
            // Uses the row returned by the checked-row selector. This handler is also replayed by
            // OnBottomTabsSwitch whenever a tab is expanded.
            var selectedTr = Q("#stockin_order_list>tr:checked");
            // With no checked row, only the note count is cleared. The tabs keep whatever they
            // were last bound to.
            if (selectedTr == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            // A row without flag_id data sets the flag box to 0.
            int flagId = selectedTr.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flagId);

            int note_count = selectedTr.GetData("note_count", 0);
            // Zero notes shows an empty badge rather than "0". For example, 3 shows "3" and 0
            // shows nothing.
            Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty);

            int stockinId = selectedTr.RecId();
            // BindTab calls OnBindTab for the tab being bound and passes stockinId through as its
            // third argument.
            this.BindTab("#bottom_tabs", OnBindTab, stockinId);
        }

        /// <summary>
        /// Opens the editor that matches the row's source type. When the editor returns IDOK, it
        /// rebinds that single row and reloads the detail list so both show the edited order.
        /// </summary>
        [DblClickTR("#stockin_order_list")]
        void OnDoubleClickList()
        {            
            var selectedTr = Q("#stockin_order_list>tr:checked");
            int stockinId = selectedTr.RecId();
            // The source type is compared as displayed text, so the case labels must match the
            // list's src_order_type strings exactly. An unlisted type falls to default and nothing
            // happens.
            var type = selectedTr.Field("src_order_type").StringValue;

            switch (type)
            {
                case "调拨入库":
                    // Most editors receive only the stock-in id. The purchase editor also gets a
                    // read-only flag, and the adjustment editor gets a different id.
                    StockinOrderParams transferParam = new StockinOrderParams
                    {
                        StockinOrderId = stockinId
                    };
                    if (DoModal<StockInTransferWindow, StockinOrderParams>(null, transferParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                // 盘点入库, 正残转换入库 and 初始化入库 have no editor in this window and only show the
                // unsupported-operation alert.
                case "盘点入库":
                    Alert("所选入库单不支持该操作");
                    break;
                // Production raw material and production finished goods both open
                // StockInProcessWindow with the same parameters.
                case "生产原料入库":
					StockinOrderParams materialParam = new StockinOrderParams
					{
						StockinOrderId = stockinId
					};
                    if (DoModal<StockInProcessWindow, StockinOrderParams>(null, materialParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "生产成品入库":
					StockinOrderParams productParam = new StockinOrderParams
					{
						StockinOrderId = stockinId
					};
                    if (DoModal<StockInProcessWindow, StockinOrderParams>(null, productParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "正残转换入库":
                    Alert("所选入库单不支持该操作");
                    break;
                case "采购入库":
                    // Purchase orders open read-only once their status is 30 or higher. For
                    // example, status 20 is editable, while 30 or 40 opens read-only.
                    bool isReadOnly = false;
                    int status = selectedTr.GetData("status", 0);
                    if(status >= 30)
                    {
                        isReadOnly = true;
                    }
                    StockinOrderParams pruchaseParam = new StockinOrderParams
                    {
                        StockinOrderId = stockinId,
                        IsReadonly = isReadOnly
                    };
                    if (DoModal<StockInPurchaseWindow, StockinOrderParams>(null, pruchaseParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "退货入库":
                    StockinOrderParams saleRetParam = new StockinOrderParams
                    {
                        StockinOrderId = stockinId
                    };
                    if (DoModal<SaleReturnStockInWindow, StockinOrderParams>(null, saleRetParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "JIT退货入库":
                    StockinOrderParams jitRefundParam = new StockinOrderParams
                    {
                        StockinOrderId = stockinId
                    };
                    if (DoModal<StockInJitRefundWindow, StockinOrderParams>(null, jitRefundParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "其它入库":
                    StockinOrderParams otherParam = new StockinOrderParams
                    {
                        StockinOrderId = stockinId
                    };
                    if (DoModal<StockInOtherWindow, StockinOrderParams>(null, otherParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "退货预入库":
                    StockinOrderParams preParam = new StockinOrderParams
                    {
                        StockinOrderId = stockinId
                    };
                    if (DoModal<StockinPreOrderWindow, StockinOrderParams>(null, preParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "调整入库":
                    // Adjustment orders open StockOuterInWindow keyed by the row's soi_id rather
                    // than the stock-in id. The refresh afterwards still uses the stock-in id of
                    // the list row.
                    int takeStockId = selectedTr.GetData("soi_id", 0).ToInteger();
                    StockOuterInParam stockOuterInParam = new StockOuterInParam
                    {
                        orderId = takeStockId
                    };
                    if (DoModal<StockOuterInWindow, StockOuterInParam>(null, stockOuterInParam, null) == IDOK)
                    {
                        RefreshStockinOrder(stockinId);
                        Q("#stockin_order_detail_list").DbRefresh();
                    }
                    break;
                case "初始化入库":
                    Alert("所选入库单不支持该操作");
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Expanding a bottom tab replays the row-click handler, so the newly shown tab is bound
        /// for the currently checked row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickStockOrderList();
        }

        /* 标签页菜单的绑定方法 */
        void OnBindTab(string name, Element el, int stockinId)
        {
           

            // BindTab calls this with the tab's name, and each case binds only its own list for
            // stockinId. The detail list is looked up inside the tab element el, while the log and
            // note lists are looked up from the whole window. Both of those receive the constant
            // 30 ahead of the id, the same value the print log call passes. An unknown tab name
            // binds nothing.
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId); // 入库
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Groups the selected rows by src_order_type and also collects every selected id under the
        /// extra key "idList". For example, rows 5 and 9 of 采购入库 and row 7 of 退货入库 give
        /// {"采购入库":[5,9], "退货入库":[7], "idList":[5,7,9]}. An empty selection returns an empty map
        /// with no "idList" key. Every caller here runs a judge method first, and it returns -1
        /// before that key is read.
        /// </summary>
        private Dictionary<string, List<int>> CreateStockinMap()
        {
            Dictionary<string, List<int>> stockinMap = new Dictionary<string, List<int>>();
            var rows = Q("#stockin_order_list").SelectedRows();
            foreach (var row in rows)
            {
                string srcType = row.Field("src_order_type").StringValue;
                if (stockinMap.ContainsKey(srcType))
                {
                    stockinMap[srcType].Add(row.RecId());
                }
                else
                {
                    List<int> newList = new List<int>();
                    newList.Add(row.RecId());
                    stockinMap.Add(srcType, newList);
                }
                // The batch loops also meet the "idList" entry, but it matches no case label and
                // falls through to default, so it is never sent to a procedure.
                if (stockinMap.ContainsKey("idList"))
                {
                    stockinMap["idList"].Add(row.RecId());
                }
                else
                {
                    List<int> newList = new List<int>();
                    newList.Add(row.RecId());
                    stockinMap.Add("idList", newList);
                }
            }
            return stockinMap;
        }

        /// <summary>
        /// 审核
        /// </summary>
        [Click("#btn_check")]
        [Command("#mnu_stockin_check")]
        void OnClickCheck()
        {
            // 批量处理前拆单帅选
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();

            // Plain check. canForce is true so failures can be force-checked from the error list.
            // isCheckInspect stays false, so JudgeOperations and the non-inspect procedures are
            // used.
            AllBatchProcessCheck("确定审核入库单嘛?", "入库单审核失败列表", stockinMap, true);

        }

        /**
        * 入库类单据的批量业务操作(特供偏方:)
        */
        private void AllBatchProcessCheck(string tip, string title, Dictionary<string, List<int>> stockinMap, bool canForce, bool refresh = true, bool isCheckInspect = false)
        {
            // Shared by plain check and inspect confirmation. It checks the map, asks for
            // confirmation when tip is not empty, then calls one procedure per source type and
            // merges all returned failure rows. The inspect path uses JudgeOperationsMore and
            // passes an extra true to each procedure. It also skips 退货入库 and 退货预入库, the two extra
            // kinds JudgeOperationsMore counts as unsupported.
            int judgements = 0;
            if (isCheckInspect)
            {
                judgements = JudgeOperationsMore(stockinMap);
            }
            else
            {
                judgements = JudgeOperations(stockinMap);
            }
            // -1 means nothing is selected and 1 means every selected order is of an unsupported
            // kind. A mixed selection returns 0 and goes ahead, and the switch below skips the
            // unsupported orders without a message.
            if (judgements == -1)
            {
                Alert("请选择入库单");
                return;
            }
            if (judgements == 1)
            {
                Alert("所选入库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip, "旺店通ERP旗舰版"))
                {
                    return;
                }
            }

            IList rows = null;
            List<object> tempRows = new List<object>();
            // The calls for all kinds run inside one DB.Protect scope that is opened once per
            // batch, not once per kind.
            using (DB.Protect(true, 300000))
            {
                if (isCheckInspect)
                {
                    foreach (KeyValuePair<string, List<int>> item in stockinMap)
                    {
                        switch (item.Key)
                        {
                            case "调拨入库": // 与单据名称是一样了  
                                // The second argument is false for this first attempt.
                                // AllErrorListCheckHandle repeats the same calls with true when
                                // the user forces the check. Each result is cast to List<object>
                                // and appended, so failures from every kind end up in one list.
                                tempRows.AddRange(DB.Call("wms.stockin.Transfer.check", item.Value, false, true) as List<object>);
                                break;
                            case "盘点入库":
                                break;
                            case "生产原料入库":
                                // Both production kinds share checkBatch. If both are selected,
                                // the procedure is called twice, once per kind's id list.
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", item.Value, false, true) as List<object>);
                                break;
                            case "生产成品入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", item.Value, false, true) as List<object>);
                                break;
                            case "正残转换入库":
                                break;
                            case "采购入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Purchase.check", item.Value, false, true) as List<object>);
                                break;
                            case "退货入库":
                                break;
                            case "JIT退货入库":
                                tempRows.AddRange(DB.Call("wms.stockin.JitRefund.batchCheck", item.Value, false, true) as List<object>);
                                break;
                            case "其它入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Other.batchCheck", item.Value, false, true) as List<object>);
                                break;
                            case "退货预入库":
                                break;
                            case "调整入库":
                                break;
                            case "初始化入库":
                                break;
                            default:
                                break;
                        }
                    }
                    
                }
                else
                {
                    foreach (KeyValuePair<string, List<int>> item in stockinMap)
                    {
                        switch (item.Key)
                        {
                            case "调拨入库": // 与单据名称是一样了  
                                // Same dispatch as the inspect branch without the trailing true.
                                // This branch also covers 退货入库 and 退货预入库.
                                tempRows.AddRange(DB.Call("wms.stockin.Transfer.check", item.Value, false) as List<object>);
                                break;
                            case "盘点入库":
                                break;
                            case "生产原料入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", item.Value, false) as List<object>);
                                break;
                            case "生产成品入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", item.Value, false) as List<object>);
                                break;
                            case "正残转换入库":
                                break;
                            case "采购入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Purchase.check", item.Value, false) as List<object>);
                                break;
                            case "退货入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Refund.batchCheck", item.Value, false) as List<object>);
                                break;
                            case "JIT退货入库":
                                tempRows.AddRange(DB.Call("wms.stockin.JitRefund.batchCheck", item.Value, false) as List<object>);
                                break;
                            case "其它入库":
                                tempRows.AddRange(DB.Call("wms.stockin.Other.batchCheck", item.Value, false) as List<object>);
                                break;
                            case "退货预入库":
                                tempRows.AddRange(DB.Call("wms.stockin.PreStockin.batchCheck", item.Value, false) as List<object>);
                                break;
                            case "调整入库":
                                break;
                            case "初始化入库":
                                break;
                            default:
                                break;
                        }
                    }
                }

            }
            rows = tempRows;
            // AllShowCheckErrorList returns true when it showed failures, and then the success
            // alert is skipped. The selected rows are rebound inside it in both cases.
            if (AllShowCheckErrorList(rows, stockinMap, title, canForce, refresh, isCheckInspect))
            {
                return;
            }
            Alert("审核成功");
        }

        /// <summary>
        /// 批量审核，处理失败列表  
        /// </summary>
        protected bool AllShowCheckErrorList(IList rows, Dictionary<string, List<int>> stockinMap, string title, bool canForce, bool refresh = true, bool isCheckInspect = false)
        {

            // Shows the failure rows or clears the error list, and rebinds every id in
            // stockinMap["idList"] when refresh is true. With no rows it hides any earlier error
            // list and returns false. With canForce the error window gets a force-check button,
            // and its click handler holds this same map and these flags for the force round.
            // Returns true whenever rows were shown.
            if (rows.Count == 0)
            {
                HideErrorList();
                if (refresh)
                {
                    RefreshSelectedStockinOrder(stockinMap["idList"], true);
                }
                return false;
            }
            if (canForce)
            {
                // The window is stored in errorWin and its rows are keyed by order_id.
                // AllErrorListCheckHandle reads the selected ids back from #error_list.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList
                    {
                            { "order_no", "入库单" },
                            { "error", "错误原因" },
                    },
                    Buttons = new TupleList
                    {
                            { "btn_is_force", "强制审核" }
                    },
                    Rows = rows,
                    Click = new Action<Window, string>((self, btn) =>
                    {
                        // 专供类  
                        AllErrorListCheckHandle(self, btn, stockinMap, title, canForce, refresh, isCheckInspect);

                    })
                });
            }
            else
            {
                // Without canForce the same two columns are shown with no button, so the list only
                // reports the failures.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList
                    {
                            { "order_no", "入库单编号" },
                            { "error", "错误原因" },
                    },
                    Rows = rows
                });
            }
            // The refresh also runs when failures were shown, so orders that passed are rebound at
            // once.
            if (refresh)
            {
                RefreshSelectedStockinOrder(stockinMap["idList"], true);
            }
            return true;
        }


        /// <summary>
        /// Handles the force-check button of the error window. It takes the ids selected there,
        /// assigns each one to its source type using the per-type lists still in stockinMap, and
        /// reruns that type's procedure with the force argument true. It then narrows
        /// stockinMap["idList"] to the selected ids and calls AllShowCheckErrorList again. That
        /// call can open a new error list with the same button for another round.
        /// </summary>
        protected void AllErrorListCheckHandle(Window self, string btnId, Dictionary<string, List<int>> stockinMap, string title, bool canForce, bool refresh = true, bool isCheckInspect = false)
        {
            // Any other button id is ignored.
            if (btnId != "btn_is_force")
            {
                return;
            }
            List<int> ids = self.Q("#error_list").SelectedRowsId(true);
            // CreateErrorList removes matched ids from ids as it goes, so this copy keeps the full
            // selection for the refresh at the end.
            List<int> idsTemp = new List<int>(ids);

            // An empty selection is reported inside the error window, not the main window.
            if (ids.Count == 0)
            {
                self.Alert("请选择入库单");
                return;
            }
            IList rows = null;
            List<object> tempRows = new List<object>();
            List<int> kindIds = new List<int>();

            if (isCheckInspect)
            {
                foreach (KeyValuePair<string, List<int>> kvp in stockinMap)
                {
                    switch (kvp.Key)
                    {
                        // The inspect branch covers the same kinds as the inspect path of
                        // AllBatchProcessCheck, and each call passes true for force and true for
                        // inspect.
                        case "调拨入库": // 与单据名称是一样了

                            // kindIds is shared across the loop and is cleared after every kind, so
                            // each call receives only that kind's ids.
                            CreateErrorList(ids, kvp.Value, kindIds);
                            // A kind with none of the selected ids is skipped, so no procedure is
                            // called with an empty list.
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Transfer.check", kindIds, true, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "盘点入库":

                            break;
                        case "生产原料入库":

                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", kindIds, true, true) as List<object>);
                            }
                    
                            kindIds.Clear();
                            break;
                        case "生产成品入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", kindIds, true, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "正残转换入库":

                            break;
                        case "采购入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Purchase.check", kindIds, true, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "退货入库":
                            break;

                        case "JIT退货入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.JitRefund.batchCheck", kindIds, true, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "其它入库":
                  
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Other.batchCheck", kindIds, true, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "退货预入库":

                            break;
                        case "调整入库":
                            break;
                        case "初始化入库":
                            break;
                        default:
                            break;
                    }
                }
                
            }
            else
            {
                foreach (KeyValuePair<string, List<int>> kvp in stockinMap)
                {
                    switch (kvp.Key)
                    {
                        // Example for this branch: selecting ids [5,7] with the map {"采购入库":[5,9],
                        // "退货入库":[7]} calls Purchase.check([5], true) and Refund.batchCheck([7],
                        // true), and ids ends up empty.
                        case "调拨入库": // 与单据名称是一样了

                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Transfer.check", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "盘点入库":

                            break;
                        case "生产原料入库":

                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "生产成品入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Process.checkBatch", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "正残转换入库":

                            break;
                        case "采购入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Purchase.check", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "退货入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Refund.batchCheck", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;

                        case "JIT退货入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.JitRefund.batchCheck", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "其它入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.Other.batchCheck", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "退货预入库":
                            CreateErrorList(ids, kvp.Value, kindIds);
                            if (kindIds.Count != 0)
                            {
                                tempRows.AddRange(DB.Call("wms.stockin.PreStockin.batchCheck", kindIds, true) as List<object>);
                            }
                            kindIds.Clear();
                            break;
                        case "调整入库":
                            break;
                        case "初始化入库":
                            break;
                        default:
                            break;
                    }
                }
            }
            
            rows = tempRows;

            // idList is replaced in place. The force button handler holds this same map, so a
            // later round and its refresh cover only these ids. The per-type lists are left
            // unchanged.
            stockinMap["idList"].Clear();
            stockinMap["idList"].AddRange(idsTemp);
            // The return value is ignored, so a fully successful force round shows no success
            // alert. It only hides the error list and refreshes.
            AllShowCheckErrorList(rows, stockinMap, title, canForce, refresh, isCheckInspect);
            
        }

        /// <summary>
        /// Moves every id in ids that also appears in kvp into idsTemp, then removes those ids from
        /// ids. Example: ids [5,7,8], kvp [5,9] and an empty idsTemp give idsTemp [5] and ids
        /// [7,8]. Because matched ids leave ids, a later kind cannot take the same id again.
        /// </summary>
        private void CreateErrorList(List<int> ids, List<int> kvp, List<int> idsTemp)
        {
     
            foreach (var id in ids)
            {
    
                if (kvp.Contains(id))
                {
                    idsTemp.Add(id);              
                }
            }
            // This loop walks all of idsTemp, not only the ids just added, so any leftover entry
            // would also be removed from ids. The caller clears kindIds after every kind.
            foreach (var idtemp in idsTemp)
            {
                if (ids.Contains(idtemp))
                {
                    ids.Remove(idtemp);
                }
            }
        }

        /// <summary>
        /// 质检确认
        /// </summary>
        [Command("#mnu_stockin_inspect_check")]
        void OnClickInspectCheck()
        {
            // 批量处理前拆单帅选
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();

            // Inspect confirmation. It is the check flow with isCheckInspect true, which switches
            // to JudgeOperationsMore and the inspect form of each procedure, including in the
            // force round.
            AllBatchProcessCheck("确认入库单质检完成嘛?", "入库单确认质检失败列表", stockinMap, true, true, true);

        }

        /// <summary>
        /// 取消入库
        /// </summary>
        [Command("#mnu_stockin_cancel")]
        void OnClickStockinCancel()
        {
            // Cancel follows the check flow without DB.Protect and without a force option. It
            // checks the map, asks for confirmation, calls one cancel procedure per kind, shows
            // failures, and rebinds the whole selection whether or not anything failed.
            string tip = "确定要取消入库单吗?";
            string title = "入库单取消错误列表";
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();
            int judgements = JudgeOperations(stockinMap);
            if (judgements == -1)
            {
                Alert("请选择入库单");
                return;
            }
            if (judgements == 1)
            {
                Alert("所选入库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip, "旺店通ERP旗舰版"))
                {
                    return;
                }
            }

            IList rows = null;
            List<object> tempRows = new List<object>();
            foreach (KeyValuePair<string, List<int>> item in stockinMap)
            {
                switch (item.Key)
                {
                    case "调拨入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Other.batchCancel", item.Value) as List<object>);
                        break;
                    case "盘点入库":
                        break;
                    case "生产原料入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.cancelBatch", item.Value) as List<object>);
                        break;
                    case "生产成品入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.cancelBatch", item.Value) as List<object>);
                        break;
                    case "正残转换入库":
                        break;
                    case "采购入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Purchase.cancelBatch", item.Value) as List<object>);
                        break;
                    case "JIT退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.JitRefund.batchCancel", item.Value) as List<object>);
                        break;
                    case "其它入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Other.batchCancel", item.Value) as List<object>);
                        break;
                    case "退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Refund.batchCancel", item.Value) as List<object>);
                        break;
                    case "退货预入库":
                        tempRows.AddRange(DB.Call("wms.stockin.PreStockin.batchCancel", item.Value) as List<object>);
                        break;
                    case "调整入库":
                        break;
                    case "初始化入库":
                        break;
                    default:
                        break;
                }
            }
            rows = tempRows;
            // Failures open a plain error list. With none, no message is shown and only the
            // refresh follows.
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no", "入库单编号" },
                            { "error", "错误原因" },
                        },
                    Rows = rows,
                });
            }
            // Rebinds every selected id, including those skipped as unsupported kinds.
            RefreshSelectedStockinOrder(stockinMap["idList"], true);
        }

        /// <summary>
        /// 编辑
        /// 针对入库流程各个环节共同的返回编辑实现
        /// </summary>
        [Click("#btn_edit")]
        [Command("#mnu_stockin_edit")]
        void OnClickStockinEdit()
        {
            // Return-to-edit uses the same flow as cancel, calling each kind's returnEdit
            // procedure. 退货入库 and 退货预入库 are included.
            string tip = "确定要返回编辑入库单吗?";
            string title = "入库单返回编辑错误列表";
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();
            int judgements = JudgeOperations(stockinMap);
            if (judgements == -1)
            {
                Alert("请选择入库单");
                return;
            }
            if (judgements == 1)
            {
                Alert("所选入库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip, "旺店通ERP旗舰版"))
                {
                    return;
                }
            }

            IList rows = null;
            List<object> tempRows = new List<object>();
            foreach (KeyValuePair<string, List<int>> item in stockinMap)
            {
                switch (item.Key)
                {
                    case "调拨入库": // 与单据名称是一样了  
                        tempRows.AddRange(DB.Call("wms.stockin.Transfer.returnEdit", item.Value) as List<object>);
                        break;
                    case "盘点入库":
                        break;
                    case "生产原料入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.returnEdit", item.Value) as List<object>);
                        break;
                    case "生产成品入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.returnEdit", item.Value) as List<object>);
                        break;
                    case "正残转换入库":
                        break;
                    case "采购入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Purchase.returnEdit", item.Value) as List<object>);
                        break;
                    case "退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Refund.returnEdit", item.Value) as List<object>);
                        break;
                    case "JIT退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.JitRefund.returnEdit", item.Value) as List<object>);
                        break;
                    case "其它入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Other.returnEdit", item.Value) as List<object>);
                        break;
                    case "退货预入库":
                        tempRows.AddRange(DB.Call("wms.stockin.PreStockin.returnEdit", item.Value) as List<object>);
                        break;
                    case "调整入库":
                        break;
                    case "初始化入库":
                        break;
                    default:
                        break;
                }
            }
            rows = tempRows;
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no", "入库单编号" },
                            { "error", "错误原因" },
                        },
                    Rows = rows,
                });
            }
            RefreshSelectedStockinOrder(stockinMap["idList"], true);
        }

        [Command("#mnu_stockin_submit")]
        void OnStockinSubmit()
        {
            // The tip is empty, so the confirmation step is skipped and submit runs right after
            // the selection check.
            string tip = string.Empty;
            string title = "提交错误列表";
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();
            int judgements = JudgeOperations(stockinMap);
            if (judgements == -1)
            {
                Alert("请选择入库单");
                return;
            }
            if (judgements == 1)
            {
                Alert("所选入库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip, "旺店通ERP旗舰版"))
                {
                    return;
                }
            }

            IList rows = null;
            List<object> tempRows = new List<object>();
            foreach (KeyValuePair<string, List<int>> item in stockinMap)
            {
                switch (item.Key)
                {
                    case "调拨入库": // 与单据名称是一样了  
                        tempRows.AddRange(DB.Call("wms.stockin.Transfer.submit", item.Value) as List<object>);
                        break;
                    case "盘点入库":
                        break;
                    case "生产原料入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.submit", item.Value) as List<object>);
                        break;
                    case "生产成品入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.submit", item.Value) as List<object>);
                        break;
                    case "正残转换入库":
                        break;
                    case "采购入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Purchase.submit", item.Value) as List<object>);
                        break;
                    case "退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Refund.batchSubmit", item.Value) as List<object>);
                        break;
                    case "JIT退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.JitRefund.batchSubmit", item.Value) as List<object>);
                        break;
                    case "其它入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Other.batchSubmit", item.Value) as List<object>);
                        break;
                    case "退货预入库":
                        tempRows.AddRange(DB.Call("wms.stockin.PreStockin.submit", item.Value) as List<object>);
                        break;
                    case "调整入库":
                        break;
                    case "初始化入库":
                        break;
                    default:
                        break;
                }
            }
            rows = tempRows;
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no", "入库单编号" },
                            { "error", "错误原因" },
                        },
                    Rows = rows,
                });
            }
            // Like cancel and edit, all selected rows are rebound after submit even when some
            // failed.
            RefreshSelectedStockinOrder(stockinMap["idList"], true);
        }

        /// <summary>
        /// 初始化弹出菜单状态
        /// </summary>
        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Menu state follows the status of the row returned by the checked-row selector. With
            // no checked row, the items keep the state they had before.
            var selectTr = Q("#stockin_order_list>tr:checked");
            if (selectTr != null)
            {

                var status = Q("#stockin_order_list>tr:checked").GetData("status", 0);
                // Each item is disabled unless the status matches. 20 enables cancel and submit,
                // 30 enables edit and check, 37 enables split, no-inspect and inspect, 40 enables
                // inspect confirm, and 37 or 40 enables undo-inspect. Example: status 37 enables
                // the three inspect items and undo-inspect, and disables cancel, submit, edit,
                // check and inspect confirm.
                e.ForEach(o => o.ChangeState(status != 20, ElementState.STATE_DISABLED, true),
                  "#mnu_stockin_cancel,#mnu_stockin_submit");
                e.ForEach(o => o.ChangeState(status != 30, ElementState.STATE_DISABLED, true),
                   "#mnu_stockin_edit,#mnu_stockin_check");
                e.ForEach(o => o.ChangeState(status != 37, ElementState.STATE_DISABLED, true),
                  "#mnu_stockin_split_inspect,#mnu_stockin_not_inspect,#mnu_stockin_inspect");
                e.Q("#mnu_stockin_inspect_check").ChangeState(status != 40, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_stockin_ref_inspect").ChangeState(status != 37 && status != 40, ElementState.STATE_DISABLED, true);
            }
        }


        /// <summary>
        /// 拆分已质检
        /// </summary>
        [Command("#mnu_stockin_split_inspect")]
        void OnStockinSplitInspect()
        {
            // Splitting inspected goods uses JudgeOperationsMore and has no confirmation step and
            // no force path. It reloads the whole list with DbRefresh rather than rebinding only
            // the selected rows.
            string tip = string.Empty;
            string title = "拆分已质检货品错误列表";
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();
            int judgements = JudgeOperationsMore(stockinMap);
            if (judgements == -1)
            {
                Alert("请选择入库单");
                return;
            }
            if (judgements == 1)
            {
                Alert("所选入库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (!Confirm(tip, "旺店通ERP旗舰版"))
                {
                    return;
                }
            }

            IList rows = null;
            List<object> tempRows = new List<object>();
            foreach (KeyValuePair<string, List<int>> item in stockinMap)
            {
                switch (item.Key)
                {
                    case "调拨入库": // 与单据名称是一样了  
                        tempRows.AddRange(DB.Call("wms.stockin.Transfer.splitInspectOrder", item.Value) as List<object>);
                        break;
                    case "盘点入库":
                        break;
                    case "生产原料入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.splitInspectOrder", item.Value) as List<object>);
                        break;
                    case "生产成品入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Process.splitInspectOrder", item.Value) as List<object>);
                        break;
                    case "正残转换入库":
                        break;
                    case "采购入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Purchase.splitInspectOrder", item.Value) as List<object>);
                        break;
                    case "退货入库":
                        break;
                    case "JIT退货入库":
                        tempRows.AddRange(DB.Call("wms.stockin.JitRefund.splitInspectOrder", item.Value) as List<object>);
                        break;
                    case "其它入库":
                        tempRows.AddRange(DB.Call("wms.stockin.Other.splitInspectOrder", item.Value) as List<object>);
                        break;
                    case "退货预入库":
                        break;
                    case "调整入库":
                        break;
                    case "初始化入库":
                        break;
                    default:
                        break;
                }
            }
            rows = tempRows;
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no", "入库单编号" },
                            { "error", "错误原因" },
                        },
                    Rows = rows,
                });
            }
            Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// 标记无需质检
        /// </summary>
        [Command("#mnu_stockin_not_inspect")]
        void OnStockinNotInspect()
        {
            // Passes the procedure name, an empty string and the error-list title to the inherited
            // BatchProcess. This action does not group the selection by source type.
            BatchProcess("wms.stockin.Base.notInspect", string.Empty, "标记无需质检错误列表");
        }

        /// <summary>
        /// 撤销质检
        /// </summary>
        [Command("#mnu_stockin_ref_inspect")]
        void OnStockinRefInspect()
        {
            // Same delegation as marking no inspection needed, with the undo-inspect procedure and
            // its own title.
            BatchProcess("wms.stockin.Base.refInspect", string.Empty, "撤销质检返回待审核");
        }

         /// <summary>
         /// Rebinds only the given rows, matched on stockin_id through queryAllSome, and passes
         /// getStockinAllDetail as the list's query. Every batch action and editor round in this
         /// window ends here, except split, which uses DbRefresh.
         /// </summary>
         public override void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            this.RebindSelected("#stockin_order_list", "wms.stockin.Base.queryAllSome", "stockin_id", ids, "wms.stockin.Base.getStockinAllDetail", force);
        }

        /// <summary>
        /// Wraps a single id in a list so the editor windows opened from a double click can reuse
        /// the batch refresh.
        /// </summary>
        private void RefreshStockinOrder(int stockinId)
        {
            List<int> ids = new List<int> { stockinId };
            RefreshSelectedStockinOrder(ids, true);
        }

        /// <summary>
        /// 打印入库汇总单
        /// </summary>
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            // Printing needs at least one selected row. The ids are passed to the print helper,
            // which hands them back to the callback as orderIds.
            var selectedRowIds = Q("#stockin_order_list").SelectedRowsId();
            if (selectedRowIds.Count == 0)
            {
                Alert("请选择要打印的入库单");
                return;
            }
            // The sort type is read once when the button is pressed and captured by the callback.
            // Changing it while the print dialog is open does not change the data.
            int sortType = Q("#print_stockin_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> callback = delegate (PrintTemplate template, List<int> orderIds, object ext)
            {
                return DB.Call("wms.stockin.Base.getPrintData", orderIds, sortType) as IList;
            };

            bool needDialog = true;
            // The more-print button prints without the dialog, while the main print button shows
            // it. Both attributes route to this handler and are told apart by the element.
            if (btn.Test("#btn_print_more"))
                needDialog = false;
            // The print log is written only when Print returns true, with the same constant 30 the
            // log tab query uses.
            if (PrintHelper.Print(this, "汇总入库单", "stockin", selectedRowIds, callback, needDialog))
            {
                DB.Call("wms.StockLog.addPrintLog", selectedRowIds, "打印汇总入库单", 30);
            }
        }

        /// <summary>
        /// 追加备注
        /// </summary>
        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            // Adding a remark checks the selection like the other actions but asks for the text
            // instead of a confirmation. Unsupported kinds are skipped with no message.
            Dictionary<string, List<int>> stockinMap = CreateStockinMap();
            int judgements = JudgeOperations(stockinMap);
            if (judgements == -1)
            {
                Alert("请选择入库单");
                return;
            }
            if (judgements == 1)
            {
                Alert("所选入库单不支持该操作");
                return;
            }
            var param = new TextInput { Title = "请输入追加备注:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { param }, null) != IDOK)
                return;
            // The input is trimmed, and blank or whitespace-only text ends the action without
            // writing anything.
            string newRemark = param.Value.Trim();
            if (string.IsNullOrEmpty(newRemark))
            {
                return;
            }
            // Each kind runs one DB.Exec for its ids. No failure list is collected, so only an
            // exception would report a problem.
            foreach (KeyValuePair<string, List<int>> item in stockinMap)
            {
                switch (item.Key)
                {
                    case "调拨入库": // 与单据名称是一样了  
                        DB.Exec("wms.stockin.Transfer.addRemark", item.Value, newRemark);
                        break;
                    case "盘点入库":
                        break;
                    case "生产原料入库":
                        DB.Exec("wms.stockin.Process.addRemark", item.Value, newRemark);
                        break;
                    case "生产成品入库":
                        DB.Exec("wms.stockin.Process.addRemark", item.Value, newRemark);
                        break;
                    case "正残转换入库":
                        break;
                    case "采购入库":
                        DB.Exec("wms.stockin.Purchase.addRemark", item.Value, newRemark);
                        break;
                    case "退货入库":
                        DB.Exec("wms.stockin.Refund.addRemark", item.Value, newRemark);
                        break;
                    case "JIT退货入库":
                        DB.Exec("wms.stockin.JitRefund.addRemark", item.Value, newRemark);
                        break;
                    case "其它入库":
                        DB.Exec("wms.stockin.Other.addRemark", item.Value, newRemark);
                        break;
                    case "退货预入库":
                        DB.Exec("wms.stockin.PreStockin.addRemark", item.Value, newRemark);
                        break;
                    case "调整入库":
                        break;
                    case "初始化入库":
                        break;
                    default:
                        break;
                }
            }
            // Rebinds the selected rows so the appended remark shows in the list.
            RefreshSelectedStockinOrder(stockinMap["idList"], true);
        }

         /// <summary>
        /// 点击导出按钮的处理方法
        /// </summary>
        [Click("#btn_export")]
        public void OnClickExportDetail()
        {
           
            // Opens the export window by name with no parameters. The current selection and filter
            // values are not passed to it.
            DoModal("ExportStockInAllWindow");
        }



    /// <summary>
    /// 选单判断
    /// </summary>
    public int JudgeOperations(Dictionary<string, List<int>> stockinMap)
        {
            // Returns -1 for an empty map, 1 when every selected order is of a kind this window
            // cannot process in batch, and 0 otherwise. Four kinds count as unsupported: 盘点入库,
            // 正残转换入库, 初始化入库 and 调整入库. Example: two 盘点入库 rows and one 采购入库 row give 2 unsupported
            // against 3 in idList, so the result is 0 and the purchase order is processed.
            if (stockinMap.Count == 0)
            {
                return -1;
            }
            var unsupportedCount = 0;
            if (stockinMap.ContainsKey("盘点入库"))
            {
                unsupportedCount += stockinMap["盘点入库"].Count;
            }
            if (stockinMap.ContainsKey("正残转换入库"))
            {
                unsupportedCount += stockinMap["正残转换入库"].Count;
            }
            if (stockinMap.ContainsKey("初始化入库"))
            {
                unsupportedCount += stockinMap["初始化入库"].Count;
            }
            if (stockinMap.ContainsKey("调整入库"))
            {
                unsupportedCount += stockinMap["调整入库"].Count;
            }
            // idList holds every selected id, so equality means nothing would remain for any
            // procedure to process.
            if (unsupportedCount == stockinMap["idList"].Count)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// 列表拆单页面的选单判断
        /// </summary>
        public int JudgeOperationsMore(Dictionary<string, List<int>> stockinMap)
        {
            // Same rules as JudgeOperations, used by inspect confirmation and split. It also
            // counts 退货入库 and 退货预入库 as unsupported, because the inspect procedures skip those
            // kinds. Example: a single 退货入库 row returns 1, while it would return 0 from
            // JudgeOperations.
            if (stockinMap.Count == 0)
            {
                return -1;
            }
            var unsupportedCount = 0;
            if (stockinMap.ContainsKey("盘点入库"))
            {
                unsupportedCount += stockinMap["盘点入库"].Count;
            }
            if (stockinMap.ContainsKey("正残转换入库"))
            {
                unsupportedCount += stockinMap["正残转换入库"].Count;
            }
            if (stockinMap.ContainsKey("初始化入库"))
            {
                unsupportedCount += stockinMap["初始化入库"].Count;
            }
            if (stockinMap.ContainsKey("调整入库"))
            {
                unsupportedCount += stockinMap["调整入库"].Count;
            }

            // These two kinds are the only difference from JudgeOperations. They match the cases
            // that the inspect branches of AllBatchProcessCheck and AllErrorListCheckHandle leave
            // empty.
            if (stockinMap.ContainsKey("退货入库"))
            {
                unsupportedCount += stockinMap["退货入库"].Count;
            }
            if (stockinMap.ContainsKey("退货预入库"))
            {
                unsupportedCount += stockinMap["退货预入库"].Count;
            }
            if (unsupportedCount == stockinMap["idList"].Count)
            {
                return 1;
            }
            return 0;
        }


    }
}
