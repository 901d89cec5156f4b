/*
 * Searches JIT stockin numbers into a paged list and shows details for the selected one. Clicking
 * a row or expanding the bottom tabs takes the checked row's jit_stockin_no and passes it to
 * BindTab, which calls OnBindTab with the tab name. The detail tab and the pack tab each query by
 * that number.
 */
using System;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/jit_stockin_no_query.html", Title = "唯品入库单号查询", Style = Style.WS_OVERLAPPED, Width = 1500, Height = 1000)]
    class JitStockinNoQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#jit_stockin_no_list").DbPageBind("wms.stockout.JitOrder.queryStockinNo", queryParam);
        }

        [Htmlayout.ClickTR("#jit_stockin_no_list > tr:not(.header)")]
        [Htmlayout.Expanded("#bottom_tabs")]
        void OnClickPackListTr(Htmlayout.Element e)
        {
            var item = Q("#jit_stockin_no_list>tr:checked");
            // Nothing is bound when no row is checked, for example when the tabs expand before any
            // selection.
            if (item == null) { return; }

            var jitStockinNo = item.Field("jit_stockin_no").StringValue;
            this.BindTab("#bottom_tabs", new Action<string, Element, string>(OnBindTab), jitStockinNo);
        }

        void OnBindTab(string name, Element el, string jitStockinNo)
        {
            // Tab names other than the two below bind nothing.
            switch (name)
            {
                case "jit_stockin_no_detail":
                    Q("#jit_stockin_no_detail_list").DbBind("wms.stockout.JitOrder.queryStockinNoDetail", jitStockinNo);
                    break;
                case "jit_stockin_no_pack":
                    Q("#jit_stockin_no_pack_list").DbBind("wms.stockout.JitOrder.queryStockinNoPackList", jitStockinNo);
                    break;
            }
        }
    }
}
