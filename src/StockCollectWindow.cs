/*
 * Builds or edits a collect order (归集单): a list of goods rows, each moving stock of one spec from
 * a source position to a target position. A positive window argument loads that stored order and
 * locks the warehouse, zone and district filters; any status other than 20 also switches the
 * window to read-only view. Otherwise the window starts from the selected warehouse, and each
 * filter change reloads the dependent dropdowns and clears the list so rows match the filters.
 * Rows come from a search or an imported list of spec codes, and targets come from recommended
 * positions, a per-row picker or a batch picker. Save and submit check every row, then create,
 * batch-create or update the order, and collectId decides which of these runs.
 */
using System;
using System.Collections.Generic;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "stock/stock_collect/stock_collect.html", Title = "归集开单", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1200, Height = 640)]
    class StockCollectWindow : BaseWindow<int>
    {
        /// <summary>
        /// Zero means no warehouse is chosen; spec-code search, quick collect and SaveOrder refuse
        /// to run while it is 0.
        /// </summary>
        private int warehouseId;
        private WaveOut audio;
        // 归集单id
        private int collectId;

        public StockCollectWindow()
        {
        }

        protected override void OnLoad()
        {
            // Ties the goods list to the collect goods query before any bind or paging call below
            // uses it.
            Q("#goods_list").Xcall("attach", "wms.StockCollect.queryCollectGoods");

            // A positive argument is the id of a stored order to edit; zero or a negative value
            // opens a new, empty order.
            if (args > 0)
            {   // 编辑新增的订单
                collectId = args;
                SetTitle("编辑归集单");

                var row = (IDictionary<string, object>)DB.Call("wms.StockCollect.get", collectId);
                warehouseId = (int)row["warehouse_id"];
                Q("#goods_list").DbBind("wms.StockCollect.getDetailAdapter", collectId);

                int zoneId = (int)row["zone_id"];

                Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
                // A stored zone of -1 is sent as 0 when loading districts, the same mapping
                // OnZoneChange uses.
                Q("[qp=supply_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouseId, zoneId == -1 ? 0 : zoneId, 1);

                Q("[field=collect_no]").SetValue(row["collect_no"], true);
                Q("[field=creator_name]").SetValue(row["creator_name"], true);
                Q("[field=warehouse_id]").SetValue(row["warehouse_id"], true);
                Q("[qp=zone_id]").SetValue(zoneId, true);
                Q("[qp=supply_district_id]").SetValue(row["supply_district_id"], true);
                Q("[field=remark]").SetValue(row["remark"], true);
                Q("[field=created]").SetValue(row["created"], true);

                this.ForEach((e) => { e.SetStyleAttr("display", "block"); }, ".div_not_show");
                this.ForEach((e) => { e.SetState(Htmlayout.ElementState.STATE_DISABLED, 0); }, ".div_not_show");

                // The filters stay locked while editing, so a search can't refill the list from
                // another warehouse than the one stored with the order.
                Q("#warehouse_list").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#supply_district_id").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#zone_id").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#div_search").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);

                // Status 20 is the only status that stays editable; any other status retitles the
                // window, sets show_mode and disables the command bars, the rows and the remark.
                int status = (int)row["status"];
                if (status != 20)
                {
                    SetTitle("查看归集单");
                    Q("body").SetAttr("show_mode", "show_view");
                    this.ForEach((e) => { e.SetState(Htmlayout.ElementState.STATE_DISABLED, 0); }, ".cmdbar,#goods_list>tr");
                    Q("#remark").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                }

                // Reset is hidden while editing: it sets collectId to 0, and the next save would
                // then create a new order instead of updating this one.
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
            else
            {
                // A new order reads the warehouse already selected in the dropdown, which sets
                // warehouseId and fills the zone and district lists.
                OnWarehouseChange(Q("#warehouse_list"));
            }

            // The range sub-inputs start hidden; OnSelectChange shows one only when its type
            // select is set to 5.
            Q("#position_count_type_div").SetAttr("hidden", string.Empty);
            Q("#stock_num_type_div").SetAttr("hidden", string.Empty);
            Q("#total_stock_num_type_div").SetAttr("hidden", string.Empty);
        }

        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
        }

        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange(Element e)
        {
            // Warehouse ids come only from this dropdown; the district list is then reloaded with
            // zone 0.
            warehouseId = Q("#warehouse_list").IntegerValue;

            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
            Q("[qp=supply_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouseId, 0, 1);

            // The rows shown belong to the previous warehouse, so the list is cleared.
            Q("#goods_list").ListViewClear();
        }

        [SelectChanged("#zone_id")]
        private void OnZoneChange(Element e)
        {
            int zoneId = Q("#zone_id").IntegerValue;
            // A zone of -1 is passed as 0 to the district query, e.g. choosing -1 loads the same
            // districts as a fresh warehouse change.
            if (zoneId == -1)
            {
                zoneId = 0;
            }
            Q("#supply_district_id").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouseId, zoneId, 1);

            Q("#goods_list").ListViewClear();
        }

        [SelectChanged("#supply_district_id")]
        private void OnSupplyDistrictChange(Element e)
        {
            Q("#goods_list").ListViewClear();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Q("#goods_list").ListViewClear();

            // The query starts from every [qp] field in the filter bar, then gets the values that
            // are set explicitly below.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            qp.Add("warehouse_id", warehouseId);
            int districtId = Q("#supply_district_id").IntegerValue;
            // A district of -1 is left out of the query.
            if (districtId != -1)
            {
                qp.Add("supply_district_id", districtId);
            }
            // The zone is sent only when the zone dropdown has a value.
            if (Q("#zone_id").Value != null)
            {
                qp.Add("zone_id", Q("#zone_id").IntegerValue);
            }
            qp.Add("remark", Q("#remark").StringValue);
            Q("#goods_list").DbPageBind("wms.StockCollect.queryCollectGoods", qp);
        }

        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            this.DoModal<StockColletSettingWindow, object>(null, new object());
        }

        [MouseClick("#btn_search_by_specno")]
        private void OnClickSearchBySpecno(Element e)
        {
            if (warehouseId == 0)
            {
                this.Alert("请选择仓库");
                return;
            }

            // Whether the import also applies the filter bar is remembered in the settings store
            // under stock_collect_query_isUnion.
            bool isUnion = LDB.Cfg.Get("stock_collect_query_isUnion", false);

            ExcelColumnImportParams args = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 40,
                showUnion = true,
                isUnion = isUnion
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) == IDOK)
            {
                var qp = new Dictionary<string, object>();
                // With isUnion the imported codes are combined with the filter bar, zone and
                // remark; without it the query holds only the warehouse, the codes and the
                // district.
                if (args.isUnion)
                {
                    qp = this.ToQueryParam(".flat_bar", "[qp]");
                    if (Q("#zone_id").Value != null)
                    {
                        qp.Add("zone_id", Q("#zone_id").IntegerValue);
                    }
                    qp.Add("remark", Q("#remark").StringValue);
                    LDB.Cfg["stock_collect_query_isUnion"] = args.isUnion;
                }

                // The warehouse is read from the [qp='warehouse_id'] element here, not from
                // warehouseId.
                qp.Add("warehouse_id", Q("[qp='warehouse_id']").Value);
                qp.Add("batch_query_data", args.ColumnData);
                int districtId = Q("#supply_district_id").IntegerValue;
                if (districtId != -1)
                {
                    qp.Add("supply_district_id", districtId);
                }
                Q("#goods_list").DbPageBind("wms.StockCollect.queryCollectGoods", qp);
            }
        }

        [Click("#btn_quick_collect")]
        private void OnClickUseRecommendPosition(Element e)
        {
            if (warehouseId == 0)
            {
                this.Alert("请选择仓库");
                return;
            }

            Element table = Q("#goods_list");
            // Any non-header row means the list is not empty.
            var row = table.Q("tr:not(.header)");
            if (row == null)
            {
                this.Alert("货品列表为空");
                return;
            }

            if (!this.Confirm("确定查找目标货位么?"))
            {
                return;
            }

            this.UseRecommendPosition(e);
        }

        /// <summary>
        /// Collects each distinct (spec_id, defect) pair from the rows and asks the server for
        /// recommended positions for those pairs. It then writes each recommendation into every row
        /// with the same spec and defect, and removes rows whose source position equals the
        /// recommendation.
        /// </summary>
        private void UseRecommendPosition(Element e)
        {
            //快速归集时调用该界面是为了实现功能：当用户继续该功能还能重新使用推荐货位
            var spec_ids = new List<Dictionary<string, object>>();
            foreach (Element el in Q("#goods_list").Rows())
            {
                var specInfo = el.Fields(true, "spec_id", "defect");
                // Rows that repeat a pair already collected skip the reset lines below, so only
                // the first row of each pair has its target cleared here. Example: rows (5,0),
                // (5,0), (7,1) send two pairs.
                if (spec_ids.Count > 0 && spec_ids.Exists(o => o["spec_id"].ToInteger() == specInfo["spec_id"].ToInteger() && o["defect"].ToInteger() == specInfo["defect"].ToInteger()))
                {
                    continue;
                }

                spec_ids.Add(specInfo);
                el.SetData("to_position_id", 0);
                el.Field("to_position_no").SetValue(string.Empty);
            }

            // The source position type comes from the stock_collect_position radio group in the
            // settings window, and defaults to 0.
            int fromPositionType = LDB.Cfg.Get("stock_collect_position", 0);
            var positions = DB.Rows("wms.StockCollect.getRecommendPositions", warehouseId, fromPositionType, spec_ids);
            foreach (var row in positions)
            {
                int spec_id = (int)row["spec_id"];
                bool defect = CommonUtil.ExtensionMethods.ToBool(row["defect"]);
                var positionId = row["position_id"];
                var positionNo = row["position_no"];

                // The selector narrows the rows to this spec; the defect flag is then compared per
                // row.
                Q("#goods_list").ForEach((tr) =>
                {
                    if (tr.GetData("defect", false) == defect)
                    {
                        // A recommendation equal to the row's source position would move stock
                        // nowhere, so that row is only marked for removal.
                        if (positionId.ToInteger() == tr.GetData("from_position_id", 0))
                        {
                            tr.SetAttr("deleted", string.Empty);
                        }
                        else
                        {
                            tr.SetData("to_position_id", positionId);
                            tr.Field("to_position_no").SetValue(positionNo);
                        }
                    }
                }, string.Format("[data-spec_id={0}]", spec_id));

                // Marked rows are removed and renumbered after each recommendation row, not once
                // at the end.
                Q("#goods_list").A(":root > tr[deleted]").ForEach((o) => o.Destroy(false));

                Q("#goods_list").Update().Xcall("fix_seq");
            }
        }

        [SelectChanged("#position_count_type,#total_stock_num_type,#stock_num_type")]
        private void OnSelectChange(Element e)
        {
            // Type 5 is the only value that shows the matching "_div" (e.g. #stock_num_type →
            // #stock_num_type_div). Any other value hides it and resets its last child to 0.
            int curType = e.IntegerValue;
            string curSelectId = e.Attr("id").ToString();
            string divId = curSelectId + "_div";
            if (curType != 5)
            {
                Q("#" + divId).SetAttr("hidden", string.Empty);
                Q("#" + divId + ">:last-child").SetText(0);
            }
            else
            {
                Q("#" + divId).RemoveAttr("hidden");
            }
        }

        [LostFocus("#position_count,#position_count_to,#total_stock_num,#total_stock_num_to,#stock_num,#stock_num_to")]
        private void OnEditValueChange(Element e)
        {
            string inputId = e.Attr("id").ToString();
            var inputEle = Q("#" + inputId);
            // An emptied input is set to 0.
            if (inputEle.StringValue.Equals(string.Empty))
            {
                inputEle.SetText(0);
            }

            bool isErr = false;

            // In range mode (type 5) the lower bound must not exceed the upper bound. The checks
            // run in order, and only the first failing pair is reset. Example: position_count 10
            // and position_count_to 5 reset position_count to 0 and raise an alert.
            if (Q("#position_count_type").IntegerValue == 5 && Q("#position_count").IntegerValue > Q("#position_count_to").IntegerValue)
            {
                Q("#position_count").SetText(0);
                isErr = true;
            }
            else if (Q("#total_stock_num_type").IntegerValue == 5 && Q("#total_stock_num").IntegerValue > Q("#total_stock_num_to").IntegerValue)
            {
                Q("#total_stock_num").SetText(0);
                isErr = true;
            }
            else if (Q("#stock_num_type").IntegerValue == 5 && Q("#stock_num").IntegerValue > Q("#stock_num_to").IntegerValue)
            {
                Q("#stock_num").SetText(0);
                isErr = true;
            }

            if (isErr)
            {
                this.Alert("非法输入");
                return;
            }
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            // Walks up from the button to its cell and row; if either is missing, nothing happens.
            Element field = e.SelectParent("td");
            if (field == null)
            {
                return;
            }

            Element row = field.SelectParent("tr");
            if (row == null)
            {
                return;
            }

            int specId = row.GetData("spec_id", 0);
            int posId = row.GetData("from_position_id", 0);
            var args = new PositionSelectParams
            {
                WarehouseId = this.warehouseId,
                SpecId = specId
            };

            if (this.DoModal<PositionSelectWindow, PositionSelectParams>(null, args) == IDOK)
            {
                // Negative position ids are refused as targets.
                if (args.PositionId < 0)
                {
                    this.Alert("目标货位不支持特殊货位");
                    return;
                }

                // A target equal to the row's source is refused, the same rule SaveOrder checks.
                if (posId == args.PositionId)
                {
                    this.Alert("源货位和目标货位不能相同");
                    return;
                }

                // The position number is shown in the cell, and the id goes into row data, where
                // SaveOrder reads to_position_id.
                field.Q("[field]").SetValue(args.PositionNO);
                row.SetData("to_position_id", args.PositionId);
            }
        }

        [LostFocus("#goods_list > tr [field]")]
        protected void OnLostFocus(Element el)
        {
        }

        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element table = Q("#goods_list");
            // At least one checked row is required; then all checked rows are removed and the
            // sequence is renumbered.
            Element tr = table.Q("tr:checked");
            if (tr == null)
            {
                this.Alert("请选择要删除的记录");
                return;
            }
            if (!this.Confirm("确定从列表中删除?"))
            {
                return;
            }

            table.A(":root > tr:checked").ForEach(e => e.Destroy(false));
            table.Update().Xcall("fix_seq");
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (SaveOrder(false))
            {
                this.Alert("保存成功");
            }
            else
            {
                return;
            }

            // A non-zero argument means an existing order was opened, so the dialog closes with 1.
            // For a new order the filters are locked instead, even after a batch create, where
            // SaveOrder has already reset them.
            if (args != 0)
            {
                this.EndDialog(1);
            }
            else
            {
                Q("#div_search").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#warehouse_list").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#supply_district_id").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#zone_id").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
            }
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (SaveOrder(true))
            {
                this.Alert("提交成功");
            }
            else
            {
                return;
            }

            if (args != 0)
            {
                this.EndDialog(1);
            }
            else
            {
                // After a new order is submitted, the window is cleared for the next one.
                OnClickReset();
            }
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears the disabled state set in OnLoad and after save, empties the list, and sets
            // collectId to 0 so the next save creates a new order.
            Q("#div_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            Q("#warehouse_list").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            Q("#supply_district_id").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            Q("#zone_id").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            this.Q("#goods_list").ListViewClear();
            collectId = 0;
        }

        /// <summary>
        /// Returns false when no warehouse is set, when the error list is not confirmed, when the
        /// batch-count confirm is declined, or when the database call throws DbException. isSubmit
        /// is sent to the server as 1, or 0 for a plain save.
        /// </summary>
        private bool SaveOrder(bool isSubmit)
        {
            if (warehouseId == 0)
            {
                this.Alert("请指定仓库");
                return false;
            }

            var head = Q("#basic_info").Fields(false, "collect_no", "warehouse_id", "zone_id", "supply_district_id", "remark");
            var detailTable = Q("#goods_list");
            var details = detailTable.Fields("tr:not(.header)", "rec_id", "spec_id", "from_position_id", "to_position_id", "spec_no", "defect", "position_count", "total_stock_num", "recommend_down_num", "to_position_no");
            // A second field set carries goods_name for the error messages, since the details sent
            // to the server don't include it.
            var errSources = detailTable.Fields("tr:not(.header)", "rec_id", "goods_name", "from_position_id", "to_position_id");

            var errList = new List<Row>();
            foreach (var item in errSources)
            {
                string errStr = string.Empty;
                // A row with no target, or a target of "0", has no target position; otherwise a
                // target equal to its source is reported.
                if (!item.ContainsKey("to_position_id") || "0".Equals(Convert.ToString(item["to_position_id"])))
                {
                    errStr = "目标货位不存在";
                }
                else if (item["from_position_id"].Equals(item["to_position_id"]))
                {
                    errStr = "源货位和目标货位不能相同";
                }

                if (errStr != string.Empty)
                {
                    errList.Add(new Row(new string[] { "goods_name", "error" }, new object[] { item["goods_name"].ToString(), errStr }));
                }
            }

            if (errList.Count > 0)
            {
                var dialogResult = this.DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams
                {
                    Title = "列表",
                    Buttons = new TupleList { { "stock_collect_btn_break", "返回" } },
                    Click = new Action<Window, string>((self, btn) =>
                    {
                        self.EndDialog(7);
                    }),
                    Head = new TupleList { { "goods_name", "货品名称" }, { "error", "错误原因" } },
                    Rows = errList
                });
                // Saving goes on only if the error dialog returns IDOK; its only button ends it
                // with 7.
                if (dialogResult != IDOK)
                {
                    return false;
                }
            }

            try
            {
                if (collectId == 0)
                {
                    // The split mode defaults to -1 (no split), and its size is read from the key
                    // with the mode appended, e.g. mode 1 reads stock_collect_batch_create1. The
                    // settings window writes both keys.
                    var createType = LDB.Cfg.Get("stock_collect_batch_create", -1);
                    var size = LDB.Cfg.Get("stock_collect_batch_create" + createType, 0);
                    var count = 0;
                    if (createType != -1 && size > 0)
                    {
                        //根据归集单个数设置计算需要拆分的订单数
                        count = CalcOrderCount(details, createType, size);

                        if (!this.Confirm("本次将生成归集单" + count + "个，是否继续？"))
                        {
                            return false;
                        }
                    }

                    // A count of 0 (no split, an unknown mode or no rows) makes a single create,
                    // whose returned id becomes collectId so later saves update it. A batch create
                    // leaves collectId at 0 and resets the window.
                    if (count != 0)
                    {
                        DB.Call("wms.StockCollect.batchCreate", head, details, isSubmit ? 1 : 0, createType, size, string.Empty);
                        this.OnClickReset();
                    }
                    else
                    {
                        this.collectId = (int)DB.Call("wms.StockCollect.create", head, details, isSubmit ? 1 : 0, string.Empty);
                    }
                }
                else
                {
                    // The update sends the order id inside the head fields as rec_id.
                    head["rec_id"] = this.collectId;
                    DB.Call("wms.StockCollect.update", head, details, isSubmit ? 1 : 0);
                }
            }
            catch (DbException ex)
            {
                // Only DbException is caught and shown; other exceptions propagate to the caller.
                ShowException(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the rows into groups of at most size and rounds up. Mode 0 counts rows, mode 1
        /// distinct target positions (a missing target counts as 0), mode 2 distinct spec ids, and
        /// any other mode returns 0. Example: 23 rows, mode 0, size 10 → (23+9)/10 = 3.
        /// </summary>
        private int CalcOrderCount(List<Dictionary<string, object>> detailsList, int createType, int size)
        {
            int count = 0;
            if (createType == 0)
            {
                count = (detailsList.Count + size - 1) / size;
            }
            else if (createType == 1)
            {
                var positionIdSet = new HashSet<int>();
                detailsList.ForEach(o =>
                {
                    int position_id = o.GetValue("to_position_id", 0).ToInteger();
                    positionIdSet.Add(position_id);
                });
                count = (positionIdSet.Count + size - 1) / size;
            }
            else if (createType == 2)
            {
                var specIdSet = new HashSet<int>();
                detailsList.ForEach(o =>
                {
                    var spec_id = o.GetValue("spec_id", 0).ToInteger();
                    specIdSet.Add(spec_id);
                });
                count = (specIdSet.Count + size - 1) / size;
            }

            return count;
        }

        [Command("#mnu_batch_select_position")]
        protected void OnClickPositionSelect()
        {
            // The picker is opened locked to the zone currently chosen in the filter.
            int zoneId = Q("[qp=zone_id]").IntegerValue;
            var args = new PositionSelectParams
            {
                WarehouseId = warehouseId,
                ZoneId = zoneId,
                LockZoneId = true
            };

            if (this.DoModal<PositionSelectWindow, PositionSelectParams>(null, args) == IDOK)
            {
                if (args.PositionId < 0)
                {
                    this.Alert("目标货位不支持特殊货位");
                    return;
                }

                // The chosen position is applied to each checked data row. Rows whose source
                // already is that position are marked for removal rather than given a target.
                this.ForEach(element => {
                    if (args.PositionId == element.GetData("from_position_id", 0))
                    {
                        element.SetAttr("deleted", string.Empty);
                    }
                    else
                    {
                        element.SetData("to_position_id", args.PositionId);
                        element.Field("to_position_no").SetValue(args.PositionNO);
                    }
                }, "#goods_list>tr:checked:not(.header)");
            }

            // Removal and renumbering also run when the picker is cancelled or refused.
            Q("#goods_list").A(":root > tr[deleted]").ForEach((o) => o.Destroy(false));
            Q("#goods_list").Update().Xcall("fix_seq");
        }
    }
}
