/*
 * Adds checks on top of the shared config window for trade merge settings. The unpaid-minutes
 * field is shown only when the warning range has bit 32 set, the merge count is clamped to 200,
 * and a wait longer than 4320 minutes is reverted to the value read at load. Before saving, a
 * confirmation is asked when a time source was changed and the result is trade time source 2 with
 * pay time source 0.
 */
using Htmlayout;
using LorreZo;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/trade_merge_rule.html", Title = "订单合并",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX,
        Width = 800, Height = 650)]
    class TradeMergeRuleWindow : SimpleConfigWindow
    {
        /// <summary>
        /// Value of the wait field as loaded. An edit above 4320 is reset to this value.
        /// </summary>
        int unpayMin = 0;

        static int MERGE_PAY_TIME_EARLY_TIME = 0;
        static int MERGE_TRADE_TIME_EARLY_TIME = 1;
        static int MERGE_TRADE_TIME_LATER_TIME = 2;
        static int MERGE_TRADE_TIME_BY_PAY_TIME = 3;
        static int MERGE_PAY_TIME_LATER_TIME = 1;
        /// <summary>
        /// Set once either time source select changes. The save confirmation is asked only after
        /// that.
        /// </summary>
        bool timeConfig = false;

        protected override void OnLoad()
        {
            base.OnLoad();
            // Runs once here so the field's visibility matches the loaded value: 33 includes bit
            // 32 and shows the field, while 1 does not and hides it.
            OnUnmergeWarnRangeChanged();
            unpayMin = Q("[key='order_check_warn_unpay_min']").GetValue().ToInteger();
        }


        //选择预警订单
        [Htmlayout.PopupDismissed("[key='order_check_warn_has_unmerge_range']")]
        void OnUnmergeWarnRangeChanged()
        {
            int value = Q("[key='order_check_warn_has_unmerge_range']").IntegerValue;
            if ((value & 32) == 0)
            {
                Q("#unpay_min").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#unpay_min").SetStyleAttr("display", "block");
            }
        }

        [Htmlayout.EditValueChanged("[key='sales_merge_max_count']")]
        void OnChangeMergeMaxCount()
        {
            int varMax = Q("[key='sales_merge_max_count']").IntegerValue;
            if (varMax > 200)
            {
                Q("[key='sales_merge_max_count']").SetValue(200);
            }
        }

        //最迟等待时限
        [Htmlayout.EditValueChanged("[key='order_check_warn_unpay_min']")]
        void delayTimeCheck(Element e)
        {
            if (e.GetValue().ToInteger() > 4320)
            {
                Alert("标记未付款的同名未合并的时间最多为4320分钟(3天)");
                e.SetValue(unpayMin);
            }
        }

        [Htmlayout.Click("#btn_save")]
        protected void OnMergeClickSave()
        {
            // A declined confirmation stops the save.
            if (!SaveCheck()) return;
            OnClickSave();
        }

        // 合并订单时，根据下单时间的判断返回
        [Htmlayout.SelectChanged("[key='sales_merge_trade_time_source'],[key='sales_merge_pay_time_source']")]
        void isSelectChangeTimeConfig()
        {
            timeConfig = true;
        }

        private bool SaveCheck()
        {
            int tradeTimeConfig = Q("[key='sales_merge_trade_time_source']").IntegerValue;
            int payTimeConfig = Q("[key='sales_merge_pay_time_source']").IntegerValue;
            if (timeConfig && tradeTimeConfig == MERGE_TRADE_TIME_LATER_TIME
                 && payTimeConfig == MERGE_PAY_TIME_EARLY_TIME
                 && !Confirm("确认合并订单的下单时间取最早,付款时间取最晚?可能出现合并后订单付款时间早于下单时间的情况!"))
            {
                return false;
            }
            return true;
        }
    }
}
