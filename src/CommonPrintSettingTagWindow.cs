/*
 * Builds one settings row in a print-setup dialog and keeps it in sync with the local config
 * store. OnLoad copies a template row into the list and stores the order type in a field. It then
 * reads the print type, template id and printer from config keys that end in that type, and fills
 * the template dropdown. The dropdown is filled from BarTender formats when the print type is 0
 * and from database print templates otherwise. Each selection handler writes its value back under
 * the same keys, so OnLoad must run before them.
 */
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
using LorreZo;

namespace LorreZo.Control {
    [Htmlayout.Window(View = "common/print_setting_tag.html", Title="打印设置", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_CLIPCHILDREN, Width = 600, Height = 300)]
    class CommonPrintSettingTagWindow : BaseWindow<CommonPrintSettingParams> {

        protected override void OnLoad() {
            Element origin = Q("table.temp > tr");
            Element rows = Q("#tags_list");
            Element tr = origin.Clone().AppendTo(rows, true);
            // Stored in the field so that the change handlers build the same config keys. Until
            // OnLoad sets it, the field is empty and keys would lack the suffix.
            type = args.OrderType;

            int print_type = LDB.Cfg.Get("stock_barcode_print_type" + type).ToInteger();
            tr.Q(".print_type").SetValue(print_type, true);

            Element popup = tr.Q("widget.template > popup");
            // A print type of 0 lists BarTender formats. Any other value lists database templates.
            if (print_type == 0) {
                LoadBarTenderTemplate(popup);
            } else {
                LoadNativeTemplate(popup, args.OrderType);
            }
            // The key joins print type and order type. For example, print type 1 and type "tags"
            // give "cfg_goods_barcode_template_1tags", so each print type remembers its own
            // template.
            int tid = LDB.Cfg.Get("cfg_goods_barcode_template_" + print_type + type).ToInteger();
            tr.Q("widget.template").SetValue(tid, true);

            string print_mac = LDB.Cfg.Get("cfg_print_tags_printer" + type, "");
            tr.Q("widget.print_mac").SetValue(print_mac, true);
        }

        
        //打印类型修改
        [Htmlayout.SelectChanged(".print_type")]
        void OnPrintTypeChanged(Element e) {
            Element tr = e.P("tr", 0);
            int print_type = tr.Q("widget.print_type").IntegerValue;
            LDB.Cfg["stock_barcode_print_type" + type] = print_type;

            // Switching the print type rebuilds the options before restoring that type's saved
            // template id, so the id can match an existing option.
            Element popup = tr.Q("widget.template > popup");
            if (print_type == 0) {
                LoadBarTenderTemplate(popup);
            } else {
                LoadNativeTemplate(popup, type);
            }
            int tid = LDB.Cfg.Get("cfg_goods_barcode_template_" + print_type + type).ToInteger();
            tr.Q("widget.template").SetValue(tid, true);

        }

        void LoadBarTenderTemplate(Element popup) {
            popup.Clear(true);
            // The "无" option with value 0 always comes first, so a stored 0 means no template. It
            // is the only option when GetBarTender returns null.
            popup.Append(new Element("option", "无").SetAttr("value", 0, true), true);

            var bt = GetBarTender();
            if (bt == null) {
                return;
            }
            var formats = bt.Formats;
            var formats_count = formats.Count;
            // Formats are read by 1-based index and the index becomes the option value, so a saved
            // id depends on BarTender's format order.
            for (int i = 1; i <= formats_count; ++i) {
                var format = formats.GetFormat(i);
                string name = format.Title;
                var item = new Element("option", name);
                item.SetAttr("value", i, true);
                popup.Append(item, true);
            }
        }

        dynamic GetBarTender() { 
            return DynamicScriptObject.GetObject("BarTender.Application");
        }

        void LoadNativeTemplate(Element popup, string type) {
            popup.Clear(true);
            RowSet templates = GetNativeTemplates(type);
            popup.Append(new Element("option", "无").SetAttr("value", 0, true), true);
            foreach (Row r in templates) {
                string name = (string)r["title"];
                var item = new Element("option", name);
                item.SetAttr("value", r["rec_id"], true);
                popup.Append(item, true);
            }
        }

        private RowSet nativeTemplates = null;
        private string type = string.Empty;
        RowSet GetNativeTemplates(string type) { 
            // The result is cached for the window's lifetime after the first call. Any type other
            // than "barcode" queries "tags" templates.
            return nativeTemplates ?? (nativeTemplates = (type == "barcode" ? DB.Rows("setting.PrintTemplate.getAvailableByType", "barcode") : DB.Rows("setting.PrintTemplate.getAvailableByType", "tags")));
        }

        [Htmlayout.SelectChanged(".template")]
        void OnTemplateChanged(Element e) {
            Element tr = e.P("tr", 0);
            int print_type = tr.Q("widget.print_type").IntegerValue;
            int i_template = tr.Q("widget.template").IntegerValue;
            // Saved under the same print-type-specific key that OnLoad and OnPrintTypeChanged
            // read.
            LDB.Cfg["cfg_goods_barcode_template_" + print_type + type] = i_template;
        }

        [Htmlayout.SelectChanged(".print_mac")]
        void OnPrinterChanged(Element e) {
            Element tr = e.P("tr", 0);
            string print_mac = tr.Q("widget.print_mac").StringValue;
            // The printer choice is keyed only by order type, so it is shared across both print
            // types.
            LDB.Cfg["cfg_print_tags_printer"+type] = print_mac;
        }
    }
}
