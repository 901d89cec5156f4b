/*
 * Extension methods on Htmlayout Element that turn marked-up form and grid elements into parameter
 * dictionaries and push data back into them. Query and input readers walk descendants chosen by
 * attribute selectors such as [qp] and [field] and flatten their values. Row helpers treat the
 * element as a table: its first fixedrows children are fixed rows, and its checked, non-hidden tr
 * children are the selection, identified by rec_id. The Db* binders put the SQL in front of the
 * converted parameters, call a named element method through Xcall and turn error results into
 * DbException. The Bind overloads pass JSON text to two InternalCall hooks.
 */
using Htmlayout;

using CommonUtil;

using System;
using System.Collections;
using System.Collections.Generic;

using System.Text;

using System.Runtime.InteropServices;

using System.Runtime.CompilerServices;
using LorreZo.Model;

namespace LorreZo.Control
{
    public static class ElementExtension
    {
        /// <summary>
        /// Has no managed body: with InternalCall the hosting runtime supplies the implementation.
        /// Bind(row, ...) passes it the row as JSON object text with uppercased keys, together with
        /// the uppercased key name.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern void InternalBind1(Element self, string rowJson, string recIdKey, string refSQL, string[] attrs);
        /// <summary>
        /// Supplied by the runtime like InternalBind1; the Bind(sql, ...) overloads pass all
        /// parameters to it as one JSON string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern void InternalBind2(Element self, string sql, string psJson);

        #region 查询条件处理...
        //1.查询条件

        public static Dictionary<string, object> ToQueryParam(this Element self, string qpselector = "[qp]")
        {
            // Adds one entry per element matched by qpselector, keyed by its qp attribute, and a
            // later element with the same qp overwrites an earlier one. Elements without qp, or
            // carrying a local attribute, are left out.
            Dictionary<string, object> qps = new Dictionary<string, object>();
            self.ForEach(x =>
            {
                string qp = x.Attr("qp");
                if (string.IsNullOrEmpty(qp))
                    return false;
                if (x.AttrExists("local"))
                    return false;
                // Without a defval attribute the default depends on the control type, so an
                // untouched date control reading "0000-00-00" or time control reading "00:00:00"
                // is omitted. A defval that is present but empty makes an empty value count as the
                // default.
                string defVal = x.Attr("defval");
                if (defVal == null)
                {
                    switch (x.CtrlType())
                    {
                        case CtlType.CTL_DATE: defVal = "0000-00-00"; break;
                        case CtlType.CTL_TIME: defVal = "00:00:00"; break;
                        default: defVal = string.Empty; break;
                    }
                }
                // Values are flattened to text: null gives "", a bool gives "1" or "0", arrays are
                // joined with commas (int[] {3, 4} gives "3,4"), and anything else goes through
                // Convert.ToString.
                object v = x.Value;
                string value;
                if (v == null)
                    value = string.Empty;
                else if (v is string)
                    value = (string)v;
                else if (v is bool)
                    value = (bool)v ? "1" : "0";
                else if (v is int[])
                    value = string.Join(",", (int[])v);
                else if (v is object[])
                    value = string.Join(",", (object[])v);
                else
                    value = Convert.ToString(v);
                // A value equal to the default is dropped unless the element has send_qp, which
                // forces it to be sent even when unchanged.
                if (value == defVal && !x.AttrExists("send_qp"))
                    return false;
                qps[qp] = value;
                return false;
            }, qpselector);
            return qps;
        }

        #endregion

        #region 取Input内容
        //获取field属性构成各个元素的集合

        public static Element Field(this Element self, string name)
        {
            // Looks first for the first descendant whose field attribute equals name. If there is
            // none, self is returned when its own field is name, and otherwise null.
            var r = self.Q($"[field='{name}']");
            if (r == null)
            {
                if (self.Attr("field") != name)
                    return null;
                r = self;
            }
            return r;
        }
        
