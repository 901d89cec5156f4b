/*
 * Runs a window for shelving goods that sit on a special position onto ordinary positions inside a
 * chosen target zone of a warehouse. Three select boxes (warehouse, special position, target zone)
 * are mirrored into fields, and every change re-runs the paged goods query so the list matches
 * them. Rows in the goods list get a target position, typed by hand, picked in a dialog or
 * suggested by the database, and are then turned into a move order or a defect-change shelve
 * order. The zone list depends on the warehouse, so the warehouse value must be set before zones
 * are bound and before the zone value is read.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 其他上架
    /// </summary>
    [Window(View = "stock/move/stock_other_shelve.html", Title = "其它上架", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockOtherShelveWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Cached copies of the three select values, kept in step by the SelectChanged handlers;
        /// the DB calls and dialogs below read these fields rather than the controls, except where
        /// a handler reads the zone select directly.
        /// </summary>
        int warehouseId;
        int specialPositionId;
        int toZoneId;
        public StockOtherShelveWindow()
        {

        }

        protected override void OnLoad()
        {
            // Attaches the detail list to its query up front; rows are loaded later by
            // OnClickGoodsList.
            Q("#move_order_detail_list").Xcall("attach", "wms.MoveOrder.getDetailForOtherShelve");

            // When opened with arguments, the caller's warehouse and special position win over the
            // selects' defaults, and the goods list is bound straight from those arguments.
            if (args != null)
            {
                warehouseId = args["warehouse_id"].ToInteger();
                Q("[qp=warehouse_id]").SetValue(warehouseId);
                specialPositionId = args["special_position_id"].ToInteger();
                Q("[qp=special_position_id]").SetValue(specialPositionId);
                // The zone list must be rebound for this warehouse before its value is read on the
                // next step, otherwise toZoneId would come from a stale or empty select.
                Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);

                toZoneId = Q("[qp=to_zone_id]").IntegerValue;
                // The goods query receives the caller's arguments plus the resolved zone, so the
                // caller's dictionary is changed in place.
                args.Add("to_zone_id", toZoneId);

                Q("#goods_list").DbPageBind("wms.StockShelve.queryToShelve", args);
                return;
            }

            // Without arguments, the fields are taken from whatever the selects hold after the
            // view loads.
            specialPositionId = Q("[qp=special_position_id]").IntegerValue;
            warehouseId = Q("[qp=warehouse_id]").IntegerValue;
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);

            toZoneId = Q("[qp=to_zone_id]").IntegerValue;
        }

        protected override void OnUnload()
        {

        }

        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange(Htmlayout.Element e)
        {
            // A new warehouse has its own zones, so the zone select is rebound and toZoneId
            // re-read before searching.
            warehouseId = e.IntegerValue;
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);

            toZoneId = Q("[qp=to_zone_id]").IntegerValue;
            OnSearch();
        }

        [SelectChanged("[qp=special_position_id]")]
        void OnSpecialPositionChange(Htmlayout.Element e)
        {
            specialPositionId = e.IntegerValue;
            OnSearch();
        }

        [SelectChanged("[qp=to_zone_id]")]
        void OnZoneChange(Htmlayout.Element e)
        {
            toZoneId = e.IntegerValue;
            OnSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnSearch()
        {
            // Builds the query parameters from every element carrying a qp attribute inside the
            // .flat_bar area, so all filters on the bar are sent, not only the three cached
            // fields.
            var param = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#goods_list").DbPageBind("wms.StockShelve.queryToShelve", param);
        }

        [Htmlayout.MouseClickAttribute("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // The import dialog collects one column of codes, each capped at 39 characters.
            var param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == Htmlayout.Window.IDOK)
            {
                // This search uses the cached fields instead of the filter bar, and passes the
                // imported codes as an extra query argument.
                var arg = new Dictionary<string, object>();
                arg.Add("warehouse_id", warehouseId);
                arg.Add("to_zone_id", toZoneId);
                arg.Add("special_position_id", specialPositionId);
                Q("#goods_list").DbPageBind("wms.StockShelve.queryToShelve", arg, param.ColumnData);
            }
        }

        [ClickTR("#goods_list")]
        void OnClickGoodsList()
        {
            // Shows the move-order details for the checked goods row, keyed by warehouse, spec id
            // and defect flag; nothing happens when no row is checked.
            var e = Q("#goods_list>tr:checked");
            if (e == null)
            {
                return;
            }

            int specId = e.GetData("spec_id", 0);
            int defect = e.GetData("defect", 0);

            Q("#move_order_detail_list").DbPageBind("wms.MoveOrder.getDetailForOtherShelve", warehouseId, specId, defect);
        }

        [Command("#mnu_create_pick")]
        void OnClickCreatePick()
        {
            string tip = "确认将所选货品上架吗?";
            createPickOrder("tr:checked", tip);
        }

        [Click("#btn_all_pick")]
        void OnClickAllPick()
        {
            string tip = "确认将待上架货品上架吗?";
            createPickOrder("tr:not(.header)", tip);
        }

        [Command("#mnu_create_pick_defect_change")]
        void OnClickCreatePickDefectChage()
        {
            string tip = "确认将所选货品上架(正转残)吗?";
            OnClickCreatePickDefectChage("tr:checked", tip, false);
        }

        /// <summary>
        /// Same validation as createPickOrder, but the confirmation comes first, and the rows are
        /// sent to the defect-change procedure together with the type flag; the list is refreshed
        /// on success.
        /// </summary>
        void OnClickCreatePickDefectChage(string selector, string tip, bool type)
        {
            if (!Confirm(tip))
            {
                return;
            }

            var goodsList = new List<object>();
            // Validation stops at the first bad row: an AlertException ends the whole ForEach, so
            // no order is created for any row.
            Q("#goods_list").ForEach(tr =>
            {
                int recId = tr.RecId();
                int posId = tr.GetData("position_id", 0);
                if (posId <= 0)
                {
                    throw new AlertException("请指定货品'" + tr.Field("spec_no").StringValue + "'的上架货位");
                }

                decimal num;
                try
                {
                    num = tr.Field("shelve_num").DecimalValue;
                }
                catch (FormatException)
                {
                    tr.SetState(ElementState.STATE_CHECKED, 0, true);
                    throw new AlertException("货品'" + tr.Field("spec_no").StringValue + "'的上架量格式错误");
                }

                if (num < 0)
                {
                    throw new AlertException("货品'" + tr.Field("spec_no").StringValue + "'的“上架量”不能小于零");
                }

                goodsList.Add(new object[]{
                   recId, posId, num
                });
            }, selector);

            if (goodsList.Count == 0)
            {
                Alert("请选择要上架的货品");
                return;
            }

            try
            {
                DB.Call("wms.StockShelve.makeShelveOrderDefectChange", warehouseId, specialPositionId, goodsList, type, null);
                Q("#goods_list").DbRefresh();
                Alert("上架成功");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Serves two menu entries; the element id decides whether the database suggests default
        /// positions or positions already holding the goods.
        /// </summary>
        [Command("#mnu_to_default_position, #mnu_to_exist_position")]
        void OnToDefaultPosition(Htmlayout.Element e)
        {
            var curId = e.Attr("id");
            if(Q("#goods_list").SelectedRowsId().Count == 0)
            {
                Alert("请选择要上架的货品");
                return;
            }

            var goodsList = new List<Dictionary<string, object>>();
            // Collects the spec id and defect flag of each checked non-header row to send as the
            // lookup key.
            ForEach(element =>
            {
                var goods = new Dictionary<string, object>();
                goods.Add("spec_id", element.GetData("spec_id", 0));
                goods.Add("defect", element.GetData("defect", 0));

                goodsList.Add(goods);
            }, "#goods_list>tr:checked:not(.header)");

            // If the id matches neither menu entry, rows stays empty and every checked row has its
            // position cleared.
            var rows = new List<object>();

            if (curId == "mnu_to_default_position")
            {
               rows = (List<object>)DB.Call("wms.StockShelve.toDefaultPositionMuti", warehouseId, toZoneId, goodsList);
            }
            if (curId == "mnu_to_exist_position")
            {
                rows = (List<object>)DB.Call("wms.StockShelve.toExistPositionMuti", warehouseId, toZoneId, goodsList);
            }

            var isMatch = false;
            var positionId = 0;
            var positionNo = string.Empty;
            var removeRow = new OrderedDictionary<string, object>();

            // Pairs each checked row with the first returned row having the same spec id and
            // defect flag, then removes that match so duplicates take successive results: with two
            // checked rows for spec 5 and two results for spec 5, the first row gets the first
            // position and the second row gets the second.
            ForEach(element =>
            {
                int specId = element.GetData("spec_id", 0);
                bool defect = element.GetData("defect", false);

                isMatch = false;
                positionId = 0;
                positionNo = string.Empty;
                // Reset per row so a row without a match neither reuses the previous row's
                // position nor removes anything.
                removeRow.Clear();
                   
                if(rows != null && rows.Count > 0)
                {
                    foreach (OrderedDictionary<string, object> row in rows)
                    {
                        if (
                            specId == (int)row.GetValue<string, object>("spec_id", 0) && 
                            defect == (bool)row.GetValue<string, object>("defect", false)
                        )
                        {
                            removeRow = row;
                            positionId = (int)row.GetValue<string, object>("position_id", 0);
                            positionNo = (string)row.GetValue<string, object>("position_no", string.Empty);
                            isMatch = true;
                            break;
                        }
                    }
                }

                if(removeRow != null && removeRow.Count > 0)
                {
                    rows.Remove(removeRow);
                }

                // Rows with no suggestion get their position id and number cleared, so old values
                // are not kept.
                if (!isMatch)
                {
                    element.SetData("position_id", 0, true);
                    element.Field("position_no").SetValue(string.Empty, true);

                }
                else
                {
                    element.SetData("position_id", positionId, true);
                    element.Field("position_no").SetValue(positionNo, true);
                }
            }, "#goods_list>tr:checked:not(.header)");
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Htmlayout.Element e)
        {
            // Per-row picker: the dialog is limited to the current target zone and given the row's
            // spec id, and on OK the chosen id and number are written into that row only.
            var element = e.SelectParent("tr");
            int zoneId = Q("[qp=to_zone_id]").IntegerValue;
            var arg = new PositionSelectParams()
            {
                WarehouseId = warehouseId,
                ZoneId = zoneId,
                LockZoneId = true,
                SpecId = element.GetData("spec_id", 0)
            };

            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, arg) == Htmlayout.Window.IDOK)
            {
                element.SetData("position_id", arg.PositionId, true);
                element.Field("position_no").SetValue(arg.PositionNO, true);
            }
        }

        /// <summary>
        /// Batch picker: one position chosen without a spec id is written to every checked
        /// non-header row.
        /// </summary>
        [Command("#mnu_batch_select_position")]
        protected void OnClickPositionSelect()
        {
            int zoneId = Q("[qp=to_zone_id]").IntegerValue;
            var arg = new PositionSelectParams()
            {
                WarehouseId = warehouseId,
                ZoneId = zoneId,
                LockZoneId = true
            };

            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, arg) == Htmlayout.Window.IDOK)
            {
                ForEach(element =>
                {
                    element.SetData("position_id", arg.PositionId, true);
                    element.Field("position_no").SetValue(arg.PositionNO, true);
                }, "#goods_list>tr:checked:not(.header)");
            }
        }

        /// <summary>
        /// 创建上架单
        /// </summary>
        /// <param name="selector">从明细里面找到要上架的商品的选择器</param>
        void createPickOrder(string selector, string tip)
        {
            // Each selected row becomes [record id, position id, shelve quantity]; a row without a
            // position, with an unparsable quantity, or with a negative quantity aborts the whole
            // operation with an alert naming its spec_no. A quantity of zero passes.
            var goodsList = new List<object>();
            Q("#goods_list").ForEach(tr =>
            {
                int recId = tr.RecId();
                int posId = tr.GetData("position_id", 0);
                if (posId <= 0)
                {
                    throw new AlertException("请指定货品'" + tr.Field("spec_no").StringValue + "'的上架货位");
                }

                decimal num;
                try
                {
                    num = tr.Field("shelve_num").DecimalValue;
                }
                catch (FormatException)
                {
                    // Marks the offending row checked so it can be seen before the alert.
                    tr.SetState(ElementState.STATE_CHECKED, 0, true);
                    throw new AlertException("货品'" + tr.Field("spec_no").StringValue + "'的上架量格式错误");
                }

                if (num < 0)
                {
                    throw new AlertException("货品'" + tr.Field("spec_no").StringValue + "'的“上架量”不能小于零");
                }

                goodsList.Add(new object[]{
                   recId,posId,num
                });
            }, selector);

            if (goodsList.Count == 0)
            {
                Alert("请选择要上架的货品");
                return;
            }

            // Confirmation is asked only after every row has passed validation.
            if (!Confirm(tip))
            {
                return;
            }

            // The database builds a move order and returns its id, which is then opened for
            // editing in StockMoveWindow.
            int moveOrderId = (int)DB.Call("wms.StockShelve.makeShelveOrderForOther", warehouseId, specialPositionId, goodsList);
            Q("#goods_list").DbRefresh();
            // Any result other than OK deletes the move order just created, so cancelling the
            // dialog leaves no order behind.
            if (DoModal<StockMoveWindow, int>(null, moveOrderId) != Htmlayout.Window.IDOK)
            {
                DB.Call("wms.MoveOrder.batchMoveDelete", moveOrderId);
            }
            Q("#goods_list").Xcall("refresh");
        }

        [Htmlayout.Command("#mnu_update_default_position")]
        void OnUpdateDefaultPositioin()
        {
            var newPositionList = new List<object>();
            var chgPositionList = new List<object>();

            // Rows that already have a default-position record (sgdp_id > 0) are sent as changes
            // as [sgdp id, spec id, defect, position id]; the others are sent as new entries as
            // [position id, spec id, defect], a different field order.
            Q("#goods_list").ForEach(tr =>
            {
                int sgdpId = tr.GetData("sgdp_id", 0);
                int specId = tr.GetData("spec_id", 0);
                int defect = tr.GetData("defect", 0);
                int positioinId = tr.GetData("position_id", 0);
                if(sgdpId > 0)
                {
                    chgPositionList.Add(new object[]{
                        sgdpId, specId,defect,positioinId
                    });
                }
                else
                {
                    newPositionList.Add(new object[]{
                       positioinId, specId,defect
                    });
                }
            }, "tr:checked");

            if(newPositionList.Count == 0 && chgPositionList.Count == 0)
            {
                Alert("请选择要更新的行");
                return;
            }

            // Both lists go in one call, scoped to the cached warehouse and target zone, and the
            // list is refreshed afterwards so the new defaults appear.
            DB.Call("wms.PositionCapacity.updateDefaultPosition", warehouseId, toZoneId, newPositionList, chgPositionList, true);
            Q("#goods_list").DbRefresh();
            Alert("保存默认货位成功");
        }
    }
}
