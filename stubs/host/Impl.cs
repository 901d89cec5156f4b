// Stand-in host's side of the internal calls, one method per call, named Class_Method.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;
using Htmlayout;
using Element = Htmlayout.Element;
using LorreZo.Model;

namespace Host
{
    static partial class Impl
    {
        static HostWindow W(Window self) { return Windows.Of(self) ?? throw new HostError("window not open"); }

        // ---- devices and outside programs ----
        public static object Device(string name, object[] args, Type ret)
        {
            if (!name.EndsWith(".Destroy")) Console.WriteLine("HOST " + name + " " + Json.Write(args));
            var v = Data.Value("returns", name);
            if (v == null)
                return ret.IsValueType && ret != typeof(void) ? Activator.CreateInstance(ret) : null;
            if (ret == typeof(string)) return Data.Text(v);
            if (ret == typeof(bool)) return v is bool ? v : Data.Text(v) == "1";
            // A list of objects (such as a device list of {"id", "name"}) comes back as its dictionaries.
            if (ret == typeof(Array)) return ((IEnumerable)v).Cast<object>().Select(x => x is IDictionary ? x : Data.Text(x)).ToArray();
            if (ret.IsValueType) return Convert.ChangeType(v, ret);
            return null;
        }

        // ---- Window ----
        static readonly Queue<string> answers = new Queue<string>();
        public static void Answer(string a) { answers.Enqueue(a.ToLowerInvariant()); }
        static string Ask(string message)
        {
            var a = answers.Count > 0 ? answers.Dequeue() : "yes";
            Console.WriteLine("CONFIRM " + message + " -> " + a);
            return a;
        }

        static void Window_Queue(Window self, Action cb) { Windows.Later(cb); }
        static void Window_Alert(Window self, string message, bool warning, string title) { Console.WriteLine("ALERT " + message); }
        static bool Window_Confirm(Window self, string message, string title) { return Ask(message) == "yes"; }
        static bool Window_ConfirmTwoBtn(Window self, string message, string title, string yes, string no) { return Ask(message) == "yes"; }
        static int Window_ConfirmTriBtn(Window self, string message, string title, string yes, string no, string cancel)
        {
            var a = Ask(message);
            return a == "yes" ? Window.IDYES : a == "no" ? Window.IDNO : Window.IDCANCEL;
        }
        static void Window_SetTitle(Window self, string title) { W(self).Title = title; }
        static int Window_SetTimeout(Action cb, int ms, bool checkProtect) { return Windows.AddTimer(cb, ms, false); }
        static int Window_SetInterval(Action cb, int ms) { return Windows.AddTimer(cb, ms, true); }
        static void Window_ClearTimer(int id) { Windows.ClearTimer(id); }
        // The host's one scanner (handle 1) is reported as attached to a window that asks for device changes, as Windows reports attached devices.
        static bool Window_EnableRawInput(Window self, Delegate cb, Delegate deviceChange)
        {
            Windows.RawInput = cb;
            if (deviceChange != null) Windows.Later(() => Windows.Invoke(deviceChange, (IntPtr)1, Window_GetRawInputDeviceName((IntPtr)1)));
            return true;
        }
        static bool Window_DisableRawInput() { Windows.RawInput = null; return true; }
        static string Window_GetRawInputDeviceName(IntPtr device) { return "scanner"; }
        // A window already closed ignores a second EndDialog.
        static void Window_EndDialog(Window self, int code) { var w = Windows.Of(self); if (w != null) Windows.Close(w, code); }
        // SW_HIDE hides a window (a hook stays as it is); any other show makes it visible again.
        static bool Window_ShowWindow(Window self, int show) { var w = Windows.Of(self); if (w != null && w.HookOf == null) w.Hidden = show == Window.SW_HIDE; return true; }
        static void Window_SetWindowSize(Window self, int w, int h, int l, int t) { }
        static bool Window_Validate(Window self, string selector, bool skipHidden)
        {
            var w = W(self);
            var scope = selector == null ? new List<IElement> { w.Root } : Dom.QueryAll(w.Root, selector);
            foreach (var e in scope.SelectMany(s => Dom.WithSelf(s, "[required]"))) {
                if (skipHidden && !Dom.Visible(e)) continue;
                // An <edit> holds its text as its value.
                if (string.IsNullOrEmpty(e.LocalName == "edit" ? e.TextContent : Dom.ValueText(e))) { Console.WriteLine("INVALID " + e.LocalName + Dom.AttrText(e)); return false; }
            }
            return true;
        }
        static int Window_InternalDoModal(IntPtr inst, string className, object initParams, IntPtr parent, string title)
        {
            return Windows.RunModal(Windows.OpenWindow(className, initParams, true, null, title));
        }
        static Element Window_InternalMakeWindow(IntPtr inst, string className, object initParams, IntPtr parent, string instName, bool active, string title)
        {
            return Windows.ElementOf(Windows.OpenWindow(className, initParams, false, instName, title));
        }
        static Element Window_FromName(string name) { return Windows.ElementOf(Windows.Named(name)); }
        static Element Window_FromHWND(IntPtr hwnd) { return Windows.ElementOf(Windows.ById((int)(long)hwnd)); }
        static void Window_InternalAddMessageEntry(IntPtr inst, uint code, uint cmd, string target, object cb)
        {
            var w = Windows.ById((int)(long)inst) ?? throw new HostError("no window for message entry");
            w.Entries.Add(new Entry { Code = code, Cmd = cmd, Target = target, Callback = (Delegate)cb });
        }
        // A docked window's container is the widget of the view that hosts it.
        static IntPtr Window_InternalContainer(IntPtr inst) { var w = Windows.ById((int)(long)inst); return w == null ? IntPtr.Zero : Dom.H(w.DockedIn); }
        // The embedded browser of an <object> in the view, as the COM object the program's DynamicScriptObject takes.
        static IntPtr Window_InternalAxCtrl(IntPtr inst, string selector)
        {
            var w = Windows.ById((int)(long)inst);
            var e = w == null ? null : Dom.QueryAll(w.Root, selector).FirstOrDefault();
            return e == null ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.GetIUnknownForObject(WebBrowser.Of(e));
        }

