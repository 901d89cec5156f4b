/*
 * Prints item tags from the rows of a list element. It either prints through a local print
 * template or sends a JSON request to an external print service chosen by print type. Both entry
 * points walk the rows from index 1 and, in automatic mode, skip rows already handled by the
 * warehouse side. They work out a copy count per row and return an error message string, or null
 * on success. The local path first flattens each row into a field dictionary.
 */
using Htmlayout;
using System;
using static CommonUtil.ExtensionMethods;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using LorreZo.Model;
using fastJSON;
using LorreZo.Service;

namespace LorreZo.Control {
    class StockTagsPrintParams {
        public List<SpecIdNumPair> specNumList = new List<SpecIdNumPair>();
    }

    public class TagPrintDto {
        public List<Element> elements;
        public string printer;
        public string requestId;
    }

    class TagsPrintUtils:BaseWindow<Object> {

        public static TagsPrintUtils utils = new TagsPrintUtils();
        /// <summary>
        /// Only print type 2 is mapped, so OnExternalPrint rejects every other key before it does
        /// anything else.
        /// </summary>
        public static Dictionary<int,PrintTemplateType> toPrintBuilder  = new Dictionary<int, PrintTemplateType>{
            { 2,PrintTemplateType.WXVIDEO }
        };

        /// <summary>
        /// The template is loaded once and reused for every row.
        /// </summary>
        public String OnLocalPrint(Element goodsList, bool autoPrint,bool inputPrintNum,String selectedPrinter,int selectedPrintTemplate,int inputPrintNumCount) {

            var PrintName = "吊牌";
            PrintTemplate p_tpl = PrintTemplate.Load(selectedPrintTemplate, selectedPrinter, false, false);

            int rowcnt = goodsList.ChildrenCount;
            // Row index 0 is never printed, because counting starts at the second child.
            int i = 1;
            while (i < rowcnt) {
                var tempChild = goodsList.Child(i);
                // In automatic mode, rows whose wms_process_mask has the bit 64 set are skipped;
                // any other mask value is still printed.
                if (autoPrint && (tempChild.GetData("wms_process_mask", 0) & 64) != 0) {
                    //是从WMS发送来的通知打印
                    ++i;
                    continue;
                }
                // Each row prints as many copies as its own num field by default. With
                // inputPrintNum set, the single typed count replaces it for every row, so rows
                // with num 3 and 5 and an input of 2 both print 2 copies.
                int printNum = tempChild.Field("num").IntegerValue;
                if (inputPrintNum) {
                    printNum = inputPrintNumCount;
                    // A zero count returns at once and ends the loop, and rows already printed in
                    // this call stay printed.
                    if (printNum == 0)
                        return "请输入大于0的打印数量";
                    // The typed count is saved to local config under tags_print_num each time a
                    // row uses it.
                    LDB.Cfg.Set("tags_print_num", printNum);
                }
                ++i;
                // dataList always holds the single dictionary built for this row, and SimplePrint
                // sends printNum copies of each PrintData converted from it.
                IList dataList = this.getPrintData(tempChild,selectedPrintTemplate);
                List<PrintData> pList = PrintHelper.ListMapToPrintData(dataList, null);

                foreach (var d in pList)
                    PrintTemplate.SimplePrint(p_tpl, PrintName, d, printNum, String.Empty);
            }

            return null;
        }

