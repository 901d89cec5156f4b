using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 参数
    /// </summary>
    class OmsGoodsSpecSelectParams
    {
        public bool Multiple;
        public bool WithNumber;
        public bool WithRemark;

        public int WarehouseId;
        public bool LockWarehouse;
        public string SpecNo;
        public bool allowEmptySelect;//是否允许空选
        public bool queryMyWhStockSpec; //仅查询有权限仓库存在的货品 include orders purchase reject_orders alloc check

        /// <summary>
        /// Defaults to 1 for stock checks, where one code stands for several items.
        /// </summary>
        public int CountNum;//盘点时 货品编码相同应该是摘取多个货品条 默认为1 
      public bool isBatchOperate;//是否为批量操作

        public GoodsSpecBriefInfo SpecInfo; //初始化选中的货品 如损溢单添加修改

        // 返回的结果
        public List<int> SpecIds;
        public List<bool> Defects;
        public List<decimal> Numbers;
        public List<Dictionary<string, object>> Details;//一组数据包含 批次号 生产日期 货品比对计数
        public List<string> Remarks;
        //添加是否展示单价与折后单价
        public bool IsShowDiscount;

    }
}
