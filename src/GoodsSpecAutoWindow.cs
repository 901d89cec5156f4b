/*
 * Builds a dialog for generating goods specs. OnLoad adds one block per property group, cloned
 * from #prop_temp, and fills each block's inner widget with that property's existing values as
 * options. Each option label reads "value--->code". OnClickSave matches the chosen names against
 * these labels and treats any name that matches none as a new value. It appends the resulting
 * lists to args and then six custom attribute values, and ends the dialog with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "goods/goods_detail/goods_spec_auto.html", Title = "生成货品规格", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 550, Height = 400)]
    class GoodsSpecAutoWindow : BaseWindow<List<List<object>>>
    {
        protected override void OnLoad()
        {
            // Each group row becomes a block tagged with its prop_id, which the value loop below
            // uses to find that block's widget.
            RowSet rs = DB.Rows("goods.GoodsProp.groupList");
            Element specInfo = Q("#spec_info");
            foreach (Row row in rs)
            {
                Element propSpec = Q("#prop_temp > div").Clone();
                propSpec.SetAttr("rec_id", row["prop_id"]);
                propSpec.Q("span").SetText(row["prop_name"]);
                specInfo.Append(propSpec);
            }

            // Only values whose deleted flag is 0 are queried.
            Dictionary<string, object> args = new Dictionary<string, object>() { { "deleted", 0 } };

            rs = DB.Rows("goods.GoodsProp.query", args);

            int prop_id = 0;
            Element defaultWidget = null;
            foreach (Row row in rs)
            {
                // The widget is looked up again only when prop_id differs from the previous row,
                // so consecutive rows of one property reuse it. Values of a property that has no
                // block are skipped.
                if (prop_id != (int)row["prop_id"])
                {
                    prop_id = (int)row["prop_id"];
                    defaultWidget = specInfo.Q(string.Format("div[rec_id={0}] > widget widget", prop_id));
                }

                if (defaultWidget == null)
                {
                    continue;
                }

                string strText = (string)row["prop_value"];
                string strCode = (string)row["prop_code"];
                // Option text is "value--->code", in the option's label that saving looks up; saving
                // splits on "--->" to get the value back.
                strText = strText + "--->" + strCode;
                Element defaultOption = new Element("option")
                    .SetAttr("value", row["prop_value_id"])
                    .SetAttr("prop_no", row["prop_code"]);                

                defaultWidget.Append(defaultOption);              
                defaultOption.Append(new Element("label", strText));
            }
                  
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, "#prop", string.Empty, true);
        }

        /// <summary>
        /// On focus, a widget marked delay_fill is filled with SPEC_PROP values, with its src
        /// attribute passed as an integer.
        /// </summary>
        [GotFocus("widget[delay_fill]")]
        private void OnLoadDelSpecProp(Element e)
        {
            e.FillDelay(CustomAttrType.SPEC_PROP, e.AttrInt("src"));
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            //构造选择的值
            Q("#spec_info").ForEach(element =>
            {
                // Split always returns at least one entry, so this check skips a dropdown whose
                // value is empty or begins with a blank entry.
                string[] specNames = element.Value.ToString().Split(',');
                if (specNames.Length > 0 && specNames[0].Trim() != string.Empty)
                {

                    List<object> propValueList = new List<object>();
                    List<object> newPropValueList = new List<object>();

                    List<Element> nodeValueList = element.A("widget[type=select]>option label");
                    foreach (string specName in specNames)
                    {
                        Element selectNode = null;
                        foreach(Element node in nodeValueList)
                        {
                            if (node.Text == specName)
                            {
                                selectNode = node;
                                break;
                            }
                        }

                        //过滤已有的规格
                        if ((selectNode == null) && specName.Trim() != string.Empty)
                        {
                            // A name with no matching label is new. Its pair carries a fixed
                            // marker text instead of a code, and the second list records the
                            // owning block's rec_id and the name.
                            propValueList.Add(new string[] { "货品详细界面自动生成时添加", specName });
                            newPropValueList.Add(element.Parent.Attr("rec_id"));
                            newPropValueList.Add(specName);
                        }

                        if (selectNode != null)
                        {
                            Element node = selectNode.Parent;
                            
                            // For a known value, the pair is its prop_no code and the label text
                            // before "--->" ("Red--->R" gives "Red"). The second list gets 0 and
                            // an empty string, so both lists keep one slot per name.
                            propValueList.Add(new string[] { node.Attr("prop_no"), node.GetText().Split(new string[] { "--->" }, System.StringSplitOptions.RemoveEmptyEntries)[0] });
                            newPropValueList.Add(0);
                            newPropValueList.Add(string.Empty);
                        }                        
                    }

                    //有输入项
                    args.Add(propValueList);
                    // Each non-blank dropdown appends two lists to args, the pairs list first and
                    // then the second list, in the dropdowns' document order.
                    args.Add(newPropValueList);
                }
            }
            , "widget[type=select-dropdown]");

            //自定义规格属性
            List<object> CustomAttr = new List<object>();
            // Exactly six entries are added, prop1 to prop6. A missing field gives an empty
            // string, so positions stay fixed.
            for (int i = 1; i <= 6; i++)
            {
                Element el = Q("#spec_prop" + i).Field("prop" + i);
                string val = el == null ? string.Empty : el.StringValue;
                CustomAttr.Add(val);
            }
            args.Add(CustomAttr);
            EndDialog(1);
        }    
    }    
}
