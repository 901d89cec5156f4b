/*
 * Lets the user pick, preview and save the print template of one logistics record. OnLoad rejects
 * records whose ebill_api is 0 and maps ebill_api to a template type. It then fills the template
 * selector for that type, preselects the stored template and calls prepare to show its preview.
 * prepare runs again on every selection change and after update, and keeps templateId equal to the
 * last selection it could load, which is what save writes. The create and edit buttons ask the
 * server for a template site address and open it with ShellExec.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/new_setting_toys/logistics_print.html", Title = "设置打印模板", Style = Style.WS_OVERLAPPED, Width = 400, Height = 635, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class LogisticsPrintWindow : BaseWindow<IDictionary<string, object>>
    {

        /// <summary>
        /// Kept in fields so update can rebind the selector with the same arguments and reselect
        /// the template.
        /// </summary>
        PrintTemplateType templateType;
        int logisticsId;
        string templateId;

        public LogisticsPrintWindow()
        {

        }


        protected override void OnLoad()
        {
            // "prev" makes the window preview-only: selection and buttons are hidden and the image
            // fills the window.
            if((bool)args.GetValue("prev", false))
            {
                Q("#template_lines").SetStyleAttr("display", "none");
                Q(".model_box").SetStyleAttr("display", "none");
                Q(".edit_model").SetStyleAttr("display", "none");
                Q(".content_btns").SetStyleAttr("display", "none");
                Q("#show_img").SetStyleAttr("width", "100%").SetStyleAttr("height", "100%");
            }
            Row logistic = DB.Row("setting.Logistics.get", (int)args.GetValue("logistics_id", 0));
            if ((int)logistic.GetValue("ebill_api", 0) == 0){
                throw new Htmlayout.AlertException("只可以选择陶京拼抖快五个平台的物流！");
            }
            // ebill_api values missing from the lookup fall back to CAINIAO.
            templateType = LogisticsPrintSetting.platformToPrintType.GetValue((int)logistic.GetValue("ebill_api", 0), PrintTemplateType.CAINIAO);
            logisticsId = (int)args.GetValue("logistics_id", 0);
            // 物流打印信息,需要的字段有 物流类型 快递类型 模板名称 模板id 预览地址
            IDictionary<string, object> templateInfo = DB.Row("setting.LogisticsSetting.getLogisticsInfo", logisticsId);
            Q("#name").SetText("模板平台：" + templateInfo.GetValue("platformName", ""));
            Q("#type").SetText("快递类型：" + templateInfo.GetValue("logisticsType", ""));
            templateId = (string)templateInfo.GetValue("templateId", "");
            // Options must be bound before SetValue, or the stored templateId would have no option
            // to select.
            Q("#template_lines > widget").DbBindSelect("setting.LogisticsSetting.getTemplates",(int)templateType,logisticsId);
            Q("#template_lines > widget").SetValue(templateId);   
            prepare();
            
        }
        void prepare()
        {
            Element el = Q("#template_lines > widget").SelectedOption();

            Q("#template_name").SetText("模板名称：" + el.GetText()).SetAttr("title",el.GetText());
            // An empty option value means no template, so the placeholder is shown instead of the
            // image and nothing is loaded.
            if (el.Attr("value").Equals(string.Empty))
            {
                Q(".show_empty").SetStyleAttr("display","block");
                Q("#show_img").SetStyleAttr("display", "none");
            }else{
                Q("#show_img").SetStyleAttr("display", "block");
                Q(".show_empty").SetStyleAttr("display", "none");
            }
            if (el.Attr("value").Equals(string.Empty)) return;
            Row template = DB.Row("setting.LogisticsSetting.getTemplate", el.Attr("value"));
            if (template == null) 
            {
                throw new AlertException("模板不存在");
            }
            // Updated only after the template row is found, so a failed lookup leaves the previous
            // id in place for save.
            templateId = el.Attr("value");
            // A detached div carries the template fields as data; showPreView reads only
            // perview_url from it.
            Element tr = new Element("div", null);
            tr.SetData("template_url", template["templateUrl"]);
            tr.SetData("custom_fields", template["customFields"]);
            tr.SetData("custom_area_url", template["customAreaUrl"]);
            tr.SetData("perview_url", template.GetValue("perviewUrl", string.Empty));
            
            showPreView(tr);

        }

        void showPreView(Element tr)
        {
            string perviewUrl = tr.GetData("perview_url", string.Empty);
            Q("#show_img").SetAttr("src",perviewUrl);
        }

        [Click("#close")]
        void close()
        {
            EndDialog(1);
        }


        [Click("#btn_save")]
        void save()
        {
            Element el = Q("#template_lines > widget").SelectedOption();
            if (el.Attr("value").Equals(string.Empty))
            {
                Alert("选择一个可用的的模板");
                return;
            }
            // 更新模板到物流
            DB.Call("setting.LogisticsSetting.saveTemplate", templateId, logisticsId);
            Alert("更新成功");
            args.Add("success", 1);
            EndDialog(1);
        }


        [Click("#down_load_assembly")]
        void downLoadAssembly()
        {
            string url = "https://static-resources.example/production/download/print-assistant.exe";
            Utils.ShellExec(url);
        }

        [Click("#update")]
        void update()
        {
            // A non-empty return is a message for the user. After the download the list is rebound
            // and the earlier templateId reselected.
            string msg = (string)DB.Call("setting.PrintTemplate.downloadIspPrintTemplatesForTm");
            if(msg.Length > 0)
            {
                Alert(msg);
            }
            Q("#template_lines > widget").DbBindSelect("setting.LogisticsSetting.getTemplates", (int)templateType, logisticsId);
            Q("#template_lines > widget").SetValue(templateId);
            prepare();
        }

        [SelectChanged("#template_lines")]
        void changeSelect()
        {
            prepare();
        }


        // 跳转到打印模板中心
        private void JumpToTemplateWeb(Dictionary<string, object> param)
        {
            IDictionary<string, object> result = (IDictionary<string, object>)DB.Call("setting.PrintTemplate.printTemplateSettingForTm", param);

            // The server answer either carries a "url" to open or a "message" to show instead.
            if (!result.ContainsKey("url"))
            {
                Alert((string)result["message"]);
                return;
            }

            string url = (string)result["url"];
            Utils.ShellExec(url);
        }

        [Click("#create_template")]
        void OnClickCreate()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // The create button sends type 1 with no template id, while the edit button sends type
            // 2 together with the selected id.
            param.Add("type", 1);
            JumpToTemplateWeb(param);
        }

        [Click("#edit_model_btn")]
        void OnClickEdit()
        {
            // Reads from the inner widget of "#template_lines", like the other handlers.
            string template_id = Q("#template_lines > widget").SelectedOption().Attr("value");
            if (template_id.Equals(string.Empty))
            {
                Alert("请选择模板");
                return;
            }
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("type", 2);
            param.Add("template_id", template_id);
            JumpToTemplateWeb(param);
        }
    }
}
