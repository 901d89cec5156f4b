/*
 * Holds the options a caller passes when opening a trade. By default the trade is not new, can be
 * edited and has GoodsModify set.
 */
using LorreZo.Model;
using Htmlayout;



namespace LorreZo.Control
{
    class TradeModifyParams
    {
        public int TradeId;//订单款式ID   
        public bool IsNew = false;
        public bool GoodsModify = true;//明细款式修改状态
        public bool IsReadonly = false;//默认可修改
        public bool NotCheck = false;
        public int TradeType = 0;
        public int gitfRightType;
    }
}
