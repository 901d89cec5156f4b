/*
 * Edits the post-print settings. For each logistics company it holds a template type, template and
 * printer; it can also hold send-bill and picklist printer and template settings, whose config key
 * prefixes come in through the window parameters. Rows are cloned from a template row in batches
 * of 20, and a repeating timer finishes the list. Template lists are fetched once and cached per
 * window. OnClickSave writes everything to config, OnSaveAsTemplate and OnChooseTemplate save and
 * reapply the whole screen as a named JSON setting, and GetPrintOrderCfg reads the saved values
 * back when printing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// When logisticsIds is set it takes precedence over logisticsId. sendbill and picklist are
    /// config key prefixes; an empty value hides that section and skips saving it.
    /// </summary>
    class StockoutSalesPostPrintSettingParams
    {
        public int logisticsId;
        public List<int> logisticsIds;
        public string sendbill = string.Empty;
        public string picklist = string.Empty;
    }

    [Window(View = @"stock/stock_sales/stock_sales_post_setting.html", Title = "后置打印设置", Width = 700, Height = 500, Style = Style.WS_BORDER | Style.WS_DLGFRAME)]
    class StockoutSalesPostPrintSettingWindow : BaseWindow<StockoutSalesPostPrintSettingParams>
    {
        /// <summary>
        /// Shared by every instance because it is static. OnLoad resets it to 0 so that addTemplate
        /// starts a new timer for each window opened.
        /// </summary>
        protected static int timeId = 0;

        /// <summary>
        /// Cache keyed by template type, filled on first use by GetExternalTemplates.
        /// </summary>
        Dictionary<PrintTemplateType, RowSet> externalTemplates = new Dictionary<PrintTemplateType, RowSet>();

        RowSet nativeTemplates;

        /// <summary>
        /// 获取自建打印模板
        /// </summary>
        /// <returns></returns>
        private RowSet GetNativeTemplates()
        {
            // Queries once for args.logisticsId and reuses the same RowSet for every row; each row
            // then filters it by its own logistics id.
            return nativeTemplates ?? (nativeTemplates = DB.Rows("setting.PrintTemplate.getByLogistics", args.logisticsId));
        }

        /// <summary>
        /// 获取菜鸟-京东打印模板
        /// </summary>
        /// <param name="templateType"></param>
        /// <returns></returns>
        private RowSet GetExternalTemplates(PrintTemplateType templateType)
        {
            // A missing type is queried once and stored. The cached RowSet is iterated again for
            // every row of that type.
            RowSet records = externalTemplates.ContainsKey(templateType) ? externalTemplates[templateType] : null;
            if (records == null)
            {
                records = DB.Rows("setting.PrintTemplate.getIspPrintTemplates", templateType);
                externalTemplates.Add(templateType, records);
            }
            return records;
        }

        protected override void OnLoad()
        {
            RowSet logisticsList;
            if (args.logisticsIds != null)
            {
                logisticsList = DB.Rows("setting.Logistics.salesListByIds", args.logisticsIds);
            }
            else
            {
                logisticsList = DB.Rows("setting.Logistics.salesList", args.logisticsId);
            }
            timeId = 0;
            addTemplate(logisticsList);

            // The send-bill keys are "<sendbill>_printer" and "<sendbill>_template". The template
            // list is bound before the saved id is selected.
            if (!String.IsNullOrEmpty(args.sendbill))
            {
                string printer = LDB.Cfg.Get(args.sendbill + "_printer", string.Empty);
                if (!string.IsNullOrEmpty(printer))
                {
                    Q("#sendbill_printer").SetValue(printer);
                }
                Element eleTemplate = Q("#sendbill_template");
                eleTemplate.DbBindSelect("setting.PrintTemplate.getByType", "sendbill");
                int templateId = LDB.Cfg.Get(args.sendbill + "_template", 0);
                eleTemplate.SetValue(templateId);
                Q("#sendbill").SetStyleAttr("display", "block");
            }

            // Picklist keys add the "_picklist" suffix, so they stay apart from send-bill keys
            // even when both prefixes are the same.
            if (!String.IsNullOrEmpty(args.picklist))
            {
                string printer = LDB.Cfg.Get(args.picklist + "_printer_picklist", string.Empty);
                if (!string.IsNullOrEmpty(printer))
                {
                    Q("#picklist_printer").SetValue(printer);
                }
                Element eleTemplate = Q("#picklist_template");
                eleTemplate.DbBindSelect("setting.PrintTemplate.getAvailableByType", "picklist");
                int templateId = LDB.Cfg.Get(args.picklist + "_template_picklist", 0);
                eleTemplate.SetValue(templateId);
                Q("#picklist").SetStyleAttr("display", "block");
            }

            // 默认模板设置
            int templeSettingType = DB.Cfg.Get("templete_setting_before_print", 0);
            // These two settings are read from DB.Cfg, while the rest of the window uses LDB.Cfg.
            Q("[key='templete_setting_before_print']").SetValue(templeSettingType);

            // 物流打印设置是否启用
            int templeSettingLogisticType = DB.Cfg.Get("templete_setting_logistic_before_print", 0);
            Q("[key='templete_setting_logistic_before_print']").SetValue(templeSettingLogisticType);
        }

        /// <summary>
        /// Appends up to 20 rows per call and advances the shared RowSet cursor, so each timer tick
        /// continues where the previous call stopped. With 45 companies, 20 rows appear at once, 20
        /// after about one second and the last 5 on the next tick, which also clears the timer. The
        /// timer is also cleared when the list or the template row is missing.
        /// </summary>
        public void addTemplate(RowSet logisticsList)
        {
            Element eleList = Q("#logistics_list");
            Element tmpTr = Q("table.temp > tr");
            if (eleList == null || tmpTr == null)
            {
                Window.ClearTimer(timeId);
                return;
            }
            int n = 20;
            for (int i = 0; i < n; i++)
            {
                if (!logisticsList.Next())
                {
                    Window.ClearTimer(timeId);
                    break;
                }
                Row row = logisticsList.CurrentRow;
                int logisticsId = row["logistics_id"].ToInteger();
                // Each row is a clone of the template row. It carries the logistics id in rec_id,
                // which the save and template handlers read back with RecId.
                Element thisRow = tmpTr.Clone().AppendTo(eleList);
                thisRow.SetAttr("rec_id", logisticsId).Q(".logistics").SetValue(row["logistics_name"]);

                var eleTemplate = thisRow.Q("widget.template > popup");
                // The type key and the template key match those used by
                // StockSalesPrintSettingWindow, so both windows share the same saved choices; a
                // missing type gives 0.
                var templateType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                thisRow.Q("#print_type").SetValue((int)templateType);
                if (templateType == PrintTemplateType.LOCAL)
                {
                    LoadNativeTemplate(thisRow, eleTemplate, logisticsId);
                }
                else
                {
                    LoadExternalTemplate(thisRow, eleTemplate, logisticsId, templateType);
                }

                // 该物流商打印机设置
                string printerValue = LDB.Cfg.Get("print_printer_logistics_" + logisticsId, string.Empty);

                // The printer saved for the company is selected in the row's printer widget.
                thisRow.Q("widget.printers").SetValue(printerValue);
            }

            // 处理下一批，放入主线程延迟处理,避免界面卡
            if (timeId == 0)
            {
                timeId = Htmlayout.Window.SetInterval(() =>
                {
                     addTemplate(logisticsList);
                }, 1000);
            }
        }
        /*--自建打印模板(本地) 和 菜鸟、京东打印模板--*/

        /// <summary>
        /// 自建打印模板(本地)
        /// </summary>
        private void LoadNativeTemplate(Element tr, Element popup, int logisticsId)
        {
            RowSet templateList = GetNativeTemplates();
            popup.Append(new Element("option", "无").SetAttr("value", 0));
            foreach (Row template in templateList)
            {
                var logisticsIds = template["logistics_ids"].ToString();

                // Wrapping both sides in commas matches whole ids only. For id 2, "12,3" becomes
                // ",12,3," and contains no ",2,", while "2,5" becomes ",2,5," and matches.
                if (!string.IsNullOrEmpty(logisticsIds) && ("," + logisticsIds + ",").IndexOf("," + logisticsId + ",") >= 0)
                {
                    popup.Append(new Element("option", template["title"]).SetAttr("value", template["rec_id"]));
                }
            }
            var templateKey = BatchPrintUtils.GetNameFromType(PrintTemplateType.LOCAL, false) + "_";
            int templateId = LDB.Cfg.Get("print_temp_logistics_" + templateKey + logisticsId, 0);
            tr.Q("widget.template").SetValue(templateId);
        }

        /// <summary>
        /// 菜鸟、京东打印模板
        /// </summary>
        private void LoadExternalTemplate(Element tr, Element popup, int logisticsId, PrintTemplateType templateType)
        {
            RowSet templateList = GetExternalTemplates(templateType);
            foreach (Row template in templateList)
            {
                var logisticsIds = template["logistics_ids"].ToString();
                if (!string.IsNullOrEmpty(logisticsIds) && ("," + logisticsIds + ",").IndexOf("," + logisticsId + ",") >= 0)
                {
                    popup.Append(new Element("option", template["template_name"]).SetAttr("value", template["template_id"]));
                }
            }
            var templateKey = BatchPrintUtils.GetNameFromType(templateType, false) + "_";
            var templateId = LDB.Cfg.Get("print_temp_logistics_" + templateKey + logisticsId, "0");
            tr.Q("widget.template").SetValue(templateId);
        }

        /// <summary>
        /// Rebuilds only the row that holds the changed selector. It clears the options, adds 无,
        /// then refills the list for the new type and selects that type's saved template.
        /// </summary>
        [SelectChanged("#print_type")]
        private void OnPrintTypeChanged(Element el)
        {
            Element thisRow = el.P("tr");
            Element eleTemplate = thisRow.Q("widget.template > popup");
            eleTemplate.Clear(true);
            eleTemplate.Append(new Element("option").SetAttr("value", 0).SetText("无"));

            int logisticsId = thisRow.RecId();
            var templateType = (PrintTemplateType)el.IntegerValue;
            if (templateType != PrintTemplateType.LOCAL)
            {
                LoadExternalTemplate(thisRow, eleTemplate, logisticsId, templateType);
                return;
            }

            LoadNativeTemplate(thisRow, eleTemplate, logisticsId);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Printer and template must be both set or both empty. For example, a printer with
            // template 0 is refused before anything in this section is saved.
            if (!String.IsNullOrEmpty(args.sendbill))
            {
                Element eleSendbillPrinter = Q("#sendbill_printer");
                string sendbillPrinter = eleSendbillPrinter.StringValue;
                Element eleSendbillTemplate = Q("#sendbill_template");
                int sendbillTemplate = eleSendbillTemplate.IntegerValue;
                if (sendbillTemplate == 0 && !string.IsNullOrEmpty(sendbillPrinter))
                {
                    Alert("请选择发货单模板");
                    return;
                }
                if (sendbillTemplate != 0 && string.IsNullOrEmpty(sendbillPrinter))
                {
                    Alert("请选择发货单打印机");
                    return;
                }
                LDB.Cfg[args.sendbill + "_printer"] = sendbillPrinter;
                LDB.Cfg[args.sendbill + "_template"] = sendbillTemplate;
            }

            if (!String.IsNullOrEmpty(args.picklist))
            {
                Element elePicklistPrinter = Q("#picklist_printer");
                string picklistPrinter = elePicklistPrinter.StringValue;
                Element elePicklistTemplate = Q("#picklist_template");
                int picklistTemplate = elePicklistTemplate.IntegerValue;
                if (picklistTemplate == 0 && !string.IsNullOrEmpty(picklistPrinter))
                {
                    Alert("请选择分拣单模板");
                    return;
                }
                if (picklistTemplate != 0 && string.IsNullOrEmpty(picklistPrinter))
                {
                    Alert("请选择分拣单打印机");
                    return;
                }
                LDB.Cfg[args.picklist + "_printer_picklist"] = picklistPrinter;
                LDB.Cfg[args.picklist + "_template_picklist"] = picklistTemplate;
            }

            // 物流打印设置
            ForEach(element =>
            {
                // Runs once for each company row; the header and filter rows are excluded by the
                // selector.
                int logisticsId = element.RecId();
                PrintTemplateType templateType = (PrintTemplateType)element.Q("#print_type").IntegerValue;
                LDB.Cfg["print_service_logistics_" + logisticsId] = (int)templateType;

                var templateId = element.Q("widget.template").StringValue;
                // The template is saved under the key for its type, so switching type keeps the
                // template saved for each type separately.
                LDB.Cfg["print_temp_logistics_" + BatchPrintUtils.GetNameFromType(templateType, false) + "_" + logisticsId] = templateId;

                // An empty printer is not written, so the previously saved printer for that
                // company stays in place.
                string printerName = element.Q("widget.printers").StringValue;
                if (printerName != string.Empty)
                    LDB.Cfg["print_printer_logistics_" + logisticsId] = printerName;
            }, "#logistics_list > tr:not(.header):not(.lv_filter)");

            // 默认模板设置
            int templeSettingType = Q("[key='templete_setting_before_print']").GetValue().ToInteger();
            // The two general options are written to DB.Cfg, the store OnLoad read them from.
            DB.Cfg.Set("templete_setting_before_print", templeSettingType);

            // 物流打印设置
            int templeSettingLogisticType = Q("[key='templete_setting_logistic_before_print']").GetValue().ToInteger();
            DB.Cfg.Set("templete_setting_logistic_before_print", templeSettingLogisticType);

            EndDialog(1);
        }

        /// <summary>
        /// The stored settings are grouped by the picklist prefix followed by the sendbill prefix,
        /// the same key that OnSaveAsTemplate saves under.
        /// </summary>
        [Click("#choose_template")]
        void OnChooseTemplate()
        {
            PrintSettingTemplateParams templateArgs = new PrintSettingTemplateParams();
            templateArgs.templateKey = args.picklist + args.sendbill;

            if (DoModal<PrintSettingTemplate, PrintSettingTemplateParams>(initParams: templateArgs) != IDOK)
            {
                return;
            }

            // options holds the JSON that OnSaveAsTemplate wrote; each top-level value is applied
            // only when its key is present.
            IDictionary<string, object> option = (IDictionary<string, object>)JSON.Decode(templateArgs.options);

            /**
             * 发货单模板
             * */
            object sendbillPrinter;
            if (option.TryGetValue("sendbill_printer", out sendbillPrinter))
            {
                Q("#sendbill_printer").SetValue(sendbillPrinter);
            }

            object sendbillTemplate;
            if (option.TryGetValue("sendbill_template", out sendbillTemplate))
            {
                Q("#sendbill_template").SetValue(sendbillTemplate);
            }

            /**
             * 分拣单模板
             * */
            object picklistPrinter;
            if (option.TryGetValue("picklist_printer", out picklistPrinter))
            {
                Q("#picklist_printer").SetValue(picklistPrinter);
            }

            object picklistTemplate;
            if (option.TryGetValue("picklist_template", out picklistTemplate))
            {
                Q("#picklist_template").SetValue(picklistTemplate);
            }

            /**
             * 物流公司模板
             * */
            var logistics = (IDictionary<string, object>)option["logistics_list"];
            ForEach((tr) =>
            {
                // Rows whose logistics id is missing from the saved setting are left unchanged.
                var recId = tr.RecId().ToString();
                if (!logistics.ContainsKey(recId))
                {
                    return;
                }
                // 格式设置
                var iof = (IDictionary<string, object>)logistics[recId];
                var eleTypes = tr.Q("#print_type").SetValue(iof["print_type"]);
                // The template list is rebuilt for the restored type before the template value is
                // set, so the saved template can match an option.
                OnPrintTypeChanged(eleTypes);

                tr.Q("widget.printers").SetValue(iof["printers"]);

                tr.Q("widget.template").SetValue(iof["template"]);
            }, "#logistics_list>tr:not(.header):not(.lv_filter)");

            Alert("应用成功");
        }

        [Click("#save_as_template")]
        void OnSaveAsTemplate()
        {
            // Saves the whole screen under a name the user enters, using the keys OnChooseTemplate
            // reads. The send-bill and picklist values are stored even when those sections are
            // hidden.
            TextInput input = new TextInput();
            input.Title = "设置模板名称";
            input.Trim = true;
            if (DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { input }) != IDOK)
            {
                return;
            }

            Dictionary<string, object> setting = new Dictionary<string, object>();
            // 发货单
            setting.Add("sendbill_printer", Q("#sendbill_printer").StringValue);
            setting.Add("sendbill_template", Q("#sendbill_template").IntegerValue);

            // 分拣单
            setting.Add("picklist_printer", Q("#picklist_printer").StringValue);
            setting.Add("picklist_template", Q("#picklist_template").IntegerValue);

            // 物流公司模板
            Dictionary<string, object> logisticsList = new Dictionary<string, object>();
            ForEach((tr) =>
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                // Keyed by the logistics id as a string, matching the lookup in OnChooseTemplate.
                string recId = tr.RecId().ToString();
                item.Add("template", tr.Q("widget.template").GetValue());
                item.Add("printers", tr.Q("widget.printers").GetValue());
                item.Add("print_type", tr.Q("#print_type").GetValue());
                logisticsList.Add(recId, item);
            }, "#logistics_list>tr:not(.header):not(.lv_filter)");

            setting.Add("logistics_list", logisticsList);

            DB.Call("setting.PrintTemplate.savePrintSettingTemplate", args.picklist + args.sendbill, input.Value, JSON.Stringify(setting));
            Alert("保存成功");
        }

        /// <summary>
        /// orderMask 1 reads the send-bill keys and 4 reads the picklist keys written by
        /// OnClickSave, both with a LOCAL type. Mask 2 asks printContext for the logistics printer
        /// and template and returns null when it gets none. Any other mask yields an empty printer
        /// and template. The action is always "preview" with one copy.
        /// </summary>
        public static PrintOrderCfg GetPrintOrderCfg(string key, Window owner, BatchPrintUtils.BatchPrintContext printContext, int logisticsId, int orderMask)
        {
            var action = "preview";
            string printerName = string.Empty;
            string templateId = string.Empty;
            PrintTemplateType templateType = PrintTemplateType.LOCAL;
            if (orderMask == 1)
            {
                templateType = PrintTemplateType.LOCAL;
                printerName = LDB.Cfg.Get(key + "_printer", string.Empty);
                templateId = LDB.Cfg.Get(key + "_template", string.Empty);
            }
            else if (orderMask == 4)
            {
                templateType = PrintTemplateType.LOCAL;
                printerName = LDB.Cfg.Get(key + "_printer_picklist", string.Empty);
                templateId = LDB.Cfg.Get(key + "_template_picklist", string.Empty);
            }
            else if (orderMask == 2)
            {
                var temp = printContext.GetLogisticsTemplatePrinter(owner, logisticsId, true);
                if (temp == null) return null;
                printerName = temp.PrinterName;
                templateId = temp.TemplateId;
                templateType = temp.TemplateType;
            }


            return new PrintOrderCfg()
            {
                Action = action,
                TemplateType = templateType,
                PrinterName = printerName,
                TemplateId = templateId,
                Copies = 1
            };
        }
    }

    /// <summary>
    /// templateKey is passed into the picker; options receives the chosen setting's JSON when the
    /// picker closes with OK.
    /// </summary>
    public class PrintSettingTemplateParams
    {
        public string templateKey;
        public string options;
    }

    /// <summary>
    /// Lists the saved print settings stored under args.templateKey and lets the user apply or
    /// delete one.
    /// </summary>
    [Window(View = @"stock/stock_sales/print_setting_template.html", Title = "选择打印配置模板", Width = 550, Height = 300)]
    public class PrintSettingTemplate : BaseWindow<PrintSettingTemplateParams>
    {
        protected override void OnLoad()
        {
            Q("#templates").DbBind("setting.PrintTemplate.getPrintSettingTemplates", args.templateKey);
        }

        /// <summary>
        /// Both the button and a double-click on a row copy that row's options data into args and
        /// close with OK.
        /// </summary>
        [Click("#confirm")]
        [DblClickTR("#templates")]
        void OnConfirm()
        {
            Element tr = Q("#templates").SelectedRow();
            if (tr == null)
            {
                Alert("请选择行");
                return;
            }
            args.options = tr.GetData("options", null);
            EndDialog(1);
        }

        /// <summary>
        /// Asks for confirmation, deletes the selected setting by its rec id, then rebinds the
        /// list.
        /// </summary>
        [Click("#delete")]
        [Command("#mnu_delete")]
        void onClickDelete()
        {
            Element tr = Q("#templates").SelectedRow();
            if (tr == null)
            {
                Alert("请选择行");
                return;
            }
            if (Confirm("确定删除所选模板？") == false) return;
            DB.Call("setting.PrintTemplate.delPrintSettingTemplate", tr.RecId());
            Q("#templates").DbRefresh();
            Alert("删除成功");
        }
    }
}
