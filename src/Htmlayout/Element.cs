/*
 * Wraps a native HTMLayout DOM element handle in a disposable .NET object, with navigation,
 * attribute, style, text, HTML, state, selector, popup, event and control-value operations. Nearly
 * every member passes the wrapped handle to one P/Invoke entry in the nested HtmlayoutNative class
 * and reads the result from an out parameter; the int status codes those calls return are not
 * inspected. Any member that hands back another element wraps the raw pointer in a new Element,
 * whose constructor calls HTMLayout_UseElement, and Dispose or the finalizer calls
 * HTMLayout_UnuseElement, so each wrapper holds its own use of the handle. Lookups that find
 * nothing return null rather than an invalid wrapper, except Clone and TrackPopup.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Linq;

using CommonUtil;
//Resharper disable InconsistentNaming
/// <summary>
/// Clean, strong typed api for HTMLayout C library.
/// </summary>
namespace Htmlayout
{
    // Element wrapper
    // ===================================================================
    /// <summary>
    /// HTMLayout DOM element root class.
    /// </summary>
    public partial class Element : IDisposable
    {
        // DOM error codes.
        public const int HLDOM_OK = 0; // Method call was successful
        /// <summary>
        /// Status codes returned by the native DOM functions; the wrappers in this class discard
        /// them, so a failed call shows up only as a zero handle or a default out value.
        /// </summary>
        public const int HLDOM_INVALID_HWND = 1; // hwnd is not valid window handle
        public const int HLDOM_INVALID_HANDLE = 2; // element handle is invalid
        public const int HLDOM_PASSIVE_HANDLE = 3; // attempt to use element that is not yet loaded (behavior:complete not fired yet)
        public const int HLDOM_INVALID_PARAMETER = 4; // one of the parameters has invalid value
        public const int HLDOM_OPERATION_FAILED = 5; // operation failed, e.g. invalid html passed to set_element_html
        public const int HLDOM_OK_NOT_HANDLED = -1; // operation succeeded but event was not handled, a "missing" result

        /// <summary>
        /// Values for the where argument of SetHtml: replace the content, insert before the first
        /// child, or append after the last child.
        /// </summary>
        public const int SIH_REPLACE_CONTENT = 0;
        public const int SIH_INSERT_AT_START = 1;
        public const int SIH_APPEND_AFTER_LAST = 2;

        /// <summary>
        /// Further where values for SetHtml that act on the element itself (replace it, or insert
        /// before or after it) rather than on its content.
        /// </summary>
        public const int SOH_REPLACE = 3;
        public const int SOH_INSERT_BEFORE = 4;
        public const int SOH_INSERT_AFTER = 5;

        /// <summary>
        /// State bits under their short names, as screens write them: SetState(0, STATE_DISABLED).
        /// </summary>
        public const ElementState STATE_CHECKED = ElementState.STATE_CHECKED, STATE_CURRENT = ElementState.STATE_CURRENT,
            STATE_DISABLED = ElementState.STATE_DISABLED, STATE_EXPANDED = ElementState.STATE_EXPANDED,
            STATE_FOCUS = ElementState.STATE_FOCUS, STATE_INCOMPLETE = ElementState.STATE_INCOMPLETE,
            STATE_READONLY = ElementState.STATE_READONLY;

        // No need for this to be public
        HandleRef handle;

        /// <summary>
        /// Win32 call that releases the mouse capture for the calling thread; it is the counterpart
        /// to SetCapture below, which captures through the engine.
        /// </summary>
        [DllImport("user32")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Raw P/Invoke declarations. Tag, attribute and style names are marshalled as narrow LPStr
        /// strings and values as UTF-16 LPWStr. Pointers handed back through out IntPtr parameters
        /// point into engine memory and are copied into managed strings at once by the callers.
        /// </summary>
        public static class HtmlayoutNative
        {
            /// <summary>
            /// Creates a detached element; the new handle comes back through phe and stays zero if
            /// creation fails.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutCreateElement")]
            public static extern int HTMLayoutCreateElement(
                [MarshalAs(UnmanagedType.LPStr)] string tagname,
                [MarshalAs(UnmanagedType.LPWStr)] string textOrNull,
                out IntPtr phe);

            /// <summary>
            /// Use and Unuse are called in pairs by this class: every wrapper that stores a
            /// non-zero handle calls Use once and Unuse once on dispose or replacement.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayout_UseElement")]
            public static extern int HTMLayout_UseElement(HandleRef he);

            [DllImport("htmlayout", EntryPoint = "HTMLayout_UnuseElement")]
            public static extern int HTMLayout_UnuseElement(HandleRef he);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetChildrenCount")]
            public static extern int HTMLayoutGetChildrenCount(
              HandleRef he,
              out int count);

            /// <summary>
            /// Returns the child at position n through phe, or a zero pointer when there is none.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetNthChild")]
            public static extern int HTMLayoutGetNthChild(
              HandleRef he,
              int n,
              out IntPtr phe);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetParentElement")]
            public static extern int HTMLayoutGetParentElement(
              HandleRef he,
              out IntPtr phe);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementIndex")]
            public static extern int HTMLayoutGetElementIndex(
              HandleRef he,
              out int index);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetAttributeCount")]
            public static extern int HTMLayoutGetAttributeCount(
              HandleRef he,
              out int index);

            /// <summary>
            /// Sets val to a zero pointer when the attribute is missing, which AttrExists relies on
            /// to tell a missing attribute from an empty one.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetAttributeByName")]
            public static extern int HTMLayoutGetAttributeByName(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPStr)] string name,
              out IntPtr val);

            /// <summary>
            /// Returns both the name pointer (narrow text) and the value pointer (UTF-16 text) of
            /// the n-th attribute.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetNthAttribute")]
            public static extern int HTMLayoutGetNthAttribute(
              HandleRef he,
              int n,
              out IntPtr name,
              out IntPtr val);

            /// <summary>
            /// A null value is what RemoveAttr passes to drop the attribute.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSetAttributeByName")]
            public static extern int HTMLayoutSetAttributeByName(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPStr)] string name,
              [MarshalAs(UnmanagedType.LPWStr)] string value,
              bool update);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetStyleAttribute")]
            public static extern int HTMLayoutGetStyleAttribute(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPStr)] string name,
              out IntPtr val);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutSetStyleAttribute")]
            public static extern int HTMLayoutSetStyleAttribute(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPStr)] string name,
              [MarshalAs(UnmanagedType.LPWStr)] string val,
              bool bUpdate);

            /// <summary>
            /// Depth 0 scans from this element up through all its ancestors; depth 1 tests only the
            /// element itself, which is how Test works.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSelectParentW")]
            public static extern int HTMLayoutSelectParentW(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPWStr)] string selector,
              int depth,
              out IntPtr found);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementLocation")]
            public static extern int HTMLayoutGetElementLocation(
              HandleRef he,
              out RECT location,
              int areas);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetScrollInfo")]
            public static extern int HTMLayoutGetScrollInfo(
              HandleRef he,
              out POINT scrollPos,
              out RECT viewRect,
              out SIZE contentSize);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementHwnd")]
            public static extern int HTMLayoutGetElementHwnd(
              HandleRef he,
              out IntPtr hwnd,
              bool rootWindow);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutUpdateElement")]
            public static extern int HTMLayoutUpdateElement(HandleRef he, bool remeasure);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutUpdateElementEx")]
            public static extern int HTMLayoutUpdateElementEx(HandleRef he, int flags);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementIntrinsicWidths")]
            public static extern int HTMLayoutGetElementIntrinsicWidths(
              HandleRef he,
              out int minWidth,
              out int maxWidth);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementIntrinsicHeight")]
            public static extern int HTMLayoutGetElementIntrinsicHeight(
              HandleRef he,
              int forWidth,
              out int pHeight);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutScrollToView")]
            public static extern int HTMLayoutScrollToView(HandleRef he, int flags);
            

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementUID")]
            public static extern int HTMLayoutGetElementUID(HandleRef he, out uint uid);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementType")]
            public static extern int HTMLayoutGetElementType(
              HandleRef he,
              out IntPtr type);
            
            /// <summary>
            /// Takes raw UTF-8 bytes and their byte count, not a string, so SetHtml encodes before
            /// calling.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSetElementHtml")]
            public static extern int HTMLayoutSetElementHtml(
              HandleRef he, byte[] html, int htmlLength, int where);

            /// <summary>
            /// length is the number of UTF-16 code units in utf16words.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSetElementInnerText16")]
            public static extern int HTMLayoutSetElementInnerText16(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPWStr)] string utf16words,
              int length,
              bool bUpdate);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementState")]
            public static extern int HTMLayoutGetElementState(
              HandleRef he,
              out uint bits);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutSetElementState")]
            public static extern int HTMLayoutSetElementState(
              HandleRef he,
              uint stateBitsToSet,
              uint stateBitsToClear,
              bool updateView);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutIsElementEnabled")]
            public static extern int HTMLayoutIsElementEnabled(
              HandleRef he,
              out bool enabled);
            
            [DllImport("htmlayout", EntryPoint = "HTMLayoutIsElementVisible")]
            public static extern int HTMLayoutIsElementVisible(
              HandleRef he,
              out bool enabled);
            
            [DllImport("htmlayout", EntryPoint = "HTMLayoutCloneElement")]
            public static extern int HTMLayoutCloneElement(
              HandleRef he,
              out IntPtr phe);
            
            /// <summary>
            /// Dispatches the event synchronously and reports through handled whether a handler
            /// consumed it; PostEvent queues it and reports nothing.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSendEvent")]
            public static extern int HTMLayoutSendEvent(
              HandleRef he,
              uint appEventCode,
              IntPtr heSource,
              uint reason,
              out bool handled);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutPostEvent")]
            public static extern int HTMLayoutPostEvent(
              HandleRef he,
              uint appEventCode,
              IntPtr heSource,
              uint reason);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutMoveElement")]
            public static extern int HTMLayoutMoveElement(
              HandleRef he, int xView, int yView);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutMoveElementEx")]
            public static extern int HTMLayoutMoveElementEx(
              HandleRef he,
              int xView,
              int yView,
              int width,
              int height);
                                    
            /// <summary>
            /// Shows the popup and returns, through pheItem, the element chosen in it; mode packs
            /// placement and animation bits as TrackPopup builds them.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutTrackPopupAt")]
            public static extern int HTMLayoutTrackPopupAt(
              HandleRef hePopup,
              ref POINT posRoot,
              uint mode,
              out IntPtr pheItem);

            //  POPUP is Element with "popup" style attribute.
            [DllImport("htmlayout", EntryPoint = "HTMLayoutShowPopupAt")]
            public static extern int HTMLayoutShowPopupAt(
                HandleRef hePopup,
                ref POINT pos,
                uint mode);
            /// <summary>
            /// Hides a popup that was shown by ShowPopupAt or TrackPopupAt.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutHidePopup")]
            public static extern int HTMLayoutHidePopup(HandleRef he);

            /// <summary>
            /// Comparator for SortElements; Sort adapts a managed Func&lt;Element, Element, int&gt;
            /// to this shape.
            /// </summary>
            public delegate int ElementComparator(IntPtr he1, IntPtr he2, IntPtr param);

            /// <summary>
            /// Sorts the children between firstIndex and lastIndex by calling cb for pairs; param
            /// is passed through to cb.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSortElements")]
            public static extern int HTMLayoutSortElements(
              HandleRef he,
              int firstIndex,
              int lastIndex,
              ElementComparator cb,
              IntPtr param);

            /// <summary>
            /// Reports the control kind behind the element as a number that CtrlType casts to
            /// CtlType.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutControlGetType")]
            public static extern int HTMLayoutControlGetType(
              HandleRef he,
              out uint type);
            

            // The SDK hands a control's value over as a VALUE. Here it travels as UTF-16 JSON text
            // (string, number, true/false, array or map); text handed out stays the engine's.
            [DllImport("htmlayout", EntryPoint = "HTMLayoutControlGetValue")]
            public static extern int HTMLayoutControlGetValue(
              HandleRef he,
              out IntPtr json);

            /// <summary>
            /// Writes a control value given in the same JSON text form the getter above returns.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutControlSetValue")]
            public static extern int HTMLayoutControlSetValue(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPWStr)] string json,
              bool update);

            // Called once a match, in document order; returning true stops the search.
            public delegate bool HTMLayoutElementCallback(IntPtr he, IntPtr param);

            /// <summary>
            /// Runs the selector below he and calls callback for each match.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutSelectElementsW")]
            public static extern int HTMLayoutSelectElementsW(
              HandleRef he,
              [MarshalAs(UnmanagedType.LPWStr)] string selector,
              HTMLayoutElementCallback callback,
              IntPtr param);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementInnerText16")]
            public static extern int HTMLayoutGetElementInnerText16(
              HandleRef he,
              out IntPtr utf16words);

            /// <summary>
            /// Returns UTF-8 bytes, not UTF-16; outer chooses whether the element's own tag is
            /// included.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementHtml")]
            public static extern int HTMLayoutGetElementHtml(
              HandleRef he,
              out IntPtr utf8bytes,
              bool outer);

            /// <summary>
            /// Places he under hparent at the given child index; Append uses Int32.MaxValue, an
            /// index beyond any real child position.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutInsertElement")]
            public static extern int HTMLayoutInsertElement(
              HandleRef he,
              HandleRef hparent,
              int index);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutDetachElement")]
            public static extern int HTMLayoutDetachElement(HandleRef he);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutDeleteElement")]
            public static extern int HTMLayoutDeleteElement(HandleRef he);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutSwapElements")]
            public static extern int HTMLayoutSwapElements(HandleRef he1, HandleRef he2);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutEnqueueMeasure")]
            public static extern int HTMLayoutEnqueueMeasure(
              HandleRef he);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutSetCapture")]
            public static extern int HTMLayoutSetCapture(
              HandleRef he);

            /// <summary>
            /// Window-level lookups taking a window handle instead of an element; the static
            /// RootElement, FocusElement and ElementByUID wrap them.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetRootElement")]
            public static extern int HTMLayoutGetRootElement(IntPtr hwnd, out IntPtr phe);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetFocusElement")]
            public static extern int HTMLayoutGetFocusElement(IntPtr hwnd, out IntPtr phe);

            [DllImport("htmlayout", EntryPoint = "HTMLayoutGetElementByUID")]
            public static extern int HTMLayoutGetElementByUID(IntPtr hwnd, uint uid, out IntPtr phe);

            /// <summary>
            /// Invokes a behavior method on the element; pars is passed by reference so the
            /// behavior can write results back into it.
            /// </summary>
            [DllImport("htmlayout", EntryPoint = "HTMLayoutCallBehaviorMethod")]
            public static extern int HTMLayoutCallBehaviorMethod(HandleRef he, ref METHOD_ID pars);
            // other utility functions

            [DllImport("user32", EntryPoint = "InvalidateRect")]
            public static extern int InvalidateRect(IntPtr hWnd, ref RECT rect, int bErase);

            /// <summary>
            /// Standard Win32 hit test used by IsInside.
            /// </summary>
            [DllImport("user32", EntryPoint = "PtInRect")]
            public static extern bool PtInRect(ref RECT r, ref POINT p);

        }

        // construction/destruction
        // ==================================
        protected Element()
        {
            // Starts with no element so a subclass can attach one later through SetHandle; IsValid
            // is false until then.
            handle = new HandleRef(this, IntPtr.Zero);
        }

        // just wraps HELEMENT into Element class instance, does not touch original.
        public Element(IntPtr h)
        {
            // The HandleRef keeps this wrapper reachable for the length of each native call that
            // receives it.
            handle = new HandleRef(this, h);
            if (h != IntPtr.Zero) HtmlayoutNative.HTMLayout_UseElement(handle);
        }

        // creates new DOM element.
        public Element(string tag, string text = null)
        {
            // This local shadows the field. If creation fails, the field keeps its default
            // HandleRef whose Handle is zero, so IsValid reports false.
            IntPtr handle = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutCreateElement(tag, text, out handle);
            if (handle != IntPtr.Zero)
            {
                this.handle = new HandleRef(this, handle);
                HtmlayoutNative.HTMLayout_UseElement(this.handle);
            }
        }

        /// <summary>
        /// Calls ToString on text, so a null text throws NullReferenceException rather than
        /// creating an element without text.
        /// </summary>
        public Element(string tag, object text) : this(tag, text.ToString())
        {
        }

        /// <summary>
        /// Releases the current handle before storing the new one, so each handle held by this
        /// wrapper gets one Unuse for its one Use; passing zero simply detaches.
        /// </summary>
        protected virtual void SetHandle(IntPtr h)
        {
            if (handle.Handle != IntPtr.Zero)
                HtmlayoutNative.HTMLayout_UnuseElement(handle);
            handle = new HandleRef(this, h);
            if (h != IntPtr.Zero) HtmlayoutNative.HTMLayout_UseElement(handle);
        }

        /// <summary>
        /// Runs on the finalizer thread when Dispose was not called, so wrappers that are never
        /// disposed give their handle back only at collection time.
        /// </summary>
        ~Element()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // SuppressFinalize prevents a second release from the finalizer; Dispose(bool) is also
            // safe to repeat because it zeroes the handle after releasing it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Zeroing the field after Unuse makes later Dispose calls no-ops and makes IsValid
            // return false.
            if(handle.Handle != IntPtr.Zero){
                HtmlayoutNative.HTMLayout_UnuseElement(handle);
                handle = new HandleRef(this, IntPtr.Zero);
            }
        }

        public override int GetHashCode()
        {
            // Hashes the raw handle value, so two wrappers around the same native element get
            // equal hash codes, matching Equals and the equality operators.
            return handle.Handle.ToInt32();
        }

        public override bool Equals(Object a)
        {
            // A null argument counts as equal to an element whose handle is zero, the same rule
            // the == operator applies.
            if(a == null) return !this.IsValid();
            // Identity is the native handle, not the wrapper object: two separate Element
            // instances wrapping the same node are equal.
            return handle.Handle == ((Element)a).handle.Handle;
        }
        
        public static bool operator ==(Element a, Element b)
        {
            // Null and an invalid (zero-handle) element compare equal, so "e == null" is true both
            // for a null reference and for a wrapper around nothing.
            if((Object)a == null){
                if((Object)b == null) return true;
                return !b.IsValid();
            }else if((Object)b == null){
                if((Object)a == null) return true;
                return !a.IsValid();
            }
            return a.handle.Handle == b.handle.Handle;
        }

        public static bool operator !=(Element a, Element b)
        {
            // Exact negation of ==: a null reference differs only from a valid element.
            if((Object)a == null){
                if((Object)b == null) return false;
                return b.IsValid();
            }else if((Object)b == null){
                if((Object)a == null) return false;
                return a.IsValid();
            }
            return a.handle.Handle != b.handle.Handle;
        }

        // is this element handle valid
        public bool IsValid()
        {
            return (handle.Handle != IntPtr.Zero) ? true : false;
        }

        // return handle IntPtr
        public IntPtr Handle()
        {
            return handle.Handle;
        }

        // returns children count
        public int ChildrenCount { get {
            // Stays 0 if the native call does not fill the count.
            int counter = 0;
            HtmlayoutNative.HTMLayoutGetChildrenCount(handle, out counter);
            return counter;
        }}
        
        /// <summary>
        /// Alias of ChildrenCount; Children, Traverse and ToString loops use it.
        /// </summary>
        public int Length { get {
            return ChildrenCount;
        }}

        // returns child by its index
        public Element Child(int index)
        {
            IntPtr child = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetNthChild(handle, index, out child);
            // A zero pointer means the index was out of range; the caller gets null instead of an
            // invalid wrapper.
            if (child == IntPtr.Zero) return null;
            return new Element(child);
        }

        // returns child by its index
        public Element this[int index] { get { return Child(index); } }
        // returns the first element the selector finds, as Q does
        public Element this[string selector] { get { return Q(selector); } }

        // returns IEnumerable interface for children
        public IEnumerable<Element> Children { get {
            // Length is re-read on every pass, so children added or removed while iterating change
            // how far the loop goes.
            for (var i = 0; i < this.Length; i++)
                yield return this.Child(i);
        }}

        public Element Parent { get {
            IntPtr parent = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out parent);
            // Null for the root element or for an element that is not attached to a parent.
            if (parent == IntPtr.Zero) return null;
            return new Element(parent);
        }}        

        public int Index { get {
            int index;
            HtmlayoutNative.HTMLayoutGetElementIndex(handle, out index);
            return index;
        }}

        public int AttrCount { get {
            int count = 0;
            HtmlayoutNative.HTMLayoutGetAttributeCount(handle, out count);
            return count;
        }}

        /// <summary>
        /// Returns null when the attribute is missing, since PtrToStringUni yields null for a zero
        /// pointer, and the text otherwise, possibly empty.
        /// </summary>
        public string Attr(string name)
        {
            IntPtr val = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out val);
            return Marshal.PtrToStringUni(val);
        }

        /// <summary>
        /// Returns the value of the attribute at the given position; AttrName gives the matching
        /// name.
        /// </summary>
        public string Attr(int index)
        {
            IntPtr name = IntPtr.Zero;
            IntPtr value = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetNthAttribute(handle, index, out name, out value);
            return Marshal.PtrToStringUni(value);
        }

        public bool AttrExists(string name)
        {
            IntPtr val = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out val);
            return val != IntPtr.Zero;
        }

        /// <summary>
        /// The default value "" sets the attribute with an empty value, which keeps it present for
        /// AttrExists.
        /// </summary>
        public Element SetAttr(string name, string val = "", bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetAttributeByName(handle, name, val, update);
            return this;
        }

        /// <summary>
        /// Booleans are stored as the words "true" and "false", not as 1 or 0.
        /// </summary>
        public Element SetAttr(string name, bool val, bool update = true)
        {
            return SetAttr(name, val ? "true" : "false", update);
        }

        public Element SetAttr(string name, object val, bool update = true)
        {
            // A null object is passed through as null, which reaches the same native call
            // RemoveAttr makes.
            return SetAttr(name, val == null ? null : val.ToString(), update);
        }

        public Element RemoveAttr(string name, bool update=true)
        {
            HtmlayoutNative.HTMLayoutSetAttributeByName(handle, name, null, update);
            return this;
        }

        public string AttrName(int index)
        {
            IntPtr name = IntPtr.Zero;
            IntPtr value = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetNthAttribute(handle, index, out name, out value);
            // Names come back as narrow text, so they are read as ANSI, unlike values.
            return Marshal.PtrToStringAnsi(name);
        }

        /// <summary>
        /// Only a missing or empty attribute yields defVal; other text is handed to int.Parse, e.g.
        /// "12" gives 12, while "abc" or "3.5" throw FormatException.
        /// </summary>
        public int AttrInt(string name, int defVal = 0)
        {
            IntPtr val = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out val);
            string str = Marshal.PtrToStringUni(val);
            if (string.IsNullOrEmpty(str)) return defVal;
            return int.Parse(str);
        }

        /// <summary>
        /// Same parsing rules as the by-name overload, applied to the attribute at the given
        /// position.
        /// </summary>
        public int AttrInt(int index, int defVal = 0)
        {
            IntPtr name = IntPtr.Zero;
            IntPtr value = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetNthAttribute(handle, index, out name, out value);
            string str = Marshal.PtrToStringUni(value);
            if (string.IsNullOrEmpty(str)) return defVal;
            return int.Parse(str);
        }

        /// <summary>
        /// Same as AttrInt but parsed as long, for values above Int32.MaxValue.
        /// </summary>
        public long AttrLong(string name, long defVal = 0)
        {
            IntPtr val = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetAttributeByName(handle, name, out val);
            string str = Marshal.PtrToStringUni(val);
            if (string.IsNullOrEmpty(str)) return defVal;
            return long.Parse(str);
        }

        /// <summary>
        /// Reads the rec_id attribute, giving 0 when it is absent.
        /// </summary>
        public int RecId()
        {
            return AttrInt("rec_id");
        }

        public long LongRecId()
        {
            return AttrLong("rec_id");
        }

        public string StyleAttr(string name)
        {
            IntPtr val = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetStyleAttribute(handle, name, out val);
            return Marshal.PtrToStringUni(val);
        }

        /// <summary>
        /// Mirrors the change into the style attribute first (only for elements marked show_style),
        /// then sets the runtime style value.
        /// </summary>
        public virtual Element SetStyleAttr(string name, string val, bool update = true)
        {
            SetStyle(name, val, update);
            HtmlayoutNative.HTMLayoutSetStyleAttribute(handle, name, val, update);
            return this;
        }

        /// <summary>
        /// Acts only when val is non-null and the element carries a non-empty show_style attribute.
        /// It appends "name: val; " to the style attribute without removing an earlier entry for
        /// the same name: "color: red; " plus width 10px becomes "color: red; width: 10px; ".
        /// </summary>
        public void SetStyle(string name, object val, bool update = true)
        {
            if (val == null || (string.IsNullOrEmpty(Attr("show_style")))) return;
            var style = Attr("style");
            style = string.IsNullOrEmpty(style) ? string.Empty : style;
            SetAttr("style", style + name + ": " + val + "; ", update);
        }

        /// <summary>
        /// Object overload of the string version above; null is passed to the native call as null,
        /// and ToString is used otherwise.
        /// </summary>
        public virtual Element SetStyleAttr(string name, object val, bool update = true)
        {
            SetStyle(name, val, update);
            HtmlayoutNative.HTMLayoutSetStyleAttribute(handle, name, val == null ? null : val.ToString(), update);
            return this;
        }

        /// <summary>
        /// With depth 0 the search starts at this element itself, so an element matching the
        /// selector returns a wrapper of itself.
        /// </summary>
        public Element SelectParent(string selector, int depth = 0)
        {
            IntPtr el = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutSelectParentW(handle, selector, depth, out el);
            if (el == IntPtr.Zero)
                return null;
            return new Element(el);
        }

        /// <summary>
        /// Differs from SelectParent by starting at the parent, so this element itself is never
        /// returned; an element without a parent gives null.
        /// </summary>
        public Element P(string selector, int depth = 0)
        {
            IntPtr parentHandle = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out parentHandle);
            if (parentHandle == IntPtr.Zero) return null;
            IntPtr el = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutSelectParentW(new HandleRef(this, parentHandle), selector, depth, out el);
            if (el == IntPtr.Zero)
                return null;
            return new Element(el);
        }
        
        public RECT GetLocation(ElementAreas area)
        {
            RECT location;
            HtmlayoutNative.HTMLayoutGetElementLocation(handle, out location, (int)area);
            return location;
        }

        public void GetScrollInfo(out POINT scrollPos, out RECT viewRect, out SIZE contentSize)
        {
            HtmlayoutNative.HTMLayoutGetScrollInfo(handle, out scrollPos, out viewRect, out contentSize);
        }

        /// <summary>
        /// Marks the element's border box for repaint in its own window (not the root window); the
        /// 0 passed as bErase asks Windows not to erase the background first.
        /// </summary>
        public Element Refresh()
        {
            RECT pos;
            HtmlayoutNative.HTMLayoutGetElementLocation(handle, out pos, (int)ElementAreas.BORDER_BOX);
            IntPtr hwnd = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetElementHwnd(handle, out hwnd, false);
            HtmlayoutNative.InvalidateRect(hwnd, ref pos, 0);
            return this;
        }

        public Element Update(bool remeasure = true)
        {
            HtmlayoutNative.HTMLayoutUpdateElement(handle, remeasure);
            return this;
        }

        public Element Update(UpdateElementFlags flags)
        {
            HtmlayoutNative.HTMLayoutUpdateElementEx(handle, (int)flags);
            return this;
        }

        /// <summary>
        /// Follows parent links until none is left and keeps the last non-zero one. An element with
        /// no parent, including the root itself, therefore gets null rather than itself.
        /// </summary>
        public Element Root()
        {
            IntPtr result = IntPtr.Zero;
            IntPtr parent = handle.Handle;
            do
            {
                HtmlayoutNative.HTMLayoutGetParentElement(new HandleRef(this, parent), out parent);
                if (parent != IntPtr.Zero)
                    result = parent;
            } while (parent != IntPtr.Zero);
            if (result == IntPtr.Zero) return null;
            return new Element(result);
        }

        /// <summary>
        /// Asks for both widths and returns only the minimum; MaxIntrinsicWidth makes the same call
        /// and returns the other.
        /// </summary>
        public int MinIntrinsicWidth()
        {
            int minWidth = 0, maxWidth = 0;
            HtmlayoutNative.HTMLayoutGetElementIntrinsicWidths(handle, out minWidth, out maxWidth);
            return minWidth;
        }

        public int MaxIntrinsicWidth()
        {
            int minWidth = 0, maxWidth = 0;
            HtmlayoutNative.HTMLayoutGetElementIntrinsicWidths(handle, out minWidth, out maxWidth);
            return maxWidth;
        }

        /// <summary>
        /// Height the element's content needs when laid out at the given width.
        /// </summary>
        public Int32 IntrinsicHeight(Int32 width)
        {
            Int32 pHeight = 0;
            HtmlayoutNative.HTMLayoutGetElementIntrinsicHeight(handle, width, out pHeight);
            return pHeight;
        }

        /// <summary>
        /// Tests the point against the border box in root-relative coordinates, so x and y must be
        /// in the same coordinate space.
        /// </summary>
        public bool IsInside(int x, int y)
        {
            RECT r;
            HtmlayoutNative.HTMLayoutGetElementLocation(handle, out r, (int)ElementAreas.ROOT_RELATIVE | (int)ElementAreas.BORDER_BOX);
            POINT p = new POINT(x, y);
            return HtmlayoutNative.PtInRect(ref r, ref p);
        }

        public Element ScrollToView(bool toTop = false, bool smooth = false)
        {
            // Flags: bit 0x1 asks to align to the top, 0x10 asks for smooth scrolling; both
            // together give 0x11.
            HtmlayoutNative.HTMLayoutScrollToView(handle, ((toTop ? 1 : 0) | (smooth ? 0x10 : 0)));
            return this;
        }

        public string TagName { get {
            IntPtr p = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetElementType(handle, out p);
            // Tag names come back as narrow text and are read as ANSI.
            return Marshal.PtrToStringAnsi(p);
        }}

        /// <summary>
        /// By default returns the root window that hosts the element; pass false for the nearest
        /// window.
        /// </summary>
        public IntPtr Hwnd(bool root = true)
        {
            IntPtr h = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetElementHwnd(handle, out h, root);
            return h;
        }

        public UInt32 UID { get {
            UInt32 uid = 0;
            HtmlayoutNative.HTMLayoutGetElementUID(handle, out uid);
            return uid;
        }}
        
        // Encoding is converted automatically
        public Element SetText(string text, bool update=true)
        {
            // Passes text.Length as the UTF-16 unit count, so a null text throws
            // NullReferenceException before reaching the native call.
            HtmlayoutNative.HTMLayoutSetElementInnerText16(handle, text, text.Length, update);
            return this;
        }

        public Element SetText(object text, bool update = true)
        {
            return SetText(text.ToString(), update);
        }

        /// <summary>
        /// DebuggerBrowsable.Never keeps debugger windows from evaluating this property, which
        /// would otherwise make a native call on every evaluation.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string Text
        {
            get
            {
                return GetText();
            }
            set
            {
                SetText(value);
            }
        }

        public Element SetHtml(string html, int place = SIH_REPLACE_CONTENT)
        {            
            // The native call takes UTF-8 bytes with a byte count, which can exceed the character
            // count: "é" is one char but two bytes.
            byte[] orig = Encoding.UTF8.GetBytes(html);            
            HtmlayoutNative.HTMLayoutSetElementHtml(handle, orig, orig.Length, place);
            return this;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string Html {
            get
            {
                return this.GetHtml(true);
            }
            set
            {
                // default(int) is 0, i.e. SIH_REPLACE_CONTENT, so assigning Html replaces the
                // element's content.
                this.SetHtml(value, default(int));
            }
        }

        /// <summary>
        /// Builds only the opening tag with its attributes, e.g. &lt;div id="a" class="b"&gt;;
        /// attribute values are inserted as they are, without escaping.
        /// </summary>
        public override string ToString()
        {            
            StringBuilder res = new StringBuilder();
            res.Append("<");
            res.Append(this.TagName);            
            IntPtr namePtr;
            IntPtr valuePtr;
            for (Int32 i = 0; i < this.AttrCount; ++i)
            {
                res.Append(" ");
                HtmlayoutNative.HTMLayoutGetNthAttribute(handle, i, out namePtr, out valuePtr);                
                res.Append(Marshal.PtrToStringAnsi(namePtr));
                res.Append("=\"");
                res.Append(Marshal.PtrToStringUni(valuePtr));
                res.Append("\"");
            }            
            res.Append(">");
            return res.ToString();
        }        

        /// <summary>
        /// Setting inner text to an empty string of length 0 removes all content, child elements
        /// included.
        /// </summary>
        public Element Clear(bool update = true)
        {
            HtmlayoutNative.HTMLayoutSetElementInnerText16(handle, string.Empty, 0, update);
            return this;
        }

        public Element Q(string selector)
        {
            IntPtr found = InternalFindFirst(selector);
            if (found == IntPtr.Zero) return null;
            return new Element(found);
        }

        /// <summary>
        /// The selector is a composite format string: Q("[qp={0}]", "name") searches "[qp=name]",
        /// and literal braces must be doubled.
        /// </summary>
        public Element Q(string selector, params object[] ps)
        {
            selector = string.Format(selector, ps);
            return Q(selector);
        }

        public Element FindFirst(string selector)
        {
            return Q(selector);
        }

        /// <summary>
        /// Runs the same search as Q but returns only whether a match exists, without creating a
        /// wrapper.
        /// </summary>
        public bool Exists(string selector)
        {
            IntPtr found = InternalFindFirst(selector);
            if (found == IntPtr.Zero) return false;
            return true;
        }

        public List<Element> FindAll(string selector)
        {
            return A(selector);
        }

        public List<Element> A(string selector)
        {
            List<Element> res = new List<Element>();
            // Returning false from the callback keeps the search going, so every match below this
            // element is collected in document order.
            InternalFindAll(selector, (e) => { res.Add(new Element(e)); return false; });
            return res;
        }

        public void ForEach(Func<Element, bool> cb, string selector)
        {
            // The callback's return value goes straight to the native search: returning true stops
            // at the current match.
            InternalFindAll(selector, (e) => { return cb(new Element(e)); });
        }

        /// <summary>
        /// Hands raw pointers to cb without wrapping them, so no Use or Unuse happens for them;
        /// cb's return value stops the search when true.
        /// </summary>
        public void RawForEach(Func<IntPtr, bool> cb, string selector)
        {
            InternalFindAll(selector, e => cb(e));
        }

        public void ForEach(Action<Element> cb, string selector)
        {
            // Visits every match; the Action cannot stop the search.
            InternalFindAll(selector, (e) => { cb(new Element(e)); return false; });
        }

        /// <summary>
        /// Pre-order, depth-first recursion: this element first, then each child subtree in index
        /// order.
        /// </summary>
        public void Traverse(Action<Element> cb)
        {
            cb(this);
            for (var i = 0; i < this.Length; i++)
                this.Child(i).Traverse(cb);
        }

        public Element Prev()
        {
            int index = 0;
            HtmlayoutNative.HTMLayoutGetElementIndex(handle, out index);
            // Index 0 means there is no previous sibling.
            if (index == 0) return null;
            IntPtr parent = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out parent);
            if (parent == IntPtr.Zero) return null;
            IntPtr prev = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetNthChild(new HandleRef(null, parent), index - 1, out prev);
            if (prev == IntPtr.Zero) return null;
            return new Element(prev);
        }

        public Element Next()
        {
            int index = 0;
            HtmlayoutNative.HTMLayoutGetElementIndex(handle, out index);
            IntPtr parent = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetParentElement(handle, out parent);
            if (parent == IntPtr.Zero) return null;
            HandleRef parrentRef = new HandleRef(this, parent);
            int count = 0;
            HtmlayoutNative.HTMLayoutGetChildrenCount(parrentRef, out count);
            // The last child has index count - 1, so with 3 children an element at index 2 gets
            // null.
            if (index >= count - 1) return null;
            IntPtr next = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutGetNthChild(parrentRef, index + 1, out next);
            if (next == IntPtr.Zero) return null;
            return new Element(next);
        }

        public bool Test(string selector)
        {
            IntPtr res = IntPtr.Zero;
            // Depth 1 tests only this element, so the result is whether it matches the selector.
            HtmlayoutNative.HTMLayoutSelectParentW(handle, selector, 1, out res);
            return res != IntPtr.Zero;
        }

        public ElementState GetState()
        {
            UInt32 bits = 0;
            HtmlayoutNative.HTMLayoutGetElementState(handle, out bits);
            return (ElementState)bits;
        }

        /// <summary>
        /// True when any of the given bits is set: asking for CHECKED|FOCUS while only FOCUS is set
        /// returns true.
        /// </summary>
        public bool GetState(ElementState bits)
        {
            UInt32 res = 0;
            HtmlayoutNative.HTMLayoutGetElementState(handle, out res);
            return (res & (UInt32)bits) != 0;
        }

        public Element SetState(ElementState stateBitsToSet, ElementState stateBitsToClear = 0, bool updateView = true)
        {
            HtmlayoutNative.HTMLayoutSetElementState(handle, (uint)stateBitsToSet, (uint)stateBitsToClear, updateView);
            return this;
        }

        /// <summary>
        /// setOrClear true sets bits and clears nothing; false clears bits and sets nothing.
        /// </summary>
        public Element ChangeState(bool setOrClear, ElementState bits, bool updateView = true)
        {
            HtmlayoutNative.HTMLayoutSetElementState(handle, (uint)(setOrClear ? bits : 0), (uint)(setOrClear ? 0 : bits), updateView);
            return this;
        }

        public bool IsEnabled()
        {
            bool enabled = false;
            HtmlayoutNative.HTMLayoutIsElementEnabled(handle, out enabled);
            return enabled;
        }

        public bool IsVisible()
        {
            bool visible = false;
            HtmlayoutNative.HTMLayoutIsElementVisible(handle, out visible);
            return visible;
        }

        public Element Clone()
        {
            IntPtr cloned = IntPtr.Zero;
            HtmlayoutNative.HTMLayoutCloneElement(handle, out cloned);
            // Unlike the finders, returns a wrapper even when cloning fails; check IsValid on the
            // result.
            return new Element(cloned);
        }

        public Element Append(Element child, bool update = true)
        {
            // Int32.MaxValue is used as the index, which lies past any real child position.
            return Insert(child, Int32.MaxValue, update);
        }

        public Element AppendTo(Element parent, bool update = true)
        {
            // Same insertion as Append but seen from the child, returning the child for chaining.
            parent.Insert(this, Int32.MaxValue, update);
            return this;
        }

        public Element AppendToIndex(Element parent, int index, bool update = true)
        {
            parent.Insert(this, index, update);
            return this;
        }        

        public bool SendEvent(BehaviorEvents appEventCode, IntPtr heSource = default(IntPtr), uint reason = 0)
        {
            bool handled = false;
            // When no source is given, the element itself is reported as the event source; the
            // result is the native handled flag.
            HtmlayoutNative.HTMLayoutSendEvent(handle, (uint)appEventCode, heSource == IntPtr.Zero ? handle.Handle : heSource, reason, out handled);
            return handled;
        }

        public void PostEvent(BehaviorEvents appEventCode, IntPtr heSource = default(IntPtr), uint reason = 0)
        {
            HtmlayoutNative.HTMLayoutPostEvent(handle, (uint)appEventCode, heSource == IntPtr.Zero ? handle.Handle : heSource, reason);
        }

        public Element Move(int x, int y, int w = -1, int h = -1)
        {
            // A negative width selects the move-only call; otherwise width and height go to the Ex
            // call, so passing only w sends h as -1.
            if (w < 0)
            {
                HtmlayoutNative.HTMLayoutMoveElement(handle, x, y);
            }
            else
            {
                HtmlayoutNative.HTMLayoutMoveElementEx(handle, x, y, w, h);
            }
            return this;
        }

        public Element TrackPopup(int x, int y, int placement, bool animate = true)
        {
            IntPtr p = IntPtr.Zero;
            POINT pos = new POINT(x, y);
            // Mode packs placement into the high 16 bits and animation into bit 0: placement 2
            // with animation gives 0x20001. The returned wrapper may be invalid if nothing was
            // chosen.
            HtmlayoutNative.HTMLayoutTrackPopupAt(handle, ref pos, (uint)((placement << 16) | (animate ? 1 : 0)), out p);
            return new Element(p);
        }

        public void ShowPopup(int x, int y, int placement, bool animate = true)
        {
            POINT pos = new POINT(x, y);
            HtmlayoutNative.HTMLayoutShowPopupAt(handle, ref pos, (uint)((placement << 16) | (animate ? 1 : 0)));
        }

        public void ShowPopup(int x, int y, bool animate = false)
        {
            POINT pos = new POINT(x, y);
            // Sends only the animation bit, with no placement bits; unlike the other overload,
            // animation is off by default.
            HtmlayoutNative.HTMLayoutShowPopupAt(handle, ref pos, (uint)(animate ? 1 : 0));
        }

        public void HidePopup()
        {
            HtmlayoutNative.HTMLayoutHidePopup(handle);
        }

        public object Expando
        {
            get
            {
                return GetExpando();
            }
            set
            {
                SetExpando(value);
            }
        }

        public void Sort(Func<Element, Element, int> cmp, int start = 0, int end = -1)
        {
            // Each comparison wraps both handles in new Element objects. end defaults to -1 and is
            // passed to the native sort unchanged.
            HtmlayoutNative.HTMLayoutSortElements(handle, start, end, new HtmlayoutNative.ElementComparator(
                (hx1, hx2, param) => cmp(new Element(hx1), new Element(hx2))
                ), IntPtr.Zero);
        }

        public CtlType CtrlType()
        {
            uint type = 0;
            HtmlayoutNative.HTMLayoutControlGetType(handle, out type);
            // Casts the native control type number straight to CtlType; no range check is made.
            return (CtlType)type;            
        }

        public Object Value
        {
            get { return GetValue(); }
            set { SetValue(value); }
        }

        public String StringValue
        {
            get
            {
                // Conversion rules: strings as they are, an Int32[] such as {1, 2} as "1,2",
                // booleans as "1" or "0", null as an empty string, anything else through ToString.
                Object val = GetValue();
                if (val is String) return (String)val;
                if (val is Int32) return val.ToString();
                if (val is Int32[]) return String.Join(",", (Int32[])(val));
                if (val is Boolean) return ((Boolean)val) ? "1" : "0";
                if (val == null) return string.Empty;
                return val.ToString();
            }
        }

        public Int32 IntegerValue
        {
            get
            {
                Object oVal = GetValue();
                // A null value gives 0; other values go through the ToInteger conversion from
                // CommonUtil.
                return oVal == null ? 0 : oVal.ToInteger();
            }
        }

        public Boolean BoolValue
        {
            get
            {
                Object oVal = GetValue();
                // A null value gives false; other values go through ToBool.
                return oVal == null ? false : oVal.ToBool();
            }
        }

        public Decimal DecimalValue
        {
            get
            {
                Object oVal = GetValue();
                // A null value gives 0; other values go through ToDecimal.
                return oVal == null ? 0 : oVal.ToDecimal();
            }
        }

        public DateTime? DateValue { get {
            DateTime dt;
            // Parses the string form with the current culture; text that is not a date, including
            // the empty string for a null value, gives null.
            if (!DateTime.TryParse(this.StringValue, out dt))
                return null;
            return dt;
        }}

        public void Call(ref METHOD_ID pars)
        {
            HtmlayoutNative.HTMLayoutCallBehaviorMethod(handle, ref pars);
        }

        /// <summary>
        /// Empty here; webExc calls it last, after clearing conditions, so subclasses put their
        /// action in an override.
        /// </summary>
        public virtual void webExcMethod(Dictionary<string, object> param = null)
        {
        }

        public void clearConditions()
        {
            // Query fields are found via the .clear_search element: its enclosing .flat_bar is the
            // bar whose fields get reset. Either one missing means nothing is done.
            var clearSearch = Q(".clear_search");
            if (clearSearch == null) return;
            var queryBar = clearSearch.SelectParent(".flat_bar");
            if (queryBar == null) return;
            // Fields marked with keep_qp are left untouched.
            var qpFields = queryBar.FindAll("[qp]:not([keep_qp])");
            foreach (var cur in qpFields)
            {
                var val = string.Empty;
                var defVal = cur.Attr("defval");
                // A field's defval attribute, when present, becomes its reset value; otherwise it
                // is reset to an empty string.
                if (defVal != null) val = defVal;
                cur.SetValue(val);
                cur.RemoveAttr("not_empty");
            }
            var moreSearch = queryBar.FindFirst(".more_search");
            if (moreSearch != null)
            {
                // Removing hq from the .more_search element is part of resetting the bar.
                moreSearch.RemoveAttr("hq");
            }
        }

        public void webExc(Dictionary<string, object> param = null, bool clearCondition = true)
        {
            if (clearCondition)
                clearConditions();

            // The flag is written into the caller's dictionary, so the caller sees
            // is_dashboard_jump after the call. A null param skips this and is passed on as null.
            if (param != null)
                param["is_dashboard_jump"] = true;

            webExcMethod(param);
        }

        public void fillParams(Dictionary<string, object> param = null)
        {
            if (param == null) return;

            foreach (var rec in param)
            {
                var key = rec.Key;

                // Each key is placed unquoted in an attribute selector, so keys must be valid
                // selector text. Only the first field with that qp value is filled.
                var ele = Q(string.Format("[qp={0}]", key));
                if (ele == null)
                    continue;
                ele.SetValue(rec.Value);
            }
        }

        public void DelayMeasure()
        {
            // Queues the element for measuring later instead of measuring it now.
            HtmlayoutNative.HTMLayoutEnqueueMeasure(handle);
        }

        /// <summary>
        /// Mouse capture is set through the engine; the static ReleaseCapture above releases it.
        /// </summary>
        public void SetCapture()
        {
            HtmlayoutNative.HTMLayoutSetCapture(handle);
        }

        public static Element RootElement(IntPtr hwnd)
        {
            IntPtr p;
            HtmlayoutNative.HTMLayoutGetRootElement(hwnd, out p);
            // Null when the window has no HTMLayout document loaded or the call fails, rather than
            // an invalid wrapper.
            if (p == IntPtr.Zero) return null;
            return new Element(p);
        }

        public static Element FocusElement(IntPtr hwnd)
        {
            IntPtr p;
            HtmlayoutNative.HTMLayoutGetFocusElement(hwnd, out p);
            if (p == IntPtr.Zero) return null;
            return new Element(p);
        }

        public static Element ElementByUID(IntPtr hwnd, UInt32 uid)
        {
            IntPtr p;
            // Looks up an element by the number that the UID property returns for it, within the
            // given window; null if no element has it.
            HtmlayoutNative.HTMLayoutGetElementByUID(hwnd, uid, out p);
            if (p == IntPtr.Zero) return null;
            return new Element(p);
        }
    }
}
