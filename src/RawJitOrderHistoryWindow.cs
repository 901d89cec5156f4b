/*
 * Searches archived raw JIT pick orders and shows the selected order's detail lines. OnLoad
 * attaches both lists to their HisJitPo queries. A search or a status change pages the order list,
 * and a row click binds the detail tab by the row's tid.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/raw_jit_order_query_history.html",
     Title = "历史原始拣货单",
     Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX,
     Width = 1000, Height = 600)]
    class RawJitOrderHistoryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#raw_order_detail_list").Xcall("attach", "sales.jit.HisJitPo.getHisRawJitOrderDetailList");
            Q("#raw_order_list").Xcall("attach", "sales.jit.HisJitPo.queryHisRawJitOrderList");
        }

        /// <summary>
        /// Changing the status selector reruns the same search as the button.
        /// </summary>
        [Click("#btn_search"), SelectChanged("[qp=status]")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#raw_order_list").DbPageBind("sales.jit.HisJitPo.queryHisRawJitOrderList", param);
        }


        [ClickTR("#raw_order_list")]
        private void OnClickPoList()
        {
            Element el = Q("#raw_order_list > tr:checked");
            if (el == null)
                return;

            // tid is read as a string and defaults to empty when the row has no tid data.
            var tid = el.GetData("tid", string.Empty);

            this.BindTab("#bottom_tabs", OnBindTab, tid);
        }

        void OnBindTab(string name, Element el, string tid)
        {
            switch (name)
            {
                case "raw_order_detail":
                    Q("#raw_order_detail_list").DbPageBind("sales.jit.HisJitPo.getHisRawJitOrderDetailList", tid);
                    break;
            }
        }
    }
}