        public static Dictionary<string, object> Inputs(this Element self, string selector = "[field]:not([not_update]):not([not_insert])")
        {
            // The default selector leaves out fields marked not_update or not_insert. Values are
            // stored as the raw Value objects, and a repeated field name keeps the last element's
            // value.
            var data = new Dictionary<string, object>();
            self.ForEach(e =>
            {
                var n = e.Attr("field");
                if (string.IsNullOrEmpty(n))
                    return false;
                data[n] = e.Value;
                return false;
            }, selector);
            return data;
        }
        public static Dictionary<string, object> Fields(this Element self, bool searchAttr, params string[] fields)
        {
            // Sorts the caller's array in place because Array.BinarySearch below needs sorted
            // input, so a caller that reuses the array sees it reordered.
            Array.Sort(fields);
            var data = new Dictionary<string, object>();
            self.ForEach(e =>
            {
                string n = e.Attr("field");
                if (!string.IsNullOrEmpty(n) && Array.BinarySearch(fields, n) >= 0)
                {
                    data[n] = e.Value;
                }
                return false;
            }, "[field]");
            // Only self's own attributes are scanned: data-x is stored under x, and rec_id under
            // its own name, when those names are requested. These run after the descendant walk,
            // so data-price="3" replaces a price field value already collected.
            if (searchAttr)
            {
                for (int i = 0, end = self.AttrCount; i < end; i++)
                {
                    string key = self.AttrName(i);
                    if (key.StartsWith("data-"))
                    {
                        key = key.Substring(5);
                        if (Array.BinarySearch(fields, key) >= 0)
                            data[key] = self.Attr(i);
                    }
                    else if (key == "rec_id" && Array.BinarySearch(fields, key) >= 0)
                    {
                        data[key] = self.Attr(i);
                    }
                }
            }
            return data;
        }
        public static List<Dictionary<string, object>> Fields(this Element self, string selector, string recIdName, params string[] fields)
        {
            // Builds one dictionary per element matched by selector, each from Fields(true,
            // fields) on that element, so listed data- attributes and rec_id are included. With a
            // non-empty recIdName, the element's RecId() is added under that key and overwrites a
            // field of the same name.
            var list = new List<Dictionary<string, object>>();
            bool withRecId = !string.IsNullOrEmpty(recIdName);
            self.ForEach(element =>
            {
                var data = element.Fields(true, fields);
                if (withRecId)
                {
                    data[recIdName] = element.RecId();
                }
                
                list.Add(data);
            }, selector);
            return list;
        }
        public static List<Dictionary<string, object>> RightFields(this Element self, string selector, string recIdName, params string[] fields)
        {
            var list = Fields(self, selector, recIdName, fields);
            foreach (var data in list)
            {
                // Matching keys are collected in a separate pass and then overwritten, so each
                // value equal to the "无权限" marker becomes an empty string while its key stays.
                List<string> removeKeys = new List<string>();
                foreach (KeyValuePair<string, object> kv in data)
                {
                    if ("无权限".Equals(kv.Value))
                    {
                        removeKeys.Add(kv.Key);
                    }
                }
                foreach (var key in removeKeys)
                {
                    data[key] = string.Empty;
                }
            }
            return list;
        }
        //当前元素内的某选择器是否存在并且不是“无权限”
        public static bool RightAndExists(this Element self, string selector)
        {
            // Builds a comma-joined selector td[field='name'][invalid] for each trimmed name whose
            // field is missing or not marked "无权限". For example, "a, b" with b marked gives
            // td[field='a'][invalid]. The result is true when any such cell exists under self.
            var tmp = string.Empty;
            var sels = selector.Split(',');
            foreach (var sel in sels)
            {
                var s = sel.Trim();
                // Field returns null for an unknown name, so StringValue is read only when a
                // field was found.
                var f = self.Field(s);
                if (f != null && "无权限".Equals(f.StringValue))
                {
                    continue;
                }
                if (tmp.Length > 0)
                    tmp += ",";
                tmp = tmp + "td[field='" + s + "'][invalid]";
            }
            return self.Exists(tmp);
        }
        #endregion

        #region rows操作
        //行操作

        public static IEnumerable<Element> Rows(this Element self)
        {
            // Skips the first fixedrows children and yields the rest lazily, reading ChildrenCount
            // once when enumeration starts.
            int idx = self.AttrInt("fixedrows"), end = self.ChildrenCount;
            for (; idx < end; idx++)
            {
                yield return self.Child(idx);
            }
        }

        //行数；
        public static int RowCount(this Element self)
        {
            // Counts the same children that Rows yields: with 12 children and fixedrows="2" the
            // count is 10.
            int fixes = self.AttrInt("fixedrows");
            int end = self.ChildrenCount;
            return end - fixes;
        }

