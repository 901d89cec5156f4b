/*
 * Builds the print request JSON that would be sent for a set of stockout records and shows it in a
 * text box for copying. Pressing Enter in the search box or leaving it looks up the first entered
 * number to fill the logistics id, then rebuilds the template list. The build button queries all
 * entered numbers, gathers their print data, and runs either the helper-sequence branch or the
 * external-template branch to produce the JSON. The field no remembers the last searched text so
 * that a repeated lookup is skipped, and context, set in OnLoad, supplies the template cache the
 * build step needs.
 */
using LorreZo.Service;
using CommonUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using System.Text.RegularExpressions;
using Htmlayout;

namespace LorreZo.Control
{
	/// <summary>
	/// 云打印报文提取
	/// </summary>
	[Window(View = "stock/stock_sales/print_message_extraction.html",
		Title = "云打印报文提取",
		Style = Style.WS_SYSMENU,
		Width = 1024,
		Height = 768)]
	public class PrintMessageExtractionWindow : BaseWindow<object>
	{
		/// <summary>
		/// Shared batch-print context fetched by key in OnLoad; its LogisticsTemplateCache resolves
		/// the chosen template, so OnClickSearch relies on OnLoad having run first.
		/// </summary>
		BatchPrintUtils.BatchPrintContext context;
        /// <summary>
        /// Search text last handled by OnLostFocusSearchValue; ChangeSearchType clears it so that a
        /// new search type forces a fresh lookup.
        /// </summary>
        string no = string.Empty;
		

		public PrintMessageExtractionWindow() { }

        protected override void OnLoad()
        {
            context = BatchPrintUtils.BatchPrintContext.getRef("stockout_print");
        }

