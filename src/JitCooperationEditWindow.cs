/*
 * Edits one cooperation record whose rec id is the window argument. OnLoad binds the record's
 * fields. Saving sends the updatable fields, rec_id and the selected rule's caption to
 * saveCooperation, the same procedure the detail window uses to add records, and then closes with
 * result 1 so that the caller refreshes its list.
 */
using System.Collections.Generic;

using Htmlayout;

using LorreZo.Control;
using LorreZo.Model;

using CommonUtil;

using hg = System.Collections.Generic.Dictionary<string, object>;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_cooperation_edit.html",
            Title = "编辑常态",
            Width = 550, Height = 240)]

    class JitCooperationEditWindow : BaseWindow<int>
    {
        public JitCooperationEditWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#cooperation_info").Bind("sales.jit.JitApiGoods.getCooperationById", args);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int warehouse = this.Field("warehouse_id").IntegerValue;
            if(warehouse == 0 && !Confirm("仓库为“无”，是否保存?"))
            {
                return;
            }
            // Fields marked not_update or not_insert are left out of the saved values.
            var inputs = Q("#cooperation_info").Inputs("[field]:not([not_update]):not([not_insert])");
            inputs.Add("rec_id", args);
            inputs.Add("rule_name", Q("[field='stock_syn_rule_id'] > caption").StringValue);

            DB.Call("sales.jit.JitApiGoods.saveCooperation", inputs);
            this.EndDialog(1);
        }
    }
}
