/*
 * Shows a purchase summary that drills down through levels chosen by the [qp=type] field: 0 groups
 * by provider, 1 by goods, and any other value by spec. Double-clicking a row moves one level down
 * by copying the row's provider and goods number into the filter fields. The return button moves
 * one level up by clearing those fields. Both then rerun the search, and every search first syncs
 * the body's show_mode attribute to the current level.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购汇总账
    /// </summary>
    [Window(Title ="采购汇总账", View ="statistic/sta_purchase/purchase_collect.html", Style = Style.WS_POPUP, Width=960,Height=640)]
    class PurchaseCollectWindow : BaseWindow<object>
    {

        public PurchaseCollectWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // Sets show_mode for the starting level before the list is attached.
            OnProviderChange();
            Q("#goods_sell_list").Xcall("attach", "statistic.PurchaseStatistic.purchaseCollectByProvider");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                OnProviderChange();
                Dictionary<String, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                // The toolbar must supply a type entry, because the dictionary indexer throws when
                // the key is missing.
                int viewModel = queryParams["type"].ToInteger();
                switch (viewModel)
                {
                    case 0:
                        Q("#goods_sell_list").DbPageBind("statistic.PurchaseStatistic.purchaseCollectByProvider", queryParams);
                        break;
                    case 1:
                        Q("#goods_sell_list").DbPageBind("statistic.PurchaseStatistic.purchaseCollectByGoods", queryParams);
                        break;
                    default:
                        Q("#goods_sell_list").DbPageBind("statistic.PurchaseStatistic.purchaseCollectBySpec", queryParams);
                        break;
                }
            }
        }

        /// <summary>
        /// provider_id
        /// </summary>
        [DblClickTR("#goods_sell_list")]
        void OnDblClick()
        {
            Element elm = Q("#goods_sell_list > tr:checked");
            if (elm == null)
            {
                return;
            }
            // The current level decides the next one; at level 2 or above no case matches, so the
            // double-click does nothing.
            int type = Q("[qp=type]").IntegerValue;
            // A row without provider_id data yields 0, which both cases treat as nothing to drill
            // into.
            int providerId = elm.GetData("provider_id", 0);
            switch (type)
            {
                case 0:
                    if (providerId == 0)
                    {
                        return;
                    }
                    Q("[qp=provider_id]").SetValue(providerId, true);
                    Q("[qp=type]").SetValue(1, true);
                    OnClickSearch();
                    break;
                case 1:
                    if (providerId == 0)
                    {
                        return;
                    }
                    // Example: a goods row with provider 5 and goods_no G1 leaves provider_id=5,
                    // goods_no=G1 and type=2, so the next search runs the spec query filtered to
                    // that pair.
                    String goodsNo = elm.Field("goods_no").StringValue;
                    Q("[qp=provider_id]").SetValue(providerId, true);
                    Q("[qp=goods_no]").SetValue(goodsNo, true);
                    Q("[qp=type]").SetValue(2, true);
                    OnClickSearch();
                    break;
            }
        }

        [SelectChanged("[qp=type]")]
        void OnProviderChange()
        {
            // Levels 0 and 1 hide the extra conditions, and every other level shows them.
            switch (Q("[qp=type]").IntegerValue)
            {
                case 0:
                    Q("body").SetAttr("show_mode", "noDisplayConditions", true);
                    break;
                case 1:
                    Q("body").SetAttr("show_mode", "noDisplayConditions", true);
                    break;
                default:
                    Q("body").SetAttr("show_mode", "displayConditions", true);
                    break;
            }
        }

        [Click("#btn_return")]
        void returnSearch()
        {
            // Each case goes back one level. Level 1 returns to 0 and clears provider and goods.
            // Level 2 returns to 1 but keeps provider_id, so the goods list stays filtered to that
            // provider. Level 0 only reruns the search.
            switch (Q("[qp=type]").IntegerValue)
            {
                case 0:
                    OnClickSearch();
                    break;
                case 1:
                    Q("[qp=provider_id]").SetValue(string.Empty, true);
                    Q("[qp=type]").SetValue(0, true);
                    Q("[qp=goods_no]").SetValue(string.Empty, true);
                    OnClickSearch();
                    break;
                default:
                    Q("[qp=type]").SetValue(1, true);
                    Q("[qp=goods_no]").SetValue(string.Empty, true);
                    OnClickSearch();
                    break;
            }
        }
    }
}
