/*
 * Loads and saves system settings bound to page elements that carry a key attribute. Five stock
 * settings are stored as integer bit masks, where bit n-1 stands for the widget with attribute
 * stockN=n. Loading turns set bits into checked widgets, and saving sums the checked widgets back
 * into a mask. Other keys go through LoadValue and GetValueForSave, which treat radio groups by
 * name and other controls by their value. Saving sends only elements marked changed, one server
 * call per key, then closes the dialog with 1.
 */
using System.Web;
using Htmlayout;
using LorreZo.Model;
using WebSocketSharp;
using System.Collections.Generic;
using CommonUtil;
using System.Resources;

namespace LorreZo.Control
{
    [Window(View = "setting/user_defined_stock_spec.html", Title = "自定义库存", Width = 1100, Height = 720, Style = Style.WS_CAPTION)]
    class UserDefinedStockSpecWindow : BaseWindow<object>
    {

        public UserDefinedStockSpecWindow()
        {
        }

        protected override void OnLoad()
        {
            RowSet rs = DB.Rows("setting.SysSetting.queryByUserDefineStock");
            foreach (Row row in rs)
            {
                string key = (string)row["key"];
                // Settings with no matching element on this page are skipped.
                Element element = this.Q(string.Format("[key={0}]", key));
                if(element == null)
                {
                    continue;
                }
                // The five stock cases differ only in the attribute name (stock1 to stock5) used
                // to find their widgets.
                switch (key)
                {
                    case "sys_user_define_stock1":
                        {
                            var value = row["value"].ToInteger();
                            int index = 1;
                            // Example: value 5 (binary 101) checks the widget with stock1=1, skips
                            // index 2, checks stock1=3, and stops once the value shifts to 0. A
                            // value of 0 or below checks nothing.
                            while (value > 0)
                            {
                                if ((value & 1) != 0)
                                {
                                    var spec1 = this.Q(string.Format("#condition>div>widget[stock1={0}]", index));
                                    if (spec1 != null)
                                    {
                                        // Set bits only add the checked state; widgets whose bits
                                        // are clear keep whatever state the page gives them.
                                        spec1.SetState(ElementState.STATE_CHECKED, 0, false);
                                    }
                                }
                                index++;
                                value = value >> 1;
                            }
                        }
                        break;
                    case "sys_user_define_stock2":
                        {
                            var value = row["value"].ToInteger();
                            int index = 1;
                            while (value > 0)
                            {
                                if ((value & 1) != 0)
                                {
                                    var spec2 = this.Q(string.Format("#condition>div>widget[stock2={0}]", index));
                                    if (spec2 != null)
                                    {
                                        spec2.SetState(ElementState.STATE_CHECKED, 0, false);
                                    }
                                }
                                index++;
                                value = value >> 1;
                            }
                        }
                        break;
                    case "sys_user_define_stock3":
                        {
                            var value = row["value"].ToInteger();
                            int index = 1;
                            while (value > 0)
                            {
                                if ((value & 1) != 0)
                                {
                                    var spec3 = this.Q(string.Format("#condition>div>widget[stock3={0}]", index));
                                    if (spec3 != null)
                                    {
                                        spec3.SetState(ElementState.STATE_CHECKED, 0, false);
                                    }
                                }
                                index++;
                                value = value >> 1;
                            }
                        }
                        break;
                    case "sys_user_define_stock4":
                        {
                            var value = row["value"].ToInteger();
                            int index = 1;
                            while (value > 0)
                            {
                                if ((value & 1) != 0)
                                {
                                    var spec4 = this.Q(string.Format("#condition>div>widget[stock4={0}]", index));
                                    if (spec4 != null)
                                    {
                                        spec4.SetState(ElementState.STATE_CHECKED, 0, false);
                                    }
                                }
                                index++;
                                value = value >> 1;
                            }
                        }
                        break;
                    case "sys_user_define_stock5":
                        {
                            var value = row["value"].ToInteger();
                            int index = 1;
                            while (value > 0)
                            {
                                if ((value & 1) != 0)
                                {
                                    var spec5 = this.Q(string.Format("#condition>div>widget[stock5={0}]", index));
                                    if (spec5 != null)
                                    {
                                        spec5.SetState(ElementState.STATE_CHECKED, 0, false);
                                    }
                                }
                                index++;
                                value = value >> 1;
                            }
                        }
                        break;
                    default:
                        LoadValue(element, key, row["value"]);
                        break;
                }
            }
        }


