/*
 * Shows deleted employees in a paged table filtered by .flat_bar and restores the selected ones.
 * All selected ids are restored in one call. Each restored employee's shop and warehouse rights
 * are then checked one by one, and finally the table is re-queried.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window( View = "setting/employee/employee_deleted.html", Title = "员工管理--员工回收站", Width = 960, Height = 640, Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class EmployeeDeletedWindow : BaseWindow<bool>
    {
        public EmployeeDeletedWindow()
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
            Q( "#employee_table_detail" ).DbPageBind( "setting.Employee.query", qp, 1 );
        }

        [Click( "#btn_restore" )]
        private void OnRestore()
        {
            var ids = Q( "#employee_table_detail" ).SelectedRowsId();
            if ( ids.Count == 0 )
            {
                Alert( "请选择要恢复的员工！" );
                return;
            }
            if ( !Confirm( "确定恢复选定的员工?" ) ) return;
            // One restore call covers every id. The loop below then adds two calls per employee,
            // so restoring 3 employees makes 1 + 2×3 = 7 database calls.
            DB.Call( "setting.Employee.restore", ids );

            foreach ( int item in ids )
            {
                DB.Exec( "setting.EmployeeRights.checkEmpShopRights", item );
                DB.Exec( "setting.EmployeeRights.checkEmpWarehouseRights", item );
            }

            // The refresh runs only after every rights check has finished, so an exception in the
            // loop leaves the table unrefreshed.
            Q( "#employee_table_detail" ).DbRefresh();
        }
    }
}
