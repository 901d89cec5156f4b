/*
 * A modal picker for a JIT pick order. It shows a paged order list filtered by the .flat_bar
 * inputs merged with the caller's args, plus a detail list that follows the clicked row.
 * Confirming writes the chosen order's id and jit_stockin_no back into the same args dictionary,
 * which the caller reads after IDOK.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_pick_select.html", Title = "选择JIT拣货单", Style = Style.WS_DLGFRAME, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class JitOrderSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public JitOrderSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#jit_pick_list").Xcall("attach", "sales.jit.JitPo.queryOrderList");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> query_params = this.ToQueryParam(".flat_bar");
            // The search bar values are merged with the caller's args, so any filter the caller
            // supplied applies to every search.
            IDictionary<string, object> teData = query_params.Merge(args);
            // The detail list is re-attached on each search, before the order list is bound again.
            Q("#jit_pick_detail_list").Xcall("attach", "sales.jit.JitPo.getOrderDetailList");
            Q("#jit_pick_list").DbPageBind("sales.jit.JitPo.queryOrderList", teData);
        }

        [ClickTR("#jit_pick_list")]
        void OnSelectOrderList()
        {
            Element item = Q("#jit_pick_list>tr:checked");
            if (item == null) return;
            int order_id = item.RecId();
            Q("#jit_pick_detail_list").DbBind("sales.jit.JitPo.getOrderDetailList", order_id);
        }
        
        [Click("#btn_ok")]
        [DblClickTR("#jit_pick_list")]
        void OnClickOK()
        {
            Element seleted = Q("#jit_pick_list > tr:checked");
            if (seleted == null) {
                Alert("请选择拣货单");
                return;
            }
            // args is cleared first, so the caller gets back only orderId and jitStockinNo and not
            // the filters it passed in.
            args.Clear();
            args["orderId"] = seleted.RecId();
            args["jitStockinNo"] = seleted.Field("jit_stockin_no").StringValue;
            EndDialog(IDOK);
        }        
    }
}
