/*
 * Modal editor for a salary strategy. An id above zero loads the strategy into the form; otherwise
 * the title switches to the new-strategy text. Saving sends the form fields with rec_id set to
 * that id to a single insert-or-update call, so add and edit share one path.
 */
using Htmlayout;

using System.Collections.Generic;

using LorreZo.Model;

namespace LorreZo.Control
{
    class SalaryStrategyEditParams
    {
        /// <summary>
        /// Zero, the default when unset, means a new strategy.
        /// </summary>
        public int StrategyId;
    }

    /**
    * 策略设置
    * 
	*/
    [Window(View = "statistic/sta_salary/sta_salary_strategy_edit.html", Title = "编辑工资策略", Width = 450, Height = 300)]
    class SalaryStrategyEditWindow : BaseWindow<SalaryStrategyEditParams>
    {
        protected override void OnLoad()
        {
            if (args.StrategyId > 0)
            {
                //编辑
                Q("#salary_strategy_info").DbBind("statistic.SalaryStrategy.getSalaryStrategyInfo", args.StrategyId);
            }
            else
            {
                //新增
                SetTitle("新建工资策略");
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Dictionary<string, object> editInfo = Q("#salary_strategy_info").Fields(false, "strategy_no", "strategy_name", "basic_salary", "start_time", "end_time", "remark");
            editInfo["rec_id"] = args.StrategyId;
            
            DB.Call("statistic.SalaryStrategy.insertOrUpdate", editInfo);
            EndDialog(1);
        }
    }
}
