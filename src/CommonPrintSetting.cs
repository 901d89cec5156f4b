/*
 * Works out how an order type should be printed, either straight from saved settings or through a
 * modal settings dialog. Get first checks the per-type auto-print flag. When the caller allows
 * silence and a saved printer and a valid template exist, it returns a print config without any
 * UI. Otherwise it opens CommonPrintSettingWindow with a CommonPrintSettingParams and converts
 * that same object into a PrintOrderCfg once the dialog returns IDOK. The dialog restores and
 * saves its choices in LDB.Cfg under keys built from the order type, so the next silent call sees
 * them.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class PrintOrderCfg
    {
        public string Action;
        public PrintTemplateType TemplateType = PrintTemplateType.LOCAL;
        public string PrinterName;
        public string TemplateId;
        public int Copies;
    }

    class CommonPrintSettingParams
    {
        public string Action = string.Empty;
        /// <summary>
        /// Starts at 1, and neither Get nor the dialog handlers change it, so every config built
        /// here carries 1 copy.
        /// </summary>
        public int Copies = 1;
        public string OrderType;
        public string PrinterName;
        public string TemplateId;
        public bool isScCodePrint = false;
    }

    [Window(View = "common/print_setting.html", Title = "打印设置", Style = Style.WS_DLGFRAME, Width = 600, Height = 300)]
    class CommonPrintSettingWindow : BaseWindow<CommonPrintSettingParams>
    {
        /// <summary>
        /// Config key for the saved template, built in OnLoad and reused by the template handlers;
        /// it stays empty until OnLoad runs.
        /// </summary>
        private string tempKey = string.Empty;

        public static PrintOrderCfg Get(Window win, string orderType, bool slient = true, bool isScCodePrint = false)
        {
            var param = new CommonPrintSettingParams
            {
                OrderType = orderType
            };
            param.isScCodePrint = isScCodePrint;
            // Keys are built from the order type: for "stockout" this reads "print_stockout_auto",
            // then "print_printer_stockout" and "print_temp_stockout".
            bool bAutoPrint = LDB.Cfg.Get("print_" + orderType + "_auto", false);
            //不需要提示框并且配置了自动打印
            if (slient && bAutoPrint)
            {
                //获取配置打印机和模板
                param.PrinterName = LDB.Cfg.Get("print_printer_" + orderType, string.Empty);
                param.TemplateId = LDB.Cfg.Get("print_temp_" + orderType, "0");
                // A missing printer or an invalid template falls through to the dialog even when
                // slient is true, so a stale setting asks the user instead of printing.
                if (!String.IsNullOrEmpty(param.PrinterName) && SalesPrintTemplateCache.IsValidTemplateId(param.TemplateId))
                {
                    param.Action = "print";
                    return ToPrintOrderCfg(param);
                }
            }

            // Any result other than IDOK, including closing the dialog, makes Get return null,
            // which callers treat as cancelled.
            if (win.DoModal("CommonPrintSettingWindow", param) != Window.IDOK)
            {
                return null;
            }

            return ToPrintOrderCfg(param);
        }

        private static PrintOrderCfg ToPrintOrderCfg(CommonPrintSettingParams args)
        {
            return new PrintOrderCfg()
            {
                Action = args.Action,
                TemplateType = PrintTemplateType.LOCAL,
                PrinterName = args.PrinterName,
                TemplateId = args.TemplateId,
                Copies = args.Copies
            };
        }

        protected override void OnLoad()
        {
            string strKey = "print_printer_" + args.OrderType;
            tempKey = "print_temp_" + args.OrderType;
            Element el = Q("#template_list");
            // The options are bound first so that restoring the saved template below can select an
            // existing entry.
            el.DbBindSelect("setting.PrintTemplate.getAvailableByType", args.OrderType);
            string val = (string)LDB.Cfg[tempKey];
            if (!string.IsNullOrEmpty(val))
            {
                el.SetValue(val, true);
            }

            val = (string)LDB.Cfg[strKey];
            if (!string.IsNullOrEmpty(val))
            {
                Q("#printer_list").SetValue(val, true);
            }

            bool bAutoPrint = LDB.Cfg.Get("print_" + args.OrderType + "_auto", false);
            Q("#print_auto").SetValue(bAutoPrint, true);

            // 打印差异单判断是否需要添加额外空白行
            if (args.isScCodePrint)
            {
                Q("#add_blank_page_when_print_sc_code_by_provider").SetStyleAttr("display", "block");

                bool bAddBlankPage = LDB.Cfg.Get("add_blank_page_when_print_sc_code_by_provider", false);
                Q("#add_blank_page_when_print_sc_code_by_provider").SetValue(bAddBlankPage, true);
            }
            else
            {
                Q("#add_blank_page_when_print_sc_code_by_provider").SetStyleAttr("display", "none");
            }
        }

        protected override void OnUnload()
        {
        }

        #region operate

        [SelectChanged("#printer_list")]
        private void OnPrinterChange(Element e)
        {
            // Each change is written to config at once, so the choice persists even when the
            // dialog is then cancelled.
            LDB.Cfg["print_printer_" + args.OrderType] = e.StringValue;
        }

        [SelectChanged("#template_list")]
        private void OnTemplateChange(Element e)
        {
            LDB.Cfg[tempKey] = e.StringValue;
        }

        [ButtonStateChanged("#print_auto")]
        private void OnPrintAutoChange(Element e)
        {
            LDB.Cfg["print_" + args.OrderType + "_auto"] = e.BoolValue;
        }

        [ButtonStateChanged("#add_blank_page_when_print_sc_code_by_provider")]
        private void OnAddBlankPageWhenPrintScCodeByProviderChange(Element e)
        {
            LDB.Cfg["add_blank_page_when_print_sc_code_by_provider"] = e.BoolValue;
        }

        [Click("#btn_print,#btn_preview")]
        private void OnContinue(Element e)
        {
            if (!Validate())
            {
                return;
            }

            // Button ids map to actions by dropping the 4-character prefix: "btn_preview" becomes
            // "preview", which matches the cases PrintHelper.Print switches on.
            args.Action = e.Attr("id").Substring(4); // 去掉 btn_
            args.PrinterName = Q("#printer_list").StringValue;
            args.TemplateId = Q("#template_list").StringValue;
            // Saved again here because the handlers only fire on change, so a preselected value
            // the user never touched is still stored.
            LDB.Cfg["print_printer_" + args.OrderType] = args.PrinterName;
            LDB.Cfg[tempKey] = args.TemplateId;
            EndDialog(Window.IDOK);
        }
        #endregion
    }
}
