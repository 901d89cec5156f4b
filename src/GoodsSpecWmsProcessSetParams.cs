/*
 * Carries the chosen spec ids and a goods type, which defaults to -1, into the process window.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using System.Collections.Generic;
    using LorreZo.Model;

    internal class GoodsSpecWmsProcessSetParams
    {
        public List<int> ids;
        public int goodsType = -1;
    }
}
