/*
 * Parameter object passed to the platform selection dialog for warehouse authorization.
 */
namespace LorreZo.Control
{
    class WarehousePlatformSelectParam
    {
        public int Platform;

        public int WarehouseId;

        public int WarehouseType;

        public string ExtWarehouseNo;

        public long AuthAddRecId;
    }
}
