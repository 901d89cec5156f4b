/*
 * Plain data passed into and back out of TradeSelectGoodsWindow, which reads curTargetIds, mode,
 * showOnly, onlySpec and isContain, and writes back curTargetIds and goodsRelevation.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    class GoodsSearchParam
    {
        public int targetId;
        public int condition;
        public int num;
    }
    class TradeSelectGoodsParams
    {
        public List<int> curTargetIds;
        public List<int> curSpecIds;
        public List<int> curSuiteIds;
        public List<GoodsSearchParam> currentParams;
        public int goodsRelevation;
        public bool showOnly = true;
        public int mode = 1;       //包含的match模式(1为规格，2为组合装)
        public bool onlySpec = true;
        public bool isContain = true;    //是否是“包含”，“不包含”标识
        public bool isFromAlarmPerdayInto;
    }
}
