/*
 * A modal dialog for picking goods specs and quantities by warehouse, which returns its picks
 * through the shared args object. #select_mode picks one of three modes. Mode 0 copies each
 * checked goods row once for every warehouse that a stock query returns. Mode 1 does the same for
 * one row, then splits a lock quantity across those warehouse rows by available stock. Mode 2
 * searches one warehouse and adds rows to a separate result list, or increments rows already
 * there. Stock fetched for mode 1 is cached in args.specStock, keyed by spec and then warehouse;
 * OnDbClickGoodsList1, OnLockNumChange and computeLockNum share that cache.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Shows the given HTML view at 1024x800; args is the caller's VirtualGoodsSpecSelectParams,
    /// which this class both reads and fills in.
    /// </summary>
    [Window(View = "setting/strategy/stock_spec_select.html", Title = "单品选择", Width = 1024, Height = 800)]
    class VirtualGoodsSpecSelectWindow : BaseWindow<VirtualGoodsSpecSelectParams>
    {
        /**
         * 是否使用搜索框填入商家编码，然后其它信息由addon自动填入除商家编码的其它qp
         * 配置为true时，其它搜索条件由用户填入
         */
        private bool usePageParam = false;

        /// <summary>
        /// Read from config gbl_goods_int_count on load; it restricts the quantity input to digits
        /// and is passed to TradeUtils.checkGoodsNum for every row on save.
        /// </summary>
        private bool gblIntCheck = true;

        protected override void OnLoad()
        {
            // Both flags are reloaded from DB.Cfg on each load, so the field initializers only act
            // as defaults until then.
            gblIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            if (gblIntCheck)
            {
                // Limits the #num_temp quantity input to the characters 0 to 9 when whole-number
                // counts are enforced.
                Q("#num_temp").SetAttr("filter", "0~9");
            }
            // Deferred through Queue; it marks the body with single, hidden_num or hidden_remark
            // for each feature the caller turned off in args.
            Queue(() =>
            {
                if (!args.Multiple)
                {
                    Q("body").SetAttr("single", true);
                }
                if(!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true);
                }
                if(!args.WithRemark)
                {
                    Q("body").SetAttr("hidden_remark", true);
                }
            });

            Element warehouseE = Q("#warehouse_id");
            Element warehouseItems = warehouseE.Q("widget[type=select]");  //已勾选项
            // Both selectors bind the same warehouse list for args.virtualWarehouseId:
            // #warehouse_id holds an int[] used by modes 0 and 1, and #warehouse_id_mode2 holds
            // the single warehouse used by mode 2.
            Q("#warehouse_id").DbBindSelect("setting.strategy.VirtualWarehouse.getWarehouseColumnList", args.virtualWarehouseId);
            Element warehouseWarehouseMode2E = Q("#warehouse_id_mode2");
            Q("#warehouse_id_mode2").DbBindSelect("setting.strategy.VirtualWarehouse.getWarehouseColumnList", args.virtualWarehouseId);
            
            // Each option found is checked and its warehouse_id data (0 if absent) is appended to
            // args.warehouseIdList without clearing it first; that list becomes the selector's
            // value, and its count decides in mode 0 whether the stock detail panel shows.
            warehouseItems.ForEach(element =>
            {
                element.SetState(ElementState.STATE_CHECKED);
                args.warehouseIdList.Add(element.GetData("warehouse_id", 0).ToInteger());
            }, "option");

            // defval keeps the starting selection next to the current value.
            warehouseE.SetValue(args.warehouseIdList).SetAttr("defval", args.warehouseIdList);

            // A nonzero WarehouseId from the caller fixes mode 2's warehouse: the selector is set
            // to it and disabled.
            if (args.WarehouseId != 0)
            {
                warehouseWarehouseMode2E.SetValue(args.WarehouseId);
                warehouseWarehouseMode2E.SetState(ElementState.STATE_DISABLED);
            }

            // The last used mode persists in LDB.Cfg, where OnSelectModeChange writes it back; it
            // defaults to 0.
            Q("#select_mode").SetValue(LDB.Cfg.Get("virtual_order_create_select_mode", 0));

            // Called directly so the panel visibility matches the restored mode before the first
            // search runs.
            OnSelectModeChange();

            // For batch operations a message block is shown with args.CountNum filled in.
            if (args.isBatchOperate)
            {
                Q("#message").SetStyleAttr("display", "block");
                Q("#count_num").SetText(args.CountNum);
            }

            // The first search runs for whichever mode was just restored.
            OnClickSearch();
        }

        /// <summary>
        /// Loads that spec's virtual stock for the selected warehouses into #spec_stock_detail; it
        /// reads the first checked row rather than the tr argument.
        /// </summary>
        [ClickTR("#goods_list")]
        void OnClickGoodsList(Element tr)
        {
            Element query = Q("#goods_list > tr:checked");
            if (query == null)
            {
                Alert("请选择记录");
                return;
            }

            Dictionary<string, object> qParam = new Dictionary<string, object>();
            qParam["spec_id"] = query.GetData("spec_id", 0);
            qParam["warehouse_ids"] = Q("#warehouse_id").Value;
            Q("#spec_stock_detail").DbBind("setting.strategy.VirtualWarehouse.queryVirtualStockBySpecId", qParam);
        }

        /// <summary>
        /// Double-click and the menu command both dispatch on the mode: 0 goes to
        /// OnDbClickGoodsList0, and any other value goes to OnDbClickGoodsList1.
        /// </summary>
        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        void OnDbClickGoodsList(Element tr)
        {
            int selectMode = Q("#select_mode").GetValue().ToInteger();
            if(selectMode == 0)
            {
                OnDbClickGoodsList0();
            }
            else
            {
                OnDbClickGoodsList1();
            }
        }

        /// <summary>
        /// Mode 0: for every checked goods row it queries stock per selected warehouse and appends
        /// one result row per returned warehouse, each with quantity 1.
        /// </summary>
        void OnDbClickGoodsList0()
        {
            Element selectRow = Q("#goods_list > tr:checked");
            if (selectRow == null)
            {
                Alert("请选择记录");
                return;
            }

            Element selectRows = Q("#spec_select_list");
            Element lastTr = null;
            Element rowTemplate = Q("#goods_spec_temp > tr");

            // The "tr:checked" filter limits the visit to checked rows, and the stock query runs
            // once per checked row.
            Q("#goods_list").ForEach(selectTr => {
                int specId = selectTr.GetData("spec_id", 0);
                RowSet rowSet = DB.Rows("setting.strategy.VirtualWarehouse.queryVirtualStockBySpecIdRows", new List<int>((int[])Q("#warehouse_id").Value), specId);
                rowSet.ForEach(element => {
                    int defect = selectTr.GetData("defect", 0);
                    int warehouseId = (int)element["warehouse_id"];
                    string warehouseName = (string)element["warehouse_name"];

                    // Result rows are keyed by warehouse, spec and defect through data attributes;
                    // a matching row is left unchanged, so picking the same spec again neither
                    // adds a row nor raises its quantity.
                    lastTr = selectRows.Q(string.Format(":root > tr[data-warehouse_id={0}][data-spec_id={1}][data-defect={2}]", warehouseId, specId, defect));
                    if (lastTr == null)
                    {
                        // The copied warehouse_name and defect fields are then overwritten with
                        // the stock row's warehouse name and the yes_no text of defect.
                        var fields = selectTr.Fields(true, "warehouse_name", "spec_no", "goods_no", "goods_name", "short_name", "goods_label_names", "goods_brand", "spec_code", "spec_name", "defect");
                        lastTr = rowTemplate.Clone();
                        selectRows.Append(lastTr);
                        lastTr.Bind(fields).SetData("spec_id", specId).SetData("warehouse_id", warehouseId).SetData("defect" ,defect).Field("goods_num").SetValue(1);
                        lastTr.Field("defect").SetValue(Session.Transform("yes_no", defect));
                        lastTr.Field("warehouse_name").SetValue(warehouseName);
                    }
                });                

            },"tr:checked");

            // lastTr holds the row for the last stock record visited, so only that row ends up
            // checked and scrolled into view; it stays null when no checked row returned any
            // stock.
            if (lastTr != null)
            {
                selectRows.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
        }

        /// <summary>
        /// Mode 1: builds zero-quantity rows for one spec across the selected warehouses, then
        /// fills the quantities through computeLockNum.
        /// </summary>
        void OnDbClickGoodsList1()
        {
            Element selectRow = Q("#goods_list > tr:checked");
            if (selectRow == null)
            {
                Alert("请选择记录");
                return;
            }

            // Only a single checked row is accepted, because the lock number and its split belong
            // to one spec.
            if (A("#goods_list > tr:checked").Count != 1)
            {
                Alert("按可用库存占比自动计算不支持多选");
                return;
            }

            // The lock number comes from the lock_num input inside the checked goods row; a value
            // of 0 stops here.
            int lockNum = Q("#goods_list > tr:checked").Q("#lock_num_temp").Field("lock_num").GetValue().ToInteger();
            if (lockNum == 0)
            {
                Alert("请先写填写锁定数量");
                return;
            }

            Element selectRows = Q("#spec_select_list");
            int specId = selectRow.GetData("spec_id", 0);
            RowSet rowSet = DB.Rows("setting.strategy.VirtualWarehouse.queryVirtualStockBySpecIdRows", new List<int>((int[])Q("#warehouse_id").Value), specId);
            Element rowTemplate = Q("#goods_spec_temp > tr");
            Element lastTr = null;

            rowSet.ForEach(element => {
                int defect = selectRow.GetData("defect", 0);
                int warehouseId = (int)element["warehouse_id"];
                string warehouseName = (string)element["warehouse_name"];
                // Stock is cached only for a spec or warehouse not yet in args.specStock; existing
                // entries keep their earlier value.
                if (!args.specStock.ContainsKey(specId))
                {
                    args.specStock.Add(specId, new Dictionary<int, int>());
                }
                if (!args.specStock[specId].ContainsKey(warehouseId))
                {
                    args.specStock[specId].Add(warehouseId, element.GetValue("available_num", 0).ToInteger());
                }

                lastTr = selectRows.Q(string.Format(":root > tr[data-warehouse_id={0}][data-spec_id={1}][data-defect={2}]", warehouseId, specId, defect));
                if (lastTr == null)
                {
                    var fields = selectRow.Fields(true, "warehouse_name", "spec_no", "goods_no", "goods_name", "short_name", "goods_label_names", "goods_brand", "spec_code", "spec_name", "defect");
                    lastTr = rowTemplate.Clone();
                    selectRows.Append(lastTr);
                    // New rows start at goods_num 0; the split below sets their quantities.
                    lastTr.Bind(fields).SetData("spec_id", specId).SetData("warehouse_id", warehouseId).SetData("defect", defect).Field("goods_num").SetValue(0);
                    lastTr.Field("defect").SetValue(Session.Transform("yes_no", defect));
                    lastTr.Field("warehouse_name").SetValue(warehouseName);
                }
            });

            // The loop above has cached every warehouse the query returned, which the cache
            // lookups in computeLockNum rely on.
            computeLockNum(lockNum, selectRow);

            selectRows.UnselectAll();
            // Rows for this spec whose computed share is 0 are removed and the rest are checked.
            // Example: stock 0 and 10 with lock 5 gives shares 0 and floor(10/10*5)=5, so only the
            // second row stays, holding 5.
            selectRows.A("tr:not(.header)").ForEach(e => {
                if (e.GetData("spec_id", 0) == specId)
                {
                    if(e.Q("#num_tmp_out").Q("#num_temp").GetValue().ToInteger() == 0)
                    {
                        e.Destroy();
                    }
                    else
                    {
                        e.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
                    }
                }
            });
        }

        /// <summary>
        /// For each checked stock detail row it adds a result row for that row's warehouse; spec,
        /// defect and the other fields are taken from the first checked detail row.
        /// </summary>
        [DblClickTR("#spec_stock_detail")]
        [Command("#mnu_stock_select")]
        void OnSpecStockList(Element e)
        {
            Element selectRow = Q("#spec_stock_detail > tr:checked");
            if (selectRow == null)
            {
                Alert("请选择记录");
                return;
            }

            Element rowTemplate = Q("#goods_spec_temp > tr");
            Element lastTr = null;
            Element selectRows = Q("#spec_select_list");
            Q("#spec_stock_detail").ForEach(tr => {
                int specId = selectRow.GetData("spec_id", 0);
                int defect = selectRow.GetData("defect", 0);
                int warehouseId = tr.GetData("warehouse_id", 0);
                lastTr = selectRows.Q(string.Format(":root > tr[data-warehouse_id={0}][data-spec_id={1}][data-defect={2}]", warehouseId, specId, defect));
                if (lastTr == null)
                {
                     var fields = selectRow.Fields(true, "warehouse_name", "spec_no", "goods_no", "goods_name", "short_name", "goods_label_names", "goods_brand", "spec_code", "spec_name", "defect");
                    lastTr = rowTemplate.Clone();
                    selectRows.Append(lastTr);
                    lastTr.Bind(fields).SetData("spec_id", specId).SetData("warehouse_id", warehouseId).SetData("defect", defect).Field("goods_num").SetValue(1);
                    lastTr.Field("defect").SetValue(Session.Transform("yes_no", defect));
                }
            },"tr:checked");

            if(lastTr != null)
            {
                selectRows.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
        }

        /// <summary>
        /// Mode 2: copies checked rows into #spec_select_list_mode2, and a row already present for
        /// the same warehouse, spec and defect has its goods_num raised by 1 instead.
        /// </summary>
        [DblClickTR("#goods_list_mode2")]
        [Command("#mnu_select_mode2")]
        void OnClickMode2SpecList(Element e)
        {
            Element selectRow = Q("#goods_list_mode2 > tr:checked");
            if (selectRow == null)
            {
                Alert("请选择记录");
                return;
            }

            Element rowTemplate = Q("#goods_spec_mode2_temp > tr");
            Element lastTr = null;
            Element selectRows = Q("#spec_select_list_mode2");
            Q("#goods_list_mode2").ForEach(tr => {
                int specId = tr.GetData("spec_id", 0);
                int defect = tr.GetData("defect", 0);
                int warehouseId = tr.GetData("warehouse_id", 0);
                lastTr = selectRows.Q(string.Format(":root > tr[data-warehouse_id={0}][data-spec_id={1}][data-defect={2}]", warehouseId, specId, defect));
                if (lastTr == null)
                {
                    var fields = tr.Fields(true, "spec_no", "goods_no", "goods_name", "short_name", "goods_label_names", "goods_brand", "spec_code", "spec_name", "defect");
                    lastTr = rowTemplate.Clone();
                    selectRows.Append(lastTr);
                    lastTr.Bind(fields).SetData("spec_id", specId).SetData("warehouse_id", warehouseId).SetData("defect", defect).Field("goods_num").SetValue(1);
                    lastTr.Field("defect").SetValue(Session.Transform("yes_no", defect));
                }
                else
                {
                    Element goodsNumE = lastTr.Field("goods_num");
                    // Example: selecting a row already listed with goods_num 2 makes it 3.
                    goodsNumE.SetValue(goodsNumE.DecimalValue + 1);
                }
            }, "tr:checked");

            if (lastTr != null)
            {
                selectRows.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }            
        }

        /// <summary>
        /// Stores the mode in LDB.Cfg and toggles the panels. Mode 1 shows the lock-number row and
        /// hides stock detail; mode 0 hides the lock row; any other value shows the mode-2 panels
        /// and calls clearConditions.
        /// </summary>
        [SelectChanged("#select_mode")]
        void OnSelectModeChange()
        {
            LDB.Cfg["virtual_order_create_select_mode"] = Q("#select_mode").GetValue().ToInteger();

            if (Q("#select_mode").GetValue().ToInteger() == 1)
            {
                Q("#spec_stock_detail_div").SetStyleAttr("display", "none");
                Q("#lock_num_tr").SetStyleAttr("display", "block");
                Q("#mode1").SetStyleAttr("display", "block");
                Q("#mode1_result").SetStyleAttr("display", "block");
                Q("#mode2").SetStyleAttr("display", "none");
                Q("#mode2_result").SetStyleAttr("display", "none");
                Q("#warehouse_disable").SetStyleAttr("display", "block");
                Q("#warehouse_disable_mode2").SetStyleAttr("display", "none");
            }
            else if (Q("#select_mode").GetValue().ToInteger() == 0)
            {
                Q("#lock_num_tr").SetStyleAttr("display", "none");
                // With 0 or 1 preselected warehouses the per-warehouse stock breakdown stays
                // hidden.
                if (args.warehouseIdList.Count <= 1)
                {
                    Q("#spec_stock_detail_div").SetStyleAttr("display", "none");
                }
                else
                {
                    Q("#spec_stock_detail_div").SetStyleAttr("display", "block");
                }
                Q("#mode1").SetStyleAttr("display", "block");
                Q("#mode1_result").SetStyleAttr("display", "block");
                Q("#mode2").SetStyleAttr("display", "none");
                Q("#mode2_result").SetStyleAttr("display", "none");
                Q("#warehouse_disable").SetStyleAttr("display", "block");
                Q("#warehouse_disable_mode2").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#lock_num_tr").SetStyleAttr("display", "none");
                Q("#spec_stock_detail_div").SetStyleAttr("display", "none");
                Q("#mode1").SetStyleAttr("display", "none");
                Q("#mode1_result").SetStyleAttr("display", "none");
                Q("#mode2").SetStyleAttr("display", "block");
                Q("#mode2_result").SetStyleAttr("display", "block");
                Q("#warehouse_disable").SetStyleAttr("display", "none");
                Q("#warehouse_disable_mode2").SetStyleAttr("display", "block");
                clearConditions();
            }
        }

        /// <summary>
        /// Recomputes the split whenever a lock number changes; it only updates quantities of rows
        /// already present and adds or removes none.
        /// </summary>
        [EditValueChanged("#lock_num_temp")]
        void OnLockNumChange(Element e)
        {
            int lockNum = e.Field("lock_num").GetValue().ToInteger();
            // The input's grandparent is used as the goods row; without one there is nothing to
            // recompute.
            Element query = e.Parent.Parent;
            if (query == null)
            {
                return;
            }
            int specId = query.GetData("spec_id", 0);
            // Stock for each spec is fetched when the spec or a selected warehouse is not yet cached
            // in args.specStock, so later edits reuse the cached values and do not see stock changes.
            if (!args.specStock.ContainsKey(specId) || Array.Exists((int[])Q("#warehouse_id").Value ?? new int[0], w => !args.specStock[specId].ContainsKey(w)))
            {
                // The refetch updates or adds every warehouse the query returns for this spec.
                RowSet rowSet = DB.Rows("setting.strategy.VirtualWarehouse.queryVirtualStockBySpecIdRows", new List<int>((int[])Q("#warehouse_id").Value), specId);
                rowSet.ForEach(element => {
                    int warehouseId = (int)element["warehouse_id"];
                    int stock = element.GetValue("available_num", 0).ToInteger();
                    if (args.specStock.ContainsKey(specId))
                    {
                        if (args.specStock[specId].ContainsKey(warehouseId))
                        {
                            args.specStock[specId][warehouseId] = stock;
                        }
                        else
                        {
                            args.specStock[specId].Add(warehouseId, stock);
                        }
                    }
                    else
                    {
                        args.specStock.Add(specId, new Dictionary<int, int> { { warehouseId, stock } });
                    }
                });
            }
            
            // If no result rows exist yet for this spec and defect, computeLockNum changes
            // nothing.
            computeLockNum(lockNum, query);
        }

        /// <summary>
        /// Splits lockNum across this spec's result rows in proportion to each warehouse's
        /// available stock, rounding down. Negative stock counts as 0 here and in the
        /// total. The remainder goes to the warehouse with the most stock left after its share.
        /// Example: stock 3 and 7, lock 5, gives floor(1.5)=1 and floor(3.5)=3. The left 1 goes to
        /// the second warehouse (7-3=4 exceeds 3-1=2), making 1 and 4. Every row's warehouse must
        /// already be in the cache, or the lookup throws.
        /// </summary>
        void computeLockNum(int lockNum, Element tr)
        {
            int specId = tr.GetData("spec_id", 0);
            int defect = tr.GetData("defect", 0);
            Element selectRows = Q("#spec_select_list");
            // Rows match on spec and defect only, so rows from any warehouse take part, including
            // ones added in mode 0.
            List<Element> warehouses = selectRows.A(string.Format(":root > tr[data-spec_id={0}][data-defect={1}]", specId, defect));
            int totalStock = 0;
            // leftStock starts at the full lock number and shrinks by each share; whatever
            // flooring leaves behind is the remainder.
            int leftStock = lockNum;
            if (warehouses != null && warehouses.Count > 0){
                warehouses.ForEach(element =>
                {
                    int warehouseId = element.GetData("warehouse_id", 0);
                    totalStock += Math.Max(0, args.specStock[specId][warehouseId]);
                });
            
                // supplyWarehouse stays 0 when no row keeps positive stock after its share.
                // Example: one warehouse with stock 3 and lock 5 gets share 5, capped to 3;
                // leftStock is 2 but no warehouse is chosen, so only 3 is placed.
                int supplyWarehouse = 0;
                int maxRemainStock = 0;
                warehouses.ForEach(element => {
                    int warehouseId = element.GetData("warehouse_id", 0);
                    int stock = args.specStock[specId][warehouseId];

                    if (stock < 0)
                        stock = 0;

                    int shareNum = 0;
                    if (stock != 0){
                        // totalStock is positive here because this stock is positive, so the
                        // division is defined.
                        shareNum = (int)Math.Floor((double)stock / totalStock * lockNum);
                        // A share can exceed stock only when the lock number exceeds total stock;
                        // such a warehouse is capped and never becomes the remainder target.
                        if (shareNum > stock)
                        {
                            shareNum = stock;
                        }
                        else if (stock - shareNum > maxRemainStock)
                        {
                            maxRemainStock = stock - shareNum;
                            supplyWarehouse = warehouseId;
                        }
                        leftStock = leftStock - shareNum;
                    }                    
                    // Rows with zero or negative stock get a share of 0 written.
                    element.Q("#num_tmp_out").Q("#num_temp").SetValue(shareNum);
                });
                if (leftStock != 0 && supplyWarehouse != 0)
                {
                    Element supplyElE = selectRows.Q(string.Format(":root > tr[data-spec_id={0}][data-warehouse_id={1}][data-defect={2}]", specId, supplyWarehouse, defect)); ;
                    int supplyNum = supplyElE.Q("#num_tmp_out").Q("#num_temp").GetValue().ToInteger() + leftStock;

                    supplyElE.Q("#num_tmp_out").Q("#num_temp").SetValue(supplyNum);
                }
            }
        }

        /// <summary>
        /// Mode 2 queries wms.StockSpec.query for the mode-2 warehouse with defect false, under
        /// DB.Protect(true, 300000). The other modes query specs by the selected warehouse ids and
        /// clear the stock detail list of the previous results.
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            if (Q("#select_mode").GetValue().ToInteger() == 2)
            {
                // Query parameters come from inputs under .flat_bar that carry the qp attribute.
                Dictionary<string, object> qParams = this.ToQueryParam(".flat_bar", "[qp]");
                qParams["defect"] = false;
                qParams["warehouse_id"] = Q("#warehouse_id_mode2").Value;
                using (DB.Protect(true, 300000))
                {
                    Q("#goods_list_mode2").DbPageBind("wms.StockSpec.query", qParams);
                }
            }
            else
            {
                Dictionary<string, object> qParams = this.ToQueryParam(".flat_bar", "[qp]");
                // warehouse_ids is sent only when the selector has a value, while warehouse_id is
                // always 0 in these modes.
                if (Q("#warehouse_id").Value != null)
                {
                    qParams["warehouse_ids"] = new List<int>((int[])Q("#warehouse_id").Value);
                }
                qParams["warehouse_id"] = 0;
                Q("#goods_list").DbPageBind("sales.TradeQuery.querySpecByWarehouseIds", qParams);
                Q("#spec_stock_detail").ListViewClear();
            }
        }

        /// <summary>
        /// Opens the Excel column import for up to 100 merchant codes of at most 39 characters
        /// each, then searches by that list in the current mode.
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // This local args hides the window's args field inside this method.
            ExcelColumnImportParams args = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 100
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args, null) == IDOK)
            {
                // usePageParam decides whether the bar's other conditions are sent along with the
                // code list or the list is sent alone.
                Dictionary<string, object> qParams = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                qParams["no_list"] = args.ColumnData;
                // Over 100 codes returns before any query runs, so the result list keeps its
                // previous contents.
                if(args.ColumnData.Length > 100)
                {
                    Alert("最多录入条数，不得多于100条");
                    return;
                }
                if (Q("#select_mode").GetValue().ToInteger() == 2)
                {
                    qParams["warehouse_id"] = Q("#warehouse_id_mode2").Value;
                    // no_list_type is set only for the mode-2 query.
                    qParams["no_list_type"] = "spec_no";
                    Q("#goods_list_mode2").DbPageBind("wms.StockSpec.query", qParams);
                }
                else
                {
                    if (Q("#warehouse_id").Value != null)
                    {
                        qParams["warehouse_ids"] = new List<int>((int[])Q("#warehouse_id").Value);
                    }
                    qParams["warehouse_id"] = 0;
                    Q("#goods_list").DbPageBind("sales.TradeQuery.querySpecByWarehouseIds", qParams);
                }
            }
        }

        /// <summary>
        /// Any change in the warehouse multi-select reruns the search.
        /// </summary>
        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e)
        {
            OnClickSearch();
        }

        /// <summary>
        /// Only the active mode's result list is cleared.
        /// </summary>
        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (Q("#select_mode").GetValue().ToInteger() == 2)
            {
                Q("#spec_select_list_mode2").ListViewClear();
            }
            else
            {
                Q("#spec_select_list").ListViewClear();
            }
        }

        /// <summary>
        /// Deletes every checked row in the active mode's result list; double-clicking a mode 0 or
        /// 1 result row deletes it too.
        /// </summary>
        [Click("#btn_delete")]
        [Command("#mnu_del_temp")]
        [DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            if (Q("#select_mode").GetValue().ToInteger() == 2)
            {
                if (!Exists("#spec_select_list_mode2 > tr:checked"))
                {
                    Alert("请选择要删除的记录");
                    return;
                }

                Q("#spec_select_list_mode2").A(":root>tr:checked").ForEach(e =>
                {
                    e.Destroy();
                });
            }
            else
            {
                if (!Exists("#spec_select_list > tr:checked"))
                {
                    Alert("请选择要删除的记录");
                    return;
                }

                Q("#spec_select_list").A(":root>tr:checked").ForEach(e =>
                {
                    e.Destroy();
                });
            }                        
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if(Q("#select_mode").GetValue().ToInteger() == 2)
            {
                mode2Save();
            }
            else
            {
                mode1Save();
            }
        }

        /// <summary>
        /// Checks each result row's goods_num with TradeUtils.checkGoodsNum and, only if all pass,
        /// stores four parallel lists in args (the same index means the same row) and ends with 1.
        /// An empty list is accepted only when args.allowEmptySelect is set.
        /// </summary>
        void mode1Save()
        {
            int count = Q("#spec_select_list").RowCount();
            if (!args.allowEmptySelect && count == 0)
            {
                Alert("请选择货品");
                return;
            }
            List<int> specIds = new List<int>();
            List<bool> defects = new List<bool>();
            List<decimal> numArr = new List<decimal>();
            List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();

            string checkMsg = string.Empty;
            // After the first failing row sets checkMsg, later rows return early, so only that
            // message is shown and args stay unchanged.
            ForEach(element =>
            {
                if (!string.IsNullOrEmpty(checkMsg))
                {
                    return;
                }
                decimal num = element.Field("goods_num").DecimalValue;
                string msg = TradeUtils.checkGoodsNum(gblIntCheck, num);
                if (!string.IsNullOrEmpty(msg))
                {
                    checkMsg = msg;
                    return;
                }
                specIds.Add(element.GetData("spec_id", 0));
                // Any nonzero defect data becomes true.
                defects.Add(element.GetData("defect", 0) == 0 ? false : true);
                numArr.Add(num);
                details.Add(new Dictionary<string, object>
                {
                    { "spec_id",  element.GetData("spec_id", 0)},
                    { "warehouse_id", element.GetData("warehouse_id", 0)}
                });
            }, "#spec_select_list>tr:not(.header)");
            if (!string.IsNullOrEmpty(checkMsg))
            {
                Alert(checkMsg);
                return;
            }
            args.SpecIds = specIds;
            args.Defects = defects;
            args.Numbers = numArr;
            args.Details = details;
            EndDialog(1);
        }

        /// <summary>
        /// Works like mode1Save on the mode-2 list, except every detail's warehouse_id is the
        /// mode-2 selector's current value rather than the row's own data.
        /// </summary>
        void mode2Save()
        {
            int count = Q("#spec_select_list_mode2").RowCount();
            if (!args.allowEmptySelect && count == 0)
            {
                Alert("请选择货品");
                return;
            }
            List<int> specIds = new List<int>();
            List<bool> defects = new List<bool>();
            List<decimal> numArr = new List<decimal>();
            List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();

            string checkMsg = string.Empty;
            ForEach(element =>
            {
                if (!string.IsNullOrEmpty(checkMsg))
                {
                    return;
                }
                decimal num = element.Field("goods_num").DecimalValue;
                string msg = TradeUtils.checkGoodsNum(gblIntCheck, num);
                if (!string.IsNullOrEmpty(msg))
                {
                    checkMsg = msg;
                    return;
                }
                specIds.Add(element.GetData("spec_id", 0));
                defects.Add(element.GetData("defect", 0) == 0 ? false : true);
                numArr.Add(num);
                details.Add(new Dictionary<string, object>
                {
                    { "spec_id",  element.GetData("spec_id", 0)},
                    { "warehouse_id", Q("#warehouse_id_mode2").Value}
                });
            }, "#spec_select_list_mode2>tr:not(.header)");
            if (!string.IsNullOrEmpty(checkMsg))
            {
                Alert(checkMsg);
                return;
            }
            args.SpecIds = specIds;
            args.Defects = defects;
            args.Numbers = numArr;
            args.Details = details;
            EndDialog(1);
        }
    }
}
