namespace LorreZo.Model
{
    /// <summary>
    /// Constants are not listed in numeric order; 125 precedes 124, and 5 is unused.
    /// </summary>
    public static class WarehouseType
    {
        public const int TYPE_INNER = 1; // 别名 内置wms
        public const int TYPE_AUTO_FLOW = 2;
        public const int ALL = 3;
        public const int TYPE_QIMEN = 3; // 别名 奇门wms
        public const int TYPE_JD = 4;//别名 京东派单
        public const int TYPE_DYYC = 6;//别名 抖音云仓
        public const int TYPE_DAIFA = 125;//别名 代发
        public const int TYPE_KG = 124;//别名 KG代发
        // The transfer picker's warehouse limits for a stock-in: 1 only the warehouses I receive in
        public const int WH_TYPE_STOCK = 1;
        public const int WH_TYPE_RETURN = 1;
    }
}
