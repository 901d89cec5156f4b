/*
 * Lists, creates, edits, runs and stops scripts stored in the database, with the source kept in an
 * embedded editor control whose document window exposes getCode, setCode and a changed flag.
 * currentScript holds the record id loaded into the editor; double-clicking a row or creating a
 * script sets it, and save, run, stop and delete act on it. Messages pushed from the server are
 * subscribed on load, appended to the output pane and unsubscribed on unload. Database changes go
 * through Execute, which asks for a dynamic code, authenticates and retries when the server
 * demands one.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.WindowAttribute(View = "setting/bean_shell.html", Title = "BeanShell", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 800, Height = 580)]
    class BeanShellWindow : BaseWindow<object>
    {
        /// <summary>
        /// Record id of the script in the editor, 0 when none is loaded. Delete, save and stop
        /// refuse to act on 0.
        /// </summary>
        int currentScript = 0;
        /// <summary>
        /// Cookie returned by PushMessage.Advise; OnUnload hands it back to end the subscription.
        /// </summary>
        int messageCookie = 0;
        /// <summary>
        /// Cached on load so the message handler can append without querying the page.
        /// </summary>
        Element outputElement;

        public BeanShellWindow()
        {
        }

        protected override void OnLoad()
        {
            // From here until OnUnload, pushed messages go to DebugMessageHandle.
            messageCookie = PushMessage.Advise(30, DebugMessageHandle);
            //代码编辑器
            outputElement = Q("#output");
            dynamic code = AxCtrl("#code");
            code.RegisterAsDropTarget = false;
            code.Silent = true;
            //查询
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            // Filter values are gathered from the elements marked qp inside the toolbar.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#script_list").DbBind("setting.BeanShell.all", qp);
        }

        protected override void OnUnload()
        {
            PushMessage.Unadvise(messageCookie);
        }

        void DebugMessageHandle(System.Collections.Generic.Dictionary<string, object> message)
        {
            // Each message must carry its text as a string under "msg". ScrollToView keeps the
            // newest line visible.
            var output = (string)message["msg"];
            var pre = new Element("pre", output);
            outputElement.Append(pre, true);
            pre.ScrollToView();
        }

        [Htmlayout.Click("#btn_clear")]
        void OnClearOutput()
        {
            outputElement.Clear(true);
        }

        [Htmlayout.Click("#btn_new")]
        void OnClickNew()
        {
            // These type codes are the option keys also used in OnModifyScript, so both lists must
            // stay the same.
            const int TYPE_MANUAL = 0;
            const int TYPE_INTERFACE = 1;
            const int TYPE_AUTO = 2;

            var scriptName = new TextInput { Title = "名称" };
            var scriptType = new SelectInput
            {
                Title = "类型",
                Options = new List<KeyValuePair<int, string>>()
                {
                    new KeyValuePair<int, string>(TYPE_MANUAL, "手工执行"),
                    new KeyValuePair<int, string>(TYPE_INTERFACE, "接口"),
                    new KeyValuePair<int, string>(TYPE_AUTO, "自动执行"),
                }
            };

            // The dialog writes the chosen values into scriptType and scriptName; they are read
            // only after IDOK.
            if(this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { scriptType, scriptName }) != IDOK)
                return;

            // create returns the new record id, which becomes currentScript. The editor is then
            // emptied for the new script.
            if(Execute(() =>
            {
                //执行创建
                currentScript = (int)DB.Call("setting.BeanShell.create", scriptName.Value, scriptType.Value);
            }))
            {
                Q("#code").Value = string.Empty;
                //刷新
                var list = Q("#script_list");
                list.DbRefresh();
                //高亮
                list.A("[cur]").ForEach(e => e.RemoveAttr("cur"));
                list.Q("tr[rec_id=" + currentScript + "]").SetAttr("cur", string.Empty);
            }
        }

        [Htmlayout.Click("#btn_delete")]
        void OnClickDelete()
        {
            if(currentScript == 0)
            {
                this.Alert("请选择脚本");
                return;
            }
            else if( !this.Confirm("确定删除脚本吗?") )
            {
                return;
            }

            if(Execute(() =>
            {
                //执行删除
                DB.Call("setting.BeanShell.delete", currentScript);
            }))
            {
                //刷新
                var list = Q("#script_list");
                list.DbRefresh();
            }
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            if(currentScript == 0)
            {
                this.Alert("请选择脚本");
                return;
            }

            dynamic code = AxCtrl("#code");
            // The editor's document window holds the changed flag and getCode. An unchanged script
            // skips the database call.
            dynamic doc = code.Document.parentWindow;
            //内容未变,不必保存
            if(!doc.changed)
                return;

            string content = doc.getCode();
            if(Execute(() =>
            {
                DB.Call("setting.BeanShell.updateContent", currentScript, content);
            }))
            {
                // The flag is cleared only after a successful update, so a failed save stays dirty
                // and is retried on the next save.
                doc.changed = false;
            }
        }

        [Htmlayout.Click("#btn_run")]
        void OnClickRun()
        {
            // Saving first makes the run use what is in the editor. Save does nothing when the
            // code is unchanged.
            OnClickSave();
            Execute(() =>
            {
                DB.Call("setting.BeanShell.run", currentScript);
            });
        }

        [Htmlayout.Click("#btn_stop")]
        void OnStop()
        {
            if(currentScript == 0)
            {
                this.Alert("请选择脚本");
                return;
            }
            DB.Call("setting.BeanShell.interrupt", currentScript);
        }

        [Htmlayout.DblClickTR("#script_list")]
        void OnDblClickScript(Element list)
        {
            var tr = list.SelectedRow();
            if(tr == null) return;

            var recId = tr.RecId();
            // The fetched row's "content" field holds the source loaded into the editor;
            // currentScript is set only after loading.
            var row = (IDictionary<string, object>)DB.Call("setting.BeanShell.get", recId);

            //从列表加载代码
            dynamic code = AxCtrl("#code");
            dynamic doc = code.Document.parentWindow;
            doc.setCode((string)row["content"]);

            currentScript = recId;

            //当前状态指示
            list.A("[cur]").ForEach(e => e.RemoveAttr("cur"));
            tr.SetAttr("cur", string.Empty);
        }

        [Htmlayout.Command("#mnu_modify")]
        void OnModifyScript()
        {
            const int TYPE_MANUAL = 0;
            const int TYPE_INTERFACE = 1;
            const int TYPE_AUTO = 2;

            var list = Q("#script_list");
            Element tr = list.SelectedRow();
            if(tr == null)
            {
                this.Alert("请选择脚本");
                return;
            }

            // The dialog is prefilled from the row's name field and its type data, with the type
            // defaulting to 0.
            var scriptName = new TextInput { Title = "名称", Value = tr.Field("name").StringValue };
            var scriptType = new SelectInput
            {
                Title = "类型",
                Options = new List<KeyValuePair<int, string>>()
                {
                    new KeyValuePair<int, string>(TYPE_MANUAL, "手工执行"),
                    new KeyValuePair<int, string>(TYPE_INTERFACE, "接口"),
                    new KeyValuePair<int, string>(TYPE_AUTO, "自动执行"),
                },
                Value = tr.GetData("type", 0)
            };

            if(this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { scriptType, scriptName }) != IDOK)
                return;

            if(Execute(() =>
            {
                //执行修改
                DB.Call("setting.BeanShell.update", tr.RecId(), scriptName.Value, scriptType.Value);
            }))
            {
                //刷新
                list.DbRefresh();
            }
        }

        [Htmlayout.Command("#mnu_set_debuger li")]
        void OnSetDebugUser(Element e, BehaviorArguments evt)
        {
            // The menu item's value attribute is the debug user id, 0 when absent.
            var debugerId = e.AttrInt("value", 0);
            var list = Q("#script_list");
            Element tr = list.SelectedRow();
            if(tr == null)
            {
                this.Alert("请选择脚本");
                return;
            }

            if(Execute(() =>
            {
                //设置调试用户
                DB.Call("setting.BeanShell.setDebugUser", tr.RecId(), debugerId);
            }))
            {
                //刷新
                list.DbRefresh();
            }
        }

        /// <summary>
        /// Returns true when the action finishes, and false when the user cancels the dynamic-code
        /// prompt. Any DbException with another sub-code is rethrown. After extra authentication
        /// the same action is run again recursively, so each new demand prompts once more.
        /// </summary>
        bool Execute(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch(DbException ex)
            {
                if(ex.SubCode == "system.auth.must-dyncode")
                {
                    //需要附加口令
                    var input = new TextInput { Title = "请输入动态口令", Filter = "0~9" };
                    if(this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                        return false;

                    // This call sits outside the try, so a failed authentication propagates to the
                    // caller instead of prompting again.
                    DB.Call("system.Core.extraAuth", input.Value);
                    return Execute(action);
                }

                throw;
            }
        }
    }
}
