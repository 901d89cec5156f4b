/*
 * Plain fields carrying a strategy's name, priority and split settings.
 */
namespace LorreZo.Control
{
    internal class StrategyEditParam
    {
        public string strategyName;
        public int priority;
        public int splitMode;
        public string splitReason;
    }
}