        [Click("#btn_build")]
		private void OnClickSearch()
		{
			// An empty box stops here before any query; a box holding only delimiters passes this
			// check but yields no rows, so it stops at the count check below.
			string searchNos = Q("#search_value").StringValue;
			if (string.IsNullOrEmpty(searchNos))
            {
                return;
            }
            int searchType = Q("#search_type").IntegerValue;
			
			List<IDictionary<string, object>> stockOutInfos = getStockoutInfos();
			if (stockOutInfos.Count == 0) return;
			
			List<int> ids = new List<int>();
			List<int> printIds = new List<int>();
			foreach(var info in stockOutInfos)
			{
				ids.Add((int)info["stockout_id"]);
				printIds.Add((int)info["stockout_id"]);
                
			}
            int printMode = Q("#mode_type").IntegerValue;
            int logisticsId = Q("#logistics_id").IntegerValue;
			// logistics_id is filled only by the lookup of the first number, so 0 means that
			// lookup found no row or the row had no logistics id.
			if(logisticsId == 0)
			{
				Alert("无效的物流公司，请检查搜索单号");
				return;
			}
			int orderType = Q("#order_type").IntegerValue;
			int printType = Q("#print_type").IntegerValue;
			string templatePrinterName = Q("#printer_list").StringValue;
			if(string.IsNullOrEmpty(templatePrinterName))
			{
				Alert("请选择打印机");
				return;
			}
			string templateName = Q("#template_id").StringValue;
			if(logisticsId == 0)
			{
				Alert("无效的物流公司，请检查搜索单号");
				return;
			}
			bool openNorvito = Q("#open_norvito").BoolValue;

			BatchPrintUtils.PrintDataFetchAdapter rpdfa = null;
            List<PrintData> externalPrintData = new List<PrintData>();

            int ownerId = printIds[0];
			// The zone id is read from the shared config under a key built from the first stockout
			// id; when it is 0, the value is taken from the local config, copied into the shared
			// config and reset to 0 locally, so later builds find it in DB.Cfg.
			int zoneId = DB.Cfg.Get("print_stockout_zone_id_"+ ownerId, 0);
			if(zoneId == 0)
			{
				// deprecated
				zoneId = LDB.Cfg.Get("print_stockout_zone_id_"+ ownerId, 0);
				//查询完成后删除对应key值
				DB.Cfg.Set("print_stockout_zone_id_"+ ownerId, zoneId);
				LDB.Cfg.Set("print_stockout_zone_id_"+ ownerId, 0);
			}
            
            string requestData = string.Empty;
            // 获取模板信息
            var template = context.LogisticsTemplateCache.Get((PrintTemplateType)printType, templateName, templatePrinterName);
			if(template == null)
			{
				Alert("未找到模板信息");
				return;
			}

            

			// Helper branch: one TemplatePrinter keyed by logisticsId describes the template,
			// print data for all ids is fetched in sequence mode, and the request is built with
			// the NORVITO_SEQUENCE builder.
			if (openNorvito)
			{
				rpdfa = new BatchPrintUtils.LogisticsPrintDataSequenceFetchAdapter();

				Dictionary<int, BatchPrintUtils.TemplatePrinter> externalPrintTmp = new Dictionary<int, BatchPrintUtils.TemplatePrinter>();
				Dictionary<int, PrintTemplate> erpPrintWindowTmp = new Dictionary<int, PrintTemplate>();

				// The helper path only accepts template types listed in
				// AllowUseNorviToPrinterType.
				if (!PrintSetting.AllowUseNorviToPrinterType.ContainsKey((PrintTemplateType)printType))
				{
					Alert("含有打印助手不支持的平台类型。");
					return;
				}
				var tp = new BatchPrintUtils.TemplatePrinter
				{
					TemplateType = (PrintTemplateType)printType,
					TemplateId = templateName,
					PrinterName = templatePrinterName,
					Action = "print",
				};
				// For type 0, only Tag and doc are copied into a new PrintTemplate for the fetch
				// step; the full template is kept in erpPrintWindowTmp and written back onto the
				// entry afterward.
				if (printType == 0)
				{
                    // 读取模板信息
                    var erpTemplate = (PrintTemplate)template;
                    tp.erpTemplate = new PrintTemplate
                    {
                        Tag = erpTemplate.Tag,
                        doc = erpTemplate.doc
                    };
                    erpPrintWindowTmp.Add(logisticsId, erpTemplate);
				}
				else
				{
					tp.externalTemplate = (ExternalTemplate)template;
				}
				externalPrintTmp.Add(logisticsId, tp);

				var reqPrintDatas = new BatchPrintUtils.LogisticsPrintDataSequenceFetchAdapter().GetExternalPrintDataMini(printIds, externalPrintTmp, zoneId, printMode);
                externalPrintData = reqPrintDatas;
                // For a non-zero type erpPrintWindowTmp is empty, so this sets erpTemplate to
                // null; for type 0 it swaps the trimmed copy for the full template before
                // ExternalPrintInfo is built.
                externalPrintTmp[logisticsId].erpTemplate = erpPrintWindowTmp.GetValue(logisticsId, null);

				PrintTemplateType printTemplateType = PrintTemplateType.NORVITO_SEQUENCE;
				// The task id is built from the first fetched record, so this step needs at least
				// one.
				string taskId = BatchPrintUtils.BuildExternalTaskId(reqPrintDatas[0]);
                ExternalPrintInfo externalPrintInfo = new ExternalPrintInfo.Builder(taskId, reqPrintDatas, externalPrintTmp).Build();
                ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(PrintTemplateType.NORVITO_SEQUENCE, externalPrintInfo);
                requestData = requestBuilder.GetRequestJson();
            }
            else
            {
                // Without the helper option, a type 0 template is rejected before any data is
                // fetched; the rest of this branch casts the template to ExternalTemplate.
                if(printType == 0)
                {
                    Alert("非慧策打印助手无法查看本地打印报文!");
                    return;
                }

                rpdfa = new BatchPrintUtils.StockoutPrintDataFetchAdapter();
                // The field mask derived from the template selects what GetPrintData loads into
                // externalPrintData; a non-null return is an error message and ends the build.
                var selectedFields = SalesPrintTemplateCache.GetFieldsMask(template);

                string errMsg = rpdfa.GetPrintData(selectedFields, printIds, orderType, externalPrintData, printMode, template, zoneId);

                if (errMsg != null)
                {
                    Alert(errMsg);
                    return;
                }

                string taskId = BatchPrintUtils.BuildExternalTaskId(externalPrintData[0]);
                ExternalTemplate externalTemplate = (ExternalTemplate)template;
                PrintTemplateType templateType = externalTemplate.TemplateType;
                // The builder gets the printer name and the full list, with start count 0 and
                // print size equal to its count, so the request covers every fetched record.
                ExternalPrintInfo externalPrintInfo = 
                    new ExternalPrintInfo.Builder(taskId, templatePrinterName, externalPrintData, externalTemplate)
                    .SetStartCount(0)
                    .SetPrintSize(externalPrintData.Count)
                    .Build();
                // The builder is chosen by the template's own type, not by the print_type
                // selector.
                ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(templateType, externalPrintInfo);
                requestData = requestBuilder.GetRequestJson();
            }
            Q("#request_data").SetValue(requestData);
            
            
		}


        /// <summary>
        /// Returns NORVITO when the helper setting is on and the template's type is listed in
        /// AllowUseNorviToPrinterType; otherwise it returns the template's own type.
        /// </summary>
        private static PrintTemplateType GetPrintType(ExternalTemplate externalTemplate)
        {
            PrintTemplateType printType = externalTemplate.TemplateType;
            if (PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false) && PrintSetting.AllowUseNorviToPrinterType.ContainsKey(printType))
            {
                printType = PrintTemplateType.NORVITO;
            }
            return printType;
        }
		
        private List<IDictionary<string, object>> getStockoutInfos()
        {
            int searchType = Q("#search_type").IntegerValue;
            var noList = getSearchNos();
            var rtn = new List<IDictionary<string, object>>();
            if(noList.Count == 0) return rtn;

            // All numbers go to the database in one call along with the selected search type; each
            // row is expected as a map whose stockout_id the caller casts to int.
            var rec = (IList)DB.Call("wms.stockout.Sales.queryStockoutInfos", noList, searchType);
            if (rec.Count == 0) return rtn;
            foreach (var item in rec)
            {
                var map = (IDictionary<string, object>)item;
                rtn.Add(map);
            }
            return rtn;
        }

