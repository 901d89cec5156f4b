// Stand-in host's windows: opens screen classes by name the way the real host does (view from
// views/, Window.CreateInstance, SetHandle, OnLoad), keeps the message entries that the windows
// register, runs modal loops, timers and queued callbacks, and turns typed commands into events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AngleSharp.Dom;
using Htmlayout;
using Element = Htmlayout.Element;

namespace Host
{
    class HostWindow
    {
        public int Id;
        public string Name, Class, Title;
        public Window Win;
        public IDocument Doc;
        public IElement Root { get { return Doc.DocumentElement; } }
        public IElement Focus;
        public bool Modal, Ended, Hidden, Tab;
        public int Result, X, Y, Width, Height;
        public HostWindow HookOf;
        // A window docked in an element of another window's view (a widget[wnd_class]): the window and its container.
        public HostWindow DockOf;
        public IElement DockedIn;
        public readonly List<Entry> Entries = new List<Entry>();
    }

    class Entry
    {
        public uint Code, Cmd;
        public string Target;
        public Delegate Callback;
    }

    class HostError : Exception
    {
        public HostError(string message) : base(message) { }
    }

    static class Windows
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly MethodInfo checkClass = typeof(Window).GetMethod("CheckWindowClass", Any);
        static readonly MethodInfo createInstance = typeof(Window).GetMethod("CreateInstance", Any);
        static readonly MethodInfo setHandle = typeof(Window).GetMethod("SetHandle", Any);
        static readonly MethodInfo onLoad = typeof(Window).GetMethod("OnLoad", Any);
        static readonly MethodInfo onUnload = typeof(Window).GetMethod("OnUnload", Any);
        static readonly MethodInfo onClosing = typeof(Window).GetMethod("OnWindowClosing", Any);

        public static readonly List<HostWindow> Open = new List<HostWindow>();
        public static HostWindow Main;
        static int nextId = 1;

        // The (code, cmd) pairs of the events, as the program's own attributes name them.
        static readonly EventAttribute click = new ClickAttribute(null), stateChanged = new ButtonStateChangedAttribute(null),
            editChanged = new EditValueChangedAttribute(null), selectChanged = new SelectChangedAttribute(null),
            mouseDown = new MouseDownAttribute(null), mouseUp = new MouseUpAttribute(null), mouseClick = new MouseClickAttribute(null),
            mouseDbl = new MouseDblClickAttribute(null), rowClick = new ClickTRAttribute(null), rowDbl = new DblClickTRAttribute(null),
            menuClick = new CommandAttribute(null), keyDown = new KeyDownAttribute(null), keyUp = new KeyUpAttribute(null),
            keyChar = new KeyCharAttribute(null), gotFocus = new GotFocusAttribute(null), lostFocus = new LostFocusAttribute(null);
        const uint Sinking = 0x8000, Handled = 0x10000, HyperlinkClick = 0x80, Expanded = 0x91, ActivateChild = 0x92, SizeChanged = 0x10D;

        public static HostWindow Current { get { return Open.LastOrDefault(w => !w.Hidden && w.DockOf == null); } }
        public static HostWindow DockedAt(IElement container) { return Open.FirstOrDefault(w => w.DockedIn == container); }
        // The elements that match a selector in the windows docked in a window.
        static IEnumerable<IElement> InDocked(HostWindow w, string selector) { return Open.Where(x => x.DockOf == w).SelectMany(x => Dom.QueryAll(x.Root, selector)); }
        public static HostWindow ById(int id) { return Open.FirstOrDefault(w => w.Id == id); }
        public static HostWindow Of(IElement e) { return e == null ? null : Open.FirstOrDefault(w => w.Doc == e.Owner); }
        public static HostWindow Of(Window win) { return Open.FirstOrDefault(w => w.Win == win); }
        public static HostWindow Named(string name) { return Open.LastOrDefault(w => w.Name == name); }
        public static Element ElementOf(HostWindow w) { return w == null ? null : (Element)w.Win ?? new Element(Dom.H(w.Root)); }

