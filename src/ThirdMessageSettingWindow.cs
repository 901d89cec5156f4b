/*
 * Lists the DD or WeChat Work group chats, depending on the boolean args, and lets the user add,
 * edit or delete them. Add and edit open GroupChatEditWindow with chat_id and isDD, and the list
 * is refreshed only when that dialog returns IDOK. Delete calls the database directly and then
 * refreshes. Unloading drops both cached chat queries.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 钉钉/企业微信通知设置
    /// </summary>
    [Window(View = "setting/third_message_setting.html", Title = "钉钉通知设置",
        Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 650, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ThirdMessageSettingWindow : BaseWindow<Boolean>
    {
        private bool isDD = true;
        public ThirdMessageSettingWindow() : base() { }

        protected override void OnLoad()
        {
            // A false argument switches to WeChat Work mode. isDD then filters the query and is
            // passed on to the editor.
            if (!args)
            {
                SetTitle("企业微信通知设置");
                isDD = false;
            }
            Q("#group_chat_list").DbBind("setting.DutyArrange.query", isDD);
        }
        #region
        [Click("#btn_new")]
        private void OnClickNewDD()
        {
            Dictionary<string, object> para = new Dictionary<string, object>
            {
                { "chat_id", 0 },
                { "isDD",isDD}
            };
            if (this.DoModal<GroupChatEditWindow,Dictionary<string,object>>(null, para) == IDOK)
                Q("#group_chat_list").DbRefresh();
        }

        [Click("#btn_modify")]
        private void OnClickModifyDD()
        {
            Element re = Q("#group_chat_list > tr:checked");
            // The query gives null when no row is checked.
            if (re == null)
            {
                Alert("请选择群聊!");
                return;
            }
            Dictionary<string, object> para = new Dictionary<string, object>
            {
                { "chat_id", re.RecId() },
                { "isDD",isDD}
            };

            if (this.DoModal<GroupChatEditWindow, Dictionary<string, object>>(null, para) == IDOK)
                Q("#group_chat_list").DbRefresh();
        }

        [Click("#btn_delete")]
        private void OnClickDeleteDD()
        {
            Element re = Q("#group_chat_list > tr:checked");
            if (re == null)
            {
                Alert("请选择群聊!");
                return;
            }
            if (!Confirm("确定删除群聊？")) return;
            // The chat is deleted by the record id of the checked row, right after the user
            // confirms.
            DB.Call("setting.DutyArrange.delete", re.RecId());
            Alert("删除成功");
            Q("#group_chat_list").DbRefresh();
        }

        protected override void OnUnload()
        {
            // Both cached chat queries are removed, whichever mode this window was opened in.
            Cache.RemoveSQL("setting.DutyArrange.getDDAll");
            Cache.RemoveSQL("setting.DutyArrange.getWXAll");
        }
        #endregion
    }

}
