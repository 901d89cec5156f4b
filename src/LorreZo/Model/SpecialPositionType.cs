/*
 * Special position ids, all negative and not consecutive (-2, -5, -6), with no -3 or -4 defined.
 */
namespace LorreZo.Model
{
    public static class SpecialPositionType
    {
        public const int SPECIAL_PURCHASE_OFFSHELF = -2;//采购商品下架
        public const int SPECIAL_REFUND_OFFSHELF = -5;//退入残次品待处理仓库（即不良品仓）
        public const int SPECIAL_OTHER_OFFSHELF = -6;//暂存区
    }
}
