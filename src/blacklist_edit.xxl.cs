/*
 * Edits a single blacklist entry in a modal dialog. The calling window passes the row values in
 * BlackListEditParams, and OnClickSave stores them with one insertOrUpdate call. A blackId of 0
 * leaves blackListID at 0, which is what the call receives when an entry is new.
 */
using System;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    class BlackListEditParams
    {
        public int blackId = 0;
        public int type = 0;
        public string data = string.Empty;
        public string remark = string.Empty;
        public string groupName = string.Empty;
    }

    [Window(View="setting/strategy/blacklist_edit.html", Title="黑名单详细",
        Style=Style.WS_CAPTION | Style.WS_SYSMENU,
        Width=400, Height=300)]
	class BlackListEditWindow : BaseWindow<BlackListEditParams>
    {
        int blackListID = 0;

        public BlackListEditWindow ()
		{
		}
		
		protected override void OnLoad ()
		{
            // Fields are filled only for an existing entry, and a new entry keeps the form
            // defaults.
            if (args.blackId > 0)
            {
                blackListID = args.blackId;
                this.Field("type").SetValue(args.type);
                this.Field("data").SetValue(args.data);
                this.Field("remark").SetValue(args.remark);
                this.Field("group_name").SetValue(args.groupName);
            }
        }

        [Click("#btn_save")]
        void OnClickSave ()
        {
            if (!Validate(null))
            {
                return;
            }

            int type = this.Field("type").IntegerValue;
            string data = this.Field("data").StringValue.Trim();
            // Only data is trimmed and required, while remark and group name are saved as typed.
            if (data == string.Empty)
            {
                Alert("对应值不能为空！"); return;
            }

            string remark = this.Field("remark").StringValue;
            string groupName = this.Field("group_name").StringValue;

            DB.Call("setting.strategy.BlackList.insertOrUpdate", blackListID, type, data, remark, groupName);
            Alert("保存成功！");

            // 1 is the value of IDOK, which the list window checks before refreshing.
            EndDialog(1);
        }
	}
}
