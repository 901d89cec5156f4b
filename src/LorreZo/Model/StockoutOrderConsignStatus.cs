/*
 * Consign progress flags with power-of-two values, so several steps can be OR-ed into one integer;
 * no flag uses 4, and 1 | 16 = 17 means examined and picked.
 */
namespace LorreZo.Model
{
    public static class StockoutOrderConsignStatus
    {
        public const int CONSIGN_STATUS_EXAMINE = 1;      // 已验货
        public const int CONSIGN_STATUS_WEIGHT = 2;       // 已称重
        public const int CONSIGN_STATUS_LOGISTICS_SYNC = 8;       // 已同步物流
        public const int CONSIGN_STATUS_PICKED = 16;      // 已拣货
        public const int CONSIGN_STATUS_EBILL_PASSBACK = 32;      // 已同步物流回传
        public const int CONSIGN_STATUS_SORTED = 64;      // 已分拣
    }
}
