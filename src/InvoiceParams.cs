/*
 * Holds four integer ids for an invoice, each starting at zero.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class InvoiceParams
    {
        public int InvoiceId = 0;
        public int TradeId = 0;
        public int AutoId = 0;
        public int platformType = 0;
    }
}
