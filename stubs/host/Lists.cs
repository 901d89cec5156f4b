// Stand-in host's data-bound controls: the script methods that src/ElementExtension.cs calls to
// fill a list view or a select from a server call ("bind", "page_bind", "bind_select", and "refresh",
// which repeats the element's last one), and the list view's "row_template" (a new copy of the element that its
// row_template attribute selects). Any other element bound is a form: its [field] elements take the
// first row's values, and it keeps them as data-* attributes. The call
// goes to the ERP server stand-in through the program's own DB; a list view keeps its header rows
// (fixedrows, .header) and gets one row per result row: rec_id from rec_id or id, a data-* attribute
// per column (GetData) and a cell per [field] of the header, or per column when the header names
// none (a header cell's transform attribute names the code-to-label table that its column's cells
// show through), or a copy of the row its row_template attribute names. A select gets one option per row:
// the first column is its value, the second its text, and a data-* attribute per column; the options go
// into its popup (the popup's optgroup or inner widget) where it has one.
// A server error is handed back as {code, error}, the form that the code checks.
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;
using LorreZo.Model;

namespace Host
{
    static class Lists
    {
        // "bind2" and "page_bind2" bind as "bind" and "page_bind" do; their first argument after the call's name is
        // the list's custom column names, which the engine keeps and the server is not sent.
        public static bool Handles(string name) { return name == "bind" || name == "page_bind" || name == "bind_select" || name == "row_template" || name == "refresh" || name == "bind2" || name == "page_bind2" || name == "bind_list" || name == "bind_tree" || name == "load"; }
        static readonly Dictionary<IElement, KeyValuePair<string, object[]>> bound = new Dictionary<IElement, KeyValuePair<string, object[]>>();

        public static object Xcall(IElement e, string name, object[] args)
        {
            if (name == "row_template") {
                var t = e.Owner.QuerySelector(e.GetAttribute("row_template") ?? "");
                return t == null ? null : new Htmlayout.Element(Dom.H(Dom.Clone(t)));
            }
            // A select's "load" fills it from its own call ([delay_fill]) as a bound select, its first option chosen.
            bool load = name == "load";
            if (load) {
                if (!e.HasAttribute("delay_fill")) return null;
                name = "bind_select"; args = new object[] { e.GetAttribute("delay_fill") };
            }
            KeyValuePair<string, object[]> last;
            if (name != "refresh") bound[e] = new KeyValuePair<string, object[]>(name, args);
            else if (bound.TryGetValue(e, out last)) { name = last.Key; args = last.Value; }
            // A list view that fills itself ([delay_fill]) and was never bound refills from its own call.
            else if (e.LocalName == "table" && e.HasAttribute("delay_fill")) { name = "bind"; args = new object[] { e.GetAttribute("delay_fill") }; }
            // A menu that fills itself, or a select that has filled itself, refills from its own call.
            else if ((e.LocalName == "menu" || e.LocalName == "ul" || (Dom.IsSelect(e) && e.HasAttribute("loaded"))) && e.HasAttribute("delay_fill")) {
                foreach (var li in MenuItems(e).QuerySelectorAll(":scope > li[hl-filled]").ToList()) li.Remove();
                foreach (var o in e.QuerySelectorAll("option[hl-filled]").ToList()) o.Remove();
                e.RemoveAttribute("loaded");
                FillDelayed(e);
                return null;
            }
            else return null;
            RowSet rows;
            try {
                rows = DB.Rows(Data.Text(args[0]), args.Skip(name.EndsWith("bind2") ? 2 : 1).ToArray());
            } catch (DbException ex) {
                return new Dictionary<string, object> { { "code", ex.Code }, { "error", ex.Message } };
            }
            // A select the program fills itself stays as filled: its view's delay_fill doesn't refill it later.
            if ((name == "bind_select" || name == "bind_list" || name == "bind_tree") && e.HasAttribute("delay_fill")) e.SetAttribute("loaded", "");
            if (name == "bind_select") {
                FillSelect(e, rows);
                // A bound select of one choice has its first option chosen (:checked), as the engine's has.
                var first = (e.LocalName == "select" || load) && !e.HasAttribute("multiple") && e.QuerySelector("option[hl-checked]") == null ? e.QuerySelector("option") : null;
                if (first != null) Dom.Choose(e, first);
            }
            // A checked list ("bind_list") gets an option per row as a select does, checked where the row's third column is set.
            else if (name == "bind_list") {
                FillSelect(e, rows);
                var options = e.QuerySelectorAll("option[hl-filled]").ToList();
                for (int i = 0; i < rows.Count && i < options.Count; i++)
                    if (rows[i].Count > 2 && System.Convert.ToBoolean(System.Convert.ToInt32(rows[i][2] ?? 0))) Dom.Set(options[i], "checked", true);
            }
            else if (name == "bind_tree") FillTree(e, rows);
            else if (e.LocalName == "table") {
                FillList(e, rows);
                // A list's total_count names the element that shows how many rows the bind found.
                var count = e.HasAttribute("total_count") ? e.Owner.QuerySelector(e.GetAttribute("total_count")) : null;
                if (count != null) Dom.SetValue(count, rows.Count);
            }
            // A form keeps the row's columns as data-* attributes too (GetData), and its rec_id, as a list's rows do.
            else if (rows.Count > 0) Impl.BindOwn(e, rows.First());
            return null;
        }

