/*
 * Edits one task template in a dialog that receives ServiceCaseModelParams. When args.modelId is
 * positive, OnLoad binds the stored row into the form and locks the type selector; otherwise
 * modelID stays 0 and the form starts empty. OnModelTypeChange keeps the chosen type in the type
 * field, and that type decides which placeholder buttons under #options are visible. Clicking one
 * of those buttons appends a "{.text.}" token to the template body. OnClickSave checks text
 * lengths, adds modelID, type and the checked user properties, inserts when modelID is 0 or
 * updates otherwise, and closes the dialog with result 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 事物模板设置
    /// </summary>
    [Htmlayout.Window(View = "oa/servicecase_model_edit.html", Title = "编辑事务模板", Style = Style.WS_OVERLAPPED, Width = 600, Height = 630)]
    class ServiceCaseModelEditWindow : BaseWindow<ServiceCaseModelParams>
    {
        /// <summary>
        /// Type codes are compared with the integer value of #model_type and with each option
        /// button's tid attribute; any other value hides every button and #display_ctl.
        /// </summary>
        public const int TYPE_SALES_ORDER = 1;
        public const int TYPE_REFUND_ORDER = 2;
        public const int TYPE_PURCHASE_ORDER = 3;

        private int type;      //模板类型ID
        /// <summary>
        /// Record id of the template being edited. It stays 0 for a new template, which makes
        /// OnClickSave insert instead of update.
        /// </summary>
        private int modelID;   //序号
        //  基本数据加载
        protected override void OnLoad()
        {
            if (args.modelId > 0)
            {
                modelID = args.modelId;
                Row modelInfo = DB.Row("oa.TaskModel.getModelByID", modelID);
                Q("#servicecase_model_info").Bind(modelInfo);
                // An existing template's type selector is disabled, so type keeps the loaded value
                // along with the buttons that belong to it.
                Q("[field='model_type']").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            }
            // Runs after the bind so type is read from the loaded row and the matching buttons
            // show; for a new template it also empties the body.
            OnModelTypeChange();
            ControlUtils.LoadCustomPropName(this, CustomAttrType.TASK_LABEL,String.Empty,"#prop");
            // With the config flag off, the user property block is only hidden through
            // display:none.
            if (!DB.Cfg.Get("oa_task_model_with_user_prop", false))
            {
                Q("#user_prop").SetStyleAttr("display", "none");
            }
        }

        protected override void OnUnload()
        {
        }

        [GotFocus("#servicecase_model_info [delay_fill]")]
        private void OnClickGetTaskProp(Element e)
        {   // [delay_fill]为延迟填写列表
            // The element's src attribute is read as an integer and passed with TASK_LABEL to fill
            // the list when it first gains focus.
            e.FillDelay(CustomAttrType.TASK_LABEL, e.AttrInt("src"));
        }

        [Click("#options")]
        private void OnClickOptions(Element e, BehaviorArguments evt)
        {
            string newstr = String.Empty;
            Element tar = evt.Target;
            // Clicks bubble up to the list, so a click on the ul itself rather than a button adds
            // nothing.
            if (tar.Attr("id") == "options") return;//如果单击的是整个ul标签
            string btnn = tar.GetText();
            object oldstr = Q("[field='model_info']").GetValue();
            // Example: body "Hello " and button text "name" give "Hello {.name.}"; tokens are
            // always appended at the end, never at the cursor.
            newstr = oldstr + "{." + btnn + ".}";
            Q("[field='model_info']").SetValue(newstr, true);
        }

        [Click("#btn_display")]
        private void OnClickDisplay()
        {
            Row ret = DB.Row("oa.TaskModel.getModelByID", modelID);
            if (ret != null)
            {
                // data is a comma-separated list of box numbers, so "3,5" checks #is_display3 and
                // #is_display5; an empty string splits into one empty item, which the data[0] test
                // skips.
                string[] data = ret.GetValue("data", String.Empty).ToString().Split(',');
                if (!data[0].Equals(String.Empty))
                {
                    foreach (string i in data)
                    {
                        Q("#is_display"+i).SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                    }
                }

            }

            // Each click flips the display of the eight boxes #is_display1 to #is_display8 between
            // block and none, while the stored checks above are re-applied on every click.
            for (int i = 1; i <= 8; i++)
            {
                if (Q("#is_display" + i).StyleAttr("display") == "none")
                {
                    Q("#is_display" + i).SetStyleAttr("display", "block");
                }
                else
                {
                    Q("#is_display" + i).SetStyleAttr("display", "none");
                }
            }
        }

        //类型改变
        [SelectChanged("#model_type")]
        private void OnModelTypeChange()
        {
            // Kept in a field because OnClickSave sends this value as model_type.
            type = Q("#model_type").IntegerValue;
            // Shown first for every type and hidden again only in the final else branch.
            Q("#display_ctl").SetStyleAttr("display", "block");
            if (type == TYPE_SALES_ORDER)
            {
                Q("#options").A("btn[tid='" + TYPE_SALES_ORDER + "']")
                    .ForEach(o => o.SetStyleAttr("display", "block"));
                Q("#options").A("btn[tid='" + TYPE_REFUND_ORDER + "'],btn[tid='" + TYPE_PURCHASE_ORDER + "']")
                    .ForEach(o => o.SetStyleAttr("display", "none"));
            }
            else if (type == TYPE_REFUND_ORDER)
            {
                Q("#options").A("btn[tid='" + TYPE_REFUND_ORDER + "']")
                    .ForEach(o => o.SetStyleAttr("display", "block"));
                Q("#options").A("btn[tid='" + TYPE_SALES_ORDER + "'],btn[tid='" + TYPE_PURCHASE_ORDER + "']")
                    .ForEach(o => o.SetStyleAttr("display", "none"));
            }
            else if (type == TYPE_PURCHASE_ORDER)
            {
                Q("#options").A("btn[tid='" + TYPE_PURCHASE_ORDER + "']")
                    .ForEach(o => o.SetStyleAttr("display", "block"));
                Q("#options").A("btn[tid='" + TYPE_SALES_ORDER + "'],btn[tid='" + TYPE_REFUND_ORDER + "']")
                    .ForEach(o => o.SetStyleAttr("display", "none"));
            }
            else
            {
                Q("#options").A("btn")
                    .ForEach(o => o.SetStyleAttr("display", "none"));
                Q("#display_ctl").SetStyleAttr("display", "none");
            }
            // For a new template, every type change empties the body, including the call from
            // OnLoad; an existing template keeps its loaded text.
            if (args.modelId <= 0)
            {
                Q("[field=model_info]").SetValue(String.Empty, true);
            }
        }

        //保存
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Validate())
                return;

            //检查文本框中的字数是否合规
            Dictionary<string, object> param = Q("#servicecase_model_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // Limits are checked with string Length, so a 257-character title is rejected before
            // any database call.
            if (param["title"].ToString().Length > 256)
            {
                Alert("事务标题最长256个汉字");
                return;
            }
            if (param["model_name"].ToString().Length > 50)
            {
                Alert("模板名称最长50个汉字");
                return;
            }
            if (param["model_info"].ToString().Length > 1024)
            {
                Alert("模板内容最长1024个汉字");
                return;
            }

            // These four values are taken from window state and the named fields, not from the
            // Inputs result above.
            param["rec_id"] = modelID;
            param["model_type"] = type;
            param["responsible_ids"] = Q("[field='responsible_ids']").StringValue;
            param["copy_list"] = Q("[field='copy_list']").StringValue;
            //是否启用-客户评价子属性
            var ischk = Q("#user_prop").A("input[type='checkbox']");
            List<string> dlist = new List<string>();
            // data is set only when the block has checkboxes: the prop data of each checked box
            // joined with commas (for example "2,7"), or an empty string when none is checked.
            if (ischk.Count != 0)
            {
                foreach (Element e in ischk)
                {
                    if (e.GetState(ElementState.STATE_CHECKED))
                    {
                        dlist.Add(e.GetData("prop", String.Empty));
                    }
                }
                string data = String.Empty;
                if (dlist.Count > 0)
                {
                    data = String.Join(",", dlist);
                    param["data"] = data;
                }
                else
                {
                    param["data"] = string.Empty;
                }
            }
            

            if (modelID == 0)
            {
                DB.Call("oa.TaskModel.insert", param);
            }
            else
            {
                // When there are no checkboxes, an update reads the stored data back so it is
                // written unchanged; an insert in that case sends no data key at all.
                if (ischk.Count == 0)
                {
                    Row modelInfo = DB.Row("oa.TaskModel.getModelByID", modelID);
                    param["data"] = modelInfo.GetValue("data", String.Empty).ToString();
                }
                DB.Call("oa.TaskModel.update", param);
            }
            Alert("保存成功");
            // Result 1 is the value the list window compares with IDOK before refreshing.
            EndDialog(1);
        }
    }
}
