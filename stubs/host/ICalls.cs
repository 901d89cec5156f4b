// Stand-in host's internal calls: every [MethodImpl(InternalCall)] method of LorreZo.dll is
// registered with mono_add_internal_call. Each arrives in one delegate of eight pointer-sized
// arguments (object arguments as raw pointers, turned into objects through a GC handle), is
// matched with the method of Impl named Class_Method, and its result goes back the same way.
// Calls that Impl does not name are devices or outside programs: they print what they were sent
// and return what the data file's "returns" section gives for "Class.Method".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Host
{
    static class ICalls
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr Raw(IntPtr a0, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6, IntPtr a7);
        [DllImport("__Internal")] static extern void mono_add_internal_call(string name, IntPtr fp);
        [DllImport("__Internal")] static extern uint mono_gchandle_new(IntPtr obj, bool pinned);
        [DllImport("__Internal")] static extern IntPtr mono_gchandle_get_target(uint handle);
        [DllImport("__Internal")] static extern void mono_gchandle_free(uint handle);

        static readonly List<Raw> keep = new List<Raw>();
        static readonly object[] returned = new object[256];
        static int nextReturned;

        public static object Obj(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            uint h = mono_gchandle_new(p, false);
            var o = GCHandle.FromIntPtr((IntPtr)h).Target;
            mono_gchandle_free(h);
            return o;
        }
        public static IntPtr Ptr(object o)
        {
            if (o == null) return IntPtr.Zero;
            returned[nextReturned] = o;
            nextReturned = (nextReturned + 1) % returned.Length;
            var h = GCHandle.Alloc(o);
            var p = mono_gchandle_get_target((uint)(long)GCHandle.ToIntPtr(h));
            h.Free();
            return p;
        }

        static void Add(string name, Raw f)
        {
            keep.Add(f);
            mono_add_internal_call(name, Marshal.GetFunctionPointerForDelegate(f));
        }

        public static void Register(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            foreach (var t in types) {
                var methods = t.GetMethods(all).Cast<MethodBase>().Concat(t.GetConstructors(all))
                    .Where(m => (m.GetMethodImplementationFlags() & MethodImplAttributes.InternalCall) != 0).ToList();
                foreach (var m in methods) {
                    var name = t.FullName.Replace('+', '/') + "::" + m.Name;
                    if (methods.Count(x => x.Name == m.Name) > 1)
                        name += "(" + string.Join(",", m.GetParameters().Select(p => SigName(p.ParameterType))) + ")";
                    Add(name, Bind(m));
                }
            }
            // The shell: an address or file handed to the system opens nothing here and is printed.
            Add("System.Diagnostics.Process::ShellExecuteEx_internal", (a0, a1, a2, a3, a4, a5, a6, a7) => {
                var si = (System.Diagnostics.ProcessStartInfo)Obj(a0);
                Console.WriteLine("SHELL " + si.FileName + (string.IsNullOrEmpty(si.Arguments) ? "" : " " + si.Arguments));
                // The fixed 1 reads as true, and a1, which holds the process information passed by
                // reference, is left untouched, unlike Mono's call, which starts the program
                // through the shell and fills that information in.
                return (IntPtr)1;
            });
        }
        static readonly Dictionary<Type, string> sigNames = new Dictionary<Type, string> { { typeof(string), "string" }, { typeof(int), "int" }, { typeof(bool), "bool" },
            { typeof(object), "object" }, { typeof(long), "long" }, { typeof(uint), "uint" }, { typeof(short), "int16" }, { typeof(IntPtr), "intptr" } };
        static string SigName(Type t)
        {
            string n;
            return sigNames.TryGetValue(t, out n) ? n : t.FullName;
        }

        static Raw Bind(MethodBase m)
        {
            var ps = m.GetParameters();
            bool instance = !m.IsStatic;
            var key = m.DeclaringType.Name + "_" + (m.IsConstructor ? "ctor" : m.Name);
            var impl = typeof(Impl).GetMethod(key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            var ret = m is MethodInfo ? ((MethodInfo)m).ReturnType : typeof(void);
            return (a0, a1, a2, a3, a4, a5, a6, a7) => {
                // Finalizers that run while the process exits (objects the program never disposed)
                // find the host gone: their calls do nothing.
                if (Environment.HasShutdownStarted) return IntPtr.Zero;
                var raw = new[] { a0, a1, a2, a3, a4, a5, a6, a7 };
                int k = 0;
                var args = new List<object>();
                if (instance) args.Add(Obj(raw[k++]));
                foreach (var p in ps) args.Add(FromRaw(p.ParameterType, raw[k++]));
                var result = impl != null ? Windows.Call(impl, null, args.ToArray())
                    : Impl.Device(m.DeclaringType.Name + "." + m.Name, instance ? args.Skip(1).ToArray() : args.ToArray(), ret);
                return ToRaw(ret, result);
            };
        }

        static object FromRaw(Type t, IntPtr v)
        {
            long l = (long)v;
            if (t.IsByRef || t == typeof(IntPtr)) return v;
            if (t == typeof(bool)) return (l & 0xff) != 0;
            if (t == typeof(int)) return (int)l;
            if (t == typeof(uint)) return (uint)l;
            if (t == typeof(short)) return (short)l;
            if (t == typeof(long)) return l;
            if (t.IsEnum) return Enum.ToObject(t, (int)l);
            if (!t.IsValueType) return Obj(v);
            throw new NotSupportedException("internal call argument of type " + t);
        }
        static IntPtr ToRaw(Type t, object r)
        {
            if (t == typeof(void) || r == null) return IntPtr.Zero;
            if (t == typeof(bool)) return (IntPtr)((bool)r ? 1 : 0);
            if (t == typeof(IntPtr)) return (IntPtr)r;
            if (t.IsValueType) return (IntPtr)Convert.ToInt64(r);
            return Ptr(r);
        }
    }
}
