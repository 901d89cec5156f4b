/*
 * Warehouse selection dialogs built on TextInputWindow. On OK, WarehouseTextInputWindow walks args
 * and the body's children in step. For each select input it reads the integer value, runs a server
 * warehouse-permission check on it, and stores it as JSON under PersistKey when one is set. It
 * then ends with 1. VirtualWarehouseTextInputWindow changes only the title.
 */
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo;
using CommonUtil;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "common/text_input.html",
        Title = "请输入...", Width = 400, Height = 260)]
    public class WarehouseTextInputWindow : TextInputWindow
    {
        public WarehouseTextInputWindow() : base()
        { }

        [Click("#btn_ok")]
        void OnSave()
        {
            var body = Q("body");
            int index = 0;
            foreach (var input in args)
            { // args中包含所有输入框
                // Input i is expected in body child i, with its value in that child's second
                // child.
                var bar = body.Child(index);
                object savedVal = null;
                if (input is SelectInput)
                { // 选择输入框
                    var sel = (SelectInput)input;
                    sel.Value = bar.Child(1).IntegerValue;
                    savedVal = sel.Value;
                    DB.Call("setting.strategy.VirtualWarehouse.checkWarehouseRight", sel.Value, true);
                }

                // Only select inputs set savedVal, so other input kinds are neither read nor saved
                // here.
                if (! string.IsNullOrEmpty(input.PersistKey) && savedVal != null)
                { // 需要持久化
                    LDB.Cfg.Set(input.PersistKey, JSON.Stringify(savedVal));
                }
                index++;
            }

            EndDialog(1);
        }
    }


    [Window(View = "common/text_input.html",
        Title = "请选择货品的虚拟仓", Width = 400, Height = 260)]
    public class VirtualWarehouseTextInputWindow : TextInputWindow
    {
        public VirtualWarehouseTextInputWindow() : base()
        { }
    }
}
