/*
 * Stock-in progress codes for a purchase order, kept apart from its workflow status; 5 marks a
 * stock-in that is both partial and in excess.
 */
namespace LorreZo.Model
{
    public static class PurchaseOrderStockinStatus
    {
        public const int STOCKIN_STATUS_NONE = 0;//未入库
        public const int STOCKIN_STATUS_PART = 1;//部分入库
        public const int STOCKIN_STATUS_FULL = 2;//全部入库
        public const int STOCKIN_STATUS_STOPWATI = 3;//采购单被入库单引用
        public const int STOCKIN_STATUS_EXCESS = 4;//超量入库
        public const int STOCKIN_STATUS_PART_AND_EXCESS = 5;//部分入库和超量入库
    }
}
