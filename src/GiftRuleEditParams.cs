/*
 * Plain field bag passed to the gift rule edit dialog as its parameters.
 */
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    class GiftRuleEditParams
    {
        public int RuleId;
        public int RuleSetId;
        public bool Copy;//为true，则是另存为
        public int Status;
    }
}
