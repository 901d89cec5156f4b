/*
 * Lets a user build a list of stock counts per goods spec, position, batch and expiry in a chosen
 * warehouse and zone, then submit them in one call to wms.StockPd.makeBatchQcMoveOrder. Rows come
 * from the spec picker, from scanned barcodes or from an import. All three paths pass through
 * checkRows, which skips rows that carry an error message and rows that match an existing line.
 * Settings read in OnLoad decide whether expiry is derived from production date, whether
 * production date can be edited, and whether batch, expiry or both are required at save.
 * CalcGoodsTotal keeps #goods_count equal to the sum of new_num after each list change.
 */
using System;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Concurrent;


namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_batch_position_check.html", Title = "批量货位清点", 
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    class StockBatchPositionCheckWindow : BaseWindow<object>
    {
        /// <summary>
        /// The pd_qc_date_type setting: 1 derives expire_date from production date plus validity
        /// days, and 0 keeps production_date disabled in the rows.
        /// </summary>
        protected int type;
        /// <summary>
        /// The stock_pd_check_batch_expire setting; only the value 1 turns on the batch and expiry
        /// checks in OnSave.
        /// </summary>
        protected int isOpenCheckBatchAndExpire;
        /// <summary>
        /// Chooses which check applies when checks are on: 0 for batch, 1 for expiry, 2 for both.
        /// The default -1 matches none of them.
        /// </summary>
        protected int checkBatchAndExpireType = -1;
        /// <summary>
        /// The expire_production_date_type setting; 1 adds one extra day to the derived expiry
        /// date.
        /// </summary>
        protected int expireProductionDateType;
        private int warehouseId;
        private int zoneId;
        /// <summary>
        /// Position picked in the toolbar; 0 means none, and AddSpec then sends no position_id.
        /// </summary>
        private int positionId;
        ErrorListWindow errorWin;

        /// <summary>
        /// UID of the last row field that lost focus; apply-all copies the value of that field.
        /// </summary>
        private uint lastChangeUid = 0;
        /// <summary>
        /// Sound player for scan feedback; each Play call below checks it for null first.
        /// </summary>
        private CommonUtil.WaveOut audio;

        protected override void OnLoad()
        {
            type = DB.Cfg.Get("pd_qc_date_type", 0);
            expireProductionDateType = DB.Cfg.Get("expire_production_date_type", 0);
            audio = ControlUtils.LoadStdWave(this, "sf");
            isOpenCheckBatchAndExpire = DB.Cfg.Get("stock_pd_check_batch_expire", 0);
            checkBatchAndExpireType = DB.Cfg.Get("stock_pd_check_batch_expire_type", -1);
            // Calls the warehouse handler directly so the zone list fills and the zone and
            // position state match the initial warehouse.
            OnWarehouseChange(Q("[qp=warehouse_id]"));

            // Attaches the same query name that checkRows passes as refSQL when it binds new rows.
            Q("#goods_list").Xcall("attach", "wms.StockSpec.getDetailBySpecAdapter");
        }

        protected override void OnUnload()
        {
            // Closes a still-open import error window so it does not outlive this one.
            if (errorWin != null)
                errorWin.EndDialog(2);
        }

        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange(Element e)
        {
            this.warehouseId = e.IntegerValue;
            // Rebinds the zone dropdown for the new warehouse, then reads its value and runs the
            // zone handler so the toolbar position is cleared as well.
            this.Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", this.warehouseId);
            this.zoneId = this.Q("[qp=zone_id]").IntegerValue;
            OnZoneChange(this.Q("[qp=zone_id]"));
        }

        [SelectChanged("[qp=zone_id]")]
        void OnZoneChange(Element e)
        {
            this.zoneId = this.Q("[qp=zone_id]").IntegerValue;
            // The toolbar position is picked within the current zone (see OnClickPositionSelect),
            // so changing the zone clears both the text and the id.
            Q("#position_no").SetValue(string.Empty);
            positionId = 0;
        }

        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            var tr = e.SelectParent("tr");
            // Text that is not a date leaves the row as it is.
            DateTime pd;
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out pd))
            {
                return;
            }
            // Only in mode 1 is expiry derived. With validity_days 30, expiry is the production
            // date plus 30 days, or plus 31 when expireProductionDateType is 1.
            if (type == 1)
            {
                var validityDays = tr.Q("td[field='validity_days']").IntegerValue;
                // Zero validity days gives nothing to derive, so the row keeps its current
                // expire_date.
                if (validityDays == 0)
                {
                    return;
                }
                var expireDate = pd.Add(TimeSpan.FromDays(validityDays));
                if (expireProductionDateType == 1)
                {
                    expireDate = expireDate.Add(TimeSpan.FromDays(1));
                }
                tr.Q("[field='expire_date']").SetValue(expireDate);
            }
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            // The picker below is locked to the toolbar zone, so a zone has to be chosen first.
            if (this.zoneId == 0)
            {
                Alert("请选择货区");
                return;
            }
            PositionSelectParams ps = new PositionSelectParams { WarehouseId = this.warehouseId, LockZoneId = true, ZoneId = this.zoneId };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, ps) == IDOK)
            {
                Q("#position_no").SetValue(ps.PositionNO);
                positionId = ps.PositionId;
            }
        }

        [DblClickTR("#goods_list")]
        [Click("#btn_del")]
        void OnClickDelete()
        {
            var parent = this.Q("#goods_list ");
            // Only the first checked row decides whether anything is selected; the later call
            // removes every checked data row.
            var target = parent.Q("tr:checked");
            if (target == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?")) return;
            Q("#goods_list").A(":root>tr:not(.header):checked").ForEach(o => o.Destroy(false));
            // Redraws the list and calls its fix_seq script after the removal, then recalculates
            // the total.
            parent.Update(true).Xcall("fix_seq");
            this.CalcGoodsTotal();
        }

        #region 选择货品
        [Click("#btn_add")]
        void OnBtnAdd()
        {
            // Warehouse 0 means none is selected, and the spec picker is scoped by warehouse.
            if (this.warehouseId == 0)
            {
                Alert("请选择仓库！");
                return;
            }
            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams
            {
                Multiple = true,
                WarehouseId = this.warehouseId
            };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) != IDOK) return;
            List<int> specIds = param.SpecIds;
            AddSpec(specIds);
            RefreshProductionDateDisabled();
        }

        private void AddSpec(List<int> specIds)
        {
            // Sends the toolbar filters, plus position_id when a toolbar position is set, so the
            // server returns detail rows for these specs at that position.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            if (positionId != 0)
            {
                param.Add("position_id", positionId);
            }
            RowSet rows = DB.Rows("wms.StockSpec.getDetailBySpecAdapter", specIds, param);

            checkRows(rows);
        }

        /// <summary>
        /// Appends one row per result that has no error message and no matching line. A matching
        /// result is dropped, not merged, so its quantity is not added to the existing line.
        /// </summary>
        private void checkRows(RowSet rows)
        {
            Element elementToSelect = null;
            var tbody = this.Q("#goods_list");
            var goodsTrTemplate = Q("#goods_list_temp > tr");
            Element newTr = null;
            if (rows != null && rows.Count > 0)
            {
                foreach (var row in rows)
                {
                    var isError = row["error_message"].ToString();
                    if (!isError.Equals(string.Empty))
                    {
                        continue;
                    }

                    Element existRow = null;
                    var specId = row["spec_id"].ToInteger();
                    var existTrs =
                        this.A(string.Format(@"#goods_list > tr:not(.header)[data-spec_id={0}]", specId));
                    foreach (var existTr in existTrs)
                    {
                        // A line matches only when the defect flag, position_id and batch_id all
                        // equal the result's values; then expiry decides.
                        if (existTr.Field("defect").BoolValue != row["defect"].ToBool()) continue;

                        if (existTr.GetData("position_id", 0) != row["position_id"].ToInteger()) continue;
                        if (existTr.GetData("batch_id", 0) != row["batch_id"].ToInteger()) continue;


                        // When the result has no expiry, only the first line with the same keys is
                        // considered. It matches if its expiry shows 0000-00-00, and the loop
                        // stops either way.
                        if (row["expire_date"] == null || row["expire_date"].ToString().Length <= 0) //未指定
                        {
                            if (existTr.Field("expire_date").StringValue.Equals("0000-00-00"))
                            {
                                existRow = existTr;
                            }
                            break;
                        }
                        // Compares only the first ten characters, the yyyy-MM-dd part, so a time
                        // part on either side does not prevent a match.
                        var checkDate = row["expire_date"].ToString().Substring(0, 10);
                        var tableDate = existTr.Field("expire_date").StringValue.Substring(0, 10);
                        if (checkDate.Equals(tableDate))
                        {
                            existRow = existTr;
                            break;
                        }
                    }

                    if (existRow == null)
                    {
                        // Each new line is a clone of the hidden template row, bound to the
                        // result's fields.
                        newTr = goodsTrTemplate.Clone();
                        newTr.AppendTo(tbody).Bind(row, recIdKey: string.Empty, refSQL: "wms.StockSpec.getDetailBySpecAdapter");
                    }
                }
            }

            // newTr is the last row appended in this call. When every result was skipped it is
            // null and the current selection stays.
            elementToSelect = newTr;
            this.SelectTableRow(newTr);
            if (elementToSelect != null)
            {
                tbody.UnselectAll();
                elementToSelect.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
            }
            CalcGoodsTotal();
            RefreshProductionDateDisabled();
        }

        private void RefreshProductionDateDisabled()
        {
            //保质期方式
            if (type == 0)
            {
                // In mode 0 production date does not drive expiry, so it is disabled in every live
                // data row, including rows just added.
                ForEach(element =>
                {
                    element.Field("production_date").SetState(ElementState.STATE_DISABLED,
                        ElementState.STATE_NONE);
                }, "#goods_list > tr:not([deleted]):not(.header)");
            }
        }

        /// <summary>
        /// Clears the checked state across the row's table, then checks this row alone and scrolls
        /// to it. A null row does nothing.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null) return;
            Element tbody = tr.SelectParent("table");
            tbody.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
        }


        [MouseClick("[field=spec_no]")]
        void OnSelectGoods(Element e, MouseArguments evt)
        {
            // Only a click on the cell's icon opens the picker; plain clicks leave the cell for
            // editing.
            if (!evt.IsOnIcon)
            {
                return;
            }

            GoodsSpecSelectParams result = new GoodsSpecSelectParams();
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, result) != IDOK) return;
            var parent = e.SelectParent("tr");

            // Replaces the spec in place and marks the row changed; its position, batch, dates and
            // counts stay as they were.
            parent.SetData("spec_id", result.SpecInfo.SpecId).SetAttr("changed", string.Empty);
            parent.Field("spec_no").Text = result.SpecInfo.SpecNO;
            parent.Field("goods_no").Text = result.SpecInfo.GoodsNO;
            parent.Field("goods_name").Text = result.SpecInfo.GoodsName;
            parent.Field("spec_name").Text = result.SpecInfo.SpecName;
            parent.Field("spec_code").Text = result.SpecInfo.SpecCode;
            parent.Field("barcode").Text = result.SpecInfo.Barcode;
            parent.Field("validity_days").Text = result.SpecInfo.ValidityDays.ToString();
        }

        [MouseClick("[field=position_no]")]
        void OnSelectPosition(Element e)
        {
            var parent = e.SelectParent("tr");
            if (parent == null) return;
            // Unlike the toolbar picker, this one is not locked to the zone, so a row may use any
            // position in the warehouse.
            PositionSelectParams param = new PositionSelectParams { WarehouseId = warehouseId };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == IDOK)
            {
                parent.SetData("position_id", param.PositionId);
                parent.Field("position_no").SetValue(param.PositionNO);
            }
        }


        [MouseClick("[field=batch_no]")]
        protected void OnSelectBatch(Element e)
        {
            var parent = e.SelectParent("tr");
            if (parent == null) return;
            var specNo = parent.Field("spec_no").StringValue;
            // The batch picker is filtered by the row's spec number and defect flag.
            var defect = parent.Field("defect").BoolValue;
            StockBatchSelectParams param = new StockBatchSelectParams
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNo,
                Defect = defect
            };
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
            {
                parent.SetData("batch_id", param.BatchId);
                parent.Field("batch_no").SetValue(param.BatchNO);
                // The batch's position replaces the row's position only when the picker returns
                // both an id and a number.
                if (param.PositionId != 0 && param.PositionNo != null)
                {
                    parent.SetData("position_id", param.PositionId);
                    parent.Field("position_no").SetValue(param.PositionNo);
                }
            }
        }

        [LostFocus("#goods_list > tr [field]")]
        protected void OnLostFocus(Element el)
        {
            // Records which field was left last; it stays set until another field loses focus.
            lastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            Element changed = Element.ElementByUID(Hwnd(true), lastChangeUid);
            // If no element is found for the stored UID, or it has no field attribute, nothing is
            // applied.
            if (changed == null) return;

            var field = changed.Attr("field");
            if (field == null) return;
            var selector = "#goods_list>tr:not([deleted]):not(.header)";
            // Copies the value into the same field of every data row that is not deleted.
            ForEach(o => o.SetValue(changed.Value), string.Format("{0} [field={1}]", selector, field));

            // For new_num the value is read again as a decimal and written to each row's new_num,
            // and the total is recalculated. Other fields do not change the total.
            if (field == "new_num")
            {
                var val = changed.SelectParent("tr").Field("new_num").DecimalValue;
                ForEach(e => e.Field("new_num").SetValue(val), selector);
                CalcGoodsTotal();
            }
        }
        #endregion

        #region 商品列表操作
        [Command("#menu_copy")]
        protected void OnMenuCopy(Element e)
        {
            // Only the first checked row is copied, and the copy goes directly below it.
            var sel = this.Q("#goods_list>tr:checked");
            if (sel == null)
            {
                Alert("请选择复制的货品");
                return;
            }
            var newtr = sel.Clone();
            Q("#goods_list").Insert(newtr, sel.Index + 1);
            // The copy starts with zero stock and new counts so it adds nothing to the total.
            // Defect comes from the source row's data attribute, and both dates are copied as
            // text.
            newtr.Field("stock_num").SetValue(ModelUtils.ToGoodsNum(0));
            newtr.Field("new_num").SetValue(ModelUtils.ToGoodsNum(0));
            newtr.Field("defect").SetValue(sel.GetData("defect", 0));
            newtr.Field("expire_date").SetValue(sel.Field("expire_date").StringValue);
            newtr.Field("production_date").SetValue(sel.Field("production_date").StringValue);

            // Keeps the copy consistent with RefreshProductionDateDisabled in mode 0.
            if (type == 0)
            {
                newtr.Field("production_date").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
            }
        }
        #endregion

        #region 保存
        [Click("#save")]
        void OnSave(Element e)
        {
            var tbody = Q("#goods_list");
            List<object> newData = new List<object>();
            if (tbody.RowCount() < 1)
            {
                Alert("清点信息为空！");
                return;
            }
            foreach (Element tr in tbody.Rows())
            {
                // Collects the fields sent to the server for each row, including data attributes
                // such as spec_id, batch_id and position_id.
                Dictionary<string, object> data = tr.Fields(true, "spec_id", "defect", "batch_id", "expire_date", "new_num", "position_id");
                string newNum = data["new_num"].ToString();
                int specId = data["spec_id"].ToInteger();
                int thisPositionId = data["position_id"].ToInteger();

                // A row with neither a quantity nor a spec is treated as blank and skipped without
                // a message.
                if (string.IsNullOrEmpty(newNum) && specId == 0)
                {
                    continue;
                }

                // The first row that fails a check is checked and scrolled into view, and nothing
                // is saved.
                if (string.IsNullOrEmpty(newNum))
                {
                    Alert("请填写数量");
                    tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                    return;
                }
                if (specId == 0)
                {
                    Alert("请指定货品");
                    tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                    return;
                }
                if (thisPositionId == 0)
                {
                    Alert("请指定货位");
                    tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                    return;
                }

                // 0000-00-00 is the list's empty expiry value, so it fails the expiry checks in
                // the same way as a missing key.
                if (isOpenCheckBatchAndExpire == 1)
                {
                    if (checkBatchAndExpireType == 0)
                    {
                        if (!data.ContainsKey("batch_id") || data["batch_id"].ToInteger() == 0)
                        {
                            Alert("批次不能为空");
                            tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                            return;
                        }
                    }

                    if (checkBatchAndExpireType == 1)
                    {
                        if (!data.ContainsKey("expire_date") || data["expire_date"].ToString() == "0000-00-00")
                        {
                            Alert("有效期不能为空");
                            tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                            return;
                        }
                    }

                    if (checkBatchAndExpireType == 2)
                    {
                        if (!data.ContainsKey("batch_id") || data["batch_id"].ToInteger() == 0
                            || !data.ContainsKey("expire_date") || data["expire_date"].ToString() == "0000-00-00")
                        {
                            Alert("批次、有效期不能为空");
                            tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                            return;
                        }
                    }

                }

                newData.Add(data);
            }

            // The toolbar values (warehouse, zone, remark and the rest) go as the order header
            // next to the validated rows.
            Dictionary<string, object> oheader = this.ToQueryParam(".flat_bar", "[qp]");
            if (!Confirm("确认清点"))
            {
                return;
            }
            // After the call returns, the list is cleared and the total goes back to zero for the
            // next count.
            DB.Call("wms.StockPd.makeBatchQcMoveOrder", oheader, newData, true);
            Alert("清点完成");
            tbody.ListViewClear();
            this.CalcGoodsTotal();
        }
        #endregion


        #region 重置
        [Click("#btn_reset")]
        void OnReset(Element e)
        {
            // Clears the list and the toolbar position and remark, but keeps the warehouse and
            // zone.
            Q("#goods_list").ListViewClear();
            Q("#position_no").SetValue(string.Empty);
            positionId = 0;
            Q("[qp=remark]").SetValue(string.Empty);
            this.CalcGoodsTotal();
        }
        #endregion

        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // The box is cleared before the lookup so that the next scan starts empty, even when
            // this one fails.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);
            if (barcode == string.Empty)
            {
                if (Q("#use_alert_voice").BoolValue && audio != null) audio.Play("f");
                return;
            }
            // Suites are rejected because each list row counts a single spec.
            GoodsBriefInfo binfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true);
            if (binfo == null)
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                if (Q("#use_alert_voice").BoolValue && audio != null) audio.Play("f");
                return;
            }
            if (binfo.IsSuite)
            {
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                if (Q("#use_alert_voice").BoolValue && audio != null) audio.Play("f");
                return;
            }
            int specId = binfo.TargetId;
            // The barcode's quantity per scan. If TargetNum is 6 and the row shows 4, new_num
            // becomes 10.
            decimal delta = binfo.TargetNum;
            Element currTr = null;
            // Rows match on spec_id only, ignoring batch and position. When several rows match,
            // the user must check exactly one of them.
            List<Element> rows = FindAll(string.Format(@"#goods_list>tr[data-spec_id={0}]", specId));
            if (rows.Count == 1)
                currTr = rows[0];
            else if (rows.Count > 1)
            {
                rows = rows.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (rows.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                    return;
                }
                else if (rows.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                    return;
                }
                currTr = rows[0];
            }
            // With no matching row, AddSpec fetches the spec at the toolbar position, and the new
            // row takes its values from the query result.
            if (currTr == null)
            {
                var ids = new List<int>();
                ids.Add(specId);
                AddSpec(ids);
            }
            else
            {
                Element fieldStockPd = currTr.Field("new_num");
                decimal newVal = fieldStockPd.DecimalValue + delta;
                fieldStockPd.SetValue(ModelUtils.ToGoodsNum(newVal));
                SelectTableRow(currTr);
            }

            // The success sound plays for both an added row and an increased count.
            if (Q("#use_alert_voice").BoolValue && audio != null) audio.Play("s");
            this.CalcGoodsTotal();
        }

        /// <summary>
        /// Sums new_num over the data rows that are not deleted; rows of 3 and 2.5 give 5.5,
        /// formatted as a goods quantity.
        /// </summary>
        private void CalcGoodsTotal()
        {
            var goodsCount = new decimal(0);
            ForEach(element => { goodsCount += element.Field("new_num").DecimalValue; }, "#goods_list > tr:not([deleted]):not(.header)");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }
        /// <summary>
        /// Any edit to a cell that is not read-only updates the total.
        /// </summary>
        [EditValueChanged("#goods_list > tr[edit] > td:not(.readonly)")]
        void OnValueChanged(Element e)
        {
            this.CalcGoodsTotal();
        }

        #region 导入

        [Click("[import_code='qc_goods'] button")]
        void OnImportGoods(Element btn)
        {
            // The import is checked against the current warehouse; a null result ends the handler.
            var rows = Q("[import_code=qc_goods]").importQuery("wms.StockPd.importQc", warehouseId);
            if (rows == null)
            {
                return;
            }

            // Error rows are listed with spec and reason. If the user goes on, checkRows skips
            // them and adds only the valid rows.
            List<Row> errors = new List<Row>();
            foreach (Row row in rows)
            {
                var isError = row["error_message"].ToString();
                if (!isError.Equals(string.Empty))
                {
                    errors.Add(row);
                }
            }

            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList { { "spec_no", "商家编码" }, { "error_message", "失败原因" } },
                    Rows = errors
                });
                if (!Confirm("导入数据存在错误，是否继续导入正确的部分？"))
                {
                    return;
                }
            }
            checkRows(rows);
        }
        #endregion
    }
}
