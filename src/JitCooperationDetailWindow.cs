/*
 * Manages JIT cooperation records (常态). It adds a record from the filter bar, enables or disables
 * selected rows, switches a row's sync rule or warehouse, binds JITX province warehouses and opens
 * the edit dialog. Each change goes through a database procedure, and most are followed by a
 * refresh of #cooperation_list. Actions on one record read it from the selected row and stop with
 * an alert when there is none.
 */
using System.Collections.Generic;
using System.Linq;

using Htmlayout;

using LorreZo.Control;
using LorreZo.Model;

using CommonUtil;

using hg = System.Collections.Generic.Dictionary<string, object>;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_cooperation_detail.html",
            Title = "常态设置",
            Width = 800, Height = 600)]

    class JitCooperationDetailWindow : BaseWindow<int>
    {
        public JitCooperationDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#cooperation_list").DbBind("sales.jit.JitApiGoods.getCooperation");
        }

        [Click("#btn_save")]
        private void SaveCooperation()
        {
            int shopId = this.Q("#shop_id").IntegerValue;
            if (shopId == 0)
            {
                Alert("请选择店铺");
                return;
            }

            string cooperationNo = this.Q("#cooperation_no").StringValue;
            if (cooperationNo == string.Empty)
            {
                Alert("请填写常态编码");
                return;
            }

            int warehouseId = this.Q("#warehouse_id").IntegerValue;
            // A warehouse id of 0 means no warehouse; it is saved only after the user confirms.
            if (warehouseId == 0 && !Confirm("仓库为“无”，是否保存?"))
            {
                return;
            }

            hg queryParam =  this.ToQueryParam(".flat_bar", "[qp]");
            // The rule name is taken from the caption text of the sync rule selector so that it is
            // saved along with the rule id.
            queryParam["rule_name"] = this.Q("[qp='syn_rule_id'] > caption").StringValue;

            DB.Call("sales.jit.JitApiGoods.saveCooperation", queryParam);

            Alert("保存成功");
            // Only the code and brand fields are cleared, so the shop, warehouse and rule stay set
            // for the next entry.
            this.Q("#cooperation_no").Clear();
            this.Q("#brand_no").Clear();
            Q("#cooperation_list").DbRefresh();
        }

        [Command("#mun_disabled,#mun_un_disabled")]
        private void ToIsDisabled(Element e)
        {
            // The same handler serves both menu items; each item's value attribute carries the
            // flag that is applied to all selected rows.
            int disabled = e.Attr("value").ToInteger();
            List<int> recIdList = Q("#cooperation_list").SelectedRowsId();
            DB.Call("sales.jit.JitApiGoods.disableCooperation", disabled, recIdList);
            Q("#cooperation_list").DbRefresh();
        }

        [Command("#mnu_ref_stock_template li")]
        private void changeCooperationTemplate(Element e)
        {
            // The confirmation comes before the selection check, so the user may confirm and only
            // then be told to pick a row.
            if (!Confirm("是否修改常态同步策略?(注:会将常态对应的未设置自定义同步策略的平台货品同步规则修改为当前同步规则)"))
            {
                return;
            }

            // The rule id comes from the clicked list item's value attribute, defaulting to 0, or
            // from the element's own value when it is not an li.
            int ruleId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            // With no row selected the user is asked to pick a cooperation first.
            Element selected = Q("#cooperation_list").SelectedRow();
            if (selected == null)
            {
                Alert("请选择常态");
                return;
            }
            int recId = selected.GetData("rec_id", 0);

            // The update can touch many platform goods, so it runs inside DB.Protect with the same
            // arguments the other long calls in these windows use.
            using (DB.Protect(true, 180000))
            {
                DB.Call("sales.jit.JitApiGoods.updateCooperationSynRule", recId, ruleId);
            }

            Alert("引用同步策略完成");
            Q("#cooperation_list").DbRefresh();
        }

        [Command("#mnu_chg_warehouse li")]
        private void changeCooperationWarehouse(Element e)
        {
            int warehouse = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            Element selected = Q("#cooperation_list").SelectedRow();
            if (selected == null)
            {
                Alert("请选择常态");
                return;
            }
            int recId = selected.GetData("rec_id", 0);
            DB.Call("sales.jit.JitApiGoods.changeCooperationWarehouse", recId, warehouse);
            Q("#cooperation_list").DbRefresh();
        }

        [Click("#btn_down_warehouse")]
        private void BtnDownloadWarehouse()
        {
            // The window's own argument is passed on to the warehouse download dialog.
            if (this.DoModal<JitxWarehouseDownloadWindow, int>(null, args) == IDOK)
            {
                Alert("下载仓库成功");
            }
        }

        [Click("#btn_bind_warehouse")]
        [Command("#mun_jitx_warehouse")]
        private void CommandJitxWarehouse()
        {
            Element row = this.Q("#cooperation_list > tr:checked");
            if (row == null)
            {
                this.Alert("选择的常态无效,请重新选择!");
                return;
            }

            int coop_id = row.RecId();
            // The ids already bound to the checked cooperation are turned into an int array so
            // that the multi-select opens with them ticked.
            List<object> idList = DB.Call("sales.jit.JitApiGoods.getBindJitxWarehouseByCoopId", coop_id) as List<object>;
            object[] bindIdList = idList.ToArray();
            int[] bindIdListInt = new int[idList.Count];
            int i = 0;
            foreach (object o in idList)
            {
                int id = o.ToInteger();
                bindIdListInt.SetValue(id, i);
                i++;
            }
            MultipleSelectInput jitWarehouse = new MultipleSelectInput
            {
                Title = "唯品会省仓:",
                BindSQL = "sales.jit.JitWarehouse.getJitxWarehouseColumnList",
                Value = bindIdListInt,
            };
            // Cancelling leaves the bindings as they are; on OK the ids chosen in the dialog are
            // sent with the cooperation id to bindJitxWarehouse.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { jitWarehouse }) != IDOK)
            {
                return;
            }
            int[] bindId = jitWarehouse.Value;
            DB.Call("sales.jit.JitApiGoods.bindJitxWarehouse", bindId, coop_id);
        }


        [Command("#btn_chg")]
        [DblClickTR("#cooperation_list > tr")]
            
        private void OnEditCooperation()
        {
            Element selected = Q("#cooperation_list").SelectedRow();
            if (selected == null)
            {
                Alert("请选择常态");
                return;
            }
            // The list is refreshed only when the edit dialog returns OK.
            if (this.DoModal<JitCooperationEditWindow, int>(null, selected.RecId()) == IDOK)
            {
                Q("#cooperation_list").DbRefresh();
            }
        }
    }
}
