/*
 * Runs the repair handling dialog. It loads one repair record by the repairId argument, limits the
 * parts warehouse to a configured list, and lets the user add, edit and remove replacement parts.
 * Throughout, the repair_amount field is kept as a running total of quantity times retail price.
 * The partsSpecNum map holds the last known quantity per row, so a quantity edit can adjust the
 * total by the difference instead of recomputing it. The add, delete, clear and edit handlers all
 * update both the map and the total. Saving sends the handle form, the optional change-to-new
 * details and the parts list in one call, then closes with IDOK.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(View = "stock/stock_repair/repair_handle.html",
        Title = "保修处理过程",
        Style = Style.WS_POPUP | Style.WS_CAPTION,
        Width = 900,
        Height = 600)]
    internal class RepairHandleWindow : BaseWindow<Dictionary<string, object>> {
        /// <summary>
        /// Set from args in OnLoad and sent as repair_id on save; it stays 0 when the dialog opens
        /// without a repairId.
        /// </summary>
        private int repairId;
        //旧配件的使用数量
        private Dictionary<int, int> partsSpecNum;

        public RepairHandleWindow() {
        }

        protected override void OnLoad() {
            // Created fresh on each load and released in OnUnload; it is keyed by row rec_id, and
            // every handler that changes the parts table keeps it in step with repair_amount.
            partsSpecNum = new Dictionary<int, int>();
            //获取系统默认配置仓库,限制配件仓库的值
            string sysPartsWarehouse = DB.Cfg.Get("sales_repair_parts_warehouse", string.Empty);
            if (!string.IsNullOrEmpty(sysPartsWarehouse)) {
                // Wrapping the list and each option value in commas makes Contains match whole ids
                // only: with a setting of 3,12 the option 12 becomes ",12," and matches, while the
                // option 1 becomes ",1," and is disabled.
                sysPartsWarehouse = "," + sysPartsWarehouse + ",";
                this.A("#parts_warehouse_id option").ForEach((Element element) => {
                    String value = element.Attr("value").ToString();
                    value = "," + value + ",";
                    if (!sysPartsWarehouse.Contains(value)) {
                        // Options outside the configured list stay visible but are disabled; when
                        // the setting is empty, no option is disabled.
                        element.SetState(ElementState.STATE_DISABLED, 0, true);
                    }
                }
                );
            }
            if (args.ContainsKey("repairId")) {
                repairId = args["repairId"].ToInteger();
                Row row = DB.Row("aftersales.repair.TradeRepairQ.get", repairId);
                this.Q("#repair_info").Bind(row);
                this.Q("#repair_handle_info").Bind(row);
                //装载旧件仓库
                string rcvWarehouseId = row["rcv_warehouse_id"].ToString();
                // The received warehouse is preselected only when it is in the configured list;
                // with an empty setting the string stays empty, so nothing is preselected.
                if (sysPartsWarehouse.Contains("," + rcvWarehouseId + ",")) {
                    this.Q("#parts_warehouse_id").SetValue(rcvWarehouseId, true);
                }
                //检查处理状态，生成单据后，不允许二次处理。
                int repairStatus = (int)row["repair_status"];
                // Only a repair whose status is 40 keeps the revert menu enabled.
                if (repairStatus != 40) {
                    this.Q("#mnu_revert_handle").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
            //查看保修明细
            if (args.ContainsKey("status")) {
                // A status argument switches the dialog to a read-only view: the editing sections
                // and buttons are hidden and the history tab is activated.
                ForEach((Element el) => {
                    el.SetStyleAttr("display", "none");
                },
                "#repair_handle_info,#cur_goods_list,#cur_goods_list_detail,#btn_save,#btn_cancle");
                this.Q("#history").SendEvent(BehaviorEvents.ACTIVATE_CHILD);
                SetTitle("查看保修明细");
            }
            // Brings the new-warehouse selector in line with the initial state of the change_new
            // checkbox.
            OnClickChangeNew();
        }

        protected override void OnUnload() {
            partsSpecNum = null;
        }

        [Click("#btn_check_repair_type")]
        private void OnClickRepairType() {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REPAIR);
            // Refreshes the dropdown so that reasons edited in the modal show up at once.
            this.Q("#repair_type").DbRefresh();
        }

        [Click("#btn_check_error_type")]
        private void OnClickRepairErrorType() {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REPAIR_FAULT);
            this.Q("#error_type").DbRefresh();
        }

        [Click("#btn_add_spec")]
        private void OnClickAddSpec() {
            int partsWarehouseId = this.Q("#parts_warehouse_id").IntegerValue;
            // The spec selector is filtered by this warehouse, so a warehouse has to be chosen
            // first.
            if (partsWarehouseId == 0) {
                Alert("配件仓库不能为空");
                return;
            }
            var param = new OmsGoodsSpecSelectParams { Multiple = true, WarehouseId = partsWarehouseId };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK) {
                // The selector returns SpecIds and Numbers as index-aligned lists, with one entry
                // per chosen spec.
                for (int i = 0; i < param.SpecIds.Count; i++) {
                    AddTradeGoods(param.SpecIds[i], param.Numbers[i]);
                }
                // Marks every data row as changed, including rows that were already in the table.
                ForEach((Element element) => {
                    element.SetAttr("changed", "1", true);
                }, "#repair_order_goods_list>tr:not(.header)");
            }
        }

        protected void AddTradeGoods(int specId, decimal num)
        {
            //读表格判断是否已经存在
            Element tbody = this.Q("#repair_order_goods_list");
            // Matches only direct child rows whose rec_id equals the spec id, so a spec that is
            // already listed is merged into its row instead of being added twice.
            Element spec = tbody.Q(string.Format(":root > tr[rec_id={0}]", specId));
            if (spec != null) {
                refreshRepairAmount(spec);
                decimal orginNum = spec.Field("num").Value.ToDecimal(0);
                decimal orginAddNum = num.ToDecimal(0);
                // The merged quantity goes through ModelUtils.ToGoodsNum; for example, an existing
                // 2 plus 3 added gives 5.
                spec.Field("num").SetValue(ModelUtils.ToGoodsNum(orginNum + orginAddNum), true);
                SelectRow(tbody, spec);
                return;
            }
            //追加新行
            Element record = this.Q("#spec_select_temp > tr").Clone();
            record.AppendTo(tbody, true);
            SelectRow(tbody, record);
            Row r = DB.Row("goods.GoodsSpec.get", specId);
            r["num"] = ModelUtils.ToGoodsNum(num);
            record.Bind(r, "spec_id");
            refreshRepairAmount(record, true);
        }

        protected void SelectRow(Element list, Element row) {
            Element selected = list.Q("tr:checked");
            // The first SetState argument sets state bits and the second clears them, so the
            // previously checked row loses its checked and current states and only the given row
            // ends up checked.
            if (selected != null && selected != row) {
                selected.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, true);
            }
            row.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0, true);
        }

        [DblClickTR("#repair_order_goods_list")]
        [Click("#btn_chg_spec")]
        private void OnClickDelGoods() {
            // Handles both a double click on a row and the button; nothing is removed without a
            // checked row, or if the user declines the confirmation.
            if (!Exists("#repair_order_goods_list > tr:checked")) {
                Alert("请选择要删除的货品");
                return;
            }

            if (!Confirm("确认删除选中货品？")) {
                return;
            }
            // 删除单个货品，支持多选
            this.Q("#repair_order_goods_list").A(":root > tr:checked").ForEach((Element e) => {
                // Subtracts the row's amount and drops its partsSpecNum entry before the row is
                // destroyed, while its fields can still be read.
                refreshRepairAmount(e, false);
                //删除行
                e.Destroy(true, true);
            }
            );
        }

        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e) {
            Element tr = e.SelectParent("tr");
            // A row with an invalid quantity leaves repair_amount and partsSpecNum untouched, so
            // the next valid edit is measured against the last valid quantity.
            if (tr.Exists("td[field='num'][invalid]")) {
                // 输入有错误时直接返回，不处理
                return;
            }
            int recId = tr.RecId();
            int newNum = tr.Field("num").IntegerValue;
            // Needs an entry for this rec_id, which refreshRepairAmount adds when the row is
            // inserted; for a row without one, this lookup throws.
            int oldPartsSpecNum = partsSpecNum[recId];
            int spec_num_change = newNum - oldPartsSpecNum;
            decimal retailPrice = tr.Field("retail_price").DecimalValue;
            decimal repairAmount = this.Q("[field=repair_amount]").DecimalValue;
            // Adjusts the total by the difference only: changing the quantity from 2 to 5 at price
            // 10.00 adds 30.00, changing it from 5 to 1 subtracts 40.00, and a result below zero
            // becomes 0.
            repairAmount += retailPrice * spec_num_change.ToDecimal(0);
            if (repairAmount.CompareTo(0.0000m) < 0) {
                repairAmount = decimal.Round(0.0000m, 4);
            }
            this.Q("[field=repair_amount]").SetValue(decimal.Round(repairAmount, 4), true);
            partsSpecNum[recId] = newNum;
        }

        //维修金额计算
        private void refreshRepairAmount(Element specTr, bool add = true) {
            int recId = specTr.RecId();
            decimal oldPartsSpecNum = specTr.Field("num").DecimalValue;
            decimal oldSpecRetailPrice = specTr.Field("retail_price").DecimalValue;
            decimal totalAmount = oldPartsSpecNum * oldSpecRetailPrice;
            totalAmount = decimal.Round(totalAmount, 4);
            decimal repairAmount = decimal.Round(0.0000m, 4);
            if (add) {
                repairAmount = this.Q("[field=repair_amount]").DecimalValue + totalAmount;
            }
            else {
                repairAmount = this.Q("[field=repair_amount]").DecimalValue - totalAmount;
            }
            // 不应该出现负数
            if (repairAmount.CompareTo(0.0000m) < 0) {
                repairAmount = decimal.Round(0.0000m, 4);
            }
            this.Q("[field=repair_amount]").SetValue(repairAmount, true);
            if (partsSpecNum.ContainsKey(recId)) {
                if (add) {
                    int partsSpecNumIncrement = partsSpecNum[recId];
                    partsSpecNum[recId] = partsSpecNumIncrement + oldPartsSpecNum.ToInteger();
                }
                else {
                    partsSpecNum.Remove(recId);
                }
            }
            else {
                if (add) {
                    partsSpecNum[recId] = oldPartsSpecNum.ToInteger();
                }
            }
        }

        [Click("#clear_goods_list")]
        private void OnClickClearGoodsList() {
            decimal totalAmount = 0.0000m;
            //计算累计要减掉的金额
            this.Q("#repair_order_goods_list").ForEach(
            (Element element) => {
                decimal oldPartsSpecNum = element.Field("num").DecimalValue;
                decimal retailPrice = element.Field("retail_price").DecimalValue;
                decimal totalSpecAmount = oldPartsSpecNum * retailPrice;
                totalAmount = totalSpecAmount + totalAmount;
                partsSpecNum.Remove(element.RecId());
            }
            , "tr:not([deleted]):not(.header)");
            decimal repairAmount = this.Q("[field=repair_amount]").DecimalValue;
            repairAmount -= decimal.Round(totalAmount, 4);
            //不应该出现负数
            if (repairAmount.CompareTo(0m) < 0) {
                repairAmount = decimal.Round(0.0000m, 4);
            }
            this.Q("[field=repair_amount]").SetValue(repairAmount, true);
            this.Q("#repair_order_goods_list").ListViewClear();
        }

        [SelectChanged("#parts_warehouse_id")]
        private void OnChangeWarehouse() {
            // Changing the parts warehouse empties the parts table, because its parts were picked
            // from the selector filtered by the previous warehouse.
            OnClickClearGoodsList();
        }

        [Click("#btn_save")]
        private void OnSave() {
            // Takes every field of the handle form except those marked not_update or not_insert.
            Dictionary<string, object> param = this.Q("#repair_handle_info").Inputs("[field]:not([not_update]):not([not_insert])");
            param["repair_id"] = repairId;
            if (this.Q("#change_new").BoolValue) {
                ReasonSelectParams repairReasonParam = new ReasonSelectParams { Title = "保修结束语", Type = OPER_REASON_TYPE.REPAIR_COMPLETE };
                // Cancelling the closing-reason prompt aborts the whole save.
                if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, repairReasonParam) != IDOK) {
                    return;
                }
                param["repair_conclution"] = repairReasonParam.ReasonID;
                param["change_new"] = true;
                param["new_warehouse_id"] = this.Q("#new_warehouse_id").IntegerValue;
            }
            List<object> parts = new List<object>();
            // Each data row not marked deleted becomes an object holding spec_id and the raw num
            // field value.
            this.Q("#repair_order_goods_list").ForEach((Element element) => {
                var spec_id = element.RecId();
                var num = element.Field("num").Value;
                parts.Add(new { spec_id, num });
            }, "tr:not([deleted]):not(.header)");
            param.Add("parts_warehouse_id", this.Q("#parts_warehouse_id").IntegerValue);
            param.Add("parts", parts);
            DB.Call("wms.stockrepair.StockRepair.handle", param);
            if (this.Q("#change_new").BoolValue) {
                Alert("换新成功，已生成订单!");
            }
            else {
                Alert("保修处理成功");
            }
            EndDialog(IDOK);
        }

        [Click("#btn_cancle")]
        private void OnCancle() {
            EndDialog(IDCANCEL);
        }

        [Expanded("#bottom_tabs")]
        private void ChangeTab() {
            // Reads repairId straight from args, so the tab binding expects the dialog to have
            // been opened with one.
            this.BindTab("#bottom_tabs", OnBindTab, args["repairId"]);
        }

        private void OnBindTab(string name, Element el, int repair_id) {
            switch (name) {
                //处理记录
                case "repair_order_history":
                    el.Q("#repair_order_handle_history").DbBind("aftersales.repair.TradeRepairQ.listRepairHandle", repair_id);
                    break;
            }
        }

        [ClickTR("#repair_order_handle_history")]
        private void OnClickHandleHistoryTr() {
            // Loads the parts of the checked history entry; a click that leaves no row checked
            // does nothing.
            Element row = Q("#repair_order_handle_history > tr:checked:not(.header)");
            if (row != null) {
                Q("#repair_order_goods_list_history").DbBind("aftersales.repair.TradeRepairQ.listHandleDetail", row.RecId());
            }
        }

        [SelectChanged("#change_new")]
        private void OnClickChangeNew() {
            Element warehouseSelect = this.Q("#new_warehouse_id");
            // When change_new is checked, the warehouse selector is shown and its disabled state
            // is cleared; when unchecked, it is hidden, disabled and reset to 0.
            if (this.Q("#change_new").BoolValue) {
                warehouseSelect.Parent.SetStyleAttr("display", "block");
                warehouseSelect.SetState(0, ElementState.STATE_DISABLED, true);
            }
            else {
                warehouseSelect.Parent.SetStyleAttr("display", "none");
                warehouseSelect.SetState(ElementState.STATE_DISABLED, 0, true).SetValue(0);
            }
        }

        [Command("#mnu_revert_handle")]
        private void OnRevertOneceHandle() {
            Element row = Q("#repair_order_handle_history > tr:checked:not(.header)");
            if (row != null) {
                // Reverts the checked history entry on the server; without a checked row, nothing
                // is sent.
                DB.Call("wms.stockrepair.StockRepair.revertHandle", row.RecId());
                Alert("驳回成功");
            }
        }
    }
}
