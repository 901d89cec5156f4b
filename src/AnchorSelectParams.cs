/*
 * Plain data holder for anchor selection options: two bool flags, an int id and three strings,
 * with no behaviour.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    class AnchorSelectParams
    {
        public bool AllowSelectAll;
        public int AnchorId;
        public string AnchorName;
        public bool Multiple;
        public string Value;
        public string AnchorIds;
    }
}
