/*
 * Prints box-code labels for print tasks handed to this service. `LoadService` adds one table row
 * per installed printer, with a template select whose default comes from saved JSON config.
 * `StartService` keeps rows that have a template, warms the template cache and saves the choices.
 * It then registers the printer names and builds `printerMap`. `Print` finds the task's printer in
 * that map, prints the pack numbers through `printGoodsPack` and writes the outcome into that
 * printer's row. `printerMap` is only set by `StartService`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
	[Window(View = "stock/print_service/pack_box_print.html", Title = "箱码打印", Width = 960, Height = 640,
		Style = Style.WS_DLGFRAME)
    ]
	class StockPackPrintServiceWindow : StockPrintServiceWindow {
		//打印机对应的模板缓存
		PrintTemplateCache templateCache = new PrintTemplateCache();
		/// <summary>
		/// Loaded from config on the first print and kept for later prints; clearing the template
		/// cache does not reset it.
		/// </summary>
		string barcodeSplitCode = null;

		/// <summary>
		/// Maps printer name to its template and table row; each StartService call replaces the
		/// whole map.
		/// </summary>
		Dictionary<string, PrinterContext> printerMap;
		/** 打印机正在处理的任务对象 */
		class PrinterContext {
			public int TemplateId;
			public Element TableTr;
		};

		/// <summary>
		/// Passed as the table data for every page, so each page prints only the fields of its own
		/// print data.
		/// </summary>
		IDictionary<string, IList<IDictionary<string, object>>> EMPTY_TABLE = new Dictionary<string, IList<IDictionary<string, object>>>();
		public StockPackPrintServiceWindow() {
		}

		protected override void LoadService() {
			// Sets the service type and name the base class uses when it registers printers.
			currentServiceType = 3;
			currentServiceName = "箱码";
			List<string> printerNameList = null;
			try {
				printerNameList = Printer.GetPrintList();
			} catch {
				Alert("获取打印机列表失败");
				printerNameList = new List<string>();
			}
			Element printerList = Q("#printer_list");
			Element templateTr = Q(".temp > tr");
			string json = (string)LDB.Cfg["stockin_pack_print_service_config"];
			List<object> printerTemplateList = null;
			try {
				printerTemplateList = (List<object>)JSON.Decode(json);
			} catch (Exception) {}
			foreach (string printerName in printerNameList) {
				var tr = templateTr.Clone();
				tr.Field("printer").SetText(printerName);
				printerList.Append(tr);
				Element templateIdElem = tr.Field("template_id");
				templateIdElem.DbBindSelect("setting.PrintTemplate.getAvailableByType", "stockin_pack");
				if (printerTemplateList == null)
					continue;
				//设置默认的模板
				foreach (IDictionary<string, object> row in printerTemplateList) {
					// The first saved entry whose name matches this printer sets its default
					// template.
					if ((string)row["name"] == printerName) {
						templateIdElem.SetValue(row["template_id"]);
						break;
					}
				}
			}
		}

		[Click("#btn_clear_cache")]
		void OnClickClearCache() {
			// Empties the template cache so templates are fetched again on the next StartService
			// or Print.
			templateCache.Clear();
		}

		protected override bool StartService() {
			List<String> printerNameList = new List<String>();
			List<Dictionary<string, object>> printerTemplateList = new List<Dictionary<string, object>>();
			Dictionary<string, PrinterContext> printerMap = new Dictionary<string, PrinterContext>();
			Element printerListTable = Q("#printer_list");
			foreach (var tr in printerListTable.Rows()) {
				int templateId = tr.Field("template_id").IntegerValue;
				// Template 0 means none is chosen; the row is marked disabled and that printer is
				// not registered.
				if (templateId == 0) {
					tr.SetAttr("status", "disabled");
					continue;
				}
				tr.RemoveAttr("status");
				string printerName = tr.Field("printer").Text;
				//初始化打印机模板
				templateCache.Get(templateId, printerName);
				var printerTemplate = new Dictionary<string, object>();
				printerTemplate["name"] = printerName;
				printerTemplate["template_id"] = templateId;
				printerTemplateList.Add(printerTemplate);
				printerNameList.Add(printerName);
				var printerContext = new PrinterContext();
				printerContext.TemplateId = templateId;
				printerContext.TableTr = tr;
				printerMap[printerName] = printerContext;
			}
			if (printerNameList.Count == 0) {
				Alert("请设置打印模板");
				return false;
			}
			// The saved config is what LoadService uses for defaults next time.
			LDB.Cfg["stockin_pack_print_service_config"] = JSON.Stringify(printerTemplateList);
			DB.Call("system.Service.registerPrinters", warehouseId, currentServiceType, serviceName, printerNameList);
			// The table is locked while the service runs; ServiceStoped clears that state again.
			printerListTable.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
			Q("#btn_start_stop").SetText("停止");
			this.printerNameList = printerNameList;
			this.printerMap = printerMap;
			return true;
		}

		protected override void ServiceStoped() {
			Q("#printer_list").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
		}

		protected override bool Print(object data, int copies, Dictionary<string, object> task) {
			string printerName = (string)task["printer_name"];
			// A task for a printer that was not started returns false without touching any row.
			if (!printerMap.ContainsKey(printerName)) {
				return false;
			}
			var printerContext = printerMap[printerName];
			//要打印的模板
			PrintTemplate template = templateCache.Get(printerContext.TemplateId, printerName);
			try {
				// The data must be a list of pack numbers; a failed cast is caught below like any
				// print error and shown in the row.
				List<object> data1 = (List<object>)data;
				this.printGoodsPack(template, data1);
				printOk(printerContext.TableTr, "打印箱码:"+string.Join(",",data1));
				return true;
			} catch (Exception e) {
				showError(printerContext.TableTr, e.Message);
			}
			return false;
		}

		void showError(Element tr, string errorMessage) {
			tr.SetAttr("status", "error");
			tr.Field("message").SetText(errorMessage);
		}

		void printOk(Element tr, string message) {
			tr.RemoveAttr("status");
			tr.Field("message").SetText(message);
		}

		void printGoodsPack(PrintTemplate template,List<object> packNoList) {
            // An empty list returns before any config or DB call.
            if (packNoList.Count == 0) {
                return;
            }
			if (barcodeSplitCode == null) {
				barcodeSplitCode = DB.Cfg.Get("barcode_split_code", string.Empty);
			}
			List<object> printDataList = (List<object>)DB.Call("wms.GoodsPack.getPrintData", warehouseId, packNoList);
			// The job is named after the first pack number, e.g. packs "A1","A2" give the job name
			// "箱码:A1".
			string firstPackNo = (string)packNoList[0];
			string jobName = "箱码:"+firstPackNo;
			template.StartJob(jobName, () => {
				foreach (IDictionary<string, object> printData in printDataList) {
					object barcode = printData.GetValue("barcode", string.Empty);
					object num = printData.GetValue("num", 0);
					// Appends the split code and quantity to the barcode, e.g. barcode "690",
					// split code "-" and num 12 give "690-12".
					string splitBarcode = barcode.ToString() + barcodeSplitCode + num.ToString();
					printData.Add("split_barcode", splitBarcode);
					template.PrintPages(printData, EMPTY_TABLE);
				}
			});
			return;
		}
	}
}
