/*
 * Window-level helpers built on element queries: merging query parameters from several regions,
 * attaching and lazily binding tab panels, rebinding selected grid rows from fresh database rows,
 * and gating a batch action behind the Shift key. Tab binding keeps a tab_key attribute on each
 * panel to record what it was last bound with. BindTab checks and sets that attribute and
 * UnbindTab clears it, so a cleared panel is bound again on the next BindTab.
 */
using Htmlayout;
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LorreZo.Model;

namespace LorreZo.Control
{
    public static class WindowExtension
    {
        /// <summary>
        /// The high-order bit of the returned short is set while the key is down, which BatchForce
        /// tests with the 0xff00 mask.
        /// </summary>
        [DllImport("USER32.dll")]
        static extern short GetKeyState(int nVirtKey);

        const int VK_SHIFT = 0x10;

        static Action<Element> eol;

        //1
        public static Dictionary<string, object> ToQueryParam(this Window self,
            string selector, string qpselector = "[qp]")
        {
            // Returns null when selector matches nothing. The first element's dictionary becomes
            // the result, and later ones are merged into it, with a later element winning on a
            // shared key.
            Dictionary<string, object> pars = null;
            self.ForEach( e =>{
                var qps = e.ToQueryParam(qpselector);
                if (pars == null)
                {
                    pars = qps;
                    return;
                }
                foreach (var kv in qps)
                {
                    pars[kv.Key] = kv.Value;
                }
            }, selector);
            return pars;
        }

        public static void BindAttach(this Window self, Dictionary<string, string> list)
        {
            foreach(var kv in list)
            {
                // Each key is a selector, and each value is the argument passed to that element's
                // attach method.
                self.Q(kv.Key).Xcall("attach", kv.Value);
            }
        }
        //3
        public static void BindTab(this Window self, string tabSelector, Delegate action, object ctx, params object[] ext)
        {
            Element tab = self.Q(tabSelector);

            // The panel to bind is the child of tab named by the current strip item's panel
            // attribute; with no current item nothing happens.
            Element current = tab.Q(".strip > [panel]:current");
            if (current == null)
                return;
            string panelName = current.Attr("panel");
            current = tab.Q(string.Format(":root > [name='{0}']", panelName));
            // A tab_key equal to ctx's text, or any tab_key at all when ctx is null, means the
            // panel is already bound, and the action is skipped.
            if (ctx != null)
            {
                if (current.Attr("tab_key") == ctx.ToString())
                    return;
            }
            else
            {
                if (current.AttrExists("tab_key"))
                    return;
            }

            current.RemoveAttr("tab_key", true);
            // The arguments are [panelName, panel, ctx, ext...], with ctx included only when
            // non-null. For example, ctx 42 and ext ["a"] give [name, panel, 42, "a"], which must
            // match the delegate's parameters.
            int pre = ctx != null ? 3 : 2;
            var nex = new object[ext.Length + pre];
            nex[0] = panelName;
            nex[1] = current;
            if (ctx != null)
                nex[2] = ctx;
            Array.Copy(ext, 0, nex, pre, ext.Length);
            try
            {
                // The key is set before invoking. If the action throws, DynamicInvoke wraps the
                // error, so the key is removed to allow a retry and the inner exception is
                // rethrown.
                if (ctx != null)
                    current.SetAttr("tab_key", ctx.ToString(), true);
                else
                    current.SetAttr("tab_key", string.Empty, true);
                action.DynamicInvoke(nex);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                current.RemoveAttr("tab_key", true);
                throw ex.InnerException;
            }

        }
        //4
        public static void UnbindTab(this Window self, string tabSelector, Element tr = null)
        {
            self.Q(tabSelector)
                .ForEach(it => {
                    it.RemoveAttr("tab_key", true);
                }, ":root > [name]");
            if (tr != null)
                tr.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, true);
        }
        //5
        public static void RebindSelected(this Window self, string selector, string sql, string keyName, List<int> ids, string refSQL = "", bool force = true)
        {
            // Each returned row is matched to a checked, visible row by rec_id, so the order of
            // the rowset does not matter, and rows without a match are skipped.
            RowSet rows = Model.DB.Rows(sql, ids);
            foreach (var row in rows)
            {
                var recId = row[keyName].ToInteger();
                Element row_element = self.Q(selector)
                    .Q(":root > tr:checked:not([hidden])[rec_id='" + recId + "']");
                if (row_element != null)
                    row_element.Bind(row, keyName, refSQL);
            }
        }
        public static  void RebindSelected(this Window self, string selector, string sql, string keyName, List<long> ids, string refSQL = "", bool force = true, Dictionary<string, object> queryParams = null)
        {
            Model.RowSet rows;
            if (queryParams == null)
            {

                rows = Model.DB.Rows(sql, ids);

            }
            else
            {
                rows = Model.DB.Rows(sql, ids, queryParams);
            }

            // Unlike the List<int> overload, rows are paired by position: the n-th returned row
            // must carry the n-th checked row's rec_id. If the checked rows have ids 5 and 7 and
            // the query returns 7, 5, the first pair fails; with force set it throws, and
            // otherwise the callback returns true, as it does when the rows run out.
            var it = ((IEnumerable<Row>)rows).GetEnumerator();

            self.Q(selector)
                .ForEach(e => {
                    if (!it.MoveNext())
                        return true;
                    var row = it.Current;
                    if (e.LongRecId() != row[keyName].ToLong())
                    {
                        if (force)
                            throw new Exception("invalid rowset");
                        return true;
                    }
                    e.Bind(row, keyName, refSQL);
                    return false;
                }, ":root > tr:checked:not([hidden])");
        }
        public static void Maximize(this Window self)
        {
            self.Queue(() => { self.ShowWindow(Window.SW_MAXIMIZE); });
        }

        #region  进销存请求操作频率限制
        public static void BatchForce<P>(this BaseWindow<P> self ,Action<string> handler)
        {
            // Holding Shift at call time selects the guarded path: a password prompt, where any
            // dialog result other than 1 cancels, then handler receives the typed text inside a
            // Model.DB.Protect scope. Without Shift, handler gets an empty string.
            short v = GetKeyState(VK_SHIFT);
            if ((v & 0xff00) != 0)
            {
                var ti = new TextInput();
                ti.Title = "请输入批量操作密码(批量存在风险,请谨慎操作!!!)";
                ti.Color = "red";
                ti.Password = true;
                int? dr = self.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ti});
                if (dr != 1)  
                    return;
                using (Model.DB.Protect(false,600000))
                {
                    handler(ti.Value);
                }
            }
            else
            {
                handler(string.Empty);
            }
        }
        #endregion
    }
}
