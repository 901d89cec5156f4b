/*
 * Carries cost record, spec and warehouse ids into StockCostChangeWindow.
 */
namespace LorreZo.Control
{
    class StockCostChangeParams
    {
        public int costId;
        public int specId;
        public int warehouseId;

    }
}
