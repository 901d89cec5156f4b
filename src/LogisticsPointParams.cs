/*
 * Holds a target id and a list of logistics ids, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    internal class LogisticsPointParams
    {
        public int TargetId;
        public List<int> LogisticsIdList = new List<int>();
    }
}
