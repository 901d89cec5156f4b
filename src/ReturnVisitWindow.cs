/*
 * Records the outcome of one return visit. OnLoad binds the visit and its customer from the
 * visitId argument and keeps both ids in fields for the bottom tabs. It then labels three date and
 * three text quick-input buttons from user settings. Date buttons set the date widgets to a number
 * of days from now, text buttons append their text to the visit notes, and the end checkbox
 * enables the next date. OnClickSave sends the inputs together with the notes, end flag, next date
 * and visit id in one handle call, then closes with result 1.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "crm/return_visit/return_visit.html", Title = "回访处理", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 900, Height = 600)]
    class ReturnVisitWindow : BaseWindow<Dictionary<string, object>>
    {
        int visitId;
        int customerId;
        protected override void OnLoad()
        {
            Q("#flag_id").Xcall("bind_select", "setting.CommonFlag.queryByClass", 22, true);
            if (args.ContainsKey("visitId"))
            {
                // Without visitId, both ids stay 0 and the tabs query with 0.
                visitId = (int)args["visitId"];
                Q("#visit_info").DbBind("crm.ReturnVisit.curGet", visitId);
                // The customer id is read back from the visit row that was just bound.
                customerId = Q("#visit_info").GetData("customer_id", 0);
                Q("#customer_info").DbBind("crm.Customer.get", customerId);
            }
            // A quick input that the user has not saved keeps the view's button.
            var qt1 = DB.Row("setting.UserCfgData.getByCode", 1);
            string[] d = qt1 == null ? new string[0] : ((string)qt1["data"]).Split(',');
            // Code 1 holds the day counts, the same setting ReturnVisitNewWindow reads, and code 2
            // holds the texts.
            var qt2 = DB.Row("setting.UserCfgData.getByCode", 2);
            string[] t = qt2 == null ? new string[0] : ((string)qt2["data"]).Split(',');
            // Each list labels up to three buttons in order, so "3,7" sets the first two date
            // buttons and leaves the third as the view defines it.
            for (int i = 0; i < 3; i++)
            {
                if (i < d.Length)
                {
                    Q("#btn_date_qt" + (i+1)).SetValue(d[i]);
                }
                if (i < t.Length)
                {
                    Q("#btn_text_qt" + (i+1)).SetValue(t[i]);
                }
            }
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#crm_customer_prop", "：");
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Uses the ids stored at load rather than any list selection.
            this.BindTab("#bottom_tabs", OnBindTab, visitId, customerId);
        }

        void OnBindTab(string name, Element el, int visitId, int customerId)
        {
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
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 12, visitId);
                    break;
                case "his_case"://历史工单
                    var hisTasks = new Dictionary<string, object>() { { "object_id", customerId } };
                    Q("#his_case").DbBind("oa.Task.query", hisTasks);
                    break;
                case "return_visit_log"://历史记录
                    el.Q("#return_visit_log").DbBind("crm.ReturnVisit.log", visitId);
                    break;
            }
        }

        [Click("#btn_date_set,#btn_text_set")]
        void OnClickSet(Element e)
        {
            var ps = new Dictionary<string, object>();
            string id = e.Attr("id");
            string qt = string.Empty;
            if (id == "btn_date_set")
            {
                // Type 1 edits the day-count buttons and type 2 the text buttons; on result 1 the
                // settings window leaves qt1 to qt3 in ps.
                ps["type"] = 1;
                qt = "#btn_date_qt";
            }
            else
            {
                ps["type"] = 2;
                qt = "#btn_text_qt";
            }
            var ret = DoModal<QuickInputsSetWindow, Dictionary<string, object>>(null, ps);
            if (ret == 1)
            {
                for (int i = 1; i < 4; i++)
                {
                    Q(qt + i).SetValue(ps["qt" + i]);
                }
            }
        }

        [Click("#btn_date_qt1,#btn_date_qt2,#btn_date_qt3")]
        void OnQuickInputDate(Element e, BehaviorArguments evt)
        {
            var state = Q("#is_end").Value;
            // Nothing is filled while the end checkbox has no value.
            if (state==null)
            {
                return;
            }
            string id = evt.Source.Attr("id");
            int qtVal;
            try
            {
                qtVal = Q("#" + id).IntegerValue;
            }
            catch(DbException)
            {
                Alert("快捷输入设置不符合要求");
                return;
            }      
            // A button value of 30, for example, sets every date widget to thirty days after
            // Session.Now.
            DateTime dt = Session.Now.AddDays(qtVal);
            Q("widget[type=date]").SetValue(dt);
        }

        [Click("#btn_text_qt1,#btn_text_qt2,#btn_text_qt3")]
        void OnQuickInputText(Element e, BehaviorArguments evt)
        {
            string id = evt.Source.Attr("id");
            // Text is appended with no separator, so notes "A" plus a button text "B" give "AB".
            string str = Q("#pt_visitinfo").Value + Q("#" + id).Text;
            Q("#pt_visitinfo").SetValue(str);
        }

        [Click("#is_end")]
        void OnChangeIsEnd()
        {
            bool checkStatus = Q("#is_end").BoolValue;
            // A checked end box enables the next date, and an unchecked one disables it again.
            if (checkStatus)
            {
                Q("#next_date").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#next_date").SetState(ElementState.STATE_DISABLED,0);
            }
        }

        //保存回访信息
        [Click("#btn_save")]
        void OnClickSave()
        {
            bool end = Q("#is_end").BoolValue;
            string nextDate = Q("#next_date").StringValue;
            // A checked end box requires a next date other than "0000-00-00".
            if (end && nextDate == "0000-00-00")
            {
                Alert("请输入下次回访日期");
                return;
            }

            var p = Q("#visit_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // The notes, end flag, next date and visit id are set explicitly on top of the
            // collected inputs.
            p["visit_info"] = Q("#pt_visitinfo").Value;
            p["is_end"] = end;
            p["next_date"] = nextDate;
            p["visit_id"] = visitId;

            DB.Call("crm.ReturnVisit.handle", p);
            Alert("保存成功");

            // Result 1 makes the query window reload its list and reset its notes.
            EndDialog(1);
        }
    }
}
