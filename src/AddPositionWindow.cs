/*
 * Lets the user maintain the list of employee positions. The list is bound from a named database
 * query on load. New and edited positions are entered through a modal two-field text dialog, and
 * both paths go through the same insert-or-update call, where id 0 means insert. After each change
 * only what changed is refreshed: the whole list after an insert, just the edited row after an
 * update, and the removed row after a delete.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window( View = "setting/employee/add_position.html", Title = "员工编辑-添加职位", Width = 960, Height = 640, Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class AddPositionWindow : BaseWindow<bool>
    {
        public AddPositionWindow()
        {

        }

        protected override void OnLoad()
        {
            // Binding through a named query lets DbRefresh later re-run the same query without
            // repeating its name.
            Q( "#position_list" ).DbBind( "setting.Employee.allPosition" );
        }

        [Click( "#btn_new_position" )]
        private void OnAddPosition()
        {
            TextInput title = new TextInput { Title = "职位：" };
            TextInput level = new TextInput { Title = "级别：", Filter = "0~9" };
            if ( DoModal<TextInputWindow, InputField[]>( null, new InputField[] { title, level } ) == IDOK )
            {
                // The title is passed as the key and the level as the value of one pair, and id 0
                // makes this shared call insert a new position.
                DB.Call( "setting.Employee.insertOrUpdatePosition", 0, new KeyValueItem<string, string>( title.Value, level.Value ) );
                // The whole list is refreshed because the new row's database id is not known here.
                Q( "#position_list" ).DbRefresh();
            }
        }

        [Click( "#btn_modify" )]
        [DblClickTR( "#position_list > tr" )]
        private void OnModify()
        {
            var select = Q( "#position_list >tr:checked" );
            if ( select == null )
            {
                Alert( "请选择要编辑的行！" );
                return;
            }
            int id = select.RecId();
            // Only fields marked neither not_update nor not_insert are read, and these supply the
            // current title and level that prefill the dialog.
            var inputs = select.Inputs( "[field]:not([not_update]):not([not_insert])" );
            TextInput title = new TextInput { Title = "职位：", Value = (string)inputs["title"] };
            TextInput level = new TextInput { Title = "级别：", Filter = "0~9", Value = inputs["level"].ToString() };
            if ( DoModal<TextInputWindow, InputField[]>( null, new InputField[] { title, level } ) == IDOK )
            {
                DB.Call( "setting.Employee.insertOrUpdatePosition", id, new KeyValueItem<string, string>( title.Value, level.Value ) );
                // Rebinds just this row from getPosition and sets rec_id again, so later RecId
                // calls on the same row still return this id.
                select.Bind( "setting.Employee.getPosition", id ).SetAttr( "rec_id", id );
            }
        }

        [Click( "#btn_delete" )]
        private void OnDelete()
        {
            var select = Q( "#position_list >tr:checked" );
            if ( select == null )
            {
                Alert( "请选择要删除的行！" );
                return;
            }
            if ( !Confirm( "确定要删除该职位？" ) ) return;
            // The database delete runs before the row is destroyed, so if it throws, the row stays
            // in the list.
            DB.Exec( "setting.Employee.deletePosition", select.RecId() );
            select.Destroy();
        }
    }
}
