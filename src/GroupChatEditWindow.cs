/*
 * Edits one group chat's header fields and its member rows, using the isDD flag and chat_id passed
 * in through args. On load, existing data is bound only when chat_id is positive, and the secret
 * field is hidden in non-DD mode. New rows are cloned from a template and marked changed. Deleting
 * marks stored rows as deleted but removes unsaved rows outright. Save validates the rows, gathers
 * the changed rows and the deleted record ids, and calls create or updateGroupChat.
 */
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(View = "setting/group_chat_edit.html", Title = "钉钉群聊编辑",
        Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 650, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class GroupChatEditWindow : BaseWindow<Dictionary<String,Object>>
    {
        private int chatId;
        private static Action<Element> fme;
        private bool isDD = true;
        public GroupChatEditWindow() : base() { }

        protected override void OnLoad()
        {
            isDD = CommonUtil.ExtensionMethods.ToBool(args["isDD"]);
            // A chat_id of 0 means a new chat; OnClickSave later replaces it with the id returned
            // by create.
            chatId = CommonUtil.ExtensionMethods.ToInteger(args["chat_id"]);
            if (!isDD)
            {
                SetTitle("企业微信群聊编辑");
                Q("#secret").SetStyleAttr("display", "none");
            }
            if (chatId > 0)
            {
                Q("#group_chat_info").Bind("setting.DutyArrange.queryGroupChatOne", chatId);
                Q("#group_chat_member_list").DbBind("setting.DutyArrange.queryGroupChatMember", chatId);
            }
        }
        #region
        [Click("#btn_new")]
        private void OnClickNew()
        {
            Element re = Q("#group_chat_member_list_temp > tr").Clone();
            // The changed attribute is what OnClickSave's tr[changed] query uses to pick rows to
            // send.
            Q("#group_chat_member_list").Append(re.SetAttr("changed", string.Empty)).SetAttr("changed", true);
        }

        [Click("#btn_delete")]
        [DblClickTR("#group_chat_member_list")]
        private void OnClickDel()
        {
            Element re = Q("#group_chat_member_list");
            if (re.NoneSelectedRow())
            {
                Alert("请选择员工");
                return;
            }
            if (!Confirm("确定要删除所选员工吗?")) return;
            List<Element> deletingList = new List<Element>();
            re.ForEach((element) =>
            {
                // A nonzero RecId means the row is already stored, so it stays in the table marked
                // deleted and unchecked, and its id reaches updateGroupChat. Rows with RecId 0
                // were never saved and are simply dropped.
                if (element.RecId() != 0)
                    _ = element.SetAttr("deleted", string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                else
                    deletingList.Add(element);
            }, "tr:not(.header):checked");

            // Unsaved rows are destroyed only after ForEach finishes, so the loop never removes
            // rows it is still walking.
            deletingList.ForEach((e) => e.Destroy(false));
            re.Update().Xcall("fix_seq");
        }

        [LostFocus("[field=name]")]
        private void OnNameLostfocus(Element e)
        {
            object name = e.Value;
            if (name == null) return;
            if (name.ToString().Trim().Length == 0) return;
            // The mobile field is filled only when the lookup returns a row; otherwise whatever
            // was typed stays.
            Row employee = DB.Row("setting.DutyArrange.getPhoneByName", new object[] { name });
            if (employee != null)
            {
                Element re = e.SelectParent("tr");
                re.Field("mobile").SetValue(employee["mobile"]);
            }
        }
        #endregion
        #region 保存
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Validate()) return;

            // At least one non-header row that is not marked deleted must remain.
            if (!Exists("#group_chat_member_list > tr:not(.header):not([deleted])"))
            {
                Alert("请添加群聊成员明细");
                return;
            }

            Dictionary<string, object> chatInfo = Q("#group_chat_info").Fields(false, "chat_name", "webhook", "secret");
            // Type is 1 in DD mode and 2 otherwise, matching the mode read from args in OnLoad.
            chatInfo["type"] = isDD ? 1 : 2;
            if (string.IsNullOrEmpty(chatInfo["secret"].ToString()) && isDD) { Alert("secret不允许为空"); return; }

            Element memberList = Q("#group_chat_member_list");
            String errmsg = string.Empty;
            // Every live row is checked without stopping early, so all incomplete rows turn red
            // and earlier red rows reset to black. Only one message is shown.
            memberList.ForEach((element) =>
            {
                String name = element.Field("name").Value?.ToString();
                String phone = element.Field("mobile").Value?.ToString();
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(phone))
                {
                    errmsg = "名字或者手机号不能为空";
                    element.SetStyleAttr("color", "red");
                }
                else
                {
                    element.SetStyleAttr("color", "black");
                }
            }, "tr:not([deleted]):not(.header)");
            if (errmsg != string.Empty)
            {
                Alert(errmsg);
                return;
            }
            // Only rows carrying the changed attribute and not deleted are sent as detail rows.
            List<Dictionary<string, object>> detailRows =
                memberList.Fields("tr[changed]:not([deleted])", "member_id", "name", "mobile");

            //获取删除的id
            List<int> deleteIDs = new List<int>();
            // Only deleted rows with a stored RecId contribute ids; unsaved deleted rows were
            // already destroyed in OnClickDel.
            memberList.ForEach(
            (element) =>
            {
                if (element.RecId() != 0)
                    deleteIDs.Add(element.RecId());
            },
                "tr[deleted]");


            try
            {
                // Storing the new id means a second save in the same window goes through
                // updateGroupChat. The deleted ids are passed only on update.
                if (chatId == 0)
                    chatId = (int)DB.Call("setting.DutyArrange.create", chatInfo, detailRows);
                else
                {
                    chatInfo["chat_id"] = chatId;
                    DB.Call("setting.DutyArrange.updateGroupChat", chatInfo, detailRows, deleteIDs);
                }
            }
            catch (DbException e) { ShowException(e); return; }
            Alert("保存成功");
            // The dialog result 1 equals IDOK, which ThirdMessageSettingWindow checks before
            // refreshing its list.
            if (args != null) EndDialog(1);
        }
        #endregion
    }

}
