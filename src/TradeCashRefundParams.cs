/*
 * Mutable holder for a trade id, its order ids, a refund id, a settle flag and a type.
 */
using System;
using System.Collections.Generic;


namespace LorreZo.Control
{
    class TradeCashRefundParams
    {
        public int TradeId;
        public List<int> orderIdList;
        public int RefundId;
        public bool IsSettle;
        public int Type;
    }
}
