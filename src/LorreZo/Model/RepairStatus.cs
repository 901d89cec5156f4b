/*
 * Repair order status bytes, with partial stock-in (35) between waiting for stock-in (30) and
 * waiting for repair (40).
 */
namespace LorreZo.Model
{
    public static class RepairStatus
    {
        public const byte STATUS_CANCEL = 10;
        public const byte STATUS_WAIT_CHECK = 20;
        public const byte STATUS_WAIT_STOCKIN = 30;
        public const byte STATUS_PART_STOCKIN = 35;
        public const byte STATUS_WAIT_REPAIR = 40;
        public const byte STATUS_WAIT_CONSIGN = 70;
        public const byte STATUS_COMPLETE = 110;
    }
}
