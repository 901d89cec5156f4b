/*
 * Carries a trade id, a trade status, a version id and two flags as public fields, all starting at
 * zero or false.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class TradeGxSplitParams
    {
        public int TradeId = 0;
        public bool splitOk = false;
        public int tradeStatus = 0;
        public int VersionId = 0;
        public bool isOfflineFx = false;
    }
}
