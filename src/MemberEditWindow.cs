/*
 * Edits or creates one member record in a dialog. OnLoad picks the mode from the integer argument.
 * A positive value is the id of a member to load and lock, and anything else starts a new member
 * under a generated number. Choosing a level fills in discount and total score, and the cost
 * amount and cost score fields convert into each other through the score ratio read at load.
 * OnSave checks customer, level and discount in that order, then inserts or updates and closes
 * with result 1.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/member/member_edit.html", Title = "会员编辑", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 900, Height = 600)]
    class MemberEditWindow : BaseWindow<int>
    {
        int memberId;
        /// <summary>
        /// Points per unit of cost amount, read from the crm_member_score_ratio setting, or 0 when
        /// that setting is absent.
        /// </summary>
        decimal scoreRatio;
        protected override void OnLoad()
        {
            scoreRatio = DB.Cfg.Get("crm_member_score_ratio", "0").ToDecimal();
            if (args > 0)
            {
                // Edit mode hides the customer picker and disables number, level, discount and the
                // score fields, so only the remaining fields can change.
                memberId = args;
                var info = DB.Row("crm.Member.curSelect", memberId);
                Q("#member_info").Bind(info);
                Q("#customer_info").DbBind("crm.Customer.get", info["customer_id"]);

                Q("#btn_select_customer").SetStyleAttr("display", "none");
                ForEach((e) => { e.SetState(ElementState.STATE_DISABLED); }, "edit[field='member_no'],#level_id,#discount,edit[field='total_score'],edit[field='cost_score'],#cost_amount");
                SetTitle("会员修改");
            }
            else
            {
                var sysNO = DB.Call("setting.SysNoCfg.getSysNO", "member");
                Q("[field='member_no']").SetValue(sysNO);
            }
        }

        [Click("#btn_select_customer")]
        void OnClickSelectCus()
        {
            CustomerSelectParams p = new CustomerSelectParams();
            var ret = DoModal<CustomerSelectWindow, CustomerSelectParams>(null, p);
            if (ret == 1)
            {
                Q("#customer_info").DbBind("crm.Customer.get", p.CustomerId);
            }
        }


        [Click("#btn_save")]
        void OnSave()
        {
            int cusId = Q("#customer_info").RecId();
            if (cusId == 0)
            {
                Alert("请选择用户");
                return;
            }
            int levelId = Q("#level_id").IntegerValue;
            if (levelId == 0)
            {
                Alert("请选择会员等级");
                return;
            }
            decimal discount = Q("#discount").DecimalValue;
            if (discount == 0)
            {
                Alert("请输入折扣");
                return;
            }

            // Fields marked not_update or not_insert are left out, and customer_id is taken from
            // the bound customer row rather than from an input.
            var item = Q("#member_info").Inputs("[field]:not([not_update]):not([not_insert])");
            item["customer_id"] = cusId;
            if (memberId != 0)
            {
                DB.Call("crm.Member.update", item, memberId);
                Alert("修改成功");
            }
            else
            {
                DB.Call("crm.Member.insert", item);
                Alert("新建成功");
            }
            EndDialog(1);
        }

        [SelectChanged("#level_id")]
        void OnChangeLevel()
        {
            int levelId = Q("#level_id").IntegerValue;
            if (levelId != 0)
            {
                var info = DB.Row("crm_member_level_get", levelId);
                Q("#discount").SetValue(info["discount"]);
                Q("#total_score>edit").SetValue(info["satisfy_score"]);
            }
            else
            {
                // With no level chosen, the discount falls back to 1 and the total score to 0.
                Q("#discount").SetValue(1);
                Q("#total_score>edit").SetValue(0);
            }
        }

        [EditValueChanged("#cost_amount")]
        void OnChangeCostAmount()
        {
            string amount = Q("#cost_amount").StringValue;
            if (string.IsNullOrEmpty(amount))
            {
                return;
            }
            // With a ratio of 2, an amount of 50 gives a cost score of 100; a ratio of 0 always
            // yields 0.
            Q("#cost_score>edit").SetValue(scoreRatio * amount.ToDecimal());
        }


        [EditValueChanged("#cost_score>edit")]
        void OnChangeCostScore()
        {
            int score = Q("#cost_score>edit").IntegerValue;
            // A zero score leaves the amount as it is.
            if (score == 0)
            {
                return;
            }
            // The ratio check avoids dividing by zero; with a ratio of 2, a score of 100 gives an
            // amount of 50, formatted by ToString(4, false).
            if (scoreRatio != 0)
            {
                Q("#cost_amount").SetValue((score.ToDecimal() / scoreRatio.ToDecimal()).ToString(4, false));
            }
        }

    }
}
