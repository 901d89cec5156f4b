/*
 * Builds the #common_list table from a CommonListPrams argument and keeps one window named
 * "CommonListWindow" for reuse. Show looks the window up by name: if it exists, Show reloads and
 * shows it; if not, the owner creates it and OnLoad sets the title and calls Load. Load clears the
 * list and appends a header row from Head. It then applies the optional row template and extra
 * attributes. Last, it appends one tr per row with one td per Head column. Rows can be any of four
 * list shapes, and every branch builds the same cells.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo.Control
{
    [Window(View = "common/common_list.html", Title = "查询列表", Width = 600, Height = 350)]
    public class CommonListWindow : BaseWindow<CommonListPrams>
    {
        /// <summary>
        /// 显示列表窗体
        /// </summary>
        /// <param name="owner">父窗体</param>
        /// <param name="arg">列表窗体参数对象</param>
        public static CommonListWindow Show(Window owner, CommonListPrams arg)
        {
            // Looking the window up by name lets a repeated Show refresh the open window instead
            // of opening another one.
            CommonListWindow win = (CommonListWindow)Window.FromName("CommonListWindow");
            if (win != null)
            {
                // Only Load runs on this path. The title is set only in OnLoad, so a reused window
                // keeps its earlier title even when arg.Title differs.
                win.Load(arg);
                win.ShowWindow();
                return win;
            }
            else
            {
                // The new window's OnLoad builds the list from the argument passed here.
                return (CommonListWindow)owner.MakeWindow("CommonListWindow", arg);
            }
        }

        protected override void OnLoad()
        {
            if (args.Title != null) SetTitle(args.Title);
            Load(args);
        }

        private void Load(CommonListPrams arg)
        {
            Element list = Q("#common_list");
            // Clearing first stops a reload from adding a second header and the new rows after the
            // old ones.
            list.Clear();

            //header
            Element header = new Element("tr").SetAttr("class", "header");
            // Each Head entry is a pair. Item1 is the field key used to read each row, and Item2
            // is the header caption. For example, ("order_no", caption) gives a header td with
            // hf="order_no" and, in every row, a td with field="order_no".
            foreach (var col in arg.Head)
                header.Append(new Element("td", col.Item2).SetAttr("hf", col.Item1));
            list.Append(header);

            // The selector gets " >tr" appended, so a template "tpl" becomes "tpl >tr".
            if (arg.RowTemplate != null) list.SetAttr("row_template", arg.RowTemplate + " >tr");
            if (arg.Attrs != null)
                foreach (var attrtuple in arg.Attrs)
                {
                    // Attrs are applied after row_template, so an Attrs entry named row_template
                    // replaces it.
                    list.SetAttr(attrtuple.Item1, attrtuple.Item2);
                }
            string rec_id_key = arg.Key;
            bool is_single = arg.Single;
            // Order matters here. Generic IList is invariant, so a List<Dictionary<string,
            // object>> fails this test and reaches the second branch. A List<object> of
            // dictionaries reaches the third. A null Rows fails every test, becomes a null
            // IList<Model.Row> in the last cast, and then throws when the foreach starts.
            if (arg.Rows is IList<System.Collections.Generic.IDictionary<string, object>>)
            {
                foreach (var row in (IList<System.Collections.Generic.IDictionary<string, object>>)arg.Rows)
                {
                    // The header variable is reused to hold each data row.
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        // For a Dictionary row, a Key naming a field the row lacks throws
                        // KeyNotFoundException.
                        header.SetAttr("rec_id", row[rec_id_key]);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        // Every Head key must be present in the row. A present key with a null
                        // value gives an empty cell.
                        Element td = new Element("td", row[key] == null ? string.Empty : row[key]).SetAttr("field", key);
                        // Unless Single is set, only the first td of each row gets an empty first
                        // attribute. With Single set, no td gets it.
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty);
                            is_first = false;
                        }
                        header.Append(td);
                    }
                    list.Append(header);
                }
            }
            else if (arg.Rows is List<System.Collections.Generic.Dictionary<string, object>>)
            {
                foreach (var row in (List<Dictionary<string, object>>)arg.Rows)
                {
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", row[rec_id_key]);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        Element td = new Element("td", row[key] == null ? string.Empty : row[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty);
                            is_first = false;
                        }
                        header.Append(td);
                    }
                    list.Append(header);
                }
            }
            else if (arg.Rows is IList<object>)
            {
                foreach (var row in (IList<object>)arg.Rows)
                {
                    // Each element must be an IDictionary<string, object>, or this cast throws
                    // InvalidCastException.
                    var rowMap = (IDictionary<string, object>)row;
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", rowMap[rec_id_key]);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;

                        Element td = new Element("td", rowMap[key] == null ? string.Empty : rowMap[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty);
                            is_first = false;
                        }
                        header.Append(td);
                    }
                    list.Append(header);
                }
            }
            else
            {
                // Any Rows value that matched none of the shapes above must be an
                // IList<Model.Row>, or this cast throws InvalidCastException.
                foreach (var row in (IList<Model.Row>)arg.Rows)
                {
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", row[rec_id_key]);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        Element td = new Element("td", row[key] == null ? string.Empty : row[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty);
                            is_first = false;
                        }
                        header.Append(td);
                    }
                    list.Append(header);
                }

            }

        }




    }
}
