/*
 * Holds the settings passed into the replace-goods windows: which trades and order rows to change,
 * the mode flags and the before/after goods lists. A second class pairs a replacement strategy
 * with from/to lists of brief goods records.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    class TradeReplaceGoodsParams
    {
        public List<int> TradeIds;
        public List<int> OrderIds;
        public int WarehouseId;
        public string BuyerMessage;
        public string CsRemark;
        public int VersionId;
        public bool Fast;
        /// <summary>
        /// Non-generic list, so items of any type can be collected here.
        /// </summary>
        public System.Collections.IList ErrorList;
        public int ChangeType;
        public int HeaderType = 1;//0->旧货品 1->新货品
        public bool isBatchOperate;
        public bool isAsync;
        public Dictionary<string, object> queryParams;
        public int Count;
        public bool BatchReplceAllGoodsToOneSpec;
        public bool justCollect;
        /// <summary>
        /// 替换策略，0->单个波次换1个款+不随机 1->单个波次换1个款+随机 大于1 的<类别编码数量>种随机 2代表1种随机 3代表2种随机
        /// </summary>
        public int strategyType;
        public List<Dictionary<string, object>> fromGoodsList;
        public List<Dictionary<string, object>> toGoodsList;
    }

    /// <summary>
    /// Typed counterpart of the strategy fields above, holding GoodsBriefInfo records instead of
    /// dictionaries.
    /// </summary>
    class TradeRepalceStrategyParams
    {
        public int strategyType;
        public List<LorreZo.Model.GoodsBriefInfo> fromGoodsList;
        public List<LorreZo.Model.GoodsBriefInfo> toGoodsList;
    }
}
