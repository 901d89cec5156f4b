/*
 * Plain data holder with three public mutable fields and no logic.
 */
namespace LorreZo.Control
{
    public class ProviderRechargePrams
    {
        public int recId;
        public string providerNo;
        public int rechargeType;
    }
}