        // ---- databases ----
        static void DBWraper_InternalBindParam(IntPtr st, IntPtr uses, object val, string name) { Db.Bind(st, val, name); }
        static void DBWraper_Exec(DBWraper self, string sql, object[] ps) { Db.Rows(self, null, sql, ps); }
        static RowSet DBWraper_Rows(DBWraper self, RowSetParams rsp, string sql, object[] ps) { return Db.Rows(self, rsp, sql, ps); }
        static RowSet DBWraper_BackRows(DBWraper self, RowSetParams rsp, string sql, object[] ps) { return Db.Rows(self, rsp, sql, ps); }
        static Row DBWraper_Row(DBWraper self, string sql, object[] ps) { return Db.Row(self, sql, ps); }
        static void DBWraper_ReBackConnect(DBWraper self) { }
        static void DBWraper_OpenBackConnect(DBWraper self) { }
        static void DBWraper_TryLockBack(DBWraper self) { }
        static void DBWraper_LockBack(DBWraper self) { }
        static void DBWraper_UnLockBack(DBWraper self) { }
        static void DbProtect_ctor(DbProtect self, bool enableMsgPump, int limitMillSeconds) { }
        static void DbProtect_Destroy(IntPtr protect) { }

        // Cache: rows of a server call kept by its name; "name:field" picks a field of the row whose first column is the key.
        static readonly Dictionary<string, RowSet> cached = new Dictionary<string, RowSet>();
        static readonly Dictionary<string, string> cachedCfg = new Dictionary<string, string>();
        static string Cache_GetItem(string sql, int key, string def)
        {
            int colon = sql.LastIndexOf(':');
            var name = colon < 0 ? sql : sql.Substring(0, colon);
            var field = colon < 0 ? null : sql.Substring(colon + 1);
            RowSet rs;
            if (!cached.TryGetValue(name, out rs)) cached[name] = rs = DB.Rows(name);
            foreach (var row in rs) {
                if (row.Count == 0 || Data.Text(row[0]) != key.ToString()) continue;
                object v;
                return field == null ? Data.Text(row[0]) : row.TryGetValue(field, out v) && v != null ? Data.Text(v) : def;
            }
            return def;
        }
        static string Cache_GetCfg(string name, string def, bool refresh)
        {
            string v;
            if (refresh || !cachedCfg.TryGetValue(name, out v)) cachedCfg[name] = v = DB.Cfg.Get(name);
            return v ?? def;
        }
        static void Cache_RemoveSQL(string sql) { cached.Remove(sql); }

        static readonly Dictionary<string, Func<string, string>> transforms = new Dictionary<string, Func<string, string>>();
        static void FieldTransform_RegisterDictionaryTransform(string name, int offset, string[] names)
        {
            transforms[name] = v => { int i; return int.TryParse(v, out i) && i - offset >= 0 && i - offset < names.Length ? names[i - offset] : v; };
        }
        static void FieldTransform_RegisterIdNameTransform(string name, int[] keys, string[] values)
        {
            transforms[name] = v => { int i; int at = int.TryParse(v, out i) ? Array.IndexOf(keys, i) : -1; return at >= 0 ? values[at] : v; };
        }

