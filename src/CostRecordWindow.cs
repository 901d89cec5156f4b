/*
 * Shows the cost record list and carries costs forward, either for the selected rows or for a
 * whole period. Each carry action checks the list selection or the period field, asks the user to
 * confirm, runs a finance.IncomingCost call, then refreshes #cost_list so the posted rows show
 * their new state. OnLoad runs the search once, so the list is filled before either carry action
 * is used.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 成本流水
    /// </summary>
    [Window(View = "finance/cost/cost_record.html",
        Title = "库存流水",
        Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 540, Height = 320)]
    class CostRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var param = this.ToQueryParam();

            Q("#cost_list").DbPageBind("finance.IncomingCost.queryCost", param);
        }

        [Command("#mnu_post_selected")]
        [MouseClick("#btn_post_selected")]
        void OnPostSelectedCost()
        {
            var tbl = Q("#cost_list");
            if (tbl.NoneSelectedRow())
            {
                Alert("请选择成本记录");
                return;
            }

            if (!Confirm("确定要结转所选成本记录吗?"))
            {
                return;
            }

            // The ids of all selected rows go to carryCost in a single call, so carrying ten rows
            // is one round trip.
            var rows = tbl.SelectedRowsId();
            DB.Call("finance.IncomingCost.carryCost", rows);

            Alert("结转成功");
            tbl.DbRefresh();
        }

        [Click("#btn_post_all")]
        void OnPostAllCost()
        {
            var period = this.QP("period_id").IntegerValue;
            // A period id of 0 is treated as no period chosen, and nothing is carried.
            if (period == 0)
            {
                Alert("请选择要结转的期间");
                return;
            }

            if (!Confirm("确定结转期间" + period + "下所有成本吗?"))
            {
                return;
            }

            DB.Call("finance.IncomingCost.carryAllCost", period);

            Alert("结转成功");
            Q("#cost_list").DbRefresh();
        }
    }
}
