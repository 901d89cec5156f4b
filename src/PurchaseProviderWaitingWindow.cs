/*
 * Shows stock-out waiting time statistics at three levels chosen by the type filter: 0 by
 * provider, 1 by goods, any other value by spec. Double-clicking a row drills down one level by
 * copying its provider, and at goods level its goods number, into the filters, raising type and
 * searching again. Collect asks the server to recompute the data, then searches with the current
 * filters.
 */
using System;
using Htmlayout;
using CommonUtil;
using Row = LorreZo.Model.Row;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control
{
    [Window(View = "statistic/sta_purchase/purchase_provider_waiting.html", Title = "缺货时间统计", Width = 1024, Height = 768)]
    class PurchaseProviderWaitingWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            Q("#goods_list").Xcall("attach", "statistic.PurchaseStatistic.queryWaitingForProvider");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Both searches and the recompute run inside DB.Protect with 180000.
            using (DB.Protect(true, 180000))
            {
                var qp_param = this.ToQueryParam(".flat_bar", "[qp]");
                int type = qp_param["type"].ToInteger();
                // Any type other than 0 or 1 falls to the spec query.
                switch (type)
                {
                    case 0:
                        Q("#goods_list").DbPageBind("statistic.PurchaseStatistic.queryWaitingForProvider", qp_param);
                        break;
                    case 1:
                        Q("#goods_list").DbPageBind("statistic.PurchaseStatistic.queryWaitingForGoods", qp_param);
                        break;
                    default:
                        Q("#goods_list").DbPageBind("statistic.PurchaseStatistic.queryWaitingForSpec", qp_param);
                        break;
                }
            }
        }

        [Click("#btn_collect")]
        void OnClickCollect()
        {
            // Unlike the search, the recompute reads [qp] fields from .cmdbar, not .flat_bar.
            var qp_param = this.ToQueryParam(".cmdbar","[qp]");
            using (DB.Protect(true, 180000))
                DB.Call("statistic.PurchaseStatistic.refreshProviderWaitingData", qp_param);
            // The recompute's protect block has ended before the search, which opens its own.
            OnClickSearch();
            Alert("更新完成");
        }

        [DblClickTR("#goods_list")]
        void OnDblClick()
        {
            Element tr = Q("#goods_list > tr:checked");
            if (tr == null)
                return;
            // Drill-down follows the type control's value, so at spec level (type 2) a
            // double-click does nothing.
            int type = Q("[qp=type]").IntegerValue;
            int provider_id = tr.GetData("provider_id", 0);
            switch (type)
            {
                case 0:
                    // Rows without a provider id cannot be drilled into.
                    if (provider_id == 0)
                        return;
                    Q("[qp=provider_id]").SetValue(provider_id, true);
                    Q("[qp=type]").SetValue(1, true);
                    OnClickSearch();
                    break;
                case 1:
                    if (provider_id == 0)
                        return;
                    String goods_no = tr.Field("goods_no").StringValue;
                    Q("[qp=provider_id]").SetValue(provider_id, true);
                    Q("[qp=goods_no]").SetValue(goods_no, true);
                    Q("[qp=type]").SetValue(2, true);
                    OnClickSearch();
                    break;
            }
        }
    }
}