        // The options go into the select's popup (its optgroup or inner widget where it has one), as the engine's dropdowns hold them,
        // each with a data-* attribute per column. A fill replaces only the options that an earlier fill added (hl-filled); the view's own stay, first.
        public static void FillSelect(IElement e, RowSet rows)
        {
            foreach (var o in e.QuerySelectorAll("option[hl-filled]").ToList()) o.Remove();
            var into = e.QuerySelector(":scope > popup > optgroup") ?? e.QuerySelector(":scope > popup > widget") ?? e.QuerySelector(":scope > popup") ?? Root(e) ?? e;
            foreach (var row in rows) Filled(into, "option", row);
        }
        // One item a row, after the view's own: value = first column, text = second, a data-* per column.
        static void Filled(IElement into, string tag, LorreZo.Model.Row row)
        {
            var o = into.Owner.CreateElement(tag);
            o.SetAttribute("value", Data.Text(row[0]));
            o.TextContent = Data.Text(row.Count > 1 ? row[1] : row[0]);
            o.SetAttribute("hl-filled", "");
            foreach (var kv in row) o.SetAttribute("data-" + kv.Key, Data.Text(kv.Value) ?? "");
            into.AppendChild(o);
        }
        // A tree gets one option a row (value = first column, its text in a text element from the second, a data-* per column),
        // under the option whose value is the row's parent_id, else under its root item, else at the tree's root.
        static void FillTree(IElement e, RowSet rows)
        {
            var root = Root(e) ?? e;
            foreach (var row in rows) {
                var o = e.Owner.CreateElement("option");
                o.SetAttribute("value", Data.Text(row[0]));
                var text = e.Owner.CreateElement("text");
                text.TextContent = Data.Text(row.Count > 1 ? row[1] : row[0]);
                o.AppendChild(text);
                o.SetAttribute("hl-filled", "");
                foreach (var kv in row) o.SetAttribute("data-" + kv.Key, Data.Text(kv.Value) ?? "");
                object parent;
                var under = row.TryGetValue("parent_id", out parent) ? e.QuerySelectorAll("option").FirstOrDefault(x => x.GetAttribute("value") == Data.Text(parent)) : null;
                (under ?? root).AppendChild(o);
            }
        }
        // The one item a view writes in a tree or select, holding its text in a text element (an item that holds items), is its root.
        static IElement Root(IElement e)
        {
            var own = e.Children.Where(x => x.LocalName == "option").ToList();
            return own.Count == 1 && own[0].Children.Any(x => x.LocalName == "text") ? own[0] : null;
        }
        // A list view that fills itself ([delay_fill] names its call) does so as its view loads, a select when it is set or its popup opens,
        // a menu as it pops up (an li a row).
        public static void FillDelayed(IElement e)
        {
            bool menu = e.LocalName == "menu" || e.LocalName == "ul";
            if (!(e.LocalName == "table" || menu || Dom.IsSelect(e)) || !e.HasAttribute("delay_fill") || e.HasAttribute("loaded")) return;
            // Its bind_args, where the view writes them, is the call's argument, as for the engine's lazily bound select.
            var rows = e.HasAttribute("bind_args") ? LorreZo.Model.DB.Rows(e.GetAttribute("delay_fill"), e.GetAttribute("bind_args")) : LorreZo.Model.DB.Rows(e.GetAttribute("delay_fill"));
            if (e.LocalName == "table") FillList(e, rows);
            // A select whose view writes a root item holding a text element fills as a tree does.
            else if (!menu && Root(e) != null) FillTree(e, rows);
            else if (!menu) FillSelect(e, rows);
            else foreach (var row in rows) Filled(MenuItems(e), "li", row);
            e.SetAttribute("loaded", "");
        }
        // A menu's items go into the one div that its view writes in it for them (one holding nothing but items), else into the menu.
        static IElement MenuItems(IElement menu)
        {
            var divs = menu.Children.Where(x => x.LocalName == "div" && x.Children.All(c => c.LocalName == "li")).ToList();
            return divs.Count == 1 ? divs[0] : menu;
        }
        public static IElement AddOption(IElement select, string value, string text)
        {
            var o = select.Owner.CreateElement("option");
            o.SetAttribute("value", value);
            o.TextContent = text;
            select.AppendChild(o);
            return o;
        }