        public static void Error(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            // An AlertException (internal to the program) from OnLoad or a handler is shown as the program's ShowException shows it.
            var w = Open.LastOrDefault(x => x.Win != null);
            if (w != null && e.GetType().FullName == "Htmlayout.AlertException") { w.Win.ShowException(e); return; }
            Console.WriteLine("ERROR " + (e is HostError ? e.Message : e.ToString()));
        }
        // A method or delegate called through reflection throws its own exception, not a TargetInvocationException.
        public static object Call(MethodInfo m, object target, params object[] args)
        {
            try { return m.Invoke(target, args); } catch (TargetInvocationException e) {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
        public static object Invoke(Delegate d, params object[] args)
        {
            try { return d.DynamicInvoke(args); } catch (TargetInvocationException e) {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // ---- opening and closing ----
        public static HostWindow CreateMain()
        {
            var w = new HostWindow { Id = nextId++, Name = "MainWindow", Class = "MainWindow" };
            w.Doc = Dom.Load(Program.Path("stubs/host/main.html"));
            Open.Add(w);
            Main = w;
            Console.WriteLine("OPEN MainWindow");
            return w;
        }

        public static HostWindow OpenWindow(string className, object args, bool modal, string instName = null, string title = null, HostWindow hookOf = null, bool tab = false, IElement dockIn = null)
        {
            var attr = (WindowAttribute)checkClass.Invoke(null, new object[] { className });
            if (attr == null) throw new HostError("no window class " + className);
            var path = Program.Path("views/" + attr.View.Replace('\\', '/'));
            if (!System.IO.File.Exists(path)) throw new HostError("no view " + attr.View + " for " + className);
            var w = new HostWindow {
                Id = nextId++, Class = className, Name = instName ?? className, Title = title ?? attr.Title,
                Modal = modal, HookOf = hookOf, Hidden = hookOf != null, Tab = tab, Width = attr.Width, Height = attr.Height,
                DockOf = dockIn == null ? null : Of(dockIn), DockedIn = dockIn
            };
            w.Doc = Dom.Load(path);
            InitTabs(w);
            Open.Add(w);
            Console.WriteLine("OPEN " + w.Name + (modal ? " modal" : "") + (dockIn != null ? " docked" : ""));
            try {
                // A list view that fills itself ([delay_fill] names its call) does so as the view loads.
                foreach (var t in w.Doc.QuerySelectorAll("table[delay_fill]")) Lists.FillDelayed(t);
                w.Win = (Window)Call(createInstance, null, (IntPtr)w.Id, className, args);
                Call(setHandle, w.Win, Dom.H(w.Root));
                // A widget[wnd_class=CLASS] of the view, CLASS a window class of the program, hosts CLASS docked in it (its Container()).
                foreach (var c in w.Doc.QuerySelectorAll("widget[wnd_class]").ToList())
                    if (checkClass.Invoke(null, new object[] { c.GetAttribute("wnd_class") }) != null) OpenWindow(c.GetAttribute("wnd_class"), null, false, null, null, null, false, c);
                Call(onLoad, w.Win);
                // A list select that is always open (a select of several choices that no popup holds) fills as its view shows, where the
                // program has not bound it.
                foreach (var t in w.Doc.QuerySelectorAll("widget[type=select][multiple][delay_fill]").Where(x => x.Closest("popup") == null).ToList()) Lists.FillDelayed(t);
                // The view is laid out once loaded: the elements with a handler for SIZE_CHANGED get it.
                foreach (var en in w.Entries.Where(x => x.Code == click.Code && x.Cmd == SizeChanged && !string.IsNullOrEmpty(x.Target)).ToList())
                    foreach (var el in Dom.QueryAll(w.Root, en.Target)) Behavior(el, SizeChanged, el, 0);
            } catch (Exception e) {
                Error(e);
            }
            return w;
        }

        public static int RunModal(HostWindow w)
        {
            // Work that the window's load queued runs once it has loaded, before the next command.
            if (!w.Ended) RunQueued();
            if (!w.Ended) Program.Loop(w);
            if (!w.Ended) Close(w, Window.IDCANCEL);
            return w.Result;
        }

        public static void Close(HostWindow w, int result)
        {
            if (w.Ended) return;
            w.Ended = true;
            w.Result = result;
            try { if (w.Win != null) Call(onUnload, w.Win); } catch (Exception e) { Error(e); }
            Open.Remove(w);
            foreach (var hook in Open.Where(x => x.HookOf == w).ToList()) Close(hook, result);
            if (w.Tab) {
                var tabDiv = Tabs().FirstOrDefault(d => d.GetAttribute("tabid") == w.Name);
                if (tabDiv != null) tabDiv.Remove();
            }
            Console.WriteLine("CLOSE " + w.Name + (w.Modal ? " " + result : ""));
            // The windows docked in it close with it.
            foreach (var docked in Open.Where(x => x.DockOf == w).ToList()) Close(docked, result);
        }

        // The user closes a window: it may refuse through OnWindowClosing.
        public static void UserClose(HostWindow w)
        {
            if (w == Main) { Program.Quit(); return; }
            if (w.Win != null && !(bool)Call(onClosing, w.Win)) { Console.WriteLine("CLOSE refused " + w.Name); return; }
            Close(w, Window.IDCANCEL);
        }

        // Script methods of element behaviors: the main window's open and close its screens; the others are printed.
        public static object Xcall(IElement e, string name, object[] args)
        {
            if (Main != null && e == Main.Root) return MainXcall(name, args);
            if (Lists.Handles(name)) return Lists.Xcall(e, name, args);
            if (name == "select" && IsTabs(e) && args.Length > 0) { SelectPanel(e, Data.Text(args[0])); return null; }
            Console.WriteLine("XCALL " + e.LocalName + Dom.AttrText(e) + " " + name + " " + Json.Write(args));
            // An import control's import: the engine imports the picked file itself and gives what the data file's "returns" names
            // ("import": true, or an error such as {"error": text}); its importQuery gives the import's id the same way
            // ("importQuery"; 0, nothing picked, where it names none).
            if (name == "import") return Data.Value("returns", "import");
            if (name == "importQuery") return Convert.ToInt32(Data.Value("returns", "importQuery") ?? 0);
            return null;
        }
        public static object MainXcall(string name, object[] args)
        {
            string cls = args.Length > 0 ? args[0] as string : null;
            object a = args.Length > 1 ? args[1] : null;
            switch (name.ToLowerInvariant()) {
            case "open":
                var old = Named(cls);
                if (old != null) { Open.Remove(old); Open.Add(old); SelectTab(old.Name); return null; }
                return OpenTab(cls, a);
            case "reopen":
                var prev = Named(cls);
                if (prev != null) Close(prev, Window.IDCANCEL);
                return OpenTab(cls, a);
            case "close":
                var w = Named(cls);
                if (w != null) Close(w, Window.IDCANCEL);
                // Whether the window was there and is closed now.
                return w != null && !Open.Contains(w);
            }
            Console.WriteLine("HOST MainWindow." + name + " " + Json.Write(args));
            return null;
        }
        static object OpenTab(string cls, object args)
        {
            var w = OpenWindow(cls, args, false, null, null, null, true);
            var strip = Main.Root.QuerySelector("#main_tabs > .strip");
            if (strip != null) {
                var div = Main.Doc.CreateElement("div");
                div.SetAttribute("tabid", w.Name);
                div.TextContent = w.Title ?? w.Name;
                strip.AppendChild(div);
                SelectTab(w.Name);
            }
            return null;
        }
        static IEnumerable<IElement> Tabs() { return Main.Root.QuerySelectorAll("#main_tabs > .strip > div"); }
        static void SelectTab(string name)
        {
            foreach (var d in Tabs())
                if (d.GetAttribute("tabid") == name) d.SetAttribute("selected", ""); else d.RemoveAttribute("selected");
        }

        // ---- tabs ----
        // Tabs: an element holding a .strip of [panel] items, each naming a page of the element ([name]). The item
        // selected is current and its page expanded, and the page sends ELEMENT_EXPANDED. At load the item marked
        // [selected], else the first, is current.
        public static bool IsTabs(IElement e) { return Dom.QueryAll(e, ":root > .strip > [panel]").Count > 0; }
        public static void SelectPanel(IElement tabs, string panel, bool notify = true)
        {
            foreach (var item in Dom.QueryAll(tabs, ":root > .strip > [panel]")) Dom.Set(item, "current", item.GetAttribute("panel") == panel);
            foreach (var page in Dom.QueryAll(tabs, ":root > [name]")) {
                bool on = page.GetAttribute("name") == panel;
                Dom.Set(page, "expanded", on);
                if (on && notify) Later(() => Behavior(page, Expanded, page, 0));
            }
        }
        public static void InitTabs(HostWindow w)
        {
            foreach (var tabs in Dom.QueryAll(w.Root, ".strip").Select(s => s.ParentElement).Where(IsTabs).Distinct().ToList()) {
                var first = Dom.QueryAll(tabs, ":root > .strip > [panel][selected]").FirstOrDefault() ?? Dom.QueryAll(tabs, ":root > .strip > [panel]").First();
                SelectPanel(tabs, first.GetAttribute("panel"), false);
            }
        }

        // ---- timers and queued callbacks ----
        class Timer { public int Id, Interval; public long Due; public Action Callback; }
        static readonly List<Timer> timers = new List<Timer>();
        static int nextTimer = 1;
        public static long Clock;
        static readonly Queue<Action> queued = new Queue<Action>();

        public static int AddTimer(Action cb, int ms, bool repeat)
        {
            var t = new Timer { Id = nextTimer++, Interval = repeat ? Math.Max(1, ms) : 0, Due = Clock + Math.Max(0, ms), Callback = cb };
            timers.Add(t);
            return t.Id;
        }
        public static void ClearTimer(int id) { timers.RemoveAll(t => t.Id == id); }
        public static void Wait(long ms)
        {
            long until = Clock + ms;
            while (true) {
                var t = timers.Where(x => x.Due <= until).OrderBy(x => x.Due).ThenBy(x => x.Id).FirstOrDefault();
                if (t == null) break;
                Clock = t.Due;
                if (t.Interval > 0) t.Due += t.Interval; else timers.Remove(t);
                try { t.Callback(); } catch (Exception e) { Error(e); }
                RunQueued();
            }
            Clock = until;
        }
        public static void Later(Action a) { queued.Enqueue(a); }
        public static void RunQueued()
        {
            while (queued.Count > 0) {
                try { queued.Dequeue()(); } catch (Exception e) { Error(e); }
            }
        }

        // ---- events ----
        static IEnumerable<Entry> EntriesFor(HostWindow w)
        {
            return w.Entries.Concat(Open.Where(x => x.HookOf == w).SelectMany(x => x.Entries)).ToList();
        }
        // Sinking from the root down to the target, then bubbling back up, as the engine sends events.
        // A handler registered for two events of one click (such as [Click] and [MouseClick]) runs once: the click's later events skip
        // the methods that its earlier ones ran (ran collects them, skip names them).
        static bool Fire(IElement target, EventAttribute kind, Func<Entry, IElement, bool> call, HashSet<MethodInfo> ran = null, HashSet<MethodInfo> skip = null)
        {
            var w = Of(target);
            if (w == null) return false;
            var path = new List<IElement>();
            for (var p = target; p != null; p = p.ParentElement) path.Add(p);
            var entries = EntriesFor(w).Where(x => x.Code == kind.Code).ToList();
            uint cmd = kind.Cmd & ~Sinking;
            for (int pass = 0; pass < 2; pass++) {
                uint want = pass == 0 ? cmd | Sinking : cmd;
                var order = pass == 0 ? Enumerable.Reverse(path) : path;
                foreach (var el in order)
                    foreach (var en in entries)
                        if (en.Cmd == want && (string.IsNullOrEmpty(en.Target) || Dom.Matches(el, en.Target)) && (skip == null || !skip.Contains(Handler(en.Callback)))) {
                            if (ran != null) ran.Add(Handler(en.Callback));
                            if (call(en, el)) return true;
                        }
            }
            return false;
        }
        // The program's method that a registered callback runs (the window's delegate that the callback wraps), else the callback's own.
        static MethodInfo Handler(Delegate cb)
        {
            if (cb.Target != null)
                foreach (var f in cb.Target.GetType().GetFields(Any)) {
                    var d = f.GetValue(cb.Target) as Delegate;
                    if (d != null && d.Target is Window) return d.Method;
                }
            return cb.Method;
        }
        static bool Behavior(IElement target, IElement source, uint reason, EventAttribute kind, HashSet<MethodInfo> skip = null)
        {
            return Fire(target, kind, (en, self) => (bool)Invoke(en.Callback, new object[] { Dom.H(self), Dom.H(target), Dom.H(source), reason, null }), null, skip);
        }
        public static bool Behavior(IElement target, uint cmd, IElement source, uint reason)
        {
            // ACTIVATE_CHILD sent from a tab's strip item is handled by its tabs: the item's page becomes current.
            var tab = cmd == ActivateChild ? target.Closest(".strip > [panel]") : null;
            if (tab != null && IsTabs(tab.ParentElement.ParentElement)) SelectPanel(tab.ParentElement.ParentElement, tab.GetAttribute("panel"));
            return Behavior(target, source, reason, new EventAttribute(null, click.Code, cmd));
        }
        static bool Mouse(IElement target, EventAttribute kind, HashSet<MethodInfo> ran = null)
        {
            return Fire(target, kind, (en, self) => (bool)Invoke(en.Callback, new object[] { Dom.H(self), Dom.H(target), 1u, 0u, false, 0, 0, IntPtr.Zero, 0, 0 }), ran);
        }
        static bool Key(IElement target, EventAttribute kind, uint code, uint alt)
        {
            return Fire(target, kind, (en, self) => (bool)Invoke(en.Callback, new object[] { Dom.H(self), Dom.H(target), code, alt }));
        }
        static void FocusOn(IElement e)
        {
            var w = Of(e);
            if (w == null || w.Focus == e) return;
            var old = w.Focus;
            if (old != null) {
                Dom.Set(old, "focus", false);
                Fire(old, lostFocus, (en, self) => (bool)Invoke(en.Callback, new object[] { Dom.H(self), Dom.H(old), true, false }));
                Dom.Keep(old);
            }
            w.Focus = e;
            Dom.Set(e, "focus", true);
            Fire(e, gotFocus, (en, self) => (bool)Invoke(en.Callback, new object[] { Dom.H(self), Dom.H(e), true, false }));
        }

        // ---- what the typed commands do ----
        public static IElement Find(string selector)
        {
            var w = Current ?? throw new HostError("no window");
            var e = Dom.Matches(w.Root, selector) ? w.Root : Dom.QueryAll(w.Root, selector).FirstOrDefault();
            // Elements of a window docked in the current one are reached too.
            if (e == null) e = InDocked(w, selector).FirstOrDefault();
            if (e == null) throw new HostError("no element " + selector + " in " + w.Name);
            return e;
        }
        static void Usable(IElement e, string selector)
        {
            if (!Dom.Enabled(e)) throw new HostError("element is disabled: " + selector);
        }
        public static void Click(string selector)
        {
            // A menu or select that fills itself ([delay_fill]) has its items once it shows them, as it does before the user clicks one.
            foreach (var m in Current == null ? new List<IElement>() : Dom.QueryAll(Current.Root, "[delay_fill]:not([loaded]):not(table)"))
                if (Dom.QueryAll(Current.Root, selector).Count == 0) Lists.FillDelayed(m);
            var e = Find(selector);
            Usable(e, selector);
            FocusOn(e);
            // The list's grid checks the row as the mouse goes down, so the click's own handlers find it checked.
            var row = e.Closest("option") == null && e.Closest(".strip > [panel]") == null ? e.Closest("tr") : null;
            if (row != null && row.ParentElement != null) SelectRow(row);
            Mouse(e, mouseDown);
            // An option's select handles the mouse down (it chooses the option), so handlers see it marked HANDLED too.
            var option = e.Closest("option");
            var select = option == null || option.ParentElement == null ? null : option.ParentElement.Closest("select,widget");
            if (select != null) Mouse(e, new EventAttribute(null, mouseDown.Code, mouseDown.Cmd | Handled));
            Mouse(e, mouseUp);
            var clicked = new HashSet<MethodInfo>();
            Mouse(e, mouseClick, clicked);
            // A select that fills itself ([delay_fill]) fills as its popup opens.
            if (Dom.IsSelect(e)) Lists.FillDelayed(e);
            if (Dom.IsToggle(e)) {
                Dom.SetValue(e, Dom.Type(e) == "radio" || !Dom.Has(e, "checked"), false);
                MarkEdit(e);
                Behavior(e, e, 0, stateChanged);
                Dom.Follow(e);
            }
            bool handled = false;
            // A click on an option of a select or tree chooses it.
            // Options kept in a widget inside a select's popup belong to that select.
            if (select != null && select.ParentElement != null && select.ParentElement.LocalName == "popup") select = select.ParentElement.Closest("select,widget") ?? select;
            if (select != null) {
                Dom.Choose(select, option);
                // The select is marked [changed] as a field the user edits, and the option clicked in a list of several choices too, as the engine's check lists mark it.
                if (select.HasAttribute("multiple")) option.SetAttribute("changed", "");
                select.SetAttribute("changed", "");
                MarkKey(select);
                Behavior(select, option, 0, selectChanged);
                Dom.Follow(select);
                handled = true;
            }
            var tr = e.Closest("tr");
            // A click on a tab's strip item selects its page; a strip with no pages beside it makes the
            // item current and sends ELEMENT_EXPANDED from it.
            var tab = e.Closest(".strip > [panel]");
            if (!handled && tab != null && IsTabs(tab.ParentElement.ParentElement)) {
                SelectPanel(tab.ParentElement.ParentElement, tab.GetAttribute("panel"));
                handled = true;
            } else if (!handled && tab != null) {
                foreach (var t in tab.ParentElement.Children) Dom.Set(t, "current", t == tab);
                handled = Behavior(tab, Expanded, tab, 0);
            }
            if (!handled && tr != null && tr.ParentElement != null) {
                // A click in a table row makes it the current row and is the row's click; a link or button in the row (or a cell
                // styled as one, behavior:button) gets its own click as well. A row that its own handlers have already taken out (a refreshed list) gets no row click.
                SelectRow(tr);
                handled = Behavior(tr, e, 0, rowClick, clicked) && e.LocalName != "a" && e.LocalName != "button" && Dom.Style(e, "behavior") != "button";
            }
            if (!handled && e.LocalName == "li" && e.Closest("menu,ul,popup") != null) handled = Behavior(e, MenuOwner(e) ?? e, 0, menuClick, clicked);
            if (!handled && e.LocalName == "a") handled = Behavior(e, e, 0, new EventAttribute(null, click.Code, HyperlinkClick), clicked);
            if (!handled) Behavior(e, e, 0, click, clicked);
        }
        // A menu item's click comes from the element that its menu pops up for, as the engine sends it: the one
        // whose style names the menu in `context-menu: selector(#id)`.
        static IElement MenuOwner(IElement li)
        {
            for (var m = li.ParentElement; m != null; m = m.ParentElement)
                if (m.Id != null && (m.LocalName == "menu" || m.LocalName == "ul" || m.LocalName == "popup")) {
                    var owner = li.Owner.QuerySelectorAll("[style]").FirstOrDefault(o => o.GetAttribute("style").Replace(" ", "").Contains("context-menu:selector(#" + m.Id + ")"));
                    if (owner != null) return owner;
                }
            return null;
        }
        // A setting control ([key]) that the user edits, or the setting that holds it (a [key] group of
        // checkboxes), is marked [changed], as the host's setting forms track edits.
        static void MarkKey(IElement e)
        {
            var key = e.Closest("[key]");
            if (key != null) key.SetAttribute("changed", "");
        }
        // An edit the user makes (typed, or a box ticked by a click) marks the edited element itself and its setting ([key]), and in a
        // cell of a list view its cell, row and list [changed], as the engine's editable grids do.
        static void MarkEdit(IElement e)
        {
            e.SetAttribute("changed", "");
            MarkKey(e);
            var cell = e.Closest("td");
            if (cell != null && cell.ParentElement.LocalName == "tr" && cell.ParentElement.ParentElement.LocalName == "table") {
                cell.SetAttribute("changed", "");
                cell.ParentElement.SetAttribute("changed", "");
                cell.ParentElement.ParentElement.SetAttribute("changed", "");
            }
        }
        public static void DblClick(string selector)
        {
            var e = Find(selector);
            Usable(e, selector);
            FocusOn(e);
            Mouse(e, mouseDbl);
            // An option's select handles the double click (it expands the item), so handlers see it marked HANDLED too.
            var option = e.Closest("option");
            if (option != null && option.ParentElement != null && option.ParentElement.Closest("select,widget") != null)
                Mouse(e, new EventAttribute(null, mouseDbl.Code, mouseDbl.Cmd | Handled));
            var tr = e.Closest("tr");
            if (tr != null && tr.ParentElement != null) { SelectRow(tr); Behavior(tr, e, 0, rowDbl); }
        }
        // A row clicked is its list's current row and, as the engine's grid selects it, its one checked row (a header row is not checked).
        static void SelectRow(IElement tr)
        {
            bool header = tr.ClassList.Contains("header") || tr.Children.Any(c => c.LocalName == "th");
            foreach (var r in tr.ParentElement.Children) {
                Dom.Set(r, "current", r == tr);
                if (!header) Dom.Set(r, "checked", r == tr);
            }
        }
        public static void Set(string selector, string value)
        {
            var e = Find(selector);
            Usable(e, selector);
            FocusOn(e);
            if (e.HasAttribute("filter") && !Dom.IsSelect(e) && !Dom.IsToggle(e)) value = Filter(e.GetAttribute("filter"), value);
            // An embedded browser's page (a code editor) takes the typed text.
            if (WebBrowser.Opened(e) != null) { WebBrowser.Opened(e).Document.parentWindow.Type(value); return; }
            Dom.SetValue(e, value, false);
            MarkEdit(e);
            if (Dom.IsToggle(e)) Behavior(e, e, 0, stateChanged);
            else if (Dom.IsSelect(e)) Behavior(e, e, 0, selectChanged);
            else Behavior(e, e, 0, editChanged);
            Dom.Follow(e, true);
        }
        // An edit's filter (e.g. "0~9." or "-.0~9.") lets only the characters it names be typed; "a~b" is a range.
        static string Filter(string filter, string value)
        {
            Func<char, bool> allowed = c => {
                for (int i = 0; i < filter.Length; i++) {
                    if (i + 2 < filter.Length && filter[i + 1] == '~') { if (c >= filter[i] && c <= filter[i + 2]) return true; i += 2; }
                    else if (c == filter[i]) return true;
                }
                return false;
            };
            return new string(value.Where(allowed).ToArray());
        }
        public static void Check(string selector)
        {
            var w = Current ?? throw new HostError("no window");
            var all = Dom.QueryAll(w.Root, selector);
            if (all.Count == 0) throw new HostError("no element " + selector + " in " + w.Name);
            foreach (var e in all) {
                if (Dom.IsToggle(e)) Dom.SetValue(e, true); else Dom.Set(e, "checked", true);
                // A row checked in a list without [multiple] is its only checked row.
                if (e.LocalName == "tr" && e.ParentElement != null && !e.ParentElement.HasAttribute("multiple"))
                    foreach (var r in e.ParentElement.Children) if (r != e) Dom.Set(r, "checked", false);
                Behavior(e, e, 0, stateChanged);
            }
        }
        // A popup menu about to show (the right click that opens it) is sent POPUP_REQUEST, as the engine does.
        static readonly EventAttribute popupRequest = new UpdatePopupUIAttribute(null);
        public static void Popup(string selector)
        {
            var e = Find(selector);
            Behavior(e, e, 0, popupRequest);
            // A select or menu that fills itself ([delay_fill]) fills as it (or the menu holding it) pops up.
            Lists.FillDelayed(e);
            foreach (var m in Dom.QueryAll(e, "menu[delay_fill],ul[delay_fill]")) Lists.FillDelayed(m);
        }
        // A popup that closes (a dropdown's list after the user's choice) is sent POPUP_DISMISSED, as the engine does.
        static readonly EventAttribute popupDismissed = new PopupDismissedAttribute(null);
        public static void Dismiss(string selector)
        {
            var e = Find(selector);
            Behavior(e, e, 0, popupDismissed);
        }
        static readonly Dictionary<string, uint> keyCodes = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase) {
            { "Enter", 13 }, { "Return", 13 }, { "Esc", 27 }, { "Escape", 27 }, { "Tab", 9 }, { "Space", 32 }, { "Backspace", 8 },
            { "Delete", 46 }, { "Del", 46 }, { "Insert", 45 }, { "Home", 36 }, { "End", 35 }, { "PageUp", 33 }, { "PageDown", 34 },
            { "Left", 37 }, { "Up", 38 }, { "Right", 39 }, { "Down", 40 } };
        public static void Key(string selector, string key)
        {
            var e = Find(selector);
            FocusOn(e);
            uint alt = 0;
            var parts = key.Split('+');
            foreach (var m in parts.Take(parts.Length - 1)) {
                var n = m.ToLowerInvariant();
                alt |= n == "ctrl" || n == "control" ? 1u : n == "shift" ? 2u : n == "alt" ? 4u : 0u;
            }
            var k = parts.Last();
            uint code;
            if (!keyCodes.TryGetValue(k, out code)) {
                if (k.Length > 1 && (k[0] == 'F' || k[0] == 'f') && uint.TryParse(k.Substring(1), out code)) code += 111;
                else if (k.Length == 1) code = char.ToUpperInvariant(k[0]);
                else throw new HostError("unknown key " + key);
            }
            if (!Key(e, keyDown, code, alt) && k.Length == 1 && (alt & 5) == 0) Key(e, keyChar, k[0], alt);
            Key(e, keyUp, code, alt);
        }
        // A scanner types into the raw-input callback when a window asked for one, else into the focused field.
        public static Delegate RawInput;
        public static void Scan(string text)
        {
            if (RawInput != null) {
                foreach (var ch in text + "\r") Invoke(RawInput, new object[] { (IntPtr)1, ch });
                return;
            }
            var w = Current ?? throw new HostError("no window");
            if (w.Focus == null) throw new HostError("no focused field for the scan");
            Dom.SetValue(w.Focus, text);
            Behavior(w.Focus, w.Focus, 0, editChanged);
            Key(w.Focus, keyDown, 13, 0);
            Key(w.Focus, keyUp, 13, 0);
        }

        public static void Dump(string selector)
        {
            var w = Current ?? throw new HostError("no window");
            Console.WriteLine("WINDOW " + w.Name + (w.Title != null ? " \"" + w.Title + "\"" : ""));
            var roots = string.IsNullOrEmpty(selector) ? new List<IElement> { w.Root } : Dom.QueryAll(w.Root, selector);
            // Elements of a window docked in the current one are reached too, as Find reaches them.
            if (roots.Count == 0) roots = InDocked(w, selector).ToList();
            foreach (var r in roots) DumpElement(r, 0);
        }
        static void DumpElement(IElement e, int depth)
        {
            if (e.LocalName == "head" || e.LocalName == "script" || e.LocalName == "style" || e.HasAttribute("hl-text")) return;
            // A tree item's text, that the engine keeps in a text element of its own, shows as the item's text.
            var own = string.Concat(e.ChildNodes.Select(n => n is IText ? ((IText)n).Data : n is IElement && ((IElement)n).HasAttribute("hl-text") ? n.TextContent : "")).Trim();
            var attrs = Dom.AttrText(e);
            var value = Dom.ValueText(e);
            var states = Dom.StateNames(e);
            var style = Dom.RuntimeStyles(e);
            // Elements with nothing to show are left out, and their children take their place.
            bool shown = attrs != "" || own != "" || value != null || states != "" || style != null;
            if (shown)
                Console.WriteLine(new string(' ', depth * 2 + 2) + e.LocalName + attrs
                    + (value != null ? " = " + value : "") + (states != "" ? " {" + states + "}" : "")
                    + (style != null ? " (" + style + ")" : "") + (own != "" ? " \"" + own + "\"" : ""));
            foreach (var c in e.Children) DumpElement(c, shown ? depth + 1 : depth);
            // A window docked in the element shows inside it.
            var docked = DockedAt(e);
            if (docked != null) DumpElement(docked.Root, shown ? depth + 1 : depth);
        }
        public static void List()
        {
            foreach (var w in Open.Where(x => x.DockOf == null))
                Console.WriteLine("WINDOW " + w.Name + (w.Modal ? " modal" : "") + (w.Hidden ? " hidden" : "") + (w == Current ? " current" : ""));
        }
    }
}
