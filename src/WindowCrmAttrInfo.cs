/*
 * Edits one customer's values for the custom CRM attributes. The caller passes current values as a
 * JSON object in CustomerAttrInfoParams.jsonStr. On load, each attribute row from
 * crm.Customer.queryCrmAttr is rendered from a cloned template chosen by its prop_type and filled
 * with the stored value or the attribute's default. On save, each element tagged with prop_name is
 * read back by its type, and the result is written into args.jsonStr as JSON, or as an empty
 * string when nothing was collected.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo.Control;
using CommonUtil;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    class CustomerAttrInfoParams
    {
        /// <summary>
        /// JSON object mapping lowercased attribute names to their values, or an empty string when
        /// there are none.
        /// </summary>
        public String jsonStr;
    }
    [Window(View = "crm/customer/customer_attr_info.html", Title = "客户自定义CRM属性", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 550, Height = 500)]
    class CustomerAttrInfoWindow : BaseWindow<CustomerAttrInfoParams>
    {
        protected override void OnLoad()
        {
            IDictionary<string,object> oldData=null;
            // Only a non-empty string is decoded; otherwise oldData stays null and every attribute
            // shows its default value.
            if (args.jsonStr != string.Empty) {
                oldData = (IDictionary<string, object>) JSON.Decode(args.jsonStr);
            }
            
            RowSet rows = null;          
            try
            {
                rows = DB.Rows("crm.Customer.queryCrmAttr", false);
            }
            catch (DbException ex)
            {
                // If the query fails, the error is shown and no attribute is rendered.
                ShowException(ex);
                return ;
            }
            Element ToEle = Q("#content");
            foreach (Row row in rows)
            {
                BindAttrInfo(oldData,ToEle, row);
            }
        }

        protected override void OnUnload()
        {
        }

        private void BindAttrInfo(IDictionary<string,object> oldData, Element ToEle, IDictionary<string, object> row)
        {
            

            // Names are lowercased here, and OnClickSave reads this same lowercased prop_name
            // attribute, so saved keys match what is looked up on the next load.
            string prop_name = row["prop_name"].ToString().ToLower();
            string default_prop_value = row["default_prop_value"].ToString();
            int prop_type = row["prop_type"].ToInteger();
            string prop_values = row["prop_values"].ToString();
      
            // The template id ends with the type, so prop_type 1 clones #div_attribute_tmp1. The
            // clone's id is cleared so it does not repeat the template's id, and prop_type is
            // stored for OnClickSave to read.
            Element div = Q("#div_attribute_tmp" + prop_type).Clone();
            div.SetAttr("id", string.Empty).SetAttr("prop_type", prop_type);
           
            // The default is used when there are no saved values or when the saved values lack
            // this name.
            bool kong = oldData == null || oldData.ContainsKey(prop_name) == false  ;
            Object crmDefaultValue = kong ? default_prop_value:oldData[prop_name];
            // Types 0 and 3 are appended and then filled. A prop_type outside 0 to 3 is cloned but
            // never appended, so it shows nothing and is not saved.
            switch (prop_type)
            {
                case 0:
                    ToEle.Append(div);
                    div.SetAttr("prop_name", prop_name);
                    div.Q("edit").SetValue(crmDefaultValue);
                    div.Q("span").SetText(prop_name, false);
                    break;
                case 1:
                    Element widgetSingle = div.Q("widget");
                    Element captionSingle = widgetSingle.Q ("caption");
                    Element popupSingle = widgetSingle.Q("popup");
                    div.SetText(prop_name, false);
                    int singleSelectedIndex = -1;
                    var singleProInfo = prop_values.ToString().Split(',');
                    popupSingle.Q("optgroup").Clear(true);
                    // The first option, 无, has value -1, which is also what singleSelectedIndex
                    // keeps when no item equals the current value.
                    popupSingle.Append(new Element("option", "无").SetAttr("value", -1, false), false);
                    // Option values are positions in the comma-split prop_values, and empty items
                    // are skipped without renumbering, so a,,b gives a with 0 and b with 2. The
                    // match test runs before the skip.
                    for (int i =0;i< singleProInfo.Length;i++)
                    {
                        if (singleProInfo[i].Equals(crmDefaultValue))
                        {
                            singleSelectedIndex = i;
                        }
                        if (singleProInfo[i] == string.Empty)
                        {
                            continue;
                        }
                        popupSingle.Append(new Element("option", singleProInfo[i]).SetAttr("value", i, false), false);
                    }
                    widgetSingle.SetAttr("prop_values", prop_values, false);
                    div.SetAttr("prop_name", prop_name, false);
                    widgetSingle.SetAttr("editable", false);
                    div.Append(widgetSingle, false);
                    ToEle.Append(div, false);
                    widgetSingle.Update();
                    // The caption shows the current value's text and index, set after the widget
                    // is appended and updated.
                    captionSingle.SetAttr("value", singleSelectedIndex);
                    captionSingle.SetText(crmDefaultValue);
                    break;
                case 2:
                    Element widgetMulti = div.Q("widget");
                    Element popupMulti = widgetMulti.Q("popup");
                    div.SetText(prop_name, false);
                    div.Append(widgetMulti, false);
                    ToEle.Append(div, false);
                    var sltIndexs = new List<int>();
                    var multiProInfo = prop_values.ToString().Split(',');
                    // The current value is also split on commas, and each listed item is checked.
                    // With prop_values red,green,blue and value red,blue, the checked indices are
                    // 0 and 2; unlike type 1, empty items stay as options.
                    var crmChoices = new List<string>((crmDefaultValue.ToString()).Split(','));
                    popupMulti.Q("widget").Clear(true);
                    for (int i = 0; i < multiProInfo.Length; i++)
                    {
                        
                        Element ele = new Element("option", multiProInfo[i]).SetAttr("value", i, false);
                        popupMulti.Q("widget").Append(ele, false);
                        if(crmChoices.Contains(multiProInfo[i]))
                        {
                            ele.SetState(ElementState.STATE_CHECKED);
                            sltIndexs.Add(i);

                        }
                    }
                    widgetMulti.SetValue(sltIndexs);
                    div.SetAttr("prop_name", prop_name, false);                    
                    widgetMulti.Update();
                    break;
                case 3:
                    ToEle.Append(div);
                    div.SetAttr("prop_name", prop_name);
                    div.Q("widget").SetValue(crmDefaultValue);
                    div.Q("span").SetText(prop_name, false);
                    break;
      
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Dictionary<string, Object> attrData = new Dictionary<string, object>();
            // Each element with a prop_name attribute is read. For types 1 and 2 the value is the
            // caption text, so a multi-select saves whatever its caption shows.
            foreach (Element el in A("[prop_name]"))
            {
                var prop_name = el.Attr("prop_name");
                int prop_type = el.Attr("prop_type").ToInteger();
                switch (prop_type)
                {
                    case 0:
                        attrData.Add(prop_name, el.Q("edit").StringValue);
                        break;
                    case 1:
                        attrData.Add(prop_name, el.Q("caption").GetText());
                        break;
                    case 2:

                        attrData.Add(prop_name, el.Q("caption").GetText());

                        break;
                    case 3:
                        attrData.Add(prop_name, el.Q("widget").StringValue);

                        break;
                    // An element with an unknown prop_type makes save return without ending the
                    // dialog or changing args.
                    default:
                        return;
                }
            }
            // With no collected values the result is an empty string, which OnLoad treats as no
            // saved data on the next opening.
            if (attrData.Count == 0)
            {
                args.jsonStr = string.Empty;
            }
            else
            {
                args.jsonStr = JSON.Stringify(attrData);
            }
            EndDialog(1);
        }

    }
   
}
