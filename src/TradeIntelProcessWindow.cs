/*
 * Lets the user filter orders by shop, label, flag and a payment-time range limited to the last
 * seven days, list them, and start a gift recomputation for every match. Search and recompute both
 * read the filter bar and run the same OnCheckQueryParams check before doing anything. Recompute
 * then gathers its options from a TextInputWindow dialog or from configuration, and hands them
 * with the filter to one database call.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_query/trade_intel_process_operate.html", Title = "批量重算赠品", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class TradeIntelProcessWindow : BaseWindow<string>
    {
        public TradeIntelProcessWindow()
        {
        }
        protected override void OnLoad()
        {
            DateTime nowDateTime = DateTime.Now;
            // The defaults sit exactly on the bounds OnCheckQueryParams accepts. Counting today as
            // day 0, the range runs from day -6 00:00:00 to day +1 00:00:00, so a first search
            // passes the date check unchanged.
            string paytimeFrom = nowDateTime.Date.AddDays(-6).ToString("yyyy-MM-dd") + " 00:00:00";
            string paytimeEnd = nowDateTime.Date.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00";
            Q("[qp=pt_from]").SetValue(paytimeFrom);
            Q("[qp=pt_to]").SetValue(paytimeEnd);

            // No rows are bound at load; the list is first filled by DbPageBind when search is
            // clicked.
            Q("#trade_list").Xcall("attach", "sales.TradeQuery.query");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParams = Q(".flat_bar").ToQueryParam();
            string check = OnCheckQueryParams();
            if (!string.IsNullOrEmpty(check))
            {
                Alert(check);
                return;
            }
            string queryCount = "30";
            // The marker key is added only after validation. Dictionary.Add throws if the filter
            // bar already produced a sales_trade_intel_process key.
            queryParams.Add("sales_trade_intel_process", 1);
            Q("#trade_list").DbPageBind("sales.TradeQuery.query", queryCount, queryParams);
        }

        /// <summary>
        /// Bound to both buttons; the type attribute of the clicked element selects the path, and
        /// the top-N button (type 3) recomputes through it.
        /// </summary>
        [Click("#sales_check_btn_recompute_gift,#sales_check_btn_recompute_gift_topn")]
        void OnClickRecomputeGift(Element e, BehaviorArguments evt)
        {
            Dictionary<string, object> queryParams = Q(".flat_bar").ToQueryParam();
            string check = OnCheckQueryParams();
            if (!string.IsNullOrEmpty(check))
            {
                Alert(check);
                return;
            }

            int type = evt.Target.AttrInt("type");
            SelectInput set_list = new SelectInput
            {
                Title = "赠品策略集:",
                BindSQL = "setting.strategy.GiftRule.getRuleSetList"
            };
            SelectInput is_clear_gift = new SelectInput
            {
                Title = "删除手动赠送的赠品:",
                Options = new List<KeyValuePair<int, string>>() {
                                       new KeyValuePair<int, string>(0, "是"), 
                                       new KeyValuePair<int, string>(1, "否")},
            };

            InputField[] inputs;
            int gift_type = 0;
            int rule_set_id = 0;
            if(type != 3){
                if(type == 1){
                    // Type 1 asks for both the rule set and the clear choice; every other type
                    // except 3 asks only for the clear choice.
                    inputs = new InputField[]{set_list, is_clear_gift}; 
                }else{
                    inputs = new InputField[]{is_clear_gift}; 
                }
                if (DoModal<TextInputWindow, InputField[]>(null, inputs) != IDOK)
                {
                    return;
                }
                // Values are read from the SelectInput objects only after the dialog returns IDOK,
                // and cancel starts nothing. The is_clear_gift option key, 0 or 1, becomes
                // gift_type.
                gift_type = is_clear_gift.Value;
                rule_set_id = set_list.Value;
            }else{
                //前N重算
                gift_type = 16;
                //优先赠送前N赠品策略集合
                rule_set_id = DB.Cfg.Get("gift_topn_rule_set",0);
            }
            
            string queryCount = "30";
            // The arguments are type, gift_type, type again, the rule set id, the string "30" and
            // the validated filter. The alert follows at once, and no result of the call is read.
            DB.Call("sales.TradeEdit.asyncRemoveGift", type, gift_type, type, rule_set_id, queryCount, queryParams);
            Alert("开始执行重算赠品策略");
        }

        private string OnCheckQueryParams()
        {
            // Parses the filter bar again, apart from the caller's copy, and tests only whether
            // each key is present, not its value.
            Dictionary<string, object> queryParams = Q(".flat_bar").ToQueryParam();
            // Checks run in order: shop, label, flag, then dates. The first failing message is
            // returned, and null means every check passed.
            if (!queryParams.ContainsKey("shop_id"))
            {
                return "请选择店铺";
            }
            if (!queryParams.ContainsKey("trade_label"))
            {
                return "请选择订单标签";
            }
            if (!queryParams.ContainsKey("flag_id"))
            {
                return "请选择订单标记";
            }

            DateTime nowDateTime = DateTime.Today;
            DateTime sevenDayEarlierTime = nowDateTime.Date.AddDays(-6);
            DateTime endTime = nowDateTime.Date.AddDays(1);
            DateTime? payFrom = Q("[qp=pt_from]").DateValue;
            DateTime? toTime = Q("[qp=pt_to]").DateValue;
            // Both ends must be set before the range is tested.
            if (payFrom == null || toTime == null)
            {
                return "请选择支付时间";
            }
            // Counting today as day 0, a start of day -7 23:59:59 is rejected while day -6
            // 00:00:00 passes. An end later than day +1 00:00:00 is rejected in the same way, so
            // the window covers seven calendar days including today.
            if (Q("[qp=pt_from]").DateValue != null && sevenDayEarlierTime > (DateTime)Q("[qp=pt_from]").DateValue)
            {
                return "仅能查询近七天的异常记录，开始时间不能早于" + sevenDayEarlierTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (Q("[qp=pt_to]").DateValue != null && endTime < (DateTime)Q("[qp=pt_to]").DateValue)
            {
                return "仅能查询近七天的异常记录，截止时间不能晚于" + endTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return null;
        }
    }
}
