/*
 * Shows a paged purchase detail ledger. On load it gathers custom property column names and
 * attaches them, with the purchaseCollectDetail query, to #goods_sell_list. Each search rebinds
 * that list with the same headers plus the toolbar's [qp] filter values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购明细账
    /// </summary>
    [Window(Title ="采购明细账", View ="statistic/sta_purchase/purchase_collect_detail.html", Style = Style.WS_POPUP, Width=960,Height=640)]
    class PurchaseCollectDetailWindow : BaseWindow<object>
    {
        /// <summary>
        /// Filled in OnLoad and passed unchanged to both the attach call and every later rebind, so
        /// the list and its searches share one header set.
        /// </summary>
        private Dictionary<String, String> custHeaders;

        public PurchaseCollectDetailWindow() : base()
        {

        }

        protected override void OnLoad()
        {
            custHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_GOODS_PROP, "prop");
            // Spec and purchase-order property names are passed to Append with the keys prefixed
            // gsprop and poprop, following the goods properties prefixed prop.
            custHeaders.Append(ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "gsprop"));
            custHeaders.Append(ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, "poprop"));
            Q("#goods_sell_list").Xcall("attach2", "statistic.PurchaseStatistic.purchaseCollectDetail", custHeaders);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                Dictionary<String, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#goods_sell_list").DbPageBind2("statistic.PurchaseStatistic.purchaseCollectDetail", custHeaders, queryParams);
            }
        }
    }
}
