/*
 * Drives printing of a batch of orders with a local template. Print asks CommonPrintSettingWindow
 * for the printer, template and action, optionally runs a preview dialog, then loads the template
 * and prints each converted order. Callers supply printDataGetter, which returns order rows as
 * dictionaries. The helper wraps it so each row becomes a PrintData through ListMapToPrintData,
 * and an optional printAction can adjust it. RestoreDetailsData and MapToPrintData are standalone
 * helpers over the same PrintData shape.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

using WebSocketSharp;
using CommonUtil;

namespace LorreZo.Control
{
    public static class PrintHelper
    {
        static private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();


        public static bool Print(Window owner, string jobName, string orderType,
            List<int> orderIdList, Func<PrintTemplate, List<int>, object, IList> printDataGetter,
            bool slient, Func<IDictionary<string, object>, PrintData, string, PrintData> printAction = null, int copies = 1,
            bool isAlertSuceess = true)
        {
            // Only the order type reaches the settings dialog, so the saved printer and template
            // are kept per order type; the copies argument is used for printing, not cfg.Copies.
            PrintOrderCfg cfg = CommonPrintSettingWindow.Get(owner, orderType, slient);
            if (cfg == null)
            {
                return false;
            }

            //不支持平台打印
            if (cfg.TemplateType != PrintTemplateType.LOCAL)
            {
                // Configs from CommonPrintSettingWindow.Get always carry LOCAL, so this is reached
                // only for a config of another type.
                throw new AlertException("该文档不支持" + BatchPrintUtils.GetNameFromType(cfg.TemplateType) + "打印");
            }

            // This one adapter is shared by preview and print, so both see the same PrintData
            // conversion, including printAction.
            Func<PrintTemplate, List<int>, object, List<PrintData>> func =
                delegate(PrintTemplate template, List<int> orderIds, object ext)
                {
                    return ListMapToPrintData(printDataGetter(template, orderIds, ext), printAction);
                };

            switch (cfg.Action)
            {
                case "preview":
                case "print":
                    {
                        // Preview runs first. Any result but IDOK breaks out, and Print returns
                        // false. IDOK falls through to a real print with the same template id and
                        // orders.
                        if (cfg.Action == "preview" && BaseWindow<object>.DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null,
                            new PrintPreviewParams
                            {
                                TemplateId = cfg.TemplateId.ToInteger(),
                                Orders = orderIdList,
                                GetPrintData = func
                            }) != Window.IDOK)
                        {
                            break;
                        }

                        // Loaded with the chosen printer and disposed once every converted order
                        // has been sent.
                        using (var template = PrintTemplate.Load(cfg.TemplateId.ToInteger(), cfg.PrinterName, false, false))
                        {
                            List<PrintData> printDatas = func(template, orderIdList, null);
                            foreach (PrintData printData in printDatas)
                            {
                                PrintTemplate.SimplePrint(template, jobName, printData, copies, string.Empty);
                            }

                            if (isAlertSuceess)
                            {
                                // The success alert is queued on the owner window instead of being
                                // shown inline.
                                owner.Queue(() =>
                                {
                                    owner.Alert("打印完成");
                                });
                            }
                        }
                        
                        // Callers use a true result to record that printing happened.
                        return true;
                    }
            }

            // Reached after a declined preview or for any Action other than print or preview.
            return false;
        }

        public static List<PrintData> ListMapToPrintData(IList orders, Func<IDictionary<string, object>, PrintData, string, PrintData> printAction = null)
        {
            List<PrintData> result = new List<PrintData>();
            // Each element must be an IDictionary<string, object>; otherwise the foreach cast
            // throws.
            foreach (IDictionary<string, object> order in orders)
            {
                PrintData ret = PrintTemplate.DictionaryToPrintData(order, "details", "details");
                // printAction receives the source row and the converted PrintData and may change
                // the latter in place; its return value is ignored.
                if (printAction != null)
                {
                    printAction(order, ret, "details");
                }

                result.Add(ret);
            }

            return result;
        }

        public static List<PrintData> RestoreDetailsData(List<PrintData> printDatas)
        {
            // Null or empty lists come back unchanged.
            if (printDatas == null || printDatas.Count == 0) return printDatas;
            printDatas.ForEach(m =>
            {
                // A line_num that is present but null becomes 0, so the int cast in the search
                // below does not meet null.
                if (m.Order.ContainsKey("line_num") && m.Order.GetValue("line_num", 0) == null) m.Order["line_num"] = 0;
            });
            // The first page with line_num above 0 becomes the source: with pages at 0, 5 and 0
            // the second is used. If none qualify, the list is returned as is.
            PrintData sources = printDatas.Find(e => (int)e.Order.GetValue("line_num", 0) > 0);

            if (sources == null) return printDatas;

            foreach (PrintData m in printDatas)
            {
                // Every page, the source included, then shares the source's Tables and its
                // line_num, goods_count and goods_type_count; missing keys are first added as 0.
                m.Tables = sources.Tables;
                if (!m.Order.ContainsKey("line_num")) m.Order.Add("line_num", 0);
                if (!m.Order.ContainsKey("goods_count")) m.Order.Add("goods_count", 0);
                if (!m.Order.ContainsKey("goods_type_count")) m.Order.Add("goods_type_count", 0);
                m.Order["line_num"] = sources.Order["line_num"];
                m.Order["goods_count"] = sources.Order["goods_count"];
                m.Order["goods_type_count"] = sources.Order["goods_type_count"];
            }
            return printDatas;
        }

        public static List<PrintData> MapToPrintData(IDictionary<string, object> order, Func<IDictionary<string, object>, PrintData, string, PrintData> printAction = null)
        {
            List<PrintData> result = new List<PrintData>();
            // Single-order form of ListMapToPrintData that returns a one-element list.
            PrintData ret = PrintTemplate.DictionaryToPrintData(order, "details", "details");
            if (printAction != null)
            {
                printAction(order, ret, "details");
            }

            result.Add(ret);
            return result;
        }
    }
}
