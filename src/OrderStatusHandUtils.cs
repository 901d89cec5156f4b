/*
 * Helpers for status and settings dialogs. handler fills a status select: a single status, or a
 * plain value, is selected and given the disabled state, while several statuses trim the popup to
 * those ids plus -1, then select -1. QuickInputsSetWindow loads three comma-joined quick inputs
 * stored per type and saves the boxes back the same way. ExcelFieldSelectWindow fills a dropdown
 * from [value, label] pairs and returns a nonzero choice in args, remembering it for next time.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using Forms = System.Windows.Forms;

namespace LorreZo.Control
{
    class OrderStatusHandUtils
    {
        static public void handler(Element element, object objStatus)
        {
            System.Type type = objStatus.GetType();
            if (type.IsArray)
            {
                // Any array type other than int[] throws InvalidCastException here.
                int[] statusArr = (int[])objStatus;
                if (statusArr.Length == 1)
                {
                    element.SetValue(statusArr[0], true)
                        .SetState(ElementState.STATE_DISABLED, 0);
                    return;
                }

                // Ids are gathered during ForEach and destroyed afterwards, so no option is
                // removed while the walk is still visiting them.
                List<int> tmpList = new List<int>(statusArr);
                List<int> delList = new List<int>();

                element.ForEach(delegate (Element e)
                {
                    int id = e.Attr("value").ToInteger();
                    // The -1 option is never deleted; e.g. statuses {2,5} with options -1,1,2,5
                    // remove only option 1.
                    if (id != -1 && !tmpList.Contains(id))
                        delList.Add(id);
                }, " popup>option");

                foreach (int id in delList)
                    element.Q(string.Format("popup>[value='{0}']", id)).Destroy(true, true);

                element.SetValue(-1, true);//全部
            }
            else
            {
                element.SetValue(objStatus.ToInteger(), true)
                    .SetState(ElementState.STATE_DISABLED, 0);
            }
        }
    }

    [Window(View = "common/quick_inputs_set.html", Title = "快捷输入",
            Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
            Width = 400, Height = 300, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class QuickInputsSetWindow : BaseWindow<Dictionary<string, dynamic>>
    {
        int type = 0;
        protected override void OnLoad()
        {
            if (args.ContainsKey("type"))
            {
                // Without a "type" entry nothing is loaded and saving uses type 0.
                type = args["type"];
                LorreZo.Model.Row row = LorreZo.Model.DB.Row("setting.UserCfgData.getByCode", type);
                // A user with no saved quick inputs, or fewer than three, starts from empty boxes.
                string[] tmp = row == null ? new string[0] : ((string)row["data"]).Split(',');
                // Entries beyond the third are ignored.
                if (tmp.Length >= 3)
                {
                    Q("#qt1").SetValue(tmp[0], true);
                    Q("#qt2").SetValue(tmp[1], true);
                    Q("#qt3").SetValue(tmp[2], true);
                }
            }
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            var zz = new List<dynamic>();
            for (int i = 1; i < 4; i++)
            {
                dynamic text = Q("#qt" + i).GetValue();
                zz.Add(text);
                // The values are also copied into args so the caller can read them after the
                // dialog closes.
                args["qt" + i] = text;
            }
            // e.g. boxes a, b, c become "a,b,c", the form that OnLoad splits.
            string qtinput = string.Join<dynamic>(",", zz);
            LorreZo.Model.DB.Exec("setting.UserCfgData.insert", new dynamic[] { 4, type, 0, 0, qtinput });

            EndDialog((int)Forms.DialogResult.OK);
        }
    }

    [Window(View = "common/excel_field_select.html", Title = "选择EXCEL列",
            Style = Style.WS_OVERLAPPED, Width = 300, Height = 200, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ExcelFieldSelectWindow : BaseWindow<Dictionary<string, dynamic>>
    {
        protected override void OnLoad()
        {
            SetTitle("选择EXCEL中“" + args["field"] + "”列");

            // 0 marks "not yet set", so an option whose value is 0 never becomes the default.
            int firstOptionValue = 0;
            Element element = Q("#selector > popup > optgroup");
            foreach (var option in (List<dynamic>)args["options"])
            {
                if (firstOptionValue == 0)
                    firstOptionValue = option[0];
                element.Append(new Element("option", option[1]).SetAttr("value", option[0]), true);
            }

            int cachedValue = LorreZo.Model.LDB.Cfg.Get("cfg_excel_select_field", 0);
            // A remembered nonzero choice takes precedence over the first option.
            Q("#selector").SetValue(cachedValue != 0 ? cachedValue : firstOptionValue, true);
        }

        [Click("#btn_confirm")]
        void OnOK()
        {
            int selectValue = Q("#selector").IntegerValue;
            // 0 means no column is chosen, so the user is warned and the dialog stays open.
            if (selectValue == 0)
            {
                Alert("请选择" + args["field"], false, "星河管理系统旗舰版");
                return;
            }
            args["value"] = selectValue;
            LorreZo.Model.LDB.Cfg["cfg_excel_select_field"] = selectValue;
            EndDialog((int)Forms.DialogResult.OK);
        }
    }
}
