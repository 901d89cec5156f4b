/*
 * Modal dialog that writes a performance ratio to one or more employee salary strategy rows at
 * once, using ids passed in by the strategy window. Each of the three ratio inputs is checked
 * whenever its value changes. Saving sends the form field together with all the ids in one call
 * and then closes with 1.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    public class EmployeeWarehousePerformanceRatioEditParams
    {
        /// <summary>
        /// Ids of the rows picked in the strategy window's employee list; all of them receive the
        /// same value.
        /// </summary>
        public List<int> EmployeeSalaryStrategyIdList;
    }

    /**
    * 策略设置
    * 
	*/
    [Window(View = "statistic/sta_salary/sta_employee_warehouse_performance_ratio_edit.html", Title = "编辑员工仓库绩效系数", Width = 450, Height = 300)]
    public class EmployeeWarehousePerformanceRatioEditWindow : BaseWindow<EmployeeWarehousePerformanceRatioEditParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Dictionary<string, object> editInfo = Q("#employee_warehouse_strategy_ratio_info").Fields(false, "packager_ratio");
            editInfo["rec_ids"] = args.EmployeeSalaryStrategyIdList;

            DB.Call("statistic.SalaryStrategy.chgEmployeeWarehouseStrategyRatioInfo", editInfo);
            EndDialog(1);
        }

        [EditValueChanged("#picker_ratio")]
        private void fetchPickerRatioInfo()
        {
            string pickerRatio = Q("#picker_ratio").StringValue;
            if (checkRatioDecimalPlaces(pickerRatio))
            {
                Q("#picker_ratio").SetValue(decimal.Parse(pickerRatio).ToString("0.0000"));
            }
        }

        [EditValueChanged("#examiner_ratio")]
        private void fetchExaminerRatioInfo()
        {
            string examinerRatio = Q("#examiner_ratio").StringValue;
            if (checkRatioDecimalPlaces(examinerRatio))
            {
                Q("#examiner_ratio").SetValue(decimal.Parse(examinerRatio).ToString("0.0000"));
            }
        }

        [EditValueChanged("#packager_ratio")]
        private void fetchPackagerRatioInfo()
        {
            string packagerRatio = Q("#packager_ratio").StringValue;
            if (checkRatioDecimalPlaces(packagerRatio))
            {
                Q("#packager_ratio").SetValue(decimal.Parse(packagerRatio).ToString("0.0000"));
            }
        }

        private Boolean checkRatioDecimalPlaces(string pickerRatio)
        {
            // Counts the characters after the first dot: "1.23456" has its dot at index 1 and
            // length 7, so 7 - 1 - 1 = 5 places, which is over four; with no dot the count is 0.
            int dotPosition = pickerRatio.IndexOf('.');
            int decimalPlaces = dotPosition == -1 ? 0 : pickerRatio.Length - dotPosition - 1;
            if (decimalPlaces > 4)
            {
                Alert("系数最多输入四位小数");
                // True means too many places, and the caller then rewrites the input with
                // decimal.Parse and the "0.0000" format, so "1.23456" becomes "1.2346".
                return true;
            }

            return false;
        }

    }
}
