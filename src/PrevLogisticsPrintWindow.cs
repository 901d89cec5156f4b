/*
 * Shows the preview image of the print template stored for one logistics record, with no way to
 * change it. OnLoad rejects records whose ebill_api is 0 and reads the stored templateId. prepare
 * then loads that template and sets its preview address on the image.
 */
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/new_setting_toys/prev_logistics_print.html", Title = "预览打印模板", Style = Style.WS_OVERLAPPED, Width = 500, Height = 800, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class PrevLogisticsPrintWindow : BaseWindow<IDictionary<string, object>>
    {

        PrintTemplateType templateType;
        int logisticsId;
        string templateId;

        public PrevLogisticsPrintWindow()
        {

        }

        protected override void OnLoad()
        {
            Row logistic = DB.Row("setting.Logistics.get", (int)args.GetValue("logistics_id", 0));
            if ((int)logistic.GetValue("ebill_api", 0) == 0)
            {
                throw new Htmlayout.AlertException("只可以选择陶京拼抖快五个平台的物流！");
            }
            // Unlisted ebill_api values fall back to CAINIAO, as in LogisticsPrintWindow.
            templateType = LogisticsPrintSetting.platformToPrintType.GetValue((int)logistic.GetValue("ebill_api", 0), PrintTemplateType.CAINIAO);
            logisticsId = (int)args.GetValue("logistics_id", 0);
            IDictionary<string, object> templateInfo = DB.Row("setting.LogisticsSetting.getLogisticsInfo", logisticsId);
            templateId = (string)templateInfo.GetValue("templateId", "");
            prepare();
            
        }
        void prepare()
        {
            // With no selector here, the stored templateId is used as is, and a missing row ends
            // loading with an alert exception.
            Row template = DB.Row("setting.LogisticsSetting.getTemplate", templateId);
            if (template == null)
            {
                throw new AlertException("模板不存在");
            }
            // The div is never attached; it only carries the template fields, and showPreView
            // reads perview_url from it, which defaults to empty text.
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
            Q("#show_img").SetAttr("src", perviewUrl);
        }

    }
}
