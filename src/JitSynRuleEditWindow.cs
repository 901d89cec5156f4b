/*
 * Edits the stock sync rule of the JIT platform goods whose rec ids are the argument. For a single
 * rec id it binds that record and enables the rule details only when the record has its own rule
 * id. It also turns stock_syn_mask into checked condition widgets. For several ids the details are
 * marked deleted. Saving either restores the default rule or rebuilds the mask from the widgets
 * and sends the fields to updateSynRule for all ids.
 */
using System;
using System.Collections.Generic;

using Htmlayout;

using LorreZo.Control;
using LorreZo.Model;

using CommonUtil;

using hg = System.Collections.Generic.Dictionary<string, object>;
using System.Data;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/syn_rules_edit.html",
            Title = "库存同步策略",
            Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME,
            Width = 1024, Height = 600)]

    class JitSynRuleEditWindow : BaseWindow<List<long>>
    {
        public JitSynRuleEditWindow()
        {
        }

        protected override void OnLoad()
        {
            if (args.Count == 1)
            {
                long recId = args[0];
                this.Q("#rule_info").DbBind("sales.jit.JitApiGoods.get", recId);
                
                int ruleId = this.Q("#rule_info").GetData("stock_syn_rule_id", 0);
                // A rule id of 0 means the record uses the default rule, so the details are
                // disabled and the radio with value 1 is checked.
                if (ruleId == 0)
                {
                    this.Q("#rule_detail").ChangeState(true, ElementState.STATE_DISABLED);
                }
                else
                {
                    this.Q("#rule_detail").ChangeState(false, ElementState.STATE_DISABLED);
                }

                this.Q(string.Format("widget[name=bUserRule][value={0}]", ruleId == 0 ? 1 : 0))
                    .SetValue(true, true);

                //获取库存同步设置
                int mask = this.Q("[field=stock_syn_mask]").IntegerValue;

                // 524288 is 1 << 19, the bit of the widget with stock=20, which is stored
                // inverted: that widget is checked when the bit is clear. The bit is then removed
                // so that the loop below skips it.
                if ((mask & 524288) > 0)
                {
                    mask = mask & ~524288;
                }
                else
                {
                    Q("#condition>div>widget[stock=20]").SetState(ElementState.STATE_CHECKED);
                }
                // Bit n, counted from 0, checks the widget with stock=n+1; for example, mask 5
                // (binary 101) checks stock=1 and stock=3.
                for (int t = 1; mask > 0; mask >>= 1, t++)
                {
                    if ((mask & 1) != 0)
                        Q(string.Format("#condition>div>widget[stock={0}]", t)).SetState(ElementState.STATE_CHECKED);
                }
            }
            else
            {
                Q("#rule_detail").SetAttr("deleted", string.Empty);
            }
        }

        [ButtonStateChanged("widget[name='bUserRule']")]
        private void OnRadioChanged()
        {
            int radio = Q("widget[name=bUserRule]:checked").AttrInt("value", 0);

            this.Q("#rule_detail").SetAttr("deleted");
            // A radio value above 0 disables the details.
            this.Q("#rule_detail").ChangeState(radio > 0, ElementState.STATE_DISABLED);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            if (!Validate())
            {
                return;
            }

            if (Q("widget[type=radio]").BoolValue)//使用默认规则
            {

                DB.Exec("sales.jit.JitApiGoods.restoreSynRule", args);
            }
            else//保存个性化策略
            {
                object stockSynWarehouses = Q("[field=stock_syn_warehouses]").Value;
                if (stockSynWarehouses == null)
                {
                    Alert("请选择仓库");
                    return;
                }

                decimal stockSynMin = Q("[field=stock_syn_min]").DecimalValue;
                decimal stockSynMax = Q("[field=stock_syn_max]").DecimalValue;
                // A minimum that is not below the maximum is refused unless the maximum is 0. For
                // example, min 10 with max 10 fails, while min 10 with max 0 passes.
                if (stockSynMin.CompareTo(stockSynMax) > -1 && !stockSynMax.Equals(0m))
                {
                    Alert("最大库存不能小于或等于最小库存");
                    return;
                }

                //获取容量因数之和
                int stockMask = 0;//保存页面容量因数
                ForEach((element) =>
                {
                    int flagValue = element.AttrInt("stock", 0);
                    //20刷新可售库存特殊处理
                    if (flagValue != 20)
                    {
                        if (element.BoolValue)
                        {
                            // Each checked widget adds 1 << (stock - 1), so checking stock=1 and
                            // stock=3 gives a mask of 5.
                            stockMask = stockMask + (1 << (flagValue - 1));
                        }
                    }
                    else
                    {
                        // The stock=20 widget adds its bit 524288 only when it is unchecked, which
                        // matches the inverted reading in OnLoad.
                        if (!element.BoolValue)
                        {
                            stockMask = stockMask + (1 << (flagValue - 1));
                        }
                    }
                }, "#condition>div>widget[stock]");

                this.Q("[field=stock_syn_mask]").SetValue(stockMask);

                Q("[field=stock_syn_rule_no]").SetValue(string.Empty);

                var inputs = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                // Warehouses are sent as the field's string value, and stock_syn_rule_no is
                // removed from the inputs.
                inputs["stock_syn_warehouses"] = Q("[field=stock_syn_warehouses]").StringValue;
                inputs.Remove("stock_syn_rule_no");
                DB.Call("sales.jit.JitApiGoods.updateSynRule", args, inputs);
            }

            Alert("设置成功！");
            this.EndDialog(1);
        }
    }
}
