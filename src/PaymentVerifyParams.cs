using System;
using System.Collections.Generic;

namespace LorreZo.Control
{
    class PaymentVerifyParams
    {
        public PaymentVerifyParams() { }
        public CurrentObjectMapParams currentObject;
        public int Type; // 1 应付单 2 类型为应收单
        public int ObjectType = 0; // 查询的往来对象类型 1 店铺 2 供应商 3 仓储公司 4 物流公司 5 其他往来单位 6 会员

        public List<int> recIds;  // 选中的单据ID列表
        /// <summary>
        /// Holds one amount per entry in recIds, in the same order.
        /// </summary>
        public List<Decimal> amounts; // 选中的单据当前已核销的金额列表
    }
}
