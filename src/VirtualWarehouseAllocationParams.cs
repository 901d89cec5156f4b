/*
 * Carries optional order and purchase-order identifiers plus a type; each field starts null, or -1
 * for type, until a caller sets it.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    class VirtualWarehouseAllocationParams
    {
        public int? orderId = null;
        public List<int> orderIds = null;
        public List<string> orderNos = null;
        public List<int> purchaseOrderIds = null;
        public List<string> purchaseOrderNos = null;
        public string purchaseNos = null;
        public int type = -1;
    }
}
