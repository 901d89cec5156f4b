/*
 * Plain data holder for a return id, provider id, warehouse id and an int-to-decimal map.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    public class PurchaseOrderReturnParam
    {
        public int returnId;
        public int providerID;
        public int warehouseID;
        public Dictionary<int, decimal> specInfo;
    }
}