        /// <summary>
        /// Copies a fixed set of row fields as strings into one dictionary, keyed by the same field
        /// names, and wraps it in a list so that it fits PrintHelper.ListMapToPrintData.
        /// </summary>
        private IList getPrintData(Element tempChild,int templateId) {
            List<Dictionary<String, object>> dataList = new List<Dictionary<String, object>>();
            var data = new Dictionary<String, object>();
            data.Add("shop_name", tempChild.Field("shop_name").StringValue);
            data.Add("goods_name", tempChild.Field("goods_name").StringValue);
            data.Add("short_name", tempChild.Field("short_name").StringValue);
            data.Add("spec_name", tempChild.Field("spec_name").StringValue);
            data.Add("goods_no", tempChild.Field("goods_no").StringValue);
            data.Add("spec_code", tempChild.Field("spec_code").StringValue);
            data.Add("picklist_seq", tempChild.Field("picklist_seq").StringValue);
            data.Add("pick_no", tempChild.Field("pick_no").StringValue);
            data.Add("spec_no", tempChild.Field("spec_no").StringValue);
            data.Add("num", tempChild.Field("num").StringValue);
            data.Add("provider_name", tempChild.Field("provider_name").StringValue);
            data.Add("address", tempChild.Field("address").StringValue);
            data.Add("provider_no", tempChild.Field("provider_no").StringValue);
            data.Add("class_id", tempChild.Field("class_id").StringValue);
            data.Add("brand_id", tempChild.Field("brand_id").StringValue);
            data.Add("retail_price", tempChild.Field("retail_price").StringValue);
            data.Add("market_price", tempChild.Field("market_price").StringValue);
            data.Add("barcode", tempChild.Field("barcode").StringValue);
            data.Add("cat_string", tempChild.Field("cat_string").StringValue);
            data.Add("washing_label", tempChild.Field("washing_label").StringValue);
            data.Add("prop1", tempChild.Field("prop1").StringValue);
            data.Add("prop2", tempChild.Field("prop2").StringValue);
            data.Add("prop3", tempChild.Field("prop3").StringValue);
            data.Add("prop4", tempChild.Field("prop4").StringValue);
            data.Add("prop5", tempChild.Field("prop5").StringValue);
            data.Add("prop6", tempChild.Field("prop6").StringValue);
            data.Add("p1", tempChild.Field("p1").StringValue);
            data.Add("p2", tempChild.Field("p2").StringValue);
            data.Add("p3", tempChild.Field("p3").StringValue);
            data.Add("p4", tempChild.Field("p4").StringValue);
            data.Add("p5", tempChild.Field("p5").StringValue);
            data.Add("p6", tempChild.Field("p6").StringValue);
            data.Add("src_tid", tempChild.Field("src_tid").StringValue);
            data.Add("position_no", tempChild.Field("position_no").StringValue);

            var inspectData = tempChild.GetData("inspect_data", String.Empty);
            int fromMask = tempChild.GetData("from_mask",0);
            this.checkQIC(inspectData, fromMask,templateId);

            dataList.Add(data);
            return dataList;
        }

        private void checkQIC(string inspectData, int fromMask,int templateId) {
        }

        /// <summary>
        /// Walks the rows the same way as OnLocalPrint, but each eligible row becomes its own
        /// request. An unmapped printType or a zero template id returns a message before any row is
        /// touched.
        /// </summary>
        public String OnExternalPrint(Element goodsList,bool autoPrint,bool inputPrintNum,String selectedPrinter,int selectedPrintTemplate,int inputPrintNumCount,int printType) {
            if (!toPrintBuilder.ContainsKey(printType))
                return "暂不支持的打印方式";
            if(selectedPrintTemplate == 0)
                return "请选择打印模板";

            var templateType = toPrintBuilder[printType];
            // The builder and service are resolved once from the mapped template type and shared
            // by all rows.
            var builder = ExternalRequestBuilderFactory.GetExternalRequestBuilder(templateType, null);
            var service = ExternalPrintServiceFactory.GetPrintService(templateType);

            int rowcnt = goodsList.ChildrenCount;
            int i = 1;
            while (i < rowcnt) {
                var tempChild = goodsList.Child(i);
                if (autoPrint && (tempChild.GetData("wms_process_mask", 0) & 64) != 0) {
                    //是从WMS发送来的通知打印
                    ++i;
                    continue;
                }
                // num is read here as a decimal and converted to int.
                int printNum = tempChild.Field("num").DecimalValue.ToInteger();
                if (inputPrintNum) {
                    printNum = inputPrintNumCount;
                    if (printNum == 0)
                        return "请输入大于0的打印数量";
                    LDB.Cfg.Set("tags_print_num", printNum);
                }
                ++i;
                var tagPrint = new TagPrintDto();
                // Each DTO carries only this one row and the chosen printer.
                tagPrint.elements = new List<Element>(){tempChild};
                tagPrint.printer = selectedPrinter;
                // The N format gives 32 hex digits without hyphens, so each row's request has its
                // own id.
                tagPrint.requestId = Guid.NewGuid().ToString("N");

                Dictionary<String, object> requestData = builder.GetTagRequestData(tagPrint);
                // The builder's dictionary is serialized with fastJSON and handed to the service
                // as a string.
                service.ExecutePrint(JSON.ToJSON(requestData), false);
            }
            return null;
        }

    }
}