        //选中的行id
        public static List<int> SelectedRowsId(this Element self, bool distinct = false)
        {
            // Takes the checked, non-hidden tr children of self and reads rec_id through the
            // native attribute call on each raw handle. A missing or empty rec_id gives 0, and
            // text that is not an integer makes int.Parse throw.
            List<int> ids = new List<int>();
            if(distinct)
            {
                // With distinct set, the map keeps only the first occurrence of each id, so ids 4,
                // 4, 9 come back as 4, 9 in walk order.
                var map = new Dictionary<long, bool>();
                self.RawForEach(h =>
                {
                    IntPtr valPtr = IntPtr.Zero;
                    Element.HtmlayoutNative.HTMLayoutGetAttributeByName(new HandleRef(null, h), "rec_id", out valPtr);
                    string val = Marshal.PtrToStringUni(valPtr);
                    int id = 0;
                    if (!string.IsNullOrEmpty(val))
                        id = int.Parse(val);
                    if (map.ContainsKey(id))
                        return false;
                    else
                        map[id] = true;
                    ids.Add(id);
                    return false;
                }, ":root > tr:checked:not([hidden])");
            }
            else
            {
                self.RawForEach(h =>
                {
                    IntPtr valPtr = IntPtr.Zero;
                    Element.HtmlayoutNative.HTMLayoutGetAttributeByName(new HandleRef(null, h), "rec_id", out valPtr);
                    string val = Marshal.PtrToStringUni(valPtr);
                    int id = 0;
                    if (!string.IsNullOrEmpty(val))
                        id = int.Parse(val);
                    ids.Add(id);
                    return false;
                }, ":root > tr:checked:not([hidden])");
            }

            return ids;
        }
        public static List<long> SelectedLongRowsId(this Element self, bool distinct = false)
        {
            // Walks the rows the same way as SelectedRowsId but parses rec_id as long, for ids
            // beyond the int range; missing ids give 0 and distinct keeps first occurrences.
            List<long> ids = new List<long>();
            if (distinct)
            {
                var map = new Dictionary<long, bool>();
                self.RawForEach(h =>
                {
                    IntPtr valPtr = IntPtr.Zero;
                    Element.HtmlayoutNative.HTMLayoutGetAttributeByName(new HandleRef(null, h), "rec_id", out valPtr);
                    string val = Marshal.PtrToStringUni(valPtr);
                    long id = 0;
                    if (!string.IsNullOrEmpty(val))
                        id = long.Parse(val);
                    if (map.ContainsKey(id))
                        return false;
                    else
                        map[id] = true;
                    ids.Add(id);
                    return false;
                }, ":root > tr:checked:not([hidden])");
            }
            else
            {
                self.RawForEach(h =>
                {
                    IntPtr valPtr = IntPtr.Zero;
                    Element.HtmlayoutNative.HTMLayoutGetAttributeByName(new HandleRef(null, h), "rec_id", out valPtr);
                    string val = Marshal.PtrToStringUni(valPtr);
                    long id = 0;
                    if (!string.IsNullOrEmpty(val))
                        id = long.Parse(val);
                    ids.Add(id);
                    return false;
                }, ":root > tr:checked:not([hidden])");
            }
            return ids;
        }
        //所有行的id
        public static List<int> AllRowsId(this Element self)
        {
            // fixes is the last fixed-row index. Each matched tr whose own element index is at or
            // below it is skipped, so with fixedrows="2" the rows at indexes 0 and 1 are dropped.
            // The remaining rows give rec_id as an int, or 0 when it is absent.
            int fixes = self.AttrInt("fixedrows") - 1;
            List<int> ids = new List<int>();
            self.RawForEach(h =>
            {
                HandleRef href = new HandleRef(null, h);
                int idx = 0;
                Element.HtmlayoutNative.HTMLayoutGetElementIndex(href, out idx);
                if (idx <= fixes)
                    return false;
                IntPtr valPtr = IntPtr.Zero;
                Element.HtmlayoutNative.HTMLayoutGetAttributeByName(href, "rec_id", out valPtr);
                string val = Marshal.PtrToStringUni(valPtr);
                int id = 0;
                if (!string.IsNullOrEmpty(val))
                    id = int.Parse(val);
                ids.Add(id);
                return false;
            }, "tr");
            return ids;
        }
        //多选个数
        public static int SelectMultipleCheck(this Element self)
        {
            // Counts checked visible rows past the fixed ones but never goes beyond 2: once count
            // exceeds 1 the callback returns true without incrementing. Callers can therefore only
            // tell none, one, or more than one.
            int fixes = self.AttrInt("fixedrows") - 1;
            int count = 0;
            self.ForEach(e => {
                if (e.Index <= fixes || count > 1)
                    return true;
                ++count;
                return false;
            }, "tr:checked:not([hidden])");
            return count;
        }

