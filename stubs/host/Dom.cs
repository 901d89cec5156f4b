// Stand-in for the HTMLayout engine's DOM: the functions that stubs/htmlayout exports land here.
// Each window's view is parsed by AngleSharp; element handles are small numbers kept in a table,
// element states are kept as hidden "hl-" attributes (so state selectors such as :checked work),
// and values and runtime styles are kept beside the DOM. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Host
{
    static class Dom
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr Dispatcher(IntPtr name, IntPtr a0, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool ElementCallback(IntPtr he, IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int CompareCallback(IntPtr a, IntPtr b, IntPtr param);

        [DllImport("libhtmlayout.so")]
        static extern void HostSetDispatcher(Dispatcher d);

        static Dispatcher dispatcher;
        static readonly Dictionary<IntPtr, Func<IntPtr[], long>> byPointer = new Dictionary<IntPtr, Func<IntPtr[], long>>();
        static readonly Dictionary<string, Func<IntPtr[], long>> functions = new Dictionary<string, Func<IntPtr[], long>>();
        static readonly HtmlParser parser = new HtmlParser();
        static readonly IDocument scratch = parser.ParseDocument("<html><body></body></html>");

        static readonly List<IElement> elements = new List<IElement> { null };
        static readonly Dictionary<IElement, int> ids = new Dictionary<IElement, int>();
        static readonly Dictionary<IElement, object> values = new Dictionary<IElement, object>();
        static readonly Dictionary<IElement, Dictionary<string, string>> styles = new Dictionary<IElement, Dictionary<string, string>>();

        // Bit n of an HTMLayout element state is kept as the attribute "hl-" + States[n].
        static readonly string[] States = { "link", "hover", "active", "focus", "visited", "current", "checked", "disabled",
            "readonly", "expanded", "collapsed", "incomplete", "animating", "focusable", "anchor", "synthetic",
            "owns-popup", "tabfocus", "empty-state", "busy", "drag-over", "drop-target", "moving", "copying",
            "drag-source", "drop-marker", "pressed", "popup", "is-ltr", "is-rtl" };
        static readonly Regex statePseudo = new Regex(@":(link|hover|active|focus|visited|current|checked|disabled|readonly|expanded|collapsed|busy|pressed|popup|anchor)(?![\w(-])");

        public static void Init()
        {
            dispatcher = Dispatch;
            HostSetDispatcher(dispatcher);
            Register();
        }

        static IntPtr Dispatch(IntPtr name, IntPtr a0, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5)
        {
            Func<IntPtr[], long> f;
            lock (byPointer) {
                if (!byPointer.TryGetValue(name, out f)) {
                    var n = Marshal.PtrToStringAnsi(name);
                    if (!functions.TryGetValue(n, out f)) f = a => { Console.WriteLine("HOST htmlayout " + n + " (not handled)"); return 5; };
                    byPointer[name] = f;
                }
            }
            return (IntPtr)f(new[] { a0, a1, a2, a3, a4, a5 });
        }

        // ---- handles, strings and values crossing the boundary ----
        public static IntPtr H(IElement e)
        {
            if (e == null) return IntPtr.Zero;
            lock (ids) {
                int id;
                if (!ids.TryGetValue(e, out id)) { id = elements.Count; elements.Add(e); ids[e] = id; }
                return (IntPtr)id;
            }
        }
        public static IElement E(IntPtr h)
        {
            long i = (long)h;
            lock (ids) return i > 0 && i < elements.Count ? elements[(int)i] : null;
        }
        static readonly IntPtr[] strings = new IntPtr[1024];
        static int nextString;
        // Strings handed out stay valid for the next 1024 strings, as an engine's do until the element changes.
        static IntPtr Keep(IntPtr p)
        {
            if (strings[nextString] != IntPtr.Zero) Marshal.FreeHGlobal(strings[nextString]);
            strings[nextString] = p;
            nextString = (nextString + 1) % strings.Length;
            return p;
        }
        static IntPtr Uni(string s) { return s == null ? IntPtr.Zero : Keep(Marshal.StringToHGlobalUni(s)); }
        static IntPtr Utf8(string s)
        {
            if (s == null) return IntPtr.Zero;
            var b = Encoding.UTF8.GetBytes(s + "\0");
            var p = Marshal.AllocHGlobal(b.Length);
            Marshal.Copy(b, 0, p, b.Length);
            return Keep(p);
        }
        static string WStr(IntPtr p) { return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p); }
        static string AStr(IntPtr p) { return p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p); }
        static void Out(IntPtr p, IntPtr v) { if (p != IntPtr.Zero) Marshal.WriteIntPtr(p, v); }
        static void Out(IntPtr p, int v) { if (p != IntPtr.Zero) Marshal.WriteInt32(p, v); }
        static int I(IntPtr v) { return (int)(long)v; }
        static bool B(IntPtr v) { return ((long)v & 0xffffffff) != 0; }

        static void F(string name, Func<IntPtr[], long> f) { functions[name] = f; }
        static void F(string name, Func<IElement, IntPtr[], long> f)
        {
            functions[name] = a => { var e = E(a[0]); return e == null ? 2 : f(e, a); };
        }

        static void Register()
        {
            F("HTMLayout_UseElement", a => 0);
            F("HTMLayout_UnuseElement", a => 0);
            F("HTMLayoutCreateElement", a => {
                var e = scratch.CreateElement(AStr(a[0]));
                var text = WStr(a[1]);
                if (text != null) e.TextContent = text;
                Out(a[2], H(e));
                return 0;
            });
            F("HTMLayoutGetChildrenCount", (e, a) => { Out(a[1], e.Children.Length); return 0; });
            F("HTMLayoutGetNthChild", (e, a) => {
                // A tree option in edit mode that holds no element shows the engine's inline editor as its first child.
                if (e.LocalName == "option" && e.HasAttribute("edit") && e.Children.Length == 0) e.AppendChild(e.Owner.CreateElement("edit"));
                int n = I(a[1]); Out(a[2], n >= 0 && n < e.Children.Length ? H(e.Children[n]) : IntPtr.Zero); return 0;
            });
            F("HTMLayoutGetParentElement", (e, a) => { Out(a[1], H(e.ParentElement)); return 0; });
            F("HTMLayoutGetElementIndex", (e, a) => { Out(a[1], e.ParentElement == null ? 0 : e.ParentElement.Children.Index(e)); return 0; });
            F("HTMLayoutGetAttributeCount", (e, a) => { Out(a[1], Attrs(e).Count); return 0; });
            F("HTMLayoutGetAttributeByName", (e, a) => {
                var name = AStr(a[1]);
                Out(a[2], name.StartsWith("hl-") || !e.HasAttribute(name) ? IntPtr.Zero : Uni(e.GetAttribute(name)));
                return 0;
            });
            F("HTMLayoutGetNthAttribute", (e, a) => {
                var list = Attrs(e); int n = I(a[1]);
                if (n < 0 || n >= list.Count) return 4;
                Out(a[2], Utf8(list[n].Name)); Out(a[3], Uni(list[n].Value));
                return 0;
            });
            F("HTMLayoutSetAttributeByName", (e, a) => {
                var name = AStr(a[1]); var value = WStr(a[2]);
                if (value == null) e.RemoveAttribute(name); else e.SetAttribute(name, value);
                // A dropdown made by the program gets its caption and the popup that its list opens in, as the engine gives it.
                if (name == "type" && IsDropdown(e)) {
                    Caption(e);
                    if (e.Children.All(x => x.LocalName != "popup")) e.AppendChild(e.Owner.CreateElement("popup"));
                }
                // The disabled, readonly and (on a toggle) checked attributes set the states they name, as they do in a view.
                if (name == "disabled" || name == "readonly" || (name == "checked" && IsToggle(e))) Set(e, name, value != null);
                return 0;
            });
            F("HTMLayoutGetStyleAttribute", (e, a) => { Out(a[2], Uni(Style(e, AStr(a[1])))); return 0; });
            F("HTMLayoutSetStyleAttribute", (e, a) => {
                Dictionary<string, string> s;
                if (!styles.TryGetValue(e, out s)) styles[e] = s = new Dictionary<string, string>();
                var name = AStr(a[1]); var value = WStr(a[2]);
                // No name clears every style the program set, as the engine does.
                if (name == null) s.Clear(); else if (value == null) s.Remove(name); else s[name] = value;
                return 0;
            });
            F("HTMLayoutSelectParentW", (e, a) => {
                var sel = WStr(a[1]); int depth = I(a[2]); var found = IntPtr.Zero;
                int n = 0;
                for (var p = e; p != null && (depth <= 0 || n < depth); p = p.ParentElement, n++)
                    if (Matches(p, sel)) { found = H(p); break; }
                Out(a[3], found);
                return 0;
            });
            F("HTMLayoutSelectElementsW", (e, a) => Select(e, WStr(a[1]), a[2], a[3]));
            // An element that hosts a docked window has that window's own handle (not its root window's).
            F("HTMLayoutGetElementHwnd", (e, a) => { var w = (B(a[2]) ? null : Windows.DockedAt(e)) ?? Windows.Of(e); Out(a[1], w == null ? IntPtr.Zero : (IntPtr)w.Id); return 0; });
            F("HTMLayoutGetElementUID", (e, a) => { Out(a[1], I(H(e))); return 0; });
            F("HTMLayoutGetElementByUID", a => { Out(a[2], E(a[1]) == null ? IntPtr.Zero : a[1]); return 0; });
            F("HTMLayoutGetElementType", (e, a) => { Out(a[1], Utf8(e.LocalName)); return 0; });
            // A select's text is its caption and options, one a line; an input's text is its value (a checkbox's or radio's is its label).
            F("HTMLayoutGetElementInnerText16", (e, a) => { Out(a[1], Uni(IsSelect(e) ? string.Join("\r\n", e.Children.Select(c => c.TextContent.Trim()))
                : IsEdit(e) && !IsToggle(e) && e.LocalName != "textarea" ? ValueText(e) : e.TextContent)); return 0; });
            F("HTMLayoutControlGetValue", (e, a) => { Out(a[1], Uni(Json.Write(GetValue(e)))); return 0; });
            F("HTMLayoutControlSetValue", (e, a) => { SetValue(e, Json.Read(WStr(a[1]))); return 0; });
            F("HTMLayoutSwapElements", (e, a) => {
                var other = E(a[1]);
                if (other == null) return 2;
                if (other == e) return 0;
                var mark = e.Owner.CreateComment("");
                e.Parent.ReplaceChild(mark, e);
                other.Parent.ReplaceChild(e, other);
                mark.Parent.ReplaceChild(other, mark);
                return 0;
            });
            F("HTMLayoutSetElementInnerText16", (e, a) => {
                var text = a[1] == IntPtr.Zero ? "" : Marshal.PtrToStringUni(a[1], I(a[2]));
                // The text of an input is its value; a toggle's text is its label.
                if (IsEdit(e) && !IsToggle(e)) SetValue(e, text); else { e.TextContent = text; Follow(e); }
                return 0;
            });
            F("HTMLayoutGetElementHtml", (e, a) => { Out(a[1], Utf8(Html(e, B(a[2])))); return 0; });
            F("HTMLayoutSetElementHtml", (e, a) => {
                var bytes = new byte[I(a[2])];
                if (bytes.Length > 0) Marshal.Copy(a[1], bytes, 0, bytes.Length);
                SetHtml(e, Encoding.UTF8.GetString(bytes), I(a[3]));
                return 0;
            });
            F("HTMLayoutGetElementState", (e, a) => { Out(a[1], (int)GetState(e)); return 0; });
            F("HTMLayoutSetElementState", (e, a) => { SetState(e, (uint)I(a[1]), (uint)I(a[2])); return 0; });
            F("HTMLayoutIsElementEnabled", (e, a) => { Out(a[1], Enabled(e) ? 1 : 0); return 0; });
            F("HTMLayoutIsElementVisible", (e, a) => { Out(a[1], Visible(e) ? 1 : 0); return 0; });
            F("HTMLayoutCloneElement", (e, a) => { Out(a[1], H(Clone(e))); return 0; });
            F("HTMLayoutInsertElement", (e, a) => {
                var parent = E(a[1]); int index = I(a[2]);
                if (parent == null) return 2;
                // A tree item given sub-items keeps its own text in a text element, its first child, as the engine does.
                if (parent.LocalName == "option") {
                    var texts = parent.ChildNodes.Where(n => n.NodeType == NodeType.Text && n.TextContent.Trim() != "").ToList();
                    if (texts.Count > 0) {
                        var t = parent.Owner.CreateElement("text");
                        t.SetAttribute("hl-text", "");
                        parent.InsertBefore(t, texts[0]);
                        foreach (var n in texts) t.AppendChild(n);
                    }
                }
                var kids = parent.Children;
                if (index >= 0 && index < kids.Length) parent.InsertBefore(e, kids[index]); else parent.AppendChild(e);
                return 0;
            });
            F("HTMLayoutDetachElement", (e, a) => { e.Remove(); return 0; });
            F("HTMLayoutDeleteElement", (e, a) => { e.Remove(); return 0; });
            F("HTMLayoutSendEvent", (e, a) => {
                bool handled = Windows.Behavior(e, (uint)I(a[1]), E(a[2]) ?? e, (uint)I(a[3]));
                Out(a[4], handled ? 1 : 0);
                return 0;
            });
            F("HTMLayoutPostEvent", (e, a) => {
                uint code = (uint)I(a[1]), reason = (uint)I(a[3]); var source = E(a[2]) ?? e;
                Windows.Later(() => Windows.Behavior(e, code, source, reason));
                return 0;
            });
            F("HTMLayoutSortElements", (e, a) => {
                var cmp = Marshal.GetDelegateForFunctionPointer(a[3], typeof(CompareCallback));
                var kids = e.Children.ToList();
                int first = Math.Max(0, I(a[1])), end = I(a[2]) < 0 ? kids.Count : Math.Min(I(a[2]), kids.Count);
                if (end - first < 2) return 0;
                var part = kids.GetRange(first, end - first);
                var sorted = part.OrderBy(x => x, Comparer<IElement>.Create((x, y) => Number(Windows.Invoke(cmp, H(x), H(y), a[4])))).ToList();
                INode next = end < kids.Count ? kids[end] : null;
                foreach (var k in sorted) e.InsertBefore(k, next);
                return 0;
            });
            F("HTMLayoutControlGetType", (e, a) => { Out(a[1], CtlType(e)); return 0; });
            F("HTMLayoutGetRootElement", a => { var w = Windows.ById(I(a[0])); Out(a[1], w == null ? IntPtr.Zero : H(w.Root)); return 0; });
            F("HTMLayoutGetFocusElement", a => { var w = Windows.ById(I(a[0])); Out(a[1], w == null ? IntPtr.Zero : H(w.Focus)); return 0; });
            // Nothing is laid out: an element's box is the width and height in px that its style gives, else empty.
            F("HTMLayoutGetElementLocation", (e, a) => { Zero(a[1], 16); Ints(a[1], 8, Px(Style(e, "width")), Px(Style(e, "height"))); return 0; });
            F("HTMLayoutGetScrollInfo", (e, a) => { Zero(a[1], 8); Zero(a[2], 16); Zero(a[3], 8); return 0; });
            F("HTMLayoutGetElementIntrinsicWidths", (e, a) => { Out(a[1], 0); Out(a[2], 0); return 0; });
            F("HTMLayoutGetElementIntrinsicHeight", (e, a) => { Out(a[2], 0); return 0; });
            F("HTMLayoutTrackPopupAt", (e, a) => { SetState(e, 1u << 27, 0); Out(a[3], IntPtr.Zero); return 0; });
            F("HTMLayoutShowPopupAt", (e, a) => { SetState(e, 1u << 27, 0); return 0; });
            F("HTMLayoutHidePopup", (e, a) => { SetState(e, 0, 1u << 27); return 0; });
            foreach (var n in new[] { "HTMLayoutUpdateElement", "HTMLayoutUpdateElementEx", "HTMLayoutScrollToView", "HTMLayoutMoveElement",
                "HTMLayoutMoveElementEx", "HTMLayoutEnqueueMeasure", "HTMLayoutSetCapture", "ReleaseCapture", "InvalidateRect" })
                F(n, a => 0);
            // Only the XCALL method is called: its arguments and result travel as UTF-16 JSON text.
            F("HTMLayoutCallBehaviorMethod", (e, a) => {
                if (Marshal.ReadInt32(a[1]) != 0xFF) return 5;
                int p = IntPtr.Size;
                var name = AStr(Marshal.ReadIntPtr(a[1], p));
                var args = (List<object>)Json.Read(WStr(Marshal.ReadIntPtr(a[1], 3 * p)) ?? "[]");
                var result = Windows.Xcall(e, name, args.ToArray());
                var he = result as Htmlayout.Element;
                Marshal.WriteIntPtr(a[1], 4 * p, result == null ? IntPtr.Zero : Uni(Json.Write(he != null ? new Dictionary<string, object> { { "helement", (long)he.Handle() } } : result)));
                return 0;
            });
            F("GetKeyState", a => 0);
            // The clipboard holds text only (format 13, UTF-16), shared with Utils.SetClipboardText.
            foreach (var n in new[] { "OpenClipboard", "CloseClipboard", "EmptyClipboard" }) F(n, a => 1);
            F("SetClipboardData", a => { Impl.SetClipboard(WStr(a[1])); return I(a[1]); });
            F("IsClipboardFormatAvailable", a => I(a[0]) == 13 && Impl.Clipboard != null ? 1 : 0);
            F("GetClipboardData", a => I(a[0]) == 13 ? (long)Uni(Impl.Clipboard) : 0);
            F("InternetSetOption", a => { Console.WriteLine("HOST wininet.InternetSetOption " + I(a[1])); return 1; });
            // One screen of 1920x1080 whose work area leaves 40 pixels for the taskbar; a window keeps the place SetWindowPos gives it.
            F("SetForegroundWindow", a => 1);
            // A window brought to the top is the current one again, the one that commands act on.
            F("BringWindowToTop", a => { var w = Windows.ById(I(a[0])); if (w == null) return 0; Windows.Open.Remove(w); Windows.Open.Add(w); return 1; });
            // The foreground window is the host's current one; every window runs on the host's one thread of its own process.
            F("GetForegroundWindow", a => { var w = Windows.Current; return w == null ? 0 : w.Id; });
            F("GetWindowThreadProcessId", a => {
                if (Windows.ById(I(a[0])) == null) return 0;
                if (a[1] != IntPtr.Zero) Ints(a[1], 0, System.Diagnostics.Process.GetCurrentProcess().Id);
                return System.Threading.Thread.CurrentThread.ManagedThreadId;
            });
            F("AttachThreadInput", a => 1);
            F("MonitorFromWindow", a => 1);
            F("GetMonitorInfo", a => {
                Ints(a[1], 4, 0, 0, 1920, 1080, 0, 0, 1920, 1040, 1);
                return 1;
            });
            F("SetWindowPos", a => {
                var w = Windows.ById(I(a[0]));
                if (w == null) return 0;
                int flags = I(a[5]);
                if ((flags & 2) == 0) { w.X = I(a[1]); w.Y = I(a[2]); }
                if ((flags & 1) == 0) { w.Width = I(a[3]); w.Height = I(a[4]); }
                return 1;
            });
            F("MoveWindow", a => {
                var w = Windows.ById(I(a[0]));
                if (w == null) return 0;
                w.X = I(a[1]); w.Y = I(a[2]); w.Width = I(a[3]); w.Height = I(a[4]);
                return 1;
            });
            F("GetWindowRect", a => {
                var w = Windows.ById(I(a[0]));
                if (w == null) return 0;
                Ints(a[1], 0, w.X, w.Y, w.X + w.Width, w.Y + w.Height);
                return 1;
            });
            F("PtInRect", a => {
                int l = Marshal.ReadInt32(a[0]), t = Marshal.ReadInt32(a[0], 4), r = Marshal.ReadInt32(a[0], 8), b = Marshal.ReadInt32(a[0], 12);
                int x = Marshal.ReadInt32(a[1]), y = Marshal.ReadInt32(a[1], 4);
                return x >= l && x < r && y >= t && y < b ? 1 : 0;
            });
        }

        static int Px(string v) { int n; return v != null && int.TryParse(v.Trim().Replace("px", ""), out n) ? n : 0; }
        static int Number(object o) { return o is bool ? ((bool)o ? 1 : 0) : Convert.ToInt32(o); }
        static void Ints(IntPtr p, int offset, params int[] v) { for (int i = 0; i < v.Length; i++) Marshal.WriteInt32(p, offset + 4 * i, v[i]); }
        static void Zero(IntPtr p, int n) { if (p != IntPtr.Zero) for (int i = 0; i < n; i += 4) Marshal.WriteInt32(p, i, 0); }

        static int Select(IElement e, string selector, IntPtr callback, IntPtr param)
        {
            List<IElement> found;
            try { found = QueryAll(e, selector); } catch (Exception) { return 4; }
            // A select's options live in its popup, which the engine makes where the view writes none.
            if (found.Count == 0 && selector.Trim() == "popup" && IsSelect(e)) {
                var popup = e.Owner.CreateElement("popup");
                foreach (var o in e.Children.Where(x => x.LocalName == "option" || x.LocalName == "optgroup").ToList()) popup.AppendChild(o);
                e.AppendChild(popup);
                found.Add(popup);
            }
            // A pointer made from a managed delegate gives that delegate back, whatever type is asked for.
            var cb = Marshal.GetDelegateForFunctionPointer(callback, typeof(ElementCallback));
            foreach (var f in found)
                if (Number(Windows.Invoke(cb, H(f), param)) != 0) break;
            return 0;
        }

        // A copy keeps the runtime styles of the element and of everything inside it.
        public static IElement Clone(IElement e)
        {
            var copy = (IElement)e.Clone(true);
            var from = WithSelf(e, "*");
            var to = WithSelf(copy, "*");
            for (int i = 0; i < from.Count; i++) {
                Dictionary<string, string> s;
                if (styles.TryGetValue(from[i], out s)) styles[to[i]] = new Dictionary<string, string>(s);
            }
            return copy;
        }

        // ---- selectors ----
        static string Css(string selector) { return statePseudo.Replace(selector, m => "[hl-" + m.Groups[1].Value + "]"); }
        public static List<IElement> QueryAll(IElement scope, string selector)
        {
            return scope.QuerySelectorAll(Css(selector).Replace(":root", ":scope")).ToList();
        }
        // The element itself when it matches, then the elements inside it that match.
        public static List<IElement> WithSelf(IElement e, string selector)
        {
            var all = e.QuerySelectorAll(selector).ToList();
            if (e.Matches(selector)) all.Insert(0, e);
            return all;
        }
        public static bool Matches(IElement e, string selector)
        {
            try { return e.Matches(Css(selector)); } catch (Exception) { return false; }
        }

        // ---- attributes, html, styles ----
        static List<IAttr> Attrs(IElement e) { return e.Attributes.Where(x => !x.Name.StartsWith("hl-")).ToList(); }
        public static string AttrText(IElement e)
        {
            return string.Concat(Attrs(e).Select(x => x.Name == "id" ? "#" + x.Value : x.Name == "class" ? "." + x.Value.Trim().Replace(' ', '.') : "[" + x.Name + (x.Value == "" ? "" : "=" + x.Value) + "]"));
        }
        static string Html(IElement e, bool outer)
        {
            var copy = (IElement)e.Clone(true);
            foreach (var x in WithSelf(copy, "*"))
                foreach (var n in x.Attributes.Where(t => t.Name.StartsWith("hl-")).Select(t => t.Name).ToList()) x.RemoveAttribute(n);
            return outer ? copy.OuterHtml : copy.InnerHtml;
        }
        static void SetHtml(IElement e, string html, int where)
        {
            switch (where) {
            case 0: e.InnerHtml = html; break;
            case 1: e.Insert(AdjacentPosition.AfterBegin, html); break;
            case 2: e.Insert(AdjacentPosition.BeforeEnd, html); break;
            case 3: var p = e.ParentElement; e.OuterHtml = html; e = p; break;
            case 4: e.Insert(AdjacentPosition.BeforeBegin, html); e = e.ParentElement; break;
            case 5: e.Insert(AdjacentPosition.AfterEnd, html); e = e.ParentElement; break;
            }
            if (e != null) Prepare(e);
        }
        public static string Style(IElement e, string name)
        {
            Dictionary<string, string> s; string v;
            if (styles.TryGetValue(e, out s) && s.TryGetValue(name, out v)) return v;
            var inline = e.GetAttribute("style");
            if (inline == null) return null;
            foreach (var part in inline.Split(';')) {
                var kv = part.Split(new[] { ':' }, 2);
                if (kv.Length == 2 && kv[0].Trim() == name) return kv[1].Trim();
            }
            return null;
        }
        public static string RuntimeStyles(IElement e)
        {
            Dictionary<string, string> s;
            return styles.TryGetValue(e, out s) && s.Count > 0 ? string.Join(";", s.Select(kv => kv.Key + ":" + kv.Value)) : null;
        }

        // ---- states ----
        // A view or print document read from its file and prepared.
        // The engine's <plaintext> is an edit box that ends at </plaintext>; the HTML parser would take all that follows as its text.
        // The engine keeps a <frame> where it is written; the HTML parser drops one outside a frameset.
        static readonly Regex parserMisreadTag = new Regex(@"<(/?)(plaintext|frame)\b", RegexOptions.IgnoreCase);
        // The engine keeps elements written in <head> (templates) there; the HTML parser would move them to the body.
        static readonly Regex headTag = new Regex(@"<(/?)head>", RegexOptions.IgnoreCase);
        public static IDocument Load(string path)
        {
            var doc = parser.ParseDocument(headTag.Replace(parserMisreadTag.Replace(System.IO.File.ReadAllText(path), "<$1hl-$2"), "<$1hl-head>"));
            Prepare(doc.DocumentElement);
            return doc;
        }
        static void Prepare(IElement root)
        {
            foreach (var h in WithSelf(root, "hl-head").ToList()) {
                foreach (var c in h.ChildNodes.ToList()) root.Owner.Head.AppendChild(c);
                h.Remove();
            }
            foreach (var p in WithSelf(root, "hl-plaintext,hl-frame").ToList()) {
                var n = p.Owner.CreateElement(p.LocalName.Substring(3));
                foreach (var a in p.Attributes) n.SetAttribute(a.Name, a.Value);
                foreach (var c in p.ChildNodes.ToList()) n.AppendChild(c);
                p.Replace(n);
            }
            // The engine keeps table rows straight in the table (":root > tr"): the tbody that the HTML parser adds goes.
            foreach (var b in WithSelf(root, "tbody").Where(b => b.Attributes.Length == 0 && b.ParentElement != null).ToList()) {
                foreach (var c in b.ChildNodes.ToList()) b.ParentElement.InsertBefore(c, b);
                b.Remove();
            }
            foreach (var e in WithSelf(root, "*")) {
                if (((e.LocalName == "input" || IsToggle(e)) && e.HasAttribute("checked")) || (e.LocalName == "option" && e.HasAttribute("selected"))) e.SetAttribute("hl-checked", "");
                if (e.HasAttribute("disabled")) e.SetAttribute("hl-disabled", "");
                if (e.HasAttribute("readonly")) e.SetAttribute("hl-readonly", "");
                // A tab strip's item marked selected is the current tab.
                if (e.HasAttribute("panel") && e.HasAttribute("selected")) e.SetAttribute("hl-current", "");
                // A printer select (or printer widget) lists the host's printers.
                if ((e.LocalName == "select" || e.LocalName == "widget") && e.GetAttribute("type") == "printer" && e.Children.Length == 0)
                    foreach (var name in Impl.PrinterNames()) Lists.AddOption(e, name, name);
                if (IsDropdown(e)) Caption(e);
            }
        }
        public static uint GetState(IElement e)
        {
            uint bits = 0;
            for (int i = 0; i < States.Length; i++) if (e.HasAttribute("hl-" + States[i])) bits |= 1u << i;
            return bits;
        }
        public static void SetState(IElement e, uint set, uint clear)
        {
            for (int i = 0; i < States.Length; i++) {
                if ((clear & (1u << i)) != 0) e.RemoveAttribute("hl-" + States[i]);
                if ((set & (1u << i)) != 0) e.SetAttribute("hl-" + States[i], "");
            }
            // An option checked by the program is chosen in its select, as a click would choose it (a tree's checks are marks of their own).
            var select = e.LocalName == "option" && (set & (1u << 6)) != 0 && e.ParentElement != null ? e.ParentElement.Closest("select,widget") : null;
            if (select != null && IsSelect(select) && !Multiple(select) && select.GetAttribute("type") != "tree") { Choose(select, e); Follow(select); }
        }
        public static string StateNames(IElement e)
        {
            return string.Join(",", States.Where(s => e.HasAttribute("hl-" + s)));
        }
        public static bool Has(IElement e, string state) { return e.HasAttribute("hl-" + state); }
        public static void Set(IElement e, string state, bool on)
        {
            if (on) e.SetAttribute("hl-" + state, ""); else e.RemoveAttribute("hl-" + state);
        }
        public static bool Enabled(IElement e)
        {
            for (var p = e; p != null; p = p.ParentElement) if (Has(p, "disabled")) return false;
            return true;
        }
        public static bool Visible(IElement e)
        {
            for (var p = e; p != null; p = p.ParentElement)
                if (Style(p, "display") == "none" || Style(p, "visibility") == "hidden" || p.HasAttribute("hidden")) return false;
            return true;
        }

        // ---- values ----
        public static string Type(IElement e) { return (e.GetAttribute("type") ?? "").ToLowerInvariant(); }
        public static bool IsToggle(IElement e)
        {
            var t = Type(e);
            // A grid's bool cell (td type=bool) is the engine's check box too.
            return (e.LocalName == "input" || e.LocalName == "button" || e.LocalName == "widget") && (t == "checkbox" || t == "radio") || (e.LocalName == "td" && t == "bool");
        }
        public static bool IsEdit(IElement e) { return e.LocalName == "input" || e.LocalName == "textarea" || (e.LocalName == "widget" && Type(e) != "" && !IsSelect(e)); }
        // A select: <select>, a widget of type select or select-dropdown, or a widget with multiple choices.
        public static bool IsSelect(IElement e)
        {
            return e.LocalName == "select" || IsDropdown(e) || (e.LocalName == "widget" && (Type(e) == "select" || Type(e) == "printer" || (Type(e) == "" && e.HasAttribute("multiple"))));
        }
        // Several choices: [multiple], or the program's dropdown of checks (class dd_checks, as MultipleSelectInput makes it).
        static bool Multiple(IElement e) { return e.HasAttribute("multiple") || e.ClassList.Contains("dd_checks"); }
        // A property grid's cell that the program gives type=dropdown is one too, as the view's cell behaviors make it.
        static bool IsDropdown(IElement e) { return (e.LocalName == "widget" && Type(e) == "select-dropdown") || (e.LocalName == "td" && Type(e) == "dropdown"); }
        // A dropdown shows the text of its chosen option in its first child, a caption, which carries the option's data-* attributes.
        static void Caption(IElement e)
        {
            var c = e.Children.FirstOrDefault(x => x.LocalName == "caption");
            if (c == null) { c = e.Owner.CreateElement("caption"); e.Prepend(c); }
            var o = SelectedOption(e);
            c.TextContent = o == null ? "" : o.TextContent.Trim();
            foreach (var a in c.Attributes.Where(x => x.Name.StartsWith("data-")).Select(x => x.Name).ToList()) c.RemoveAttribute(a);
            if (o != null) foreach (var a in o.Attributes.Where(x => x.Name.StartsWith("data-"))) c.SetAttribute(a.Name, a.Value);
        }
        static int CtlType(IElement e)
        {
            var t = Type(e);
            if (IsSelect(e)) return Multiple(e) ? 8 : t == "dropdown" || IsDropdown(e) ? 9 : 7;
            switch (e.LocalName) {
            case "input":
            case "widget":
                switch (t) {
                case "checkbox": return 5;
                case "radio": return 6;
                case "button": return 4;
                case "password": return 12;
                case "number": case "integer": return 3;
                case "decimal": return 15;
                case "currency": return 16;
                case "date": return 23;
                case "time": return 24;
                case "hidden": return 32;
                default: return 2;
                }
            case "textarea": return 10;
            case "button": return IsToggle(e) ? (t == "radio" ? 6 : 5) : 4;
            case "a": return 18;
            case "menu": return 20;
            case "form": return 35;
            }
            return 0;
        }
        // A click on an option: in a select of several choices it toggles, otherwise it becomes the only checked option.
        public static void Choose(IElement select, IElement option)
        {
            // A tree with check boxes keeps its checks (they are set by its boxes): a click only makes the item current.
            if (select.HasAttribute("checkboxes")) { }
            else if (Multiple(select)) { Set(option, "checked", !Has(option, "checked")); if (select.GetAttribute("multiple") == "checks") CheckTree(select, option); }
            else foreach (var o in select.QuerySelectorAll("option")) Set(o, "checked", o == option);
            values.Remove(select);
            // A tree's chosen item is also its current one.
            if (select.GetAttribute("type") == "tree") foreach (var o in select.QuerySelectorAll("option")) Set(o, "current", o == option);
            if (IsDropdown(select)) Caption(select);
        }
        // A check tree marks an item's sub-items as the item is, and each parent checked when all its items are, else incomplete when some are.
        static void CheckTree(IElement select, IElement option)
        {
            foreach (var o in WithSelf(option, "option")) { Set(o, "checked", Has(option, "checked")); Set(o, "incomplete", false); }
            for (var p = option.ParentElement.Closest("option"); p != null && select.Contains(p); p = p.ParentElement.Closest("option")) {
                var items = p.Children.Where(c => c.LocalName == "option").ToList();
                Set(p, "checked", items.All(c => Has(c, "checked")));
                Set(p, "incomplete", !Has(p, "checked") && items.Any(c => Has(c, "checked") || Has(c, "incomplete")));
            }
        }
        static IElement SelectedOption(IElement select)
        {
            return select.QuerySelector("option[hl-checked]") ?? select.QuerySelector("option");
        }
        public static object GetValue(IElement e)
        {
            if (IsToggle(e)) return Has(e, "checked");
            object v;
            if (values.TryGetValue(e, out v)) return v;
            // An editable dropdown's value is the text it shows: its checked options' texts, comma-separated.
            if (IsDropdown(e) && e.HasAttribute("editable")) return string.Join(",", e.QuerySelectorAll("option[hl-checked]").Select(o => o.TextContent.Trim()));
            if (IsSelect(e)) {
                // Several choices give an array of the checked options' values (numbers where they are numbers), or null;
                // one choice gives its option's value, a number where it is one.
                Func<IElement, object> optionValue = o => { var t = o.GetAttribute("value") ?? o.TextContent; int n; return int.TryParse(t, out n) ? (object)n : t; };
                if (Multiple(e)) {
                    var all = e.QuerySelectorAll("option[hl-checked]").Select(optionValue).ToList();
                    return all.Count == 0 ? null : all;
                }
                var o1 = SelectedOption(e);
                return o1 == null ? null : optionValue(o1);
            }
            if (e.LocalName == "input" || e.LocalName == "widget") return Typed(e, e.GetAttribute("value") ?? "");
            return e.TextContent;
        }
        static object Typed(IElement e, string s)
        {
            switch (Type(e)) {
            case "number": case "integer":
                int i; return int.TryParse(s, out i) ? (object)i : null;
            case "decimal": case "currency": case "numeric":
                decimal d; return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d) ? (object)d : null;
            // An empty date, time or datetime edit gives the engine's all-zero value.
            case "date": return s == "" ? "0000-00-00" : s;
            case "time": return s == "" ? "00:00:00" : s;
            case "datetime": return s == "" ? "0000-00-00 00:00:00" : s;
            }
            return s;
        }
        public static void SetValue(IElement e, object v, bool follow = true)
        {
            var s = v == null ? "" : v is bool ? ((bool)v ? "1" : "0") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            if (IsToggle(e)) {
                bool on = v is bool ? (bool)v : s == "1" || s.ToLowerInvariant() == "true" || s.ToLowerInvariant() == "yes";
                // Radios are grouped by name, or by their parent when they have none.
                if (on && Type(e) == "radio")
                    foreach (var r in e.HasAttribute("name") ? e.Owner.QuerySelectorAll("[type=radio]").Where(x => x.GetAttribute("name") == e.GetAttribute("name"))
                        : e.ParentElement == null ? Enumerable.Empty<IElement>() : e.ParentElement.Children.Where(x => Type(x) == "radio" && !x.HasAttribute("name"))) Set(r, "checked", false);
                Set(e, "checked", on);
            } else if (IsSelect(e)) {
                // A select that fills itself when opened ([delay_fill] names its call) fills before a value is set on it.
                Lists.FillDelayed(e);
                var list = v as System.Collections.IEnumerable;
                var wanted = new HashSet<string>(list != null && !(v is string) ? list.Cast<object>().Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture))
                    : Multiple(e) ? s.Split(',') : new[] { s });
                foreach (var o in e.QuerySelectorAll("option")) Set(o, "checked", wanted.Contains(o.GetAttribute("value") ?? o.TextContent));
                // A value that none of its options has leaves a select of one choice with none chosen.
                if (!Multiple(e) && e.QuerySelector("option[hl-checked]") == null) values[e] = null; else values.Remove(e);
                if (IsDropdown(e)) Caption(e);
            } else if (e.LocalName == "form" && v is IDictionary<string, object>) {
                // A form given an object takes each value into its element of that name, as the engine's form does.
                foreach (var kv in (IDictionary<string, object>)v)
                    foreach (var c in e.QuerySelectorAll("[name]").Where(x => x.GetAttribute("name") == kv.Key)) SetValue(c, kv.Value);
            } else if (e.LocalName == "textarea") {
                e.TextContent = s;
            } else if (e.LocalName == "input" || e.LocalName == "widget") {
                // A text edit holds text whatever it is given, as the engine's edit does.
                values[e] = v is string || v == null || Type(e) == "text" ? Typed(e, s) : v;
            } else {
                // A cell holding a text element keeps its value there, as a tree item keeps its text.
                (e.Children.FirstOrDefault(x => x.LocalName == "text") ?? e).TextContent = s;
            }
            if (follow) Follow(e);
        }
        // A [field] control of a bound row (an input, <edit>, select or toggle, a cell the user types into or an editable cell) keeps
        // the row's data-<field> (or that of the element given, into) in step with it, as the program's Fields reads it from there (after the change's handlers when the user makes it).
        public static void Follow(IElement e, bool typed = false, IElement into = null)
        {
            var f = e.GetAttribute("field");
            var tr = into ?? (f == null || e.ParentElement == null || !(IsControl(e) || e.LocalName == "td" && (typed || EditCell(e))) ? null : e.ParentElement.Closest("tr"));
            if (tr != null && tr.HasAttribute("data-" + f)) tr.SetAttribute("data-" + f, IsToggle(e) ? (Has(e, "checked") ? "1" : "0") : ValueText(e) ?? e.TextContent.Trim());
        }
        // A [field] control of an element bound by its own call ([hl-bound], not a row) gives that element's data-<field> the user's edit as it
        // loses the focus, after its LostFocus handlers, which still read the loaded value there; the save reads the edit from there (Fields).
        public static void Keep(IElement e)
        {
            var c = e.Closest("[field]");
            var bound = c == null || c.ParentElement == null || !IsControl(c) ? null : c.ParentElement.Closest("tr,[hl-bound]");
            if (bound != null && bound.LocalName != "tr") Follow(c, false, bound);
        }
        // A control the user edits: an input, an <edit>, a select or a toggle.
        public static bool IsControl(IElement e) { return IsEdit(e) || e.LocalName == "edit" || IsSelect(e) || IsToggle(e); }
        // A list cell that the view makes editable (edit_td, editable or edit).
        static bool EditCell(IElement e) { return e.HasAttribute("edit_td") || e.HasAttribute("editable") || e.HasAttribute("edit"); }
        public static string ValueText(IElement e)
        {
            if (!IsEdit(e) && !IsSelect(e) && !IsToggle(e)) return null;
            var v = GetValue(e);
            if (v is System.Collections.IList) return string.Join(",", ((System.Collections.IList)v).Cast<object>());
            return v is bool ? ((bool)v ? "true" : "false") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
