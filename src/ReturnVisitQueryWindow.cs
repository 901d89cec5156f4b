/*
 * Manages return-visit tasks from one paged list. Selecting a row fills in the note count and
 * flag, then binds the bottom tabs for that visit and its customer; a new search clears the tabs
 * and notes again. Row actions open ReturnVisitWindow to handle a visit or ReturnVisitNewWindow to
 * edit one, and both accept only status 10. Cancel, flag and assign write to the database and then
 * rebind just the affected rows.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "crm/return_visit/return_visit_query.html", Title = "回访管理", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 900, Height = 600)]
    class ReturnVisitQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#crm_customer_prop", "：");
            // Visit type options come from operation reasons of class 7, the same class the
            // new-visit window binds.
            this.Q("#visit_type").Xcall("bind_select", "setting.OperationReason.queryByClass", 7);
            OnClickSearch();
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // An empty dictionary opens the new window in its single-customer create mode.
            var ret = DoModal<ReturnVisitNewWindow, Dictionary<string, object>>(null, new Dictionary<string, object>());
            if (ret == 1)
            {
                Q("#visit_list").DbRefresh();
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#visit_list").DbPageBind("crm.ReturnVisit.query", param);
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            // The detail tabs are emptied so they hold no data from a row that is no longer
            // selected.
            ForEach((e) =>
            {
                e.Xcall("clear_all");
            }, "#trade_info,#customer_info,#his_trade,#his_call,#his_sellback");
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Rerunning the row handler makes a newly expanded tab load data for the current row.
            OnClickVisitList();
        }

        [ClickTR("#visit_list")]
        void OnClickVisitList()
        {
            var item = Q("#visit_list > tr:checked");
            if (item == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            // A count of 0 leaves the note badge blank rather than showing 0.
            int noteCount = item.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            int customerId = item.GetData("customer_id", 0);
            int recId = item.RecId();
            int flagId = item.GetData("flag_id", 0);
            Q("#visit_flag").SetValue(flagId);
            // BindTab hands the record id and customer id on to OnBindTab as its visitId and
            // customerId.
            this.BindTab("#bottom_tabs", OnBindTab, recId,customerId);
        }

        void OnBindTab(string name, Element el, int visitId, int customerId)
        {
            // Each case loads one tab by its name; a name with no case loads nothing.
            switch (name)
            {
                case "customer_info"://客户信息
                    el.Q("#customer_info").DbBind("crm.Customer.get", customerId);
                    break;
                case "his_trade"://交易历史
                    var hisSell = new Dictionary<string, object>();
                    hisSell["customer_id"] = customerId;
                    Q("#his_trade").DbBind("sales.TradeQuery.query", 0, hisSell);
                    break;
                case "his_sellback"://售后历史
                    var hisRefund = new Dictionary<string, object>() { { "customer_id", customerId } };
                    Q("#his_sellback").DbBind("aftersales.refund.Refund.query", hisRefund);
                    break;
                case "note_list":
                    // Notes are queried with class 12 and the visit id.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 12, visitId);
                    break;
                case "his_case"://历史工单
                    var hisTasks = new Dictionary<string, object>() { { "object_id", customerId } };
                    Q("#his_case").DbBind("oa.Task.query", hisTasks);
                    break;
                case "visit_log"://历史记录
                    el.Q("#visit_log").DbBind("crm.ReturnVisit.log", visitId);
                    break;
            }
        }


        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag editor may change the flags, so both the flag dropdown and the flag menu
            // are reloaded.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.REVISIT);
            Q("#visit_flag").DbRefresh();
            Q("#mnu_chg_flag").DbRefresh();
        }

        [SelectChanged("#visit_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            // Serves both the dropdown and the menu; a dropdown option marked unuse resets the
            // dropdown to 0 without changing any row.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }

            var ids = Q("#visit_list").SelectedRowsId(false);
            int cnt = ids.Count;
            if (cnt == 0)
            {
                Alert("请选择要修改的回访单");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
            {
                return;
            }
            // A menu item supplies its value attribute, or 0 when that is missing; the dropdown
            // supplies its own value.
            var flagVal = (e.TagName == "li") ? e.AttrInt("value", 0) : e.Value;
            DB.Exec("crm.ReturnVisit.chgFlag", ids, flagVal);
            // The changed rows are fetched again by visit_id through refreshSelect.
            this.RebindSelected("#visit_list", "crm.ReturnVisit.refreshSelect", "visit_id", ids, "crm.ReturnVisit.query", true);
            // Setting the dropdown after a menu command keeps it in step with the new flag.
            Q("#visit_flag").SetValue(flagVal);
        }

        [DblClickTR("#visit_list")]
        [Command("#mnu_visit")]
        [Click("#btn_visit")]
        void OnClickVisit()
        {
            var item = Q("#visit_list > tr:checked");
            if (item == null)
            {
                return;
            }
            int status = item.GetData("status", 0);
            int handler = item.GetData("operator_id", 0);
            // An operator id of 0 lets any user handle the visit; otherwise only that user may,
            // and this check comes before the status check.
            if (handler != 0 && handler != Session.UID())
            {
                Alert("非预计回访人员不能操作，请重新指定预计回访人员");
                return;
            }
            // Only visits with status 10 can be handled.
            if (status != 10)
            {
                Alert("回访单状态不正确");
                return;
            }
            var ps = new Dictionary<string, object>();
            ps["visitId"] = item.RecId();
            var ret = DoModal<ReturnVisitWindow, Dictionary<string, object>>(null, ps);
            // After handling, the list reloads and the note state resets as it does on a search.
            if (ret == 1)
            {
                Q("#visit_list").DbRefresh();
                Q("#note_count").SetValue(string.Empty);
                Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            }
        }

        [Click("#btn_modify")]
        [Command("#mnu_modify")]
        void OnClickModify()
        {
            var item = Q("#visit_list > tr:checked");
            if (item == null)
            {
                return;
            }
            int status = item.GetData("status", 0);
            if (status != 10)
            {
                Alert("回访单状态不正确");
                return;
            }
            var ps = new Dictionary<string, object>();
            var recId = item.RecId();
            ps["visitId"] = recId;
            var ret = DoModal<ReturnVisitNewWindow, Dictionary<string, object>>(null, ps);
            if (ret == 1)
            {
                // Only the edited row is bound again from curGet.
                item.Bind("crm.ReturnVisit.curGet", recId);
            }
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            var item = Q("#visit_list > tr:checked");
            if (item == null)
            {
                return;
            }
            int status = item.GetData("status", 0);
            // Status 10 asks for confirmation, and any other status is refused.
            if (status == 10)
            {
                if (!Confirm("确定要取消此回访任务吗？"))
                {
                    return;
                }
            }
            else
            {
                Alert("回访单状态不正确");
                return;
            }
            int recId = item.RecId();
            DB.Exec("crm.ReturnVisit.cancel", recId);
            // Binding the row again shows the state after cancelling.
            item.Bind("crm.ReturnVisit.curGet", recId);
        }

        [Command("#mnu_assign > li")]
        void OnAssign(Element e)
        {
            var ids = Q("#visit_list").SelectedRowsId(false);
            if (ids.Count==0)
            {
                Alert("请选择回访任务");
                return;
            }

            if (!Confirm("确定要指定回访人员吗？"))
            {
                return;
            }
            // The handler id comes from the menu item's value attribute, or 0 when that is
            // missing, and is written to every selected row.
            var handler = (e.TagName == "li") ? e.AttrInt("value", 0) : e.Value;
            DB.Exec("crm.ReturnVisit.assign", ids, handler);
            this.RebindSelected("#visit_list", "crm.ReturnVisit.refreshSelect", "visit_id", ids, "crm.ReturnVisit.query", true);
        }
    }
}
