/*
 * Edits custom CRM attribute conditions, kept in args.jsonStr as JSON that maps each lowercased
 * property name to its prop_type and type-specific values. On load it decodes the old JSON,
 * queries the CRM attributes, fills the #use_prop multi-select and preselects the saved names. It
 * then builds one condition block per attribute from a template chosen by prop type.
 * ChangeRuleType marks every block deleted, then unmarks the selected ones, so save collects only
 * selected blocks. Save checks each block by type and writes the JSON back, or an empty string
 * when nothing is chosen.
 */
using System;
using System.Collections.Generic;

using LorreZo.Model;

using Htmlayout;

using CommonUtil;


namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_edit_crm_prop.html", Title = "自定义CRM条件", Style = Style.WS_CHILD | Style.WS_VISIBLE |
        Style.WS_CLIPCHILDREN, Width = 550, Height = 500)]
    class GiftRuleCrmPropWindow : BaseWindow<CustomerAttrInfoParams>
    {
        protected override void OnLoad()
        {
            IDictionary<string, object> ParamsDic = null;
            // An empty string means no saved conditions; ParamsDic stays null and every block
            // starts with default values.
            if (args.jsonStr != string.Empty)
            {
                ParamsDic = (IDictionary<string, object>)JSON.Decode(args.jsonStr);
            }

            //只搜索CRM
            RowSet attrInfo;
            try
            {
                attrInfo = DB.Rows("crm.Customer.queryCrmAttr", false);
                // With no attributes, the dialog closes with result 1 and args.jsonStr is left as
                // it was.
                if (attrInfo == null)
                {
                    Alert("无可设置字段", false, "云仓ERP旗舰版");
                    EndDialog(1);
                    return;
                }
            }
            catch (DbException e)
            {
                // On a query failure the dialog stays open with no attributes listed.
                ShowException(e);
                return;
            }

            var usePropSelect = Q("#use_prop");
            foreach (var row in attrInfo)
            {
                // Names are lowercased so they match the saved JSON keys and the prop_name
                // selectors used later.
                var cusAttrName = row["prop_name"].ToString().ToLower();
                var newOption = new Element("option", cusAttrName).SetAttr("value", cusAttrName, false);
                usePropSelect.Q("widget").Append(newOption, false);
            }

            if (ParamsDic != null)
            {
                usePropSelect.SetValue(ParamsDic.Keys);
            }

            var contents = Q("#content");
            // Every attribute gets a block whether or not it is selected; the deleted mark decides
            // which ones save reads.
            foreach (var row in attrInfo)
            {
                BindAttrInfo(ParamsDic, contents, row);
            }
            // This must run after all blocks exist so the deleted marks reach them.
            ChangeRuleType();
        }

        protected override void OnUnload()
        {
        }

        [PopupDismissed("#use_prop")]
        void ChangeRuleType()
        {
            //检测切换类型
            object changeProp = Q("#use_prop").Value;
            Q("#content").ForEach(e =>
            {
                // Every block is marked first, with a non-empty value, so only the names still
                // selected get unmarked below.
                e.SetAttr("deleted", " ");
            }, "div[prop_name]");
            if (changeProp != null)
            {
                foreach (object one in (Object[])changeProp)
                {
                    Element e = Q("#content div[prop_name=" + one + "]");
                    if (e == null)
                    {
                        // If a selected name has no block, the loop stops here and any names after
                        // it stay marked deleted.
                        return;
                    }
                    // Setting the attribute to null removes the deleted mark.
                    e.SetAttr("deleted", null);
                }
            }
        }

        void BindAttrInfo(IDictionary<string, object> oldData, Element ToEle,
                              IDictionary<string, object> row)
        {
            string aName = row["prop_name"].ToString().ToLower();
            int propType = row["prop_type"].ToInteger();
            string aSelector = row["prop_values"].ToString();
            // The template id is built from the prop type; for example, type 2 clones
            // #div_attribute_tmp2. The clone's id is then cleared and prop_type is stored for save
            // to read back.
            Element attrGroup = Q("#div_attribute_tmp" + propType).Clone();
            attrGroup.SetAttr("id", string.Empty).SetAttr("prop_type", propType);

            // Saved values are used only when the attribute's name is a key in the old data;
            // otherwise an empty map makes every field fall back to its default.
            bool isExist = (oldData != null) && (oldData.ContainsKey(aName));

            IDictionary<string, object> propOldValue = isExist
                   ? (IDictionary<string, object>)oldData[aName]
                   : new Dictionary<string, object>();

            switch (propType)
            {
                case (int)CustomAttrType.NUMBER:
                    {
                        ToEle.Append(attrGroup);
                        attrGroup.SetAttr("prop_name", aName)
                            .SetData("propType", propType);

                        attrGroup.Field("min").SetValue(propOldValue.GetValue<string, object>("min", string.Empty));
                        attrGroup.Field("max").SetValue(propOldValue.GetValue<string, object>("max", string.Empty));

                        attrGroup.Q("span").SetText(aName);
                        break;
                    }
                // 字符串
                case (int)CustomAttrType.STRING:
                    {
                        ToEle.Append(attrGroup);
                        attrGroup.SetAttr("prop_name", aName)
                           .SetData("propType", propType);

                        attrGroup.Field("use_type").SetValue(propOldValue.GetValue<string, object>("use_type", 0));
                        attrGroup.Field("key").SetValue(propOldValue.GetValue<string, object>("key", string.Empty));

                        attrGroup.Q("span").SetText(aName);
                        break;
                    }
                // 选项
                case (int)CustomAttrType.OPTION:
                    {
                        // prop_values lists the options separated by commas, and each option's
                        // value is its index. An option is checked when its text appears in the
                        // saved checks string. For example, prop_values "red,blue,green" with
                        // saved "blue,green" gives options 0 to 2, with 1 and 2 checked and widget
                        // value [1,2].
                        var checks = propOldValue.GetValue<string, object>("checks", string.Empty);
                        var widget = attrGroup.Q("widget[field=checks]");
                        var popup = widget.Q("popup");
                        attrGroup.Q("span").SetText(aName);
                        ToEle.Append(attrGroup, false);
                        attrGroup.Field("use_type").SetValue(propOldValue.GetValue<string, object>("use_type", 0));

                        List<int> regex = new List<int>();
                        String[] square = aSelector.ToString().Split(',');
                        List<string> squareOld = new List<string>(checks.ToString().Split(','));
                        popup.Q("widget").Clear();
                        for (int i = 0; i < square.Length; i++)
                        {
                            var multiOption = new Element("option", square[i]).SetAttr("value", i);
                            popup.Q("widget").Append(multiOption, false);
                            if (squareOld.Contains(square[i]))
                            {
                                multiOption.SetState(ElementState.STATE_CHECKED);
                                regex.Add(i);
                            }
                        }
                        widget.SetValue(regex);
                        attrGroup.SetAttr("prop_name", aName, false).SetData("propType", propType, false);
                        // The widget is refreshed after its options and value are replaced.
                        widget.Update();
                        break;
                    }
                // 时间
                case (int)CustomAttrType.TIME:
                    {
                        ToEle.Append(attrGroup);
                        attrGroup.SetAttr("prop_name", aName)
                            .SetData("propType", propType);

                        attrGroup.Field("min").SetValue(propOldValue.GetValue<string, object>("min", string.Empty));
                        attrGroup.Field("max").SetValue(propOldValue.GetValue<string, object>("max", string.Empty));

                        attrGroup.Q("span").SetText(aName);
                        break;
                    }
                // An unknown type gets no block, because attrGroup is never appended.
                default:
                    return;
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Dictionary<string, Dictionary<string, object>> newValue = new Dictionary<string, Dictionary<string, object>>();

            // 检查参数
            var attrs = A("[prop_name]:not([deleted])");
            foreach (var e in attrs)
            {
                var propName = e.Attr("prop_name");
                int propType = e.Attr("prop_type").ToInteger();
                Dictionary<string, object> propParam = new Dictionary<string, object>()
                 {
                     {"prop_type", propType }
                 };
                switch (propType)
                {
                    case (int)CustomAttrType.NUMBER:
                        {
                            var min = e.Field("min").DecimalValue;
                            var max = e.Field("max").DecimalValue;
                            // A max of 0 counts as no upper bound. For example, min 5 with max 0
                            // is accepted, while min 5 with max 3 is rejected.
                            if (max != 0 && min > max)
                            {
                                Alert(propName + " 数值条件最小值不能大于最大值", false, "云仓ERP旗舰版");
                                return;
                            }
                            propParam.Add("min", min);
                            propParam.Add("max", max);
                            break;
                        }
                    case (int)CustomAttrType.STRING:
                        {
                            var useType = e.Field("use_type").IntegerValue;
                            var key = e.Field("key").StringValue;
                            // An empty key needs confirming for use_type 1 (matches anything) and
                            // 2 (matches nothing), and declining aborts the whole save. Other use
                            // types save without asking.
                            if (key == string.Empty)
                            {
                                if (useType == 1 && !Confirm(propName + "使用包含-空值，字段任何值都可以满足条件", "云仓ERP旗舰版"))
                                {
                                    return;
                                }
                                if (useType == 2 && !Confirm(propName + "使用不含-空值，字段任何值都不满足条件", "云仓ERP旗舰版"))
                                {
                                    return;
                                }
                            }
                            propParam.Add("use_type", useType);
                            propParam.Add("key", key);
                            break;
                        }
                    case (int)CustomAttrType.OPTION:
                        {
                            var useType = e.Field("use_type").IntegerValue;
                            var checks = e.Field("checks").StringValue;
                            if (checks == string.Empty)
                            {
                                if (useType == 1 && !Confirm(propName + "使用包含-空值，字段任何值都可以满足条件", "云仓ERP旗舰版"))
                                {
                                    return;
                                }
                                if (useType == 2 && !Confirm(propName + "使用不含-空值，字段任何值都不满足条件", "云仓ERP旗舰版"))
                                {
                                    return;
                                }
                            }

                            // The caption text of the checked options is saved, not their indexes;
                            // BindAttrInfo later splits this text on commas to restore the checks.
                            var values = e.Field("checks").Q("caption").GetText();

                            propParam.Add("use_type", useType);
                            propParam.Add("checks", values);
                            break;
                        }
                    case (int)CustomAttrType.TIME:
                        {
                            var min = e.Field("min").DateValue;
                            var max = e.Field("max").DateValue;
                            // Dates are compared only when both are set; the raw field values are
                            // stored, not the parsed dates.
                            if (max != null)
                            {
                                if (min != null && max != null && min > max)
                                {
                                    Alert(propName + " 时间条件最小值不能大于最大值", false, "云仓ERP旗舰版");
                                    return;
                                }
                            }
                            propParam.Add("min", e.Field("min").Value);
                            propParam.Add("max", e.Field("max").Value);
                            break;
                        }
                    default:
                        {
                            // An unknown block type aborts the save without changing args.
                            Alert("条件类型异常", false, "云仓ERP旗舰版");
                            return;
                        }
                }
                newValue.Add(propName, propParam);
            }

            if (newValue.Count == 0)
            {
                // An empty string is written when no condition is chosen, which OnLoad reads as
                // having no saved conditions.
                args.jsonStr = string.Empty;
            }
            else
            {
                args.jsonStr = JSON.Stringify(newValue);
            }
            EndDialog(1);
        }
    }
}
