// Stand-in for the native host program that loads LorreZo.dll (the real one embeds Mono, draws
// the HTMLayout views and holds the database connections; it is not here). It registers the
// assembly's internal calls, runs the program's own start sequence, and then reads typed
// commands from a script or standard input. See README.md ("The stand-in host").
// Start: mono stubs/host/bin/Host.exe [--data FILE] [--script FILE]
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Htmlayout;

namespace Host
{
    static class Program
    {
        public static string Root;
        public static long Started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        static TextReader input;
        static Type mainClass;

        public static string Path(string relative) { return System.IO.Path.Combine(Root, relative); }

        static int Main(string[] argv)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string data = null, script = null;
            for (int i = 0; i + 1 < argv.Length; i += 2) {
                if (argv[i] == "--data") data = argv[i + 1];
                else if (argv[i] == "--script") script = argv[i + 1];
            }
            Root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Program).Assembly.Location), "../../.."));
            // The internal calls must be registered before any method that uses them is compiled.
            ICalls.Register(typeof(Window).Assembly);
            Dom.Init();
            input = script != null ? new StreamReader(script, Encoding.UTF8) : new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            return Start(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Start(string data)
        {
            try {
                Data.Load(data);
                MachineRegistry();
                Db.OpenLocal();
                mainClass = typeof(Window).Assembly.GetType("LorreZo.MainClass");
                RunMain("Init", (IntPtr)Db.Local);
                Console.WriteLine("LOGIN " + LorreZo.Service.Session.Username());
                RunMain("Logined", (IntPtr)Db.Remote);
                Windows.CreateMain();
                Windows.OpenWindow("MainWindowHook", null, false, null, null, Windows.Main);
            } catch (Exception e) {
                Windows.Error(e);
                return 1;
            }
            Windows.RunQueued();
            Loop(null);
            Quit();
            return 0;
        }
        // The Windows machine the real host runs on has Internet Explorer's version in its registry;
        // here Mono's machine registry lives in a folder of the host's own, made for each run, and
        // holds the data file's "ie_version" (11.0 when none is given).
        static string registry;
        static void MachineRegistry()
        {
            registry = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "host-registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            object version;
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                key.SetValue("svcVersion", Data.File.TryGetValue("ie_version", out version) ? Data.Text(version) : "11.0");
        }

        static void RunMain(string method, params object[] args)
        {
            Windows.Call(mainClass.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static), null, args);
        }

        public static void Quit()
        {
            try { RunMain("Shutdown"); } catch (Exception e) { Windows.Error(e); }
            Console.WriteLine("QUIT");
            Console.Out.Flush();
            if (registry != null && Directory.Exists(registry)) Directory.Delete(registry, true);
            Environment.Exit(0);
        }

        // Reads commands until the input ends, or until the modal window it runs for has ended.
        public static void Loop(HostWindow modal)
        {
            string line;
            while ((line = input.ReadLine()) != null) {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try { Command(line); } catch (Exception e) { Windows.Error(e); }
                Windows.RunQueued();
                if (modal != null && modal.Ended) return;
            }
        }

        // What is typed after `open CLASS` is handed on as the type that the screen's args are, as its
        // opener in the program would hand it; an object for a params class is handed on field by field.
        static object OpenArgs(string cls, object args)
        {
            var t = args == null ? null : (Type)typeof(Window).GetMethod("FindWindowClass", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { cls });
            for (; t != null && !(t.IsGenericType && t.GetGenericTypeDefinition().Name == "BaseWindow`1"); t = t.BaseType) ;
            if (t == null) return args;
            var want = t.GetGenericArguments()[0];
            var dict = args as System.Collections.Generic.Dictionary<string, object>;
            if (dict == null || IsDictionary(want)) return Typed(args, want);
            foreach (var key in new System.Collections.Generic.List<string>(dict.Keys)) {
                var f = want.GetField(key);
                if (f != null) dict[key] = Typed(dict[key], f.FieldType);
            }
            return dict;
        }
        // A number as another number type (a long id), a list as a typed collection or array (List<int>,
        // HashSet<int>, int[]),
        // an object as a dictionary of its key and value types (strings, or numbered names such as Dictionary<int, string>,
        // or numbered rows such as IDictionary<int, Dictionary<string, object>>).
        static bool IsDictionary(Type t) { return t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>)); }
        static object Typed(object value, Type want)
        {
            var dict = value as System.Collections.Generic.Dictionary<string, object>;
            if (dict != null && IsDictionary(want) && want != dict.GetType()) {
                var kt = want.GetGenericArguments()[0]; var vt = want.GetGenericArguments()[1];
                var typed = (System.Collections.IDictionary)Activator.CreateInstance(typeof(System.Collections.Generic.Dictionary<,>).MakeGenericType(kt, vt));
                foreach (var kv in dict) typed[Convert.ChangeType(kv.Key, kt)] = kv.Value == null ? null : vt == typeof(string) ? kv.Value.ToString() : IsDictionary(vt) || vt == typeof(object) ? Typed(kv.Value, vt) : Convert.ChangeType(kv.Value, vt);
                return typed;
            }
            var items = value as System.Collections.Generic.List<object>;
            var of = want.IsArray ? want.GetElementType() : want.IsGenericType && want.GetGenericArguments().Length == 1 ? want.GetGenericArguments()[0] : null;
            if (items != null && of != null && (of.IsPrimitive || of == typeof(decimal) || of == typeof(string))) {
                var vals = Array.CreateInstance(of, items.Count);
                for (int i = 0; i < items.Count; i++) vals.SetValue(Convert.ChangeType(items[i], of), i);
                return want.IsArray ? (object)vals : Activator.CreateInstance(want, vals);
            }
            if (want.IsPrimitive && value is IConvertible && !(value is string) && value.GetType() != want) return Convert.ChangeType(value, want);
            // A number for a holder of one number (RefValue<int>) is handed in that holder, made with its constructor.
            var one = want.IsPrimitive || !(value is IConvertible) || value is string ? null : System.Linq.Enumerable.FirstOrDefault(want.GetConstructors(), c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsPrimitive);
            if (one != null) return one.Invoke(new[] { Convert.ChangeType(value, one.GetParameters()[0].ParameterType) });
            return value;
        }

        static void Command(string line)
        {
            int sp = line.IndexOf(' ');
            var verb = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb) {
            case "open":
                int js = rest.IndexOf(' ');
                Windows.MainXcall("Open", js < 0 ? new object[] { rest } : new[] { rest.Substring(0, js), OpenArgs(rest.Substring(0, js), Json.Read(rest.Substring(js + 1))) });
                break;
            case "set":
                string selector, value;
                if (rest.StartsWith("\"") || rest.StartsWith("'")) {
                    int end = rest.IndexOf(rest[0], 1);
                    selector = rest.Substring(1, end - 1);
                    value = rest.Substring(end + 1).Trim();
                } else {
                    int v = rest.IndexOf(' ');
                    selector = v < 0 ? rest : rest.Substring(0, v);
                    value = v < 0 ? "" : rest.Substring(v + 1);
                }
                Windows.Set(selector, value);
                break;
            case "click": Windows.Click(rest); break;
            case "dblclick": Windows.DblClick(rest); break;
            case "key":
                int k = rest.LastIndexOf(' ');
                if (k < 0) throw new HostError("key SELECTOR KEY");
                Windows.Key(rest.Substring(0, k).Trim(), rest.Substring(k + 1));
                break;
            case "check": Windows.Check(rest); break;
            case "popup": Windows.Popup(rest); break;
            case "dismiss": Windows.Dismiss(rest); break;
            case "answer": Impl.Answer(rest); break;
            case "scan": Windows.Scan(rest); break;
            case "push": Impl.Push((System.Collections.Generic.Dictionary<string, object>)Json.Read(rest)); break;
            case "wait": Windows.Wait(long.Parse(rest)); break;
            case "dump": Windows.Dump(rest); break;
            case "windows": Windows.List(); break;
            case "close": Windows.UserClose(Windows.Current ?? throw new HostError("no window")); break;
            case "quit": Quit(); break;
            default: throw new HostError("unknown command " + verb);
            }
        }
    }
}
