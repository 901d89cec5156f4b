/*
 * Dialog that reads an alert stock number and an "other" checkbox for the virtual warehouse passed
 * in args. It validates the number, asks for confirmation, saves it with one DB call, and closes
 * with result 1.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
        View = "setting/strategy/virtual_warehouse_alarm_stock.html",
        Title = "虚拟仓警戒库存",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE,
        Width = 400,
        Height = 200
    )]
    class VirtualStockAlertWindow : BaseWindow<VirtualWarehouseOrderObj>
    {
        public VirtualStockAlertWindow()
        {
            
        }

        protected override void OnLoad()
        {
            
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            object alarmNumValue = Q("#alarm_stock").Field("num").Value;
            // The raw value is checked before IntegerValue is read, so a blank entry gets its own
            // prompt rather than reaching the numeric check.
            if (alarmNumValue.ToString() == string.Empty)
            {
                Alert("请填写警戒库存");
                return;
            }

            int alarmNum = Q("#alarm_stock").Field("num").IntegerValue;
            bool isOther = Q("#alarm_stock").Field("other").BoolValue;
            if(alarmNum < 0)
            {
                Alert("警戒库存应大于等于0");
                return;
            }
            if (!Confirm("确认保存警戒库存？"))
                return;

            // When "other" is checked, only the virtual warehouse id is sent, with nulls for the
            // system warehouse and spec ids; otherwise all three ids from args are passed.
            if (isOther)
            {
                DB.Call("setting.strategy.VirtualWarehouse.alarmStockChange", args.virWarehouseId, null, null, alarmNum);
            }
            else
            {
                DB.Call("setting.strategy.VirtualWarehouse.alarmStockChange", args.virWarehouseId, args.sysWarehouseId, args.specId, alarmNum);
            }
            // Only a completed save closes with 1; every early return leaves the dialog open.
            EndDialog(1);
        }
    }
}
