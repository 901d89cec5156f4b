/*
 * Shows the purchase price history for the id in args. When the user lacks the purchase-price
 * field right, every element marked field=price is overwritten with the no-permission text.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "purchase/purchase_order/history_purchase_price.html",
            Style = Style.WS_VISIBLE | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX,
            Title = "历史采购情况",
            Width = 900, Height = 600)]
    class HistoryPurchasePriceWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // The list is bound first, so the price masking that follows reaches the rows this
            // binding fills.
            Q("#purchase_price_list").DbBind("purchase.PurchaseOrder.queryHistoryPurchasePrice", args);
            PurchasePriceRight();
        }

        public void PurchasePriceRight()
        {
            if (!ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
            {
                this.ForEach((Element element) =>
                {
                    element.SetValue("无权限", true);
                }, "[field=price]");

            }
        }
    }
}
