/*
 * Bundles a warehouse id with a SelectIdenticalOrders value for passing as one parameter.
 */
namespace LorreZo.Control
{
    class IdenticalGoodsParams
    {
        public int warehouseId;
        public SelectIdenticalOrders selectOrders;
    }
}
