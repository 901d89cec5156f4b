/*
 * Shows the income record list and carries income forward, either for the selected rows or for
 * every record of one period. Each carry action checks the selection or the period field, asks the
 * user to confirm, calls a finance.IncomingCost method, then refreshes #incoming_list. Its
 * structure matches the cost record window, with the income queries and calls in place of the cost
 * ones, and the search on load fills the list first.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 收入流水
    /// </summary>
    [Window(View = "finance/incoming/incoming_record.html",
        Title = "收入流水",
        Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 540, Height = 320)]
    class IncomingRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var param = this.ToQueryParam();

            Q("#incoming_list").DbPageBind("finance.IncomingCost.queryIncoming", param);
        }

        [Command("#mun_post_selected")]
        [MouseClick("#btn_post_selected")]
        void OnPostSelectedIncoming()
        {
            var tbl = Q("#incoming_list");
            if (tbl.NoneSelectedRow())
            {
                Alert("请选择收入记录");
                return;
            }

            if (!Confirm("确定要结转所选收入记录吗?"))
            {
                return;
            }

            var rows = tbl.SelectedRowsId();
            // All selected ids are passed together to carryIncoming in one call.
            DB.Call("finance.IncomingCost.carryIncoming", rows);

            Alert("结转成功");
            tbl.DbRefresh();
        }

        [Click("#btn_post_all")]
        void OnPostAllIncoming()
        {
            var period = this.QP("period_id").IntegerValue;
            // A period id of 0 counts as no period selected, so the whole-period carry stops here.
            if (period == 0)
            {
                Alert("请选择要结转的期间");
                return;
            }

            if (!Confirm("确定结转期间" + period + "下所有收入吗?"))
            {
                return;
            }

            DB.Call("finance.IncomingCost.carryAllIncoming", period);

            Alert("结转成功");
            Q("#incoming_list").DbRefresh();
        }
    }
}
