/*
 * Holds the details of one task as public fields: order, shop, warehouse, target object, text,
 * images, goods amount and service-case flags. It has no methods.
 */
namespace LorreZo.Control
{
    class TaskParams
    {
        public int     orderID = 0;
        public int     orderType = 0;
        public int     shopID = 0;
        public int     warehouseID = 0;
        public int     objectType = 0;
        public int     objectId = 0;
        public string  orderNO = string.Empty;
        public string  shopName = string.Empty;
        public string  objectName = string.Empty;
        public string  textarea = string.Empty;                 
        public bool    isModifiedServiceCase = false;
        /// <summary>
        /// An untouched instance counts as a new, unmodified case.
        /// </summary>
        public bool    isNewServiceCase = true;
        public int     recId = 0;
        public string  imageUrls = string.Empty;
        public decimal goodsAmount = 0m;
    }
}
