/*
 * How a sales trade was created; the four values match the first four of RefundCreateFrom.
 */
namespace LorreZo.Model
{
    public static class SalesTradeCreateFrom
    {
        public const int FROM_TYPE_API = 0;
        public const int FROM_TYPE_MANUAL = 1;
        public const int FROM_TYPE_EXECL = 2;
        public const int FROM_TYPE_FENXIAO = 3;
    }
}