        //唯一选中的行
        public static Element SelectedRow(this Element self)
        {
            // Returns the first checked, visible tr child that is not a .header row; SelectedRows
            // below returns all of them with the same filter.
            return self.Q(":root > tr:checked:not([hidden]):not(.header)");
        }
        //全部选中的行
        public static List<Element> SelectedRows(this Element self)
        {
            return self.A(":root > tr:checked:not([hidden]):not(.header)");
        }

        #endregion
        #region Option方法

        //当前选择的Option
        public static Element SelectedOption(this Element self)
        {
            // Returns the first checked option anywhere under self, including inside its popup.
            return self.Q(":root option:checked");
        }

        //装入option
        public static Element FillOptions(this Element self, OptionList arr, bool empty = true)
        {
            // Options go into the popup child. When empty is set the popup is cleared first;
            // otherwise new options are appended after the existing ones. Each tuple supplies the
            // value (Item1), the text (Item2) and, when non-empty, a title (Item3).
            var popup = self.Q("popup");
            if (empty)
                popup.Clear(true);
            object v0 = null;
            foreach (Tuple<object, object, object> t in arr)
            {
                if (v0 == null)
                    v0 = t.Item1;
                Element opt = new Element("option", t.Item2)
                    .SetAttr("value", t.Item1, true);
                if (t.Item3 != null && t.Item3.ToString() != string.Empty)
                    opt.SetAttr("title", t.Item3, true);
                popup.Append(opt, true);
            }
            // The control is set to the first non-null Item1 seen; an empty list leaves the
            // current value untouched.
            if (v0 != null)
                self.SetValue(v0, true);
            return self;
        }
        //装入option

        public static Element FillOptions(this Element self, IDictionary dict, bool empty = true)
        {
            // Works like the tuple overload, with each key as the option value and the ToString of
            // the key's mapped value as the text. Option order follows the dictionary's key
            // enumeration.
            var popup = self.Q("popup");
            if (empty)
                popup.Clear(true);
            object v0 = null;
            foreach (var t in dict.Keys)
            {
                // This first value is taken from the key, as option values are set from the keys.
                if (v0 == null)
                    v0 = t;
                Element opt = new Element("option", dict[t].ToString())
                    .SetAttr("value", t, true);
                popup.Append(opt, true);
            }
            if (v0 != null)
                self.SetValue(v0, true);
            return self;
        }

        #endregion

        #region Data方法
        //元素data读取

        public static int GetData(this Element self, string name, int def = 0)
        {
            // Reads data-name. A missing or empty attribute returns def, while non-numeric text
            // makes int.Parse throw. The long, decimal and bool overloads follow the same rule.
            var v = self.Attr("data-" + name);
            if (string.IsNullOrEmpty(v))
                return def;
            return int.Parse(v);
        }
        public static long GetData(this Element self, string name, long def)
        {
            var v = self.Attr("data-" + name);
            if (string.IsNullOrEmpty(v))
                return def;
            return long.Parse(v);
        }
        /// <summary>
        /// Unlike the numeric overloads, only a missing attribute returns def, so data-name=""
        /// yields an empty string.
        /// </summary>
        public static string GetData(this Element self, string name, string def)
        {
            string v = self.Attr("data-" + name);
            if (v == null)
                return def;
            return v;
        }
        public static decimal GetData(this Element self, string name, decimal def)
        {
            var v = self.Attr("data-" + name);
            if (string.IsNullOrEmpty(v))
                return def;
            return decimal.Parse(v);
        }
        public static bool GetData(this Element self, string name, bool def)
        {
            var v = self.Attr("data-" + name);
            if (string.IsNullOrEmpty(v))
                return def;
            // Accepts "true" or "false" in any case; otherwise the text must be an integer, and
            // any non-zero value is true. So "2" gives true, "0" gives false, and "yes" throws.
            var av = v.ToLower();
            if (av == "false")
                return false;
            if (av == "true")
                return true;
            return int.Parse(v) != 0;
        }

