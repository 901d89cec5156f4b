/*
 * Holds the windows for order-check quick rules: a rule editor built on TradeQuickRuleBaseWindow,
 * a paged list of processing results with per-task stop and detail actions, and paged detail and
 * change-log lists keyed by an id passed as args. The editor sets its type and common data before
 * handing OnLoad to the base class. It adds the radio-selected ranges to the rule through
 * FillExtraRuleInfo and keeps the remark and buyer-message inputs enabled or disabled to match
 * their "none" checkboxes. The result window opens the detail window modally with the clicked
 * row's record id.
 */
using Htmlayout;
using CommonUtil;
using System.Collections.Generic;
using LorreZo.Model;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace LorreZo.Control
{
    #region 审单助手设置-单-订单审核策略设置 TradeCheckQuickRuleWindow
    [WindowAttribute(View = "sales/trade_check/trade_check_rule.html",
                                    Title = "订单审核规则",
                                    Width = 1024,
                                    Height = 768,
                                    Style = Style.WS_DLGFRAME)]
    class TradeCheckQuickRuleWindow : TradeQuickRuleBaseWindow
    {
        protected override void OnLoad()
        {
            // type and the trade_check common data are set before base.OnLoad, so they are in
            // place when the base load runs.
            type = 1;
            LoadCommonByKey("trade_check");
            base.OnLoad();
        }

        protected override void FillExtraRuleInfo(Dictionary<string, object> ruleInfo)
        {
            // Each value is the value attribute of the checked widget in its radio group.
            ruleInfo.Add("date_range", Q("widget[name=date_range]:checked").AttrInt("value"));
            ruleInfo.Add("order_range", Q("widget[name=order_range]:checked").AttrInt("value"));
        }

        protected override void LoadRuleInfo()
        {
            Row dr = DB.Row("sales.TradeQuickOperate.getRuleInfo", ruleId);
            Q("#base_info").Bind(dr);
            object orderRange = dr["order_range"];
            object signType = dr["sign_type"];
            object dateRange = dr["date_range"];
            // query_type is filled only when the row contains user_data_id.
            if (dr.ContainsKey("user_data_id")) Q("#query_type").SetValue(dr["user_data_id"]);
            // Each saved value checks the radio widget whose value attribute matches it.
            Q($"widget[name=order_range][value={orderRange}]").SetValue(true);
            Q($"widget[name=sign_type][value={signType}]").SetValue(true);
            Q($"widget[name=date_range][value={dateRange}]").SetValue(true);
            // After binding, dependent states are synced: the remark and message inputs follow
            // their checkboxes, and query_type is reset unless the order range is 3.
            OnAfterOperateTypeChange();
            OnResetOperateBtn();
            OnOrderRangeChange();
        }
        /// <summary>
        /// 重置回默认设置
        /// </summary>
        protected override void OnResetRuleInfo()
        {
            // Defaults date_range to the widget with value 0 and clears the remark flag, then
            // resyncs the dependent controls.
            Q("widget[name=date_range][value=0]").SetValue(true);
            Q("#remark_flag").SetValue(string.Empty);
            OnResetOperateBtn();
            OnOrderRangeChange();
        }

        [Click("#no_buyer_message")]
        void OnClickNoBuyerMessage(Element e)
        {
            // Checking clears and disables the buyer message edit and its match-type widget;
            // unchecking removes only the disabled state and leaves any text.
            if (e.BoolValue)
            {
                Q("edit[field=buyer_message]").SetText(string.Empty).SetState(ElementState.STATE_DISABLED);
                Q("widget[field=contain_buyer_message_type]").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("edit[field=buyer_message]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                Q("widget[field=contain_buyer_message_type]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }
        }

        [Click("#no_cs_remark")]
        void OnClickNoCsRemark(Element e)
        {
            if (e.BoolValue)
            {
                Q("edit[field=cs_remark]").SetText(string.Empty).SetState(ElementState.STATE_DISABLED);
                Q("widget[field=contain_cs_remark_type]").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("edit[field=cs_remark]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                Q("widget[field=contain_cs_remark_type]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Applies the same disable rules as the two click handlers from the current checkbox
        /// values, without clearing any text.
        /// </summary>
        void OnResetOperateBtn()
        {
            if (Q("#no_cs_remark").BoolValue)
            {
                Q("edit[field=cs_remark]").SetState(ElementState.STATE_DISABLED);
                Q("widget[field=contain_cs_remark_type]").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("edit[field=cs_remark]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                Q("widget[field=contain_cs_remark_type]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }

            if (Q("#no_buyer_message").BoolValue)
            {
                Q("edit[field=buyer_message]").SetState(ElementState.STATE_DISABLED);
                Q("widget[field=contain_buyer_message_type]").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("edit[field=buyer_message]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                Q("widget[field=contain_buyer_message_type]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }
        }

        [ButtonStateChanged("widget[name='order_range']")]
        void OnOrderRangeChange()
        {
            int orderRange = Q($@"widget[name=order_range]:checked").AttrInt("value");
            // Any order range other than 3 sets query_type to -1, so a filter chosen earlier is
            // dropped.
            if (orderRange != 3) Q("#query_type").SetValue(-1);
        }
    }
    #endregion

    #region 审单助手结果 TradeQuickOperateResultWindow
    [WindowAttribute(View = "sales/trade_check/trade_quick_operate_result.html",
                                    Title = "审单助手处理结果",
                                    Width = 1060,
                                    Height = 640,
                                    Style = Style.WS_POPUP)]
    class TradeQuickOperateResultWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Results load as soon as the window opens; refresh runs the same paged query.
            OnClickSearch();
        }

        [Click("#btn_refresh")]
        void OnClickSearch()
        {
            Q("#record_list").DbPageBind("sales.TradeQuickOperate.queryResult");
        }

        [Click(".stop_exe")]
        void OnStopExe(Element e)
        {
            Element trEle = e.SelectParent("tr");
            if (trEle == null)
            {
                this.Alert("请选择要停止执行的任务");
                return;
            }
            // Zero affected rows means the task is missing or already finished. Otherwise that one
            // row is re-read and rebound by record_id, so its state updates without reloading the
            // whole page.
            int affected = (int)DB.Call("sales.TradeQuickOperate.stopExe", trEle.RecId());
            if (affected == 0)
            {
                Alert("操作失败，任务不存在或已处理完成");
                return;
            }
            RowSet r = DB.Rows("sales.TradeQuickOperate.queryOneResult", trEle.RecId());
            foreach (Row item in r)
            {
                trEle.Bind(item, "record_id", "sales.TradeQuickOperate.queryResult");
            }
        }

        [Click(".check_detail")]
        void OnClickDetail(Element e)
        {
            Element trEle = e.SelectParent("tr");
            if (trEle == null)
            {
                this.Alert("请选择要查看详情的任务");
                return;
            }
            // The record id is passed as the detail window's args.
            this.DoModal<TradeQuickOperateDetailWindow, int>(null, trEle.RecId());
        }
    }
    #endregion

    #region 审单助手结果详情 TradeQuickOperateDetailWindow
    [WindowAttribute(View = "sales/trade_check/trade_quick_operate_result_detail.html",
                                    Title = "处理结果详情",
                                    Width = 1060,
                                    Height = 640,
                                    Style = Style.WS_POPUP)]
    class TradeQuickOperateDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // args is the record id passed by the result window.
            Q("#record_list").DbPageBind("sales.TradeQuickOperate.queryResultDetail", args);
        }
    }
    #endregion

    #region 修改日志 TradeQuickOperateLogWindow
    [WindowAttribute(View = "sales/trade_check/trade_quick_operate_rule_log.html",
                                    Title = "修改日志",
                                    Width = 1060,
                                    Height = 640,
                                    Style = Style.WS_POPUP)]
    class TradeQuickOperateLogWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // args is the id whose change log is listed.
            Q("#log_list").DbPageBind("sales.TradeQuickOperate.queryRuleLog", args);
        }
    }
    #endregion
}
