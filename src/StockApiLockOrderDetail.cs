/*
 * Holds one stock lock record as plain public fields: shop, API goods and spec keys, virtual
 * warehouse and spec ids, three int flags, and four decimal quantities.
 */
namespace LorreZo.Control
{
    class StockApiLockOrderDetail
    {
        public int recId;
        public int shopId;
        public string apiGoodsId;
        public string apiSpecId;
        public int virtualWarehouseId;
        public int specId;
        public int isOpen;
        public int lockType;
        public int dataType;
        public decimal lockNum;
        public decimal purchaseNum;
        public decimal factoryNum;
        public decimal assignedNum;
    }
}
