/*
 * Moves a quantity of one stock row to another shelf position. StockMovePosition opens with the
 * stock number and the zone last used for the warehouse. The user picks a target position or the
 * zone's default one. On save it sends one detail line, with capacity settings, to
 * wms.MoveOrder.fastMoveCreate. Reported conflicts open an error list whose button asks for a
 * password and repeats the call with it; a successful move saves the zone and closes the dialog.
 */
using CommonUtil;
using System;
using System.Collections.Generic;

using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// Arguments describing the source stock row: PositionId is where the stock moves from, and
    /// StockNum fills the quantity box.
    /// </summary>
    class StockMoveParams
    {
        public Int32 WarehouseId;
        public int SpecId;
        public bool Defect;
        public int PositionId;
        public int BatchId;
        public decimal StockNum;
        public decimal ReserveNum ;
        public string ExpireDate = string.Empty;
    }

    [Window(View = "stock/stock_query/stock_move_position.html", Width = 320, Height = 250, Title = "移位调整", Style = Style.WS_CAPTION | Style.WS_SYSMENU)]
    class StockMovePosition : BaseWindow<StockMoveParams>
    {
        protected override void OnLoad()
        {
            Q("#move_num").SetValue(args.StockNum);
            Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId, -1);

            // The last target zone is stored per warehouse under target_zone_id plus the warehouse
            // id, for example target_zone_id5, and defaults to 0.
            Q("#zone_list").SetValue(LDB.Cfg.Get("target_zone_id" + args.WarehouseId, 0));
        }

        protected override void OnUnload()
        {
        }

        [SelectChanged("#zone_list")]
        private void OnZoneIdChange()
        {           
            Q("#position_no").SetValue(String.Empty);
            // Changing zone discards the chosen position, so a position from the old zone cannot
            // be saved.
            toPositionId = 0;
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            int zoneId = Q("#zone_list").IntegerValue;
            // The picker is locked to the current zone. A confirmed choice updates the target id,
            // zone and position number, and also the min and max capacity texts when a capacity
            // row exists.
            PositionSelectParams param = new PositionSelectParams() { WarehouseId = this.args.WarehouseId, LockZoneId = true, ZoneId = zoneId };
            if (this.DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == IDOK)
            {
                toPositionId = param.PositionId;
                Q("#zone_list").SetValue(param.ZoneId);
                Q("#position_no").SetValue(param.PositionNO);

                Row row = DB.Row("wms.PositionCapacity.getCapacityByPositionAndSpec", toPositionId, args.SpecId);
                if (row != null)
                {
                    Q("#min_capacity").SetText(row.GetValue("min_capacity", 0M).ToDecimal());
                    Q("#max_capacity").SetText(row.GetValue("max_capacity", 0M).ToDecimal());
                }
            }
        }

        [Click("#btn_use_default_position")]
        private void OnClickUseDefaultPosition()
        {
            Q("#position_no").SetValue(string.Empty);
            // The old target is cleared first, so a missing zone or missing default position
            // leaves no target selected.
            toPositionId = 0;
           
            Int32 zone_id = Q("#zone_list").IntegerValue;
            // -1 means no zone is chosen.
            if (zone_id == -1)
            {
                Alert("请选择货区");
                return;
            }

            Row row = DB.Row("wms.StockShelve.toDefaultPosition", this.args.WarehouseId, zone_id, this.args.SpecId, this.args.Defect);
            if (row == null)
            {
                Alert("无默认货位");
                return;
            }
            Q("#position_no").SetValue(row["position_no"]);
            toPositionId = row["position_id"].ToInteger();
        }

        [Click("#default_position")]
        private void OnClickRecordCustomerInfo(Element e)
        {
            // The capacity inputs are shown only while #default_position is checked, and save
            // validates them only in that case.
            if (e.BoolValue)
            {
                Q("#capacity").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#capacity").SetStyleAttr("display", "none");
            }
        }

        [Click("#btn_save")]
        private void OnSaveWarehouse()
        {

            // Kept in fields because the force-occupy callback reuses these values later.
            num = Q("#move_num").DecimalValue;
            minCapacity = Q("#min_capacity").DecimalValue;
            maxCapacity = Q("#max_capacity").DecimalValue;
            if (num == 0)
            {
                Alert("数量不能为0");
                return;
            }
            // Rejects a target equal to the source position. With no target chosen, toPositionId
            // is 0.
            if (args.PositionId == toPositionId)
            {
                Alert("源货位和目标货位不能相同");
                return;
            }
            // With the default position checked, max capacity must be above zero and above the min
            // value. For example, min 10 with max 10 throws.
            if (Q("#default_position").BoolValue)
            {
                if (maxCapacity <= 0)
                    throw new AlertException("“最大容量”不能为零");
                if (maxCapacity <= minCapacity)
                    throw new AlertException("“最大容量”必须大于“上架提示值”");
            }
            Dictionary<string, object> orderInfo = new Dictionary<string, object>()  { { "warehouse_id", args.WarehouseId } };
            Dictionary<string, object> detail = new Dictionary<string, object>();
            detail.Add("from_position_id", this.args.PositionId);
            detail.Add("to_position_id", toPositionId);
            detail.Add("spec_id", this.args.SpecId);
            detail.Add("num", num);
            detail.Add("defect", this.args.Defect);
            detail.Add("batch_id", this.args.BatchId);
            detail.Add("expire_date", this.args.ExpireDate);
            // The checkbox state goes as the last argument. Each row of the returned list carries
            // the position_no and spec_no shown in the error window.
            List<Object> errorList = (List<Object>)DB.Call("wms.MoveOrder.fastMoveCreate", orderInfo, detail, minCapacity, maxCapacity, Q("#default_position").BoolValue );

            if (errorList.Count > 0)
            {
                TupleList buttons = new TupleList { { "btn_force_revert", "强制占用" } };
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() { Title = "移位单强制占用失败列表", Key = "order_id", Head = new TupleList { { "position_no", "货位" }, { "spec_no", "商家编码" } }, Rows = errorList, Buttons = buttons, Click = new Action<Window, string>((self, btn) =>
                {
                    // Runs when an error-list button is clicked and repeats the same call with the
                    // entered password. A cancelled prompt does nothing and leaves both windows
                    // open.
                    string password = GetForceRevertPwd();
                    if (doRevert)
                    {
                        DB.Call("wms.MoveOrder.fastMoveCreate",orderInfo, detail, minCapacity, maxCapacity, Q("#default_position").BoolValue, password);
                        Alert("保存成功");
                        LDB.Cfg["target_zone_id" + args.WarehouseId] = Q("#zone_list").IntegerValue;
                        EndDialog(1);
                    }
                }) });
            }
            else
            {
                LDB.Cfg["target_zone_id" + args.WarehouseId] = Q("#zone_list").IntegerValue;
                Alert("移位完成");
                EndDialog(1);
            }
        }

        /// <summary>
        /// Sets doRevert from the prompt result; the callback reads that flag right after this call
        /// to decide whether to repeat the save.
        /// </summary>
        protected string GetForceRevertPwd()
        {
            TextInput textInput = new TextInput();
            textInput.Title = "请输入强制占用密码:";
            textInput.Password = true;
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { textInput }) == IDOK)
            {
                doRevert = true;
                return textInput.Value;
            }
            doRevert = false;
            return String.Empty;
        }
        /// <summary>
        /// These fields are shared between OnSaveWarehouse and the force-occupy callback. They also
        /// hold the chosen target position, which is 0 when none is chosen.
        /// </summary>
        private ErrorListWindow errorWin = null;
        bool doRevert = false;
        private int toPositionId = 0;
        decimal num = 0;
        decimal minCapacity = 0;
        decimal maxCapacity = 0;
    }

}
