/*
 * Builds and submits stock pre-supply orders in a window with two lists. The upper list
 * (#supply_pre_goods_list) is queried with the warehouse, pick zone and supply filters. Its rows
 * are copied into the lower editable list (#select_goods_list) by double-click or menu, or rows
 * are added from a spec picker dialog. The optional args and three configuration values read at
 * construction decide which server adapters, queries and procedures are used. In each lower row,
 * num and aux_unit_num are kept consistent through unit_ratio, and every change to the lower list
 * ends with UpdateGoodsCount refreshing the total. Save sends the rows to a save procedure; the
 * move action creates a move order, opens the move window on it, and deletes the order unless that
 * window returns IDOK.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_supply/supply_pre_edit.html", Title = "预补开单", 
        Style = Style.WS_SYSMENU, Width = 1200, Height = 640)]
    class StockSupplyPreEditWindow : BaseWindow<StockSupplyPreEditParams>
    {
        /// <summary>
        /// UID of the last selection-list cell that lost focus. OnApply resolves it back to an
        /// element to learn which field and value to copy, and returns early when no element is
        /// found for it.
        /// </summary>
        uint lastChangeUid = 0;

        /// <summary>
        /// Read once when the window is created. When true and batch mode is off, the upper list,
        /// the search and the new-row lookups use the by-zone adapters.
        /// </summary>
        bool supplyGoodsByZone = DB.Cfg.Get("sales_stock_supply_goods_by_zone", false);//补货单货品按备货区显示
        /// <summary>
        /// Only the value 2 keeps the show-sales-demand option visible. Any other value hides it at
        /// the end of OnLoad.
        /// </summary>
        int preSupplyGoodsNumFormula = DB.Cfg.Get("check_pre_supply_goods_num_formula", 0);//预补货显示公式，1 备货库存 - 订单占有数 
        /// <summary>
        /// Batch mode is checked before zone mode everywhere both appear. It switches adapters and
        /// adds batch_id and expire_date to the row matching key in OnClickAdd.
        /// </summary>
        bool stockoutBatchOpen = DB.Cfg.Get("stockout_open_batch", false);//开启批次出库
        protected override void OnLoad()
        {
            // In pre-package mode only the upper list is attached, to the by-zone query. No
            // selection-list adapter is attached, and the batch columns are not hidden.
            if (args != null && args.isPrePackage)
            {
                Q("#supply_pre_goods_list").Xcall("attach", "wms.StockShelve.supplyPreGoodsQueryByZone");
            }
            else
            {
                if (stockoutBatchOpen)
                {
                    Q("#supply_pre_goods_list").Xcall("attach", "wms.StockShelve.supplyPreGoodsQueryForBatchId"); //指定批次设置预补货列表
                    Q("#select_goods_list").Xcall("attach", "wms.StockShelve.getSpecForNewTaskAdapterForBatchId");
                }
                else
                {
                    if (supplyGoodsByZone)
                    {
                        Q("#supply_pre_goods_list").Xcall("attach", "wms.StockShelve.supplyPreGoodsQueryByZone");
                    }
                    else
                    {
                        Q("#supply_pre_goods_list").Xcall("attach", "wms.StockShelve.supplyPreGoodsQuery");
                    }
                    Q("#select_goods_list").Xcall("attach", "wms.StockShelve.getSpecForNewTaskAdapter");

                    // Outside batch mode the batch switch and the batch and expiry date columns
                    // are hidden, since rows carry no batch here.
                    Q("#stockout_open_batch").SetStyleAttr("display", "none");
                    Q("#stockout_batch").SetStyleAttr("display", "none");
                    Q("#stockout_expire_date").SetStyleAttr("display", "none");
                }
            }

            // With args, the warehouse and pick zone come from the caller. Each dependent list is
            // bound with those ids before its own value is set, so the preset value can exist in
            // the list.
            if (args != null)
            {
                Int32 warehouseId = args.warehouseId;
                Int32 toZoneId = args.toZoneId;
                //设置仓库
                Q("#warehouse_id").SetValue(warehouseId, true);
                //设置去向库区
                Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (Int32)WarehouseZoneType.PICK);
                Q("#to_zone_id").SetValue(toZoneId, true);
                //去向货位
                Q("[qp=to_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouseId, toZoneId, (Int32)DistrictType.Stocking);
                //设置取货库区
                Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (Int32)WarehouseZoneType.SUPPLY);

                // Each preset pair becomes a selection row through addSpec. A spec id already in
                // the list adds to that row's num instead of creating a second row.
                foreach (var item in args.specNum)
                {
                    addSpec(warehouseId, toZoneId, item);
                }

                // Recomputed once after all preset rows are in, rather than per addSpec call.
                UpdateGoodsCount();

                this.Maximize();
            }
            else
            {
                //仓库
                Int32 warehouseId = LDB.Cfg.Get("stock_supply_pre_edit_warehouse_id", 0);
                // Without args, the filters come from locally stored settings, each defaulting to
                // 0 when nothing was stored.
                Q("#warehouse_id").SetValue(warehouseId, true);

                //去向库区
                Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (Int32)WarehouseZoneType.PICK);
                // The pick zone list was bound for the restored warehouse just above, so the
                // stored zone id can be matched in it.
                Int32 toZoneId = LDB.Cfg.Get("stock_supply_pre_edit_to_zone_id", 0);
                Q("#to_zone_id").SetValue(toZoneId, true);

                //去向货位
                Q("[qp=to_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouseId, toZoneId, (Int32)DistrictType.Stocking);
                // The district list is bound with the restored zone before the stored district is
                // set, for the same reason.
                Int32 districtId = LDB.Cfg.Get("stock_supply_pre_edit_to_district_id", 0);
                Q("#to_district_id").SetValue(districtId, true);

                //取货库区
                Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (Int32)WarehouseZoneType.SUPPLY);
                Int32 fromZoneId = LDB.Cfg.Get("stock_supply_pre_edit_from_zone_id", 0);
                Q("#from_zone_id").SetValue(fromZoneId, true);
                // The supply district list is bound to the restored supply zone, but no stored
                // district value is applied to it.
                Q("[qp=supply_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouseId, fromZoneId, (Int32)DistrictType.Stocking);

                // Restores the show-sales-demand switch, which stays visible only when the formula
                // setting is 2.
                Int32 showDemand = LDB.Cfg.Get("is_show_sales_demand", 0);
                Q("[qp=is_show_sales_demand]").SetValue(showDemand, true);
            }
            // Runs on both paths, so the demand option is hidden whenever the formula setting is
            // not 2, regardless of args.
            if (preSupplyGoodsNumFormula != 2)
                Q("#is_show_sales_demand").SetStyleAttr("display", "none");
        }
        /// <summary>
        /// Rebinds both zone lists for the new warehouse, then cascades to the district lists. The
        /// cascade must come after the rebinding because both handlers read the zone controls for
        /// their ids.
        /// </summary>
        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange()
        {
            Int32 warehouse_id = Q("[qp='warehouse_id']").IntegerValue;
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouse_id, (Int32)WarehouseZoneType.PICK);
            Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouse_id, (Int32)WarehouseZoneType.SUPPLY);
            OnToZoneChange();
            OnFromZoneChange();
        }

        /// <summary>
        /// Reloads the stocking districts of the chosen pick zone. It is also called from
        /// OnWarehouseChange after the zone list changes.
        /// </summary>
        [SelectChanged("[qp=to_zone_id]")]
        void OnToZoneChange()
        {
            Int32 warehouse_id = Q("[qp='warehouse_id']").IntegerValue;
            Int32 to_zone_id = Q("[qp='to_zone_id']").IntegerValue;
            Q("[qp=to_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouse_id, to_zone_id, (Int32)DistrictType.Stocking);
        }
        /// <summary>
        /// Reloads the stocking districts of the chosen supply zone and resets the supply district
        /// selection to 0, so a district from the previous zone is not kept.
        /// </summary>
        [SelectChanged("[qp=from_zone_id]")]
        void OnFromZoneChange()
        {
            Int32 warehouse_id = Q("[qp='warehouse_id']").IntegerValue;
            Int32 from_zone_id = Q("[qp='from_zone_id']").IntegerValue;
            Q("[qp=supply_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", warehouse_id, from_zone_id, (Int32)DistrictType.Stocking);
            Q("[qp=supply_district_id]").SetValue(0);
        }
        /// <summary>
        /// Requires a warehouse and a pick zone, then rebinds the upper list with every [qp] value
        /// in the filter bar. Unlike OnLoad, the pre-package flag is not checked here.
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Int32 warehouse_id = param.GetValue("warehouse_id", 0).ToInteger();
            if (warehouse_id == 0)
            {
                Alert("请选择仓库");
                return;
            }
            Int32 zone_id = param.GetValue("to_zone_id", 0).ToInteger();
            if (zone_id == 0)
            {
                Alert("请选择拣货区");
                return;
            }
            Int32 fromZoneId = param.GetValue("from_zone_id", 0).ToInteger();
            // With no supply zone chosen, the supply district list is rebound for zone 0 and
            // reset. The param was collected before this, so the reset changes the controls but
            // not this query.
            if (fromZoneId == 0)
            {
                OnFromZoneChange();
            }
            // Batch mode wins over zone mode. Without either, the plain pre-supply query is used.
            if (stockoutBatchOpen)
            {
                Q("#supply_pre_goods_list").DbBind("wms.StockShelve.supplyPreGoodsQueryForBatchId", param);
            }
            else if (supplyGoodsByZone)
            {
                Q("#supply_pre_goods_list").DbBind("wms.StockShelve.supplyPreGoodsQueryByZone", param);
            }
            else
            {
                Q("#supply_pre_goods_list").DbBind("wms.StockShelve.supplyPreGoodsQuery", param);
            }
        }

        /// <summary>
        /// Records the UID of the edited cell when focus leaves it. This is how the apply buttons
        /// know which value to spread.
        /// </summary>
        [LostFocus("#select_goods_list > tr[field]")]
        void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// Targets every non-header row of the selection list, checked or not.
        /// </summary>
        [Click("#btn_apply_all")]
        void OnApplyToAll()
        {
            String selector = "#select_goods_list>tr:not(.header)";
            OnApply(selector);
        }
        /// <summary>
        /// Targets only checked rows. Q returns null when none is checked, so the user is told to
        /// select rows first.
        /// </summary>
        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            String selector = "#select_goods_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }
        /// <summary>
        /// Copies the last focused cell's value into the same field of every row that matches the
        /// selector, then recalculates the linked field and the total.
        /// </summary>
        void OnApply(String selector)
        {
            var el = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (el == null) return;
            var field = el.Attr("field");
            if (String.IsNullOrEmpty(field)) return;
            // Only the num, num2 and remark fields can be applied. A focus loss on any other field
            // makes the buttons do nothing.
            if (field != "num" && field != "num2" && field != "remark") return;
            var val = el.Value;
            // The selector is combined with the field, e.g.
            // "#select_goods_list>tr:checked:not(.header) [field=num]", so only that column's
            // cells are written.
            ForEach((e) =>
            {
                e.SetValue(val, true);
            }, String.Format("{0} [field={1}]", selector, field));
            // Picks the recalculation that matches the copied field. Remark has none, so for
            // remark only the total is refreshed.
            NumChange proc = null;
            switch (field)
            {
                case "num": proc = OnNumChange; break;
                case "num2": proc = OnNum2Change; break;
            }
            if (proc != null)
            {
                // Runs the chosen recalculation once for each targeted row.
                ForEach((element) => { proc(element); }, selector);
            }
            UpdateGoodsCount();
        }


        /// <summary>
        /// Shared signature of OnNumChange and OnNum2Change, so OnApply can hold either in one
        /// variable.
        /// </summary>
        delegate void NumChange(Element el);

        /// <summary>
        /// Derives aux_unit_num from num and unit_ratio to four decimals. Example: num 25 with
        /// ratio 12 gives 25 / 12 = "2.0833". The total is then refreshed.
        /// </summary>
        [EditValueChanged("[field=num]")]
        void OnNumChange(Element e)
        {
            var parent = e.SelectParent("tr");
            parent.Field("aux_unit_num").SetValue((parent.Field("num").Value.ToInteger() / (float)parent.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
            UpdateGoodsCount();
        }

        /// <summary>
        /// The reverse of OnNumChange: num = aux_unit_num × unit_ratio, passed through
        /// ModelUtils.ToGoodsNum. Example: 2.5 × 12 gives 30.
        /// </summary>
        [EditValueChanged("[field=aux_unit_num]")]
        void OnNum2Change(Element e)
        {
            var parent = e.SelectParent("tr");
            parent.Field("num").SetValue(ModelUtils.ToGoodsNum(parent.Field("aux_unit_num").Value.ToDecimal() * parent.Field("unit_ratio").Value.ToDecimal()), true);
            UpdateGoodsCount();
        }

        /// <summary>
        /// Copies checked upper-list rows into the selection list. A supply staff member must be
        /// chosen first. Rows already present are incremented by one instead of duplicated.
        /// </summary>
        [DblClickTR("#supply_pre_goods_list")]
        [Command("#mnu_add")]
        void OnClickAdd()
        {
            // With no checked row in the upper list, nothing happens and no alert is shown.
            if (Q("#supply_pre_goods_list > tr:checked") == null) return;
            Int32 operatorId = Q("#operator_id").Value.ToInteger();
            if (operatorId == 0)
            {
                Alert("请选择补货员");
                return;
            }
            var lastTr = (Element)null;
            if (stockoutBatchOpen)//如果开启批次出库的话
            {
                ForEach((element) =>
                {
                    // A row whose stock_num is 0 or less is skipped with an alert. The return only
                    // leaves the lambda, so later checked rows are still handled.
                    if (element.Field("stock_num").Value.ToDecimal() <= 0) { Alert("无库存，无法预补"); return; }
                    // Captures the source row's fields so a new selection row can be bound from
                    // them; in batch mode this includes batch_id, batch_no and expire_date.
                    var back_data = element.Fields(true, "spec_id", "spec_no", "defect", "spec_code", "barcode", "spec_name", "goods_no",
                       "goods_name", "short_name", "unit_ratio", "aux_unit_name", "aux_unit_num",
                       "stock_num", "to_district_no", "from_district_no", "preserve_stock_num", "position_no", "position_stock_num", "to_move_num", "min_capacity", "max_capacity", "order_count", "affect_spec_sum", "pre_num", "num_yesterday", "num_7days", "num", "supply_district_id", "from_zone_id", "to_position_id", "batch_id", "batch_no", "expire_date");
                    Int32 specId = element.GetData("spec_id", 0);
                    Int32 defect = element.GetData("defect", 0);
                    Int32 supplyDistrictId = element.GetData("supply_district_id", 0);
                    Int32 fromZone = element.GetData("from_zone_id", 0);
                    Int32 toPositionId = element.GetData("to_position_id", 0);
                    Int32 batchId = element.GetData("batch_id", 0);
                    String expireDate = element.GetData("expire_date", string.Empty);
                    // A row is the same entry only when spec, defect, batch, expiry date, supply
                    // district, supply zone and target position all match.
                    var selectElem = Q("#select_goods_list").Q(String.Format("tr[data-spec_id='{0}'][data-defect='{1}'][data-batch_id='{2}'][data-expire_date='{3}'][data-supply_district_id='{4}'][data-from_zone_id='{5}'][data-to_position_id='{6}']",
                        specId, defect, batchId, expireDate, supplyDistrictId, fromZone, toPositionId));
                    // For a match, num goes up by 1 and aux_unit_num is recomputed. Example: 12
                    // becomes 13, and with ratio 12 that gives "1.0833".
                    if (selectElem != null)
                    {
                        var quantityElm = selectElem.Q("edit[field='num']");
                        Int32 quantity = quantityElm.IntegerValue + 1;
                        quantityElm.SetValue(quantity, true);
                        var unitRatioElm = selectElem.Q("[field='unit_ratio']");
                        String aux_unit_num = (quantity / (float)unitRatioElm.IntegerValue).ToString("0.0000");
                        selectElem.Q("[field='aux_unit_num']").SetValue(aux_unit_num, true);
                        lastTr = selectElem;
                    }
                    else
                    {
                        // New rows are cloned from the hidden template row and appended, then
                        // bound to the captured fields.
                        var tr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
                        tr.Bind(back_data, String.Empty, "wms.StockShelve.supplyPreGoodsQueryForBatchId");
                        // Sets aux_unit_num for the new row from the bound num and unit_ratio, as
                        // in OnNumChange.
                        tr.Field("aux_unit_num").SetValue((tr.Field("num").Value.ToInteger() / (float)tr.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
                        lastTr = tr;
                    }
                },
               "#supply_pre_goods_list > tr:checked");
            }
            else
            {
                // Same flow without batch mode. The matching key drops batch and expiry date, so
                // rows of one spec from different batches merge.
                ForEach((element) =>
                  {
                      if (element.Field("stock_num").Value.ToDecimal() <= 0) { Alert("无库存，无法预补"); return; }
                      var bak_data = element.Fields(true, "spec_id", "spec_no", "defect", "spec_code", "barcode", "spec_name", "goods_no",
                      "goods_name", "short_name", "unit_ratio", "aux_unit_name", "aux_unit_num",
                      "stock_num", "to_district_no", "from_district_no", "preserve_stock_num", "position_no", "position_stock_num", "to_move_num", "min_capacity", "max_capacity", "order_count", "affect_spec_sum", "pre_num", "num_yesterday", "num_7days", "num", "supply_district_id", "from_zone_id", "to_position_id");
                      var specId = element.GetData("spec_id", 0);
                      var defect = element.GetData("defect", 0);
                      Int32 supplyDistrictId = element.GetData("supply_district_id", 0);
                      Int32 fromZone = element.GetData("from_zone_id", 0);
                      Int32 toPositionId = element.GetData("to_position_id", 0);
                      var selectElem = Q("#select_goods_list").Q(String.Format("tr[data-spec_id='{0}'][data-defect='{1}'][data-supply_district_id='{2}'][data-from_zone_id='{3}'][data-to_position_id='{4}']"
                          , specId, defect, supplyDistrictId, fromZone, toPositionId));
                      if (selectElem != null)
                      {
                          var quantityElm = selectElem.Q("edit[field='num']");
                          Int32 quantity = quantityElm.IntegerValue + 1;
                          quantityElm.SetValue(quantity, true);
                          var unitRatioElm = selectElem.Q("[field='unit_ratio']");
                          String aux_unit_num = (quantity / (float)unitRatioElm.IntegerValue).ToString("0.0000");
                          selectElem.Q("[field='aux_unit_num']").SetValue(aux_unit_num, true);
                          lastTr = selectElem;
                      }
                      else
                      {
                          var tr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
                          tr.Bind(bak_data, String.Empty, "wms.StockShelve.supplyPreGoodsQuery");
                          tr.Field("aux_unit_num").SetValue((tr.Field("num").Value.ToInteger() / (float)tr.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
                          lastTr = tr;
                      }
                  },
               "#supply_pre_goods_list > tr:checked");

            }
            // The last added or incremented row becomes the only checked row and is scrolled into
            // view.
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }
            UpdateGoodsCount();
        }
        /// <summary>
        /// Adds specs picked in a modal dialog after checking warehouse, pick zone and supply
        /// staff. Each spec is fetched once per selected supply district.
        /// </summary>
        [Click("#btn_add_goods")]
        void OnClickAddSpec()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            var warehouseId = param.GetValue("warehouse_id", 0).ToInteger();
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }

            Int32 zoneId = param.GetValue("to_zone_id", 0).ToInteger();
            if (zoneId == 0)
            {
                Alert("请选择拣货区");
                return;
            }
            Int32 operatorId = Q("#operator_id").Value.ToInteger();
            if (operatorId == 0)
            {
                Alert("请选择补货员");
                return;
            }

            // The supply district value can hold several ids separated by commas. Both values are
            // kept as strings for the selectors and the split below.
            String fromZone = param.GetValue("from_zone_id", 0).ToString();
            String supplyDistrict = param.GetValue("supply_district_id", 0).ToString();

            // Example: "3,5" gives two supply districts, so picking two specs can add up to four
            // rows.
            String[] supplyID = supplyDistrict.Split(','); //取货货位
            var dlg_param = new StockSpecSelectParams
            {
                Multiple = true,
                WarehouseId = warehouseId,
                WithNumber = true,
                isShowDefect = false
            };

            // A result other than IDOK, such as a cancel, leaves the list unchanged.
            if (this.DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, dlg_param, null) != IDOK)
                return;
            var tb = Q("#select_goods_list");
            var tpl = Q("#select_goods_list_template > tr");
            var lastTr = (Element)null;
            // SpecIds, Numbers and Defects are parallel lists, read at the same index i.
            var specIds = dlg_param.SpecIds;
            var numbers = dlg_param.Numbers;
            var defects = dlg_param.Defects;
            for (Int32 i = 0; i < specIds.Count; i++)
            {
                var specId = specIds[i];
                var defect = defects[i].ToInteger();
                // The same param is reused for every lookup, so spec_id, defect and later
                // supply_district_id are overwritten once they exist instead of being added again.
                if (param.ContainsKey("spec_id"))
                {
                    param["spec_id"] = specId;
                    param["defect"] = defect;
                }
                else
                {
                    param.Add("spec_id", specId);
                    param.Add("defect", defect);
                }
                for (Int32 j = 0; j <= supplyID.Length - 1; j++)
                {
                    Int32 supplyId = supplyID[j].ToInteger();
                    var selectElem = Q("#select_goods_list").Q(String.Format("tr[data-spec_id='{0}'][data-defect='{1}'][data-supply_district_id='{2}'][data-from_zone_id='{3}']"
                    , specId, defect, supplyId, fromZone));
                    // No matching row yet: the spec is looked up on the server for this supply
                    // district and bound into a new template row.
                    if (selectElem == null)
                    {
                        if (param.ContainsKey("supply_district_id"))
                        {
                            param["supply_district_id"] = supplyId;
                        }
                        else
                        {
                            param.Add("supply_district_id", supplyId);
                        }
                        Row spec = null;
                        var tr = tpl.Clone();
                        if (stockoutBatchOpen)
                        {
                            spec = DB.Row("wms.StockShelve.getSpecForNewTaskAdapterForBatchId", param);
                            // No server row for this spec and district means nothing is added for
                            // it; the loop moves to the next district.
                            if (spec == null) continue;
                            tr.AppendTo(tb, true).Bind(spec, String.Empty, "wms.StockShelve.getSpecForNewTaskAdapterForBatchId");
                        }
                        else
                        {
                            if (supplyGoodsByZone)
                            {
                                spec = DB.Row("wms.StockShelve.getSpecForNewTaskAdapterByZone", param);
                            }
                            else
                            {
                                spec = DB.Row("wms.StockShelve.getSpecForNewTaskAdapter", param);
                            }
                            if (spec == null) continue;
                            // The by-zone and plain lookups both bind with the plain adapter's
                            // name.
                            tr.AppendTo(tb, true).Bind(spec, String.Empty, "wms.StockShelve.getSpecForNewTaskAdapter");
                        }
                        // The new row's quantity is the number entered in the dialog, with
                        // aux_unit_num derived from it.
                        tr.Field("num").SetValue(ModelUtils.ToGoodsNum(numbers[i]), true);
                        tr.Field("aux_unit_num").SetValue((tr.Field("num").Value.ToInteger() / (float)tr.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
                        lastTr = tr;
                    }
                    else
                    {
                        // An existing row gets the dialog number added. Example: 10 plus 6 with
                        // ratio 12 gives num 16 and aux "1.3333".
                        var quantityElm = selectElem.Q("edit[field='num']");
                        Int32 quantity = quantityElm.IntegerValue + numbers[i].ToInteger();
                        quantityElm.SetValue(quantity, true);
                        var unitRatioElm = selectElem.Q("[field='unit_ratio']");
                        String aux_unit_num = (quantity / (float)unitRatioElm.IntegerValue).ToString("0.0000");
                        selectElem.Q("[field='aux_unit_num']").SetValue(aux_unit_num, true);
                        lastTr = selectElem;
                    }
                }
            }
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }
            UpdateGoodsCount();
        }
        /// <summary>
        /// Adds one preset spec pair from args during OnLoad. Defect is fixed to false and the
        /// supply zone, supply district and target district are sent as 0.
        /// </summary>
        void addSpec(Int32 warehouseId, Int32 zoneId, SpecIdNumPair spec)
        {
            var specId = spec.SpecId;
            var defect = false;
            var num = spec.Num;
            var position = spec.PositionId;

            var param = new Dictionary<String, Object>();
            param.Add("warehouse_id", warehouseId);
            param.Add("to_zone_id", zoneId);
            param.Add("from_zone_id", 0);
            param.Add("supply_district_id", 0);
            param.Add("to_district_id", 0);
            param.Add("spec_id", specId);
            param.Add("defect", defect);
            param.Add("num", num);
            param.Add("to_position_id", position);

            // The match uses only spec and defect, unlike the fuller keys in OnClickAdd and
            // OnClickAddSpec.
            var selectElem = Q("#select_goods_list").Q($"tr[data-spec_id='{specId}'][data-defect='{defect}']");
            var tpl = Q("#select_goods_list_template > tr");
            var tb = Q("#select_goods_list");
            Element lastTr = null;
            if (selectElem == null)
            {
                var specRow = DB.Row("wms.StockShelve.getSpecForNewTaskAdapter", param);
                if (specRow == null) return;
                var tr = tpl.Clone();
                tr.AppendTo(tb, true).Bind(specRow, String.Empty, "wms.StockShelve.getSpecForNewTaskAdapter");
                // A new row takes the preset quantity in pre_num, not num, and aux_unit_num is
                // derived from pre_num. Example: 30 with ratio 12 gives "2.5000".
                tr.Field("pre_num").SetValue(num, true);
                tr.Field("aux_unit_num").SetValue((tr.Field("pre_num").Value.ToInteger() / (float)tr.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
                lastTr = tr;
            }
            else
            {
                // An existing row instead has the preset quantity added to its num.
                var quantityElm = selectElem.Q("edit[field='num']");
                var quantity = quantityElm.IntegerValue + num;
                quantityElm.SetValue(quantity, true);
                var unitRatioElm = selectElem.Q("[field='unit_ratio']");
                String aux_unit_num = (quantity / unitRatioElm.IntegerValue).ToString("0.0000");
                selectElem.Q("[field='aux_unit_num']").SetValue(aux_unit_num, true);
                lastTr = selectElem;
            }
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }
        }
        /// <summary>
        /// Sets num on each selected row to its stock_num and recomputes aux_unit_num, then the
        /// total.
        /// </summary>
        [MouseClick("#opt_copy_stock")]
        void OnClickCopyStock()
        {
            var selectedRows = Q("#select_goods_list").SelectedRows();
            if (selectedRows.Count == 0)
            {
                Alert("请先选中行");
                return;
            }
            selectedRows.ForEach(tr =>
            {
                tr.Field("num").SetValue(tr.Field("stock_num").Value, true);
                tr.Field("aux_unit_num").SetValue((tr.Field("num").Value.ToInteger() / (float)tr.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
            });
            UpdateGoodsCount();
        }
        /// <summary>
        /// Same as copying stock, but takes preserve_stock_num as the quantity.
        /// </summary>
        [Click("#opt_copy_preserve_stock")]
        void OnClickCopyPreserveStock()
        {
            var selectedRows = Q("#select_goods_list").SelectedRows();
            if (selectedRows.Count == 0)
            {
                Alert("请先选中行");
                return;
            }
            selectedRows.ForEach(tr =>
            {
                tr.Field("num").SetValue(tr.Field("preserve_stock_num").Value, true);
                tr.Field("aux_unit_num").SetValue((tr.Field("num").Value.ToInteger() / (float)tr.Field("unit_ratio").Value.ToDecimal(0)).ToString("0.0000"), true);
            });
            UpdateGoodsCount();
        }
        /// <summary>
        /// Removes every checked row, from the button or a double-click on the selection list.
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#select_goods_list")]
        void OnClickDelete()
        {
            Q("#select_goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(false));
            // After the rows are destroyed, the list is updated and its fix_seq script method is
            // called.
            Q("#select_goods_list").Update().Xcall("fix_seq");
            UpdateGoodsCount();
        }
        /// <summary>
        /// Empties the list only after the user confirms, then resets the total.
        /// </summary>
        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (Confirm("确定要清空货品列表吗？"))
            {
                Q("#select_goods_list").ListViewClear();
                UpdateGoodsCount();
            }
        }
        /// <summary>
        /// Validates the header fields, collects every non-header row and saves them in one call.
        /// Rows are removed only after the call succeeds.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Int32 warehouseId = param.GetValue("warehouse_id", 0).ToInteger();
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }
            Int32 toZoneId = param.GetValue("to_zone_id", 0).ToInteger();
            if (toZoneId == 0)
            {
                Alert("请选择拣货区");
                return;
            }
            Int32 operatorId = Q("#operator_id").Value.ToInteger();
            if (operatorId == 0)
            {
                Alert("请选择补货员");
                return;
            }

            var goodsList = new List<Object>();

            var isOver = false;
            ForEach((element) =>
            {
                var num = element.Field("num").DecimalValue;

                if (num.CompareTo(0) <= 0)
                {
                    // A row with num 0 or less raises AlertException instead of being collected.
                    throw new AlertException("预补数量不能为0");
                }
                // Exceeding preserve_stock_num is only flagged here. It becomes a confirmation
                // question before saving, not a hard stop.
                if (element.Field("preserve_stock_num").DecimalValue.CompareTo(num) < 0)
                {
                    isOver = true;
                }
                // Each row sends its identifying fields plus num and the warehouse, zone and staff
                // ids read from the header.
                var goods = element.Fields(true, "spec_id", "defect", "batch_id", "expire_date", "pre_num", "from_zone_id", "supply_district_id", "to_position_id");
                goods.Add("num", num);
                goods.Add("warehouse_id", warehouseId);
                goods.Add("to_zone_id", toZoneId);
                goods.Add("operator_id", operatorId);
                // Outside batch mode, batch_id 0 is added to the row.
                if (!stockoutBatchOpen) goods.Add("batch_id", 0);
                goodsList.Add(goods);
            }, "#select_goods_list> tr:not(.header)");

            if (isOver && !Confirm("有货品预补量超过备货库存，确认保存？"))
            {
                return;
            }
            try
            {
                // On a database error the message is shown and the rows stay in the list for
                // another try.
                DB.Call("wms.StockShelve.supplyPreGoodsSave", goodsList);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            Q("#select_goods_list").A(":root > tr:not(.header)").ForEach(e => e.Destroy(false));
            UpdateGoodsCount();
            Alert("保存成功");
            // When opened with args, the window closes with result 1 after a successful save;
            // otherwise it stays open with an empty list.
            if (args != null)
                EndDialog(1);
        }
        /// <summary>
        /// Builds the same row list as save, but creates a move order from it and opens the move
        /// window for that order.
        /// </summary>
        [Click("#btn_supply_pre_move")]
        void OnClickSupplyPreMove()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Int32 warehouseId = param.GetValue("warehouse_id", 0).ToInteger();
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }
            Int32 toZoneId = param.GetValue("to_zone_id", 0).ToInteger();
            if (toZoneId == 0)
            {
                Alert("请选择拣货区");
                return;
            }
            Int32 operatorId = Q("#operator_id").Value.ToInteger();
            if (operatorId == 0)
            {
                Alert("请选择补货员");
                return;
            }
            var goodsList = new List<Object>();
            Boolean isOver = false;
            ForEach((element) =>
            {
                var num = element.Field("num").DecimalValue;

                if (num.CompareTo(0) <= 0)
                {
                    throw new AlertException("预补数量不能为0");
                }
                if (element.Field("preserve_stock_num").DecimalValue.CompareTo(num) < 0)
                {
                    isOver = true;
                }
                var goods = element.Fields(true, "spec_id", "defect", "batch_id", "expire_date", "pre_num", "from_zone_id", "supply_district_id", "to_position_id");
                goods.Add("num", num);
                goods.Add("warehouse_id", warehouseId);
                goods.Add("to_zone_id", toZoneId);
                goods.Add("operator_id", operatorId);
                goodsList.Add(goods);
            }, "#select_goods_list> tr:not(.header)");

            // Here exceeding preserve_stock_num is a hard stop with no way to confirm.
            if (isOver)//货品开单量不能超过备货库存
            {
                Alert("货品开单量不能超过备货库存");
                return;
            }

            Int32 moveOrderId = 0;
            // The procedure is chosen in priority order: pre-package, then batch, then zone, then
            // plain. Each returns the new move order id.
            if (args != null && args.isPrePackage)
            {
                moveOrderId = (Int32)DB.Call("wms.StockShelve.markSupplyPreMoveOrderByPrePackage", warehouseId, toZoneId, goodsList);
            }
            else if (stockoutBatchOpen)
            {
                moveOrderId = (Int32)DB.Call("wms.StockShelve.markSupplyPreMoveOrderForBatchId", warehouseId, toZoneId, goodsList);
            }
            else
            {
                if (supplyGoodsByZone)
                {
                    moveOrderId = (Int32)DB.Call("wms.StockShelve.markSupplyPreMoveOrderByZone", warehouseId, toZoneId, goodsList);
                }
                else
                {
                    moveOrderId = (Int32)DB.Call("wms.StockShelve.markSupplyPreMoveOrder", warehouseId, toZoneId, goodsList);
                }
            }
            // The selection list is emptied before the move window opens, whatever that window
            // later returns.
            Q("#select_goods_list").A(":root > tr:not(.header)").ForEach(e => e.Destroy(false));
            if (this.DoModal<StockMoveWindow, Int32>(null, moveOrderId, null) != IDOK)
            {
                // Any result other than IDOK from the move window deletes the move order just
                // created.
                DB.Call("wms.MoveOrder.batchMoveDelete", moveOrderId);
            }
            UpdateGoodsCount();
            if (args != null)
                EndDialog(1);
        }
        /// <summary>
        /// Sums num over all non-header selection rows into #goods_count. An empty list gives 0.
        /// </summary>
        void UpdateGoodsCount()
        {
            var total = 0M;//计算数量
            ForEach(element =>
            {
                total += element.Q("[field=num]").DecimalValue;
            }, "#select_goods_list > tr:not(.header)");
            Q("#goods_count").SetValue(total);
        }

        /// <summary>
        /// Rounds aux_unit_num of each selected row by the clicked element's data-int_type, then
        /// recomputes num from it.
        /// </summary>
        [MouseClick("[data-int_type]")]
        void OnClickNum2Int(Element e)
        {
            var type = e.GetData("int_type", 0);
            var selectedRows = Q("#select_goods_list").SelectedRows();
            if (selectedRows.Count == 0)
            {
                Alert("请先选中行");
                return;
            }
            selectedRows.ForEach((element) =>
            {
                decimal aux = element.Field("aux_unit_num").DecimalValue;
                // Values between 0 and 1 become 1 and values of 0 or less become 0, whatever the
                // type. Example: 0.3 gives 1 and -2 gives 0.
                if (aux < 1 && aux > 0)
                {
                    aux = 1;
                }
                else if (aux <= 0)
                {
                    aux = 0;
                }
                else
                {
                    // Example with 2.5: ceiling gives 3, floor gives 2, and rounding gives
                    // Floor(3.0) = 3. A type value other than 0, 1 or 2 leaves the value
                    // unchanged.
                    switch (type)
                    {
                        case 0://向上取整
                            aux = Math.Ceiling(aux);
                            break;
                        case 1://向下取整
                            aux = Math.Floor(aux);
                            break;
                        case 2://四舍五入
                            aux = Math.Floor(aux + 0.5M);
                            break;
                    }
                }
                element.Field("aux_unit_num").SetValue(aux, true);
                // Marks the row with an empty changed attribute after its aux_unit_num is
                // rewritten.
                element.SetAttr("changed", String.Empty, true);
                // num is derived back from the rounded aux value. Example: 3 × 12 gives 36.
                element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field("aux_unit_num").DecimalValue * element.Field("unit_ratio").DecimalValue), true);
            });
            UpdateGoodsCount();
        }

    }
}
