using System.Collections.Generic;

namespace LorreZo.Control
{
    /// <summary>
    /// Options of the owner suite picker: the warehouse whose owner codes are offered, and what the
    /// dialog hands back (the owner code, the picked suites and whether to upload them).
    /// </summary>
    public class WarehouseGoodsOwnerParams
    {
        public int warehouseId;
        public bool isUpload;
        public string ownerCode;
        public List<int> suiteIdList;
    }
}
