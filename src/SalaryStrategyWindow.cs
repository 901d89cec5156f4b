/*
 * Manages basic salary strategies: a paged strategy list with add, change and delete, and bottom
 * tabs that show the employees on the checked strategy and its log. Row clicks and tab switches
 * both go through the row handler, which passes the strategy id to OnBindTab. The employee tab has
 * its own actions: add employees through the multi-select picker, delete or enable selected rows,
 * and set their performance ratio in a separate dialog. Each of these reloads the employee list
 * afterwards.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /**
     * 工资策略
     * */
    [Window(View = "statistic/sta_salary/sta_salary_strategy.html", Title = "基本工资策略", Width = 960, Height = 640, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION)]
    public class SalaryStrategyWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            Q("#salary_strategy_list").Xcall("attach", "statistic.SalaryStrategy.query");
            // The first search runs before the tab lists are attached, so the strategy list is
            // filled during load while the tabs stay empty until a row is checked.
            OnClickSearch();

            this.BindAttach(new Dictionary<string, string>{
                 {"#employee_salary_strategy_list", "statistic.SalaryStrategy.queryApplyEmployee"},
                 {"#salary_strategy_log_list", "statistic.SalaryStrategy.queryStrategyLog"}
            });
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, Object> condition = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#salary_strategy_list").DbPageBind("statistic.SalaryStrategy.query", condition);
        }

        //#salary_strategy_list每行点击事件
        [ClickTR("#salary_strategy_list")]
        private void OnClickStrategyList()
        {
            // Uses the checked row; when none is checked, the tabs are left as they are.
            Element tr = Q("#salary_strategy_list>tr:checked");
            if (tr == null)
                return;

            int strategyId = tr.RecId();

            this.BindTab("#bottom_tabs", OnBindTab, strategyId, tr);

        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickStrategyList();
        }


        //绑定底部tab内的list列表
        private void OnBindTab(string name, Element el, int strategyId, Element tr)
        {
            // Tab lists are bound by strategy id alone, without the toolbar condition; unknown tab
            // names bind nothing.
            switch (name)
            {
                case "employee_salary_strategy":
                    el.Q("#employee_salary_strategy_list").DbBind("statistic.SalaryStrategy.queryApplyEmployee", strategyId);
                    break;
                case "salary_strategy_log":
                    el.Q("#salary_strategy_log_list").DbBind("statistic.SalaryStrategy.queryStrategyLog", strategyId);
                    break;
            }
        }

        //新增策略
        [Click("#btn_add")]
        private void OnClickAdd()
        {
            // A new params object has StrategyId 0, so the editor opens in add mode.
            SalaryStrategyEditParams args = new SalaryStrategyEditParams();
            if (DoModal<SalaryStrategyEditWindow, SalaryStrategyEditParams>(null, args) == IDOK)
            {
                Q("#salary_strategy_list").DbRefresh();
            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#salary_strategy_list")]
        private void OnClickChg()
        {
            Element tr = Q("#salary_strategy_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择修改的策略");
                return;
            }
            int strategyId = tr.RecId();
            SalaryStrategyEditParams args = new SalaryStrategyEditParams
            {
                StrategyId = strategyId
            };
            if (DoModal<SalaryStrategyEditWindow, SalaryStrategyEditParams>(null, args) == IDOK)
            {
                Q("#salary_strategy_list").DbRefresh();
            }
        }

        [Click("#btn_del")]
        private void OnClickDel()
        {
            // Delete removes one strategy, the selected row, unlike the employee actions below,
            // which take all selected rows.
            Element tr = Q("#salary_strategy_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择删除的策略");
                return;
            }
            int strategyId = tr.RecId();
            // Only the strategy list is reloaded; the bottom tabs are not rebound here.
            DB.Call("statistic.SalaryStrategy.delete", strategyId);
            Q("#salary_strategy_list").DbRefresh();
        }

        [Click("#btn_add_emplyoee")]
        private void OnClickAddEmployee()
        {
            Element tr = Q("#salary_strategy_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择一个策略");
                return;
            }
            int strategyId = tr.RecId();
            EmployeeMultiSelectParams employeeMutilSelectParmas;
            employeeMutilSelectParmas = new EmployeeMultiSelectParams();
            employeeMutilSelectParmas.Multiple = true;
            if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, employeeMutilSelectParmas) == IDOK)
            {
                List<int> employeeList = employeeMutilSelectParmas.EmployeeIds;
                // The strategy id and the employee ids are passed as two separate arguments.
                DB.Call("statistic.SalaryStrategy.addEmployee", strategyId, employeeList);
            }
            // Only the employee tab list is reloaded, and this happens even when the picker is
            // cancelled.
            Q("#employee_salary_strategy_list").DbRefresh();
        }

        [Click("#btn_del_emplyoee")]
        private void OnClickDelEmployee()
        {
            // The ids are those of rows in the employee tab list; the same kind of id list is what
            // the ratio dialog receives as EmployeeSalaryStrategyIdList.
            List<int> employeeList = Q("#employee_salary_strategy_list").SelectedRowsId();
            if (employeeList.Count == 0)
            {
                Alert("请选择员工！");
                return;
            }

            // Removal and enabling take the same selected row ids and differ only in the procedure
            // called.
            DB.Call("statistic.SalaryStrategy.delEmployee", employeeList);
            Q("#employee_salary_strategy_list").DbRefresh();
        }
        [Click("#btn_enable_emplyoee")]
        private void OnClickEnableEmployee()
        {
            List<int> employeeList = Q("#employee_salary_strategy_list").SelectedRowsId();
            if (employeeList.Count == 0)
            {
                Alert("请选择员工！");
                return;
            }

            DB.Call("statistic.SalaryStrategy.enableEmployee", employeeList);
            Q("#employee_salary_strategy_list").DbRefresh();
        }

        [Command("#btn_chg_emplyoee_ratio")]
        [DblClickTR("#employee_salary_strategy_list")]
        private void OnClickEditEmployeeRatio()
        {
            // Ids of all selected employee rows go to the ratio dialog, which writes one ratio to
            // each; the list reloads and success is shown only when the dialog returns IDOK.
            List<int> employeeSalaryStrategyIdList = Q("#employee_salary_strategy_list").SelectedRowsId();
            if (employeeSalaryStrategyIdList.Count == 0)
            {
                Alert("请选择员工！");
                return;
            }

            EmployeeWarehousePerformanceRatioEditParams args = new EmployeeWarehousePerformanceRatioEditParams
            {
                EmployeeSalaryStrategyIdList = employeeSalaryStrategyIdList
            };
            if (DoModal<EmployeeWarehousePerformanceRatioEditWindow, EmployeeWarehousePerformanceRatioEditParams>(null, args) == IDOK)
            {
                Q("#employee_salary_strategy_list").DbRefresh();
                Alert("修改成功");
            }
        }
    }
}
