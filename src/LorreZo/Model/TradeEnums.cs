namespace LorreZo.Model
{
    /// <summary>
    /// Where a manual trade comes from (the trade's trade_from): created by hand, copied from an
    /// order or a reissue of one; the copy and reissue commands open the manual trade screen with
    /// these types.
    /// </summary>
    public enum TradeFromType
    {
        CreateOrder = 2,
        CopyOrder = 4,
        ReissueOrder = 6,
    }

    /// <summary>Trade types that the manual trade screen starts with.</summary>
    public enum TradeType
    {
        TRADE = 1,
    }

    /// <summary>Shop platforms that the manual trade screen treats apart.</summary>
    public enum TradeShopPlatform
    {
        PlatformSoftWare = 0,
        PlatformPddLittleSamll = 39,
    }

    /// <summary>A trade's invoice type; 0 is no invoice.</summary>
    public enum TradeInvoiceType
    {
        INVOICE_TYPE_NONE = 0,
    }

    /// <summary>
    /// Price types of the manual and cash sale screens, as indexes of their price columns
    /// (retail, wholesale, member, market, 4 the lowest price, 5 the customer's last price,
    /// 6 and 7 the custom prices).
    /// </summary>
    public enum TradePriceType
    {
        LAST_BUY_PRICE_TYPE = 4,
        OMS_WHOLESALE_TYPE = 4,
        USER_BIND = 5,
        OMS_COST_TYPE = 6,
        OMS_CORPORATE_CUSTOM_TYPE = 7,
    }

    /// <summary>A trade's is_sealed; any value but 0 keeps it from being split.</summary>
    public enum TradeNoteLockType
    {
        LOCK = 1,
    }

    /// <summary>An order line's gift_type; 0 is no gift.</summary>
    public enum TradeGiftType
    {
        NOT_GIFT = 0,
    }

    /// <summary>Pre-trade types: 0 cash sales, 1 sales orders.</summary>
    public enum PreTradeType
    {
        PRETRADEORDERING = 1,
    }

    /// <summary>A customer's is_disabled.</summary>
    public static class CustomerIsDisableState
    {
        public const int Disabled = 1;
    }
}
