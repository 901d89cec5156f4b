/*
 * Dialog that creates or edits one marketing plan. The caller's args carry planId only when an
 * existing plan is edited. OnLoad fills the template drop-down and binds the form for that plan.
 * Picking a template copies its text into msg_content. OnSave validates the form, sends the
 * editable fields to insertOrUpdate and closes with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "营销方案-编辑", View = "crm/marketing/marketing_Plan_edit.html", Style = Style.WS_DLGFRAME, Width = 600, Height = 400)]
    class MarketingPlanEditWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // The template drop-down is filled from getTemplateByType with the argument 1 before
            // any plan data is bound.
            Q("#msg_template").Xcall("bind_select", "setting.strategy.SmsRule.getTemplateByType", 1);

            var args = this.args;
            if (args.ContainsKey("planId"))
            {
                Q("#content").Bind("crm.marketingcenter.MarketingManage.planGet", args["planId"], false);
            }
        }

        /// <summary>
        /// 换模版啦
        /// </summary>
        [SelectChanged("#msg_template")]
        void OnTemplateChange(Element e)
        {
            int tempId = e.Value.ToInteger();
            // A value of 0, or one that converts to 0, leaves the message text unchanged. A
            // template id with no matching row also leaves it unchanged.
            if (tempId != 0)
            {
                var row = DB.Row("setting.strategy.SmsRule.getTemplate", tempId);
                if (row != null)
                {
                    this.Field("msg_content").SetValue(row["content"]);
                }
            }
        }

        /// <summary>
        /// 保存按钮
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate()) return;
            // Only fields not marked not_update or not_insert are collected, so fields carrying
            // either marker are sent on neither insert nor update.
            var args = Q("#content").Inputs("[field]:not([not_update]):not([not_insert])");
            try
            {
                if (this.args.ContainsKey("planId"))
                {
                    DB.Call("crm.marketingcenter.MarketingManage.insertOrUpdate", this.args["planId"], args);
                }
                else
                {
                    // With no planId, -1 is passed as the plan id to the same insertOrUpdate call.
                    DB.Call("crm.marketingcenter.MarketingManage.insertOrUpdate", -1, args);
                }
                EndDialog(1);
            }
            catch (DbException ex)
            {
                // A DbException is shown with the same-name message, and EndDialog is skipped, so
                // the dialog stays open for correction.
                ShowException(ex, "同名方案已经存在");
            }
        }

    }
}
