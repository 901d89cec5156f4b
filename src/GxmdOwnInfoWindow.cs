/*
 * Shows and saves the company details used for shared waybills. A stored value under
 * "sys_gxmd_auth" means the details were already saved: the panel is then shown read-only and
 * saving is refused. Otherwise saving stores the value returned by the database call under that
 * key and closes the dialog with 1.
 */
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/gxmd/own_info.html", Title = "共享面单-个人资料", Width = 550, Height = 260, Style = Style.WS_MAXIMIZE | Style.WS_THICKFRAME, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class GxmdOwnInfoWindow : BaseWindow<object>
    {
        /// <summary>
        /// Empty means no company info has been saved yet, and this decides between edit mode and
        /// read-only mode.
        /// </summary>
        string nickNo = string.Empty;
        public GxmdOwnInfoWindow()
        {
        }

        protected override void OnLoad()
        {
            LoadNickNo();
            if (nickNo != string.Empty)
            {
                // The panel and save button are disabled, so saved details can only be viewed.
                Row data = DB.Row("setting.gxmd.GxmdRelation.getCompanyInfo");
                Q("#panel").Bind(data);
                Q("#panel").SetState(ElementState.STATE_DISABLED);
                Q("#btn_save").SetState(ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_save")]
        public void BtnSaveCompanyInfo()
        {
            if (nickNo != string.Empty)
            {
                Alert("不允许修改，请勿重复保存");
                return;
            }
            var panel = Q("#panel");
            string companyName = panel.Field("company_name").StringValue;
            string nickName = panel.Field("nick_name").StringValue;
            // The returned string is kept both in this window and in the "sys_gxmd_auth" config
            // value, which GxmdRelationWindow checks before searching.
            this.nickNo = (string)DB.Call("setting.gxmd.GxmdRelation.saveCompanyInfo",
                                companyName,
                                nickName);
            DB.Cfg.Set("sys_gxmd_auth", this.nickNo);
            Alert("保存成功!");
            EndDialog(1);
        }

        protected override void OnUnload()
        {
        }

        void LoadNickNo()
        {
            this.nickNo = DB.Cfg.Get("sys_gxmd_auth", string.Empty);
            if (this.nickNo.Length == 0)
            {
                this.nickNo = DB.Cfg.Get("sys_gxmd_auth", string.Empty);
                DB.Cfg.Set("sys_gxmd_auth", this.nickNo);
            }
        }
    }
}
