/*
 * Parameter holder for a quick trade split. It carries the trade, its warehouse, the chosen order
 * ids and an all-goods flag; versionId and tradeStatus default to 0, and both suite flags default
 * to false.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

using static LorreZo.Control.ControlUtils;

namespace LorreZo.Control
{
    internal class TradeQuickSplitParams
    {
        public int tradeId;
        public int warehouseId;
        public List<int> ordersIds;
        public bool isAllGoods;
        public int versionId = 0;
        public int tradeStatus = 0;

        public bool bySuite = false;
        public bool supSuite = false;

    }

}
