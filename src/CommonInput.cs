/*
 * Builds modal input dialogs from an array of field descriptors and writes the user's answers back
 * into those same descriptor objects. OnPreLoad turns the init argument into an InputField array,
 * falling back to a dictionary that describes a single text field. OnLoad inserts one div per
 * field into the body in array order, pre-filled from a stored config value when the field has a
 * PersistKey. OnSave walks the same array, reads body child i for field i, validates it, stores
 * the value on the field, saves it under PersistKey and ends the dialog with 1. A separate message
 * window shows one string, and a plain class carries parameters for a list window.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Dropdown whose answer is an integer option key; OnLoad applies it with SetValue once the row
    /// is in the body, and OnSave reads child 1's IntegerValue into it.
    /// </summary>
    class SelectInput : DropdownInput
    {
        public int Value;
    }
    /// <summary>
    /// Dropdown that allows several choices; both OnLoad methods set its widget class to dd_checks
    /// instead of dd_search.
    /// </summary>
    public class MultipleSelectInput : DropdownInput
    {
        /// <summary>
        /// Chosen keys; a persisted value is cast straight to int[], so the decoded config value
        /// must really be an int array or the cast throws.
        /// </summary>
        public int[] Value;
    }
    /// <summary>
    /// Dropdown whose widget gets the editable attribute, so the answer is free text rather than an
    /// option key.
    /// </summary>
    class EditableSelectInput : DropdownInput
    {
        /// <summary>
        /// When false, OnSave rejects an empty string and keeps the dialog open.
        /// </summary>
        public bool AllowEmpty;
        /// <summary>
        /// Already assigned from the widget before the AllowEmpty check runs, so a rejected empty
        /// entry still overwrites this field.
        /// </summary>
        public string Value;
    }
    /// <summary>
    /// Read-only text shown in a span; OnSave has no branch for it, so nothing is read back or
    /// persisted for this type.
    /// </summary>
    public class RemarkInput : InputField
    {
        public string Value;
        /// <summary>
        /// Applied to the whole row div after insertion, only when non-empty.
        /// </summary>
        public string Color;
    }
    /// <summary>
    /// Image row; OnSave has no branch for it, so it is never read back or persisted.
    /// </summary>
    public class ImageInput : InputField
    {
        /// <summary>
        /// Used as the img src; a persisted value replaces it before rendering.
        /// </summary>
        public string imgPath;
        /// <summary>
        /// When non-empty, it becomes the image's CSS width, and the same deferred step hides the
        /// OK and cancel buttons, leaving the dialog without those two buttons.
        /// </summary>
        public string width;
    }
    /// <summary>
    /// Derives from InputField directly and matches no branch of either OnLoad, so its row is
    /// inserted as an empty div; the index still advances, which keeps later rows aligned with
    /// their fields.
    /// </summary>
    public class DeliverArgInput : InputField
    {
        public IDictionary<string, object> args;
    }
    /// <summary>
    /// Input dialog that, compared with AbstractInputWindow, also supports red titles, remark and
    /// image rows, and a button that lists per-field errors.
    /// </summary>
    [Window(View = "common/text_input.html", Title = "请输入...", Width = 400, Height = 260)]
    public class TextInputWindow : BaseWindow<InputField[]>
    {
        /// <summary>
        /// A null initArgs casts without error and leaves args null; any other non-array value
        /// makes the cast throw, and the catch accepts only a dictionary, from which it builds one
        /// text field. Anything else raises an AlertException.
        /// </summary>
        protected override void OnPreLoad()
        {
            try
            {
                args = (InputField[])this.initArgs;
            }
            catch (System.Exception)
            {
                if (this.initArgs is IDictionary<string, object>)
                {
                    var defArgs = (IDictionary<string, object>)this.initArgs;
                    // The dictionary must hold a string under "title"; the indexer and the cast
                    // are not guarded.
                    var field = new TextInput
                    {
                        Title = (string)defArgs["title"]
                    };
                    // "password" is optional, but when it is present its value must be a bool for
                    // this cast to succeed.
                    if (defArgs.ContainsKey("password") && (bool)defArgs["password"])
                        field.Password = true;

                    args = new InputField[] { field };
                }
                else
                    throw new AlertException("无效参数");
            }
        }
        /// <summary>
        /// Only for the dictionary form: copies the text entered in the single generated field into
        /// the caller's dictionary under "value", so a caller that passed a dictionary can read the
        /// answer from it.
        /// </summary>
        protected override void OnGetArgs()
		{
			if (this.initArgs is IDictionary<string, object> && this.args[0] is TextInput)
            {
                var defArgs = (IDictionary<string, object>)this.initArgs;
                defArgs["value"] = ((TextInput)this.args[0]).Value;
            }
		}
        /// <summary>
        /// Kept so that OnUnload can close the error list window together with this dialog.
        /// </summary>
        private ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            // The error button is shown as soon as any field carries an ErrorList; the break stops
            // the scan at the first such field.
            foreach (InputField field in args)
            {
                if (field.ErrorList != null)
                {
                    Q("#btn_show_error").SetStyleAttr("display", "block");
                    break;
                }
            }

            // The body is the container; each row is inserted at position i, so body child i is
            // always the row of args[i]. OnSave depends on this match.
            var list = Q("body");
            int i = 0;
            foreach (InputField field in args)
            {
                var dv = new Element("div");
                if (field.Hori)
                    dv.SetAttr("hori");
                if (field.Center)
                    dv.SetAttr("center");
                // ov holds the decoded persisted value. It stays null when the field has no
                // PersistKey or the stored string is empty, and then the field's own Value is
                // used.
                object ov = null;
                if (!string.IsNullOrEmpty(field.PersistKey))
                {
                    string temp = LDB.Cfg.Get(field.PersistKey);
                    if (!string.IsNullOrEmpty(temp))
                        ov = JSON.Decode(temp);
                }
                // Steps held here, such as SetValue calls and row colors, run only after dv has
                // been inserted into the body.
                System.Action action = null;

                #region
                // Checked for every field, so when several fields set heighTitle, the last one in
                // array order decides the window title.
                if (field.heighTitle != null)
                {
                    this.SetTitle(field.heighTitle);
                }
                #endregion
                if (field is TextInput)
                {
                    var text = (TextInput)field;
                    // RedTitle colors only the title div, through an inline style; the Color field
                    // colors the whole row.
                    if (text.RedTitle)
                        dv.Append(new Element("div").SetText(field.Title).SetAttr("style","color:red;"));
                    else
                        dv.Append(new Element("div").SetText(field.Title));
                    if (ov != null)
                        text.Value = ov.ToString();
                    if (text.Readonly)
                        dv.SetAttr("disabled", "true");
                    dv.SetAttr("class", "text");
                    // Wide chooses a multi-line textarea over a single-line edit; def_btn points
                    // both at the OK button.
                    var val = new Element(text.Wide ? "textarea" : "edit").SetAttr("def_btn", "#btn_ok");
                    if (text.Password)
                        val.SetAttr("type", "password");
                    if (!string.IsNullOrEmpty(text.NoValue))
                        val.SetAttr("novalue", text.NoValue);
                    if (!string.IsNullOrEmpty(text.Filter))
                        val.SetAttr("filter", text.Filter);
                    if (text.MaxLength > 0)
                        val.SetAttr("maxlength", text.MaxLength);
                    // A wide value is applied with SetValue in the deferred step, while a
                    // single-line value is set as text right away; in both cases Color, when
                    // given, is applied to the row after insertion.
                    if (!string.IsNullOrEmpty(text.Value))
                    {
                        if (text.Wide)
                            action = delegate() { if (!string.IsNullOrEmpty(text.Color)) dv.SetStyleAttr("color", text.Color); val.SetValue(text.Value); };
                        else
                        {
                            val.SetText(text.Value);
                            if (!string.IsNullOrEmpty(text.Color))
                                action = delegate() { dv.SetStyleAttr("color", text.Color); };
                        }
                    }
                    else if (!string.IsNullOrEmpty(text.Color))
                    {
                        action = delegate() { dv.SetStyleAttr("color", text.Color); };
                    }
                    dv.Append(val);
                }
                else if (field is DecimalInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var number = (DecimalInput)field;
                    if (ov != null)
                        number.Value = ov.ToDecimal();
                    dv.SetAttr("class", "number");
                    // The filter attribute limits typing to the minus sign, the digits 0 to 9 and
                    // the dot; OnSave then rejects the box only if the element matches [invalid].
                    var val = new Element("edit").SetAttr("filter", "-0~9.").SetAttr("def_btn", "#btn_ok");
                    if (!string.IsNullOrEmpty(number.NoValue))
                        val.SetAttr("novalue", number.NoValue);
                    val.SetText(number.Value);
                    dv.Append(val);
                }
                else if (field is DateInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var date = (DateInput)field;
                    if (ov != null)
                        date.Value = ov.ToString();
                    dv.SetAttr("class", "date");
                    // Date, time and date-time rows pass their stored string straight into the
                    // widget's value attribute.
                    var val = new Element("widget").SetAttr("type", "date").SetAttr("value", date.Value);
                    dv.Append(val);
                }
                else if (field is TimeInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var time = (TimeInput)field;
                    if (ov != null)
                        time.Value = ov.ToString();
                    dv.SetAttr("class", "time");
                    var val = new Element("widget").SetAttr("type", "time").SetAttr("value", time.Value);
                    dv.Append(val);
                }
                else if (field is DateTimeInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var datetime = (DateTimeInput)field;
                    if (ov != null)
                        datetime.Value = ov.ToString();
                    dv.SetAttr("class", "dt");
                    // A date-time row is a date widget with the extra datetime attribute, and its
                    // class is dt.
                    var val = new Element("widget").SetAttr("type", "date").SetAttr("datetime").SetAttr("value", datetime.Value);
                    dv.Append(val);
                }
                else if (field is CheckInput)
                {
                    var check = (CheckInput)field;
                    if (ov != null)
                        check.Value = ov.ToBool();
                    dv.SetAttr("class", "check");
                    var val = new Element("widget").SetAttr("type", "checkbox").SetText(field.Title);
                    if (check.Value)
                        val.SetAttr("checked");
                    dv.Append(val);
                }
                else if (field is DropdownInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var opts = (DropdownInput)field;
                    dv.SetAttr("class", "select");
                    // Every dropdown starts with the dd_search class; the multiple-select branch
                    // below replaces it.
                    var val = new Element("widget").SetAttr("type", "select-dropdown").SetAttr("class", "dd_search");
                    if (field is EditableSelectInput)
                        val.SetAttr("editable");
                    var pop = new Element("popup");
                    // Static Options come first; rows from BindSQL are appended after them, so
                    // both sources can feed one popup.
                    if (opts.Options != null)
                    {
                        foreach (var o in opts.Options)
                        {
                            var style = new Element("option").SetAttr("value", o.Key).SetText(o.Value);
                            pop.Append(style);
                        }
                    }
                    if (!string.IsNullOrEmpty(opts.BindSQL))
                    {
                        // A null BindArgs is replaced by an empty array. In each row, the first
                        // column becomes the option value and the second column its visible text.
                        var rs = DB.Rows(opts.BindSQL, opts.BindArgs ?? new object[] { });
                        foreach (var r in rs)
                        {
                            var style = new Element("option").SetAttr("value", r[0]).SetText(r[1].ToString());
                            pop.Append(style);
                        }
                    }
                    val.Append(pop);
                    dv.Append(val);
                    // Only these three subclasses get a deferred SetValue; any other DropdownInput
                    // shows its options with no preset choice and has no branch in OnSave.
                    if (field is SelectInput)
                    {
                        var select = (SelectInput)field;
                        if (ov != null)
                            select.Value = ov.ToInteger();
                        action = delegate() { val.SetValue(select.Value); };
                    }
                    else if (field is MultipleSelectInput)
                    {
                        val.SetAttr("class", "dd_checks");
                        var select = (MultipleSelectInput)field;
                        if (ov != null)
                            select.Value = (int[])ov;
                        action = delegate() { val.SetValue(select.Value); };
                    }
                    else if (field is EditableSelectInput)
                    {
                        var select = (EditableSelectInput)field;
                        if (ov != null)
                            select.Value = ov.ToString();
                        action = delegate() { val.SetValue(select.Value); };
                    }
                }
                else if (field is RemarkInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var remark = (RemarkInput)field;
                    if (ov != null)
                        remark.Value = ov.ToString();
                    // A remark is plain span text with no input element, and a persisted value
                    // replaces it before display.
                    Element val = new Element("span").SetText(remark.Value);
                    dv.Append(val);
                    if (!string.IsNullOrEmpty(remark.Color))
                        action = delegate()
                        {
                            dv.SetStyleAttr("color", remark.Color);
                        };
                }
                else if (field is ImageInput)
                {
                    // An empty div in place of a title keeps the image at child 1, the same
                    // position that input widgets take in other rows.
                    dv.Append(new Element("div"));
                    var image = (ImageInput)field;
                    if (ov != null)
                        image.imgPath = ov.ToString();
                    Element val = new Element("img").SetAttr("src", image.imgPath);
                    dv.Append(val);
                    if (!string.IsNullOrEmpty(image.width))
                        action = delegate()
                        {
                            val.SetStyleAttr("width", image.width);
                            this.Q("#btn_ok").SetStyleAttr("display", "none");
                            this.Q(".btn_cancel").SetStyleAttr("display", "none");
                        };
                }
                // Insert at i, not append, places the rows before whatever the view already has in
                // the body, in array order.
                list.Insert(dv, i);
                if (action != null)
                    action();

                ++i;
            }

            // The window is shown only after every row has been built and its deferred step has
            // run.
            ShowWindow(1);
        }
        /// <summary>
        /// Each field is validated and committed in turn, and the first failure shows an alert and
        /// returns with the dialog still open. Fields before the failing one have by then already
        /// been updated and persisted; for example, if field 2 of 3 fails, field 1 keeps its new
        /// Value and its saved config.
        /// </summary>
        [Click("#btn_ok")]
        void OnSave()
        {
            var list = Q("body");
            int i = 0;
            foreach (InputField field in args)
            {
                var dv = list.Child(i);
                object value = null;
                if (field is TextInput)
                {
                    var text = (TextInput)field;
                    string temp = dv.Child(1).StringValue;
                    // Trim runs before the empty check, so with Trim on and AllowEmpty off, an
                    // entry of only spaces is rejected.
                    if (text.Trim)
                        temp = temp.Trim();
                    if (!text.AllowEmpty && temp == string.Empty)
                    {
                        Alert("请输入有效值", false);
                        dv.Child(1).SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    // Length is checked here only for wide text, where a MaxLength of 10 rejects a
                    // 12-character entry; single-line boxes rely only on the maxlength attribute
                    // set in OnLoad.
                    if (text.Wide && text.MaxLength != 0 && text.MaxLength < temp.Length)
                    {
                        Alert("最大长度不能超过" + text.MaxLength, false);
                        dv.Child(1).SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    value = text.Value = temp;
                }
                else if (field is DecimalInput)
                {
                    var number = (DecimalInput)field;
                    var val = dv.Child(1);
                    if (val.Test("[invalid]"))
                    {
                        Alert("请输入有效数字", false);
                        val.SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    value = number.Value = val.DecimalValue;
                }
                else if (field is DateInput)
                {
                    var date = (DateInput)field;
                    var datestr = dv.Child(1).StringValue;
                    // With CheckValid, both an empty string and the all-zero date string count as
                    // missing. No focus is moved for date, time or date-time rows.
                    if (date.CheckValid)
                    {
                        if (datestr == string.Empty || datestr == "0000-00-00")
                        {
                            Alert("请输入有效日期",false);
                            return;
                        }
                    }
                    value = date.Value = datestr;
                }
                else if (field is TimeInput)
                {
                    var time = (TimeInput)field;
                    var timestr = dv.Child(1).StringValue;
                    if (time.CheckValid)
                    {
                        if (timestr == string.Empty || timestr == "00:00:00")
                        {
                            Alert("请输入有效时间", false);
                            return;
                        }
                    }
                    value = time.Value = timestr;
                }
                else if (field is DateTimeInput)
                {
                    var datetime = (DateTimeInput)field;
                    var datetimestr = dv.Child(1).StringValue;
                    if (datetime.CheckValid)
                    {
                        if (datetimestr == string.Empty || datetimestr == "0000-00-00 00:00:00")
                        {
                            Alert("请输入有效日期时间", false);
                            return;
                        }
                    }
                    value = datetime.Value = datetimestr;
                }
                else if (field is CheckInput)
                {
                    var check = (CheckInput)field;
                    value = check.Value = dv.Child(0).BoolValue;
                }
                else if (field is SelectInput)
                {
                    var select = (SelectInput)field;
                    // No range check: whatever integer the widget reports becomes the value.
                    value = select.Value = dv.Child(1).IntegerValue;
                }
                else if (field is MultipleSelectInput)
                {
                    var select = (MultipleSelectInput)field;
                    // The widget's Value must be an int array for this cast to succeed.
                    value = select.Value = (int[])dv.Child(1).Value;
                }
                else if (field is EditableSelectInput)
                {
                    var select = (EditableSelectInput)field;
                    value = select.Value = dv.Child(1).StringValue;
                    if (!select.AllowEmpty && select.Value == string.Empty)
                    {
                        Alert("请输入有效值", false);
                        return;
                    }
                }

                // value stays null for remark, image and plain dropdown rows, so only the types
                // handled above are saved; the value is stored as JSON text, which OnLoad decodes
                // again.
                if (!string.IsNullOrEmpty(field.PersistKey) && value != null)
                    LDB.Cfg.Set(field.PersistKey, JSON.Stringify(value));
                ++i;
            }
            // Reached only if every field passed validation; the dialog ends with 1.
            EndDialog(1);
        }
        [Click("#btn_show_error")]
        void OnShowError()
        {
            List<object> errorList = null;
            // If several fields carry an ErrorList, the last one in array order is shown; when
            // none has one, nothing opens.
            args.ForEach(o => { if (o.ErrorList != null) errorList = o.ErrorList; });
            if (errorList == null)
                return;
            // Opens a list whose two columns read the order_no and error keys of each error row.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "创建失败",
                Head = new TupleList
                       {
                           {"order_no", "商家编码"}, {"error", "错误原因"}
                       },
                Rows = errorList
            });
        }
        protected override void OnUnload()
        {
            // Closes a still-open error list with the dialog, so it does not outlive its owner.
            if (errorWin != null)
                errorWin.EndDialog(1);
        }
    }
    /// <summary>
    /// A variant of the input dialog with a caption-only window style. It has no error button, no
    /// red titles and no remark or image rows; its OnLoad also applies a window-wide black color
    /// and removes the caption image.
    /// </summary>
    [Window(View = "common/abstract_input.html", Title = "请输入...", Style = Style.WS_CAPTION, Width = 362, Height = 235)]
    public class AbstractInputWindow : BaseWindow<InputField[]>
    {
        /// <summary>
        /// The same argument handling as TextInputWindow: an InputField array, or a dictionary with
        /// "title" and an optional bool "password" that becomes one text field.
        /// </summary>
        protected override void OnPreLoad()
        {
            try
            {
                args = (InputField[])this.initArgs;
            }
            catch (System.Exception)
            {
                if (this.initArgs is IDictionary<string, object>)
                {
                    var defArgs = (IDictionary<string, object>)this.initArgs;
                    var field = new TextInput
                    {
                        Title = (string)defArgs["title"]
                    };
                    if (defArgs.ContainsKey("password") && (bool)defArgs["password"])
                        field.Password = true;

                    args = new InputField[] { field };
                }
                else
                    throw new AlertException("无效参数");
            }
        }
        /// <summary>
        /// Like TextInputWindow, copies the single text field's answer into the caller's dictionary
        /// under "value".
        /// </summary>
        protected override void OnGetArgs()
        {
            if (this.initArgs is IDictionary<string, object> && this.args[0] is TextInput)
            {
                var defArgs = (IDictionary<string, object>)this.initArgs;
                defArgs["value"] = ((TextInput)this.args[0]).Value;
            }
        }
        /// <summary>
        /// Builds rows as TextInputWindow does, with these differences: heighTitle is honored only
        /// on text fields, a black color is set on the window for every text field, and dropdown
        /// titles get a 15px margin.
        /// </summary>
        protected override void OnLoad()
        {
            var list = Q("body");
            int i = 0;
            foreach (InputField field in args)
            {
                var dv = new Element("div");
                if (field.Hori)
                    dv.SetAttr("hori");
                if (field.Center)
                    dv.SetAttr("center");
                object ov = null;
                if (!string.IsNullOrEmpty(field.PersistKey))
                {
                    string temp = LDB.Cfg.Get(field.PersistKey);
                    if (!string.IsNullOrEmpty(temp))
                        ov = JSON.Decode(temp);
                }
                System.Action action = null;
                if (field is TextInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var text = (TextInput)field;
                    #region
                    if (text.heighTitle != null)
                    {
                        this.SetTitle(text.heighTitle);
                    }
                    #endregion
                    // Runs once for each text field, but it is the same window-wide style each
                    // time.
                    this.SetStyleAttr("color","black");
                    if (ov != null)
                        text.Value = ov.ToString();
                    dv.SetAttr("class", "text");
                    var val = new Element(text.Wide ? "textarea" : "edit").SetAttr("def_btn", "#btn_ok");
                    if (text.Password)
                        val.SetAttr("type", "password");
                    if (!string.IsNullOrEmpty(text.NoValue))
                        val.SetAttr("novalue", text.NoValue);
                    if (!string.IsNullOrEmpty(text.Filter))
                        val.SetAttr("filter", text.Filter);
                    if (text.MaxLength > 0)
                        val.SetAttr("maxlength", text.MaxLength);
                    if (!string.IsNullOrEmpty(text.Value))
                    {
                        if (text.Wide)
                            action = delegate() {  if(!string.IsNullOrEmpty(text.Color))dv.SetStyleAttr("color",text.Color);  val.SetValue(text.Value); };
                        else
                        {
                            val.SetText(text.Value);
                            if (!string.IsNullOrEmpty(text.Color))
                                action = delegate() { dv.SetStyleAttr("color", text.Color); };
                        }
                    }
                    else if (!string.IsNullOrEmpty(text.Color)) {
                        action = delegate() { dv.SetStyleAttr("color", text.Color); };
                    }
                    dv.Append(val);
                }
                else if (field is DecimalInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var number = (DecimalInput)field;
                    if (ov != null)
                        number.Value = ov.ToDecimal();
                    dv.SetAttr("class", "number");
                    var val = new Element("edit").SetAttr("filter", "-0~9.").SetAttr("def_btn", "#btn_ok");
                    if (!string.IsNullOrEmpty(number.NoValue))
                        val.SetAttr("novalue", number.NoValue);
                    val.SetText(number.Value);
                    dv.Append(val);
                }
                else if (field is DateInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var date = (DateInput)field;
                    if (ov != null)
                        date.Value = ov.ToString();
                    dv.SetAttr("class", "date");
                    var val = new Element("widget").SetAttr("type", "date").SetAttr("value", date.Value);
                    dv.Append(val);
                }
                else if (field is TimeInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var time = (TimeInput)field;
                    if (ov != null)
                        time.Value = ov.ToString();
                    dv.SetAttr("class", "time");
                    var val = new Element("widget").SetAttr("type", "time").SetAttr("value", time.Value);
                    dv.Append(val);
                }
                else if (field is DateTimeInput)
                {
                    dv.Append(new Element("div").SetText(field.Title));
                    var datetime = (DateTimeInput)field;
                    if (ov != null)
                        datetime.Value = ov.ToString();
                    dv.SetAttr("class", "dt");
                    var val = new Element("widget").SetAttr("type", "date").SetAttr("datetime").SetAttr("value", datetime.Value);
                    dv.Append(val);
                }
                else if (field is CheckInput)
                {
                    var check = (CheckInput)field;
                    if (ov != null)
                        check.Value = ov.ToBool();
                    dv.SetAttr("class", "check");
                    var val = new Element("widget").SetAttr("type", "checkbox").SetText(field.Title);
                    if (check.Value)
                        val.SetAttr("checked");
                    dv.Append(val);
                }
                else if (field is DropdownInput)
                {
                    dv.Append(new Element("div").SetText(field.Title).SetStyleAttr("margin", "15px"));
                    var opts = (DropdownInput)field;
                    dv.SetAttr("class", "select");
                    var val = new Element("widget").SetAttr("type", "select-dropdown").SetAttr("class", "dd_search");
                    if (field is EditableSelectInput)
                        val.SetAttr("editable");
                    var pop = new Element("popup");
                    if (opts.Options != null)
                    {
                        foreach (var o in opts.Options)
                        {
                            var style = new Element("option").SetAttr("value", o.Key).SetText(o.Value);
                            pop.Append(style);
                        }
                    }
                    if (!string.IsNullOrEmpty(opts.BindSQL))
                    {
                        var rs = DB.Rows(opts.BindSQL, opts.BindArgs ?? new object[] { });
                        foreach (var r in rs)
                        {
                            var style = new Element("option").SetAttr("value", r[0]).SetText(r[1].ToString());
                            pop.Append(style);
                        }
                    }
                    val.Append(pop);
                    dv.Append(val);
                    // Preset choices for the three dropdown subclasses are deferred until after
                    // insertion, as in TextInputWindow.
                    if (field is SelectInput)
                    {
                        var select = (SelectInput)field;
                        if (ov != null)
                            select.Value = ov.ToInteger();
                        action = delegate() { val.SetValue(select.Value); };
                    }
                    else if (field is MultipleSelectInput)
                    {
                        val.SetAttr("class", "dd_checks");
                        var select = (MultipleSelectInput)field;
                        if (ov != null)
                            select.Value = (int[])ov;
                        action = delegate() { val.SetValue(select.Value); };
                    }
                    else if (field is EditableSelectInput)
                    {
                        var select = (EditableSelectInput)field;
                        if (ov != null)
                            select.Value = ov.ToString();
                        action = delegate() { val.SetValue(select.Value); };
                    }
                }
                // Rows go in at index i, so child i matches args[i] for OnSave.
                list.Insert(dv, i);
                if (action != null)
                    action();

                ++i;
            }
            // Removes the image inside the .sys_caption element once all rows exist, just before
            // the window is shown.
            list.Q(".sys_caption img").Destroy();
            ShowWindow(1);
        }
        /// <summary>
        /// The same validation and commit rules as TextInputWindow.OnSave: stop at the first
        /// invalid field, where earlier fields are already updated and persisted, then end with 1
        /// when all pass.
        /// </summary>
        [Click("#btn_ok")]
        void OnSave()
        {
            var list = Q("body");
            int i = 0;
            foreach (InputField field in args)
            {
                var dv = list.Child(i);
                object value = null;
                if (field is TextInput)
                {
                    var text = (TextInput)field;
                    string temp = dv.Child(1).StringValue;
                    if (text.Trim)
                        temp = temp.Trim();
                    if (!text.AllowEmpty && temp == string.Empty)
                    {
                        Alert("请输入有效值", false);
                        dv.Child(1).SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    if (text.Wide && text.MaxLength != 0 && text.MaxLength < temp.Length)
                    {
                        Alert("最大长度不能超过" + text.MaxLength, false);
                        dv.Child(1).SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    value = text.Value = temp;
                }
                else if (field is DecimalInput)
                {
                    var number = (DecimalInput)field;
                    var val = dv.Child(1);
                    if (val.Test("[invalid]"))
                    {
                        Alert("请输入有效数字", false);
                        val.SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    value = number.Value = val.DecimalValue;
                }
                else if (field is DateInput)
                {
                    var date = (DateInput)field;
                    var datestr = dv.Child(1).StringValue;
                    if (date.CheckValid)
                    {
                        if (datestr == string.Empty || datestr == "0000-00-00")
                        {
                            Alert("请输入有效日期", false);
                            return;
                        }
                    }
                    value = date.Value = datestr;
                }
                else if (field is TimeInput)
                {
                    var time = (TimeInput)field;
                    var timestr = dv.Child(1).StringValue;
                    if (time.CheckValid)
                    {
                        if (timestr == string.Empty || timestr == "00:00:00")
                        {
                            Alert("请输入有效时间", false);
                            return;
                        }
                    }
                    value = time.Value = timestr;
                }
                else if (field is DateTimeInput)
                {
                    var datetime = (DateTimeInput)field;
                    var datetimestr = dv.Child(1).StringValue;
                    if (datetime.CheckValid)
                    {
                        if (datetimestr == string.Empty || datetimestr == "0000-00-00 00:00:00")
                        {
                            Alert("请输入有效日期时间", false);
                            return;
                        }
                    }
                    value = datetime.Value = datetimestr;
                }
                else if (field is CheckInput)
                {
                    var check = (CheckInput)field;
                    value = check.Value = dv.Child(0).BoolValue;
                }
                else if (field is SelectInput)
                {
                    var select = (SelectInput)field;
                    value = select.Value = dv.Child(1).IntegerValue;
                }
                else if (field is MultipleSelectInput)
                {
                    var select = (MultipleSelectInput)field;
                    value = select.Value = (int[])dv.Child(1).Value;
                }
                else if (field is EditableSelectInput)
                {
                    var select = (EditableSelectInput)field;
                    value = select.Value = dv.Child(1).StringValue;
                    if (!select.AllowEmpty && select.Value == string.Empty)
                    {
                        Alert("请输入有效值", false);
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(field.PersistKey) && value != null)
                    LDB.Cfg.Set(field.PersistKey, JSON.Stringify(value));
                ++i;
            }
            EndDialog(1);
        }
    }

    /// <summary>
    /// Inherits all of TextInputWindow's behavior; only the window attribute differs, with a height
    /// of 350.
    /// </summary>
    [Window(View = "common/text_input.html", Title = "请输入...", Width = 400, Height = 350)]
    public class HeighTextInputWindow : TextInputWindow
    {

    }
    /// <summary>
    /// Inherits all of TextInputWindow's behavior; only the window attribute differs, with a height
    /// of 180.
    /// </summary>
    [Window(View = "common/text_input.html", Title = "请输入...", Width = 400, Height = 180)]
    public class Heigh2TextInputWindow : TextInputWindow
    {

    }

    /// <summary>
    /// Shows the string passed as args in the #message element once the view loads.
    /// </summary>
    [Window(View = "common/message.html", Title = "提示", Width = 400, Height = 100)]
    class MessageWindow : BaseWindow<string>
    {
        protected override void OnLoad()
        {
            Q("#message").Text = this.args;
        }
        /// <summary>
        /// The message becomes this window's args, which OnLoad writes into #message; the title
        /// defaults to the same text as the window attribute.
        /// </summary>
        public static void Show(Window owner, string message, string title = "提示")
        {
            MessageWindow.DoModal<MessageWindow, string>(owner, null, message, title);
        }
    }
    /// <summary>
    /// Holds only public fields and has no behavior of its own.
    /// </summary>
    public class CommonListPrams
    {
        public string Title;
        public object[] Params;
        public TupleList Head;
        public string Key;
        public bool Single;
        public object Rows;
        public string RowTemplate;
        public TupleList Attrs;
    }
}
