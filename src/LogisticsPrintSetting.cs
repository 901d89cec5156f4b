/*
 * Holds a static lookup from a logistics record's ebill_api value to its print template type,
 * filled once by the static constructor. The print windows fall back to CAINIAO for keys not
 * listed.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    class LogisticsPrintSetting
    {
        public static IDictionary<int, PrintTemplateType> platformToPrintType;
        static LogisticsPrintSetting() {

            platformToPrintType = new Dictionary<int, PrintTemplateType>() {
                {2,PrintTemplateType.CAINIAO},
                {3,PrintTemplateType.JD},
                {4,PrintTemplateType.PDD},
                {18,PrintTemplateType.DOUYIN},
                {20, PrintTemplateType.KUAISHOU },
            };

        }
    }
}
