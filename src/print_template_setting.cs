/*
 * Edits a print template's logistics binding and its simple goods detail fields. The caller passes
 * TemplateSettingParams. On load the logistics select is filled, by type when the type is positive
 * and from the full sales list otherwise. The goods field options are built from goodsFields, and
 * the stored comma list of field keys is turned into option indexes and the options are reordered
 * to match. Saving collects the checked options' keys in on-screen order and writes them, together
 * with the logistics ids and separators, under the template's rec_id.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using WebSocketSharp;

namespace LorreZo.Control
{
    /// <summary>
    /// Arguments for ExternalTemplateSettingWindows. Each goodsFields item is read as a dictionary
    /// with name and key entries, and simpleGoodsDetails is a comma list of those keys.
    /// </summary>
    class TemplateSettingParams
    {
        public int templateId;
        public int logisticsType;
        public string templateName;
        public string logisticsIds;
        public string simpleGoodsDetails;
        public string fieldSeparator;
        public string goodsSeparator;
        public IList<Object> goodsFields;
        public int goodsNumSeparator;
    }

    [WindowAttribute(View = "setting/print/print_template_setting.html",
        Title = "打印信息设置",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 400,
        Height = 350)]
    class ExternalTemplateSettingWindows : BaseWindow<TemplateSettingParams>
    {
        /// <summary>
        /// Maps each goods field key to its option index. LoadSimpleGoodsDetails fills it and
        /// SetSimpleGoodsDetailValue reads it, so LoadSimpleGoodsDetails must run first in OnLoad.
        /// </summary>
        private Dictionary<string, Object> fieldKeyDict = new Dictionary<string, object>();

        public ExternalTemplateSettingWindows() { }

        protected override void OnLoad()
        {
            Element panel = Q("#panel");
            string templateName = args.templateName;
            panel.Field("template_name").SetValue(templateName);
            Element logisticsIds = panel.Field("logistics_ids");
            int type = args.logisticsType;
            // A positive logisticsType limits the choices to that type; 0 or a negative value
            // lists all sales logistics.
            if (type > 0) {
                logisticsIds.DbBindSelect("setting.Logistics.salesListOfType", type);
            } else {
                logisticsIds.DbBindSelect("setting.Logistics.salesList");
            }
            string logisticsIdsValue = args.logisticsIds;
            logisticsIds.SetValue(logisticsIdsValue);
            // The options must exist before the stored value is applied, because that step looks
            // up indexes in fieldKeyDict and swaps options.
            LoadSimpleGoodsDetails();
            SetSimpleGoodsDetailValue(args.simpleGoodsDetails);
            panel.Field("field_separator").SetValue(args.fieldSeparator);
            panel.Field("goods_separator").SetValue(args.goodsSeparator);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            int templateId = args.templateId;
            Dictionary<String, object> param = Q("#panel").Fields(false, "goods_separator", "field_separator");
            string logisticsIds = Q("#panel").Field("logistics_ids").StringValue;


            List<String> fieldList = new List<String>();
            // Walks the checked options in their current order, so the saved key list follows the
            // order the user sees.
            ForEach(op =>
            {
                fieldList.Add(op.Attr("field"));
            }, " option[field]:checked");
            // For example, checked options with keys name and qty give "name,qty"; with none
            // checked the result is an empty string.
            string simpleGoodsDetails = String.Join(",", fieldList.ToArray());
            param["logistics_ids"] = logisticsIds;
            param["simple_goods_details"] = simpleGoodsDetails;
            param["rec_id"] = templateId;

            DB.Call("setting.PrintTemplate.setIspPrintTemplateLogistics", param);
            Alert("保存成功");
            EndDialog(1);
        }

        private void LoadSimpleGoodsDetails()
        {
            IList<Object> fieldList = args.goodsFields;
            Element optionBox = Q("[field='simple_goods_details'] > popup > widget");
            Element op = new Element("option");
            // Each option's value is its position i, and its field attribute holds the key. For
            // example, the third goodsFields item gets value 2.
            for (int i = 0; i < fieldList.Count; i++)
            {
                Element clone = op.Clone();
                IDictionary<String, Object> field = (IDictionary<String, Object>)fieldList[i];
                clone.SetText(field["name"]).SetAttr("value", i).SetAttr("field", field["key"]).AppendTo(optionBox);
                // Dictionary.Add throws on a repeated key, so the keys in goodsFields must be
                // unique.
                fieldKeyDict.Add(field["key"].ToString(), i);
            }
        }

        private void SetSimpleGoodsDetailValue(String details)
        {
            // Null or empty details clear the selection and leave the options in their original
            // order.
            if (details.IsNullOrEmpty()) {
                Q("[field='simple_goods_details']").SetValue(string.Empty);
                return;
            }
            List<String> detailList = new List<string>(details.Split(','));
            List<String> detailIndexList = new List<string>();
            // Each stored key is mapped to its option index, and that option is swapped into slot
            // i, so the stored fields lead in stored order. Every stored key must be one of the
            // goodsFields keys, since the lookup has no fallback. For example, with name at 0 and
            // qty at 1, details "qty,name" move qty's option to slot 0, leave name in slot 1, and
            // give the value "1,0".
            for (int i = 0, length = detailList.Count; i < length; i++)
            {
                String detailIndex = fieldKeyDict[detailList[i]].ToString();
                detailIndexList.Add(detailIndex);
                Element optionBox = Q("[field='simple_goods_details'] widget");
                optionBox.Q("option[value={0}]", detailIndex).Swap(optionBox.Child(i));
            }
            // The select value holds indexes, not keys; OnClickSave reads the keys back from the
            // field attributes.
            Q("[field='simple_goods_details']").SetValue(String.Join(",", detailIndexList));
        }
    }
}
