/*
 * Lets the user create or edit one accountability template in a modal dialog. OnLoad reads a
 * config flag and, when args.modelId is positive, loads the stored row into the form, then runs
 * OnModelTypeChange and OnDutyTypeChange to decide which placeholder buttons, object types and
 * duty list apply. OnClickOptions appends placeholder tokens to the content, and OnClickSave
 * gathers the fields into one dictionary and calls insert or update depending on modelID. The type
 * field carries the selected template type from the change handler to save, and hidden sections
 * make getDutyList return an empty string and getRespType return -1.
 */
using System.Collections.Generic;
using Htmlayout;
using System;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 追责状态模板修改/编辑窗口
    /// </summary>
    [Window(Title = "追责模板", Width = 500, Height = 500, View = "oa/held_responsible/held_responsible_model_edit.html", Style = Style.WS_DLGFRAME)]
    class HeldResponsibleModelEditWindow : BaseWindow<HeldResponsibleModelParams>
    {
        /// <summary>
        /// Last value read from #model_type by OnModelTypeChange and sent as model_type on save, so
        /// save depends on that handler having run, which OnLoad ensures.
        /// </summary>
        private int type;
        /// <summary>
        /// Stays 0 for a new template; OnClickSave uses 0 to choose insert over update.
        /// </summary>
        private int modelID;
        private bool isBindType;
        /// <summary>
        /// These values match #model_type options and the tid attribute on the placeholder buttons;
        /// each type shows only the buttons carrying its own tid.
        /// </summary>
        public const int TYPE_TASK = 1;
        public const int TYPE_SALES_ORDER = 2;
        public const int TYPE_SALES_REFUND = 3;

        protected override void OnLoad()
        {
            //初始化
            isBindType = DB.Cfg.Get("held_responsible_model_bind_type", false);
            // With the bind-type setting on, the responsible-type section shows only when editing
            // an existing template; with it off it always shows. A hidden section makes
            // getRespType save -1.
            if (isBindType)
            {
                if (args.modelId > 0)
                {
                    Q("#responsible_type").SetStyleAttr("display", "block");
                }
                else
                {
                    Q("#responsible_type").SetStyleAttr("display", "none");
                }
            }
            else
            {
                Q("#responsible_type").SetStyleAttr("display", "block");
            }

            // Defaults for a new template: object type 0 and an empty duty list.
            int objectType = 0;
            string dutyids = string.Empty;
            if (args.modelId > 0)
            {
                modelID = args.modelId;
                Row modelInfo = DB.Row("oa.HeldResponsibleModel.getModelByID", modelID);
                Q("[field='name']").SetValue(modelInfo["model_name"]);
                Q("[field='model_type']").SetValue(modelInfo["model_type"]);
                Q("[field='object_type']").SetValue(modelInfo["model_object_type"]);
                Q("[field='content']").SetValue(modelInfo["model_info"]);

                // The template type selector is disabled when editing an existing template.
                Q("[field='model_type']").SetState(ElementState.STATE_DISABLED, 0);
                Q("[field='responsible_type']").SetValue(modelInfo["responsible_type"]);

                objectType = CommonUtil.ExtensionMethods.ToInteger(modelInfo["model_object_type"]);
                dutyids = (string)modelInfo["duty_list"];
            }

            // Order matters: OnModelTypeChange resets object_type to 0 and duty_list to "0" (and
            // clears content for new templates), so the loaded object type is set again after it,
            // then OnDutyTypeChange binds the duty options before the saved ids are applied;
            // reversing these steps would lose the loaded values.
            OnModelTypeChange();
            Q("[field='object_type']").SetValue(objectType);
            OnDutyTypeChange();
            Q("[field='duty_list']").SetValue(dutyids);
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 把动态条目插入到管理内容中
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Click("#options")]
        void OnClickOptions(Element e, BehaviorArguments evt)
        {
            string content = string.Empty;
            Element target = evt.Target;
            // A click on the #options container itself, not on a button inside it, adds nothing.
            if (target.Attr("id") == "options")
            {
                return;
            }
            string option = target.GetText();

            //正文
            object str = Q("[field='content']").GetValue();
            // Appends the button text wrapped in {. and .} to the end of the current content; e.g.
            // content "Late: " and option "X" becomes "Late: {.X.}".
            content = str + "{." + option + ".}";

            Q("[field='content']").SetValue(content);
        }

        /// <summary>
        /// 单据类型事件
        /// </summary>
        [SelectChanged("#model_type")]
        void OnModelTypeChange()
        {
            // Also called directly from OnLoad, where the form already holds the loaded template's
            // type.
            type = Q("#model_type").IntegerValue;

            if (type == TYPE_TASK)
            {
                Q("#options").A("btn[tid='" + TYPE_TASK + "']").ForEach((o) => o.SetStyleAttr("display", "block"));
                Q("#options").A("btn[tid='" + TYPE_SALES_ORDER + "'],btn[tid='" + TYPE_SALES_REFUND + "']").ForEach((o) => o.SetStyleAttr("display", "none"));

                Q("#object_type").SetStyleAttr("display", "none");

                Q("#duty_list").SetStyleAttr("display", "none");
                Q("[field=object_type]").SetValue(0);
            }
            else if (type == TYPE_SALES_ORDER)
            {
                Q("[field='object_type']").SetValue(0);
                Q("#options").A("btn[tid='" + TYPE_SALES_ORDER + "']").ForEach((o) => o.SetStyleAttr("display", "block"));
                Q("#options").A("btn[tid='" + TYPE_TASK + "'],btn[tid='" + TYPE_SALES_REFUND + "']").ForEach((o) => o.SetStyleAttr("display", "none"));

                Q("#object_type").SetStyleAttr("display", "block");
                Q("#duty_list").SetStyleAttr("display", "block");
                // The logistics option (value 6) applies only to sales orders: it is added here
                // when missing and removed for sales refunds, so switching types back and forth
                // never adds a second copy.
                if (Q("[field=object_type] [value=6]") == null)   //物流追责
                {
                    Element e = new Element("option", "物流公司");
                    e.SetAttr("value", 6);
                    Q("[field=object_type]").Child(Q("[field=object_type]").ChildrenCount - 1).Append(e);
                }
            }
            else if (type == TYPE_SALES_REFUND)
            {
                Q("[field='object_type']").SetValue(0);
                Q("#options").A("btn[tid='" + TYPE_SALES_REFUND + "']").ForEach((o) => o.SetStyleAttr("display", "block"));
                Q("#options").A("btn[tid='" + TYPE_TASK + "'],btn[tid='" + TYPE_SALES_ORDER + "']").ForEach((o) => o.SetStyleAttr("display", "none"));

                Q("#object_type").SetStyleAttr("display", "block");
                Q("#duty_list").SetStyleAttr("display", "block");
                if (Q("[field=object_type] [value=6]") != null)   //物流追责
                {
                    Q("[field=object_type] [value=6]").Destroy();
                }
            }
            else
            {
                // Any other type, such as 0, hides every placeholder button, the display control,
                // and the object and duty sections.
                Q("#options").A("btn").ForEach((o) => o.SetStyleAttr("display", "none"));
                Q("#display_ctl").SetStyleAttr("display", "none");

                Q("#object_type").SetStyleAttr("display", "none");
                Q("#duty_list").SetStyleAttr("display", "none");
                Q("[field=object_type]").SetValue(0);
            }

            // For a new template, changing type clears the content so placeholders from the
            // previous type's buttons don't remain.
            if (args.modelId <= 0)     //新建
            {
                Q("[field=content]").SetValue(string.Empty);
            }

            // Every type change resets the duty selection to 0.
            Q("[field='duty_list']").SetValue("0");
        }

        /// <summary>
        /// 动态带出责任人类型
        /// </summary>
        [SelectChanged("[field='object_type']")]
        void OnDutyTypeChange()
        {
            // Clears the duty selection first so an id from the previous list isn't kept.
            Q("[field='duty_list']").SetValue("0");
            int objectype = Q("[field='object_type']").IntegerValue;
            // Object type 0 leaves the list unbound; 6 binds the logistics company list, and any
            // other value binds all employees.
            if (objectype == 0)
            {
                return;
            }
            else if (objectype == 6)       //物流追责
            {
                ElementExtension.DbBindSelect(Q("[field='duty_list']"), "setting.Logistics.allList");
            }
            else
            {
                ElementExtension.DbBindSelect(Q("[field='duty_list']"), "setting.Employee.allPerson");
            }
        }

        /// <summary>
        /// 设置责任状态
        /// </summary>
        [Click("#btn_responsible_type")]
        void OnClickFlag()
        {
            // Opens the reason editor for held-responsible states; only when it returns IDOK is
            // the responsible_type selector reloaded from the database to show the changes.
            if (DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.HELD_RESPONSIBLE) != IDOK)
            {
                return;
            }
            Q("[field='responsible_type']").DbRefresh();
        }

        /// <summary>
        /// 获取责任人
        /// </summary>
        /// <returns></returns>
        private string getDutyList()
        {
            // Returns an empty string when the duty_list field's own display style is none, so no
            // ids are saved for a hidden list.
            string dutyList = Q("[field='duty_list']").StringValue;
            if (Q("[field='duty_list']").StyleAttr("display").Equals("none"))
            {
                return string.Empty;
            }
            return dutyList;
        }

        /// <summary>
        /// 获取责任状态
        /// </summary>
        /// <returns></returns>
        private int getRespType()
        {
            // Returns -1 when the #responsible_type section is hidden, e.g. a new template with
            // the bind-type setting on.
            int responsibleType = Q("[field='responsible_type']").IntegerValue;
            if (Q("#responsible_type").StyleAttr("display").Equals("none"))
            {
                return -1;
            }

            return responsibleType;
        }

        /// <summary>
        /// 正文添加（新建模板）
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }

            // One dictionary feeds both insert and update; rec_id is 0 for a new template.
            Dictionary<string, object> preParams = new Dictionary<string, object>();
            preParams["rec_id"] = modelID;
            preParams["model_type"] = type;
            preParams["model_name"] = Q("[field='name']").StringValue;
            preParams["duty_list"] = getDutyList();
            preParams["model_object_type"] = Q("[field='object_type']").IntegerValue;
            preParams["model_info"] = Q("[field='content']").StringValue;
            preParams["responsible_type"] = getRespType();

            if (modelID == 0)      //新建
            {
                DB.Call("oa.HeldResponsibleModel.insert", preParams);
            }
            else                   //编辑
            {
                DB.Call("oa.HeldResponsibleModel.update", preParams);
            }
            Alert("保存成功");
            
            // IDOK tells the calling list window to reload its rows.
            EndDialog(IDOK);
        }
    }
}
