/*
 * Where a refund was created, numbered from zero with 0 for API refunds; the first four values
 * match SalesTradeCreateFrom, and 4 is added.
 */
namespace LorreZo.Model
{
    public static class RefundCreateFrom
    {
        public const int FROM_TYPE_API = 0;
        public const int FROM_TYPE_MANUAL = 1;
        public const int FROM_TYPE_EXECL = 2;
        public const int FROM_TYPE_FENXIAO = 3;
        public const int FROM_TYPE_GX = 4;
    }
}
