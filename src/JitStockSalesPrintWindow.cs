/*
 * Chooses and remembers JIT print settings. Get joins the order types into a key, each prefixed
 * with "_", so ["stockout_jit"] gives "_stockout_jit". In silent mode, if the matching auto flag
 * is set in local config, it reads the saved printer and per-type template ids and returns them
 * without a dialog, provided the printer is set and no template is "0". Otherwise it opens this
 * window modally: OnLoad restores saved selections, the change handlers write them back to config
 * at once, and the print button collects the templates, saves them and ends with 1.
 * ToPrintOrderCfg copies args into the returned configuration.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class JitPrintSettingParams
    {
        public string Action = string.Empty;
        public List<string> OrderTypeList;
        public string PrinterName;
        public List<string> TemplateId;
        public int Copies = 1;
    }

    class JitPrintOrderCfg
    {
        public string Action;
        public PrintTemplateType TemplateType;
        public string PrinterName;
        public List<string> TemplateId;
        public int Copies;
    }

    [Window(View = "stock/stock_out/jit_stock_sales_print_plan.html", Title = "jit打印方案", Style = Style.WS_DLGFRAME, Width = 600, Height = 350)]
    class JitStockSalesPrintWindow : BaseWindow<JitPrintSettingParams>
    {
        /// <summary>
        /// Config keys for the sales and stockout template lists; OnLoad fills them from the order
        /// types, and the change handlers write under whatever they hold.
        /// </summary>
        string saleTempKey = string.Empty;
        string stockTempKey = string.Empty;
        public static JitPrintOrderCfg Get(Window win, List<string> orderTypeList, bool slient = true)
        {            
            var args = new JitPrintSettingParams
            {
                OrderTypeList = orderTypeList
            };
            string orderType = string.Empty;
            foreach (var item in orderTypeList)
            {
                // Each type adds "_" plus the type, so the key starts with an underscore:
                // ["stockout_jit"] gives the flag key "print__stockout_jit_auto".
                orderType = orderType + "_" + item;
            }
            // This lookup uses the same key the auto checkbox stores under: "print_" + key +
            // "_auto".
            if (slient && LDB.Cfg.Get("print_" + orderType + "_auto", 0) != 0)
            {
                args.Action = "print";
                args.PrinterName = LDB.Cfg.Get("print_printer_stock_sale_jit", string.Empty);
                args.TemplateId = new List<string>();
                foreach (var item in orderTypeList)
                {
                    // A missing template defaults to "0", which IsValidTemplateId rejects, so one
                    // unset type sends the user to the dialog.
                    args.TemplateId.Add(LDB.Cfg.Get("print_temp_" + item, "0"));
                }
                if (!string.IsNullOrEmpty(args.PrinterName) && IsValidTemplateId(args.TemplateId))
                {
                    return ToPrintOrderCfg(args);
                }
            }

            // Reached when not silent, when auto printing is off, or when the saved printer or a
            // template is missing; the dialog fills args in place, and any result other than IDOK
            // returns null.
            if (win.DoModal("JitStockSalesPrintWindow", args, null) != Window.IDOK)
            {
                return null;
            }
            return ToPrintOrderCfg(args);
        }

        /// <summary>
        /// Returns false for a null list or for any entry equal to "0"; an empty list passes.
        /// </summary>
        public static bool IsValidTemplateId(List<string> templateIds)
        {
            if (templateIds == null) return false;
            foreach (var templateId in templateIds)
            {
                if (templateId == "0")
                {
                    return false;
                }
            }
            return true;
        }

        protected override void OnLoad()
        {
            var orderTypeList = args.OrderTypeList;
            string key = string.Empty;
            foreach (var item in orderTypeList)
            {
                key = key + "_" + item;
            }
            string printerKey = "print_printer_stock_sale_jit";
            var printer = (string)LDB.Cfg[printerKey];
            // A null or empty saved printer leaves the list's own default selection.
            if (!string.IsNullOrEmpty(printer))
            {
                Q("#printer_list").SetValue(printer);
            }
            foreach (var item in orderTypeList)
            {
                // "stockout_jit" fills the stockout template list and its key; every other type is
                // handled as the sales type, so with several such types the last one sets
                // saleTempKey.
                if (item.Equals("stockout_jit"))
                {
                    stockTempKey = "print_temp_" + item;
                    printer = (string)LDB.Cfg[stockTempKey];
                    var stockoutTemplateSelect = Q("#stockout_jit_list");
                    if (!string.IsNullOrEmpty(printer))
                    {
                        stockoutTemplateSelect.SetValue(printer);
                    }
                    continue;
                }
                saleTempKey = "print_temp_" + item;
                printer = (string)LDB.Cfg[saleTempKey];
                var salesTemplateSelect = Q("#sales_jit_list");
                if (!string.IsNullOrEmpty(printer))
                {
                    salesTemplateSelect.SetValue(printer);
                }
            }
        }

        [Htmlayout.SelectChanged("#printer_list")]
        void OnPrinterChange(Element e)
        {
            LDB.Cfg["print_printer_stock_sale_jit"] = e.StringValue;
        }

        [Htmlayout.SelectChanged("#sales_jit_list")]
        void OnSalesTemplateChange(Element e)
        {
            LDB.Cfg[saleTempKey] = e.StringValue;
        }

        [ButtonStateChanged("#print_auto")]
        void OnPrintAutoChange(Element e)
        {
            var orderTypeList = args.OrderTypeList;
            string key = string.Empty;
            foreach (var item in orderTypeList)
            {
                key = key + "_" + item;
            }
            // Uses the same joined key as Get, so checking this box lets later silent calls skip
            // the dialog.
            LDB.Cfg["print_" + key + "_auto"] = (bool)e.GetValue() ? 1 : 0;
        }

        [SelectChanged("#stockout_jit_list")]
        void OnStockTemplateChange(Element e)
        {
            LDB.Cfg[stockTempKey] = e.StringValue;
        }

        [Htmlayout.Click("#btn_print")]
        void OnContinue(Element e)
        {
            if (!Validate())
            {
                return;
            }

            var orderTypeList = args.OrderTypeList;
            var PrintKey = string.Empty;
            
            // The button id minus its first four characters: "btn_print" gives "print", the same
            // action the silent path sets.
            args.Action = e.Attr("id").Substring(4);
            args.PrinterName = Q("#printer_list").StringValue;
            var salesVal = Q("#sales_jit_list").StringValue;
            var stockoutVal = Q("#stockout_jit_list").StringValue;
            // Always sales first, then stockout, whatever the order of orderTypeList;
            // JitPrintHelper pairs templates with getters by position, so this order decides which
            // getter each template uses.
            List<string> templateList = new List<string> { };
            templateList.Add(salesVal);
            templateList.Add(stockoutVal);
            args.TemplateId = templateList;

            foreach (var item in orderTypeList)
            {
                PrintKey = PrintKey + "_" + item;
                if (item.Equals("stockout_jit"))
                {
                    LDB.Cfg[stockTempKey] = stockoutVal;
                    continue;
                }
                // The chosen templates are saved again on confirm, so they persist even when no
                // select-changed event fired.
                LDB.Cfg[saleTempKey] = salesVal;
            }
            LDB.Cfg["print_printer_stock_sale_jit"] = args.PrinterName;
            EndDialog(1);
        }

        static JitPrintOrderCfg ToPrintOrderCfg(JitPrintSettingParams args)
        {
            // TemplateType is always LOCAL, and Copies stays 1 unless the caller changed args.
            JitPrintOrderCfg cfg = new JitPrintOrderCfg
            {
                Action = args.Action,
                TemplateType = PrintTemplateType.LOCAL,
                PrinterName = args.PrinterName,
                TemplateId = args.TemplateId,
                Copies = args.Copies
            };
            return cfg;
        }
    }
}
