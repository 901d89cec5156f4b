/*
 * Shows total salary per employee for the toolbar's search condition. For the clicked employee
 * row, it binds the picker, examiner and packager performance detail lists in the bottom tabs.
 * Clicking a row and switching tabs both go through the row handler, which passes the employee id
 * to BindTab and from there to OnBindTab for the tab being bound.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /*
     * 工资统计
     */
    [Window(View = "statistic/sta_salary/sta_employee_salary.html", Title = "仓库工资统计", Width = 960, Height = 640, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION)]
    public class EmployeeSalaryWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            // Unlike the other list windows, load only attaches queries and does not search, so
            // the total list stays empty until search is clicked.
            Q("#employee_salary_list").Xcall("attach", "statistic.SalaryStrategy.queryEmployeeTotalSalary");
            this.BindAttach(new Dictionary<string, string>{
                 {"#employee_pick_detail_list", "statistic.PerformStatistic.pickPerformDetailList"},
                 {"#employee_examiner_detail_list", "statistic.PerformStatistic.examinerPerformDetailList"},
                 {"#employee_packager_detail_list", "statistic.PerformStatistic.packagerPerformDetailList"}
            });
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, Object> condition = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#employee_salary_list").DbBind("statistic.SalaryStrategy.queryEmployeeTotalSalary", condition);
        }

        //#employee_salary_list每行点击事件
        [ClickTR("#employee_salary_list")]
        private void OnClickSalaryList()
        {
            // Reads the checked row rather than the selected one; when no row is checked, nothing
            // is bound.
            Element tr = Q("#employee_salary_list>tr:checked");
            if (tr == null)
                return;

            int employeeId = tr.RecId();

            this.BindTab("#bottom_tabs", OnBindTab, employeeId,tr);

        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds for the row that is still checked, so a new tab shows the
            // same employee.
            OnClickSalaryList();
        }


        //绑定底部tab内的list列表
        private void OnBindTab(string name, Element el, int employeeId, Element tr)
        {
            // Detail lists use the same toolbar condition as the totals, narrowed by employee_id;
            // tab names not in the switch bind nothing.
            Dictionary<string, Object> condition = this.ToQueryParam(".flat_bar", "[qp]");
            condition["employee_id"] = employeeId;
            switch (name)
            {
                case "employee_pick_detail":
                    el.Q("#employee_pick_detail_list").DbPageBind("statistic.PerformStatistic.pickPerformDetailList", condition);
                    break;
                case "employee_examiner_detail":
                    el.Q("#employee_examiner_detail_list").DbPageBind("statistic.PerformStatistic.examinerPerformDetailList", condition);
                    break;
                case "employee_packager_detail":
                    el.Q("#employee_packager_detail_list").DbPageBind("statistic.PerformStatistic.packagerPerformDetailList", condition);
                    break;
            }
        }
    }
}
