using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using CommonUtil;

namespace Htmlayout
{
    /// <summary>
    /// The rest of Element: selector lookups, control values, text and HTML, tree edits and
    /// behavior script calls, over the entry points in HtmlayoutNative.
    /// </summary>
    public partial class Element
    {
        // Managed objects attached to elements (see Expando), by element handle.
        static Dictionary<IntPtr, object> expandos = new Dictionary<IntPtr, object>();

        IntPtr InternalFindFirst(string selector)
        {
            IntPtr found = IntPtr.Zero;
            InternalFindAll(selector, e => { found = e; return true; });
            return found;
        }

        void InternalFindAll(string selector, Func<IntPtr, bool> cb)
        {
            // Only descendants are searched, in document order, and ":root" stands for this
            // element. A callback that returns true ends the search.
            HtmlayoutNative.HTMLayoutSelectElementsW(handle, selector, (he, param) => cb(he), IntPtr.Zero);
        }

        public object GetValue()
        {
            IntPtr json = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutControlGetValue(handle, out json);
            return FromJson(json);
        }

        public Element SetValue(object val, bool update = true)
        {
            HtmlayoutNative.HTMLayoutControlSetValue(handle, val == null ? "null" : JSON.Stringify(val), update);
            return this;
        }

        public string GetText()
        {
            IntPtr text = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetElementInnerText16(handle, out text);
            return Marshal.PtrToStringUni(text) ?? string.Empty;
        }

        public string GetHtml(bool outer = true)
        {
            IntPtr bytes = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetElementHtml(handle, out bytes, outer);
            if (bytes == IntPtr.Zero) return string.Empty;
            // Null-terminated UTF-8, the encoding SetHtml sends.
            int len = 0;
            while (Marshal.ReadByte(bytes, len) != 0) len++;
            byte[] buf = new byte[len];
            Marshal.Copy(bytes, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }

        public Element Insert(Element child, int index, bool update = true)
        {
            // An index past the last child appends.
            HtmlayoutNative.HTMLayoutInsertElement(child.handle, handle, index);
            if (update) Update();
            return this;
        }

        public void Destroy(bool update = true, bool delete = true)
        {
            // Takes the element out of its parent: delete frees it, otherwise it is only detached
            // and can be inserted again. update redraws the parent.
            Element parent = update ? Parent : null;
            if (delete)
            {
                expandos.Remove(handle.Handle);
                HtmlayoutNative.HTMLayoutDeleteElement(handle);
            }
            else
                HtmlayoutNative.HTMLayoutDetachElement(handle);
            if (parent != null) parent.Update();
        }

        public void Detach(bool update = true)
        {
            Destroy(update, false);
        }

        public Element Swap(Element other)
        {
            HtmlayoutNative.HTMLayoutSwapElements(handle, other.handle);
            return this;
        }

        public Element ListViewClear()
        {
            // Drops the data rows of a list view; the header rows that fixedrows counts stay.
            for (int i = ChildrenCount - 1, fixes = AttrInt("fixedrows"); i >= fixes; i--)
                Child(i).Destroy(false);
            return Update();
        }

        public object GetExpando()
        {
            object expando;
            expandos.TryGetValue(handle.Handle, out expando);
            return expando;
        }

        public void SetExpando(object obj)
        {
            expandos[handle.Handle] = obj;
        }

        /// <summary>
        /// Calls a script method of the element's behavior, such as a list view's "bind" or the
        /// main window's "Open", and returns its result.
        /// </summary>
        public object Xcall(string name, params object[] ps)
        {
            XCALL_PARAMS pars = default(XCALL_PARAMS);
            pars.MethodID.MethodID = (uint)BehaviorMethodIdentifiers.XCALL;
            pars.MethodName = Marshal.StringToHGlobalAnsi(name);
            pars.Argc = (uint)ps.Length;
            pars.Argv = Marshal.StringToHGlobalUni(JSON.Stringify(ps));
            try
            {
                Call(ref pars.MethodID);
                return FromJson(pars.Retval);
            }
            finally
            {
                Marshal.FreeHGlobal(pars.MethodName);
                Marshal.FreeHGlobal(pars.Argv);
            }
        }

        // Reads the engine's JSON into what a VALUE gives: whole numbers as int (long when too
        // big), arrays of whole numbers as int[], other arrays as object[], maps as
        // Dictionary<string, object>, and the map {"helement": h} as the DOM element h.
        static object FromJson(IntPtr json)
        {
            string text = Marshal.PtrToStringUni(json);
            return text == null ? null : FromJsonValue(JSON.Decode(text));
        }

        static object FromJsonValue(object v)
        {
            if (v is long)
                return (long)v >= int.MinValue && (long)v <= int.MaxValue ? (int)(long)v : v;
            if (v is IDictionary<string, object>)
            {
                var map = (IDictionary<string, object>)v;
                if (map.Count == 1 && map.ContainsKey("helement"))
                    return new Element(new IntPtr(Convert.ToInt64(map["helement"])));
                return map.ToDictionary(kv => kv.Key, kv => FromJsonValue(kv.Value));
            }
            if (v is IList)
            {
                var items = ((IList)v).Cast<object>().Select(FromJsonValue).ToArray();
                return items.All(x => x is int) ? items.Cast<int>().ToArray() : items;
            }
            return v;
        }
    }
}
