/*
 * Lists performance rules with filtered, paged loading and opens the detail, recalculation and
 * goods-score dialogs. New and edited rules go through PerformanceRuleDetailWindow, with a
 * PerformanceRuleDetailParams built from defaults or from the checked row's data, and the list is
 * refreshed afterwards. Clicking a row loads that rule's log list, and enabling or disabling acts
 * on all checked rows at once.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
     Title = "绩效策略",
     View = "setting/strategy/performance/performance_rule_query.html",
     Style = Style.WS_DLGFRAME,
     Width = 950, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class PerformanceRuleQueryWindow : BaseWindow<object>
    {
        /**
        * 开启
        */
        public const int OPEN_STATUS = 0;

        /**
        * 停用
        */
        public const int STOP_STATUS = 1;

        public PerformanceRuleQueryWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // Loads the first page using whatever filters the bar holds when the window opens.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {

            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#rule_list").DbPageBind("setting.strategy.PerformanceStrategy.query", queryParams);
        }

        [Click("#btn_new")]
        void OnNewRule()
        {
            if(DoModal<PerformanceRuleDetailWindow, PerformanceRuleDetailParams>(null, new PerformanceRuleDetailParams()) == IDOK)
            {
                // A new rule reloads the list only when the dialog returns IDOK; editing below
                // refreshes the list whatever the dialog returns.
                Q("#rule_list").DbRefresh();
            }
        }


        [Click("#btn_edit")]
        [DblClickTR("#rule_list")]
        void OnDoulbeClickRow()
        {

            Element selectRow = Q("#rule_list > tr:checked");
            if(selectRow == null)
            {
                Alert("请选择要修改的策略!");
                return;
            }
            // Missing data attributes default to 0, so a row without is_goods_ladder gives
            // isGoodsLadder false; status is read from is_disabled.
            PerformanceRuleDetailParams editParams = new PerformanceRuleDetailParams()
            {
                ruleId = selectRow.RecId(),
                orderType = selectRow.GetData("order_type", 0),
                scoreType = selectRow.GetData("score_type", 0),
                employeeType = selectRow.GetData("employee_type", 0),
                //跟下边提示（无是否）保持一致的用法，如果ToBool当时是提示是的话，这里就要用！selectRow.GetData("is_goods_ladder", 0).ToBool()。但是客户建议跟着提示来用本类型
                isGoodsLadder = selectRow.GetData("is_goods_ladder", 0).ToBool(),
                status = selectRow.GetData("is_disabled", 0).ToBool()
            };
            DoModal<PerformanceRuleDetailWindow, PerformanceRuleDetailParams>(null, editParams);
            Q("#rule_list").DbRefresh();
        }

        [Command("#mnu_open_stop")]
        [Click("#btn_open_stop")]
        void OnClickOpenStop()
        {
            // An empty list of checked ids stops with a prompt before any row data is read.
            List<int> ids = Q("#rule_list").SelectedRowsId();
            if(ids.Count <= 0)
            {
                Alert("请选择要启用/停用的策略");
                return;

            }
            //判断当前选中的所有数据的是否启用状态都是一样的
            Element firstRow = Q("#rule_list").SelectedRow();
            // Every checked row must share the first selected row's is_disabled value, because one
            // call is made for the whole set; mixed states are refused.
            int status = firstRow.GetData("is_disabled", 0).ToInteger();
            bool isExistsManyStatus = false;

            ForEach((Element tr) =>
            {
                if (tr.GetData("is_disabled", 0).ToInteger() != status)
                {
                    isExistsManyStatus = true;
                }
            }, "#rule_list>tr:checked");

            if (isExistsManyStatus)
            {
                Alert("同时存在停用和启用的策略，请确认");
                return;
            }

            // Sends all selected ids in one call, then reloads the list before showing the
            // confirmation.
            DB.Call("setting.strategy.PerformanceStrategy.disableEndbaleRule", ids);
            Q("#rule_list").DbRefresh();
            Alert("启用/停用成功");
        }

        [Click("#btn_recal_score")]
        void OnClickRecalScore()
        {
            DoModal<PerformanceRuleRecalScoreWindow, int>(null, 0);
        }

        /*
       * 设置货品积分
       */
        [Click("#btn_setting_goods_score")]
        void OnClickSettingGoodsScore()
        {
            DoModal<SettingGoodsScoreWindow, int>(null, 0);
        }

        /*
       * 选择策略查询日志
       */
        [ClickTR("#rule_list")]
        void OnClickTaskListTr()
        {
            // A click that leaves no row checked neither loads nor clears the log list.
            Element selectRow = Q("#rule_list >tr:checked");
            if (selectRow == null)
            {
                return;
            }
            int recId = selectRow.RecId();
            Q("#rule_logs_list").DbBind("setting.strategy.PerformanceStrategy.queryRuleLogs", recId);
        }
    }
}
