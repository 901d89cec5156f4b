namespace LorreZo.Model
{
    /// <summary>
    /// What the trade editor's "split all goods" menu splits by (the menu item's type attribute,
    /// sent with the split call); no screen compares with the values, so they are numbered in order.
    /// </summary>
    public enum AllGoodsSplit
    {
        Spec = 0,
        Goods = 1,
    }

    /// <summary>
    /// How a supply-sales (gx) trade is split, sent as the async split's "type"; numbered in the
    /// order of the trade editor's menus (weight, volume, spec, spec's largest stock).
    /// </summary>
    public enum SplitGxTradeType
    {
        WEIGHT = 1,
        VOLUTE = 2,
        SPEC = 3,
        SPEC_MAX_STOCK = 4,
    }
}
