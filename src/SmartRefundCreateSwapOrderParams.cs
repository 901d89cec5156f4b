/*
 * Holds the parameters for creating a swap order from quick after-sale stock-in: the trade or its
 * order lines to use, the shop, the returned goods, the swap-out warehouse and goods, and optional
 * recipient phone data.
 */
using System.Collections.Generic;

namespace LorreZo.Control {
    /// <summary>
    /// 快速售后入库创建换货单接口参数对象
    /// </summary>
    class SmartRefundCreateSwapOrderParams {
        public int tradeId; //（选填）如果不传recTidList，该字段必填
        public List<int> tradeOrderList = new List<int>(); // (选填)传入要生成单据的orderRecId的list
        public int platformId; //（必填）店铺ID
        /// <summary>
        /// Each goods entry is a loose key-value map, so its keys are checked only when the request
        /// is built or read.
        /// </summary>
        public List<Dictionary<string, object>> refundGoodsList; // （必填）退货售后单列表,库存入库单商品列表；
        public int swapOutWarehouseId; //（必填）换货出库仓库ID
        public List<Dictionary<string, object>> swapGoodsList; // （必填）换货出库单商品列表
        public Dictionary<string, object> orderData; // （选填）特殊信息，用于回写到出库单
        public string phoneFrom; // （选填）收件人来源手机号码
        public int phoneFromId; // （选填）收件人来源手机号联系人ID
    }
}
