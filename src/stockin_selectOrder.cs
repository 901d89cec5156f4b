using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class StockinOrderParams
    {
        /// <summary>
        /// 选中的转入单数id
        /// </summary>
        public int StockinOrderId;
         
        public bool IsReadonly;
        /// <summary>
        /// 转入单数单号
        /// </summary>
        public string StockinNo = string.Empty;
        public int WarehouseId;
        public int TransferId;
        public string TransferNo = string.Empty;
        public bool TransferToStockinFlag;
        /// <summary>
        /// 快速采购入单转采购入库单单独处理逻辑
        /// </summary>
        public QuickPurchaseStockinParam QuickPurchase;
    }

    public class QuickPurchaseStockinParam
    {
        /// <summary>
        /// 供应商ID
        /// </summary>
        public int ProviderId;
        /// <summary>
        /// 仓库ID
        /// </summary>
        public int WarehouseId;
        /// <summary>
        /// 货品SpecIds
        /// </summary>
        public List<int> SpecIds;

        /// <summary>
        /// 货品采购数量
        /// </summary>
        public List<decimal> NumArr;
    }
}
