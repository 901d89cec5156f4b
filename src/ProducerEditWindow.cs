/*
 * Add/edit dialog for one producer: args 0 means a new record, and any other value is the
 * producer_id to load and update. Save validates the form, collects the editable fields, inserts
 * or updates, and closes with 1 only on success.
 */
namespace LorreZo.Control
{
    using System.Collections.Generic;
    using LorreZo.Model;
    using Htmlayout;
    [WindowAttribute(View = "setting/producer/producer_edit.html", Title = "生产商", Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_DLGFRAME, Width = 900, Height = 400)]
    class ProducerEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if(args != 0){
                Q("#info").DbBind("setting.Producer.queryOne", args);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if(!this.Validate()){
                return;
            }
            // Fields marked not_update or not_insert are left out of the row sent to the database.
            Dictionary<string, object> row = Q("#info").Inputs("[field]:not([not_update]):not([not_insert])");
            try
            {
                if (this.args == 0)
                {
                    DB.Call("setting.Producer.insert", row);
                }
                else
                {
                    row["producer_id"] = this.args;
                    DB.Call("setting.Producer.update", row);
                }
            }
            catch (DbException ex)
            {
                // Database errors are shown and the dialog stays open, so the user can correct the
                // input and save again.
                this.ShowException(ex);
                return;
            }
            Alert("保存成功！");
            EndDialog(1);
        }
    }
}
