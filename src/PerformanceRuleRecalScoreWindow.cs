/*
 * Lets the user pick a date range and employee types, then either starts an immediate score
 * recalculation on the server or stores the range for a scheduled one, closing with result 1 on
 * success. The config flag performance_strategy_realtime_calculating marks an immediate run as in
 * progress. OnLoad reads it to label the button. The real-time handler refuses to start while the
 * flag is set and clears it if the server call fails. The history of past runs is bound from the
 * server when the window opens.
 */
using System;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View="setting/strategy/performance/performance_rule_recal_score.html", Height = 450, Width = 600, Title = "重算积分")]
    class PerformanceRuleRecalScoreWindow : BaseWindow<int> {
        protected override void OnLoad() {
            // 设置日期默认值
            DateTime beginDateTime = Session.Now;
            // Start and end both default to today's date, so the initial range covers one day, and
            // defval keeps that default on each element.
            string beginDateStr = beginDateTime.ToString("yyyy-MM-dd");
            string nowDateStr = beginDateTime.ToString("yyyy-MM-dd");
            Q("#operation_div [field='start_time']").SetValue(beginDateStr).SetAttr("defval", beginDateStr);
            Q("#operation_div [field='end_time']").SetValue(nowDateStr).SetAttr("defval", nowDateStr);

            // 判断之前是否点击过实时重算按钮，并且没有执行完毕
            bool isExist = DB.Cfg.Get("performance_strategy_realtime_calculating", false);
            if (isExist) {
                Q("#btn_real_time_recal_score").SetValue("重算中...");
            } else {
                Q("#btn_real_time_recal_score").SetValue("实时重算");
            }

            // 重算积分历史记录
            Q("#logs_list").DbBind("setting.strategy.PerformanceStrategy.queryRecalLogs");
        }

        [Click("#btn_real_time_recal_score")]
        void OnClickRealTimeRecalScore() {
            bool isExist = DB.Cfg.Get("performance_strategy_realtime_calculating", false);
            if (isExist) {
                Alert("正在计算中");
                return;
            }

            string employeeTypeStr = string.Empty;
            // With no types selected, all four types 1 to 4 are sent; otherwise the chosen ids are
            // joined, so {2,3} becomes "2,3".
            if (Q("#operation_div [field='employee_type']").Value == null) {
                employeeTypeStr = "1,2,3,4";
            } else {
                employeeTypeStr = string.Join(",", (int[])Q("#operation_div [field='employee_type']").Value);
            }

            DateTime? beginDate = Q("#operation_div [field='start_time']").DateValue;
            // Only an end date earlier than the start is rejected; equal dates pass.
            if (Q("#operation_div [field='end_time']").DateValue.Value.CompareTo(beginDate.Value) < 0) {
                Alert("开始时间必须大于结束时间");
                return;
            }
            // The label changes before the blocking call so it shows progress while the call runs;
            // the catch below sets it back on failure.
            Q("#btn_real_time_recal_score").SetValue("重算中...");

            bool recalError = false;
            try {
                DB.Call("setting.strategy.PerformanceStrategy.realTimeRecalScore", Q("#operation_div [field='start_time']").StringValue, Q("#operation_div [field='end_time']").StringValue, employeeTypeStr);
            }
            catch (Exception error) {
                // Clearing the flag after a failed call lets the button start a new run instead of
                // stopping at the in-progress alert.
                DB.Cfg.Set("performance_strategy_realtime_calculating", false);
                Q("#btn_real_time_recal_score").SetValue("实时重算");
                ShowException(error);
                recalError = true;
            }
            if(!recalError){
                EndDialog(1);
            }
        }

        [Click("#btn_fixed_time_recal_score")]
        void OnClickFixedTimeRecalScore() {
            string employeeTypeStr = string.Empty;
            if (Q("#operation_div [field='employee_type']").Value == null) {
                employeeTypeStr = "1,2,3,4";
            } else {
                employeeTypeStr = string.Join(",", (int[])Q("#operation_div [field='employee_type']").Value);
            }

            DateTime? beginDate = Q("#operation_div [field='start_time']").DateValue;
            DateTime? endDate = Q("#operation_div [field='end_time']").DateValue;
            if (endDate.Value.CompareTo(beginDate.Value) < 0) {
                Alert("开始时间必须大于结束时间");
                return;
            }
            // Ranges where the end is 31 or more days after the start are rejected: start 1 Jan
            // with end 31 Jan passes, but end 1 Feb gives begin+31 = 1 Feb, which compares equal
            // and is refused.
            if (beginDate.Value.AddDays(31).CompareTo(endDate.Value) <= 0) {
                Alert("定时计算最多31天");
                return;
            }

            // Unlike the real-time call, this one has no try/catch and does not read or change the
            // in-progress flag.
            DB.Call("setting.strategy.PerformanceStrategy.setFixedTimeRecalScore", Q("#operation_div [field='start_time']").StringValue, Q("#operation_div [field='end_time']").StringValue, employeeTypeStr);
            Alert("重算时间设置成功");
            EndDialog(1);
        }
    }
}
