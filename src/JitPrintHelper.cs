/*
 * Prints JIT documents after asking JitStockSalesPrintWindow.Get for a printer and a template
 * list, and returns false when no settings come back. For each template id, in order, it takes the
 * getter at the same index and loads the template on the chosen printer. It turns that getter's
 * rows into print data, prints each item and then queues a completion alert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    static class JitPrintHelper
    {
        public static bool Print(Htmlayout.Window owner, string jobName, List<string> orderType, List<int> orderIdList,
            List<Func<PrintTemplate, List<int>, object, IList>> printDataGetterList,
            Func<IDictionary<string, object>, PrintData, string, PrintData> printAction = null)
        {
            var cfg = JitStockSalesPrintWindow.Get(owner, orderType);
            if (cfg == null)
            {
                return false;
            }          
            var templateIds = cfg.TemplateId;
            int i = 0;
            foreach (var templateId in templateIds)
            {
                // Getters are matched to templates by position, so printDataGetterList needs at
                // least as many entries as cfg.TemplateId; the second template uses the second
                // getter.
                var printDataGetter = printDataGetterList[i++];
                Func<PrintTemplate, List<int>, object, List<PrintData>> dataPreparer = (template, orderIds, ext) =>
                {
                    return PrintHelper.ListMapToPrintData(printDataGetter(template, orderIds, ext), printAction);
                };
                var t = PrintTemplate.Load(templateId.ToInteger(), cfg.PrinterName);
                var printList = dataPreparer(t, orderIdList, null);                
                foreach (var data in printList)
                {
                    PrintTemplate.SimplePrint(t, jobName, data);
                }
            }
            owner.Queue(() => { owner.Alert("打印完成"); });
            return true;
        }
    }
}
