/*
 * Manages departments and employees in one window. The department tree on the left is edited in
 * place. An option carrying the edit attribute is in edit mode, and that attribute decides which
 * key handler receives its keystrokes and whether losing focus commits the name. editContent holds
 * the name from before an edit; it stays empty for a new node, which lets Escape and failed
 * commits tell a rename apart from a creation. The employee table on the right is filtered by the
 * toolbar and the tree, and employee actions open modal dialogs, then refresh the table or rebind
 * the affected rows.
 */
using System;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window( Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX,
        View = "setting/employee/employee.html", Title = "员工管理", Width = 800, Height = 600 )]
    class EmployeeManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// 用于取消编辑状态是原始值
        /// </summary>
        private string editContent = string.Empty;

        public EmployeeManageWindow()
        {

        }

        protected override void OnLoad()
        {
            OnSearch();
        }

        #region department
        [Click( "#btn_em_add_department" )]
        private void OnClickAddDepartment()
        {
            // Cleared so that Escape and a failed commit treat this node as new.
            editContent = string.Empty;
            var select = Q( "#department_tree option:checked" );
            if ( select == null )
                select = Q( "#company_name" );
            // The edit attribute routes keystrokes to OnKeyDown and focus loss to OnLostEditFocus.
            var newBegin = new Element( "option" ).SetAttr( "edit", string.Empty );
            // Checking and expanding the new node, then focusing its first child, puts typing
            // straight into its caption.
            newBegin.AppendTo( select )
                .SetState( ElementState.STATE_CHECKED )
                .SetState( ElementState.STATE_EXPANDED )
                .Child( 0 ).SetState( ElementState.STATE_FOCUS );
        }

        [KeyDown( "#department_tree option:not([edit])" )]
        private bool OnKeyDown2( Element e, KeyArguments evt )
        {
            // Only keys aimed at the option itself are handled, so keys inside its children are
            // ignored. Returning false lets the event continue.
            if ( !e.Equals( evt.Target ) )
            {
                return false;
            }
            if ( evt.KeyCode == ( uint )KeyArguments.KEY.F2 )
            {
                OnClickModifyDepartment();
            }
            return false;
        }

        [Click( "#btn_em_edit_department" )]
        [Event( Code = 1, Cmd = ( uint )MouseEvents.DCLICK | ( uint )PHASE_MASK.HANDLED, Target = "#department_tree option" )]
        private void OnClickModifyDepartment()
        {
            editContent = string.Empty;
            var select = Q( "#department_tree option:checked" );
            if ( select == null )
            {
                Alert( "请选择要编辑的部门！" );
                return;
            }
            // The company root node cannot be renamed.
            if ( select.Test( "#company_name" ) )
                return;

            select.SetAttr( "edit", string.Empty );
            var edit = select.SetAttr( "edit", string.Empty )
                .SetState( ElementState.STATE_CHECKED )
                .SetState( ElementState.STATE_EXPANDED )
                .Child( 0 ).SetState( ElementState.STATE_FOCUS );

            // Selects the whole caption so that typing replaces the old name.
            edit.Xcall( "selectAll", true );

            // Stores the trimmed original name, which Escape, an empty entry or a failed save put
            // back.
            editContent = edit.StringValue.Trim();
        }

        [Click( "#btn_department_deleted" )]
        private void OnClickDepartmentDeleted()
        {
            DoModal<DepartmentDeletedWindow, bool>( null, false );
            Q( "#department_tree" ).DbRefresh();
        }

        [KeyDown( "#department_tree option[edit]" )]
        private bool OnKeyDown( Element e, KeyArguments evt )
        {
            if ( ( evt.KeyCode == ( uint )KeyArguments.KEY.ENTER ) )
            {
                // Enter commits through the same path as losing focus, and returning true marks
                // the key as handled.
                OnLostEditFocus( e );
                return true;
            }

            if ( evt.KeyCode == ( uint )KeyArguments.KEY.ESCAPE )
            {
                // A renamed node gets its old name back and leaves edit mode. A new node, whose
                // editContent is empty, is removed.
                if ( !string.IsNullOrEmpty( editContent ) )
                {
                    e.RemoveAttr( "edit" );
                    e.Child( 0 ).SetValue( editContent );
                }
                else
                {
                    e.Destroy();
                }
                return true;
            }
            return false;
        }

        [LostFocus( "#department_tree option[edit]" )]
        private void OnLostEditFocus( Element el )
        {
            string word = el.Child( 0 ).Text.Trim();
            // This fixed name is refused with the same-name alert, and the node is put back into
            // edit mode with focus on its caption.
            if ( word == "全部" )
            {
                Alert( "存在同名节点！" );
                el.SetAttr( "edit", string.Empty )
                    .SetState( ElementState.STATE_CHECKED )
                    .SetState( ElementState.STATE_EXPANDED )
                    .Child( 0 ).SetState( ElementState.STATE_FOCUS );
                return;
            }
            int id = el.AttrInt( "value" );
            int fatherId = el.Parent.AttrInt( "value" );
            // A new node left empty is dropped without a message.
            if ( string.IsNullOrEmpty( word ) && id == 0 )
            {
                el.Destroy();
                return;
            }
            // An existing node emptied by the user gets an alert and its original name back. It
            // keeps the edit attribute, so editing goes on.
            if ( string.IsNullOrEmpty( word ) )
            {
                Alert( "内容不能为空,请重新输入！" );
                if ( !string.IsNullOrEmpty( editContent ) )
                {
                    el.Child( 0 ).SetValue( editContent );
                }

                el.SetState( ElementState.STATE_CHECKED )
                    .SetState( ElementState.STATE_EXPANDED )
                    .Child( 0 ).SetState( ElementState.STATE_FOCUS );
                return;
            }
            // The edit attribute is removed before saving, and the catch block restores it if
            // saving fails.
            el.RemoveAttr( "edit" );
            try
            {
                // A positive id updates only the title. Otherwise the node is inserted under its
                // parent's id, and the returned id is stored in value so that later commits update
                // it instead of inserting again.
                if ( id > 0 )
                {
                    DB.Exec( "setting.Employee.insertOrUpdateDepartment", id, new { title = word } );
                }
                else
                {
                    id = ( int )DB.Call( "setting.Employee.insertOrUpdateDepartment", 0, new { title = word, father_id = fatherId } );
                    el.SetAttr( "value", id );
                }
            }
            catch ( DbException ex )
            {
                ShowException( ex, "存在同名节点！" );
                if ( !string.IsNullOrEmpty( editContent ) )
                {
                    el.Child( 0 ).SetValue( editContent );
                }
                el.SetAttr( "edit", string.Empty )
                    .SetState( ElementState.STATE_CHECKED )
                    .SetState( ElementState.STATE_EXPANDED )
                    .Child( 0 ).SetState( ElementState.STATE_FOCUS );
            }
        }

        [Click( "#btn_em_del_department" )]
        private void OnClickDelDepartment()
        {
            // The tree's integer value is the checked department's id, and 0 is refused as no
            // selection.
            int id = Q( "#department_tree" ).IntegerValue;
            if ( id == 0 )
            {
                Alert( "请选择要删除的项目！" );
                return;
            }

            if ( !Confirm( "确定删除部门“" + Q( "#department_tree option:checked" ).Child( 0 ).GetText() + "”？" ) )
            {
                return;
            }

            // The database delete runs before the node is destroyed, so a failing call leaves the
            // tree unchanged.
            DB.Call( "setting.Employee.deleteDepartment", id );
            var item = Q( "#department_tree option:checked" );
            item.Destroy();
        }
        #endregion

        #region employee
        [Click( "#btn_em_add_employee" )]
        private void OnClickAddEmployee()
        {
            // Id 0 opens the edit dialog for a new employee; the table is refreshed only when the
            // dialog returns OK.
            if ( DoModal<EmployeeEditWindow, int>( null, 0 ) == IDOK )
            {
                Q( "#employee_table_detail" ).DbRefresh();
            }
        }

        [Click( "#btn_em_edit_employee" )]
        [DblClickTR( "#employee_table_detail" )]
        private void OnClickEditEmployee()
        {
            var select = Q( "#employee_table_detail > tr:checked" );
            if ( select == null )
            {
                Alert( "请选择要修改的条目!" );
                return;
            }
            int id = select.RecId();
            if ( DoModal<EmployeeEditWindow, int>( null, id ) == IDOK )
            {
                // Rebinds only the edited row from getDetail and restores its rec_id.
                select.Bind( "setting.Employee.getDetail", id ).SetAttr( "rec_id", id );
            }
        }

        [Click( "#btn_em_del_employee" )]
        [Command( "#mnu_delete" )]
        private void OnClickDelEmployee()
        {
            var ids = Q( "#employee_table_detail" ).SelectedRowsId();
            if ( ids.Count == 0 )
            {
                Alert( "请选择要删除的条目!" );
                return;
            }
            if ( !Confirm( "确定要删除选定的员工？\n\n\n 注：将同步删除员工在消息通知中的职责分配。" ) ) return;
            // All selected ids are deleted in one call, and then every checked row of this table
            // is destroyed.
            DB.Call( "setting.Employee.delete", ids );
            Q( "#employee_table_detail" ).A( ":root > tr:checked" ).ForEach( e => e.Destroy() );
        }

        [Click( "#btn_batch_create_login_account" )]
        private void OnClickBatchCreateLoginAccount()
        {
            var ids = Q( "#employee_table_detail" ).SelectedRowsId();
            if ( ids.Count == 0 )
            {
                Alert( "请选择要创建初始登录账户的员工!" );
                return;
            }
            var param = new AccountBatchCreateParams() { EmployeeIds = ids };
            if ( DoModal<AccountBatchCreateWindow, AccountBatchCreateParams>( null, param ) != IDOK )
            {
                return;
            }
            // The dialog fills errorList with the employees that failed. The success count is the
            // number selected minus failures, so 5 selected with 2 failures reports 3. When all
            // fail, no success alert is shown.
            int failCount = 0;
            if ( param.errorList != null && param.errorList.Count > 0 )
            {
                failCount = param.errorList.Count;
                ErrorListWindow.Show( this, new ErrorListParams()
                {
                    Title = "批量创建初始登录账户失败列表",
                    Key = "employee_id",
                    Head = new CommonUtil.TupleList() { { "employee_name", "员工姓名" }, { "error", "失败原因" } },
                    Rows = param.errorList
                } );
            }
            if ( ids.Count > failCount )
            {
                Alert( "成功为" + ( ids.Count - failCount ) + "位员工创建初始登录账户！" );
            }
        }

        [Click( "#btn_deleted" )]
        private void OnClickDeleted()
        {
            DoModal<EmployeeDeletedWindow, bool>( null, false );
            Q( "#employee_table_detail" ).DbRefresh();
        }

        [Command( "#mnu_show_login_account" )]
        private void OnMenuShowLoginAccount()
        {
            var select = Q( "#employee_table_detail" ).SelectedRow();
            // Without a selected row the menu command does nothing.
            if ( select == null ) return;
            DoModal<LoginAccountWindow, int>( null, select.RecId() );
        }

        [Command( "#mnu_show_dyncode_secret" )]
        private void OnMenuShowSynCodeSecret()
        {
            var select = Q( "#employee_table_detail" ).SelectedRow();
            if ( select == null ) return;
            int employeeId = select.RecId();
            // The row's shortname is passed as the user name for the secret dialog.
            string shortname = select.Field( "shortname" ).StringValue;
            var param = new LoginSafeSecretParams() { EmployeeId = employeeId, UserName = shortname };
            DoModal<LoginSafeSecretWindow, LoginSafeSecretParams>( null, param );
        }

        [Command( "#mnu_bind_weixin" )]
        private void OnBindWeixin()
        {
            var select = Q( "#employee_table_detail" ).SelectedRow();
            if ( select == null ) return;
            int employeeId = select.RecId();
            DoModal<WeixinAuthBindWindow, int>( null, employeeId );
        }

        [Click( "#btn_search" )]
        [SelectChanged( "#department_tree" )]
        private void OnSearch()
        {
            // Query parameters are collected from both the toolbar and the left panel. A
            // department selection change re-runs this search with them.
            var qp = this.ToQueryParam( ".flat_bar,#left" );
            Q( "#employee_table_detail" ).DbPageBind( "setting.Employee.query", qp, 0 );
        }
        #endregion
    }
}
