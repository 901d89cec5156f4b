/*
 * Sets the warehouse that JIT refunds are stocked into, either as one global value or as a table
 * of per-case rules, depending on the int argument. With 0 it shows the global selector and saves
 * it through the system settings call. With any other value it shows the rule table, whose add,
 * modify and delete actions open the edit window or call the JitPo services and then reload rows.
 */
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/jit/jit_refund_stockin_warehouse_setting.html",
        Title = "JIT退货仓库设置",
        Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 640, Height = 420)]
    class JitRefundStockinWarehouseSetting : BaseWindow<int>
    {
        [Bind("#jit_refund_stockin_warehouse_config")]
        Element table;

        protected override void OnLoad()
        {
            // Zero selects global mode; the .global and .custom blocks are only revealed through
            // their display style.
            if (args == 0)
            {                
                A(".global").ForEach(o => o.SetStyleAttr("display", "block"));
                Element global = Q("[key='jit_refund_stockin_warehouse']");
                global.SetValue(DB.Cfg.Get(CfgKey.JIT_REFUND_STOCKIN_WAREHOUSE));                
                // The caption text seen at load is kept as old_value, so the save can send both
                // the previous and the new warehouse name.
                global.SetAttr("old_value", global.Child(0).GetText());
            }
            else
            {
                A(".custom").ForEach(o => o.SetStyleAttr("display", "block"));
                table.DbBind("sales.jit.JitPo.queryRefundStockinWarehouseConfig");
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Element global = Q("[key='jit_refund_stockin_warehouse']");
            string selectedWarehouseId = global.StringValue;
            string oldValue = global.Attr("old_value");
            string selectedWarehouseName = global.Child(0).GetText();
            // The saved value has the form id;previous name;new name. For example, it is 5;A;B
            // when warehouse B with id 5 replaces A.
            string value = selectedWarehouseId + ";" + oldValue + ";" + selectedWarehouseName;
            DB.Call("setting.SysSetting.set", CfgKey.JIT_REFUND_STOCKIN_WAREHOUSE, value, "system");
            Alert("保存成功！", false, CommonUtils.DefaultCaption);
            EndDialog(AppConst.RetOk);
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            // Argument 0 makes the editor create a new rule.
            this.DoModal<JitRefundStockinWarehouseSettingEdit, int>(null, 0);
            table.DbRefresh();
        }

        [Click("#btn_modify")]
        void OnClickModify()
        {
            var row = table.SelectedRow();
            if (row == null)
            {
                Alert("未选中策略!", false, CommonUtils.DefaultCaption);
                return;
            }
            this.DoModal<JitRefundStockinWarehouseSettingEdit, int>(null, row.RecId());
            List<long> Ids = new List<long>() { row.RecId() };
            // Only the edited row is fetched again by rec_id, instead of reloading the whole
            // table.
            this.RebindSelected("#jit_refund_stockin_warehouse_config", "sales.jit.JitPo.getRefundStockinWarehouseConfig",
                "rec_id", Ids, "sales.jit.JitPo.queryRefundStockinWarehouseConfig", true);
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            var Ids = table.SelectedRowsId(false);
            if (Ids.Count == 0)
            {
                Alert("未选中策略!", false, CommonUtils.DefaultCaption);
                return;
            }
            if (!Confirm("确定删除选定的策略吗？", CommonUtils.DefaultCaption))
                return;
            DB.Call("sales.jit.JitPo.deleteRefundStockinWarehouseConfig", Ids);
            table.DbRefresh();
        }
        
    }
}
