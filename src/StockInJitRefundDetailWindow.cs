/*
 * Child window that lists JIT refund stock-in detail rows by the toolbar condition, with paged
 * search.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "stock/stock_in/jit/stockin_jit_refund_detail.html", Width = 1024, Height = 768,
    Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    public class StockInJitRefundDetailWindow : BaseWindow<object>
    {

        protected override void OnLoad()
        {
            // Custom spec property names are loaded first and passed along with the query name to
            // the list's attach2 call; the list is not searched during load.
            Dictionary<string, string> specPropNames = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop");
            Q("#stock_in_jit_refund_detail").Xcall("attach2", "wms.stockin.JitRefund.queryDetails", specPropNames);
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> condition = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_in_jit_refund_detail").DbPageBind("wms.stockin.JitRefund.queryDetails", condition);
        }
    }
}
