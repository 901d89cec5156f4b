/*
 * Shows a list of failed records in one reused window named "ErrorListWindow". ErrorListParams
 * carries the content and callbacks: title and messages, command buttons, columns, rows, click and
 * double-click delegates, and a flag to count errors. Load clears the stored callbacks, fills the
 * messages and buttons (filtered by a right check), builds the table, and stores the new
 * callbacks. When SumError is set and rows are an IList<object>, it also counts rows per
 * error_code to fill up to four filter boxes and a total. The button and double-click handlers
 * call the stored delegates. OnErrorTypeChange shows or hides rows by the error_code stored on
 * each row.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    public class ErrorListParams
    {
        public string Title;
        /// <summary>
        /// Text for #span_msg. Load hides that element when this is null or empty.
        /// </summary>
        public string Span;
        /// <summary>
        /// Each entry is either an (id, caption) pair or an (id, caption, right) triple. Load shows
        /// a triple only when right is empty or the user has that right.
        /// </summary>
        public TupleList Buttons = new TupleList();
        /// <summary>
        /// Pairs of (field key, header caption). Every row must contain each field key.
        /// </summary>
        public TupleList Head = new TupleList();

        /// <summary>
        /// 定义 items[2] = "test"的行属性
        /// </summary>
        public string RowTemplate;

        /// <summary>
        /// 指定关键字段
        /// null:不设key,
        /// !null：rec_id_key指定的字段的值，会被存进元素的rec_id属性里
        /// </summary>
        public string Key;
        /// <summary>
        /// Load accepts IList&lt;IDictionary&lt;string, object&gt;&gt;,
        /// List&lt;Dictionary&lt;string, object&gt;&gt;, IList&lt;object&gt; of dictionaries, or
        /// IList&lt;Model.Row&gt;. Error counting works only with the IList&lt;object&gt; shape.
        /// </summary>
        public object Rows;


        /// <summary>
        /// 指定每行第一个子级元素添加first属性；【指定后，每行将只显示一个元素】
        /// </summary>
        public bool Single;
        /// <summary>
        /// 单击事件处理
        /// void Click(args..., ErrorListWindow win, eventid)
        /// </summary>
        public Delegate Click;

        /// <summary>
        /// 传递给事件参数
        /// </summary>
        public object[] Params;

        /// <summary>
        /// 双击事件处理
        /// void DblClick(args..., ErrorListWindow win, eventTarget)
        /// </summary>
        public Delegate DblClick;

        /// <summary>
        /// 传递给事件参数
        /// </summary>
        public object[] DblParams;

        /// <summary>
        /// 错误提示
        /// </summary>
        public string Warn;

        /// <summary>
        /// 统计每种错误
        /// </summary>
        public bool SumError;
    }



    [Window(View = "common/error_list.html", ExStyle = ExStyle.WS_EX_APPWINDOW, Title = "错误列表", Width = 850, Height = 400)]
    public class ErrorListWindow : BaseWindow<ErrorListParams>
    {
        /// <summary>
        /// Load copies these from the argument after the table is built. OnClickBtn and OnDblClick
        /// read them.
        /// </summary>
        private Delegate eventClick;
        private object[] eventParams;
        private Delegate eventDblClick;
        private object[] eventDblParams;

        /// <summary>
        /// 显示错误窗体
        /// </summary>
        /// <param name="owner">父窗体</param>
        /// <param name="arg">错误窗体参数对象</param>
        public static ErrorListWindow Show(Window owner, ErrorListParams arg)
        {
            // Reuses the open window so that a new Show replaces its content instead of opening
            // another window.
            ErrorListWindow win = (ErrorListWindow)Window.FromName("ErrorListWindow");
            if (win != null)
            {
                win.Load(arg);
                win.ShowWindow();
                return win;
            }
            else
            {
                return (ErrorListWindow)owner.MakeWindow("ErrorListWindow", arg);
            }
        }

        /// <summary>
        /// 显示错误窗体
        /// </summary>
        /// <param name="owner">父窗体</param>
        /// <param name="errorList">错误数据集</param>
        /// <param name="title">标题（可选）</param>
        /// <param name="orderNo">编号列标题（可选）</param>
        /// <param name="error">错误列标题（可选）</param>
        public static ErrorListWindow Show(Window owner, IList errorList, string title = "失败列表", string orderNo = "编号", string error = "错误原因")
        {
            // Returns null without opening anything when there is nothing to show, so callers must
            // allow a null result.
            if (errorList == null || errorList.Count <= 0)
                return null;
            // Rows passed to this overload need order_id, order_no and error fields, because Key
            // and both Head columns read them from every row.
            var arg = new ErrorListParams
            {
                Title = title,
                Key = "order_id",
                Head = new TupleList{
                    {"order_no", orderNo},
                    {"error", error}
                },
                Rows = errorList
            };
            return Show(owner, arg);
        }

        /// <summary>
        /// Hides the window with SW_HIDE instead of closing it.
        /// </summary>
        public void Hide()
        {
            ShowWindow(SW_HIDE);
        }

        protected override void OnLoad()
        {
            // Load fills the window before ShowWindow makes it visible.
            Load(args);
            ShowWindow();
        }

        private void Load(ErrorListParams arg)
        {
            // Clears the callbacks of an earlier load first, so none of them stays active while
            // this load runs.
            eventClick = null;
            eventParams = null;
            eventDblClick = null;
            eventDblParams = null;

            #region set wnd

            // An empty Title leaves the current title as it is. This matters when the window is
            // reused.
            if (!String.IsNullOrEmpty(arg.Title)) SetTitle(arg.Title);

            if (!String.IsNullOrEmpty(arg.Span))
            {
                Q("#span_msg").SetStyleAttr("display", "block");
                Q("#span_msg").SetValue(arg.Span);
            }
            else
            {
                Q("#span_msg").SetStyleAttr("display", "none");
            }
            if (!String.IsNullOrEmpty(arg.Warn))
            {
                Q("#warn_msg").SetStyleAttr("display", "block");
                Q("#warn_msg").SetValue(arg.Warn);
            }

            Element cmdbar = Q(".cmdbar");
            // The bar is rebuilt on every load, so buttons from a previous argument do not pile
            // up.
            cmdbar.Clear();
            if (arg.Buttons != null)
            {
                bool has = false;
                foreach (var item in arg.Buttons)
                {
                    // Entries of any type other than the two tuple shapes throw
                    // InvalidCastException at the pair cast in the else branch.
                    if (item is Tuple<string, string, string>)
                    {
                        var tuple = (Tuple<string, string, string>)item;
                        var right = tuple.Item3;
                        if (String.IsNullOrEmpty(right) || ModelUtils.HasRight(right))
                        {
                            cmdbar.Append(new Element("btn", tuple.Item2).SetAttr("id", tuple.Item1));
                            has = true;
                        }
                    }
                    else
                    {
                        var tuple = (Tuple<string, string>)item;
                        cmdbar.Append(new Element("btn", tuple.Item2).SetAttr("id", tuple.Item1));
                        has = true;
                    }
                }

                // The tooltip is set only when the view has this checkbox, and only when Buttons
                // is non-null.
                if (Q("#check_batch_merge") != null)
                {
                    Q("#check_batch_merge").SetAttr("title", "功能说明：\n\n\r强制合并时不校验“同名未合并”标记，对选中订单\r进行同名判断，订单同名判断条件遵循[订单合并]策\r略中的同名判断条件");
                }

                // The bar is made visible only when at least one button was actually appended.
                if (has) cmdbar.SetStyleAttr("display", "block");
            }

            Element list = Q("#error_list");
            list.Clear();

            // Same " >tr" suffix as in the list window, so "tpl" becomes "tpl >tr".
            if (arg.RowTemplate != null) list.SetAttr("row_template", arg.RowTemplate + " >tr");

            Element header = new Element("tr").SetAttr("class", "header");
            foreach (var col in arg.Head)
                header.Append(new Element("td", col.Item2).SetAttr("hf", col.Item1));
            list.Append(header);

            // error_count maps each positive code to its number of rows. error_name keeps the name
            // from the first row seen with that code.
            var error_count = new Dictionary<int, int>();
            var error_name = new Dictionary<int, string>();
            string rec_id_key = arg.Key;
            bool is_single = arg.Single;

            // Same shape dispatch as the list window. Because IList is invariant, a
            // List<Dictionary<string, object>> reaches the second branch.
            if (arg.Rows is IList<IDictionary<string, object>>)
            {
                foreach (var row in (IList<IDictionary<string, object>>)arg.Rows)
                {
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", row[rec_id_key], false);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        Element td = new Element("td", row[key] == null ? string.Empty : row[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty, false);
                            is_first = false;
                        }
                        header.Append(td, false);
                    }
                    list.Append(header, false);
                }
            }
            else if (arg.Rows is List<Dictionary<string, object>>)
            {
                foreach (var row in (List<Dictionary<string, object>>)arg.Rows)
                {
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", row[rec_id_key], false);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        Element td = new Element("td", row[key] == null ? string.Empty : row[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty, false);
                            is_first = false;
                        }
                        header.Append(td, false);
                    }
                    list.Append(header, false);
                }
            }
            else if (arg.Rows is IList<object>)
            {
                foreach (var row in (IList<object>)arg.Rows)
                {
                    var row2 = (IDictionary<string, object>)row;
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", row2[rec_id_key], false);
                    }
                    bool is_first = true;

                    // Counting happens only in this branch, so with other row shapes SumError has
                    // no effect and the filter bar stays hidden.
                    if (arg.SumError)
                    {
                        //统计错误次数
                        var code = row2["error_code"] == null ? 0 : row2["error_code"].ToInteger();
                        // Rows with code 0, including those whose error_code is null, are not
                        // counted but still get code 0 stored below. Example: codes 5, 5, 7 give
                        // error_count {5:2, 7:1}.
                        if (code > 0)
                        {
                            if (error_count.ContainsKey(code))
                            {
                                error_count[code] = error_count.GetValue(code, 0) + 1;
                            }
                            else
                            {
                                error_count.Add(code, 1);
                                // When a new positive code is first met, the row's error_name must
                                // be non-null, or ToString throws.
                                error_name.Add(code, row2["error_name"].ToString());
                            }
                        }
                        // The code is stored on the tr so OnErrorTypeChange can match rows through
                        // GetData.
                        header.SetData("error_code", code);
                    }

                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        Element td = new Element("td", row2[key] == null ? string.Empty : row2[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty, false);
                            is_first = false;
                        }
                        header.Append(td, false);
                    }
                    list.Append(header, false);
                }
            }
            else
            {
                foreach (var row in (IList<Model.Row>)arg.Rows)
                {
                    header = new Element("tr");
                    if (rec_id_key != null)
                    {
                        header.SetAttr("rec_id", row[rec_id_key], false);
                    }
                    bool is_first = true;
                    foreach (var item in arg.Head)
                    {
                        string key = item.Item1;
                        Element td = new Element("td", row[key] == null ? string.Empty : row[key]).SetAttr("field", key);
                        if (is_first && !is_single)
                        {
                            td.SetAttr("first", string.Empty, false);
                            is_first = false;
                        }
                        header.Append(td, false);
                    }
                    list.Append(header, false);
                }

            }
            // A single Update runs after every row has been appended.
            list.Update();
            #endregion

            eventClick = arg.Click;
            eventDblClick = arg.DblClick;
            eventParams = arg.Params;
            eventDblParams = arg.DblParams;

            // The filter bar is shown only when at least one row had a positive error code.
            if (error_count.Count > 0)
            {
                Q(".flat_bar").SetStyleAttr("display", "block");
                // Clears any display none left on boxes 1 to 4 by an earlier load.
                for (int j = 1; j < 5; j++)
                {
                    Q("#error_box" + j).SetStyleAttr("display", null);
                }

                int all_val = 0;


                // Sorts by count, largest first. The loops below fill the boxes in this order, so
                // box 1 gets the most frequent code.
                error_count = error_count.OrderByDescending(p => p.Value).ToDictionary(p => p.Key, p => p.Value);
                //<=3个错误类型
                if (error_count.Count <= 3)
                {
                    // With three or fewer codes, boxes 1 to n get a code, name and count, and the
                    // remaining boxes up to 4 are hidden. Example: two codes fill boxes 1 and 2
                    // and hide boxes 3 and 4.
                    int i = 1;
                    foreach (var key in error_count.Keys)
                    {
                        // Each filled box starts checked, which matches the rows being visible at
                        // first.
                        Q("#error_box" + i).SetAttr("error_code", key).SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                        Q("#error_name" + i).SetText(error_name.GetValue(key, "错误"));
                        var val = error_count.GetValue(key, 0);
                        Q("#error_count" + i).SetText(val);
                        all_val += val;
                        i++;
                    }
                    for (; i < 5; i++)
                    {
                        Q("#error_box" + i).SetStyleAttr("display", "none");
                    }
                    // With every box checked, the #error_box checkbox is checked too.
                    Q("#error_box").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                }
                else
                {
                    // With more than three codes, the top three get boxes 1 to 3 and the rest are
                    // summed into box 4. Example: counts 5, 4, 2, 1, 1 show 5, 4 and 2 in boxes 1
                    // to 3, an other count of 2 and a total of 13. Box 4 gets no error_code
                    // attribute here.
                    int i = 1;
                    int other_val = 0;
                    foreach (var key in error_count.Keys)
                    {
                        if (i < 4)
                        {
                            Q("#error_box" + i).SetAttr("error_code", key).SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                            Q("#error_name" + i).SetText(error_name.GetValue(key, "错误"));
                            var val = error_count.GetValue(key, 0);
                            Q("#error_count" + i).SetText(val);
                            all_val += val;
                        }
                        else
                        {
                            var val = error_count.GetValue(key, 0);
                            other_val += val;
                            all_val += val;
                        }

                        i++;
                    }

                    Q("#error_other_count").SetText(other_val);
                    Q("#error_box4").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                    Q("#error_box").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                }

                // The total includes every counted row, including those summed into the other
                // count.
                Q("#total_error_count").SetText(all_val);
            }
            else
            {
                Q(".flat_bar").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Calls the Click delegate with Params first, then this window, then the clicked button's
        /// id. Example: Params {x} gives Click(x, win, id). The delegate's parameters must match,
        /// or DynamicInvoke throws.
        /// </summary>
        [Click("btn")]
        void OnClickBtn(Element e)
        {
            if (eventClick != null)
            {
                if (eventParams != null)
                {
                    object[] args = new object[eventParams.Length + 2];
                    Array.Copy(eventParams, 0, args, 0, eventParams.Length);
                    args[eventParams.Length] = this;
                    args[eventParams.Length + 1] = e.Attr("id");
                    try
                    {
                        eventClick.DynamicInvoke(args);
                    }
                    catch (System.Reflection.TargetInvocationException exception)
                    {
                        // Walks down to the innermost exception and rethrows it, so the caller
                        // sees the handler's own exception and not the reflection wrapper.
                        Exception src = exception;
                        while (src.InnerException != null) src = src.InnerException;
                        throw src;
                    }

                }
                else
                {
                    try
                    {
                        eventClick.DynamicInvoke(this, e.Attr("id"));
                    }
                    catch (System.Reflection.TargetInvocationException exception)
                    {
                        // This path rethrows only the direct inner exception of the reflection
                        // wrapper.
                        throw exception.InnerException;
                    }
                }
            }
        }

        [Click(".error_box")]
        private void OnErrorTypeChange(Element e, BehaviorArguments evt)
        {
            // BoolValue gives the checkbox's state after the click. That state decides whether the
            // matching rows are shown or hidden.
            var isChecked = e.BoolValue;
            var code = e.AttrInt("error_code");
            // A positive code belongs to one of boxes 1 to 3 and affects only rows with that exact
            // code.
            if (code > 0)
            {
                if (isChecked)
                {
                    // Only data rows are visited. The header row is excluded by the
                    // tr:not(.header) filter.
                    Q("#error_list").ForEach(element =>
                        {
                            var c = element.GetData("error_code", 0);
                            if (c == code)
                            {
                                element.RemoveAttr("hidden");
                            }
                        }, "tr:not(.header)");

                    //如果其它的复选框全选中了，则勾选全部复选框
                    int i = 1;
                    // After a box is checked, #error_box is checked too, but only when boxes 1 to
                    // 4 all read as checked.
                    bool all = true;
                    for (; i < 5; i++)
                    {
                        if (!Q("#error_box" + i).BoolValue)
                        {
                            all = false;
                            break;
                        }
                    }
                    if (all)
                    {
                        Q("#error_box").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                    }
                }
                else
                {
                    Q("#error_list").ForEach(element =>
                        {
                            var c = element.GetData("error_code", 0);
                            if (c == code)
                            {
                                element.SetAttr("hidden", string.Empty);
                            }
                        }, "tr:not(.header)");

                    // Unchecking any single code box always unchecks #error_box.
                    Q("#error_box").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                }
            }
            else if (code == -1)
            {
                if (isChecked)
                {
                    Q("#error_list").ForEach(element =>
                    {
                        element.RemoveAttr("hidden");
                    }, "tr:not(.header)");
                    for (int i = 1; i < 5; i++)
                    {
                        Q("#error_box" + i).SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                    }
                }
                else
                {
                    Q("#error_list").ForEach(element =>
                    {
                        element.SetAttr("hidden", string.Empty);
                    }, "tr:not(.header)");

                    for (int i = 1; i < 5; i++)
                    {
                        Q("#error_box" + i).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    }
                }
            }
            else
            {
                // Any other code is handled as the "other" box. It affects rows whose code matches
                // none of boxes 1 to 3, which includes rows stored with code 0.
                var error_code1 = Q("#error_box1").AttrInt("error_code");
                var error_code2 = Q("#error_box2").AttrInt("error_code");
                var error_code3 = Q("#error_box3").AttrInt("error_code");
                if (isChecked)
                {
                    Q("#error_list").ForEach(element =>
                    {
                        var c = element.GetData("error_code", 0);
                        if (c != error_code1 && c != error_code2 && c != error_code3)
                        {
                            element.RemoveAttr("hidden");
                        }
                    }, "tr:not(.header)");

                    //如果其它的复选框全选中了，则勾选全部复选框
                    int i = 1;
                    bool all = true;
                    for (; i < 5; i++)
                    {
                        if (!Q("#error_box" + i).BoolValue)
                        {
                            all = false;
                            break;
                        }
                    }
                    if (all)
                    {
                        Q("#error_box").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                    }
                }
                else
                {
                    Q("#error_list").ForEach(element =>
                    {
                        var c = element.GetData("error_code", 0);
                        if (c != error_code1 && c != error_code2 && c != error_code3)
                        {
                            element.SetAttr("hidden", string.Empty);
                        }
                    }, "tr:not(.header)");

                }
            }
            // Calls the list's fix_seq script after every toggle, whichever branch ran.
            Q("#error_list").Xcall("fix_seq");
        }

        [DblClickTR("#error_list")]
        private void OnDblClick(Element e, BehaviorArguments evt)
        {
            // Calls the DblClick delegate with DblParams first, then this window, then the event
            // target. With no DblParams, the call is DblClick(win, target).
            if (eventDblClick != null)
            {
                object[] args;
                if (eventDblParams != null)
                {
                    args = new object[eventDblParams.Length + 2];
                    Array.Copy(eventDblParams, 0, args, 0, eventDblParams.Length);
                    args[eventDblParams.Length] = this;
                    args[eventDblParams.Length + 1] = evt.Target;
                }
                else
                {
                    args = new object[] { this, evt.Target };
                }
                try
                {
                    eventDblClick.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException exception)
                {
                    // Rethrows the handler's own exception instead of the reflection wrapper.
                    throw exception.InnerException;
                }
            }
        }

    }
}
