/*
 * Stock-out progress of a purchase return order; the constants keep the STOCKIN_ prefix, but their
 * comments describe outgoing stock.
 */
namespace LorreZo.Model
{
    public static  class PurchaseReturnOrderStockoutStatus
    {
        //未出库
        public const int STOCKIN_STATUS_NONE = 0;
        //部分出库
        public const int STOCKIN_STATUS_PART = 1;
        //全部出库
        public const int STOCKIN_STATUS_FULL = 2;
        //采购单被出库单引用
        public const int STOCKIN_STATUS_STOPWATI = 3;
    }
}
