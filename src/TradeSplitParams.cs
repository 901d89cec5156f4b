/*
 * Plain holder for a trade id, a split result flag and a trade status.
 */
namespace LorreZo.Control
{
    /// <summary>
    /// 订单拆分参数
    /// </summary>
    class TradeSplitParams
    {
        public int TradeId;
        public bool splitOk;
        public int tradeStatus;
    }
}
