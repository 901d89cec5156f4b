/*
 * Plain data holder for batch selection: a process count, a fee total, an int-to-int map,
 * spec_id-keyed quantity maps for materials and products, and a multi flag.
 */
using System.Collections.Generic;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control
{
    class BomBatchSelectParam
    {
        public int totalProcessCount;

        public decimal totalFee;

        public Dictionary<int, int> bomInfos;

        public Dictionary<int, decimal> materialInfos; //key:spec_id, value:num


        public Dictionary<int, decimal> productInfos; //key:spec_id, value:num

        public bool isMulti;

    }
}
