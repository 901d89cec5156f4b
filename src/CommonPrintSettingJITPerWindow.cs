/*
 * Edits the barcode print settings for per-item JIT stock-in and writes each choice to the local
 * config store as soon as it is made. On load it reads the stored print type, fills the template
 * drop-down for that type, then restores the saved printer and template. Template choices are
 * stored under a key suffixed with the current print type, so each type keeps its own template.
 * The print button only closes the dialog with result 1.
 */
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "common/print_setting_per.html", Title = "打印设置", Style = Style.WS_SYSMENU, Width = 600, Height = 300)]

    internal class CommonPrintSettingJITPerWindow : BaseWindow<CommonPrintSettingParams>
    {
        /// <summary>
        /// Print source: 0 lists formats from a running BarTender instance, and any other value
        /// lists barcode templates from the database.
        /// </summary>
        int goodsPrintType;
        WaveOut audio;
        bool openVoicePrompt;
        RowSet nativeTemplates;
        protected override void OnLoad()
        {
            audio = ControlUtils.LoadStdWave(this, "sf", false);
            goodsPrintType = LDB.Cfg.Get("jitper_stockin_goods_print_type", 0);
            Q("#goods_print_list").SetValue(goodsPrintType, true);
            // The list is rebuilt before the template value is restored, so the saved option
            // exists. Passing false suppresses the connection alert during load.
            ReloadPrintTemplate(false);
            Q("#printer_list").SetValue(LDB.Cfg.Get("cfg_jitper_stockin_barcode_printer", "0"), true);
            Q("#template_list").SetValue(LDB.Cfg.Get("cfg_jitper_stockin_barcode_template_" + goodsPrintType, "0"), true);
        }
        [SelectChanged("#goods_print_list")]
        void OnPrintTypeChange()
        {
            goodsPrintType = Q("#goods_print_list").IntegerValue;
            LDB.Cfg["jitper_stockin_goods_print_type"] = goodsPrintType;
            ReloadPrintTemplate();
        }

        private void ReloadPrintTemplate(bool alert = true)
        {
            Element el = Q("#template_list");
            Element popup = el.Q("popup");
            popup.Clear(true);
            // The 0 option always comes first, so a failed or empty source still leaves a valid
            // choice.
            popup.Append(new Element("option", "无").SetAttr("value", 0), true);
            if (goodsPrintType == 0)
            {
                dynamic app = DynamicScriptObject.GetObject("BarTender.Application");
                if (app == null)
                {
                    el.SetValue(0, true);
                    if (alert) { ShowErrMsg("无法连接到BarTender！",false); }
                    return;
                }
                dynamic formats = app.Formats;
                var count = formats.Count;
                // Formats are indexed from 1, and that index becomes the stored template value;
                // for example, the third format is saved as 3.
                for (int i = 1; i <= count; i++)
                {
                    dynamic format = formats.GetFormat(i);
                    string name = format.Title;
                    popup.Append(new Element("option", name).SetAttr("value", i), true);
                }
                if (popup.ChildrenCount != 0) { el.SetValue(1, true); }
            }
            else
            {
                var goodsTpl = GetNativeTemplates();
                foreach (var tpl in goodsTpl)
                {
                    popup.Append(new Element("option", tpl["title"]).SetAttr("value", tpl["rec_id"]), true);
                }
            }
            // The saved choice for this type overrides the selection above. With no stored key, 0
            // selects the empty option.
            el.SetValue(LDB.Cfg.Get("cfg_jitper_stockin_barcode_template_" + goodsPrintType, 0), true);
        }
        private RowSet GetNativeTemplates()
        {
            // The templates are loaded on first use and reused on later type switches.
            return nativeTemplates ?? (nativeTemplates = DB.Rows("setting.PrintTemplate.getAvailableByType", "barcode"));
        }
        void ShowErrMsg(string messge, bool status,bool alertStatus=true)
        {
            // When audio is loaded and voice prompts are on, success plays s and returns without
            // an alert. Failure plays f and still falls through to the alert.
            if (audio != null && openVoicePrompt)
            {
                if (status == false)
                {
                    audio.Play("f");
                }
                else if (status == true)
                {
                    audio.Play("s");
                    return;
                }
            }
            if (alertStatus)
            {
                Alert(messge, false, "旺店通ERP旗舰版");
            }
        }

        [SelectChanged("#printer_list")]
        void OnPrinterChange(Element e)
        {
            LDB.Cfg["cfg_jitper_stockin_barcode_printer"] = e.Value;
        }

        [SelectChanged("#template_list")]
        void OnTemplateChange(Element e)
        {
            LDB.Cfg["cfg_jitper_stockin_barcode_template_" + goodsPrintType] = e.Value;
        }

        [Click("#btn_print")]
        void ClickSaveBtn()
        {
            EndDialog(1);
        }
    }
}
