/*
 * Print mode codes; the right-click default is -1 rather than 0, because 0 is already the
 * push-to-warehouse print mode.
 */
namespace LorreZo.Model
{
    public static class StockoutPrintMode
    {
        public const int PRINT_MODE_DEFAULT = -1;       // 使用右键选择的模板打印
        public const int PRINT_MODE_PREVIOUS = 0;       // 推仓打印
        public const int PRINT_MODE_POST = 1;       // 正向打印
        public const int PRINT_MODE_FREE = 2;       // 免打印
        public const int PRINT_MODE_PDA = 4;       // PDA扫描商品快递单对应打印模板
        public const int PRINT_MODE_SINGLE = 8;       // 开单打印
    }
}
