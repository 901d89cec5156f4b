/*
 * Carries a stockout order id and a read-only flag between windows.
 */
namespace LorreZo
{
    using Htmlayout;
    using LorreZo.Control;
    using LorreZo.Model;

    internal class StockoutOrderParams
    {
        public int StockoutOrderId;
        public bool IsReadonly;
    }
}
