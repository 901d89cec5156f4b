/*
 * Edits one anchor record in a modal dialog whose int argument is the record id, with 0 meaning a
 * new record. OnLoad fills the #info form only when editing. OnSave gathers the form, calls create
 * or update, and ends the dialog with 1 only after that call succeeds.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;


namespace LorreZo.Control
{
    [Window(View = "setting/strategy/anchor/anchor_edit.html", Title = "直播成员资料", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 400, Height = 490)]
    internal class AnchorEditWindow : BaseWindow<int>
    {
        public AnchorEditWindow() { }

        protected override void OnLoad()
        {
            if (args != 0)
            {
                Q("#info").DbBind("setting.strategy.anchor.Anchor.queryOne", args);
            }
        }

        [Click("#btn_reset")]
        void OnReset()
        {
            Q("[field=anchor_name]").SetValue(string.Empty);
            Q("[field=role]").SetValue("0");
            Q("[field=platform_id]").SetValue("0");
            Q("[field=platform_anchor_id]").SetValue(string.Empty);
            Q("[field=month_salary]").SetValue(string.Empty);


        }
        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
            {
                return;
            }
            // Fields marked not_update or not_insert are left out, so those columns are never
            // sent.
            var info = Q("#info").Inputs("[field]:not([not_update]):not([not_insert])");
            try
            {
                if (args == 0)
                {
                    DB.Call("setting.strategy.anchor.Anchor.create", info);
                }
                else
                {
                    // The id comes from args rather than the form, so update targets the record
                    // the dialog was opened for.
                    info["anchor_id"] = args;
                    DB.Call("setting.strategy.anchor.Anchor.update", info);
                }

            }
            catch (DbException ex)
            {
                // On a database error the dialog stays open and the input is kept.
                ShowException(ex);
                return;
            }
            Alert("保存成功！");
            this.EndDialog(1);
        }


    }
}
