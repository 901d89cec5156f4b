/*
 * Plain data holder for the edit arguments of a spec-to-suite exchange rule.
 */
namespace LorreZo.Control
{
    internal class SpecSuiteExchangeEditParams
    {
        public int RuleId;
        public string RuleName;
        
        public int SourceSpecId;
        public int TargetSuiteId;
        
        public string Remark;
        public int VersionId;
    }
}
