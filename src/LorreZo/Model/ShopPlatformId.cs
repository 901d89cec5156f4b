/*
 * Platform id constants, used as case labels in GoodsFacade.LaunchGoodsPage, plus a mutable static
 * list holding PLATFORM_PDD.
 */
using System.Collections.Generic;

namespace LorreZo.Model
{
    public static class ShopPlatformId
    {
        public const int PLATFORM_PDD = 39;
        public const int PLATFORM_DAVD = 65;
        public const int PLATFORM_FXG = 69;

        public static List<int> limitAllDecodePlatformList = new List<int>()
        {
            PLATFORM_PDD
        };
    }


}
