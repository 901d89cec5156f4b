/*
 * Carries one strategy row's values from the list window into the edit dialog, which prefills its
 * form from them.
 */
namespace LorreZo.Control
{
    class ActivitySalesVolumeChangeParams
    {
        public int recId;
        public string eventDate;
        public int type;
        public string name;
        public decimal ratio;
        public bool isIgnore;
        public int ignoreUseDay;
        public string shopName;
    }
}
