/*
 * Shows the saved search conditions for one menu key as two trees: the user's private entries
 * under #root and the shared entries (user_id 0) under #root_common. Both trees are loaded from
 * the local user_data table. Picking a leaf writes its stored query parameters (qps) into the host
 * page's [persist] container and clicks its default button. When the window is opened with a "key"
 * argument, it instead writes cmd/query into args and closes. Edit mode, marked by a modify
 * attribute on .cmdbar and #search_tree, enables adding groups, saving the current query,
 * renaming, moving and deleting; each change goes to the server through DB calls and is copied
 * into local tables through LDB. Stored keys have the form "qc_<menu key>--3--<tag>", and the tag
 * is always read back as the text after "--3--", so that pattern is a format every method depends
 * on.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Reflection;
using System.Linq;

namespace LorreZo.Control
{
    /// <summary>
    /// Borderless child window built from common/search_condition.html. Its args dictionary is read
    /// for key, dockable, qps and parent, and receives cmd and query when the window is closed as a
    /// dialog.
    /// </summary>
    [WindowAttribute(View = "common/search_condition.html", Title = "搜索管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 800, Height = 600, NoBorder = true)]
    class SearchConditionWindow : BaseWindow<Dictionary<string, object>>
    {

        /// <summary>
        /// Private tree root (#root). LoadByParent fills it with the current user's rows, and
        /// OnClickRefresh rebuilds it.
        /// </summary>
        Element tree;
        
        /// <summary>
        /// Shared tree root (#root_common). It is made visible and filled only when the user has
        /// the other_common_search_condition_query right.
        /// </summary>
        Element treeCommon;
        
        /// <summary>
        /// Read from config open_search_condition_stat_count. At 0, order-count badges are off.
        /// Above 0, listed menus get the refresh-count button and badges in the shared tree. At
        /// exactly 1, OnLoad also runs loadStatCount automatically. Above 1, badges are added to
        /// the private tree as well, and loadStatCount may fall back to it.
        /// </summary>
        int openStatCount = 0;

        /// <summary>
        /// Option text captured before an edit starts. An empty value means the option is new, so
        /// Escape destroys it instead of restoring the old text, and a failed save restores this
        /// text.
        /// </summary>
        private string editContent = string.Empty;

        /// <summary>
        /// Menu keys that get order-count features, split on commas from config. An empty config
        /// value yields a list holding one empty string rather than an empty list.
        /// </summary>
        private List<string> openRefreshStatOrderCountMenuList = new List<string>(DB.Cfg.Get("open_refresh_stat_order_count_menu", string.Empty).ToString().Split(','));

        /// <summary>
        /// Has two paths. With args["key"], the window is a dialog and loads immediately. Without
        /// it, the window is embedded: loading is queued with this.Queue and the key is read from
        /// the container parent's search_shortcut attribute.
        /// </summary>
        protected override void OnLoad()
        {
            // Evaluated once, so the shared tree's visibility is fixed for the life of the window.
            bool isCommon = ModelUtils.HasRight("other_common_search_condition_query", true);
            tree = Q("#root");
            treeCommon = Q("#root_common");
            IntPtr phwnd = IntPtr.Zero;
            openStatCount = DB.Cfg.Get("open_search_condition_stat_count", 0);
            
            if (args != null &&args.ContainsKey("key"))
            {
               // The dock icon stays visible only when the caller passes dockable=true.
               if( !args.GetValue("dockable", false).ToBool())
                {
                    Q("#dock_ico").SetStyleAttr("display", "none", true);
                }
                object key = args["key"];

                if (openRefreshStatOrderCountMenuList.Contains((string)args["key"]))
                {
                    Q("#btn_fill").RemoveAttr("hidden", true);
                }
                // The private tree must be loaded before loadStatCount runs, because loadStatCount
                // also resets and fills badge spans in #root.
                LoadByKey((string)args["key"]);
                if (openStatCount > 0 && openRefreshStatOrderCountMenuList.Contains((string)args["key"]))
                {
                    Q("#btn_refresh_stat_order_count").SetStyleAttr("display", "block", true);
                }

                if (isCommon)
                {
                    treeCommon.SetStyleAttr("display", "block", true);
                    LoadCommonByKey((string)args["key"]);
                    // Automatic count loading happens only here: in the dialog path, with shared
                    // rights, and when openStatCount is exactly 1. The queued embedded path never
                    // calls loadStatCount on load.
                    if (openStatCount == 1)
                    {                     
                        this.Queue(loadStatCount);                       
                    }
                }
            }
            else
            {
                this.Queue(
                    delegate
                    {
                        // The embedded path reads the menu key from search_shortcut on the
                        // container's parent, which getKey also falls back to later.
                        string key = this.Container().Parent.Attr("search_shortcut");
                        phwnd = this.Container().Hwnd(false);
                        // Stores the container's window handle as a phwnd attribute on the
                        // container.
                        Container().SetAttr("phwnd", phwnd, true);
                        if (openRefreshStatOrderCountMenuList.Contains(key))
                        {
                            Q("#btn_fill").RemoveAttr("hidden", true);
                        }
                        LoadByKey(key);

                        if (isCommon)
                        {
                            treeCommon.SetStyleAttr("display", "block", true);
                            LoadCommonByKey(key);
                        }
                        if (openStatCount > 0 && openRefreshStatOrderCountMenuList.Contains(key))
                        {
                            Q("#btn_refresh_stat_order_count").SetStyleAttr("display", "block", true);
                        }
                    }); 
            }
            // Runs only when args exists but carries no qps entry. The embedded path, where args
            // is null, skips it and keeps its command bar.
            if (args != null&&!args.ContainsKey("qps"))
            {
                Q(".cmdbar").A(":not(#dock_ico)").ForEach(delegate(Element e)
                {
                    e.SetStyleAttr("display", "none", true);
                });
            }
            // Elements already marked delay_select_loaded are refreshed here. OnClickOption binds
            // marked elements itself and then removes the mark.
            Q("body").A(".delay_select_load").ForEach(delegate(Element e)
            {
                if (e.AttrExists("delay_select_loaded"))
                {
                    e.DbRefresh();
                }
            });
            Window.SetTimeout(delegate
            {
            }, 100, false);
        }

        protected override void OnUnload()
        {
            tree = null;
        }

        /// <summary>
        /// Uses the pattern "qc_&lt;key&gt;--3--%" with no leading wildcard, unlike LoadByKey. For
        /// key "trade" this gives "qc_trade--3--%", so keys carrying a fixed prefix are not loaded
        /// into the shared tree.
        /// </summary>
        private void LoadCommonByKey(string key)
        {
            //公共搜索条件key：qc_菜单项目key--3--parent_tag
            key = "qc_" + key + "--3--%";
            LoadCommonByParent(key, treeCommon, 0);
            // After loading, the shared root is expanded and checked, and badges whose stored
            // count is above zero are painted red.
            treeCommon.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED, 0, true);
            changeCommonColor();
        }

        /// <summary>
        /// Builds the tree depth first. Each row's tag becomes the parentTag for the next call,
        /// while the same LIKE pattern is reused at every level. Only rows with user_id 0 are read,
        /// ordered by priority descending. Example: row key "qc_trade--3--17" gives tag "17", and
        /// its children are the rows whose parent_tag is 17.
        /// </summary>
        private void LoadCommonByParent(string key, Element parent, int parentTag)
        {
            // Menu key used to decide whether leaf entries get a badge span.
            string memu_key = getKey();
            RowSet rs = LDB.Rows("select key,data,user_id,is_builtin,priority from user_data where key like ? and parent_tag=? and user_id =0 order by priority desc", key, parentTag);
            foreach (Row r in rs)
            {
                string _key = (string)r["key"];
                // The LIKE pattern guarantees that "--3--" is present, so idx + 5 points just past
                // the marker.
                int idx = _key.IndexOf("--3--");
                string tag = _key.Substring(idx + 5);
                IDictionary<string, object> dict = (IDictionary<string, object>)JSON.SafeDecode((string)r["data"]);
                // A row whose data does not decode is skipped together with its whole subtree,
                // because the recursion for its tag never runs.
                if (dict == null)
                {
                    continue;
                }
                Element el = new Element("option", dict["memo"]);
                el.SetAttr("value", tag, true).SetAttr("data", r["data"], true).SetAttr("parent_tag", parentTag, true)
                    .SetAttr("is_builtin", r["is_builtin"], true)
                    .SetAttr("priority", r["priority"], true)
                    .SetState(ElementState.STATE_EXPANDED);
                // Rows with a non-null user_id get permission=common. The move, delete and save
                // handlers read this to use user 0 and to check the shared-edit rights.
                if (r["user_id"] != null)
                {
                    el.SetAttr("permission", "common", true);
                }
                // Entries whose data contains qps are saved queries, marked with the leaf
                // attribute; entries without it are groups.
                if (dict.ContainsKey("qps"))
                {
                    el.SetAttr("leaf", string.Empty, true);
                    if (openStatCount > 0 && openRefreshStatOrderCountMenuList.Contains(memu_key))
                    {
                        // The badge value is the count stored in local config under the row's full
                        // key, defaulting to 0. loadStatCount writes these values.
                        Element span = new Element("span", LDB.Cfg.Get(_key, 0));
                        el.Append(span, true);
                    }
                }
                parent.Append(el, true);
                // Recurses with this entry's tag as the parent tag, so its children are appended
                // under this option.
                LoadCommonByParent(key, el, tag.ToInteger());
            }
        }
        
        /// <summary>
        /// Only spans with a value above 0 are painted red; zero counts keep their default style.
        /// Nothing is done when openStatCount is 0 or less.
        /// </summary>
        private void changeCommonColor()
        {
            if (openStatCount > 0)
            {
                treeCommon.ForEach(
                    delegate(Element element)
                    {
                        if (element.IntegerValue > 0)
                        {
                            element.SetStyleAttr("background-color", "red", true);
                        }
                    }, "span");
            }
        }
        
        /// <summary>
        /// Refreshes order-count badges. It resets every badge span in both trees to 0 with a green
        /// background, zeroes the stored counts for this menu, fetches counts from the server, and
        /// writes each one into the matching option's span and into local config. The #loading
        /// element is shown for the duration.
        /// </summary>
        private void loadStatCount()
        {
            string key = getKey();
            // Does nothing unless counts are enabled and the current menu key is listed.
            if (openStatCount <= 0 || !openRefreshStatOrderCountMenuList.Contains(key))
            {
                return;
            }
            Element loadingDll = Q("#loading");
            loadingDll.SetStyleAttr("display", "block", true);
            treeCommon.ForEach(
                    delegate(Element element)
                    {
                        element.SetStyleAttr("background-color", "green", true);
                        element.SetValue(0, true);
                    }, "span");
            tree.ForEach(
                    delegate(Element element)
                    {
                        element.SetStyleAttr("background-color", "green", true);
                        element.SetValue(0, true);
                    }, "span");
               
            // Stored counts are zeroed first, so entries missing from the server result read 0 on
            // the next load.
            LDB.Exec("update config set value=? where key like ?", "0", "qc_" + key + "--3--%");


            RowSet rs = DB.Rows("setting.UserCfgData.statOrderCount", key);
            foreach (Row r in rs)
            {
                // Options are matched by their value attribute, which holds the tag. The shared
                // tree is searched first, and the private tree only when openStatCount is above 1.
                Element el = treeCommon.Q("option[value='" + r["tag"] + "']");
                if (el == null || !el.IsValid())
                {
                    if(openStatCount>1)
                    {
                        el = tree.Q("option[value='" + r["tag"] + "']");
                    }
                }
                if (el != null && el.IsValid())
                {
                    Element span = el.Q("span");
                    if (span != null && span.IsValid())
                    {
                        long count = r["order_count"].ToLong();
                        span.SetValue(count.ToString(), true);
                        // Stores the count under the same "qc_<key>--3--<tag>" key that
                        // LoadCommonByParent reads when it rebuilds badges.
                        string _key = "qc_" + key + "--3--" + r["tag"];
                        LDB.Cfg.Set(_key, count.ToString());

                        // For example, order_count 3 sets the span to "3" in red, while 0 leaves
                        // it green from the reset above.
                        if (count > 0)
                        {
                            span.SetStyleAttr("background-color", "red", true);
                        }
                    }

                }
            }
            loadingDll.SetStyleAttr("display", "none", true);
        }
        
        /// <summary>
        /// The leading wildcard in "%qc_&lt;key&gt;--3--%" also matches prefixed keys such as
        /// "a_fixed1_qc_trade--3--9". Only the current user's rows are read.
        /// </summary>
        private void LoadByKey(string key)
        {
            key = "%qc_" + key + "--3--%";
            LoadByParent(key, tree, 0);
            tree.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true);
        }

        /// <summary>
        /// Mirrors LoadCommonByParent with four differences: rows are filtered by Session.UID(),
        /// permission is an empty string, badges need openStatCount above 1, and keys containing
        /// "fixed" get a fixed attribute.
        /// </summary>
        private void LoadByParent(string key, Element parent, int parentTag)
        {
            RowSet rs = LDB.Rows(@"select key,data,user_id,is_builtin,priority from user_data where key like ? and parent_tag=? and user_id = ? order by priority desc", key, parentTag, Session.UID());
            foreach (Row r in rs)
            {
                IDictionary<string, object> dict = (IDictionary<string, object>)JSON.SafeDecode((string)r["data"]);
                if (dict == null)
                {
                    continue;
                }
                string _key = (string)r["key"];
                int idx = _key.IndexOf("--3--");
                string tag = _key.Substring(idx + 5);
                
                Element el = new Element("option", dict["memo"]);
                el.SetAttr("value", tag, true).SetAttr("data", r["data"], true).SetAttr("parent_tag", parentTag, true)
                    .SetAttr("is_builtin", r["is_builtin"], true)
                    .SetAttr("priority", r["priority"], true)
                    .SetState(ElementState.STATE_EXPANDED);
                // An empty permission attribute still counts as existing, which OnModify requires
                // before it allows editing.
                if (r["user_id"] != null)
                {
                    el.SetAttr("permission", string.Empty, true);
                }
                if (dict.ContainsKey("qps"))
                {
                    el.SetAttr("leaf", string.Empty, true);
                    if (openStatCount > 1)
                    {
                        Element span = new Element("span", LDB.Cfg.Get(_key, 0));
                        el.Append(span, true);
                    }
                }
                // Keeps the key up to one character past "fixed". For example,
                // "a_fixed1_qc_trade--3--9" gives "a_fixed1". OnClickDelete and OnLostEditFocus
                // rebuild the server key as that prefix plus "_qc_<menu key>".
                if (_key.Contains("fixed"))
                {
                    string keyStr = _key.Substring(0, _key.IndexOf("fixed") + 6);
                    el.SetAttr("fixed", keyStr.ToString(), true);
                }
                parent.Append(el, true);
                LoadByParent(key, el, tag.ToInteger());
            }
        }

        /// <summary>
        /// Rebuilds only the private tree from local rows. The shared tree is left as it is.
        /// </summary>
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            string key = getKey();
            Q("#root").A("option").ForEach(delegate(Element e)
            {
                e.Detach(true);
            });
            LoadByKey(key);
        }

        [Click("#btn_refresh_stat_order_count")]
        void OnClickRefreshOrderCount()
        {
            loadStatCount();
        }
        
        /// <summary>
        /// Swaps the checked option with its previous sibling. It needs both tags, and shared
        /// entries need the save right. The server moveselect call runs first, then the local
        /// priorities are exchanged, then the DOM. Example: priority 5 moving above 8 leaves the
        /// moved option at 8 and the other at 5.
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveup()
        {
            Element el = Q("#search_tree option:checked");
            if (el == null)
            {
                Alert("请选择要上移的搜索");
                return;
            }
            Element prev = el.Prev();
            if (prev == null)
            {
                Alert("无效移动");
                return;
            }
            string parentKey = "qc_" + getKey();

            string tag = el.Attr("value");
            string prevTag = prev.Attr("value");
            if (prevTag == null || tag == null)
            {
                Alert("无效移动");
                return;
            }

            string permission = el.Attr("permission");
            bool isCommon = "common".Equals(permission);
            bool hasCommon = ModelUtils.HasRight("other_common_search_condition_save",true);

            if (isCommon && !hasCommon)
            {
                Alert("没有编辑公共搜索条件权限");
                return;
            }

            // Shared entries are stored under user 0 and private ones under the session user,
            // matching how the two trees were loaded.
            int userId = isCommon ? 0 : Session.UID();
            string key = parentKey + "--3--" + tag;
            string prevKey = parentKey + "--3--" + prevTag;
            int priority = el.AttrInt("priority", 0);
            int prevPriority = prev.AttrInt("priority", 0);
            RowSet rst = LDB.Rows("select count(1) from user_data where key =? and user_id=?", key, userId);
            RowSet rspk = LDB.Rows("select count(1) from user_data where key =? and user_id=?", prevKey, userId);
            if (rst.Count > 0 && rspk.Count > 0)
            {
                // The server receives the parent key without "--3--", both tags and the shared
                // flag. The local updates below match on key only.
                DB.Call("setting.UserCfgData.moveselect", parentKey, tag, prevTag, isCommon);
                LDB.Exec("update user_data set priority=? where key=?", prevPriority, key);
                LDB.Exec("update user_data set priority=? where key=?", priority, prevKey); 
            }
            else
            {
                Alert("移位失败,请重新加载本页面");
                return;
            }

            prev.SetAttr("priority", priority);
            el.SetAttr("priority", prevPriority);
            // Attributes are swapped before the elements, so each option keeps a priority
            // consistent with its new position.
            el.Swap(prev);
            Q("#search_tree").Update(true);
        }

        /// <summary>
        /// Same sequence as OnClickMoveup, using the next sibling instead of the previous one.
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMovedown()
        {
            Element el = Q("#search_tree option:checked");
            if (el == null)
            {
                Alert("请选择要下移的搜索");
                return;
            }
            Element next = el.Next();
            if (next == null)
            {
                Alert("无效移动");
                return;
            }
            string tag = el.Attr("value");
            string parentKey = "qc_" + getKey();
            string nextTag = next.Attr("value");
            if (nextTag == null || tag == null)
            {
                Alert("无效移动");
                return;
            }

            string permission = el.Attr("permission");
            bool isCommon = "common".Equals(permission);
            bool hasCommon = ModelUtils.HasRight("other_common_search_condition_save", true);

            if (isCommon && !hasCommon)
            {
                Alert("没有编辑公共搜索条件权限");
                return;
            }
            // Shared entries are stored under user 0 and private ones under the session user.
            int userId = isCommon ? 0 : Session.UID();
            string key = parentKey + "--3--" + tag;
            string nextKey = parentKey + "--3--" + nextTag;
            int priority = el.AttrInt("priority", 0);
            int nextPriority = next.AttrInt("priority", 0);

            RowSet rst = LDB.Rows("select count(1) from user_data where key =? and user_id=?", key, userId);
            RowSet rspk = LDB.Rows("select count(1) from user_data where key =? and user_id=?", nextKey, userId);
            if (rst.Count > 0 && rspk.Count > 0)
            {
                DB.Call("setting.UserCfgData.moveselect", parentKey, tag, nextTag, isCommon);
                LDB.Exec("update user_data set priority=? where key=?", nextPriority, key);
                LDB.Exec("update user_data set priority=? where key=?", priority, nextKey);        
            }
            else
            {
                Alert("移位失败,请重新加载本页面");
                return;
            }

            // Priorities are exchanged before the swap. For example, 8 and 5 become 5 and 8 after
            // moving down.
            next.SetAttr("priority", priority);
            el.SetAttr("priority", nextPriority);

            el.Swap(next);
            Q("#search_tree").Update(true);
        }

        [SelectChanged("#search_tree")]
        void OnClickOption(Element e, BehaviorArguments evt)
        {
            //修改状态下不触发此处代码
            if (Q(".cmdbar").AttrExists("modify"))
            {
                return;
            }
            // Only saved queries (leaf options) act on selection. Id-list entries (list or
            // separator in data) are returned early here; onFill handles them.
            Element target = evt.Source;
            if (!target.AttrExists("leaf"))
            {
                return;
            }
            IDictionary<string, object> entryData = (IDictionary<string, object>)JSON.SafeDecode(target.Attr("data"));
            if (entryData == null)
            {
                return;
            }
            if (entryData.ContainsKey("list") || entryData.ContainsKey("separator"))
            {
                return;
            }
            // In dialog mode the caller reads cmd=query and the entry's JSON from args after
            // EndDialog.
            if (args != null && args.ContainsKey("key"))
            {
                args["cmd"] = "query";
                args["query"] = target.Attr("data");
            }
            if (args != null && args.ContainsKey("key"))
            {
                args["query"] = target.Attr("data");
                IDictionary<string, object> parm = (IDictionary<string, object>)JSON.SafeDecode(target.Attr("data"));
                // A missing custom_data becomes "-1", which makes callLastWindowMethod invoke
                // ReloadLayout with no arguments.
                object customData = parm.ContainsKey("custom_data") ? parm.GetValue("custom_data", string.Empty) : "-1";
                callLastWindowMethod("ReloadLayout", customData);
                EndDialog(1);
                return;
            }
            Element c = Container();
            Element root = c.Root();
            string key = c.Parent.Attr("search_shortcut");
            // The embedded path fills the page element whose persist attribute equals the menu
            // shortcut. Without one, nothing is applied.
            Element persistDiv = root.Q(string.Format("[persist={0}]", key));
            if (persistDiv == null)
            {
                return;
            }
            // Resets every [qp] control not marked keep_qp to its defval attribute. Text-like
            // controls with no defval get an empty string; others get null. Delay-loaded selects
            // are bound first and their mark is removed, so they are bound only once.
            persistDiv.ForEach(
                delegate(Element element)
                {
                    object defaultValue = element.Attr("defval");
                    if (defaultValue == null)
                    {
                        CtlType type = element.CtrlType();
                        if (type == CtlType.CTL_EDIT || type == CtlType.CTL_HIDDEN || type == CtlType.CTL_TEXTAREA || type == CtlType.CTL_HTMLAREA
                            || type == CtlType.CTL_PASSWORD)
                        {
                            defaultValue = string.Empty;
                        }
                    }
                    if (element.AttrExists("delay_select_loaded"))
                    {
                        string autoBind = element.Attr("auto_bind");
                        string bindArgs = element.Attr("bind_args");
                        if (bindArgs == null)
                        {
                            element.Xcall("bind_select", autoBind);
                        }
                        else
                        {
                            element.Xcall("bind_select", autoBind, bindArgs);
                        }
                        element.RemoveAttr("delay_select_loaded", true);
                    }
                    element.SetValue(defaultValue).SetAttr("not_empty", null, true);
                }, "[qp]:not([keep_qp])");

            // Clears the hq attribute on .more_search elements inside the persist container.
            persistDiv.ForEach(
                delegate(Element el)
                {
                    el.SetAttr("hq", null, true);
                }, ".more_search");

            var qps = (IDictionary<string, object>)entryData["qps"];
            if (qps == null)
            {
                return;
            }
            foreach (var item in qps)
            {
                // Controls marked keep_qp=tmp are neither reset above nor overwritten here.
                Element el = persistDiv.Q(string.Format("[qp='{0}']:not([keep_qp=tmp])", item.Key));
                if (el != null)
                {
                    el.SetValue(item.Value);
                    // Checked-tree controls take a comma list of integers. For example, stored [3,
                    // "7"] becomes "3,7".
                    if ("dd_tree_checks".Equals(el.Attr("class")))
                    {
                        List<object> checks = (List<object>)item.Value;
                        if (checks != null && checks.Count > 0)
                        {
                            List<int> checksNew = new List<int>();
                            foreach (object check in checks)
                            {
                                checksNew.Add(check.ToInteger());
                            }
                            string checkStr = String.Join<int>(",", checksNew.ToArray());
                            el.SetValue(checkStr);
                        }
                    }
                }
            }

            // add_qp holds a selector for a second container that receives the same values.
            string add_qp = persistDiv.Attr("add_qp");
            //config add_qp
            if (!string.IsNullOrEmpty(add_qp))
            {
                Element elAdd = root.Q(add_qp);
                if (elAdd != null)
                {
                    foreach (var item in qps)
                    {
                        Element el = elAdd.Q(string.Format("[qp='{0}']:not([keep_qp=tmp])", item.Key));
                        if (el != null)
                        {
                            el.SetValue(item.Value);
                        }
                    }
                }
            }
            // Order matters: values are set, the persist container's "default" is called, the
            // parent layout is reloaded, and only then is the default button clicked to run the
            // search.
            persistDiv.Xcall("default");
            object data = entryData.ContainsKey("custom_data") ? entryData.GetValue("custom_data", string.Empty) : "-1";
            callLastWindowMethod("ReloadLayout", data);
            Element findQP = persistDiv.Q("[qp][def_btn],[qp]");
            if (findQP != null)
            {
                // The default button selector comes from the def_btn attribute, or from the
                // -def-btn style when the attribute is absent.
                string btn = findQP.Attr("def_btn");
                if (btn == null)
                {
                    btn = findQP.StyleAttr("-def-btn");
                }
                if (!string.IsNullOrEmpty(btn))
                {
                    Element defBtn = root.Q(btn);
                    if (defBtn != null)
                    {
                        defBtn.SendEvent(BehaviorEvents.BUTTON_CLICK);
                    }
                }
            }
        }

        /// <summary>
        /// In dialog mode the caller performs the reset on cmd=reset. Embedded, it deletes the
        /// saved last query both on the server (type 2 "qp_" key, type 5 "lw_" key) and locally,
        /// then calls the container's "reset".
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            if (args != null && args.ContainsKey("key"))
            {
                args["cmd"] = "reset";
                EndDialog(1);
                return;
            }
            Element c = Container();
            string key = c.Parent.Attr("search_shortcut");
            Element persistDiv = c.Root().Q(string.Format("[persist={0}]", key));  //此处为persist不是h5新标签的persistence拼写问题
            if (persistDiv == null)
            {
                return;
            }
            string query_key = "qp_" + key;
            DB.Call("setting.UserCfgData.deleteEx", 2, query_key, 0);
            // The local copy of the last query is stored under "qp_<shortcut>--2--0".
            query_key += "--2--0";
            LDB.Exec("delete from user_data where key=?", query_key);
            query_key = "lw_" + key;       //若常用搜索含有listview搜索(新增行,已导入,订单编号),则删除
            DB.Call("setting.UserCfgData.deleteEx", 5, query_key, 0);
            LDB.Exec("delete from user_data where key=?", query_key);

            persistDiv.Xcall("reset");

        }

        /// <summary>
        /// Calls a public method on the window that opened this one. The target is the container
        /// parent's window when args is null, or the handle in args["parent"]. The value "-1" means
        /// the method is called with no arguments; a window without the method is left alone.
        /// </summary>
        private void callLastWindowMethod(string methodName, object data, bool clearHead = false)
        {
            IntPtr parent = IntPtr.Zero;
            if (args == null)    //常用搜索管理保存查询进入
            {
                Element c = Container();
                Element cp = c.Parent;
                parent = Container().Parent.Hwnd(false);
            }
            else parent = new IntPtr(args.GetValue("parent", 0).ToInteger());
            if (parent != IntPtr.Zero)
            {
                Element parentEl = Window.FromHWND(parent);
                MethodInfo reqMi = parentEl.GetType().GetMethod(methodName);
                if (reqMi != null)
                {
                    Element htmlel = parentEl;
                    // For example, data {layout} calls ReloadLayout({layout}), and "-1" calls
                    // ReloadLayout().
                    reqMi.Invoke(htmlel, !"-1".Equals(data) ? new object[] { data } : new object[] { });
                }
                if (clearHead)
                {
                    Element selList = parentEl.Q("#trade_list");  //同时删除表头
                    Element header = parentEl.Q("#trade_list >tr.header");
                    header.Clear(true);
                    header.Append(new Element("td", null), true);
                    selList.Clear(true);
                    selList.Append(header, true);
                }
            }
        }

        /// <summary>
        /// Menu key: args["key"] in dialog mode, otherwise the container parent's search_shortcut.
        /// </summary>
        private string getKey()
        {
            if (args != null && args.ContainsKey("key"))
            {
                return (string)args["key"];
            }
            else
            {
                Element c = Container();
                return c.Parent.Attr("search_shortcut");
            }
        }

        /// <summary>
        /// Checks run in this order: selection, built-in protection, fixed-group confirmation, tree
        /// roots, generic confirmation, then shared-delete right. After that the entry is deleted
        /// on the server, then locally with its descendants through DeleteWholeMenu, and finally
        /// the DOM is updated.
        /// </summary>
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element el = Q("#search_tree option:checked");
            if (el == null)
            {
                Alert("请选择要删除的搜索");
                return;
            }
            int isBuiltin = el.AttrInt("is_builtin", 0);
            int parentTag = el.AttrInt("parent_tag", 0);
            // Built-in entries cannot be deleted except those under parent tag 1403961410, the
            // group OnClickAddLabel fills.
            if (isBuiltin > 0 && parentTag != 1403961410)
            {
                Alert("系统内置搜索条件不可删除");
                return;
            }
            bool deleteSublit = false;
            // A fixed group that is not a leaf asks its own confirmation. Accepting it skips the
            // generic confirmation and tells the server to delete sub-entries too.
            if (el.AttrExists("fixed") && !el.AttrExists("leaf"))
            {
                if (this.Confirm("删除默认分组会同时删除该分组下的常用批量搜索条件，请确认是否删除？"))
                {
                    deleteSublit = true;
                }
                else
                {
                    return;
                }
            }
            if (el.Test("#root") || el.Test("#root_common"))
            {
                return;
            }
            if (!deleteSublit && !Confirm("确定删除保存的搜索吗？"))
            {
                return;
            }
            bool hasCommon = ModelUtils.HasRight("other_common_search_condition_delete", true);
            string permission = el.Attr("permission");
            if ("common".Equals(permission) && !hasCommon)
            {
                Alert("没有删除公共搜索条件权限");
                return;
            }
            // A missing value attribute defaults the tag to 1.
            int tag = el.AttrInt("value", 1);
            string parentKey = "qc_" + getKey();
            //默认条件key标记
            if (el.AttrExists("fixed"))
            {
                // With fixed "a_fixed1" and menu "trade", the server key becomes
                // "a_fixed1_qc_trade".
                parentKey = el.Attr("fixed") + "_" + parentKey;
            }
            if ("common".Equals(permission))
            {
                int userId = 0;
                DB.Exec("setting.UserCfgData.deleteExMenu", 3, parentKey, tag, userId);
            }
            else
            {
                // Private entries pass deleteSublit, so the server deletes the group's children
                // only when the fixed-group confirmation was accepted.
                DB.Exec("setting.UserCfgData.deleteEx2", 3, parentKey, tag, deleteSublit);
            }
            parentKey += "--3--";

            // keyList holds the tag and tagList the full key. They are passed crosswise, so
            // DeleteWholeMenu's keyList gets ["qc_trade--3--17"] and its tagList gets ["17"].
            List<string> keyList = new List<string>();
            keyList.Add((tag).ToString());
            List<string> tagList = new List<string>();
            tagList.Add(parentKey + tag);

            DeleteWholeMenu(tagList, keyList);
            // A leaf, or an option with no enclosing option, is simply destroyed. Otherwise the
            // enclosing option's children are destroyed and rebuilt: shared ones from local rows
            // under parentTag, private ones by reloading the whole private tree.
            if (el.AttrExists("leaf") || el.P("option",0)==null)
            {
                el.Destroy(true, true);
            }
            else
            {
                Element parentEl = el.P("option", 0);
                parentEl.A("option").ForEach(delegate(Element e)
                {
                    e.Destroy(true, true);
                });
                if ("common".Equals(permission))
                {
                    // A trailing % is added to parentKey, so the LIKE matches every shared key of
                    // this menu.
                    LoadCommonByParent(parentKey + "%", parentEl, parentTag);
                }
                else
                {
                    OnClickRefresh();
                }
            }
        }

        /// <summary>
        /// Builds a WHERE fragment with one placeholder per value. Null or empty gives "FALSE", one
        /// value gives " key=?", and three give " key in (?,?,?)".
        /// </summary>
        string inValues(string field, List<string> values)
        {
            if (values == null || values.Count == 0)
                return "FALSE";
            if (values.Count() == 1)
                return " " + field + "=?";

            string placeholders = String.Empty;
            values.ForEach((o) => 
            {
                placeholders = placeholders + "?,";
            });
            int index = placeholders.LastIndexOf(",");
            placeholders = placeholders.Substring(0, index);
            return " " + field + " in (" + placeholders + ")";
        }

        /// <summary>
        /// Deletes one tree level per call. It first collects the rows whose parent_tag is in
        /// tagList, then deletes the current keys, then recurses with those children's keys and
        /// tags. It stops when a level has no children. The caller's lists are cleared and refilled
        /// along the way.
        /// </summary>
        void DeleteWholeMenu(List<String> keyList, List<String> tagList)
        {
            if (tagList == null || tagList.Count == 0)
            {
                return;
            }
            // Children are read before the delete, although they are found by parent tag, so the
            // delete does not affect them.
            RowSet rs = LDB.Rows("select key from user_data where parent_tag in (" + String.Join(",", tagList.Select(t => "?")) + ")", tagList.ToArray());
            LDB.Exec("delete from user_data where " + inValues("key", keyList), keyList == null ? new string[0] : keyList.ToArray());
            if (rs == null || rs.Count == 0)
            {
                return;
            }
            keyList.Clear();
            tagList.Clear();
            foreach (Row r in rs)
            {
                keyList.Add(r["key"].ToString());
                int localIndex = r["key"].ToString().IndexOf("--3--");
                // Child tags are parsed the same way as in the loaders: the text after "--3--".
                tagList.Add(r["key"].ToString().Substring(localIndex + 5).ToString());
            }
            DeleteWholeMenu(keyList, tagList);
        }

        /// <summary>
        /// Applies the selected leaf to the search form and then leaves edit mode. A non-leaf or
        /// empty selection only leaves edit mode. In dialog mode the dialog closes first and the
        /// form belonging to the args["parent"] window is filled. Id-list entries then open an
        /// import dialog.
        /// </summary>
        [Click("#btn_fill")]
        void onFill()
        {
            Element el = Q("#search_tree").SelectedOption();
            if (null == el || !el.AttrExists("leaf"))
            {
                OnClikcSearchMode();
                return;
            }
            IDictionary<string, object> entryData = new Dictionary<string, object>();
            string key = string.Empty;
            Element rt = null;
            Element persist = null;
            if (args != null && args.ContainsKey("key"))
            {
                args["cmd"] = "query";
                key = args["key"].ToString();
                args["query"] = el.Attr("data");
                entryData = (IDictionary<string, object>)JSON.SafeDecode(el.Attr("data"));
                IntPtr parent = IntPtr.Zero;
                parent = new IntPtr(args.GetValue("parent", 0).ToInteger());
                if (parent != IntPtr.Zero)
                {
                    rt = Window.FromHWND(parent);
                }
                // EndDialog runs before filling, so the caller's form is filled through rt, the
                // parent window's root.
                EndDialog(1);
            }
            else
            {
                Element c = Container();
                rt = c.Root();
                key = c.Parent.Attr("search_shortcut");
            }
            persist = rt == null ? null : rt.Q(string.Format("[persist={0}]", key));
            if (persist == null)
            {
                return;
            }

            // Same reset as OnClickOption, except that delay-loaded selects are not bound and
            // keep_qp=tmp controls are overwritten below.
            persist.ForEach(
                delegate(Element element)
                {
                    object defaultValue = element.Attr("defval");
                    if (defaultValue == null)
                    {
                        CtlType type = element.CtrlType();
                        if (type == CtlType.CTL_EDIT || type == CtlType.CTL_HIDDEN || type == CtlType.CTL_TEXTAREA || type == CtlType.CTL_HTMLAREA
                            || type == CtlType.CTL_PASSWORD)
                        {
                            defaultValue = string.Empty;
                        }
                    }
                    element.SetValue(defaultValue).SetAttr("not_empty", null, true);
                }, "[qp]:not([keep_qp])");

            persist.ForEach(
                delegate(Element moreSearch)
                {
                    moreSearch.SetAttr("hq", null, true);
                }, ".more_search");
            entryData = (IDictionary<string, object>)JSON.SafeDecode(el.Attr("data"));
            var qps = (IDictionary<string, object>)entryData["qps"];
            if (qps == null)
            {
                return;
            }
            foreach (var item in qps)
            {
                Element element = persist.Q(string.Format("[qp='{0}']", item.Key));
                if (element != null)
                {
                    element.SetValue(item.Value);
                }
            }
            // When a trade label filter is set without contain_no_trade_label, the -1 option is
            // unchecked. The caption is then cleared if it equals "无", or otherwise loses its
            // first two characters.
            if (qps.ContainsKey("trade_label") && !qps.ContainsKey("contain_no_trade_label"))
            {
                rt.Q("[qp='trade_label'] option[value='-1']").SetState(0, ElementState.STATE_CHECKED);
                //change caption;
                Element c = rt.Q("[qp='trade_label'] > caption");
                string captionText = c.GetText();
                if (!string.IsNullOrEmpty(captionText))
                {
                    if ("无" == captionText)
                    {
                        c.SetText(string.Empty, true);
                    }
                    else
                    {
                        if (captionText.Length > 2)
                        {
                            c.SetText(captionText.Substring(2), true);
                        }
                    }
                }
            }
            string add_qp = persist.Attr("add_qp");
            //config add_qp
            if (!string.IsNullOrEmpty(add_qp))
            {
                Element addQpDiv = rt.Q(add_qp);
                if (addQpDiv != null)
                {
                    foreach (var item in qps)
                    {
                        Element element = addQpDiv.Q(string.Format("[qp='{0}']", item.Key));
                        if (element != null)
                        {
                            element.SetValue(item.Value);
                        }
                    }
                }
            }

            // Id-list entries open ExcelColumnImportWindow. idType 1, 3 and 4 pick their own title
            // and column; any other value uses the last pair. Imported values are limited to 39
            // characters.
            if (entryData.ContainsKey("list") || entryData.ContainsKey("separator"))
            {
                int idType = entryData["idType"].ToInteger();
                IDictionary<string, object> queryParams = (IDictionary<string, object>)entryData["qps"];
                ExcelColumnImportParams pms = new ExcelColumnImportParams
                {
                    Title = idType == 1 ? "导入原始单号" : idType == 3 ? "导入订单编号" : idType == 4 ? "导入客户网名" : "导入电话号码",
                    ColumnName = idType == 1 ? "原始单号" : idType == 3 ? "订单编号" : idType == 4 ? "客户网名" : "电话号码",
                    MaxCharCount = 39,
                    openType = openRefreshStatOrderCountMenuList.Contains(key) ? 1 : 0,
                    idType = idType,
                    morePopupFlag = key,
                    element = el
                };
                // The modal is deferred by 100 ms. On OK, the private tree refresh is clicked and
                // #trade_list is bound to sales.TradeCheck.query with the stored qps and the
                // imported column data.
                Window.SetTimeout(delegate
                {
                    if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, pms) == IDOK)
                    {
                        Element reload = Q("#btn_refresh");
                        if (null != reload)
                        {
                            reload.SendEvent(BehaviorEvents.BUTTON_CLICK);
                        }
                        rt.Q("#trade_list").DbPageBind("sales.TradeCheck.query", queryParams, pms.ColumnData);
                    }
                }, 100, false);
            }
            OnClikcSearchMode();
        }

        /// <summary>
        /// Leaves edit mode, the reverse of OnClickEditMode. It removes both modify attributes,
        /// shows the refresh-count button again for enabled listed menus, and hides #btn_add_label.
        /// </summary>
        [Click("#btn_search_mode")]
        void OnClikcSearchMode()
        {
            string key = string.Empty;
            if (args != null && args.ContainsKey("key"))
            {
                key = args["key"].ToString();
            }
            else
            {
                //窗口主窗体
                Element container = this.Container().Parent;
                key = container.Attr("search_shortcut");
            }
            Q(".cmdbar").RemoveAttr("modify", true);
            Q("#search_tree").RemoveAttr("modify", true);
            if (openStatCount > 0 && openRefreshStatOrderCountMenuList.Contains(key))
            {
                Q("#btn_refresh_stat_order_count").SetStyleAttr("display", "block", true);
            }
            Q("#btn_add_label").SetStyleAttr("display", "none", true);
        }

        /// <summary>
        /// Inserts an editable group at index 1 under the checked option, inheriting its permission
        /// and using its value as parent_tag. It has no data, so committing an empty name destroys
        /// it, and Escape destroys it because editContent is empty.
        /// </summary>
        [Click("#btn_new_group")]
        void OnNewGroup()
        {
            editContent = string.Empty;
            Element el = Q("#search_tree option:checked");
            if (el == null)
            {
                Alert("请选择要添加分组的父级菜单项");
                return;
            }
            el.SetState(ElementState.STATE_EXPANDED, 0, true);
            Element txtChild = new Element("text", null);
            string permission = el.Attr("permission");
            Element newEl = new Element("option", null).SetAttr("edit", string.Empty, true)
                .SetAttr("permission", permission, true)
                .SetAttr("parent_tag", el.AttrInt("value", 0), true)
                .Append(txtChild, true).SetState(ElementState.STATE_CHECKED);
            el.Insert(newEl, 1, true);
            txtChild.SetState(ElementState.STATE_FOCUS);
            editContent = string.Empty;
        }

        /// <summary>
        /// Needs the shared save right. After labels are chosen, the server adds label conditions
        /// and returns the menu's label entries. Entries missing from the shared tree are written
        /// locally as built-in rows, and existing ones are removed from the DOM. The children of
        /// group 1403961410 are then reloaded, and counts are refreshed.
        /// </summary>
        [Click("#btn_add_label")]
        void OnClickAddLabel()
        {
            if (!ModelUtils.HasRight("other_common_search_condition_save", true))
            {
                Alert("没有共享搜索条件的编辑权限");
                return;
            }
            var param = new TradeLabelParams();
            if (DoModal<TradeLabelSelectWindow, TradeLabelParams>(null, param) != IDOK)
            {
                return;
            }
            string key = getKey();
            DB.Call("setting.UserCfgData.addTradeLabelCondition", param.labelList, key);
            RowSet rs = DB.Rows("setting.UserCfgData.queryTradeLabelSearchCondition", "qc_" + key);

            Element el = treeCommon.Q("option[value='" + 1403961410 + "']");
            foreach (Row r in rs)
            {
                int tag = (int)r["tag"];
                Element exitEl = treeCommon.Q("option[value='" + tag + "']");
                if (exitEl == null || !exitEl.IsValid())
                {
                    int type = (int)r["type"];
                    string code = (string)r["code"];
                    string data = (string)r["data"];
                    int parentTag = (int)r["parent_tag"];
                    int priority = (int)r["priority"];
                    int userId = (int)r["user_id"];
                    string _key = code;

                    // Local key is "<code>--<type>--<tag>", matching the loaders' "--3--" parsing
                    // when type is 3.
                    _key = _key + "--" + type + "--" + tag;
                    IDictionary<string, object> dict = (IDictionary<string, object>)JSON.SafeDecode(data);
                    if (dict == null)
                    {
                        continue;
                    }
                    // Stored as built-in, so OnModify and OnLostEditFocus refuse to edit these
                    // entries.
                    LDB.Exec("replace into user_data(key, data, parent_tag, user_id, is_builtin, priority) values(?,?,?,?,?,?)", _key, data, parentTag, userId, "1", priority);
                }
                else
                {
                    exitEl.Destroy(true, true);
                }
            }
            LoadCommonByParent("qc_" + key + "--3--%", el, 1403961410);
            loadStatCount();
        }

        /// <summary>
        /// Adds an editable leaf under the checked group. Leaves are rejected as parents.
        /// OnLostEditFocus later collects the current query values when the name is committed.
        /// </summary>
        [Click("#btn_cur_query")]
        void OnSaveCurrentQuery()
        {
            Element el = Q("#search_tree option:checked");
            if (el == null)
            {
                Alert("请选择要添加分组的父级菜单项");
                return;
            }
            if (el.AttrExists("leaf"))
            {
                Alert("只能在分组下保存搜索！");
                return;
            }
            el.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_CHECKED | ElementState.STATE_FOCUS, 0, true);
            Element txtChild = new Element("text", null);
            string permission = el.Attr("permission");
            Element newEl = new Element("option", null).SetAttr("edit", string.Empty, true).SetAttr("leaf", string.Empty, true)
                .SetAttr("permission", permission, true)
                .SetAttr("parent_tag", el.AttrInt("value", 0), true)
                .SetState(ElementState.STATE_CHECKED).Append(txtChild, true);
            el.Insert(newEl, 1, true);
            txtChild.SetState(ElementState.STATE_FOCUS);
            editContent = string.Empty;
        }

        /// <summary>
        /// Starts renaming the checked option, either from the button or from event command 65541
        /// on an option while in edit mode. Options without a permission attribute and built-in
        /// entries are refused. The trimmed current text is kept in editContent for Escape and for
        /// failed saves.
        /// </summary>
        [Click("#btn_modify")]
        [Event(Code = 1, Cmd = 65541, Target = "#search_tree[modify] option")]
        void OnModify()
        {
            editContent = string.Empty;
            Element parent = Q("#search_tree option:checked");
            if (parent == null)
            {
                Alert("请选择要编辑的分类！");
                return;
            }
            if (!parent.AttrExists("permission"))
            {
                return;
            }
            int isBuiltin = parent.AttrInt("is_builtin", 0);
            if (isBuiltin > 0)
            {
                Alert("系统内置搜索条件不可修改！");
                return;
            }
            Element child = parent.SetAttr("edit", string.Empty, true).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                .Child(0).SetState(ElementState.STATE_FOCUS);
            child.Xcall("selectAll", true);
            editContent = ((string)child.GetValue()).Trim();
        }

        /// <summary>
        /// Key code 113 on a non-editing option starts editing it, but only when the option itself
        /// is the event target. Returning false lets the key event continue.
        /// </summary>
        [KeyDown("#search_tree[modify] option:not([edit])")]
        bool OnKeyDown2(Element e, KeyArguments evt)
        {
            if (!e.Equals(evt.Target))
            {
                return false;
            }
            if (evt.KeyCode == 112 + 1)
            {
                OnModify();
            }
            return false;
        }

        /// <summary>
        /// Enter commits through OnLostEditFocus. Escape either restores the remembered text or
        /// destroys a new option with no saved text. Both keys return true to consume the event.
        /// </summary>
        [KeyDown("#search_tree[modify] option[edit]")]
        bool OnKeyDown(Element e, KeyArguments evt)
        {
            if (evt.KeyCode == 13)
            {
                OnLostEditFocus(e);
                return true;
            }
            if (evt.KeyCode == 27)
            {
                if (editContent != string.Empty)
                {
                    e.RemoveAttr("edit", true);
                    e.Child(0).SetValue(editContent, true);
                }
                else
                {
                    e.Destroy(true, true);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Commits an edit. It checks rights and the built-in flag, then handles an empty name. It
        /// then builds the entry JSON: memo, plus qps for leaves and custom_data from the parent
        /// window's GetLayoutData. Finally it saves to the server, which returns the tag and
        /// priority, and mirrors the row locally.
        /// </summary>
        [LostFocus("#search_tree[modify] option[edit][permission]")]
        void OnLostEditFocus(Element el)
        {
            bool hasCommon = ModelUtils.HasRight("other_common_search_condition_save" ,true);
            string permission = el.Attr("permission");
            if ("common".Equals(permission) && !hasCommon)
            {
                Alert("没有公共搜索条件保存权限");
                // Without the shared save right, the option is hidden rather than destroyed.
                el.SetStyleAttr("display", "none", true);
                return;
            }

            int isBuiltin = el.AttrInt("is_builtin", 0);
            if (isBuiltin > 0)
            {
                Alert("系统内置搜索条件不允许修改");
                return;
            }
            string content = el.Child(0).Text.Trim();
            int oldTag = el.AttrInt("value", 1);
            int parentTag = el.AttrInt("parent_tag", 0);
            bool isLeaf = false;
            // An empty name destroys an option that was never saved (no data attribute). For a
            // saved one, the old text is restored and editing resumes.
            if (string.IsNullOrEmpty(content))
            {
                if (!el.AttrExists("data"))
                {
                    el.Destroy(true, true);
                }
                else
                {
                    Alert("内容不能为空,请重新输入！");
                    el.Child(0).SetValue(editContent, true);
                    el.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true).Child(0).SetState(ElementState.STATE_FOCUS);
                }
                return;
            }
            el.RemoveAttr("edit", true);
            var entryData = new Dictionary<string, object>();
            entryData["memo"] = content;
            string key = null;

            if (el.AttrExists("leaf"))
            {
                IDictionary<string, object> data = (IDictionary<string, object>)JSON.SafeDecode(el.Attr("data"));
                if (data != null)
                {
                    // Renaming an id-list entry keeps its data and changes only the memo. It is
                    // always saved as private, under qc_ plus the menu key returned by
                    // getKey.
                    if (data.ContainsKey("list") || data.ContainsKey("separator"))
                    {
                        data["memo"] = content;
                        string newString = JSON.Stringify(data);
                        string key1 = getKey();
                        key1 = "qc_" + key1;
                        Row rw = DB.Row("setting.UserCfgData.insertMenu", 3, key1, oldTag, parentTag, newString, "private");
                        int tag = rw["tag"].ToInteger();
                        int priority = rw["priority"].ToInteger();
                        el.SetAttr("value", tag, true);
                        el.SetAttr("data", newString, true);
                        el.SetAttr("priority", priority, true);
                        key1 = key1 + "--3--" + tag;
                        LDB.Exec("replace into user_data(key,data,parent_tag,user_id,is_builtin,priority) values(?,?,?,?,?,?)",key1, newString, parentTag,
                            Session.UID(), 0, priority);
                        return;
                    }
                }
                isLeaf = true;
                if (args != null && args.ContainsKey("key"))
                {
                    var qpsTemp = args["qps"];
                    var qps = (IDictionary<string, object>)args["qps"];
                    // Flags are added to the dictionary held in args["qps"] itself.
                    // temp_trade_label 1 adds contain_no_trade_label, and temp_goods_label 1 adds
                    // contain_no_goods_label.
                    if (qps.ContainsKey("temp_trade_label"))
                    {
                        int i = qps["temp_trade_label"].ToInteger();
                        if (i == 1)
                        {
                            qps["contain_no_trade_label"] = true;
                        }
                    }
                    if (qps.ContainsKey("temp_goods_label"))
                    {
                        int i = qps["temp_goods_label"].ToInteger();
                        if (i == 1)
                        {
                            qps["contain_no_goods_label"] = true;
                        }
                    }
                    entryData["qps"] = qps;
                    key = (string)args["key"];
                }
                else
                {
                    Element c = Container();
                    Element root = c.Root();

                    key = c.Parent.Attr("search_shortcut");
                    Element persistDiv = root.Q(string.Format("[persist={0}]", key));
                    if (persistDiv == null)
                    {
                        return;
                    }
                    var qps = new Dictionary<string, object>();
                    // Every named [qp] control is collected. A name found again in the add_qp
                    // container overwrites the value from the main container.
                    persistDiv.ForEach(delegate(Element element)
                    {
                        string name = element.Attr("qp");
                        if (name == null)
                            return;
                        qps[name] = element.GetValue();
                    }, "[qp]");
                    string add_qp = persistDiv.Attr("add_qp");
                    //config add_qp
                    if (!string.IsNullOrEmpty(add_qp))
                    {
                        persistDiv = root.Q(add_qp);
                        if (persistDiv != null)
                        {
                            persistDiv.ForEach(delegate(Element element)
                            {
                                string name = element.Attr("qp");
                                if (name == null)
                                    return;
                                qps[name] = element.GetValue();
                            }, "[qp]");
                        }
                    }

                    // A checked -1 option under the trade label control is saved as
                    // contain_no_trade_label=true.
                    Element temp_checkbox = root.Q("[qp='trade_label'] option[value='-1']");
                    if (temp_checkbox != null)
                    {
                        if (temp_checkbox.GetState(ElementState.STATE_CHECKED))
                        {
                            qps["contain_no_trade_label"] = true;
                        }
                    }
                    entryData["qps"] = qps;
                }
            }
            string newStr = JSON.Stringify(entryData);
            // Group entries: only the memo is saved. The qps assignment below is made after newStr
            // was already serialized, and isLeaf is false for groups, so it is not re-serialized.
            if (key == null)
            {
                if (args != null && args.ContainsKey("key"))
                {
                    entryData["qps"] = args["qps"];
                    key = (string)args["key"];
                }
                else
                {
                    Element c = Container();
                    key = c.Parent.Attr("search_shortcut");
                }
            }

            // custom_data comes from the window whose handle is in args["parent"], or otherwise
            // from the container parent's window, when that window exposes GetLayoutData.
            if (args != null && args.ContainsKey("parent"))
            {

                var parentArg = Window.FromHWND(new IntPtr(args.GetValue("parent", 0).ToInteger()));
                MethodInfo reqMi = parentArg.GetType().GetMethod("GetLayoutData");
                if (reqMi != null)
                {
                    Element htmlel = parentArg;
                    entryData["custom_data"] = reqMi.Invoke(htmlel, new object[] { });
                }
            }
            else
            {
                IntPtr parent = this.Container().Parent.Hwnd(false);
                if (parent != IntPtr.Zero)
                {
                    var parentArg = Window.FromHWND(parent);
                    MethodInfo reqMi = parentArg.GetType().GetMethod("GetLayoutData");
                    if (reqMi != null)
                    {
                        Element htmlel = parentArg;
                        entryData["custom_data"] = reqMi.Invoke(htmlel, new object[] { });
                    }
                }
            }            

            // Leaves are serialized again so that the custom_data added above is included.
            if (isLeaf)
            {
                newStr = JSON.Stringify(entryData);
            }
            // The limit applies to the serialized JSON length: 4096 characters.
            if (newStr.Length > 4096)
            {
                Alert("数据超长");
                return;
            }

            // Fixed entries keep their prefix. For example, "a_fixed1" with menu "trade" gives
            // "a_fixed1_qc_trade"; otherwise the key is "qc_trade".
            if (el.AttrExists("fixed"))
            {
                key = el.Attr("fixed") + "_qc_" + key;
            }
            else
            {
                key = "qc_" + key;
            }
            try
            {
                // oldTag is the option's current value, defaulting to 1 for new options. The
                // server returns the tag and priority to use, and the local row is keyed
                // "<key>--3--<tag>".
                Row rw = DB.Row("setting.UserCfgData.insertMenu", 3, key, oldTag, parentTag, newStr, permission);
                int tag = rw["tag"].ToInteger();
                int priority = rw["priority"].ToInteger();
                el.SetAttr("value", tag, true);
                el.SetAttr("data", newStr, true);
                el.SetAttr("priority", priority, true);
                key = key + "--3--" + tag;
                if ("common".Equals(permission))
                {
                    // Shared rows are stored with user_id 0 so LoadCommonByParent finds them.
                    // Private rows use the session user so LoadByParent finds them.
                    LDB.Exec("replace into user_data(key,data,parent_tag,user_id,priority) values(?,?,?,?,?)",key, newStr, parentTag, 0, priority);
                }
                else
                {
                    LDB.Exec("replace into user_data(key,data,parent_tag,user_id,priority) values(?,?,?,?,?)",key, newStr, parentTag, Session.UID(), priority);
                }
            }
            catch (DbException ext)
            {
                // On failure the remembered text is restored and the option goes back into edit
                // mode.
                ShowException(ext);
                if (editContent != null)
                    el.Child(0).SetValue(editContent, true);
                el.SetAttr("edit", string.Empty, true).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                        .Child(0).SetState(ElementState.STATE_FOCUS);
            }
        }

        /// <summary>
        /// Handles dropping an option onto a group (non-leaf) in edit mode, event command 65545.
        /// The server re-inserts the dragged entry under the target's tag and returns the new tag,
        /// which is written to a local row for the current user.
        /// </summary>
        [Event(Code = 1, Cmd = 65545, Target = "#search_tree[modify] option:not([leaf])")]
        void OnDropQuery(Element e, MouseArguments evt)
        {
            Element el = evt.Dragging;
            string key = "qc_" + getKey();
            int oldTag = el.AttrInt("value", 1);
            int parentTag = e.AttrInt("value", 0);
            string data = el.Attr("data");
            if (data != null)
            {
                int tag = (int)DB.Call("setting.UserCfgData.insert", 3, key, oldTag, parentTag, data);
                key = key + "--3--" + tag;
                LDB.Exec("replace into user_data(key,data,parent_tag,user_id,is_builtin) values(?,?,?,?,?)",key, data, parentTag, Session.UID(), 0);
            }
        }

        /// <summary>
        /// In dialog mode the caller performs docking on cmd=dock. Embedded, it acts only when this
        /// widget is the first child of its container. It removes the widget and a following hr,
        /// and stores 0 under "&lt;shortcut&gt;_dock" in local config.
        /// </summary>
        [Click("#dock_ico")]
        void OnClickDockIco()
        {
            if (args != null && args.ContainsKey("key"))
            {
                args["cmd"] = "dock";
                EndDialog(1);
                return;
            }
            Element c = Container().Parent;
            Element first = c.Child(0);
            if (!first.Test("widget[wnd_class=SearchConditionWindow]"))
            {
                return;
            }
            Element second = first.Next();
            if (second.Test("hr"))
            {
                second.Destroy(true, true);
            }
            first.Destroy(true, true);
            string key = c.Attr("search_shortcut");
            LDB.Cfg[key + "_dock"] = 0;
        }

        /// <summary>
        /// Enters edit mode. The modify attributes make OnClickOption ignore selections and enable
        /// the [modify]-scoped key, focus and drop handlers. #btn_add_label is shown only for
        /// listed menus when the user has the shared save right.
        /// </summary>
        [Click("#btn_edit_mode")]
        void OnClickEditMode()
        {
            string key = string.Empty;
            if (args != null && args.ContainsKey("key"))
            {
                key = args["key"].ToString();
            }
            else
            {
                Element c = Container().Parent;
                key = c.Attr("search_shortcut");
            }
            Q(".cmdbar").SetAttr("modify", "true", true);
            Q("#search_tree").SetAttr("modify", "true", true);
            Q("#btn_refresh_stat_order_count").SetStyleAttr("display", "none", true);
            bool hasCommon = ModelUtils.HasRight("other_common_search_condition_save", true);
            if (openRefreshStatOrderCountMenuList.Contains(key) && hasCommon)
            {
                Q("#btn_add_label").SetStyleAttr("display", "block", true);
            }
        }
    }
}
