/*
 * Window is the base for windows whose behaviour lives in native code, reached through internal
 * calls. CreateInstance resolves a class name to a type, constructs it, and turns every method
 * marked with EventAttribute into a native callback. It then stores the init arguments and the
 * native instance pointer, and finally calls OnPreLoad. Once a handle is assigned, SetHandle fills
 * fields marked with bind attributes. The rest wraps native dialogs, timers, exports and
 * child-window creation, plus ShowException, which turns thrown or returned values into alerts.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using System.ComponentModel;
namespace Htmlayout {
	/// <summary>
	/// Subclasses customise behaviour by overriding the virtual hooks and by marking methods with
	/// EventAttribute and fields with bind attributes.
	/// </summary>
	public class Window : Element {
		/// <summary>
		/// Dialog result codes; EndDialog defaults to IDOK.
		/// </summary>
		public const int IDOK = 1;
		public const int IDCANCEL = 2;
		public const int IDABORT = 3;
		public const int IDRETRY = 4;
		public const int IDIGNORE = 5;
		public const int IDYES = 6;
		public const int IDNO = 7;
		/// <summary>
		/// Window show modes passed to ShowWindow, which defaults to SW_SHOW. Several names share a
		/// value: SW_NORMAL equals SW_SHOWNORMAL, SW_MAXIMIZE equals SW_SHOWMAXIMIZED, and SW_MAX
		/// equals SW_FORCEMINIMIZE.
		/// </summary>
		public const int SW_HIDE = 0;
		public const int SW_SHOWNORMAL = 1;
		public const int SW_NORMAL = 1;
		public const int SW_SHOWMINIMIZED = 2;
		public const int SW_SHOWMAXIMIZED = 3;
		public const int SW_MAXIMIZE = 3;
		public const int SW_SHOWNOACTIVATE = 4;
		public const int SW_SHOW = 5;
		public const int SW_MINIMIZE = 6;
		public const int SW_SHOWMINNOACTIVE = 7;
		public const int SW_SHOWNA = 8;
		public const int SW_RESTORE = 9;
		public const int SW_SHOWDEFAULT = 10;
		public const int SW_FORCEMINIMIZE = 11;
		public const int SW_MAX = 11;
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern void Queue (Action cb);
		/// <summary>
		/// Native instance pointer, assigned in CreateInstance and passed to InternalContainer,
		/// InternalAxCtrl, the instance DoModal and the instance MakeWindow. It is IntPtr.Zero
		/// until assigned and again after Dispose.
		/// </summary>
		private IntPtr instRef;
		/// <summary>
		/// Set from the ps argument of CreateInstance; InternalGetArgs serialises it to JSON.
		/// </summary>
		protected object initArgs;
		public const string STOP_CODE = "stop_code_excute";
		/// <summary>
		/// Only clears the stored pointer; no native call is made with it here. After disposal,
		/// Container and AxCtrl pass a zero pointer.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if(instRef != IntPtr.Zero) {
				instRef = IntPtr.Zero;
			}
			base.Dispose (disposing);
		}
		/// <summary>
		/// Called as the last step of CreateInstance, after initArgs and instRef are set, so an
		/// override can read both.
		/// </summary>
		protected virtual void OnPreLoad()
		{
		}
		protected virtual void OnLoad()
		{
		}
		protected virtual void OnUnload()
		{
		}
		/// <summary>
		/// Called by InternalGetArgs just before initArgs is serialised, so an override can update
		/// initArgs first.
		/// </summary>
		protected virtual void OnGetArgs()
		{
		}
		protected virtual bool OnWindowClosing()
		{
			return true;
		}
		/// <summary>
		/// The default returns null and leaves handled unchanged.
		/// </summary>
		protected virtual object OnScriptCall (string name, object[] ps, ref bool handled)
		{
			return null;
		}
		/// <summary>
		/// A null result makes InternalGetExternal return IntPtr.Zero.
		/// </summary>
		protected virtual object GetExternal()
		{
			return null;
		}
		protected virtual bool PreTranslateMessage (uint message, IntPtr wParam, IntPtr lParam)
		{
			return false;
		}
		/// <summary>
		/// Binding runs only after base.SetHandle has stored the new handle.
		/// Attribute.GetCustomAttribute throws AmbiguousMatchException if a field carries more than
		/// one BaseBindAttribute.
		/// </summary>
		protected override void SetHandle(IntPtr h)
		{
			base.SetHandle(h);
			var type = GetType();
			// DeclaredOnly limits the scan to fields declared on the runtime type itself. Fields
			// declared in intermediate base classes are not bound here.
			foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
				var attr = (BaseBindAttribute)Attribute.GetCustomAttribute(field,typeof(BaseBindAttribute));
				if (attr != null) {
					if (attr is BindAttribute) {
						// For BindAttribute, the result of Q on the selector is stored in the
						// field. Every other BaseBindAttribute subtype goes to bindFieldHandle.
						var value = Q(((BindAttribute)attr).Selector);
						field.SetValue(this,value);
					} else {
						bindFieldHandle(field,attr);
					}
				}
			}
		}
		/// <summary>
		/// Hook for bind attributes that are not BindAttribute; the default ignores them.
		/// </summary>
		protected virtual void bindFieldHandle(FieldInfo f, BaseBindAttribute attr)
		{

		}

		/// <summary>
		/// A static list shared by every window and searched by FindWindowClass in insertion order.
		/// Registering the same assembly twice adds it twice, which only repeats the search.
		/// </summary>
		static List<Assembly> externalAssemblies = new List<Assembly>();
		public static void RegisterAssembly(Assembly ass)
		{
			externalAssemblies.Add(ass);
		}

		/// <summary>
		/// A zero result from the native side becomes null; otherwise the pointer is wrapped in a
		/// new Element.
		/// </summary>
		public Element Container()
		{
			IntPtr ret = InternalContainer(instRef);
			if(ret == IntPtr.Zero)
				return null;
			return new Element(ret);
		}

		/// <summary>
		/// The pointer is wrapped first and released afterwards. Releasing before wrapping would
		/// drop the reference before the wrapper is built from it.
		/// </summary>
		public object AxCtrl(string selector)
		{
			IntPtr disp = InternalAxCtrl(instRef,selector);
			if(disp == IntPtr.Zero) {
				return null;
			}
			var obj = new DynamicScriptObject(disp);
			Marshal.Release(disp);
			return obj;
		}

		/// <summary>
		/// Checks run top to bottom and the first match wins. OverflowException and FormatException
		/// are tested before the general Exception branch, so they get their fixed messages rather
		/// than a stack trace. Returns true when an alert was shown. It returns false for
		/// IgnoreException, null, a true bool, or any unmatched value.
		/// </summary>
		public bool ShowException(object ex) {
			if(ex is DbException) {
				Alert(((DbException)ex).ToString(null),true);
				return true;
			}
			if (ex is PrintException || ex is AlertException) {
				// Unlike DbException, which is shown through ToString(null) without logging, these
				// two are logged and then only their Message is shown.
				LocalLog.ErrorLog(((Exception)ex).Message);
				Alert(((Exception)ex).Message,true);
				return true;
			}
			// The value under "error" is cast to string, so a non-string value throws
			// InvalidCastException. This branch shows a non-warning alert and writes no log.
			if (ex is IDictionary<string,object> && ((IDictionary<string,object>)ex).ContainsKey("error")) {
				Alert((string)((IDictionary<string,object>)ex)["error"],false);
				return true;
			}
			if (ex is FormatException) {
				Alert("数据格式有误",true);
				return true;
			}
			// Tested before the general Exception branch, so it stays silent even if
			// IgnoreException derives from Exception.
			if (ex is IgnoreException) {
				return false;
			}
			if (ex is OverflowException) {
				Alert("数据超限",true);
				return true;
			}
			// Any remaining exception is logged and shown in full through ToString, stack trace
			// included.
			if (ex is Exception) {
				LocalLog.ErrorLog(ex.ToString());
				Alert(ex.ToString(), true);
				return true;
			}
			// Only a boxed false is reported; a boxed true falls through to false.
			if (ex is bool && (!((bool)ex))) {
				Alert("操作失败", true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Validate(true) binds here, because a bool cannot convert to the string selector of the
		/// extern overload; this forwards with a null selector.
		/// </summary>
		public bool Validate(bool skipHidden)
		{
			return Validate(null,skipHidden);
		}

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern void Alert (string message,bool warning = false,string title = "云帆ERP旗舰版");

		/// <summary>
		/// Alert("msg", "title") binds here rather than to the extern, because the second argument
		/// is not a bool; it shows a non-warning alert.
		/// </summary>
		public void Alert (string message,string title)
		{
			Alert(message,false,title);
		}

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool Confirm (string message,string title = "云帆ERP旗舰版");

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern int ConfirmTriBtn(string message, string title = "云帆ERP旗舰版", string yesTitle = "是", string noTitle = "否", string cancelTitle = "取消");

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool ConfirmTwoBtn(string message, string title = "云帆ERP旗舰版",string yesTitle = "是",string noTitle = "否");

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern void SetTitle (string title);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern int SetTimeout (Action cb,int nMillsec,bool bCheckProtect = false);

		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern int SetInterval (Action cb,int nMillsec);

		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern void ClearTimer (int nTimerId);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool EnableRawInput(Action<IntPtr,char> rawInputCallback,Action<IntPtr,string> deviceChangeCallback = null);

		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern bool DisableRawInput();
	
		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern string GetRawInputDeviceName(IntPtr device);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool SetClipboardViewer(Action<string> clipboardCallback);

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern void EndDialog(int code = IDOK);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool ExportListView (string selector,bool fromUI = false);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool ExportBySQL(string sql,bool selectField = false,object p0 = null,object p1= null,object p2 = null,object p3= null);
	
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool ExportSheetBySQL(string orderSql,string detailSql,string templatePath,object p0 = null);
	
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool ExportByImportCode(string code);
	
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool Validate(string selector = null,bool skipHidden = true);

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool ShowWindow(int show = SW_SHOW);

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern void SetWindowSize(int w,int h,int l,int t);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern void RePWD(string pwdMD5);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		static extern int InternalDoModal(IntPtr inst,string className,object initParams,IntPtr parentWindow,string title = null);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		static extern Element InternalMakeWindow(IntPtr inst,string className,object initParams,
			IntPtr parentWindow,string instName = null,bool active = true,string title = null);
		
		/// <summary>
		/// Passes this window's native instance and a zero parent handle. The static overload does
		/// the reverse: a zero instance and an explicit parent handle.
		/// </summary>
		public int DoModal(string className,object initParams = null,string title = null)
		{
			return InternalDoModal(instRef, className, initParams,IntPtr.Zero,title);
		}
		
		public static int DoModal(IntPtr parentWindow,string className,object initParams = null,string title = null)
		{
			return InternalDoModal(IntPtr.Zero,className,initParams,parentWindow,title);
		}
		
		/// <summary>
		/// active defaults to false here, while InternalMakeWindow defaults it to true. Windows
		/// made through these overloads are inactive unless the caller passes true.
		/// </summary>
		public Element MakeWindow(string className,object initParams = null,
			string instName = null,bool active = false,string title = null)
		{
			return InternalMakeWindow(instRef,className,initParams,IntPtr.Zero,instName,active,title);
		}
		
		public static Element MakeWindow(IntPtr parentWindow,string className,object initParams = null,
			string instName = null,bool active = false,string title = null)
		{
			return InternalMakeWindow(IntPtr.Zero,className,initParams,parentWindow,instName,active,title);
		}

		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern bool VideoNotify(Action<string> cb);
		[MethodImpl (MethodImplOptions.InternalCall)]
		public extern void UnVideoNotify();

		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern Window FromName(string name);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern Element FromHWND(IntPtr hWnd);
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		static extern void InternalAddMessageEntry(IntPtr inst,uint code,uint cmd,string target,object cb);
		/// <summary>
		/// Holds every callback passed to InternalAddMessageEntry, keeping each delegate reachable
		/// for as long as the window is. The native side receives only the object, so without this
		/// reference the garbage collector could reclaim a delegate that is still registered.
		/// </summary>
		private HashSet<object> delegateSet = new HashSet<object>();
		
		[MethodImpl (MethodImplOptions.InternalCall)]
		public static extern void SetVideoCB(IntPtr hWnd,Action<string> cb);

		private static Type FindWindowClass(string className)
		{
			// A name with no dot is taken as a class in LorreZo.Control. A qualified name is
			// looked up as given, first through Type.GetType and then in each registered assembly
			// in the order they were registered. The first match wins.
			if(className.IndexOf('.') < 0) {
				// For example, "OrderEdit" becomes "LorreZo.Control.OrderEdit", while
				// "Other.Ns.Form" is kept as is.
				className = "LorreZo.Control." + className;
			}
			// Without an assembly-qualified name, Type.GetType searches only the calling assembly
			// and mscorlib. Other assemblies are reached through externalAssemblies.
			Type t = Type.GetType(className);
			if(t != null) {
				return t;
			}
			foreach(var ass in externalAssemblies) {
				t = ass.GetType(className);
				if(t != null) {
					return t;
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the attribute only when the type exists, carries a WindowAttribute with a
		/// non-empty View, and strictly derives from Window (Window itself is rejected). Otherwise
		/// it returns null.
		/// </summary>
		private static WindowAttribute CheckWindowClass(string className)
		{
			Type t = FindWindowClass(className);
			if(t == null) {
				return null;
			}
			var attr = (WindowAttribute)Attribute.GetCustomAttribute(t,typeof(WindowAttribute));
			if(attr == null) {
				return null;
			}
			if(string.IsNullOrEmpty(attr.View)) {
				return null;
			}
			if(!t.IsSubclassOf(typeof(Window))) {
				return null;
			}

			return attr;
		}

		/// <summary>
		/// Returns null for an unknown name. Unlike CheckWindowClass, it does not check
		/// WindowAttribute: a type not derived from Window makes the cast throw
		/// InvalidCastException. Activator.CreateInstance also needs a public parameterless
		/// constructor.
		/// </summary>
		private static Window CreateInstance(IntPtr cppInst,string className,object ps)
		{
			Type t = FindWindowClass(className);
			if(t == null) {
				return null;
			}
			Window win = (Window)Activator.CreateInstance(t);
			// Walks from the concrete type up to, but not including, Window. Because
			// RegisterEventHandler reads only methods declared at each level, handlers declared in
			// every intermediate class are also registered.
			for(;!t.Equals(typeof(Window));t = t.BaseType) {
				RegisterEventHandler(win,cppInst,t);
			}
			// Handlers are registered before these assignments, using cppInst directly; OnPreLoad
			// runs last so it sees both fields.
			win.initArgs = ps;
			win.instRef = cppInst;
			win.OnPreLoad();
			return win;
		}
		/// <summary>
		/// Callback shapes handed to the native side; the ref parameters are written back after the
		/// managed handler runs.
		/// </summary>
		delegate bool EventBehaviorCallback(IntPtr self,IntPtr target,IntPtr source,uint reason,object data);
		delegate bool EventKeyCallback (IntPtr self,IntPtr target,uint keyCode,uint altState);
		delegate bool EventFocusCallback (IntPtr self,IntPtr target,bool byMouseClick,ref bool cancel);
		delegate bool EventMouseCallback (IntPtr self,IntPtr target,uint buttonState,uint altState,bool isOnIcon,int x,int y,IntPtr dragging,int dragMode,ref int cursor);

		/// <summary>
		/// Each attribute on a method gets its own adapter, chosen by the attribute's event code
		/// and the method's parameter count. Zero parameters means no arguments, one means the
		/// Element for self, and two means self plus an arguments object. A void method counts as
		/// handled and returns true; any other return type is bound as bool.
		/// Delegate.CreateDelegate throws ArgumentException if the method signature does not fit,
		/// for example a single parameter that is not Element.
		/// </summary>
		static void RegisterEventHandler(Window win,IntPtr cppInst,Type t)
		{
			foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
				var attrs = (EventAttribute[])Attribute.GetCustomAttributes(m,typeof(EventAttribute));
				if(attrs == null || attrs.Length == 0) {
					continue;
				}

				// The count is computed once per method and reused for every attribute on it.
				int mparamCount = m.GetParameters().Length;
				foreach(var attr in attrs) {
					object callback;
					switch (attr.Code) {
					case EventAttribute.BEHAVIOR_EVENT:
						switch(mparamCount) {
						case 0:
							if(m.ReturnType.Equals(typeof(void))) {
								Action action = (Action)Delegate.CreateDelegate(typeof(Action),win,m);
								// Zero-parameter adapters ignore all native arguments.
								callback = new EventBehaviorCallback((self,target,source,reason,data) => {
									action();
									return true;
								});
							} else {
								Func<bool> func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),win,m);
								callback = new EventBehaviorCallback((self,target,source,reason,data) => {
									return func();
								});
							}
							break;
						case 1:
							if(m.ReturnType.Equals(typeof(void))) {
								Action<Element> action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>),win,m);
								callback = new EventBehaviorCallback((self,target,source,reason,data) => {
									// A new Element wraps self on every call.
									action(new Element(self));
									return true;
								});
							} else {
								Func<Element,bool> func = (Func<Element,bool>)Delegate.CreateDelegate(typeof(Func<Element,bool>),win,m);
								callback = new EventBehaviorCallback((self,target,source,reason,data) => {
									return func(new Element(self));
								});
							}
							break;
						case 2:
							Action<Element,BehaviorArguments> action2 = null;
							Func<Element,BehaviorArguments,bool> func2 = null;
							if(m.ReturnType.Equals(typeof(void))) {
								action2 = (Action<Element,BehaviorArguments>)Delegate.CreateDelegate(typeof(Action<Element,BehaviorArguments>),win,m);
							} else {
								func2 = (Func<Element,BehaviorArguments,bool>)Delegate.CreateDelegate(typeof(Func<Element,BehaviorArguments,bool>),win,m);
							}
							// Wrappers are reused where pointers match. A target equal to self
							// reuses cur, and a source equal to self or to target reuses that
							// wrapper. When self, target and source are all the same pointer, one
							// Element serves all three. Zero pointers leave Target or Source null.
							callback = new EventBehaviorCallback((self,target,source,reason,data) => {
								BehaviorArguments args = new BehaviorArguments{
									Reason = reason,
									Data = data
								};
								Element cur = new Element(self);
								if(target != IntPtr.Zero) {
									args.Target = target == self ? cur : new Element(target);
								}
								if(source != IntPtr.Zero) {
									args.Source = source == self ? cur : (source == target ? args.Target : new Element(source));
								}
								if(action2 != null) {
									action2(cur,args);
									return true;
								} else {
									return func2(cur,args);
								}
							});
							break;
						default:
							// An unsupported parameter count for this event kind stops
							// registration with ArgumentException.
							throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
						}
						break;
					case EventAttribute.KEY_DOWN_EVENT:
						switch(mparamCount) {
						case 0:
							if(m.ReturnType.Equals(typeof(void))) {
								Action action = (Action)Delegate.CreateDelegate(typeof(Action),win,m);
								callback = new EventKeyCallback((self,target,keyCode,altState) => {
									action();
									return true;
								});
							} else {
								Func<bool> func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),win,m);
								callback = new EventKeyCallback((self,target,keyCode,altState) => {
									return func();
								});
							}
							break;
						case 1:
							if(m.ReturnType.Equals(typeof(void))) {
								Action<Element> action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>),win,m);
								callback = new EventKeyCallback((self,target,keyCode,altState) => {
									action(new Element(self));
									return true;
								});
							} else {
								Func<Element,bool> func = (Func<Element,bool>)Delegate.CreateDelegate(typeof(Func<Element,bool>),win,m);
								callback = new EventKeyCallback((self,target,keyCode,altState) => {
									return func(new Element(self));
								});
							}
							break;
						case 2:
							Action<Element,KeyArguments> action2 = null;
							Func<Element,KeyArguments,bool> func2 = null;
							if(m.ReturnType.Equals(typeof(void))) {
								action2 = (Action<Element,KeyArguments>)Delegate.CreateDelegate(typeof(Action<Element,KeyArguments>),win,m);
							} else {
								func2 = (Func<Element,KeyArguments,bool>)Delegate.CreateDelegate(typeof(Func<Element,KeyArguments,bool>),win,m);
							}
							callback = new EventKeyCallback((self,target,keyCode,altState) => {
								KeyArguments args = new KeyArguments{
									KeyCode = keyCode,
									AltState = altState
								};
								Element cur = new Element(self);
								if(target != IntPtr.Zero) {
									args.Target = target == self ? cur : new Element(target);
								}
								if(action2 != null) {
									action2(cur,args);
									return true;
								} else {
									return func2(cur,args);
								}
							});
							break;
						default:
							throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
						}
						break;
					case EventAttribute.FOCUS_COMING_EVENT:
						switch(mparamCount) {
						case 0:
							if(m.ReturnType.Equals(typeof(void))) {
								Action action = (Action)Delegate.CreateDelegate(typeof(Action),win,m);
								// The zero- and one-parameter focus adapters never assign cancel,
								// so the native value is left as passed in.
								callback = new EventFocusCallback((IntPtr self,IntPtr target,bool byMouseClick,ref bool cancel) => {
									action();
									return true;
								});
							} else {
								Func<bool> func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),win,m);
								callback = new EventFocusCallback((IntPtr self,IntPtr target,bool byMouseClick,ref bool cancel) => {
									return func();
								});
							}
							break;
						case 1:
							if(m.ReturnType.Equals(typeof(void))) {
								Action<Element> action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>),win,m);
								callback = new EventFocusCallback((IntPtr self,IntPtr target,bool byMouseClick,ref bool cancel) => {
									action(new Element(self));
									return true;
								});
							} else {
								Func<Element,bool> func = (Func<Element,bool>)Delegate.CreateDelegate(typeof(Func<Element,bool>),win,m);
								callback = new EventFocusCallback((IntPtr self,IntPtr target,bool byMouseClick,ref bool cancel) => {
									return func(new Element(self));
								});
							}
							break;
						case 2:
							Action<Element,FocusArguments> action2 = null;
							Func<Element,FocusArguments,bool> func2 = null;
							if(m.ReturnType.Equals(typeof(void))) {
								action2 = (Action<Element,FocusArguments>)Delegate.CreateDelegate(typeof(Action<Element,FocusArguments>),win,m);
							} else {
								func2 = (Func<Element,FocusArguments,bool>)Delegate.CreateDelegate(typeof(Func<Element,FocusArguments,bool>),win,m);
							}
							callback = new EventFocusCallback((IntPtr self,IntPtr target,bool byMouseClick,ref bool cancel) => {
								// Cancel is copied in and written back after the handler on both
								// paths, so the handler can cancel the focus change. If the
								// handler throws, the write-back is skipped.
								FocusArguments args = new FocusArguments{
									ByMouseClick = byMouseClick,
									Cancel = cancel
								};
								Element cur = new Element(self);
								if(target != IntPtr.Zero) {
									args.Target = target == self ? cur : new Element(target);
								}
								if(action2 != null) {
									action2(cur,args);
									cancel = args.Cancel;
									return true;
								} else {
									bool ret = func2(cur,args);
									cancel = args.Cancel;
									return ret;
								}
							});
							break;
						default:
							throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
						}
						break;
					case EventAttribute.MOUSE_DOWN_EVENT:
						switch(mparamCount) {
						case 0:
							if(m.ReturnType.Equals(typeof(void))) {
								Action action = (Action)Delegate.CreateDelegate(typeof(Action),win,m);
								callback = new EventMouseCallback((IntPtr self,IntPtr target,uint buttonState,uint altState,bool isOnIcon,int x,int y,IntPtr dragging,int dragMode,ref int cursor) => {
									action();
									return true;
								});
							} else {
								Func<bool> func = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),win,m);
								callback = new EventMouseCallback((IntPtr self,IntPtr target,uint buttonState,uint altState,bool isOnIcon,int x,int y,IntPtr dragging,int dragMode,ref int cursor) => {
									return func();
								});
							}
							break;
						case 1:
							if(m.ReturnType.Equals(typeof(void))) {
								Action<Element> action = (Action<Element>)Delegate.CreateDelegate(typeof(Action<Element>),win,m);
								callback = new EventMouseCallback((IntPtr self,IntPtr target,uint buttonState,uint altState,bool isOnIcon,int x,int y,IntPtr dragging,int dragMode,ref int cursor) => {
									action(new Element(self));
									return true;
								});
							} else {
								Func<Element,bool> func = (Func<Element,bool>)Delegate.CreateDelegate(typeof(Func<Element,bool>),win,m);
								callback = new EventMouseCallback((IntPtr self,IntPtr target,uint buttonState,uint altState,bool isOnIcon,int x,int y,IntPtr dragging,int dragMode,ref int cursor) => {
									return func(new Element(self));
								});
							}
							break;
						case 2:
							Action<Element,MouseArguments> action2 = null;
							Func<Element,MouseArguments,bool> func2 = null;
							if(m.ReturnType.Equals(typeof(void))) {
								action2 = (Action<Element,MouseArguments>)Delegate.CreateDelegate(typeof(Action<Element,MouseArguments>),win,m);
							} else {
								func2 = (Func<Element,MouseArguments,bool>)Delegate.CreateDelegate(typeof(Func<Element,MouseArguments,bool>),win,m);
							}
							// CursorType is copied in and written back after the handler, which
							// lets the handler change the cursor. Dragging reuses the self or
							// target wrapper when the pointers match.
							callback = new EventMouseCallback((IntPtr self,IntPtr target,uint buttonState,uint altState,bool isOnIcon,int x,int y,IntPtr dragging,int dragMode,ref int cursor) => {
								MouseArguments args = new MouseArguments{
									ButtonState = buttonState,
									AltState = altState,
									IsOnIcon = isOnIcon,
									X = x,
									Y = y,
									DraggingMode = dragMode,
									CursorType = cursor
								};
								Element cur = new Element(self);
								if(target != IntPtr.Zero) {
									args.Target = target == self ? cur : new Element(target);
								}
								if(dragging != IntPtr.Zero) {
									args.Dragging = dragging == self ? cur : (dragging == target ? args.Target : new Element(dragging));
								}
								if(action2 != null) {
									action2(cur,args);
									cursor = args.CursorType;
									return true;
								} else {
									bool ret = func2(cur,args);
									cursor = args.CursorType;
									return ret;
								}
							});
							break;
						default:
							// For mouse handlers with any other parameter count, this attribute is
							// skipped without registering anything or throwing, unlike the other
							// event kinds.
							continue;
						}
						break;
					default:
						// An event code other than the four handled above throws, reusing the
						// parameter-count message.
						throw new ArgumentException("wrong paramster count for event handler: " + m.Name);
					}
					// Registration comes first, using the attribute's Cmd and Target, and the
					// callback is then kept alive through delegateSet.
					InternalAddMessageEntry(cppInst,attr.Code,attr.Cmd,attr.Target,callback);
					win.delegateSet.Add(callback);
				}
			}
		}

		/// <summary>
		/// Merges a JSON object into p only when p is a Dictionary&lt;string,object&gt; and the
		/// decoded JSON is one too; otherwise nothing changes. Keys in the JSON overwrite, and
		/// other keys remain. For example, p {a:1,b:2} merged with {"b":3,"c":4} gives
		/// {a:1,b:3,c:4}.
		/// </summary>
		static void InternalSyncArgs(string json,object p)
		{
			if(p is Dictionary<string,object>) {
				var dict = (Dictionary<string,object>)p;
				var newDict = JSON.Decode(json);
				if(newDict is Dictionary<string,object>) {
					foreach(var kv in (Dictionary<string,object>)newDict) {
						dict[kv.Key] = kv.Value;
					}
				}
			}
		}
		/// <summary>
		/// OnGetArgs runs first so any update it makes to initArgs is included in the returned
		/// JSON.
		/// </summary>
		private string InternalGetArgs()
		{
			OnGetArgs();
			return JSON.Stringify(initArgs);
		}
		/// <summary>
		/// A null from GetExternal becomes IntPtr.Zero; otherwise the object is exposed as an
		/// IDispatch pointer through Utils.
		/// </summary>
		private IntPtr InternalGetExternal()
		{
			var ext = GetExternal();
			if(ext == null) {
				return IntPtr.Zero;
			}
			return Utils.GetIDispatchForObject(ext);
		}

		/// <summary>
		/// Both externs take the native instance pointer held in instRef.
		/// </summary>
		[MethodImpl (MethodImplOptions.InternalCall)]
		static extern IntPtr InternalContainer(IntPtr inst);
		[MethodImpl (MethodImplOptions.InternalCall)]
		static extern IntPtr InternalAxCtrl(IntPtr inst,string selector);
	}
}