        static void FillList(IElement e, RowSet rows)
        {
            int fixedRows;
            int.TryParse(e.GetAttribute("fixedrows"), out fixedRows);
            var kids = e.Children.ToList();
            var header = kids.Where((k, i) => i < fixedRows || k.ClassList.Contains("header")).ToList();
            // A table's tfoot (its totals row) stays where it is; the bound rows replace the others.
            foreach (var k in kids.Except(header).Where(k => k.LocalName != "tfoot")) k.Remove();
            var heads = header.SelectMany(h => h.QuerySelectorAll("[field]")).ToList();
            var fields = heads.Select(c => c.GetAttribute("field")).ToList();
            // A list that names a row_template makes each row a copy of it, whose [field] elements take the row's values.
            var template = e.HasAttribute("row_template") ? e.Owner.QuerySelector(e.GetAttribute("row_template")) : null;
            foreach (var row in rows) {
                var tr = template != null ? (IElement)template.Clone(true) : e.Owner.CreateElement("tr");
                // A row as loaded is unchanged, whatever its template carries for new rows.
                tr.RemoveAttribute("changed");
                object id;
                if (row.TryGetValue("rec_id", out id) || row.TryGetValue("id", out id)) tr.SetAttribute("rec_id", Data.Text(id));
                if (template != null) Impl.BindRow(tr, row, null, null);
                foreach (var kv in row) tr.SetAttribute("data-" + kv.Key, Data.Text(kv.Value) ?? "");
                if (template != null) {
                    // An empty attribute of the template named after a column takes its value.
                    foreach (var c in tr.QuerySelectorAll("*"))
                        foreach (var at in c.Attributes.Where(x => x.Value == "" && row.ContainsKey(x.Name)).ToList()) c.SetAttribute(at.Name, Data.Text(row[at.Name]) ?? "");
                    e.AppendChild(tr);
                    continue;
                }
                foreach (var f in fields.Count > 0 ? fields : row.Keys.ToList()) {
                    var td = e.Owner.CreateElement("td");
                    td.SetAttribute("field", f);
                    object v;
                    td.TextContent = row.TryGetValue(f, out v) ? Data.Text(v) ?? "" : "";
                    // A header cell's transform names the program's code-to-label table for its column.
                    var t = heads.Where(h => h.GetAttribute("field") == f).Select(h => h.GetAttribute("transform")).FirstOrDefault();
                    if (t != null) td.TextContent = LorreZo.Service.Session.Transform(t, td.TextContent);
                    tr.AppendChild(td);
                }
                e.AppendChild(tr);
            }
        }
    }
}
