/*
 * Lists employee reward and penalty records with paged search and uses the edit window to add and
 * change them. Add, change and delete each act on the list and then reload it, but add and change
 * reload only when the modal dialog returns IDOK. A selected record can also be copied to more
 * employees chosen in the multi-select picker: the record is read back from the database and sent
 * to the same add procedure that the edit window uses.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "statistic/sta_salary/sta_employee_reward_punish.html", Title = "员工奖惩记录", Width = 960, Height = 640, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION)]
    public class EmployeeRewardPunishWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            Q("#reward_punish_list").Xcall("attach", "statistic.SalaryStrategy.queryEmployeeRewardPunish");
            // Runs the first search during load so the list is filled before the user clicks
            // search.
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the condition from the .flat_bar toolbar using the [qp] selector.
            Dictionary<string, Object> condition = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#reward_punish_list").DbPageBind("statistic.SalaryStrategy.queryEmployeeRewardPunish", condition);
        }

        //新增
        [Click("#btn_add")]
        private void OnClickAdd()
        {
            // A fresh params object keeps RecId at 0, so the edit window opens in add mode.
            EmployeeRewardPunishEditParams args = new EmployeeRewardPunishEditParams();
            if (DoModal<EmployeeRewardPunishEditWindow, EmployeeRewardPunishEditParams>(null, args) == IDOK)
            {
                Q("#reward_punish_list").DbRefresh();
            }
        }

        //修改
        [Click("#btn_chg")]
        [DblClickTR("#reward_punish_list")]
        private void OnClickChg()
        {
            Element tr = Q("#reward_punish_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择修改的奖惩");
                return;
            }
            int recId = tr.RecId();
            EmployeeRewardPunishEditParams args = new EmployeeRewardPunishEditParams
            {
                RecId = recId
            };
            if (DoModal<EmployeeRewardPunishEditWindow, EmployeeRewardPunishEditParams>(null, args) == IDOK)
            {
                Q("#reward_punish_list").DbRefresh();
            }
        }

        //删除
        [Click("#btn_del")]
        private void OnClickDel()
        {
            // Delete works on every selected row at once, unlike change, which takes a single
            // selected row.
            List<int> rewardPunishIds = Q("#reward_punish_list").SelectedRowsId();
            if (rewardPunishIds.Count <= 0)
            {
                Alert("请选择删除的奖惩");
                return;
            }
            DB.Call("statistic.SalaryStrategy.delEmployeeRewardPunish", rewardPunishIds);
            Q("#reward_punish_list").DbRefresh();
        }

        [Click("#btn_add_emplyoee")]
        private void OnClickAddEmployee()
        {
            // The selected row is a reward or penalty record; the picked employees are given the
            // same one, added as the edit window adds one for several employees.
            Element tr = Q("#reward_punish_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择一个策略");
                return;
            }
            int rewardPunishId = tr.RecId();
            EmployeeMultiSelectParams employeeMutilSelectParmas;
            employeeMutilSelectParmas = new EmployeeMultiSelectParams();
            employeeMutilSelectParmas.Multiple = true;
            if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, employeeMutilSelectParmas) == IDOK)
            {
                List<int> employeeList = employeeMutilSelectParmas.EmployeeIds;
                // The record's type, amount, time and remark are read again so the copy matches
                // what is stored; rec_id 0 with the employee id list mirrors the dictionary the
                // edit window sends in add mode.
                Row info = DB.Row("statistic.SalaryStrategy.getEmployeeRewardPunishInfo", rewardPunishId);
                Dictionary<string, object> addInfo = new Dictionary<string, object> { { "type", info["type"] }, { "amount", info["amount"] },
                    { "reward_punish_time", info["reward_punish_time"] }, { "remark", info["remark"] }, { "rec_id", 0 }, { "employee_id", employeeList } };
                DB.Call("statistic.SalaryStrategy.addEmployeeRewardPunish", addInfo);
            }
            // Runs whether or not the picker was confirmed.
            Q("#reward_punish_list").DbRefresh();
        }
    }
}
