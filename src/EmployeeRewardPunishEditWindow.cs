/*
 * Modal editor for one employee reward or penalty record. When opened with a record id above zero,
 * it loads that record and hides employee picking; otherwise it is in add mode, and the employee
 * picker fills EmployeeIds. Saving gathers the form fields, adds the id and the picked employees,
 * and calls the change or the add procedure based on the same id test.
 */
using Htmlayout;

using System.Collections.Generic;

using LorreZo.Model;

namespace LorreZo.Control
{
    class EmployeeRewardPunishEditParams
    {
        /// <summary>
        /// Values above zero open edit mode; zero, which is the default when unset, or anything
        /// below opens add mode.
        /// </summary>
        public int RecId;
    }

    /**
    * 策略设置
    * 
	*/
    [Window(View = "statistic/sta_salary/sta_employee_reward_punish_edit.html", Title = "编辑员工奖惩", Width = 450, Height = 300)]
    class EmployeeRewardPunishEditWindow : BaseWindow<EmployeeRewardPunishEditParams>
    {
        /// <summary>
        /// Set only by the employee picker; in edit mode the picker button is hidden, so this stays
        /// null unless the picker was used.
        /// </summary>
        public List<int> EmployeeIds;

        protected override void OnLoad()
        {
            if (args.RecId > 0)
            {
                //编辑
                Q("#btn_select_employee").SetStyleAttr("display", "none");
                Q("#reward_punish_info").DbBind("statistic.SalaryStrategy.getEmployeeRewardPunishInfo", args.RecId);
            }
            else
            {
                //新增
                SetTitle("新增员工奖惩");
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Dictionary<string, object> editInfo = Q("#reward_punish_info").Fields(false, "type", "amount", "reward_punish_time", "remark");
            editInfo["rec_id"] = args.RecId;
            editInfo["employee_id"] = this.EmployeeIds;
            //判断修改或新增
            if (args.RecId > 0)
            {
                DB.Call("statistic.SalaryStrategy.chgEmployeeRewardPunish", editInfo);
            }
            else
            {
                DB.Call("statistic.SalaryStrategy.addEmployeeRewardPunish", editInfo);
            }
            EndDialog(1);
        }

        [Click("#btn_select_employee")]
        private void OnClickSelectOrder()
        {
            EmployeeMultiSelectParams emp = new EmployeeMultiSelectParams();
            emp.Multiple = true;
            if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, emp) == IDOK)
            {
                this.EmployeeIds = emp.EmployeeIds;
                Q("[field='employee_id']").SetValue(string.Join(",", emp.EmployeeShortNameList.ToArray()));
            }
        }
    }
}
