/*
 * Lists timed export strategies in #export_strategy_list and opens ExportTimingSettingEditWindow
 * to create or change one, reloading the list when the dialog returns IDOK. Delete removes the
 * checked row's record and reloads the list.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/export_timing_query.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "数据导出策略", Width = 800, Height = 500)]
    internal class ExportTimingSettingWindow : BaseWindow<object>
    {

        public ExportTimingSettingWindow() { }

        protected override void OnLoad()
        {
            Q("#export_strategy_list").DbBind("setting.strategy.ExportTiming.query");
        }

        [Click(Selector = "#btn_new")]
        void OnClickNew()
        {
            var param = new ExportStrategyParams
            {
                title = "新建导出策略",
                isEdit = false
            };
            if (this.DoModal<ExportTimingSettingEditWindow, ExportStrategyParams>(null, param) == IDOK)
            {
                Q("#export_strategy_list").DbRefresh();
            }
        }

        /// <summary>
        /// Both the change button and a double-click on a row open the editor for the checked row.
        /// </summary>
        [Click(Selector = "#btn_chg"), DblClickTR(Selector = "#export_strategy_list")]
        void OnClickUpdate()
        {
            // A null result means no row is checked, so the user is asked to pick one.
            Element element = Q("#export_strategy_list > tr:checked");
            if (element == null)
            {
                Alert("请选择一行");
                return;
            }
            // The row's statistic_page data, which defaults to 0, lets the editor build the
            // matching controls before it loads the record.
            var param = new ExportStrategyParams
            {
                title = "修改导出策略",
                isEdit = true,
                recId = element.RecId(),
                page = element.GetData("statistic_page", 0),
            };
            if (this.DoModal<ExportTimingSettingEditWindow, ExportStrategyParams>(null, param) == IDOK)
            {
                Q("#export_strategy_list").DbRefresh();
            }
        }

        [Click(Selector = "#btn_del")]
        void OnClickDelete()
        {
            Element element = Q("#export_strategy_list > tr:checked");
            if (element == null)
            {
                Alert("请选择一行");
                return;
            }
            // Deletes by the checked row's record id; the alert appears once the call returns.
            DB.Call("setting.strategy.ExportTiming.deleteInfo", element.RecId());
            Alert("删除成功");
            Q("#export_strategy_list").DbRefresh();
        }
    }
}
