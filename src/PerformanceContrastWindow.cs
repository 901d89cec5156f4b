/*
 * Compares staff performance scores for the employee type passed as argument: 1 to 3 fill
 * #perform_list from the picker, examiner and packager queries, and 4 fills #perform_list2 from
 * the supplier query. The score calculation runs in the database and is tracked by the shared
 * setting performance_contrast_calculating; while that setting is true, the search controls stay
 * disabled. A search starts the calculation, then a 2-second timer polls the setting and rebinds
 * the list once it clears. OnUnload stops the timer.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
     View = "setting/strategy/performance/performance_contrast.html",
     Title = "绩效对比",
     Style = Style.WS_DLGFRAME,
     Width = 950, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class PerformanceContrastWindow : BaseWindow<int>
    {
        /// <summary>
        /// Id of the polling interval started by OnClickSearch, kept so OnUnload can clear it.
        /// </summary>
        private int timeId;
        public PerformanceContrastWindow() :base()
        {
        }

        protected override void OnLoad()
        {
            if (args != 4)
            {
                Q("#perform_list2").SetStyleAttr("display", "none");
            }
            else {
                Q("#perform_list").SetStyleAttr("display", "none");
            }

            // A calculation still running, possibly one started before this window opened,
            // disables the search bar and skips loading the comparison header and list.
            bool calculating = DB.Cfg.Get("performance_contrast_calculating", false);
            if (calculating)
            {
                Q("#btn_search").SetState(ElementState.STATE_DISABLED, default(ElementState)).SetValue("计算中...");
                Q(".search_bar").SetState(ElementState.STATE_DISABLED, default(ElementState));

            }
            else
            {

                Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                queryParams["employee_type"] = args;

                Row performanceContrastRow = DB.Row("setting.strategy.PerformanceStrategy.getPerformanceContrast", queryParams);
                if (performanceContrastRow != null)
                {
                    Q("#performance_contrast_info").Bind(performanceContrastRow);
                }
                BindPerformList(queryParams);
            }


            // A setting of 0 hides the operator filter; any other value shows it.
            int employeeMode = DB.Cfg.Get("performance_contrast_employee_mode", 0);
            if (employeeMode == 0)
            {
                Q("#operator_id").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#operator_id").SetStyleAttr("display", "block");
            }

            Q(".clear_search").Destroy();

        }
        protected override void OnUnload()
        {
            Window.ClearTimer(timeId);
        }

        //绑定数据
        private void BindPerformList(Dictionary<string, object> queryParams)
        {
            // An argument outside 1 to 4 binds nothing.
            switch (args)
            {
                case 1:
                    Q("#perform_list").DbBind("setting.strategy.PerformanceStrategy.queryPickerPerformanceContrast", queryParams);
                    break;
                case 2:
                    Q("#perform_list").DbBind("setting.strategy.PerformanceStrategy.queryExaminerPerformanceContrast", queryParams);
                    break;
                case 3:
                    Q("#perform_list").DbBind("setting.strategy.PerformanceStrategy.queryPackagerPerformanceContrast", queryParams);
                    break;
                case 4:
                    Q("#perform_list2").DbBind("setting.strategy.PerformanceStrategy.querySupplyerPerformanceContrast", queryParams);
                    break;
            }



        }

        [Click("#btn_search")]
        void OnClickSearch()
        {

            if (!Confirm("请检查搜索条件，绩效对比耗时较长，您可稍后进入页面查看结果"))
            {
                return;
            }

            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            queryParams["employee_type"] = args;

            // Starts the calculation with the current filters and employee type; BindPerformList
            // later reads the results using the same parameters.
            DB.Call("setting.strategy.PerformanceStrategy.calPerformanceContrastScore", queryParams);
            Q("#btn_search").SetState(ElementState.STATE_DISABLED, default(ElementState)).SetValue("计算中...");
            Q(".search_bar").SetState(ElementState.STATE_DISABLED, default(ElementState));
            int callCount = 0;
            bool isReturn = false;
            // Polls every 2000 ms. Only ticks 1 to 89 check the flag, so checking stops about 178
            // seconds after the search even if the calculation has not finished. isReturn stops
            // further work after the first successful rebind.
            timeId = Window.SetInterval(() =>
            {
                callCount += 1;
                if (callCount >= 90 || isReturn)
                {
                    return;
                }
                bool calculating = DB.Cfg.Get("performance_contrast_calculating", false);
                if (!calculating)
                {
                    BindPerformList(queryParams);
                    Q("#btn_search").SetState(default(ElementState), ElementState.STATE_DISABLED).SetValue("开始查询");
                    Q(".search_bar").SetState(default(ElementState), ElementState.STATE_DISABLED);

                    isReturn = true;

                }

            }, 2000);
        }
    }
}
