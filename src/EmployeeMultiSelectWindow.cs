/*
 * Lets the user pick one employee or several, and returns the choice through the shared
 * EmployeeMultiSelectParams. In single mode the multi-pick panel is hidden, and OK returns the
 * checked row of the search table. In multiple mode, checked search rows are copied into the
 * chosen list #employee_select_list, skipping rows whose rec_id is already there. That list is
 * preloaded from initEmployeeIds, and initEmployeeIds is kept in step when chosen rows are deleted
 * or cleared. Save collects ids and short names from the chosen list. It then asks the database
 * whether any chosen employee is disabled, and stays open if so.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class EmployeeMultiSelectParams
    {
        public bool Multiple;

        public int EmployeeId;

        public List<int> EmployeeIds;

        /// <summary>
        /// Short names of the chosen rows, in the same order as EmployeeIds.
        /// </summary>
        public List<string> EmployeeShortNameList;

        /// <summary>
        /// Ids shown in the chosen list when it is bound. Clear and delete remove ids from this
        /// set.
        /// </summary>
        public HashSet<int> initEmployeeIds;

        public string EmployeeNo;

        public string FullName;
    }

    [Window( Style = Style.WS_POPUP | Style.WS_CHILD, View = "setting/employee/employee_multi_select.html", Title = "选择员工", Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class EmployeeMultiSelectWindow : BaseWindow<EmployeeMultiSelectParams>
    {
        public EmployeeMultiSelectWindow()
        {

        }

        protected override void OnLoad()
        {
            if ( args.Multiple )
            {
                // The multiple attribute lets several search rows be checked at once.
                Q( "#employee_table_detail" ).SetAttr( "multiple", string.Empty );
            }
            else
            {
                Q( ".hide_multi" ).SetStyleAttr( "display", "none" );
                Q( ".vsplitter" ).SetStyleAttr( "display", "none" );
            }

            OnSearch();
        }

        [Click( "#btn_search" )]
        [SelectChanged( "#department_tree" )]
        private void OnSearch()
        {
            var qp = this.ToQueryParam( ".flat_bar,#left" );
            Q( "#employee_table_detail" ).DbPageBind( "setting.Employee.query", qp, 0 );
            if ( args.Multiple )
            {
                if ( args.initEmployeeIds != null && args.initEmployeeIds.Count > 0 )
                {
                    // The set is copied into a List for the query parameter. Each search rebinds
                    // the chosen list from it.
                    var initEmployeeIds = new List<int>( args.initEmployeeIds );
                    Q( "#employee_select_list" ).DbBind( "setting.Employee.getEmployeeInfoByIdList", initEmployeeIds );
                }
            }
        }

        [Click( "#btn_ok" )]
        [DblClickTR( "#employee_table_detail" )]
        private void OnClickOK()
        {
            // In multiple mode, OK adds the checked rows to the chosen list instead of closing the
            // dialog.
            if ( args.Multiple )
            {
                OnDbSelectList();
                return;
            }
            var select = Q( "#employee_table_detail > tr:checked" );
            if ( select == null )
            {
                Alert( "请选择员工" );
                return;
            }
            args.EmployeeId = select.RecId();

            args.EmployeeNo = select.Field( "employee_no" ).StringValue;
            args.FullName = select.Field( "fullname" ).StringValue;
            EndDialog( 1 );
        }

        [Command( "#mnu_select" )]
        private void OnDbSelectList()
        {
            int lastNewRecId = 0;
            // Header rows are skipped. lastNewRecId is set even for rows already in the chosen
            // list, so the last checked row is highlighted either way. For example, if rows 3 and
            // 7 are checked and 7 is already chosen, only 3 is appended and 7 is highlighted.
            foreach ( var element in A( "#employee_table_detail > tr:not(.header):checked" ) )
            {
                int curRecId = element.RecId();
                Element hasRepeatElem = Q( string.Format( "#employee_select_list > tr[rec_id={0}]", curRecId ) );
                if ( hasRepeatElem == null )
                {
                    // Each new row is cloned from the template row in the temp list. Setting
                    // rec_id lets the duplicate lookup and Save find the row.
                    Element newElement = Q( "#employee_select_list_temp > tr" ).Clone().AppendTo( Q( "#employee_select_list" ) ).SetAttr( "rec_id", curRecId );
                    newElement.Field( "employee_no" ).SetValue( element.Field( "employee_no" ).StringValue );
                    newElement.Field( "shortname" ).SetValue( element.Field( "shortname" ).StringValue );
                    newElement.Field( "fullname" ).SetValue( element.Field( "fullname" ).StringValue );
                }
                lastNewRecId = curRecId;
            }

            // lastNewRecId stays 0 only when no search row was checked.
            if ( lastNewRecId != 0 )
            {
                Q( "#employee_select_list" ).UnselectAll();
                var lastElem = Q( string.Format( "#employee_select_list > tr[rec_id={0}]", lastNewRecId ) );
                lastElem.SetState( ElementState.STATE_CHECKED ).ScrollToView();
            }
            else
            {
                Alert( "请选择员工" );
            }

            if ( !args.Multiple )
            {
                OnClickOK();
            }
        }

        [Click( "#btn_clear" )]
        private void OnClickClear()
        {
            if ( args.Multiple )
            {
                if ( args.initEmployeeIds != null && args.initEmployeeIds.Count > 0 )
                {
                    // Clearing the set keeps the next search from binding the removed employees
                    // back into the list.
                    args.initEmployeeIds.Clear();
                }
            }

            Q( "#employee_select_list" ).ListViewClear();
        }

        [Click( "#btn_delete" )]
        [DblClickTR( "#employee_select_list" )]
        private void OnClickDelete()
        {
            var select = Q( "#employee_select_list > tr:checked" );
            if ( select == null )
            {
                Alert( "请选择要删除的记录" );
                return;
            }

            if ( args.Multiple )
            {
                if ( args.initEmployeeIds != null && args.initEmployeeIds.Count > 0 )
                {
                    int removeId = select.RecId();
                    // Only the id of the first checked chosen row is taken out of the set.
                    if ( args.initEmployeeIds.Contains( removeId ) )
                    {
                        args.initEmployeeIds.Remove( removeId );
                    }
                }
            }

            Q( "#employee_select_list" ).A( ":root > tr:checked" ).ForEach( e => e.Destroy() );
        }

        [Click( "#btn_save" )]
        private void OnDoubleClickEmployee()
        {
            var employee = Q( "#employee_table_detail > tr:checked" );

            if ( !args.Multiple )
            {
                if ( employee == null )
                {
                    Alert( "请选择员工！" );
                    return;
                }

                args.EmployeeId = employee.RecId();
                args.EmployeeNo = employee.Field( "employee_no" ).StringValue;
                args.FullName = employee.Field( "fullname" ).StringValue;
            }

            var elementsCount = Q( "#employee_select_list" ).ChildrenCount;
            List<int> employeeIds = new List<int>();
            List<string> employeeNames = new List<string>();
            // Walks the chosen rows, skipping the header, in display order and fills ids and short
            // names side by side.
            ForEach( element =>
                {
                    employeeIds.Add( element.RecId() );
                    employeeNames.Add( element.Field( "shortname" ).StringValue );
                }, "#employee_select_list>tr:not(.header)" );
            args.EmployeeIds = employeeIds;
            // In multiple mode, FullName becomes "多选" for more than one pick, the short name for
            // exactly one, and empty for none.
            if ( args.Multiple )
                args.FullName = employeeNames.Count > 1 ? "多选" : employeeNames.Count == 1 ? employeeNames[0] : string.Empty;
            args.EmployeeShortNameList = employeeNames;

            // If the check reports a disabled account, an alert is shown and the dialog stays
            // open, although args has already been filled.
            bool isDisabled = ( bool )DB.Call( "setting.Employee.checkEmployeeIsDisabled", employeeIds );
            if ( isDisabled )
            {
                Alert( "员工账号状态不正确，请先启用！" );
                return;
            }
            EndDialog( 1 );
        }

        [MouseClick( "#btn_search_by_employee_no" )]
        private void OnClickSearchByEmployeeNo()
        {
            // The import accepts up to 3000 rows of up to 39 characters each.
            ExcelColumnImportParams excelParams = new ExcelColumnImportParams()
            {
                Title = "导入员工编号",
                ColumnName = "员工编号\t\t",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };

            if ( DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>( null, excelParams ) == IDOK )
            {
                Dictionary<string, object> qp = new Dictionary<string, object>();
                // Only no_list is sent, so the toolbar and department filters do not apply to this
                // search.
                qp["no_list"] = excelParams.ColumnData;
                Q( "#employee_table_detail" ).DbPageBind( "setting.Employee.query", qp, 0 );

                // A non-empty result lists the numbers that were not found. If the user confirms
                // the follow-up dialog, the import starts again from the beginning.
                string lackNoStr = ( string )DB.Call( "setting.Employee.checkEmployeeNos", excelParams.ColumnData, 1 );
                if ( lackNoStr != string.Empty )
                {
                    ImportSelectLackParams commonLackParams = new ImportSelectLackParams();
                    commonLackParams.msg = lackNoStr;

                    if ( DoModal<ImportSelectLackWindow, ImportSelectLackParams>( null, commonLackParams ) == IDOK )
                    {
                        OnClickSearchByEmployeeNo();
                    }
                }
            }
        }
    }
}
