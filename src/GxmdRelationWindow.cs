/*
 * Lists providers for shared waybills in a paged table, lets the user apply to join through
 * GxmdUserApplyWindow, and edits the user memo of a row. Searching is skipped at load while
 * "sys_gxmd_auth" is empty, so no list is fetched until company info has been saved.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "setting/gxmd/users/gxmd_account_mgr.html", Title = "提供方列表", Width = 1024, Height = 768, Style = Style.WS_MAXIMIZE | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
    class GxmdRelationWindow: BaseWindow<object>
    {
        protected override void OnLoad()
        {
            if (Model.DB.Cfg.Get("sys_gxmd_auth", string.Empty).Equals(string.Empty))
            {
                return;
            }
            OnClickSearch();
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Query parameters are the fields marked qp inside ".flat_bar", plus provider_flag set
            // to false.
            var pars = this.ToQueryParam(".flat_bar", "[qp]");
            pars.Add("provider_flag",false);
            Q("#gxmd_list").DbPageBind("setting.gxmd.GxmdRelation.queryGxmdProviderList", pars);
        }


        [Click("#btn_apply")]
        void OnClickApply()
        {
            // GxmdUserApplyWindow ends with 1, which is the Win32 IDOK value, only after a
            // successful apply call.
            if (this.DoModal<GxmdUserApplyWindow, object>(null, args, null) == IDOK)
            {
                Alert("申请成功!");
            }
        }

        void OnBindTab(string name, Htmlayout.Element el, int recId, string merchantNo)
        {
            switch (name)
            {
                case "gxmd_account_log":
                    el.Q("#gxmd_account_log_list").DbPageBind("setting.gxmd.GxmdRelation.getMerchantLog", merchantNo);
                    break;
            }
        }

        [MouseClick("#gxmd_list > tr > td[field=user_memo]")]
        void OnCommandUserMemo(Element e, MouseArguments evt)
        {
            // Acts only on clicks on the cell's icon. The record id is read from the row's data,
            // and the current memo is offered as the starting text.
            if (!evt.IsOnIcon) return;
            int recId = e.Parent.GetData("rec_id", 0).ToInteger();
            string oldMemo = e.Parent.Field("user_memo").Value.ToString();
            TextInput memoInput = new TextInput
            {
                Title = "输入使用方备注:",
                AllowEmpty = false,
                MaxLength = 1024,
                Wide = true,
                Value = oldMemo
            };
            if (this.DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { memoInput }, null) != IDOK) return;
            string newMemo = memoInput.Value;
            // A cancelled dialog or unchanged text writes nothing. Otherwise the memo is updated
            // and the list is refreshed to show it.
            if (oldMemo.Equals(newMemo)) return;
            DB.Call("setting.gxmd.GxmdRelation.updateProcessRemark", recId, newMemo, false);
            Alert("修改成功");
            Q("#gxmd_list").DbRefresh();
        }

    }
}
