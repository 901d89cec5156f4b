using Htmlayout;

using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{   
    /// <summary>
    /// Parameters passed to a rule window: the rule to open, the ladder type and whether to copy
    /// the rule.
    /// </summary>
    public class RuleParams
    {
        /// <summary>
        /// 规则ID
        /// </summary>
        public int? ruleId = null;

        /// <summary>
        /// 阶梯类型
        /// </summary>
        public int ladderType = 0;

        /// <summary>
        /// 复制
        /// </summary>
        public bool copy = false;
    }

}