        /// <summary>
        /// For a radio, the stored value is read as an integer and the option in the group named by
        /// the key whose value attribute matches is set. Example: a stored 2 selects
        /// [name=key][value='2']. With no matching option, nothing is set. Any other control takes
        /// the stored value directly.
        /// </summary>
        protected void LoadValue(Element element, string key, object value)
        {
            if (element.CtrlType() == CtlType.CTL_RADIO)
            {
                var input_value = value.ToInteger();
                var input_element = this.Q(string.Format("[name={0}][value='{1}']", key, input_value));

                if (input_element != null)
                {
                    input_element.SetValue(true, false);
                }
            }
            else
            {
                element.SetValue(value, false);
            }
        }

        [Click("#btn_save")]
        void onClickSave()
        {
            var setCfg = new Dictionary<string, bool>();
            // Only elements with both key and changed are visited. Several elements can share one
            // key, as radio options do, so setCfg lets the first one make the single save call for
            // that key.
            ForEach((element) =>
            {
                string key = element.Attr("key");
                if (setCfg.ContainsKey(key))
                {
                    return;
                }
                setCfg[key] = true;

                object value;
                switch (key)
                {
                    case "sys_user_define_stock1":
                        {
                            var stockFlag = 0;
                            // The mask is built from widgets inside the keyed element. Example:
                            // widgets with stock1=1 and stock1=3 checked give 1 + 4 = 5, the same
                            // value the load loop decodes.
                            element.ForEach((widget) =>
                            {
                                if (widget.BoolValue)
                                {
                                    int index = widget.AttrInt("stock1", 0);
                                    stockFlag += (1 << (index - 1));
                                }
                            }, "#condition>div>widget[stock1]");
                            value = stockFlag;
                        }
                        break;
                    case "sys_user_define_stock2":
                        {
                            var stockFlag = 0;
                            element.ForEach((widget) =>
                            {
                                if (widget.BoolValue)
                                {
                                    int index = widget.AttrInt("stock2", 0);
                                    stockFlag += (1 << (index - 1));
                                }
                            }, "#condition>div>widget[stock2]");
                            value = stockFlag;
                        }
                        break;
                    case "sys_user_define_stock3":
                        {
                            var stockFlag = 0;
                            element.ForEach((widget) =>
                            {
                                if (widget.BoolValue)
                                {
                                    int index = widget.AttrInt("stock3", 0);
                                    stockFlag += (1 << (index - 1));
                                }
                            }, "#condition>div>widget[stock3]");
                            value = stockFlag;
                        }
                        break;
                    case "sys_user_define_stock4":
                        {
                            var stockFlag = 0;
                            element.ForEach((widget) =>
                            {
                                if (widget.BoolValue)
                                {
                                    int index = widget.AttrInt("stock4", 0);
                                    stockFlag += (1 << (index - 1));
                                }
                            }, "#condition>div>widget[stock4]");
                            value = stockFlag;
                        }
                        break;
                    case "sys_user_define_stock5":
                        {
                            var stockFlag = 0;
                            element.ForEach((widget) =>
                            {
                                if (widget.BoolValue)
                                {
                                    int index = widget.AttrInt("stock5", 0);
                                    stockFlag += (1 << (index - 1));
                                }
                            }, "#condition>div>widget[stock5]");
                            value = stockFlag;
                        }
                        break;
                    default:
                        value = GetValueForSave(element, key);
                        break;
                }
                // Each key is written on its own call with the scope "system"; there is no batch
                // or rollback across keys.
                DB.Call("setting.SysSetting.set", key, value, "system");
            }, "[key][changed]");

            this.EndDialog(1);
        }
       

        /// <summary>
        /// Radios save the value attribute of the checked option in the group named by the key.
        /// Other controls save their string value. A control with value_type_auto_dropdown instead
        /// saves "value;old text;new text", where empty old or new text is replaced by the novalue
        /// attribute.
        /// </summary>
        protected object GetValueForSave(Element element, string key)
        {
            object value;
            if(element.CtrlType() == CtlType.CTL_RADIO)
            {
                value = this.Q(string.Format("[name={0}]:checked", key)).Attr("value");
            }
            else
            {
                string v1 = this.Q(string.Format("[key={0}]", key)).StringValue;
                if (element.AttrExists("value_type_auto_dropdown"))
                {
                    string novalue = element.Attr("novalue");

                    string old_value = element.Attr("old_value");
                    old_value = string.IsNullOrEmpty(old_value) ? novalue : old_value;

                    // The new text is read from the control's first child, while the old text
                    // comes from the old_value attribute set on the element.
                    string new_value = this.Q(string.Format("[key={0}]", key)).Child(0).GetText();
                    new_value = string.IsNullOrEmpty(new_value) ? novalue : new_value;
                    
                    // Example: value "3", empty old_value, novalue "none" and child text "Box"
                    // give "3;none;Box".
                    value = v1 + ";" + old_value + ";" +new_value;
                }
                else
                {
                    value = v1;
                }
            }

            return value;
        }
    }
}
