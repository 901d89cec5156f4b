/*
 * Carries the inputs for choosing a warehouse position: warehouse, zone and position filters, the
 * spec being stocked, and flags for zone locking, use-or-add mode and which positions are listed.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    class PositionSelectParams
    {
        public int WarehouseId;
        public int ZoneId; // 仓库库位-已选中的库区的zoneID
        public bool LockZoneId;// 仓库库位-仓库下所有库区都显示
        public int ZoneType=-1; // 仓库库位-库区类型
        public int PositionId;// 已选中的仓库下的已选中的库位positionID
        public List<int> PositionIds;// 可选择的库位
        public string PositionNO;// 搜索的条件
        public string SpecNo = string.Empty; // 默认规格编号
        public int sizeId;
        public int SpecId = 0; // 商品ID
        public int Defect = 0;
        public bool usedPosition = false; // 表示是否是使用库位还是添加库位
        public bool isContainStockInfo = true;// 用来判断是否显示有库存的库位信息
        public bool isDisplayNoZone = true;
    }
}
