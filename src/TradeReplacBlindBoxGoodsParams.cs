/*
 * Plain holder for a list of trade ids and an untyped error list.
 */
using System.Collections;
using System.Collections.Generic;

namespace LorreZo.Control
{
    class TradeReplacBlindBoxGoodsParams
    {
        public List<int> TradeIds;

        public IList Errorlist;
    }
}
