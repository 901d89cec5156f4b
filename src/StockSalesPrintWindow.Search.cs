/*
 * Drives the search side of the stock-out sales print window: it keeps the filter widgets
 * consistent, builds query parameters and binds the trade list through "wms.stockout.Sales.query",
 * and runs import-by-number searches. It also covers the goods include/exclude pickers,
 * print-setting toggles, batch and sort list refreshes, and a few bulk order actions. State is
 * shared through fields such as lastedRemarkMask, warehouseId, stockoutZoneId, warehouseList,
 * receiverArea and allArea. Handlers that depend on the warehouse call getWarehouseId before they
 * read warehouseId. Each search path ends in DbPageBind after setting "sales_print_is_query" to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using LorreZo.Model;
using fastJSON;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;


namespace LorreZo.Control
{
    internal partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        #region 筛选条件

        /// <summary>
        /// Makes the remark filter's choices exclusive. It compares the new selection with
        /// lastedRemarkMask to find the one value added or removed. An added 1 or 5 clears every
        /// other choice. An added 2..8 keeps only its allowed partners, so 2/6, 3/7 and 4/8 never
        /// stay selected together. A removal simply drops that value. lastedRemarkMask always
        /// mirrors what is written back to the control.
        /// </summary>
        [SelectChanged("#remark_mask")]
        void OnRemarkMaskChanged(Element e)
        {
            // A null value carries no selection to diff, so both the control and lastedRemarkMask
            // stay as they are.
            if (e.Value == null)
            {
                return;
            }
            Q("#remark_mask").SetAttr("novalue", "全部", true);
            // The control reports its selection as an int array. It is copied into a list so
            // Contains can be used in the diff below.
            List<int> curValues = new List<int>((int[])e.Value);
            // The first change only seeds lastedRemarkMask with whatever is selected. No exclusion
            // is applied yet, because there is no earlier state to diff against.
            if (firstClickRemarkMask)
            {
                curValues.ForEach(i => {
                    lastedRemarkMask.Add(i);
                });
                firstClickRemarkMask = false;
                return;
            }
            bool check = false;
            // A growing count means the user added a value. An equal or smaller count goes to the
            // removal branch, so a same-size swap is treated as a removal.
            if (lastedRemarkMask.Count < curValues.Count)
            {
                check = true;
            }
            else
            {
                check = false;
            }
            // Stays 0 if the diff finds nothing. For an add, 0 matches no case, so choose stays
            // empty and every selection is cleared.
            int targetValue = 0;
            if (check)
            {
                // Takes the first value in the new selection that was not there before, which is
                // the one just added.
                for (int i = 0; i < curValues.Count; i++)
                {
                    if (lastedRemarkMask.Contains(curValues[i]))
                    {
                        continue;
                    }
                    targetValue = curValues[i];
                    break;
                }
            }
            else
            {
                // Takes the first value in the old selection that is now missing, which is the one
                // just removed.
                for (int i = 0; i < lastedRemarkMask.Count; i++)
                {
                    if (curValues.Contains(lastedRemarkMask[i]))
                    {
                        continue;
                    }
                    targetValue = lastedRemarkMask[i];
                    break;
                }
            }
            List<int> choose = new List<int>();
            Q("#remark_mask").SetAttr("novalue", "全部", true);
            if (check)
            {
                // Each case keeps only the compatible values from the previous selection, then
                // adds the new value last. Example: previous [2,3], user adds 6, then 3 is kept
                // and 2 is dropped, giving [3,6].
                switch (targetValue)
                {
                    // Values 1 and 5 keep nothing else, so choosing either leaves it as the only
                    // selection.
                    case 1:
                        choose.Add(1);
                        break;
                    case 5:
                        choose.Add(5);
                        break;
                    case 2:
                        // Partners of 2 are 3, 4, 7 and 8. Previous 1, 5 or 6 are dropped.
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(2);
                        break;
                    case 3:
                        // Partners of 3 are 2, 4, 6 and 8. Previous 1, 5 or 7 are dropped.
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(3);
                        break;
                    case 4:
                        // Partners of 4 are 2, 3, 6 and 7. Previous 1, 5 or 8 are dropped.
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        choose.Add(4);
                        break;
                    case 6:
                        // Partners of 6 are 3, 4, 7 and 8, which is the same set as for 2. 2
                        // itself is excluded.
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(6);
                        break;
                    case 7:
                        // Partners of 7 are 2, 4, 6 and 8, which is the same set as for 3. 3
                        // itself is excluded.
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(7);
                        break;
                    case 8:
                        // Partners of 8 are 2, 3, 6 and 7, which is the same set as for 4. 4
                        // itself is excluded.
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        choose.Add(8);
                        break;
                }
                // Replaces the remembered selection with the filtered one, so the next change is
                // diffed against what the control will actually show.
                lastedRemarkMask.Clear();
                choose.ForEach(i => {
                    lastedRemarkMask.Add(i);
                });
            }
            else
            {
                // For a removal no exclusion applies. The remembered list loses the value and is
                // copied out as is.
                lastedRemarkMask.Remove(targetValue);
                lastedRemarkMask.ForEach(i =>
                {
                    choose.Add(i);
                });
            }
            // Writes the computed selection back. For an add this can remove items the user had
            // checked.
            Q("#remark_mask").SetValue(choose, true);
        }
        /// <summary>
        /// Chooses a stock-out zone from a list of li items. The choice is saved per warehouse, so
        /// it needs a concrete warehouse to be selected first.
        /// </summary>
        [Command("#stockout_zone > li")]
        void OnStockoutZoneChanged(Element li) {
            // When getWarehouseId returns false, the handler stops before touching any state.
            if (!getWarehouseId(true))
            {
                return;
            }
            // Zero means no single warehouse is selected, so there is no key under which to store
            // the zone.
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return;
            }
            stockoutZoneId = li.AttrInt("value");
            // Unchecks the previously checked sibling before checking this one, so only one zone
            // appears selected.
            li.Parent.Q("li:checked").SetState(0, ElementState.STATE_CHECKED);
            li.SetState(ElementState.STATE_CHECKED, 0);
            // The key includes the warehouse id. Warehouse 12 stores its zone under
            // "print_stockout_zone_id_12", and each warehouse remembers its own zone.
            DB.Cfg.Set("print_stockout_zone_id_"+warehouseId, stockoutZoneId);
        }
        /// <summary>
        /// Dropdown version of the zone picker, with the same warehouse checks and the same
        /// per-warehouse config key as OnStockoutZoneChanged.
        /// </summary>
        [SelectChanged("#stockout_zone_id_mix")]
        void OnStockoutZoneChangedMix(Element e)
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return;
            }
            stockoutZoneId = e.IntegerValue;
            DB.Cfg.Set("print_stockout_zone_id_" + warehouseId, stockoutZoneId);
        }
        /// <summary>
        /// Runs a search from parameters supplied by the caller. It fills the page with them first,
        /// then queries with that same dictionary. This path skips getQueryParams and the
        /// warehouse-count check in OnSearch.
        /// </summary>
        public override void webExcMethod(Dictionary<string, object> param)
        {
            fillParams(param);
            SearchImpl(param);
        }
        /// <summary>
        /// Also fires when any [qp=status] control changes, so changing a status filter re-queries
        /// at once.
        /// </summary>
        [Click("#btn_search"), SelectChanged("[qp=status]")]
        private void OnSearch()
        {
            // This comma-joined id string feeds only the length guard below. The actual query
            // parameters come from getQueryParams.
            string allWarehouse = string.Empty;
            object queryWarehouse = Q("#sel_warehouse").GetValue();
            // With no warehouse picked, all of the user's warehouses are counted. The list from
            // "setting.Warehouse.mineInternal" is fetched once and cached in myWarehouseList.
            if (queryWarehouse == null)
            {
                if (myWarehouseList == null)
                {
                    myWarehouseList = (IList)DB.Call("setting.Warehouse.mineInternal");
                }
                foreach (Row row in myWarehouseList)
                {
                    allWarehouse += row[0].ToString() + ",";
                }
                // Strips the trailing comma left by the loop. The check skips this when the list
                // produced no ids.
                if (!string.Empty.Equals(allWarehouse))
                {
                    allWarehouse = allWarehouse.Substring(0, allWarehouse.Length - 1);
                }
            }
            else
            {
                allWarehouse = string.Join(",", warehouseList);
            }
            // Guards the size of the joined id list. With 5-digit ids (6 characters each including
            // the comma), 165 warehouses give 989 characters and pass, while 166 give 995 and are
            // rejected.
            if (allWarehouse.Length >= 990)
            {
                Alert("选择的仓库过多，请调整");
                return;
            }
            IDictionary<string, object> queryParams = getQueryParams();
            SearchImpl(queryParams);
        }
       
        /// <summary>
        /// Shared end of every ordinary search. It marks that a query ran, rebinds the paged trade
        /// list, and resets the note counter and note list, which belong to the previously selected
        /// row.
        /// </summary>
        private void SearchImpl(IDictionary<string, object> queryParams)
        {
            LDB.Cfg["sales_print_is_query"] = 1;
            ElementExtension.DbPageBind(this.tradeList, "wms.stockout.Sales.query", queryParams);
            Q("#note_count").SetValue(string.Empty, true);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            // Called with false so warehouseId and related state are refreshed to match the new
            // query without prompting.
            getWarehouseId(false);
            Update(true);
        }
        #endregion

        #region 分拣
        /// <summary>
        /// Reloads both the recent print batch list and the pick-order list, each on its own
        /// delayed timer.
        /// </summary>
        [Click("#btn_refresh")]
        public void refreshBatchSort() {
            refreshBatch();
            refreshSort();
        }
        /// <summary>
        /// Adds a just-created print batch to the top of the batch list and selects it. A batch
        /// whose rec_id already has a row is left alone and is not reselected.
        /// </summary>
        public void addBatch(Row batch) {
            int rec_id = batch["rec_id"].ToInteger();
            Element table = Q("#batch_list");
            Element tr = table.Q(string.Format("tr[rec_id={0}]", rec_id));
            if (tr == null)
            {
                tr = table.RowTemplate();
                // Inserts at child index 1 rather than 0, so the row goes after the first row of
                // the table.
                table.Insert(tr, 1, true);
                tr.Bind(batch, "rec_id", "wms.stockout.Sales.recentPrintBatch");
                // Clears any other selection so the new batch is the only checked row.
                table.UnselectAll();
                tr.SetState(ElementState.STATE_CHECKED, 0);
            }
        }
        public void refreshBatch()
        {
            // The rebind runs after a 100 ms delay rather than right away. warehouseList is passed
            // as a single parameter wrapped in an array.
            Window.SetTimeout(() =>
            {
                ElementExtension.DbBind(Q("#batch_list"), "wms.stockout.Sales.recentPrintBatch", new[] { warehouseList });
            }, 100);
        }
        public void refreshSort()
        {
            // Same delayed rebind as refreshBatch, for the recent pick-order list.
            Window.SetTimeout(() =>
            {
                ElementExtension.DbBind(Q("#sorting_list"), "wms.stockout.Sales.queryRecentPickOrder", new[] { warehouseList });
            }, 100);
        }
        #endregion

        #region 查询
        /// <summary>
        /// 获取查询参数
        /// </summary>
        /// <returns>Dictionary包装的参数</returns>
        private IDictionary<string, object> getQueryParams()
        {
            // Collects every [qp] element under .flat_bar into name/value pairs. This is the base
            // for all added keys.
            var rs = this.ToQueryParam(".flat_bar", "[qp]"); //查询参数                                  
            // Warehouse and zone are added only when getWarehouseId succeeds. Otherwise the query
            // runs without a warehouse restriction from these keys.
            if (getWarehouseId(false))
            {
                rs.Add("stockout_warehouse_id", warehouseId);
                rs.Add("stockout_zone_id", stockoutZoneId);
            }
            rs.Add("warehouse_type", 1);
            // Receiver areas are sent only for a partial selection. With allArea set, or with no
            // areas chosen, the key is left out entirely.
            if (!allArea && receiverArea.Count > 0)
            {
                rs["receiver_area_list"] = receiverArea;
            }
            return rs;
        }

        /// <summary>
        /// Opens a paste/import dialog for a list of numbers, searches by them, then reports
        /// numbers that matched nothing. The button id sets the number type (1..6), the column
        /// label and the row cap.
        /// </summary>
        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_logistics_like,#btn_search_by_trade_no,#btn_search_by_stockout_order_no,#btn_search_by_stockout_pick_order_no")]
        void OnClickSearchByTid(Element e)
        {
            int namkey = 0;
            string labelName = string.Empty;
            string id = e.Attr("id");
            // The default cap is 3000 rows. Pick-order numbers (type 5) lower it to 500 and fuzzy
            // logistics search (type 6) to 100.
            int count = 3000;
            if (id == "btn_search_by_tid")
            {
                namkey = 1;
                labelName = "原始单号";
            }
            else if (id == "btn_search_by_logistics")
            {
                namkey = 2;
                labelName = "物流单号";
            }
            else if (id == "btn_search_by_trade_no")
            {
                namkey = 3;
                labelName = "订单编号";
            }
            else if (id == "btn_search_by_stockout_order_no")
            {
                namkey = 4;
                labelName = "出库单号";
            }
            else if (id == "btn_search_by_stockout_pick_order_no")
            {
                namkey = 5;
                labelName = "分拣波次号";
                count = 500;
            }
            else if (id == "btn_search_by_logistics_like")
            {
                namkey = 6;
                labelName = "物流单号";
                count = 100;
            }
            ExcelColumnImportParams data = new ExcelColumnImportParams();
            data.Title = "导入" + labelName;
            data.ColumnName = labelName;
            data.MaxRowCount = count;
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, data, null) == Window.IDOK)
            {
                foreach (string value in data.ColumnData)
                {
                    // Any value over 40 characters aborts the whole import. A long value usually
                    // means the separators were not split correctly.
                    if (value.Length > 40)
                    {
                        Alert(labelName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }
                // usePageParam decides whether the current page filters are combined with the
                // imported numbers or ignored.
                IDictionary<string, object> queryParams = usePageParam ? getQueryParams() : new Dictionary<string, object>();
                queryParams.Add("import_no_type", namkey);
                // warehouse_type 1 is always present. getQueryParams already sets it, so this only
                // adds it to the empty dictionary.
                if (!queryParams.ContainsKey("warehouse_type")) {
                    queryParams.Add("warehouse_type", 1);
                }
                //查询条件和导入的单号合并查询
                LDB.Cfg["sales_print_is_query"] = 1;
                // The imported numbers are passed as an extra bound argument next to the parameter
                // dictionary.
                ElementExtension.DbPageBind(this.Q("#trade_list"), "wms.stockout.Sales.query", queryParams, data.ColumnData);
                int searchNoType = queryParams["import_no_type"].ToInteger();
                // The missing-number report runs only for exact types 1..5. Fuzzy logistics search
                // (type 6) skips it.
                if (searchNoType < 1 || searchNoType > 5) {
                    return;
                }
                string lackNo = (string)DB.Call("sales.TradeQuery.checkBatchFindNo", data.ColumnData, searchNoType);
                // A non-empty result lists the numbers that were not found and is shown in a
                // dialog.
                if (lackNo != string.Empty)
                {
                    ImportSelectLackParams param = new ImportSelectLackParams();
                    param.msg = lackNo;
                    if (this.DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, param, null) == Window.IDOK)
                    {
                        // Choosing OK in the lack dialog looks up the same button again and
                        // re-runs this handler, which reopens the import dialog for another
                        // attempt.
                        Element current = Q(string.Format("[id={0}]", id));
                        if (current != null)
                        {
                            OnClickSearchByTid(current);
                        }
                    }
                }
            }
        }

        #region 清空搜索条件
        /// <summary>
        /// Resets the area selection and all filter controls, then simulates a search-button click,
        /// so the list is re-queried with empty conditions through OnSearch.
        /// </summary>
        [MouseClick("[class=clear_search]")]
        void OnClearAll()
        {
            receiverArea.Clear();
            allArea = false;
            clearConditions();
            Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK, IntPtr.Zero, 0);
        }
        #endregion 

        #region 规格信息
        /// <summary>
        /// Clears the include-goods filter when the clear icon inside the #spec_txt box is clicked.
        /// Clicks elsewhere in the box are ignored.
        /// </summary>
        [Event(Code = 1, Cmd = 0x8003, Target = "#spec_txt")]
        void OnMouseClearGoodsInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
                return;
            // Clears both the hidden id list and the visible summary, plus the count and relation
            // fields that only make sense with a selection.
            Q("#contain_spec").SetValue(string.Empty, true);
            Q("#spec_txt").SetValue(string.Empty, true);
            Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
            Q("[qp=goods_relation]").SetValue(0, true);
        }
        /// <summary>
        /// Clears the exclude-goods filter (display text and hidden ids) when its clear icon is
        /// clicked.
        /// </summary>
        [Event(Code = 1, Cmd = 0x8003, Target = "#not_spec_txt")]
        void OnMouseClearUnGoodsInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
                return;
            Q("#not_spec_txt").SetValue(string.Empty, true);
            Q("#not_contain_spec").SetValue(string.Empty, true);
        }
        /// <summary>
        /// Icon-click clear for the newer include filter. This one also resets the suite list, mode
        /// and suite count.
        /// </summary>
        [Event(Code = 1, Cmd = 0x8003, Target = "#spec_txt_new")]
        void OnMouseClearGoodsInfoNew(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
                return;
            Q("#contain_spec").SetValue(string.Empty, true);
            Q("#contain_suite").SetValue(string.Empty, true);
            Q("#spec_txt_new").SetValue(string.Empty, true);
            Q("[qp=contain_mode]").SetValue(string.Empty, true);
            Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
            Q("[qp=contain_suite_count]").SetValue(string.Empty, true);
            Q("[qp=goods_relation]").SetValue(0, true);
        }
        /// <summary>
        /// Icon-click clear for the newer exclude filter, covering both spec and suite id lists.
        /// </summary>
        [Event(Code = 1, Cmd = 0x8003, Target = "#not_spec_txt_new")]
        void OnMouseClearUnGoodsInfoNew(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
                return;
            Q("#not_spec_txt_new").SetValue(string.Empty, true);
            Q("#not_contain_spec").SetValue(string.Empty, true);
            Q("#not_contain_suite").SetValue(string.Empty, true);
        }


        /// <summary>
        /// Opens the goods picker seeded with the spec ids already stored in #contain_spec. On OK
        /// it writes the picked ids, a "N种" summary, the mode and the relation fields back to the
        /// form.
        /// </summary>
        [Click("#btn_contain_spec")]
        void OnClickContainSpec()
        {
            string specStr = Q("#contain_spec").Value.ToString();
            List<int> listSpec = new List<int>();
            int goodsCount = Q("[qp=contain_goods_count]").IntegerValue;
            int relation = Q("[qp=goods_relation]").IntegerValue;
            int mode = Q("[qp=contain_mode]").IntegerValue;
            if (specStr != string.Empty)
            {
                specStr = specStr.ToString();

                // Empty pieces are skipped, so "12,15,,20" gives [12,15,20]. Any non-numeric piece
                // makes int.Parse throw.
                string[] specIds = specStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (specIds != null) foreach (string id in specIds)

                        listSpec.Add(int.Parse(id));
                else
                    listSpec = null;
            }
            TradeSelectGoodsParams param = new TradeSelectGoodsParams
            {
                curTargetIds = listSpec,
                goodsRelevation = relation,
                showOnly = false,
                onlySpec = false,
                mode = mode
            };
            if (this.DoModal<TradeSelectGoodsWindow, TradeSelectGoodsParams>(null, param, null) == Window.IDOK)
            {
                string specStrT = string.Join(",", param.curTargetIds);
                string count = string.Empty;
                // The summary shows the number of picked ids, e.g. 3 ids give "3种". An empty pick
                // leaves the summary blank.
                if (param.curTargetIds.Count > 0)
                {
                    count = param.curTargetIds.Count.ToString() + "种";
                }
                Q("#spec_txt").SetValue(count, true);
                Q("#contain_spec").SetValue(specStrT, true);
                Q("[qp=contain_mode]").SetValue(param.mode, true);
                // A positive relation also stores the picked-id count as contain_goods_count.
                // Otherwise both relation fields are reset so no count condition is sent.
                if (param.goodsRelevation > 0)
                {
                    goodsCount = param.curTargetIds.Count;
                    Q("[qp=contain_goods_count]").SetValue(goodsCount, true);
                    Q("[qp=goods_relation]").SetValue(param.goodsRelevation, true);
                }
                else {
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                }
            }
            else
            {
                //判断@out参数是否为空为空清除已选的货品规格组合
                if (Q("#contain_spec").GetValue().ToString() == string.Empty)
                {
                    Q("#spec_txt").SetValue(string.Empty, true);
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                    Q("[qp=contain_mode]").SetValue(0, true);
                }
            }
        }
        /// <summary>
        /// Exclusion picker: opens the goods window read-only with isContain false, seeded from
        /// #not_contain_spec. On OK it stores the ids, a "N种" summary and the mode.
        /// </summary>
        [Click("#btn_not_contain_spec")]
        void OnClickNotContainSpec()
        {
            string UnSpecStr = Q("#not_contain_spec").Value.ToString();
            int mode = Q("[qp=not_contain_mode]").IntegerValue;
            List<int> listSpec = new List<int>();
            if (UnSpecStr != string.Empty)
            {
                UnSpecStr = UnSpecStr.ToString();
                string[] specIds = UnSpecStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (specIds != null) foreach (string id in specIds)

                        listSpec.Add(int.Parse(id));
                else
                    listSpec = null;
            }
            TradeSelectGoodsParams param = new TradeSelectGoodsParams
            {
                curTargetIds = listSpec,
                showOnly = true,
                isContain = false,
                onlySpec = false,
                mode = mode
            };
            if (this.DoModal<TradeSelectGoodsWindow, TradeSelectGoodsParams>(null, param, null) == Window.IDOK)
            {
                string specStrT = string.Join(",", param.curTargetIds);
                string count = string.Empty;
                if (param.curTargetIds.Count > 0)
                {
                    count = param.curTargetIds.Count.ToString() + "种";
                }
                Q("#not_spec_txt").SetValue(count, true);
                Q("#not_contain_spec").SetValue(specStrT, true);
                Q("[qp=not_contain_mode]").SetValue(param.mode, true);
            }
            else
            {
                //判断@out参数是否为空为空清除已选的货品规格组合
                if (Q("#not_contain_spec").GetValue().ToString() == string.Empty)
                {
                    Q("#not_spec_txt").SetValue(string.Empty, true);
                    Q("[qp=not_contain_mode]").SetValue(0, true);
                }
            }

        }

        /// <summary>
        /// Newer include picker that keeps spec ids and suite ids in separate hidden fields. Both
        /// lists go into TradeSelectGoodsNewWindow and are written back on OK.
        /// </summary>
        [Click("#btn_contain_spec_new")]
        void OnClickContainSpecNew()
        {
            string specStr = Q("#contain_spec").Value.ToString();
            string suiteStr = Q("#contain_suite").Value.ToString();
            List<int> listSpec = new List<int>();
            List<int> listSuite = new List<int>();
            int goodsCount = Q("[qp=contain_goods_count]").IntegerValue;
            int relation = Q("[qp=goods_relation]").IntegerValue;
            if (specStr != string.Empty)
            {
                specStr = specStr.ToString();

                string[] specIds = specStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (specIds != null) foreach (string id in specIds)

                        listSpec.Add(int.Parse(id));
                else
                    listSpec = null;
            }
            if (suiteStr != string.Empty)
            {
                suiteStr = suiteStr.ToString();

                string[] suiteIds = suiteStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (suiteIds != null) foreach (string id in suiteIds)

                        listSuite.Add(int.Parse(id));
                else
                    listSuite = null;
            }
            TradeSelectGoodsParams param = new TradeSelectGoodsParams
            {
                curSpecIds = listSpec,
                curSuiteIds = listSuite,
                goodsRelevation = relation,
                showOnly = false,
                onlySpec = false
            };

            if (this.DoModal<TradeSelectGoodsNewWindow, TradeSelectGoodsParams>(null, param, null) == Window.IDOK)
            {
                string specStrT = string.Join(",", param.curSpecIds);
                string suiteStrT = string.Join(",", param.curSuiteIds);
                string count = string.Empty;
                // The summary counts specs and suites together. Example: 2 specs plus 1 suite give
                // "3种".
                if (param.curSpecIds.Count + param.curSuiteIds.Count > 0)
                {
                    count = (param.curSpecIds.Count + param.curSuiteIds.Count).ToString() + "种";
                }
                Q("#spec_txt_new").SetValue(count, true);
                Q("#contain_spec").SetValue(specStrT, true);
                Q("#contain_suite").SetValue(suiteStrT, true);
                Q("[qp=contain_mode]").SetValue(param.mode, true);
                // With a relation set, spec and suite counts are stored separately, e.g. 2 specs
                // and 1 suite give contain_goods_count 2 and contain_suite_count 1.
                if (param.goodsRelevation > 0)
                {
                    Q("[qp=contain_goods_count]").SetValue(param.curSpecIds.Count, true);
                    Q("[qp=contain_suite_count]").SetValue(param.curSuiteIds.Count, true);
                    Q("[qp=goods_relation]").SetValue(param.goodsRelevation, true);
                }
                else {
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=contain_suite_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                }

            }
            else
            {
                //判断@out参数是否为空为空清除已选的货品规格组合
                if (Q("#contain_spec").GetValue().ToString() == string.Empty && Q("#contain_suite").GetValue().ToString() == string.Empty)
                {
                    Q("#spec_txt_new").SetValue(string.Empty, true);
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=contain_suite_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                }
            }
        }

        /// <summary>
        /// Newer exclusion picker with separate spec and suite lists. It passes the stored mode and
        /// isContain false, and writes back ids, the summary and the mode on OK.
        /// </summary>
        [Click("#btn_not_contain_spec_new")]
        void OnClickNotContainSpecNew()
        {
            string specStr = Q("#not_contain_spec").Value.ToString();
            string suiteStr = Q("#not_contain_suite").Value.ToString();
            int mode = Q("[qp=not_contain_mode]").IntegerValue;
            List<int> listSpec = new List<int>();
            List<int> listSuite = new List<int>();
            if (specStr != string.Empty)
            {
                specStr = specStr.ToString();

                string[] specIds = specStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (specIds != null) foreach (string id in specIds)

                        listSpec.Add(int.Parse(id));
                else
                    listSpec = null;
            }
            if (suiteStr != string.Empty)
            {
                suiteStr = suiteStr.ToString();

                string[] suiteIds = suiteStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (suiteIds != null) foreach (string id in suiteIds)

                        listSuite.Add(int.Parse(id));
                else
                    listSuite = null;
            }
            TradeSelectGoodsParams param = new TradeSelectGoodsParams
            {
                curSpecIds = listSpec,
                curSuiteIds = listSuite,
                showOnly = true,
                onlySpec = false,
                mode = mode,
                isContain = false
            };
            if (this.DoModal<TradeSelectGoodsNewWindow, TradeSelectGoodsParams>(null, param, null) == Window.IDOK)
            {
                string specStrT = string.Join(",", param.curSpecIds);
                string suiteStrT = string.Join(",", param.curSuiteIds);
                string count = string.Empty;
                if (param.curSpecIds.Count + param.curSuiteIds.Count > 0)
                {
                    count = (param.curSpecIds.Count + param.curSuiteIds.Count).ToString() + "种";
                }
                Q("#not_spec_txt_new").SetValue(count, true);
                Q("#not_contain_spec").SetValue(specStrT, true);
                Q("#not_contain_suite").SetValue(suiteStrT, true);
                Q("[qp=not_contain_mode]").SetValue(param.mode, true);
            }
            else
            {
                //判断@out参数是否为空为空清除已选的货品规格组合
                if (Q("#not_contain_spec").GetValue().ToString() == string.Empty && Q("#not_contain_suite").GetValue().ToString() == string.Empty)
                {
                    Q("#not_spec_txt_new").SetValue(string.Empty, true);
                    Q("[qp=not_contain_mode]").SetValue(0, true);
                }
            }

        }
        #endregion
        #endregion

        #region 打印设置

        /// <summary>
        /// After the settings dialog closes, whatever the result, the stock-out printer and
        /// template settings are copied into the print_* keys this window reads.
        /// </summary>
        [Click("#btn_setting")]
        void OnClickSetting()
        {
            StockoutSalesPostPrintSettingParams inParam = new StockoutSalesPostPrintSettingParams();
            inParam.picklist = "stockout_print";
            inParam.sendbill = "stockout_print";
            this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, inParam, null);
            LDB.Cfg["print_printer_sendbill"] = LDB.Cfg["stockout_print_printer"];
            LDB.Cfg["print_temp_sendbill"] = LDB.Cfg["stockout_print_template"];
            LDB.Cfg["print_printer_picklist"] = LDB.Cfg["stockout_print_printer_picklist"];
            LDB.Cfg["print_temp_picklist"] = LDB.Cfg["stockout_print_template_picklist"];
            // Drops what printContext holds, so the next print does not reuse state built under
            // the old printer or template settings.
            printContext.Clear();
        }

        /// <summary>
        /// Menu toggles keyed by their "key" attribute. cfg_print_free is kept only in the
        /// isFreePrint field, while every other key is written to LDB.Cfg under its own name.
        /// </summary>
        [ButtonStateChanged("#mnu_setting > li[key]")]
        void OnPrintSettingChange(Element e)
        {
            string key = e.Attr("key");
            bool isChecked = e.BoolValue;
            if (key == "cfg_print_free")
            {
                isFreePrint = isChecked;
            }
            else
            {
                LDB.Cfg[key] = isChecked;
            }
        }
        /// <summary>
        /// Stand-alone checkbox with the same key routing as the menu version in
        /// OnPrintSettingChange.
        /// </summary>
        [ButtonStateChanged("#cfg_print_free_mix")]
        void OnPrintFreeChange(Element e)
        {
            string key = e.Attr("key");
            bool isChecked = e.BoolValue;
            if (key == "cfg_print_free")
            {
                isFreePrint = isChecked;
            }
            else
            {
                LDB.Cfg[key] = isChecked;
            }
        }
        [ButtonStateChanged("#cfg_print_optimize")]
        void OnPrintOptimizeChange(Element e)
        {
            bool isChecked = e.BoolValue;
            // Stores the checkbox as 1 or 0 in the asynchronous-print setting's cached value.
            PrintSetting.OpenAsynchronousPrint.ChangeCacheValue(isChecked ? 1 : 0);
        }

        [ButtonStateChanged("#cfg_refresh_order_mix")]
        void OnRefreshOrderChange(Element e)
        {
            string key = e.Attr("key");
            bool isChecked = e.BoolValue;
            // Only the cfg_refresh_order key is handled. Other keys on this element change
            // nothing.
            if (key == "cfg_refresh_order")
            {
                // Turning refresh off also turns off the print tip and unchecks its checkbox, so
                // the tip is never left on while refresh is off.
                if (!isChecked) {
                    isRefreshPrintTip = false;
                    Q("#cfg_refresh_order_print_tip").SetValue(false,true);
                }
                isRefresh = isChecked;
            }
        }

        [ButtonStateChanged("#cfg_refresh_order_print_tip")]
        void OnRefreshOrderPrintTipChange(Element e)
        {
            string key = e.Attr("key");
            bool isChecked = e.BoolValue;
            // Updates isRefreshPrintTip only for its own key.
            if (key == "cfg_refresh_order_print_tip")
            {
               isRefreshPrintTip = isChecked;
            }
        }
        #endregion

        #region 显示信息
        /// <summary>
        /// 隐藏列表窗口
        /// </summary>
        private void HideErrorList()
        {
            // errorWin is null until an error list has been shown, so hiding is skipped in that
            // case.
            if (errorWin != null) errorWin.Hide();
        }
        #endregion

        #region 单据处理

        #region 展示相关

        /// <summary>
        /// On a data-row click, refreshes the row and then updates the note count and the bottom
        /// tabs for that order.
        /// </summary>
        [ClickTR("#trade_list>tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            // RefreshTradeInfo may return a different element or null. A null result means there
            // is nothing to show, so the tabs are not rebound.
            tr = RefreshTradeInfo(tr);
            if (tr == null)
                return;

            int noteCount = tr.GetData("note_count", 0);
            // A zero note count shows as blank rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            // The tabs are bound with the row id and the source order id from the row data, which
            // defaults to 0 when absent.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId(), tr.GetData("src_order_id", 0));
        }

        #endregion

        #region 关联单据
        #region 物流单解锁
        /// <summary>
        /// Clears the logistics lock on the selected orders. A warehouse must be resolvable and at
        /// least one order selected.
        /// </summary>
        [Command("#mnu_logistics_un_lock")]
        void OnStockLogisticsUnLock(Element e)
        {
            if (!getWarehouseId(true))
            {
                return;
            }
            List<int> selectedOrderIds = Q("#trade_list").SelectedRowsId();
            if (selectedOrderIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // The call returns one entry per order that failed. The error window appears only when
            // that list is non-empty, and it is kept in errorWin so HideErrorList can close it.
            IList errors = (IList)DB.Call("wms.stockout.Sales.setLogisticsUnLockMask", selectedOrderIds);
            if (errors.Count > 0)
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "物流单解锁错误信息",
                    Head = new TupleList{
                {"no","出库单号"},
                {"error","错误原因"}
                },
                    RowTemplate = "#no_temp",
                    Rows = errors
                });

        }
        #endregion
        #region 订单操作

        #region 冻结
        /// <summary>
        /// Freezes or unfreezes the selected orders, depending on which menu id fired.
        /// </summary>
        [Command("#mnu_freeze,#mnu_unfreeze")]
        [Click("#mnu_freeze,#mnu_unfreeze")]
        void OnFreezeStockoutOrder(Element e)
        {
            bool isFreeze = (e.Attr("id") == "mnu_freeze");
            List<int> selectRows = tradeList.SelectedRowsId();
            if (selectRows.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            int freezeReasonId = 0;
            // Freezing needs a reason from the reason dialog, and cancelling it aborts. Unfreezing
            // asks for confirmation instead.
            if (isFreeze)
            {
                ReasonSelectParams reasonParams = new ReasonSelectParams
                {
                    Title = "冻结原因",
                    Type = OPER_REASON_TYPE.SALES_FREEZE
                };
                if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, reasonParams, null) != Window.IDOK)
                {
                    return;
                }
                freezeReasonId = reasonParams.ReasonID;
            }
            else if (!Confirm("确定解冻订单吗？")) { return; }
            // The reason id is sent only when freezing. Unfreezing always sends 0.
            DB.Exec("wms.stockout.Sales.freeze", selectRows, isFreeze ? freezeReasonId : 0);
            // Reloads just the changed rows so their frozen state shows without a full re-query.
            RefreshSelectedTrades(selectRows);
            Alert(isFreeze ? "冻结成功" : "解冻成功");
        }
        #endregion

        #region 取消拦截
        /// <summary>
        /// Cancels interception on the selected orders after confirmation, then refreshes those
        /// rows.
        /// </summary>
        [Command("#mnu_unblock")]
        [Click("#mnu_unblock")]
        void OnUnblojckStockoutOrder(Element e)
        {
            List<int> selectRows = tradeList.SelectedRowsId();
            if (selectRows.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定取消拦截？")) { return; }
            // The string is the title of the error list. The false flag is passed through to
            // MakeStockoutOrderUnblock unchanged.
            MakeStockoutOrderUnblock(selectRows, "取消拦截错误列表", false);
            RefreshSelectedTrades(selectRows);
        }
        #endregion
        #endregion

        #endregion

        #endregion
    }

}
