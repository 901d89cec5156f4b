/*
 * Lets the user choose how goods labels print and which printers and templates to use, saving each
 * choice into LDB.Cfg as soon as a list changes. OnLoad reads the saved print type, fills both
 * template lists through ReloadPrintTemplate, then restores the saved printer and template
 * selections. The goods template list comes from the formats of a running BarTender application or
 * from database templates, and its saved choice is keyed by print type. The second template list
 * always comes from database templates.
 */
using System;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "common/print_setting_sc.html", Title = "打印设置", Width = 600, Height = 300, Style = Style.WS_OVERLAPPED)]
    class CommonPrintScSettingWindow : BaseWindow<CommonPrintSettingParams>
    {
        /// <summary>
        /// Prompt sounds loaded in OnLoad; ShowErrMsg plays them only when this is non-null.
        /// </summary>
        CommonUtil.WaveOut audio;

        public CommonPrintScSettingWindow()
        {

        }

        /// <summary>
        /// Current print type; it also forms the suffix of the config key for the goods template
        /// choice.
        /// </summary>
        int goodsPrintType;
        bool openVoicePrompt;
        /// <summary>
        /// Database rows cached on their first query, so later reloads in the same window reuse
        /// them.
        /// </summary>
        RowSet nativeTemplates;
        RowSet nativeScTemplates;

        protected override void OnLoad()
        {
            audio = ControlUtils.LoadStdWave(this, "sf", false);
            // Falls back to BarTender when no print type has been saved.
            goodsPrintType = LDB.Cfg.Get("sc_goods_print_list", (int)GoodsPrintType.BARTENDER);
            Q("#goods_print_list").SetValue(goodsPrintType, true);
            // No alert here, so opening the window while BarTender is unreachable stays silent.
            ReloadPrintTemplate(alert: false);
            Q("#printer_list").SetValue(LDB.Cfg.Get("sc_printer_list", String.Empty), true);
            // Reads the key for the loaded type; type 2, for example, reads sc_template_list_2.
            Q("#template_list").SetValue(LDB.Cfg.Get("sc_template_list_" + goodsPrintType, "0"), true);
            Q("#template_list_sc").SetValue(LDB.Cfg.Get("sc_template_list", "0"), true);
            Q("#printer_list_sc").SetValue(LDB.Cfg.Get("printer_list_sc", "0"), true);
        }

        [SelectChanged("#goods_print_list")]
        void OnPrintTypeChange()
        {
            // Saves the new type, then refills the goods list, which restores the template saved
            // under that type's key.
            goodsPrintType = Q("#goods_print_list").IntegerValue;
            LDB.Cfg["sc_goods_print_list"] = goodsPrintType;
            ReloadPrintTemplate();
        }
        [SelectChanged("#printer_list_sc")]
        void OnPrintTypeChange(Element e)
        {
            LDB.Cfg["printer_list_sc"] = e.Value;
        }
        void ReloadPrintTemplate(bool alert = true)
        {
            var printList = Q("#template_list");
            var listElem = printList.Q("popup");
            // Clearing drops the previous options before each list is rebuilt with a leading none
            // option of value 0.
            listElem.Clear(true);
            listElem.Append(new Element("option", "无").SetAttr("value", 0, true), true);

            var printList_sc = Q("#template_list_sc");
            var listElem_sc = printList_sc.Q("popup");
            listElem_sc.Clear(true);
            listElem_sc.Append(new Element("option", "无").SetAttr("value", 0, true), true);
            var scTemplates = GetScTemplates();
            foreach (var row in scTemplates)
            {
                listElem_sc.Append(new Element("option", row["title"]).SetAttr("value", row["rec_id"], true), true);
            }
            if (goodsPrintType == (int)GoodsPrintType.BARTENDER)
            {
                // Late-bound BarTender automation object. When it is null, the goods list is reset
                // to 0 and the method returns before the saved selections at the end are restored.
                dynamic bt = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
                if (bt == null)
                {
                    printList.SetValue(0, true);
                    if (alert)
                    {
                        ShowErrMsg("无法连接到BarTender！", false);
                    }
                    return;
                }

                dynamic formats = bt.Formats;

                dynamic tplCount = formats.Count;
                // BarTender formats are counted from 1, so each option value is a format index,
                // not a database id.
                for (int i = 1; i <= tplCount; ++i)
                {
                    string title = (string)formats.GetFormat(i).Title;
                    var option = new Element("option", title);
                    option.SetAttr("value", i, true);
                    listElem.Append(option, true);
                }

                int listCount = listElem.ChildrenCount;
                if (listCount != 0)
                {
                    // Preselects the first format; the saved value set at the end of the method
                    // replaces it.
                    printList.SetValue(1, true);
                }
            }
            else
            {
                var printerList = GetNativeTemplates();
                foreach (var row in printerList)
                {
                    listElem.Append(new Element("option", row["title"])
                        .SetAttr("value", row["rec_id"], true), true);
                }
            }

            // Restores the saved choices; 0 selects the none option when nothing was saved.
            printList.SetValue(LDB.Cfg.Get("sc_template_list_" + goodsPrintType, 0), true);
            printList_sc.SetValue(LDB.Cfg.Get("sc_template_list", 0), true);
        }

        RowSet GetNativeTemplates()
        {
            return nativeTemplates ??
                (nativeTemplates = DB.Rows("setting.PrintTemplate.getAvailableByType", "barcode"));
        }
        RowSet GetScTemplates()
        {
            return nativeScTemplates ??
                   (nativeScTemplates = DB.Rows("setting.PrintTemplate.getAvailableByType", "goods_sc_code"));
        }

        /// <summary>
        /// 提示处理结果
        /// </summary>
        /// <param name="messge">提示信息</param>
        /// <param name="status">状态，false：失败，true：成功</param>
        /// <param name="alertStatus">界面端是否有提示，true：有，false：否</param>
        void ShowErrMsg(string messge, bool status, bool alertStatus = true)
        {
            // With audio loaded and voice prompts on, failure plays f and still alerts, while
            // success plays s and returns without an alert. Otherwise the message shows whenever
            // alertStatus is true.
            bool success = true;
            if (audio != null)
            {
                if (openVoicePrompt)
                {
                    if (status == false) //失败
                    {
                        audio.Play("f");
                    }
                    else if (status == success) //成功
                    {
                        audio.Play("s");
                        return;
                    }
                }
            }

            if (alertStatus)
            {
                Alert(messge, false, "示例企业管理系统");
            }
        }

        [SelectChanged("#printer_list")]
        void OnPrinterChange(Element e)
        {
            LDB.Cfg["sc_printer_list"] = e.Value;
        }

        [SelectChanged("#template_list")]
        void OnTemplateChange(Element e)
        {
            // Keyed by the current print type, so each type keeps its own template choice.
            LDB.Cfg["sc_template_list_" + goodsPrintType] = e.Value;
        }
        [SelectChanged("#template_list_sc")]
        void OnScTemplateChange(Element e)
        {
            LDB.Cfg["sc_template_list"] = e.Value;
        }

        [Click("#btn_print")]
        void ClickSaveBtn()
        {
            // The change handlers have already saved every setting, so closing only returns 1.
            EndDialog(1);
        }
    }
}
