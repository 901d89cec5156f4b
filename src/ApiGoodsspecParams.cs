/*
 * Holds a list of goods ID strings and a nullable count that starts at zero.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    public class ApiGoodsspecParams
    {
        public List<String> goodsIdList;
        public int? num = 0;
    }
}
