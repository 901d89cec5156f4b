/*
 * Summary stock-out screen. It shows a paged list of stock-out orders, filtered by the [qp] inputs
 * in .flat_bar or by an imported list of logistics numbers, with detail, log and note tabs for the
 * checked row. Batch check and submit group the selected rows by their src_order_type text through
 * CreateStockoutMap and use JudgeOperations to stop selections made only of types with no
 * handling. They then call a type-specific batch service per group, while edit and cancel send all
 * selected ids to one service. Every batch path ends in AllShowCheckErrorList, which shows
 * failures in errorWin and re-binds the selected rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/stockout_all.html", Style=Style.WS_OVERLAPPED, Title = "汇总出库管理", Width = 700, Height = 350)]
    class StockOutAllWindow : StockOutQueryEditableWindow
    {
        /// <summary>
        /// Read once in OnLoad from batch_search_use_page_param, defaulting to false. It decides
        /// whether a logistics-number search also applies the filter bar's values.
        /// </summary>
        bool usePageParam;

        protected override void OnLoad() {
            // The three tab lists get their queries attached here. OnBindTab later binds each one
            // with the checked order's id.
            Q("#stockout_order_detail_list").Xcall("attach", "wms.stockout.Base.getStockoutOrderDetailById");
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stockout_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);

            // The default search runs immediately. Focus moves to the stockout_no filter through
            // SetTimeout with a delay of 10.
            OnClickSearch();
            SetTimeout(() => {
                this.Q("[qp='stockout_no']").SetState(ElementState.STATE_FOCUS);
            }, 10);
        }

        protected override void OnUnload()
        {
            // AllShowCheckErrorList stores any error list it opens in errorWin, and one still open
            // is closed when this window unloads.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// The base class hooks for query binding and single refresh are emptied; this window binds
        /// its own list, and its tabs through OnBindTab.
        /// </summary>
        protected override void BindStockoutQuery(Dictionary<string, object> qps) { }

        /// <summary>
        /// Only the given ids are re-bound in #stockout_order_list, through queryAllSome matched on
        /// stockout_id.
        /// </summary>
        protected override void RefreshSelectedStockout(string stockoutListSelector, List<int> ids)
        {
            this.RebindSelected("#stockout_order_list",
                "wms.stockout.Base.queryAllSome", "stockout_id", ids, "wms.stockout.Base.getStockoutAllDetail", true);
        }

        protected override void RefreshStockout(int stockoutId) { }

        /// <summary>
        /// 切换出库单
        /// </summary>
        [ClickTR("#stockout_order_list")]
        void OnClickStockOrderList()
        {
            // With no checked row only the note count is cleared. The flag field and the tabs keep
            // their last values.
            var selected = Q("#stockout_order_list>tr:checked");
            if (selected == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            int flag = selected.GetData("flag_id", 0);
            Q("#stockout_flag").SetValue(flag);//加入出库旗标
            int noteCount = selected.GetData("note_count", 0);
            // A count of 0 shows an empty label rather than 0. For example, 3 notes show 3.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            int stockoutId = selected.RecId();
            // BindTab receives OnBindTab as its callback together with the checked order's id.
            this.BindTab("#bottom_tabs", OnBindTab, stockoutId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding a tab re-runs the row handler, so the newly shown tab is bound for the
            // current row.
            OnClickStockOrderList();
        }

        void OnBindTab(string name, Element el, int stockoutId)
        {
            // Unknown tab names bind nothing. The detail list is looked up inside the tab element
            // el, while the log and note lists are looked up from the whole window. Both the log
            // and note queries take the constant 31 before the id, the same value the print log
            // passes.
            switch (name)
            {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.Base.getStockoutOrderDetailById", stockoutId);
                    break;
                case "stockout_order_log":
                    this.Q("#stockout_order_log_list").DbBind("wms.StockLog.getInOutLog", 31, stockoutId);
                    break;
                case "note_list":
                    this.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 31, stockoutId);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This base-class hook forwards to OnBindTab and drops srcOrderId, since the tabs here
        /// bind by stock-out id only.
        /// </summary>
        protected override void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId) { OnBindTab(name, el, stockoutId); }

        /// <summary>
        /// 点击查询按钮
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The [qp] inputs under .flat_bar become the query parameters. The note count is
            // cleared and the note list re-attached, because the earlier checked row no longer
            // applies.
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind("wms.stockout.Base.getStockoutAllDetail", qps);
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        /// <summary>
        /// 通过物流单号查询
        /// </summary>
        [MouseClick("#btn_search_by_logistics_no")]
        void OnClickSearchByTransferNo(Element e)
        {
            string columnName = "物流单号";
            // The import dialog is limited to at most 1000 imported numbers.
            int maxRowCount = 1000;
            var param = new ExcelColumnImportParams() {
                Title = "导入" + columnName,
                ColumnName = columnName,
                MaxRowCount = maxRowCount
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                foreach (var item in param.ColumnData)
                {
                    // Any value longer than 40 characters aborts the whole search with a hint to
                    // check the separator. Two numbers left joined in one cell would trigger this.
                    if (item.Length > 40)
                    {
                        Alert(columnName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }
                // When usePageParam is false, the number list is the only filter. When true, the
                // imported numbers are added as no_list on top of the current filter bar values.
                var qps = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                qps.Add("no_list", param.ColumnData);
                Q("#stockout_order_list").DbPageBind("wms.stockout.Base.getStockoutAllDetail", qps);
            }
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Menu states change only when a row is checked; otherwise each item keeps its
            // previous state. Status comes from the checked row's data, 0 if missing. Submit is
            // enabled only at 48, cancel at 48 or 77, check at 50, and return-to-edit at 50, 52 or
            // 53.
            var selected = Q("#stockout_order_list>tr:checked");
            if (selected != null)
            {
                int status = Q("#stockout_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(status != 48, ElementState.STATE_DISABLED, true), "#mnu_stockout_all_submit");
                e.ForEach(o => o.ChangeState(status != 48 && status != 77, ElementState.STATE_DISABLED, true), "#mnu_stockout_all_cancel");
                e.ForEach(o => o.ChangeState(status != 50, ElementState.STATE_DISABLED, true), "#mnu_stockout_all_check");
                e.Q("#mnu_stockout_all_edit").ChangeState(status != 50 && status != 52 &&
                status != 53, ElementState.STATE_DISABLED, true);
            }
        }

        private Dictionary<string, List<int>> CreateStockoutMap()
        {
            // Builds one list of selected ids per src_order_type text, plus an idList entry
            // holding every selected id. For example, rows 5 and 7 of type 调拨出库 and row 9 of type
            // 其它出库 give 调拨出库 [5, 7], 其它出库 [9] and idList [5, 7, 9]. With nothing selected the map
            // is empty.
            var map = new Dictionary<string, List<int>>();
            foreach (var tr in Q("#stockout_order_list").SelectedRows())
            {
                string orderType = tr.Field("src_order_type").StringValue;
                if (map.ContainsKey(orderType))
                {
                    map[orderType].Add(tr.RecId());
                }
                else
                {
                    var l = new List<int>();
                    l.Add(tr.RecId());
                    map.Add(orderType, l);
                }

                // idList receives every row whatever its type. JudgeOperations and
                // AllShowCheckErrorList read this key, and it exists whenever the map is not
                // empty.
                if (map.ContainsKey("idList"))
                {
                    map["idList"].Add(tr.RecId());
                }
                else
                {
                    var l = new List<int>();
                    l.Add(tr.RecId());
                    map.Add("idList", l);
                }
            }
            return map;
        }

        /// <summary>
        /// 出库单审核
        /// </summary>
        [Click("#btn_check"), Command("#mnu_stockout_all_check")]
        void OnClickCheck()
        {
            var stockoutMap = CreateStockoutMap();
            AllBatchProcessCheck("确定审核出库单嘛?", "出库单审核失败列表", stockoutMap, false);
        }
        void AllBatchProcessCheck(string tip, string title, Dictionary<string, List<int>> stockoutMap, bool canForce, bool refresh = true)
        {
            // -1 means nothing is selected, and 1 means every selected order is of a type with an
            // empty case below. With 0, mixed selections go through, and those orders are skipped
            // by the switch.
            int operateType = JudgeOperations(stockoutMap);
            if (operateType == -1)
            {
                Alert("请选择出库单");
                return;
            }
            else if (operateType == 1)
            {
                Alert("所选出库单不支持审核操作");
                return;
            }
            // An empty tip skips the confirmation. Each handler in this window passes a non-empty
            // tip.
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList rows = null;
            var tmpRows = new List<object>();
            // Every per-type call runs inside one DB.Protect scope. The returned failure rows are
            // concatenated, so one error list covers all types.
            using (DB.Protect(true, 300000))
            {
                foreach (KeyValuePair<string, List<int>> kv in stockoutMap)
                {
                    // Each check service takes its own extra arguments, either empty strings or
                    // false as shown. Types with an empty case, and unknown types, get no call.
                    switch (kv.Key)
                    {
                        case "调拨出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.Transfer.checkBatch", kv.Value, string.Empty) as List<object>);
                            break;
                        case "盘亏出库":
                            break;
                        case "生产出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.Process.batchCheck", kv.Value, false) as List<object>);
                            break;
                        case "正残转换出库":
                            break;
                        case "采购退货出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.PurchaseReturn.batchCheck", kv.Value, string.Empty, string.Empty) as List<object>);
                            break;
                        case "JIT出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.JitOrder.batchCheck", kv.Value, false) as List<object>);
                            break;
                        case "其它出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.Other.batchCheck", kv.Value, string.Empty, string.Empty) as List<object>);
                            break;
                        case "初始化出库":
                            break;
                        default:
                            break;
                    }
                }
            }
            rows = tmpRows;
            // True means failures were shown, so the success alert is skipped.
            if (AllShowCheckErrorList(rows, stockoutMap, title, canForce, refresh))
            {
                return;
            }
            Alert("审核成功");
        }
        /// <summary>
        /// 提交出库
        /// </summary>
        [Command("#mnu_stockout_all_submit")]
        void OnClickSubmit()
        {
            var stockoutMap = CreateStockoutMap();
            AllBatchProcessSubmit("确定提交出库单嘛?", "出库单提交失败列表", stockoutMap, false);
        }
        void AllBatchProcessSubmit(string tip, string title, Dictionary<string, List<int>> stockoutMap, bool canForce, bool refresh = true)
        {
            // Same gate as checking: an empty selection, or one made only of types with empty
            // cases, stops before any call.
            int operateType = JudgeOperations(stockoutMap);
            if (operateType == -1)
            {
                Alert("请选择出库单");
                return;
            }
            else if (operateType == 1)
            {
                Alert("所选出库单不支持审核操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList rows = null;
            var tmpRows = new List<object>();
            // The submit services take only the id list. Types with empty cases and unknown types
            // are skipped, as in checking.
            using (DB.Protect(true, 300000)) {
                foreach (KeyValuePair<string, List<int>> kv in stockoutMap)
                {
                    switch (kv.Key)
                    {
                        case "调拨出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.Transfer.submitBatch", kv.Value) as List<object>);
                            break;
                        case "盘亏出库":
                            break;
                        case "生产出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.Process.batchSubmit", kv.Value) as List<object>);
                            break;
                        case "正残转换出库":
                            break;
                        case "采购退货出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.PurchaseReturn.batchSubmit", kv.Value) as List<object>);
                            break;
                        case "JIT出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.JitOrder.batchSubmit", kv.Value) as List<object>);
                            break;
                        case "其它出库":
                            tmpRows.AddRange(DB.Call("wms.stockout.Other.batchSubmit", kv.Value) as List<object>);
                            break;
                        case "初始化出库":
                            break;
                        default:
                            break;
                    }
                }
            }
            rows = tmpRows;
            if (AllShowCheckErrorList(rows, stockoutMap, title, canForce, refresh))
            {
                return;
            }
            Alert("提交成功");
        }

        /// <summary>
        /// Returns false when rows is empty and hides the error list. Otherwise it opens an
        /// ErrorListWindow keyed by order_id, with order number and reason columns, stores it in
        /// errorWin and returns true. Either way, when refresh is true, every id in idList is
        /// re-bound, including the ones that failed.
        /// </summary>
        protected bool AllShowCheckErrorList(IList rows, Dictionary<string, List<int>> stockoutMap, string title, bool canForce, bool refresh = true)
        {
            if (rows.Count == 0)
            {
                HideErrorList();
                if (refresh)
                {
                    RefreshSelectedStockout("#stockout_order_list", stockoutMap["idList"]);
                }
                return false;
            }
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = title,
                Key = "order_id",
                Head = new TupleList() { { "order_no", "出库单编号" }, { "error", "错误原因" } },
                Rows = rows
            });
            if (refresh)
            {
                RefreshSelectedStockout("#stockout_order_list", stockoutMap["idList"]);
            }
            return true;
        }

        /// <summary>
        /// 返回编辑
        /// </summary>
        [Command("#mnu_stockout_all_edit")]
        void OnClickEdit()
        {
            var stockoutMap = CreateStockoutMap();
            AllBatchProcessEdit("确定返回编辑出库单嘛?", "出库单返回编辑失败列表", stockoutMap, false);
        }

        void AllBatchProcessEdit(string tip, string title, Dictionary<string, List<int>> stockoutMap, bool canForce, bool refresh = true)
        {
            int operateType = JudgeOperations(stockoutMap);
            if (operateType == -1)
            {
                Alert("请选择出库单");
                return;
            }
            else if (operateType == 1)
            {
                Alert("所选出库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList rows = null;
            var tmpRows = new List<object>();
            using (DB.Protect(true, 300000))
            {
                // Return-to-edit ignores the per-type groups and sends every selected row id to
                // one batchReturnEdit call. The map still drives the gate and the refresh.
                var orderIds = Q("#stockout_order_list").SelectedRowsId();
                tmpRows.AddRange(DB.Call("wms.stockout.Base.batchReturnEdit", orderIds) as List<object>);
            }
            rows = tmpRows;
            if (AllShowCheckErrorList(rows, stockoutMap, title, canForce, refresh))
            {
                return;
            }
            Alert("提交成功");
        }

        /// <summary>
        /// 打印汇总出库单
        /// </summary>
        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            // An empty selection stops before any print dialog opens.
            var orderIds = Q("#stockout_order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的出库单");
                return;
            }
            int sortType = Q("#print_stockout_sort_type").IntegerValue;
            // getData is called with a template and an id list. It passes the template's stock-out
            // field mask to getPrintData, along with the sortType captured when the button was
            // clicked.
            Func<PrintTemplate, List<int>, object, IList> getData = (template, ids, ext) =>
            {
                int printFieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                return DB.Call("wms.stockout.Base.getPrintData", ids, sortType, printFieldMask) as IList;
            };
            bool autoRow = true;
            // The print-more button turns automatic rows off. The plain print button keeps autoRow
            // true.
            if (btn.Test("#btn_print_more"))
            {
                autoRow = false;
            }
            if (PrintHelper.Print(this, "汇总出库单", "stockout", orderIds, getData, autoRow))
            {
                // A print log entry covering all selected ids is added only when Print returns
                // true.
                DB.Call("wms.StockLog.addPrintLog", orderIds, "打印汇总出库单", 31);
            }
        }

        /// <summary>
        /// 取消出库
        /// </summary>
        [Command("#mnu_stockout_all_cancel")]
        void OnClickCancel()
        {
            var stockoutMap = CreateStockoutMap();
            AllBatchProcessCancel("确定取消出库单嘛?", "出库单取消失败列表", stockoutMap, false);
        }

        void AllBatchProcessCancel(string tip, string title, Dictionary<string, List<int>> stockoutMap, bool canForce, bool refresh = true)
        {
            int operateType = JudgeOperations(stockoutMap);
            if (operateType == -1)
            {
                Alert("请选择出库单");
                return;
            }
            else if (operateType == 1)
            {
                Alert("所选出库单不支持该操作");
                return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList rows = null;
            var tmpRows = new List<object>();
            using (DB.Protect(true, 300000))
            {
                // Like return-to-edit, cancel sends all selected ids to one batchCancel call,
                // whatever their type.
                var orderIds = Q("#stockout_order_list").SelectedRowsId();
                tmpRows.AddRange(DB.Call("wms.stockout.Base.batchCancel", orderIds) as List<object>);
            }
            rows = tmpRows;
            if (AllShowCheckErrorList(rows, stockoutMap, title, canForce, refresh))
            {
                return;
            }
            Alert("提交成功");
        }

        public int JudgeOperations(Dictionary<string, List<int>> stockinMap)
        {
            // Returns -1 for an empty map. Returns 1 when orders of the three types with empty
            // cases in the check and submit switches make up the whole idList, and 0 otherwise.
            // For example, idList [5, 7, 9] with 盘亏出库 [5, 7] gives 2 against 3, so the result is
            // 0.
            if (stockinMap.Count == 0) return -1;
            int tmpCount = 0;
            if (stockinMap.ContainsKey("盘亏出库"))
            {
                tmpCount += stockinMap["盘亏出库"].Count;
            }
            if (stockinMap.ContainsKey("正残转换出库"))
            {
                tmpCount += stockinMap["正残转换出库"].Count;
            }
            if (stockinMap.ContainsKey("初始化出库"))
            {
                tmpCount += stockinMap["初始化出库"].Count;
            }
            if (tmpCount == stockinMap["idList"].Count) return 1;//非汇总
            return 0;//汇总
        }

        [Click("#btn_export")]
        public void OnClickExportDetail()
        {
            // Opens the export dialog by window name. That dialog runs its own query from its own
            // filter bar.
            DoModal("ExportStockOutAllWindow");
        }
    }

    [Window(Title = "汇总出库明细", View = "stock/stock_out/export_stockout_all.html", Style = Style.WS_DLGFRAME, Width = 1024, Height = 640)]
    class ExportStockOutAllWindow : BaseWindow<object> {
        protected override void OnLoad()
        {
            // The query runs once on open with the dialog's current filter bar values.
            OnClickSearch();
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_detail_list").DbPageBind("wms.stockout.Base.getStockoutAllDetailExport", qps);
        }
    }

    /// <summary>
    /// A bag of fields with no logic of its own. isshow starts as true, and every other field
    /// starts at its type's default.
    /// </summary>
    class StockOutOrderSelectParams {
        public int stockOutId;
        public string stockOutNo;
        public int WarehouseId;
        public string WarehouseName;
        public int logisticsId;
        public string logisticsName;
        public string logisticsno;
        public int srcOrderType;
        public string srcOrderNo;
        public string remark;
        public bool isshow = true;
        public IList stockoutIdList;
        public List<int> status;
        public string srcOrderTypeString;
        public bool Multiple;
        public List<int> stockOutIds;
    }
}