        static void ElementExtension_InternalBind1(Element self, string rowJson, string recIdKey, string refSQL, string[] attrs)
        {
            var row = (Dictionary<string, object>)Json.Read(rowJson);
            var e = Dom.E(self.Handle());
            // With no key named, the row's rec_id comes from its rec_id (or id) column, as for a row bound by a call; the column is
            // found whatever its case, as the program's own rows (Inputs) name their columns in capitals.
            BindRow(e, row, recIdKey ?? (row.Keys.Any(k => string.Equals(k, "rec_id", StringComparison.OrdinalIgnoreCase)) ? "rec_id" : "id"), attrs);
            // A row bound with a list's call (refSQL) keeps each column as data-*, as the list's own rows do; one bound without keeps
            // each but those that a control or cell of it holds, which the program reads back from there (Fields) once edited.
            var held = refSQL != null ? new HashSet<string>() : new HashSet<string>(Dom.WithSelf(e, "[field]")
                .Where(f => f.LocalName == "td" || Dom.IsControl(f)).Select(f => f.GetAttribute("field").ToLowerInvariant()));
            foreach (var kv in row) if (!held.Contains(kv.Key.ToLowerInvariant())) e.SetAttribute("data-" + kv.Key.ToLowerInvariant(), Data.Text(kv.Value) ?? "");
        }
        static void ElementExtension_InternalBind2(Element self, string sql, string psJson)
        {
            var ps = Json.Read(psJson);
            var row = ps is IDictionary<string, object> ? DB.Row(sql, ps) : DB.Row(sql, ((IEnumerable)ps).Cast<object>().ToArray());
            if (row != null) BindOwn(Dom.E(self.Handle()), row);
        }
        // An element bound by its own call (a form's bind, Bind(call, args...)) takes the row's values and its rec_id (from rec_id or id),
        // keeps the row's columns as data-* attributes (GetData), and is marked so bound (hl-bound), for Dom.Keep.
        public static void BindOwn(IElement e, IDictionary<string, object> row)
        {
            BindRow(e, row, row.ContainsKey("rec_id") ? "rec_id" : "id", null);
            foreach (var kv in row) e.SetAttribute("data-" + kv.Key, Data.Text(kv.Value) ?? "");
            e.SetAttribute("hl-bound", "");
        }
        // Fills the [field] elements inside e from the row; rec_id and the named attributes go on e itself.
        public static void BindRow(IElement e, IDictionary<string, object> row, string recIdKey, string[] attrs)
        {
            Func<string, object> get = k => { var kv = row.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase)); return kv.Value; };
            foreach (var f in Dom.WithSelf(e, "[field]"))
                if (row.Keys.Any(k => string.Equals(k, f.GetAttribute("field"), StringComparison.OrdinalIgnoreCase))) Dom.SetValue(f, get(f.GetAttribute("field")));
            if (recIdKey != null && get(recIdKey) != null) e.SetAttribute("rec_id", Data.Text(get(recIdKey)));
            if (attrs != null) foreach (var a in attrs) if (get(a) != null) e.SetAttribute(a, Data.Text(get(a)));
        }

        // ---- session and services ----
        static object L(string key, object def) { return Data.Value("login", key) ?? def; }
        static int Session_UID() { return Convert.ToInt32(L("uid", 1)); }
        static string Session_Username() { return Data.Text(L("username", "admin")); }
        static string Session_SID() { return Data.Text(L("sid", "sid")); }
        static string Session_HostIP() { return "127.0.0.1"; }
        static int Session_HostPort() { return Convert.ToInt32(L("port", 0)); }
        static string Session_GetInitParam(string key) { return Data.Text(Data.Value("params", key)); }
        static string Session_Transform(string name, string val) { Func<string, string> f; return transforms.TryGetValue(name, out f) ? f(val) : Format(name, val); }
        // The host's own value formats (ModelUtils.ToAmount, ToGoodsNum, ToGoodsTrimNum): an amount rounded to the decimals that the
        // setting gbl_amount_precision gives (4 where it gives none, as most screens read it), a goods count as a whole number where the
        // setting gbl_goods_int_count is on or absent (as the trimmed count where it is 0), a trimmed count with at most 4 decimals and no
        // trailing zeros. Any other name, or a value that is no number, stays as it is.
        static string Format(string name, string val)
        {
            decimal d;
            if ((name != "amount" && name != "goods_count" && name != "goods_trim")
                || !decimal.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return val;
            // An amount of no more than 2 decimals is within either precision (2 or 4) and stays as written; a whole count is whole either way.
            int precision = 4;
            if (name == "amount" && (decimal.GetBits(d)[3] >> 16 & 0xFF) <= 2) return val;
            if (name == "amount" && !int.TryParse(Cache_GetCfg("gbl_amount_precision", null, false), out precision)) precision = 4;
            var s = name == "amount" ? Math.Round(d, precision, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : name == "goods_count" && (d == decimal.Truncate(d) || Cache_GetCfg("gbl_goods_int_count", null, false) != "0") ? Math.Round(d, 0, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : Math.Round(d, 4, MidpointRounding.AwayFromZero).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            return s;
        }
        static string Session_GetAppDir() { return Program.Root + "/"; }
        // The program's path: the data file's "returns" where it gives one, else the program's directory, as GetAppDir.
        static string FtpService_GetCurPath() { return (string)Device("FtpService.GetCurPath", new object[0], typeof(string)) ?? Session_GetAppDir(); }
        static string Session_GetVersion() { return Data.Text(L("version", "0.0.0")); }
        static long Session_Timestamp() { return Program.Started + Windows.Clock / 1000; }
        static void SynchronizationContextImpl_AddReleaseQueue(Action cb) { Windows.Later(cb); }
        static string Lang_Current() { return Data.Text(L("lang", "zh_CN")); }
        static void LocalLog_Log(string log) { Console.WriteLine("LOG " + log); }
        static bool Utils_SetClipboardText(string text) { SetClipboard(text); return true; }
        static string clipboard;
        public static string Clipboard { get { return clipboard ?? Data.Text(Data.Value("returns", "Clipboard")); } }
        public static void SetClipboard(string text) { clipboard = text; Console.WriteLine("CLIPBOARD " + text); }
        static int Utils_PixelsPerInch(bool drop) { return 96; }
        static void Utils_Debug() { }

        // Push messages go to the callbacks advised for the message's "type".
        static readonly Dictionary<int, KeyValuePair<int, Action<Dictionary<string, object>>>> pushes = new Dictionary<int, KeyValuePair<int, Action<Dictionary<string, object>>>>();
        static int nextPush = 1;
        static int PushMessage_Advise(int type, Action<Dictionary<string, object>> cb)
        {
            pushes[nextPush] = new KeyValuePair<int, Action<Dictionary<string, object>>>(type, cb);
            return nextPush++;
        }
        static void PushMessage_Unadvise(int index) { pushes.Remove(index); }
        public static void Push(Dictionary<string, object> msg)
        {
            object t;
            int type = msg.TryGetValue("type", out t) ? Convert.ToInt32(t) : 0;
            var targets = pushes.Values.Where(p => p.Key == type).Select(p => p.Value).ToList();
            if (targets.Count == 0) Console.WriteLine("PUSH nobody advised type " + type);
            foreach (var cb in targets) cb(new Dictionary<string, object>(msg));
        }
        // The scale reports the weight that the data file's "returns" gives for ElectronicScale.Weight.
        static bool ElectronicScale_Advise(IntPtr hwnd, Action<int> cb)
        {
            object w;
            if (Data.Section("returns").TryGetValue("ElectronicScale.Weight", out w)) Windows.Later(() => cb(Convert.ToInt32(w)));
            return true;
        }
        static void ElectronicScale_Unadvise(IntPtr hwnd, bool forceStop) { }
    }

    // The embedded web browser (an ActiveX control in the real host): it loads nothing and prints what it is given.
    public class WebBrowser
    {
        public bool Silent { set { Console.WriteLine("HOST WebBrowser.Silent " + Json.Write(value)); } }
        public bool RegisterAsDropTarget { set { Console.WriteLine("HOST WebBrowser.RegisterAsDropTarget " + Json.Write(value)); } }
        public void Navigate(string url) { Console.WriteLine("HOST WebBrowser.Navigate " + url); }
        // One browser per element, so what its page holds stays between the program's calls.
        static readonly Dictionary<IElement, WebBrowser> open = new Dictionary<IElement, WebBrowser>();
        public static WebBrowser Of(IElement e) { WebBrowser b; if (!open.TryGetValue(e, out b)) open[e] = b = new WebBrowser(); return b; }
        public static WebBrowser Opened(IElement e) { WebBrowser b; return open.TryGetValue(e, out b) ? b : null; }
        public BrowserDocument Document { get; } = new BrowserDocument();
    }
    public class BrowserDocument { public EditorPage parentWindow { get; } = new EditorPage(); }
    // The script of a code editor page (getCode/setCode and its changed flag); `set` on the browser's element types the code.
    public class EditorPage
    {
        string code = "";
        public bool changed { get; set; }
        public string getCode() { return code; }
        public void setCode(string text) { code = text ?? ""; changed = false; }
        public void Type(string text) { code = text; changed = true; }
    }
}
