/*
 * Main window for the top-N gift rule. Its upper list holds activity sessions, and its bottom tabs
 * show filter pools, logs and sub logs for the selected session. Selecting a session row binds
 * whichever tab is open with that session's id. Add, modify and delete actions open the session or
 * condition edit dialogs and refresh the affected lists when a dialog returns OK. A row status
 * above 1 blocks edits and deletes, and release needs status 3 with manual release set. Enable,
 * disable, pre-execute and release each send a single call and show its result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using LorreZo.Control;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using System.Security.Cryptography;
using fastJSON;

namespace LorreZo.Control
{
    /**
     * 前置N有礼排队
     * 
     */
    [Htmlayout.Window(View = "setting/strategy/gift_pre/gift_pre_count_rule.html", Title = "系统内前N有礼配置",
        Style = Style.WS_MAXIMIZEBOX, Width = 1400, Height = 768)]
    class GiftPreCountRuleWindow : SimpleConfigWindow
    {
        protected override void OnLoad()
        {
            base.OnLoad();
            // Only the session list is bound at load. The three tab lists are just attached to
            // their query names so they can be bound per session later.
            Q("#session_list").DbPageBind("setting.strategy.PreGift.queryTimeRound");
            Q("#condition_list").Xcall("attach", new object[] { "setting.strategy.PreGift.queryTimeSubCondition" });
            Q("#log_list").Xcall("attach", new object[] { "setting.strategy.PreGift.queryLog" });
            Q("#sub_log_list").Xcall("attach", new object[] { "setting.strategy.PreGift.queryLog" });
            // The last run time comes from config and defaults to 0. It is converted with
            // FromZalnozaTimestamp and shown as yyyy-MM-dd HH:mm:ss.
            int rule_last_execute_time = DB.Cfg.Get("gift_topn_rule_last_execute_time", 0);
            DateTime datetime = ModelUtils.FromZalnozaTimestamp(rule_last_execute_time);
            Q("#last_execute_time").SetValue(datetime.ToString("yyyy-MM-dd HH:mm:ss"), true);
        }

        [Click("#clear_session")]
        void OnClearSessionList()
        {
            // Repeats the load-time steps for the session list and the last run time, so the shown
            // time tracks runs made since the window opened.
            Q("#session_list").DbRefresh();
            int rule_last_execute_time = DB.Cfg.Get("gift_topn_rule_last_execute_time", 0);
            DateTime datetime = ModelUtils.FromZalnozaTimestamp(rule_last_execute_time);
            Q("#last_execute_time").SetValue(datetime.ToString("yyyy-MM-dd HH:mm:ss"), true);
        }

        [ClickTR("#session_list")]
        [Expanded("#bottom_tabs")]
        void OnClickSessionList()
        {
            // Returns quietly when no session row is checked, leaving the tabs as they were.
            Element SelecttimeTr = Q("#session_list > tr:checked");
            if (SelecttimeTr == null) {
                return;
            }
            int timeId = SelecttimeTr.RecId();
            // OnBindTab receives the opened tab's name and this session id.
            this.BindTab("#bottom_tabs", OnBindTab, timeId);
        }

        /// <summary>
        /// Binds only the named tab. Both log tabs use the same log call with the session id,
        /// passing 0 for the log tab and 1 for the sub log tab.
        /// </summary>
        private void OnBindTab(string name, Element el, int timeId)
        {
            switch (name)
            {
                case "condition_list":
                    el.Q("#condition_list").DbPageBind("setting.strategy.PreGift.queryTimeSubConditions", timeId);
                    break;
                case "log_list":
                    el.Q("#log_list").DbBind("setting.strategy.PreGift.queryLog", 0, timeId);
                    break;
                case "sub_log_list":
                    el.Q("#sub_log_list").DbBind("setting.strategy.PreGift.queryLog", 1, timeId);
                    break;
            }
        }
        /// <summary>
        /// Runs field validation and calls the inherited OnClickSave only when validation passes.
        /// </summary>
        [Click("#btn_save")]
        protected void OnClickSave1()
        {
            if (!Validate())
            {
                return;
            }
            OnClickSave();
        }
        [Click("#btn_enable")]
        void OnClickEnable()
        {
            // Both confirmations must be accepted before the call. Declining either one returns
            // with nothing changed.
            if (!this.Confirm("启用会删除上一次排队产生的订单池，是否继续？", "云枢ERP旗舰版"))
            {
                return;
            }
            if (!this.Confirm("启用后不可再添加活动场，是否继续？", "云枢ERP旗舰版"))
            {
                return;
            }
            try
            {
                DB.Call("setting.strategy.PreGift.enable");
                // After a successful call the status field shows 1 and the session list reloads.
                // An exception from the call is rethrown, and those updates are skipped.
                Q("#rule_status").SetValue("1");
                Alert("启用成功", false, "云枢ERP旗舰版");
                Q("#session_list").DbRefresh();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [Click("#btn_disable")]
        void OnClickDisable()
        {
            // Disable asks for no confirmation and sets the status field to 0.
            DB.Call("setting.strategy.PreGift.disable");
            Q("#rule_status").SetValue("0");
            Alert("停用成功", false, "云枢ERP旗舰版");
            Q("#session_list").DbRefresh();
        }

        [Click("#btn_add_time_round")]
        void OnClickAddTimeRound()
        {
            // Passing 0 makes the session dialog start blank. The list reloads only when the
            // dialog returns OK.
            int ret = DoModal<GiftPreCountRuleSessionCountEditWindow, int>(null, 0);
            if (ret == IDOK)
            {
                Q("#session_list").DbRefresh();
            }
        }

        /// <summary>
        /// A menu command, a button and a row double click all run this handler, so every path goes
        /// through the same checks.
        /// </summary>
        [Command("#mnu_modify_time_round")]
        [MouseClick("#btn_modify_time_round")]
        [DblClickTR("#session_list")]
        void OnModifySessionList()
        {
            Element selectElement = Q("#session_list").SelectedRow();
            if (selectElement == null)
            {
                Alert("请选择活动场次", false, "云枢ERP旗舰版");
                return;
            }
            // A status above 1 blocks editing. A row with no status reads as 0 and is allowed.
            if (selectElement.GetData("status", 0).ToInteger() > 1)
            {
                Alert("执行之后不能修改活动", false, "云枢ERP旗舰版");
                return;
            }
            int timeId = selectElement.RecId();
            int ret = DoModal<GiftPreCountRuleSessionCountEditWindow, int>(null, timeId);
            if (ret == IDOK)
            {
                Q("#session_list").DbRefresh();
            }
        }

        [Command("#mnu_delete_time_round")]
        [MouseClick("#btn_delete_time_round")]
        void deleteTimeRound()
        {
            Element selectElement = Q("#session_list").SelectedRow();
            if (selectElement == null)
            {
                Alert("请先选择活动场次", false, "云枢ERP旗舰版");
                return;
            }
            // Delete follows the same status rule as modify and also needs confirmation before the
            // single delete call.
            if (selectElement.GetData("status", 0).ToInteger() > 1)
            {
                Alert("执行之后不能修改活动", false, "云枢ERP旗舰版");
                return;
            }
            if (!this.Confirm("删除活动场次，对应订单筛选池、已排队订单池都会被删除，是否继续？", "云枢ERP旗舰版"))
            {
                return;
            }
            int id = selectElement.RecId();
            DB.Call("setting.strategy.PreGift.deleteTimeRound", id);
            Q("#session_list").DbRefresh();
        }


        [Click("#btn_add_trade_condition")]
        void OnClickAddTradeCondition()
        {
            // Hidden rows are excluded, so a checked row that is filtered out of view is not used.
            Element selectElement = Q("#session_list > tr:checked:not([hidden])");
            if (selectElement == null)
            {
                Alert("请先选择活动场次", false, "云枢ERP旗舰版");
                return;
            }
            GiftPreCountRuleTradeConditionEditParams editParams = new GiftPreCountRuleTradeConditionEditParams();
            editParams.TimeId = selectElement.RecId();
            // RecId 0 opens the condition dialog blank. TimeType comes from the session row's
            // time_type data, and 0 is used when that data is missing.
            editParams.RecId = 0;
            editParams.TimeType = selectElement.GetData("time_type",0).ToInteger();
            int ret = DoModal<GiftPreCountRuleTradeConditionEditWindow, GiftPreCountRuleTradeConditionEditParams>(null, editParams);
            if (ret == IDOK)
            {
                Q("#condition_list").DbRefresh();
            }
        }

        [Command("#mnu_modify_trade_condition")]
        [MouseClick("#btn_modify_trade_condition")]
        [DblClickTR("#condition_list")]
        void OnModifyConditionList()
        {
            Element selecttimeTr = Q("#condition_list > tr:checked:not([hidden])");
            if (selecttimeTr == null)
            {
                Alert("请选择筛选订单池", false, "云枢ERP旗舰版");
                return;
            }
            Element SelectconditionTr = Q("#condition_list > tr:checked:not([hidden])");
            if (SelectconditionTr == null)
            {
                return;
            }
            //检验状态
            if (SelectconditionTr.GetData("status", 0).ToInteger() > 1)
            {
                Alert("活动池已执行不能修改", false, "云枢ERP旗舰版");
                return;
            }
            // The session id comes from the session list's selected row, not from the condition
            // row.
            int timeId = Q("#session_list").SelectedRow().RecId();
            GiftPreCountRuleTradeConditionEditParams editParams = new GiftPreCountRuleTradeConditionEditParams();
            editParams.RecId = selecttimeTr.RecId();
            editParams.TimeId = timeId;
            int ret = DoModal<GiftPreCountRuleTradeConditionEditWindow, GiftPreCountRuleTradeConditionEditParams>(null, editParams);
            if (ret == IDOK)
            {
                // Both lists reload on OK, whereas the add path reloads only the condition list.
                Q("#condition_list").DbRefresh();
                Q("#session_list").DbRefresh();
            }
        }

        [Command("#mnu_delete_trade_condition")]
        [MouseClick("#btn_delete_trade_condition")]
        void deleteTradeCondition()
        {
            // Every selected condition id is collected and deleted in one call.
            List<Int32> conditionIds = Q("#condition_list").SelectedRowsId(false);
            if (conditionIds.Count == 0)
            {
                Alert("请先选择筛选订单池", false, "云枢ERP旗舰版");
                return;
            }
            // The executed-status check reads the checked session row. Conditions under a session
            // whose status is above 1 therefore cannot be deleted.
            Element SelectconditionTr = Q("#session_list > tr:checked:not([hidden])");
            if (SelectconditionTr == null)
            {
                return;
            }
            if (SelectconditionTr.GetData("status", 0).ToInteger() > 1)
            {
                Alert("活动池已执行不能删除", false, "云枢ERP旗舰版");
                return;
            }
            if (!this.Confirm("删除订单筛选池、对应已排队订单池都会被删除，是否继续？", "云枢ERP旗舰版"))
            {
                return;
            }
            DB.Call("setting.strategy.PreGift.deleteTradeConditions", conditionIds);
            Q("#condition_list").DbRefresh();
        }


        [Command("#mnu_query_trade_queue")]
        void queryTradeQueue()
        {
            Element Selectcondition = Q("#condition_list > tr:checked:not([hidden])");
            if (Selectcondition == null)
            {
                Alert("请先选择筛选订单池", false, "云枢ERP旗舰版");
                return;
            }
            // Unlike the edit path, TimeId here comes from the condition row's own time_id data.
            // ManualCheck and MaxTradeCount drive the queue window's confirm button and target
            // count.
            GiftPreCountRuleTradeConditionEditParams editParams = new GiftPreCountRuleTradeConditionEditParams();
            editParams.RecId = Selectcondition.RecId();
            editParams.TimeId = Selectcondition.GetData("time_id", 0).ToInteger();
            editParams.ManualCheck = Selectcondition.GetData("manual_check", 0).ToInteger();
            // The target count is read from the row's max_trade_count field element rather than
            // from row data.
            editParams.MaxTradeCount = Selectcondition.Field("max_trade_count").IntegerValue;
            int ret = DoModal<GiftPreCountRuleTradeQueueWindow, GiftPreCountRuleTradeConditionEditParams>(null, editParams);
            if (ret == IDOK)
            {
                Q("#condition_list").DbRefresh();
            }
        }


        [Command("#mnu_pre_execute_time_round")]
        void preExecuteTimeRound()
        {
            Element selecttime = Q("#session_list > tr:checked:not([hidden])");
            if (selecttime == null)
            {
                Alert("请先选择筛选订单池", false, "云枢ERP旗舰版");
                return;
            }
            // The call's result is cast to bool, so any other return type throws
            // InvalidCastException. When no orders are queued the user must confirm first;
            // otherwise execution proceeds directly.
            bool existsQueueTradeByTimeId  = (bool)DB.Call("setting.strategy.PreGift.existsQueueTradeByTimeId", selecttime.RecId());
            if (!existsQueueTradeByTimeId)
            {
                if (!this.Confirm("该活动场没有排队订单，是否继续执行（执行后所有筛选池不可继续排队）", "云枢ERP旗舰版"))
                {
                    return;
                }
            }
            object res = DB.Call("setting.strategy.PreGift.manualExecuteTimeRound", selecttime.RecId());
            // A non-null result is shown to the user as text. A null result shows nothing.
            if (res!=null)
            {
                Alert(res.ToString(), false, "云枢ERP旗舰版");
                return;
            }
        }
        [Command("#mnu_after_execute_release")]
        void afterExecuteRelease()
        {
            Element selecttime = Q("#session_list > tr:checked:not([hidden])");
            if (selecttime == null)
            {
                Alert("请先选择活动场次", false, "云枢ERP旗舰版");
                return;
            }
            // Release needs status exactly 3 and a nonzero manual_release flag, checked in that
            // order.
            if (selecttime.GetData("status", 0).ToInteger() != 3)
            {
                Alert("活动场不是执行完毕状态，不能操作手动解冻订单", false, "云枢ERP旗舰版");
                return;
            }
            if (selecttime.GetData("manual_release", 0).ToInteger() == 0)
            {
                Alert("活动场未选择手动解冻订单，无需手动释放", false, "云枢ERP旗舰版");
                return;
            }
            object res = DB.Call("setting.strategy.PreGift.manualReleaseTimeTrades", selecttime.RecId());
            if (res != null)
            {
                Alert(res.ToString(), false, "云枢ERP旗舰版");
                return;
            }
        }
    }

}
