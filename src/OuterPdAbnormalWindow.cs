/*
 * Shows stocktaking profit and loss for outer warehouses. After the base setup it fills the
 * warehouse choice and searches once, binding paged results from the toolbar's [qp] fields.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_pd_abnormal.html",
      Title = "盘点盈亏统计", Width = 1060, Height = 670)]
    class OuterPdAbnormalWindow : PdAbnormalWindow
    {
        protected override void OnLoad()
        {
            base.OnLoad();
            Q("#pd_warehouse").DbBindSelect("setting.Warehouse.outerMine");

            OnClickSearch();
        }

        protected override void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#pd_exceed_list").DbPageBind("wms.outer.OuterPd.getProfitAndLossAdapter", param);
        }
    }
}
