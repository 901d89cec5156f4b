/*
 * Arguments for opening the shop-creation progress tab when an unfinished shop is resumed.
 */
namespace LorreZo.Control
{
    class ProgressNewParams
    {
        public int platformId;
        public int subPlatformId;
        public string name;
        public int shopId;
        public int extraInfoMask;
    }
}