        List<string> getSearchNos()
        {
            var filterList = new List<string>();
            var userValues = Q("#search_value").StringValue;
            if(string.IsNullOrEmpty(userValues))
            {
				return filterList;
			}
            // Splits on runs of whitespace, the ASCII characters . , ! ? ; and the full-width
            // comma and semicolon; e.g. "A1, A2；A3" gives A1, A2, A3, and empty pieces from
            // leading or trailing delimiters are dropped.
            var reDelimeter = @"[\s.,!?;，；]+";
            var splits = Regex.Split(userValues, reDelimeter);
            splits.ForEach(m => {
                if (!string.IsNullOrWhiteSpace(m))
                    filterList.Add(m);
            });
            return filterList;
        }
		
		[LostFocus("#search_value")]
		void OnLostFocusSearchValue()
		{
			// Skips the lookup when the box text equals the last handled text, so pressing Enter
			// and then leaving the box queries only once.
			if(no != string.Empty && no.Equals(Q("#search_value").StringValue)) return;
			no = Q("#search_value").StringValue;
			// The logistics id is reset before the lookup, so any early return leaves 0 and a
			// template list holding only the placeholder.
			Q("#logistics_id").SetValue(0);
            int searchType = Q("#search_type").IntegerValue;
            var noList = getSearchNos();
            if(noList.Count == 0)
            {
                ChangedLogisticsId();
                return;
            }
            List<string> takeFirst = new List<string>();
            // Only the first number is looked up; its logistics id drives the template list and
            // the build for all entered numbers.
            takeFirst.Add(noList[0]);
            var rec = (IList)DB.Call("wms.stockout.Sales.queryStockoutInfos", takeFirst, searchType);
            if (rec.Count == 0) 
			{
				ChangedLogisticsId();
				return;
			}

            var map = (IDictionary<string, object>)rec[0];
            if (!map.ContainsKey("logistics_id"))
            {
                ChangedLogisticsId();
                return;
            }
			Q("#logistics_id").SetValue(map["logistics_id"]);
			ChangedLogisticsId();
		}

        [KeyDown("#search_value")]
        bool OnKeyDown(Element e, KeyArguments evt)
        {
			uint keyCode = evt.KeyCode;
			switch (keyCode)
			{
				// Enter (key code 13) runs the same lookup as losing focus and returns true; every
				// other key returns false.
				case 13 : OnLostFocusSearchValue(); return true;
				default : return false; 
			}
        }
        [SelectChanged("#search_type")]
        private void ChangeSearchType()
        {
			no = string.Empty;
			Q("#search_value").SetValue(string.Empty,true);
			// Clearing the text and the request output, then running the lookup on an empty box,
			// resets logistics_id to 0 and the template list to its single placeholder.
			OnBtnClear();
            OnLostFocusSearchValue();
        }
        
        /// <summary>
        /// Rebuilds the template list for the current logistics id and print type; it always starts
        /// from the single 0 option, and selects it, so no template from an earlier list stays
        /// selected.
        /// </summary>
        [SelectChanged("#print_type")]
        private void ChangedLogisticsId()
		{
			int logisticsId = Q("#logistics_id").IntegerValue;
			Q("#template_id popup").Clear(true);
			Q("#template_id popup").Append(new Element("option", "无")
				.SetAttr("value", "0"), true);
			Q("#template_id").SetValue("0",true);
			if(logisticsId == 0)
			{
				return;
			}
            int printType = Q("#print_type").IntegerValue;
			IList rec = null;
            // LOCAL templates come from one query keyed by logistics id and are listed by title
            // and rec_id; other types are queried by type and logistics id and listed by
            // template_name and template_id.
            if (printType == ((int)PrintTemplateType.LOCAL).ToInteger())
            {
                rec = (IList)DB.Call("setting.PrintTemplate.getByLogistics", logisticsId);
                foreach (object o in rec)
                {
                    var map = (IDictionary<string, object>)o;
                    Q("#template_id popup").Append(new Element("option", (string)map["title"])
                        .SetAttr("value", map["rec_id"]), true);
                }
            }
            else
            {
                rec = (IList)DB.Call("setting.PrintTemplate.getIspByLogistics", printType, logisticsId);
                foreach (object o in rec)
                {
                    var map = (IDictionary<string, object>)o;
                    Q("#template_id popup").Append(new Element("option", (string)map["template_name"])
                        .SetAttr("value", map["template_id"]), true);
                }
            }
		}
        
        [Click("#btn_clear")]
        private void OnBtnClear()
		{
            Q("#request_data").SetValue(string.Empty, true);
		}
	
		[Click("#copy_btn")]
		private void OnBtnCopy()
		{
			var data = Q("#request_data").GetValue();
			if(data == null || string.IsNullOrEmpty(data.ToString()))
			{
				return;
			}
			// FenxiaoInviteWindow.SetText puts the request text on the clipboard, as the following
			// alert reports.
			FenxiaoInviteWindow.SetText(data.ToString());
			Alert("成功复制到粘贴板");
		}
    }
}
