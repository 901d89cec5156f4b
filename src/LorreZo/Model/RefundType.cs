/*
 * Refund type codes stored as bytes; the values run 1 to 4 and then 6, and no type has the value
 * 5.
 */
namespace LorreZo.Model
{
    public static class RefundType
    {
        public const byte REFUND_TYPE_REFUND = 1;         //仅退款
        public const byte REFUND_TYPE_RETURN_GOODS = 2;         //退货退款
        public const byte REFUND_TYPE_SWAP_GOODS = 3;         //换货
        public const byte REFUND_TYPE_REFUND_NOT_RETURN = 4;         //退款不退货
        public const byte REFUND_TYPE_INSURED = 6;         //保险理赔
    }
}
