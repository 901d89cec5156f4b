using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CommonUtil
{
    /// <summary>
    /// Late-bound access to a COM automation object: a view's ActiveX control, or a program such
    /// as BarTender or Excel. Members are looked up by name when the code touches them, and COM
    /// objects they return come back wrapped the same way.
    /// </summary>
    public class DynamicScriptObject : DynamicObject
    {
        readonly object target;

        /// <summary>
        /// Holds its own reference, so the caller may release disp afterwards.
        /// </summary>
        public DynamicScriptObject(IntPtr disp) : this(Marshal.GetObjectForIUnknown(disp))
        {
        }

        DynamicScriptObject(object target)
        {
            this.target = target;
        }

        /// <summary>
        /// The object's IDispatch pointer, as COM event sinks need it.
        /// </summary>
        public IntPtr ScriptObject { get { return Utils.GetIDispatchForObject(target); } }

        /// <summary>
        /// The running instance of a program, or null when it is not running.
        /// </summary>
        public static dynamic GetObject(string progId)
        {
            try { return new DynamicScriptObject(Marshal.GetActiveObject(progId)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// "new:ProgID" starts a new instance; any other name is bound as a COM moniker. Null when
        /// the program is not installed.
        /// </summary>
        public static dynamic CreateObject(string name)
        {
            try
            {
                return new DynamicScriptObject(name.StartsWith("new:")
                    ? Activator.CreateInstance(Type.GetTypeFromProgID(name.Substring(4), true))
                    : Marshal.BindToMoniker(name));
            }
            catch (Exception) { return null; }
        }

        object Invoke(string name, BindingFlags flags, object[] args)
        {
            var ret = target.GetType().InvokeMember(name, flags, null, target,
                args.Select(a => a is DynamicScriptObject ? ((DynamicScriptObject)a).target : a).ToArray());
            return ret != null && Marshal.IsComObject(ret) ? new DynamicScriptObject(ret) : ret;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = Invoke(binder.Name, BindingFlags.GetProperty, new object[0]);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            Invoke(binder.Name, BindingFlags.SetProperty, new[] { value });
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, BindingFlags.InvokeMethod, args);
            return true;
        }

        // obj[i, j] reads and writes the default member, as Cells[1, 2] does.
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = Invoke("[DISPID=0]", BindingFlags.GetProperty, indexes);
            return true;
        }

        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            Invoke("[DISPID=0]", BindingFlags.SetProperty, indexes.Concat(new[] { value }).ToArray());
            return true;
        }
    }
}