        /// <summary>
        /// T must be a type that Convert.ChangeType can produce from a string, such as double or
        /// DateTime; otherwise the conversion throws.
        /// </summary>
        public static T GetData<T>(this Element self, string name, T def = default(T))
        {
            var v = self.Attr("data-" + name);
            if (string.IsNullOrEmpty(v))
                return def;
            return (T)Convert.ChangeType(v, typeof(T));
        }

        /// <summary>
        /// Stores val.ToString() under data-name, so a null val throws; update is passed through to
        /// SetAttr.
        /// </summary>
        public static Element SetData(this Element self, string name, object val, bool update = true)
        {
            self.SetAttr("data-" + name, val.ToString(), update);
            return self;
        }

        #endregion

        #region 数据操作




        //填充第一行option
        public static Element SelectFirstOption(this Element self)
        {
            // Sets the control to the first option in its popup, using the option's value
            // attribute or, when it has none, its text. With no options nothing changes.
            Element first = self.Q("popup > option");
            if (first == null)
                return self;
            var val = first.Attr("value");
            if (val == null)
                val = first.Text;
            self.SetValue(val, true);
            return self;
        }
        #endregion

        #region 数据接口

        /// <summary>
        /// Turns a bind result into an exception. A dictionary whose code is not 0 throws
        /// DbException with its error, its code and the optional sub_code, which is null when
        /// absent. A bare false throws with code -1, and any other result passes.
        /// </summary>
        private static void CheckDbBindException(object ret)
        {
            if (ret is Dictionary<string, object>)
            {
                var dict = (Dictionary<string, object>)ret;
                if ((int)dict["code"] != 0)
                {
                    object sub_code;
                    dict.TryGetValue("sub_code", out sub_code);
                    throw new Model.DbException((string)dict["error"], (int)dict["code"], (string)sub_code);
                }
            }
            else if (ret is bool && (bool)ret == false)
            {
                throw new Model.DbException("未知错误", -1, null);
            }
        }
        /// <summary>
        /// Shared path of the Db* binders: the arguments become [sql, ps...], go to the element
        /// method named by method, and the result is checked before being returned. For example,
        /// DbBind("q", 1, 2) ends in Xcall("bind", ["q", 1, 2]).
        /// </summary>
        static object DbBind(Element self, string method, string sql, params object[] ps)
        {
            CommonUtil.Utils.checkGC();
            object[] pars = new object[ps.Length + 1];
            pars[0] = sql;
            Array.Copy(ps, 0, pars, 1, ps.Length);
            object ret = self.Xcall(method, pars);
            CheckDbBindException(ret);
            return ret;
        }
        public static object DbBind(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "bind", sql, ConvertCallParams(sql, 0, ps));
        }
        /// <summary>
        /// Starts conversion at index 1, so ps[0] is passed as given even when it is a list or
        /// other object; DbPageBind2 does the same.
        /// </summary>
        public static object DbBind2(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "bind2", sql, ConvertCallParams(sql, 1, ps));
        }
        public static object DbBindIds(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "bind_ids", sql, ConvertCallParams(sql, 0, ps));
        }
        public static object DbPageBind(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "page_bind", sql, ConvertCallParams(sql, 0, ps));
        }
        public static object DbPageBindCount(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "query_count", sql, ConvertCallParams(sql, 0, ps));
        }
        #region 处理绑定时少数据的情况
        /// <summary>
        /// Both selectors come from e's last_page_btn and goto_page_btn attributes but are resolved
        /// under self. #inp_page_no is hidden along with the goto button, and nothing happens
        /// unless e has skip_row_count.
        /// </summary>
        public static void skipRowCount(Element e, Element self)
        {
            // 点击末页之后，executor会多发送一个请求，这个请求的结果会覆盖掉末页的数据
            // 这里方便起见直接把末页按钮和转到xx页去掉。在绑定完成后的OnRefresh中再重新恢复那些按钮
            if (e.AttrExists("skip_row_count"))
            {
                if (e.AttrExists("last_page_btn"))
                {
                    var test = e.Attr("last_page_btn");
                    var ele = self.Q(e.Attr("last_page_btn").ToString());
                    self.Q(e.Attr("last_page_btn").ToString()).SetStyleAttr("display", "none");
                }
                if (e.AttrExists("goto_page_btn"))
                {
                    self.Q(e.Attr("goto_page_btn").ToString()).SetStyleAttr("display", "none");
                    self.Q("#inp_page_no").SetStyleAttr("display", "none");
                }
            }

        }
        #endregion
        public static object DbPageBind2(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "page_bind2", sql, ConvertCallParams(sql, 1, ps));
        }
        public static object DbBindList(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "bind_list", sql, ConvertCallParams(sql, 0, ps));
        }
        public static object DbBindSelect(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "bind_select", sql, ConvertCallParams(sql, 0, ps));
        }
        public static object DbBindTree(this Element self, string sql, params object[] ps)
        {
            return DbBind(self, "bind_tree", sql, ConvertCallParams(sql, 0, ps));
        }
        /// <summary>
        /// Unlike the Db* binders, the result of refresh is not checked for errors.
        /// </summary>
        public static void DbRefresh(this Element self)
        {
            CommonUtil.Utils.checkGC();
            self.Xcall("refresh");
        }
        public static object FillDelay(this Element self, params object[] ps)
        {
            // A loaded attribute marks an earlier fill, so later calls return true without binding
            // again.
            if (self.AttrExists("loaded"))
            {
                return true;
            }
            // The current value is saved before bind_select and restored after it, and then loaded
            // is set. The SQL comes from the delay_fill attribute and gets the same conversion and
            // error check as DbBindSelect.
            var val = self.Value;
            var pars = new object[ps.Length + 1];
            pars[0] = self.Attr("delay_fill");
            ps = ConvertCallParams((string)pars[0], 0, ps);
            Array.Copy(ps, 0, pars, 1, ps.Length);
            var ret = self.Xcall("bind_select", pars);
            CheckDbBindException(ret);
            self.SetValue(val, true).SetAttr("loaded", string.Empty, true);
            self.Q("popup").Update(true);
            return ret;
        }
        public static object[] ConvertCallParams(string sql, int idx, object[] ps)
        {
            // A sql without '.' returns ps unchanged. Otherwise, from idx on, enum values are
            // replaced in ps itself by their int value, and the scan stops at the first reference
            // value that is not a string.
            if (sql.IndexOf('.') == -1)
            {
                return ps;
            }
            bool doConvert = false;
            for (int _i = idx; _i < ps.Length; _i++)
            {
                var t = ps[_i];
                if (t == null || t is string)
                {
                    continue;
                }
                var tt = t.GetType();
                if (tt.IsValueType)
                {
                    if (tt.IsEnum)
                        ps[_i] = (int)t;
                }
                else
                {
                    doConvert = true;
                    break;
                }
            }
            // Without such a value the enum-adjusted ps is returned. With one, a new array keeps
            // value types, strings and nulls as they are and turns every other object into
            // JSON.Stringify(t, true) text.
            if (!doConvert)
            {
                return ps;
            }
            var nps = new object[ps.Length];
            // The first slot is copied explicitly so that an idx of 1 keeps ps[0] untouched: idx 1
            // with [obj, 5, list] gives [obj, 5, the list's JSON text].
            nps[0] = ps[0];
            for (int _i = idx; _i < ps.Length; _i++)
            {
                var t = ps[_i];
                if (t == null || t.GetType().IsValueType || t is string)
                {
                    nps[_i] = t;
                }
                else
                {
                    nps[_i] = JSON.Stringify(t, true);
                }
            }
            return nps;
        }
        public static Element Bind(this Element self, IDictionary<string, object> row, string recIdKey = null, string refSQL = null, string[] attrs = null)
        {
            // Writes row as JSON object text with every key uppercased, so "id" and "ID" would
            // both appear under one name. Decimals skip JSON.Stringify and are written as their
            // ToString between single quotes, so 2.50m becomes '2.50'.
            var sb = new StringBuilder();
            bool first = true;
            sb.Append('{');
            foreach (var kv in row)
            {
                if (first)
                    first = false;
                else
                    sb.Append(',');
                sb.Append(JSON.Stringify(kv.Key.ToUpper()));
                sb.Append(':');
                if (kv.Value is decimal)
                {
                    sb.Append('\'');
                    sb.Append(kv.Value);
                    sb.Append('\'');
                }
                else
                    sb.Append(JSON.Stringify(kv.Value));
            }
            sb.Append('}');
            string data = sb.ToString();
            // recIdKey is uppercased so that it matches the uppercased keys in data.
            if (recIdKey != null)
                recIdKey = recIdKey.ToUpper();
            InternalBind1(self, data, recIdKey, refSQL, attrs);
            return self;
        }
        public static Element Bind(this Element self, string sql, params object[] ps)
        {
            // All parameters are serialized together as one JSON value and passed with the SQL to
            // InternalBind2; there is no ConvertCallParams step or result check here.
            string nps = JSON.Stringify(ps);
            InternalBind2(self, sql, nps);
            return self;
        }
        public static Element Bind(this Element self, string sql, Dictionary<string, object> nps)
        {
            string nps_json = JSON.Stringify(nps);
            InternalBind2(self, sql, nps_json);
            return self;
        }
        public static Element Bind(this Element self, IDictionary<string, object> data, params string[] fields)
        {
            // Each name must be a key of data and must be found by Field; otherwise the dictionary
            // indexer throws, or SetValue is called on null.
            foreach (var key in fields)
            {
                self.Field(key).SetValue(data[key], true);
            }
            return self;
        }

        #endregion

        #region 导入导出接口

        // 导入

        public static bool DirectImport(this Element self, string apiName, params object[] pars)
        {
            // A dictionary result is an error report, and its error text is thrown as
            // AlertException; any other result is converted with ToBool.
            var result = self.Xcall("directImport", apiName, pars);
            if (result is IDictionary<string, object>)
            {
                throw new AlertException((string)((IDictionary<string, object>)result)["error"]);
            }
            else
            {
                return result.ToBool();
            }
        }

        public static object Import(this Element self, params object[] pars)
        {
            // Casting to object passes pars as a single argument instead of spreading it into the
            // parameter list. A dictionary result or false throws AlertException, and anything
            // else is returned as it is.
            var result = self.Xcall("import", (object)pars);
            if (result is IDictionary<string, object>)
            {
                throw new AlertException((string)((IDictionary<string, object>)result)["error"]);
            }
            if (result is bool && (bool)result == false)
            {
                throw new AlertException("操作失败!");
            }
            return result;
        }
        public static RowSet importQuery(this Element self, string apiName, params object[] pars)
        {
            // apiName is not sent to importQuery; it is used only with the returned integer to
            // load rows through Model.DB.Rows. An int for which ToBool is false gives null, and a
            // result that is neither a dictionary nor an int fails at the cast.
            var result = self.Xcall("importQuery", (object)pars);
            if (result is IDictionary<string, object>)
            {
                throw new AlertException((string)((IDictionary<string, object>)result)["error"]);
            }
            if (result is int && ((int)result).ToBool() == false)
            {
                return null;
            }
#pragma warning disable 612
            RowSet rowset = Model.DB.Rows(apiName, (int)result, new List<object>(pars));
#pragma warning restore 612
            return rowset;
        }

        // 导出

        public static Element RowTemplate(this Element self)
        {
            // The cast throws if row_template returns something other than an Element.
            return (Element)self.Xcall("row_template");
        }

        #endregion; 


        public static Element QP(this Element self, string name)
        {
            // Finds the first descendant whose qp attribute equals name; name is inserted without
            // quotes, so it must be a valid unquoted selector value.
            return self.Q(string.Format("[qp={0}]", name));
        }

        /// <summary>
        /// The element that selector finds under this one (":root" is this element), such as the
        /// confirm box of a password edit, for its value.
        /// </summary>
        public static Element GetValueOf(this Element self, string selector)
        {
            return self.Q(":root " + selector);
        }


        public static Element UnselectAll(this Element self)
        {
            self.Xcall("unselect_all");
            return self;
        }
        public static bool NoneSelectedRow (this Element self)
        {
            // Unlike SelectedRow, hidden and .header rows count here, so a checked hidden row
            // makes this false.
            return  !self.Exists(":root > tr:checked");
        }

        public static Element SetDisabled(this Element self, bool disabled = true)
        {
            // Passes disabled as the on or off flag for STATE_DISABLED; SetEnabled makes the same
            // call with false.
            return self.ChangeState(disabled, ElementState.STATE_DISABLED);
        }

        public static Element SetEnabled(this Element self)
        {
            return self.SetDisabled(false);
        }

    }
}
