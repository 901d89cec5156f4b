/*
 * Creates or edits return-visit tasks, with the argument dictionary choosing the mode. A visitId
 * edits one visit, an ids list creates tasks for those customers, and neither creates a task for
 * one picked customer under a generated number. The date type selector switches between a relative
 * day count and a fixed visit date. Three quick-input buttons fill either one from a day count.
 * OnClickSave gathers the target customers and checks for existing tasks, then inserts or updates
 * and closes with result 1.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "crm/return_visit/return_visit_new.html", Title = "新建回访", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 900, Height = 600)]
    class ReturnVisitNewWindow : BaseWindow<Dictionary<string, object>> 
    {
        //回访id
        int visitId;
        protected override void OnLoad()
        {
            Q("#visit_type").Xcall("bind_select", "setting.OperationReason.queryByClass", 7);
            Q("#flag_id").Xcall("bind_select", "setting.CommonFlag.queryByClass", 22, true);
            if (args.ContainsKey("visitId"))
            {
                visitId = (int)args["visitId"];
                Q("#customer_table").SetStyleAttr("display", "none");
                Q("#visit_info").DbBind("crm.ReturnVisit.curGet", visitId);
                // Runs after binding, so the day-count and date fields match the loaded date type.
                OnChangeVisitType();
                int cusId = Q("#visit_info").GetData("customer_id", 0);
                Q("#customer_info").DbBind("crm.Customer.get", cusId);
                SetTitle("修改回访");
            } 
            else if (args.ContainsKey("ids"))
            {
                // Batch mode disables the visit number input and hides the single-customer areas,
                // because the customers come from the ids list.
                Q("[field='visit_no']").SetState(ElementState.STATE_DISABLED, 0);
                var rowsId = (List<int>)args["ids"];
                Q("#customer_list").SetStyleAttr("display", "none");
                Q("#customer_info").SetStyleAttr("display", "none");
            }
            else
            {
                object vil = DB.Call("setting.SysNoCfg.getSysNO", "return_visit");
                Q("[field='visit_no']").SetValue(vil);
                Q("#customer_table").SetStyleAttr("display", "none");
            } 
            var visitRow = DB.Row("setting.UserCfgData.getByCode", 1);
            // A user with no saved quick inputs, or fewer than three, keeps the view's buttons.
            string[] qts = visitRow == null ? new string[0] : ((string)visitRow["data"]).Split(',');
            // The stored data is comma separated, so "3,7,30" labels the three buttons 3, 7 and
            // 30.
            if (qts.Length >= 3)
            {
                Q("#btn_qt1").SetValue(qts[0]);
                Q("#btn_qt2").SetValue(qts[1]);
                Q("#btn_qt3").SetValue(qts[2]);
            }
        }

        [SelectChanged("#date_type")]
        void OnChangeVisitType()
        {
            bool state = Q("#date_type").BoolValue;
            if (state)
            {
                // The fixed date is cleared when switching to a day count, and the day count is
                // reset to "0" when switching back.
                Q("#visit_time").SetValue(string.Empty).SetStyleAttr("display", "none");
                Q("#after_time").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#after_time").SetStyleAttr("display", "none");
                Q("#after_time>edit").SetValue("0");
                Q("#visit_time").SetStyleAttr("display", "block");
            }
        }

        //回访原因
        [Click("#btn_reason")]
        void OnClickReason()
        {
            var ret = DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REVISIT);
            // The reason editor may change the reason list, so the options are reloaded whatever
            // it returns.
            Q("#visit_type").DbRefresh();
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

        [Click("#btn_set")]
        void OnClickSet()
        {
            var ps = new Dictionary<string, object>();
            ps["type"] = 1;
            // Type 1 selects the day-count quick inputs; on result 1 the settings window leaves
            // qt1 to qt3 in ps for the buttons.
            var ret = DoModal<QuickInputsSetWindow, Dictionary<string, object>>(null, ps);
            if (ret == 1)
            {
                for (int i = 1; i < 4; i++)
                {
                    Q("#btn_qt" + i).SetValue(ps["qt" + i]);
                }
            }
        }

        [Click("#btn_qt1,#btn_qt2,#btn_qt3")]
        void OnQuickInput(Element e, BehaviorArguments evt)
        {
            string id = evt.Source.Attr("id");
            bool state = Q("#date_type").BoolValue;
            int qtVal;
            // A button value that is not an integer is reported, and nothing is filled.
            try
            {
                qtVal = Q("#" + id).IntegerValue;
            }
            catch (Exception)
            {
                Alert("快捷输入设置不符合要求");
                return;
            }
            if (state)
            {
                Q("[field='expect_after_time']").SetValue(qtVal);
            }
            else
            {
                // A value of 7, for example, sets every date widget to seven days after
                // Session.Now.
                DateTime dt = Session.Now.AddDays(qtVal);
                Q("widget[type=date]").SetValue(dt);
            }
        }
        //批量新建回访单
        [Click("#btn_save")]
        void OnClickSave()
        {
            List<int> members;
            int cusId = 0;
            // Batch mode saves for the ids list; otherwise the list holds the picked customer, or
            // stays empty if none was picked.
            if (args.ContainsKey("ids"))
            {
                members = (List<int>)args["ids"];
            }
            else
            {
                members = new List<int>();
                cusId = Q("#customer_info").RecId();
                if (cusId != 0)
                {
                    members.Add(cusId);
                }
            }
            
                 // An expected day count must be entered in every mode before the customers are
                 // checked.
                 string exptime = Q("[field='expect_after_time']").StringValue;
                if (exptime ==string.Empty)
                {
                    Alert("请输入天数");
                    return;
                }
            
            if (members.Count == 0)
            {
                Alert("请选择客户");
                return;
            }
            var item = Q("#visit_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // In batch mode cusId stays 0, and the customers travel only in the members list.
            item["customer_id"] = cusId;
            
            try
            {
                if (visitId != 0)
                {
                    DB.Call("crm.ReturnVisit.update", item, visitId);
                    Alert("修改成功");
                }
                else
                {
                    // The exists check covers every customer in the list; declining the prompt
                    // leaves the dialog open with nothing saved.
                    bool exists = (bool)DB.Call("crm.ReturnVisit.exists", members);
                    if (exists)
                    {
                        bool yesOrNo = Confirm("客户已有回访任务是否新建？");
                        if (!yesOrNo)
                        {
                            return;
                        }
                    }
                    DB.Exec("crm.ReturnVisit.insert", item, members);
                    Alert("新建成功");
                }
            }
            catch (DbException ex)
            {
                // A clash on the UK_visit_no key shows a duplicate-number message and keeps the
                // dialog open.
                ShowException(ex, new Dictionary<string, string>() { { "UK_visit_no", "同编号回访任务已经存在，请重新输入" }});
                return;
            }
           
            EndDialog(1);
        }
           
    }
}
