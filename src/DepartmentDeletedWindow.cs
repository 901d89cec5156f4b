/*
 * Shows deleted departments in a paged table, filtered by the fields in .flat_bar, and restores
 * the selected ones. OnLoad runs the same search handler as the search button, and after a restore
 * the table is refreshed with its current query.
 */
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window( View = "setting/employee/department_deleted.html", Title = "员工管理--部门回收站", Width = 960, Height = 640, Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class DepartmentDeletedWindow : BaseWindow<bool>
    {
        public DepartmentDeletedWindow()
        {

        }

        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click( "#btn_search" )]
        private void OnSearch()
        {
            var qp = this.ToQueryParam( ".flat_bar" );
            // Passes 1 as the last argument, where the live employee lists pass 0.
            Q( "#department_table_detail" ).DbPageBind( "setting.Employee.queryDepartment", qp, 1 );
        }

        [Click( "#btn_restore" )]
        private void OnRestore()
        {
            var ids = Q( "#department_table_detail" ).SelectedRowsId();
            // With an empty selection the handler stops before asking for confirmation.
            if ( ids.Count == 0 )
            {
                Alert( "请选择要恢复的部门！" );
                return;
            }
            if ( !Confirm( "确定恢复选定的部门?" ) ) return;
            DB.Call( "setting.Employee.restoreDepartment", ids );
            Q( "#department_table_detail" ).DbRefresh();
        }
    }
}
