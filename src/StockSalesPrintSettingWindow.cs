/*
 * Shows a print-settings dialog for one order type and turns the chosen printer, template,
 * template type and copy count into a PrintOrderCfg. The static Get first tries a silent path: it
 * reads the saved settings and returns them without showing the window. When silent printing is
 * not allowed, or the saved settings are incomplete, it opens the dialog modally instead. OnLoad
 * chooses the config keys for printer, template and copies, per logistics company for order type 2
 * and for SFPDF and per order type otherwise, and stores them in fields the change handlers later
 * write to. Picking a printer or template saves it at once; OnContinue validates the choices and
 * saves the rest.
 */
using System;
using System.Collections;
using Htmlayout;
using fastJSON;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = @"stock/stock_sales/stock_sales_print_setting.html", Title = "打印设置", Width = 600, Height = 300, Style = Style.WS_BORDER | Style.WS_DLGFRAME)]
    class StockSalesPrintSettingWindow : BaseWindow<StockSalesPrintSettingParams>
    {
        /// <summary>
        /// Config keys set in OnLoad, and tempKey again in OnPrintTypeChanged; the JDPDF branch of
        /// OnLoad leaves all three empty.
        /// </summary>
        private string tempKey = string.Empty;
        private string printerKey = string.Empty;
        private string copiesKey = string.Empty;

        /// <summary>
        /// slient asks for the silent path, which runs only when the saved "print_&lt;key&gt;_auto"
        /// flag is also true; auto forces the silent path regardless of that flag. Returns null
        /// when the dialog is cancelled.
        /// </summary>
        public static PrintOrderCfg Get(Window win, int orderType, int logisticsId, bool slient = true, bool hiddenBtn = false, bool auto = false)
        {
            var key = PrintConstants.GetOrderTypeString(orderType);
            var args = new StockSalesPrintSettingParams()
            {
                OrderType = orderType,
                HiddenBtn = hiddenBtn
            };
            var allowSlient = LDB.Cfg.Get("print_" + key + "_auto", false);
            if ((slient && allowSlient) || auto)
            {
                int iCopies = 1; // 默认打印1份
                // Order type 2 reads keys per logistics company. Its template key also contains
                // the template type name, so each type keeps its own saved template for the same
                // company.
                if (orderType == 2)
                {
                    args.TemplateType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                    args.PrinterName = LDB.Cfg.Get("print_printer_logistics_" + logisticsId, string.Empty);
                    args.TemplateId = LDB.Cfg.Get("print_temp_logistics_" + BatchPrintUtils.GetNameFromType(args.TemplateType, false) + "_" + logisticsId, "0");
                    // The saved copy count is used only when multi-copy printing is enabled;
                    // otherwise iCopies stays 1.
                    if (LorreZo.Model.Cache.GetCfg("stock_print_allow_multi_copies", false))
                    {
                        iCopies = LDB.Cfg.Get("print_copies_logistics_" + logisticsId, 1);
                    }
                }
                else
                {
                    args.PrinterName = LDB.Cfg.Get("print_printer_" + key, string.Empty);
                    args.TemplateId = LDB.Cfg.Get("print_temp_" + key, "0");
                    if (LorreZo.Model.Cache.GetCfg("stock_print_allow_multi_copies", false))
                    {
                        iCopies = LDB.Cfg.Get("print_copies_" + key, 1);
                    }
                }
                // Clamps the copy count to the range 1 to 10: a saved 0 becomes 1 and a saved 25
                // becomes 10.
                if (iCopies < 1)
                {
                    iCopies = 1;
                }
                else if (iCopies > 10)
                {
                    iCopies = 10;
                }
                args.Copies = iCopies;
                // A printer and a valid template are both needed to skip the dialog. Otherwise
                // control falls through to the modal dialog, with args already holding the values
                // loaded so far.
                if (string.IsNullOrEmpty(args.PrinterName) == false && SalesPrintTemplateCache.IsValidTemplateId(args.TemplateId))
                {
                    var cfg = ToPrintOrderCfg(args);
                    // The silent path always prints; on the dialog path, Action comes from the
                    // button that was pressed.
                    cfg.Action = "print";
                    return cfg;                        
                }
            }
            // OnLoad and the handlers build their per-logistics config keys from args.LogisticsId,
            // so it must be set before the dialog opens.
            args.LogisticsId = logisticsId;
            // The dialog's handlers fill args in place; any result other than IDOK counts as
            // cancelled.
            if (DoModal<StockSalesPrintSettingWindow, StockSalesPrintSettingParams>(win, null, args) != IDOK)
            {
                return null;
            }

            return ToPrintOrderCfg(args);            
        }

        private static PrintOrderCfg ToPrintOrderCfg(StockSalesPrintSettingParams args)
        {
            return new PrintOrderCfg()
            {
                Action = args.Action,
                TemplateType = args.TemplateType,
                PrinterName = args.PrinterName,
                TemplateId = args.TemplateId,
                Copies = args.Copies
            };
        }

        /// <summary>
        /// The branch chosen here decides which selectors are shown and which config keys tempKey,
        /// printerKey and copiesKey hold for the rest of the dialog.
        /// </summary>
        protected override void OnLoad()
        {
            string key = PrintConstants.GetOrderTypeString(args.OrderType);
            Q("#print_auto").SetValue(LDB.Cfg.Get("print_" + key + "_auto", 0));

            Q("#btn_preview").SetStyleAttr("display", "block");
            Q("#print_cloud_type").SetStyleAttr("display", "none");

            var elTemplates = Q("#template_list");
            // SFPDF shows the cloud type selector in place of print_type and hides auto-print and
            // preview. It uses the same per-logistics keys as order type 2.
            if (args.TemplateType == PrintTemplateType.SFPDF)
            {
                Q("#print_type").SetStyleAttr("display", "none");
                Q("#print_cloud_type").SetStyleAttr("display", "block");
                Q("#print_auto").SetStyleAttr("display", "none");
                Q("#btn_preview").SetStyleAttr("display", "none");
                // The SFPDF template key has the template type name in it, like the order type 2
                // key.
                tempKey = "print_temp_logistics_" + BatchPrintUtils.GetNameFromType(args.TemplateType, false) + "_" + args.LogisticsId;
                printerKey = "print_printer_logistics_" + args.LogisticsId;
                copiesKey = "print_copies_logistics_" + args.LogisticsId;
                LoadTemplates(elTemplates);
            }
            else if (args.TemplateType == PrintTemplateType.JDPDF)
            {
                Q("body").SetAttr("no_template", string.Empty);
                Q("body").SetAttr("no_isp", string.Empty);
                Q("#print_auto").SetStyleAttr("display", "none");
                Q("#btn_preview").SetStyleAttr("display", "none");
            }
            else if (args.OrderType == 2)
            {
                // For order type 2 the template type comes from saved config and replaces whatever
                // type the caller put in args.
                args.TemplateType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + args.LogisticsId, 0);
                tempKey = "print_temp_logistics_" + BatchPrintUtils.GetNameFromType(args.TemplateType, false) + "_" + args.LogisticsId;
                printerKey = "print_printer_logistics_" + args.LogisticsId;
                copiesKey = "print_copies_logistics_" + args.LogisticsId;
                Q("#print_type").SetValue((int)args.TemplateType);
                LoadTemplates(elTemplates);

                // The fill-logistics button appears only for order type 2, and only when the
                // caller did not ask to hide it.
                if (!args.HiddenBtn)
                    Q("#btn_fill_logistics").SetStyleAttr("display", "block");
            }
            else
            {
                Q("body").SetAttr("no_isp", string.Empty);
                // All other order types use local templates, listed by their order-type key.
                args.TemplateType = PrintTemplateType.LOCAL;
                tempKey = "print_temp_" + key;
                printerKey = "print_printer_" + key;
                copiesKey = "print_copies_" + key;
                elTemplates.DbBindSelect("setting.PrintTemplate.getAvailableByType", key);
                Q("#print_auto").SetStyleAttr("display", "none");
            }


            // Saved selections are restored only after the lists are bound, so the saved value can
            // match an existing option.
            string selectKey = (string)LDB.Cfg[tempKey];
            if (!string.IsNullOrEmpty(selectKey))
            {
                elTemplates.SetValue(selectKey);
            }

            selectKey = (string)LDB.Cfg[printerKey];
            if (!string.IsNullOrEmpty(selectKey))
            {
                Q("#printer_list").SetValue(selectKey);
            }

            // For logistics orders the title gets the company name, but only when the lookup
            // returns a logistics_name.
            if (args.OrderType == 2)
            {
                var dictLogi = (IDictionary)DB.Call("setting.Logistics.getLogistics", args.LogisticsId);
                if (dictLogi != null && dictLogi.Contains("logistics_name"))
                {
                    SetTitle("打印设置(" + dictLogi["logistics_name"] + ")");
                }
            }
        }

        /// <summary>
        /// Rebinds the template selector from the database. Local templates are listed by logistics
        /// id; external ones by template type and the absolute value of the logistics id.
        /// </summary>
        public void LoadTemplates(Element e)
        {
            if (args.TemplateType == PrintTemplateType.LOCAL)
            {
                e.DbBindSelect("setting.PrintTemplate.getByLogistics", args.LogisticsId);
            }
            else
            {
                e.DbBindSelect("setting.PrintTemplate.getIspByLogistics", (int)args.TemplateType, Math.Abs(args.LogisticsId));
            }
        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Both type selectors share this handler. For any order type other than 2 the choice is
        /// ignored and the type stays LOCAL. For type 2, tempKey switches to the new type's key,
        /// the list is rebound, and that type's saved template is reselected. printerKey is left as
        /// it is, because the printer is saved per logistics company, not per type.
        /// </summary>
        [SelectChanged("#print_type,#print_cloud_type")]
        void OnPrintTypeChanged(Element el)
        {
            if (args.OrderType != 2)
            {
                args.TemplateType = PrintTemplateType.LOCAL;
                return;
            }
            args.TemplateType = (PrintTemplateType)el.IntegerValue;
            tempKey = "print_temp_logistics_" + BatchPrintUtils.GetNameFromType(args.TemplateType, false) + "_" + args.LogisticsId;

            Element elTemplate = Q("#template_list");
            LoadTemplates(elTemplate);
            var templateId = (string)LDB.Cfg[tempKey];
            if (!string.IsNullOrEmpty(templateId))
            {
                elTemplate.SetValue(templateId);
            }
        }

        /// <summary>
        /// Saved as soon as the selection changes, so the choice persists even if the dialog is
        /// then cancelled.
        /// </summary>
        [SelectChanged("#printer_list")]
        void OnPrinterChange(Element e)
        {
            LDB.Cfg[printerKey] = e.Value;
        }

        [SelectChanged("#template_list")]
        void OnTemplateChange(Element e)
        {
            // tempKey already includes the current template type, so this writes the template
            // saved for that type only.
            LDB.Cfg[tempKey] = e.Value;
        }

        [ButtonStateChanged("#print_auto")]
        void OnPrintAutoChange(Element e)
        {
            string key = PrintConstants.GetOrderTypeString(args.OrderType);
            // Stores the auto-print flag as 1 or 0 under the same key that Get and OnLoad read.
            LDB.Cfg["print_" + key + "_auto"] = e.BoolValue ? 1 : 0;
        }

        /// <summary>
        /// All three buttons end the dialog the same way. Action is the button id without its
        /// "btn_" prefix: "print", "fill_logistics" or "preview".
        /// </summary>
        [Click("#btn_print,#btn_fill_logistics,#btn_preview")]
        void OnContinue(Element e)
        {
            if (!Validate(null, true)) return;

            args.Action = e.Attr("id").Substring(4);

            args.PrinterName = Q("#printer_list").StringValue;
            args.TemplateId = Q("#template_list").StringValue;
            if (string.IsNullOrEmpty(args.PrinterName))
            {
                Alert("请选择打印机");
                return;
            }

            // JDPDF ends the dialog here, so it skips the template check, the copy count and the
            // saving of settings.
            if (args.TemplateType == PrintTemplateType.JDPDF)
            {
                EndDialog(1);
                return;
            }

            if (SalesPrintTemplateCache.IsValidTemplateId(args.TemplateId) == false)
            {
                Alert("请选择打印模板");
                return;
            }
            // 多份打印
            int copies = 1;
            // The copy count is read from the page and saved only when multi-copy printing is
            // enabled; otherwise one copy is used.
            if (LorreZo.Model.Cache.GetCfg("stock_print_allow_multi_copies", false))
            {
                copies = Q("#copies").IntegerValue;
                LDB.Cfg[copiesKey] = copies;
            }
            args.Copies = copies;

            // Saves the type, printer and template so that the next silent Get finds a complete
            // setting.
            LDB.Cfg["print_service_logistics_" + args.LogisticsId] = (int)args.TemplateType;
            LDB.Cfg[printerKey] = args.PrinterName;
            LDB.Cfg[tempKey] = args.TemplateId;
            EndDialog(1);
        }
    }
}
