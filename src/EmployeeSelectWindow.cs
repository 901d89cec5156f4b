/*
 * Picks a single employee from a paged table that is searched on load, on the search button and on
 * a department change. OK or a double-click on a row writes the checked row's id, employee number
 * and full name into args and ends the dialog with 1. With no row checked it alerts and stays
 * open.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class EmployeeSelectParams
    {
        public int EmployeeId;
        public string EmployeeNo;
        public string FullName;
    }

    [Window( Style = Style.WS_POPUP | Style.WS_CHILD, View = "setting/employee/employee_select.html", Title = "选择员工", Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class EmployeeSelectWindow : BaseWindow<EmployeeSelectParams>
    {
        public EmployeeSelectWindow()
        {

        }

        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click( "#btn_search" )]
        [SelectChanged( "#department_tree" )]
        private void OnSearch()
        {
            var qp = this.ToQueryParam( ".flat_bar,#left" );
            // Query parameters come from the toolbar and the left panel, so the chosen department
            // narrows the list.
            Q( "#employee_table_detail" ).DbPageBind( "setting.Employee.query", qp, 0 );
        }

        [Click( "#btn_ok" )]
        [DblClickTR( "#employee_table_detail" )]
        private void OnDoubleClickEmployee()
        {
            var select = Q( "#employee_table_detail > tr:checked" );
            if ( select == null )
            {
                Alert( "请选择员工！" );
                return;
            }
            // The row's rec_id serves as the employee id handed back to the caller.
            args.EmployeeId = select.RecId();

            args.EmployeeNo = select.Field( "employee_no" ).StringValue;
            args.FullName = select.Field( "fullname" ).StringValue;
            EndDialog( 1 );
        }
    }
}
