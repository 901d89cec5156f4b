/*
 * Builds an editable option table from a template, fills it with stored values, and hands back
 * only the values that differ from their defaults. The caller passes FlowChartJsonOptionParams.
 * OnLoad reads the template entries "options" and "select" to build one row per option. OnSave
 * collects the rows, replaces args.Values, and ends the dialog with 1, so the caller reads
 * args.Values after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Htmlayout;

using CommonUtil;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// Template is a list of dictionaries, each with an "id" and a list "value". Values carries
    /// stored option values in and the saved overrides out.
    /// </summary>
    class FlowChartJsonOptionParams
    {
        public string Title;
        public List<object> Template;
        public IDictionary<string, object> Values;
    }

    [Window(View = "setting/flow_chart_json.html",
        Title = "设置", Width = 800, Height = 600
    )]
    class FlowChartJsonOptionWindow : BaseWindow<FlowChartJsonOptionParams>
    {
        public FlowChartJsonOptionWindow() : base() { }

        /// <summary>
        /// Returns the value list of the first template entry whose id matches, or null when none
        /// does.
        /// </summary>
        private List<object> getTemplateItem(string id)
        {
            foreach (IDictionary<string, object> item in args.Template)
            {
                if ((string)item["id"] == id)
                {
                    return (List<object>)item["value"];
                }
            }
            return null;
        }

        protected override void OnLoad()
        {
            if (!String.IsNullOrEmpty(args.Title))
            {
                this.SetTitle(args.Title);
            }

            List<object> options = getTemplateItem("options");
            List<object> selectOptions = getTemplateItem("select");
            Htmlayout.Element list = this.Q("#option_list");
            foreach (IDictionary<string, object> option in options)
            {
                string key = (string)option["key"];
                string title = (string)option["title"];
                string format = (string)option["format"];
                // Gives the index into the "select" list for this option's choices; 2 picks the
                // third dictionary of value to label pairs.
                int si = (int)option["dropdown"];
                string def = (string)option["default"];


                // key and def are kept as row attributes so that OnSave can read them back.
                Htmlayout.Element tr = new Element("tr")
                    .SetAttr("key", key)
                    .SetAttr("def", def);

                tr.Append(new Element("td", title));
                Htmlayout.Element td = new Element("td");

                switch(format)
                {
                    case "select":
                    td.SetAttr("type", "dropdown")
                      .SetAttr("search", string.Empty);
                    break;

                    case "multi_select":
                    td.SetAttr("type", "dropdown")
                      .SetAttr("check", string.Empty);
                    break;

                    default:
                    td.SetAttr("type", format);
                    break;
                }

                tr.Append(td);
                list.Append(tr);


                if (format == "select" || format == "multi_select")
                {
                    // An index past the end of the select list leaves the dropdown without
                    // options.
                    if (selectOptions != null && selectOptions.Count > si)
                    {
                        Htmlayout.Element opgrp = td.Q("optgroup");
                        IDictionary<string, object> so = (IDictionary<string, object>)selectOptions[si];
                        foreach (KeyValuePair<string, object> o in so)
                        {
                            Htmlayout.Element opj = new Element("option", o.Value)
                                .SetAttr("value", o.Key);
                            opgrp.Append(opj);
                        }
                    }
                }


                // A value stored in args.Values comes first, then the default, then the first
                // option of a dropdown.
                if (args.Values != null && args.Values.ContainsKey(key))
                {
                    td.SetValue(args.Values[key]);
                }
                else if (!String.IsNullOrEmpty(def))
                {
                    td.SetValue(def);
                }
                else if (format == "select" || format == "multi_select")
                {
                    // Left without a value if the dropdown got no options, since no option element exists.
                    Htmlayout.Element firstOption = td.Q("option");
                    if (firstOption != null)
                    {
                        string firstValue = firstOption.Attr("value");
                        td.SetValue(firstValue);
                    }
                }
            } //end of foreach option
        }

        [Htmlayout.Click("#btn_save")]
        private void OnSave()
        {
            Dictionary<string, object> kv = new Dictionary<string, object>();
            Htmlayout.Element list = this.Q("#option_list");
            // Child(1) is the value cell, appended after the title cell in OnLoad.
            foreach (Htmlayout.Element tr in list.Rows())
            {
                string key = tr.Attr("key");
                string def = tr.Attr("def");
                string val = tr.Child(1).StringValue;
                // A value equal to its default is omitted: with def "7" and val "7" no entry is
                // written. The new Values therefore holds only overrides, and a key set back to
                // its default disappears.
                if (def == val)
                {
                    continue;
                }
                kv[key] = val;
            }
            args.Values = kv;
            this.EndDialog(1);
        }
        
    }

}
