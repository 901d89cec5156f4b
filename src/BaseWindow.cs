/*
 * Supplies a base for windows that carry a typed argument object T. Before loading, T is taken
 * from the initial arguments, either by a direct cast or, when those arguments are a string-keyed
 * dictionary, by building a T and setting its public fields by name. OnGetArgs later copies those
 * fields back into the same dictionary. Fields marked with the two config attributes are filled
 * from DB.Cfg or LDB.Cfg and converted to the field's type. The class also disables the body while
 * the base load runs, shows a loading overlay, maps database key names in exceptions to custom
 * messages, and opens child windows by class name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    public class BaseWindow<T> : Window
    {
        /// <summary>
        /// Set in OnPreLoad; it is default(T) when no arguments were passed and T is not a class
        /// type.
        /// </summary>
        protected T args;
        /// <summary>
        /// Set by baseLoading once it has disabled the body; baseUnLoading returns early while it
        /// is false.
        /// </summary>
        private bool isOnLoading;
        /// <summary>
        /// Threshold for baseLoading: a nonzero count below it skips the overlay; it is 500 unless
        /// a subclass changes it.
        /// </summary>
        protected int bwo = 500;

        public BaseWindow()
        {
        }

        /// <summary>
        /// The title of the window's [Window] attribute, for its message boxes.
        /// </summary>
        protected string titleCaption
        {
            // The attribute is read from the runtime type, so a subclass's own Window attribute is
            // used; the result is null when the class has none.
            get { return ((WindowAttribute)Attribute.GetCustomAttribute(GetType(), typeof(WindowAttribute)))?.Title; }
        }

        protected override void OnPreLoad()
        {
            base.OnPreLoad();
            // When sys_charge_level converts to 3 and sys_charge_msg is not empty, the message is
            // alerted through a timer one second later rather than during preload.
            if (Session.GetInitParam("sys_charge_level").ToInteger() == 3)
            {
                string message = Session.GetInitParam("sys_charge_msg");
                if (!string.IsNullOrEmpty(message))
                {
                    Window.SetTimeout(new Action(() =>
                    {
                        Alert(message, false, "星辰ERP旗舰版");
                    }), 1000, false);
                }
            }
            // A null argument cannot be cast to a non-class T, so the default value is used; for
            // class types the cast below lets null through.
            if (initArgs == null && !typeof(T).IsClass)
            {
                args = default(T);
                return;
            }
            try
            {
                args = (T)initArgs;
            }
            catch (Exception)
            {
                // For callers that pass a dictionary, T needs a public parameterless constructor
                // and each key must name a public field of T; e.g. {"warehouseId": 5} sets
                // args.warehouseId to 5, and a key with no matching field makes SetValue throw.
                if (initArgs is Dictionary<string, object>)
                {
                    Type argsType = typeof(T);
                    ConstructorInfo ctor = argsType.GetConstructor(Type.EmptyTypes);
                    args = (T)ctor.Invoke(new object[0]);
                    foreach (KeyValuePair<string, object> entry in (IDictionary<string, object>)initArgs)
                    {
                        FieldInfo field = argsType.GetField(entry.Key);
                        field.SetValue(args, entry.Value);
                    }
                }
                else
                {
                    // Any other argument that fails the cast rethrows the original exception.
                    throw;
                }
            }
        }

        protected override void OnLoad()
        {
            // The body stays disabled while the base load runs, so controls cannot be used until
            // loading finishes.
            onSetDisabled();
            base.OnLoad();
            onSetNoDisabled();
        }

        /// <summary>
        /// The window's query-condition element named name ([qp=name]).
        /// </summary>
        protected Element QP(string name)
        {
            return Q(string.Format("[qp={0}]", name));
        }

        /// <summary>
        /// Shows the overlay when num is 0 or at least bwo; with bwo 500, num 120 returns at once,
        /// while 0 or 800 disables the body even if the view has no .loading element.
        /// </summary>
        protected void baseLoading(int num)
        {
            if (num != 0 && num < bwo)
            {
                return;
            }
            isOnLoading = true;
            Q("body").SetState(ElementState.STATE_DISABLED, 0, true);
            Element loading = Q(".loading");
            if (loading == null)
            {
                return;
            }
            loading.SetStyleAttr("display", "block", true);
        }

        /// <summary>
        /// Undoes baseLoading by enabling the body and hiding .loading; it does nothing if
        /// baseLoading never got past its threshold.
        /// </summary>
        protected void baseUnLoading()
        {
            if (!isOnLoading)
            {
                return;
            }
            Q("body").ChangeState(false, ElementState.STATE_DISABLED, true);
            Element loading = Q(".loading");
            if (loading == null)
            {
                return;
            }
            loading.SetStyleAttr("display", "none", true);
        }

        /// <summary>
        /// These two toggle the same disabled state on the body as the loading pair, but leave
        /// isOnLoading untouched.
        /// </summary>
        protected void onSetDisabled()
        {
            Q("body").SetState(ElementState.STATE_DISABLED, 0, true);
        }

        protected void onSetNoDisabled()
        {
            Q("body").ChangeState(false, ElementState.STATE_DISABLED, true);
        }

        protected override void OnGetArgs()
        {
            // Only when the caller passed a dictionary rather than a T are the values written
            // back, so the caller sees changes this window made; only fields declared directly on
            // T are copied.
            if (!(initArgs is T) && initArgs is Dictionary<string, object> && args != null)
            {
                IDictionary<string, object> dict = (IDictionary<string, object>)initArgs;
                FieldInfo[] fields = typeof(T).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo field in fields)
                {
                    dict[field.Name] = field.GetValue(args);
                }
            }
        }

        protected override void bindFieldHandle(FieldInfo f, BaseBindAttribute attr)
        {
            // A Config field is read from DB.Cfg and a LocalConfig field from LDB.Cfg; any other
            // bind attribute is ignored here.
            if (attr is ConfigAttribute)
            {
                string key = ((ConfigAttribute)attr).Key;
                object value = DB.Cfg[key];
                setFieldValue(f, value);
            }
            else if (attr is LocalConfigAttribute)
            {
                string key = ((LocalConfigAttribute)attr).Key;
                object value = LDB.Cfg[key];
                setFieldValue(f, value);
            }
        }

        /// <summary>
        /// Fields of any type other than bool, int, decimal or string are left unset; decimal falls
        /// back to 0 and a null string becomes empty.
        /// </summary>
        private void setFieldValue(FieldInfo f, object val)
        {
            Type fieldType = f.FieldType;
            if (fieldType.Equals(typeof(bool)))
            {
                f.SetValue(this, val.ToBool());
            }
            else if (fieldType.Equals(typeof(int)))
            {
                f.SetValue(this, val.ToInteger());
            }
            else if (fieldType.Equals(typeof(decimal)))
            {
                f.SetValue(this, val.ToDecimal(0m));
            }
            else if (fieldType.Equals(typeof(string)))
            {
                if (val == null)
                {
                    f.SetValue(this, string.Empty);
                }
                else
                {
                    f.SetValue(this, val.ToString());
                }
            }
        }

        public void ShowException(Exception ex, string duplicateMessage)
        {
            // A DbException is formatted with duplicateMessage through its own ToString overload;
            // any other exception shows its plain text.
            if (ex is DbException)
            {
                Alert(((DbException)ex).ToString(duplicateMessage), true, "星辰ERP旗舰版");
            }
            else
            {
                Alert(ex.ToString(), true, "星辰ERP旗舰版");
            }
        }

        public void ShowException(Exception ex, Dictionary<string, string> duplicateMessages)
        {
            if (ex is DbException)
            {
                DbException dbEx = (DbException)ex;
                if (dbEx.Code == 101)
                {
                    // Code 101: the key name follows "key '" (5 characters, hence +5) up to the
                    // next quote, so "...for key 'uk_sn'" yields uk_sn.
                    int start = dbEx.Message.IndexOf("key '");
                    if (start >= 0)
                    {
                        int end = dbEx.Message.IndexOf("'", start + 5);
                        if (end > 0)
                        {
                            string keyName = dbEx.Message.Substring(start + 5, end - start - 5);
                            if (duplicateMessages.ContainsKey(keyName))
                            {
                                Alert(duplicateMessages[keyName], true, "星辰ERP旗舰版");
                                return;
                            }
                        }
                    }
                }
                else if (dbEx.Code == 1451)
                {
                    // Code 1451: the constraint name follows "CONSTRAINT `" (12 characters) up to
                    // "` FOREIGN KEY".
                    int start = dbEx.Message.IndexOf("CONSTRAINT `");
                    if (start >= 0)
                    {
                        int end = dbEx.Message.IndexOf("` FOREIGN KEY", start + 12);
                        if (end > 0)
                        {
                            string constraintName = dbEx.Message.Substring(start + 12, end - start - 12);
                            if (duplicateMessages.ContainsKey(constraintName))
                            {
                                Alert(duplicateMessages[constraintName], true, "星辰ERP旗舰版");
                                return;
                            }
                        }
                    }
                }
            }
            // Reached when no name was parsed or the dictionary has no entry for it; the full
            // exception text is shown with false as the flag, unlike the matched path.
            Alert(ex.ToString(), false, "星辰ERP旗舰版");
        }

        /// <summary>
        /// The caption of message boxes shown over the desktop.
        /// </summary>
        protected const string DESKTOP = CommonUtils.DefaultCaption;

        public int DoModal<W, A>(W w = default(W), A initParams = default(A), string title = null) where W : BaseWindow<A>
        {
            // W and w only fix the type parameters; the child window is opened by W's class name
            // and the dialog result is returned.
            return base.DoModal(typeof(W).Name, initParams, title);
        }

        public static int DoModal<W, A>(Window parent, W w, A initParams = default(A), string title = null) where W : BaseWindow<A>
        {
            // Same as the instance overload, but the window opens under the given parent, so
            // static code can use it.
            return parent.DoModal(typeof(W).Name, initParams, title);
        }

        public W MakeWindow<W, A>(W w, A initParams = default(A), string instName = null, bool active = false, string title = null) where W : BaseWindow<A>
        {
            // The window created by name is cast to W; the static overload below does the same
            // under another parent.
            return (W)(object)base.MakeWindow(typeof(W).Name, initParams, instName, active, title);
        }

        public static W MakeWindow<W, A>(Window parent, W w, A initParams = default(A), string instName = null, bool active = false, string title = null) where W : BaseWindow<A>
        {
            return (W)(object)parent.MakeWindow(typeof(W).Name, initParams, instName, active, title);
        }
    }
}
