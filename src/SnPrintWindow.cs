/*
 * Collects goods serial numbers into a list and prints one label per row through a running
 * BarTender instance. Rows arrive three ways: specs picked in a dialog, a scanned serial, or an
 * import. Each way clones a template row into #goods_list, binds it to a database adapter row and
 * then refreshes the total. The list's first child is a header whose cell texts name the BarTender
 * substrings that each row's cells fill at print time. Printer, template, voice prompt and serial
 * generation choices are saved to config and restored in OnLoad.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System;
    using CommonUtil;
    using System.Collections.Generic;
    using LorreZo.Model;

	/// <summary>
	/// Window with no model of its own; the attribute supplies the title, the HTML view and the
	/// window size.
	/// </summary>
	[WindowAttribute(Title = "序列号打印", View = "stock/stock_sn/sn_print.html", Width = 1024, Height = 768, Style = Style.WS_OVERLAPPED)]
	internal class SnPrintWindow : BaseWindow<object>
	{
		/// <summary>
		/// Wave player for the success and failure prompts; it stays null if loading fails, so
		/// every use checks for null.
		/// </summary>
		private WaveOut audio;
		/// <summary>
		/// Mirrors the voice prompt toggle; ShowErrMsg reads it to decide whether to play sounds.
		/// </summary>
		private bool openVoicePrompt;
		/// <summary>
		/// Chooses which add-spec path OnBtnAddSpec takes and whether the generation mode selector
		/// is visible.
		/// </summary>
		private bool isNeedGenerateSn;
		/// <summary>
		/// Column headers for goods and spec custom properties; OnLoad appends the serial custom
		/// headers to it before attaching the list.
		/// </summary>
		private Dictionary<string, string> goodsCustHeaders;
		private Dictionary<string, string> specCustHeaders;

		protected override void OnLoad ()
		{
			// Load audio first, because OnReLoadPrintTemplate below may already call ShowErrMsg,
			// which uses it.
			audio = ControlUtils.LoadStdWave (this, "sfn", false);
			openVoicePrompt = LDB.Cfg.Get ("scanf_sn_open_voice_prompt", false);
			Q ("#is_clear").SetValue (DB.Cfg.Get ("goods_list_is_clear_sn", false));
			isNeedGenerateSn = LDB.Cfg.Get ("is_need_generate_sn", false);
			showGenerateSnMode();

			// Template options must exist before the saved template value is applied to the
			// dropdown a few lines down.
			OnReLoadPrintTemplate ();
			Element printerList = Q ("#printer_list");
			printerList.SetValue (LDB.Cfg.Get ("cfg_goods_sn_printer", string.Empty));
			Element printTemplate = Q ("#print_template");
			printTemplate.SetValue (LDB.Cfg.Get ("cfg_goods_sn_template", string.Empty));


			goodsCustHeaders = ControlUtils.LoadCustomPropName (this, CustomAttrType.GOODS_PROP, "prop_goods", "#prop_goods");
			ControlUtils.LoadCustomPropName (goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "prop", "#prop");

            specCustHeaders = ControlUtils.LoadCustomPropName (this, CustomAttrType.STOCK_GOODS_SN, "prop_goods_sn", "#prop_goods_sn");
			// The merged header set is passed to the list's attach2 call, so serial custom
			// properties appear as columns next to goods and spec properties.
			goodsCustHeaders.Append (specCustHeaders);
			Q ("#goods_list").Xcall ("attach2", "wms.GoodsSN.getSNPrintAdapter",goodsCustHeaders);
		}

		protected override void OnUnload ()
		{
			if (audio != null)
				audio.Close ();
		}

		private void OnReLoadPrintTemplate ()
		{
			// A null result means no BarTender application object could be reached; the dropdown
			// then keeps its old options.
			var app = DynamicScriptObject.GetObject ("BarTender.Application");
			if (app == null) {
				ShowErrMsg ("无法连接到BarTender！", false);
				return;
			}
			Element temp = Q ("#print_template");
			Element popup = temp.Q ("popup");
			popup.Clear ();

			var Formats = app.Formats;
			var count = Formats.Count;

			// BarTender formats are indexed from 1, and the option value stores that index, so
			// OnPrint can pass the selected value straight to GetFormat.
			for (int i = 1; i <= count; i++) {
				var Format = Formats.GetFormat (i);
				Element item = new Element ("option", Format.Title);
				item.SetAttr ("value", i);
				popup.Append (item);
			}
			int length = popup.ChildrenCount;
			if (length != 0) {
				// 使下拉第一条选中
				temp.SetValue (1);
			}
		}
		[Click ("#open_voice_prompt_status")]
		void OnClickChangeVoice ()
		{
			openVoicePrompt = Q ("#open_voice_prompt_status").BoolValue;
			LDB.Cfg ["scanf_sn_open_voice_prompt"] = openVoicePrompt;
		}
		[Click ("#is_need_generate_sn")]
		void OnClickChangeGenerateSn ()
		{
			isNeedGenerateSn = Q ("#is_need_generate_sn").BoolValue;
			LDB.Cfg ["is_need_generate_sn"] = isNeedGenerateSn; 
			showGenerateSnMode();
		}

		private void showGenerateSnMode(){
			if (isNeedGenerateSn == true)
				Q ("#generate_sn_mode").SetStyleAttr ("display", "block");
			else
				Q ("#generate_sn_mode").SetStyleAttr ("display", "none");
		}

		/// <summary>
		/// status false plays the failure sound when voice is on and always shows the alert. status
		/// true only plays the success sound and never alerts, so with voice off it does nothing.
		/// </summary>
		private void ShowErrMsg (string messge, bool status)
		{
			if (openVoicePrompt && audio != null) {
				if (!status) {
					audio.Play ("f");
				} else if (status == true) {
					audio.Play ("s");
					return;
				}
			}
			if (status == false) {
				Alert (messge, false, "仓储管理系统");
			}
		}
		[Click ("#btn_add_spec")]
        void OnBtnAddSpec()
        {
            if (isNeedGenerateSn) {
                OnAddSpecGenerateSn ();
            } else {
                OnAddSpec ();
            }
        }

        void OnAddSpecGenerateSn()
        {
			// WithNumber makes the dialog return Numbers alongside SpecIds; the two lists are read
			// by matching index.
			var p = new GoodsSpecSelectParams (){Multiple = true,WithNumber = true};
			if (DoModal<GoodsSpecSelectWindow,GoodsSpecSelectParams>(null, p) != IDOK)
				return;
            ClearWaitPrintSn ();
            var selectedSpecIds = p.SpecIds;
            var numArr = p.Numbers;
            LoadSpecGenerateSn(selectedSpecIds,numArr);
        }

        private void LoadSpecGenerateSn(List<int> specIds ,List<decimal>   numArr)
        {
            // The selected generation mode is passed to the adapter as its type argument.
            int type = Q("#generate_sn_mode").IntegerValue;
            Element parent = Q("#goods_list");
            Element template = Q("#goods_sn_list_temp > tr");

            int specNum = specIds.Count;
            for (int i = 0; i < specNum; i++)
            {
                int specId = specIds[i];
                decimal perSnNum = numArr[i];  //每个sn对应的货品数量
                // Unlike LoadSpecSn, these rows are not checked against rec_ids already in the
                // list, so adding the same spec twice appends its rows twice.
                var specRows = DB.Rows("wms.GoodsSN.getGenerateSNPrintAdapter", specId,perSnNum,type);
                foreach (Row row in specRows)
                {
                    Element newTrInner = template.Clone();
                    parent.Append(newTrInner);
                    newTrInner.Bind(row, string.Empty, "wms.GoodsSN.getGenerateSNPrintAdapter", (string[])null);
                }
            }


            DisplayTotalCount();
        }

        void OnAddSpec()
		{
			var p = new GoodsSpecSelectParams (){Multiple = true};
			if (DoModal<GoodsSpecSelectWindow,GoodsSpecSelectParams>(null, p) != IDOK)
				return;
				
			ClearWaitPrintSn ();
			var selectedSpecIds = p.SpecIds;
			// Each spec loads every one of its serial rows with a print count of 1.
			foreach (var i in selectedSpecIds)
				LoadSpecSn (i, 1);
			DisplayTotalCount ();
		}

		[SelectChanged("#printer_list")]
		void OnPrinterChange(Element e){
			LDB.Cfg ["cfg_goods_sn_printer"] = e.Value;
		}

		[SelectChanged("#print_template")]
		void OnTemplateChange(Element e){
			LDB.Cfg ["cfg_goods_sn_template"] = e.Value;
		}

		[Click ("[import_code=print_sn] button")]
		void OnImportData (Element btn)
		{
			var imps = Q ("[import_code=print_sn]");
			// A null result from the import query means there is nothing to load.
			var arr = imps.importQuery ("wms.GoodsSN.queryImport");
			if (arr == null)
				return;
			foreach (Row i in arr) {
				// Each imported serial is mapped to its spec and then loaded on its own. A failed
				// lookup throws here, because this path has no try block.
				int specId = OnGetGoodsBySn((string)i["sn"]);
				LoadSpecSn (specId, 1, (string)i ["sn"]);
			}
			DisplayTotalCount ();
		}
		private void LoadSpecSn (int specId, int num, string sn = null)
		{
			Element parent = Q ("#goods_list");
			Element template = Q ("#goods_sn_list_temp > tr");
			var specRows = DB.Rows ("wms.GoodsSN.getSNPrintAdapter", specId);
			foreach (Row row in specRows) {
				// When a serial is given, only the row with exactly that serial is added;
				// otherwise every row of the spec is added.
				if (sn != null && sn != (string)row ["sn"])
					continue;
				object rec_id = row ["rec_id"];
				// Rows are tagged with rec_id below, so a serial already in the list is skipped
				// instead of duplicated.
				Element old = parent.Q (string.Format ("[rec_id={0}]", rec_id));
				if (old != null)
					continue;
				Element newTrInner = template.Clone ();
				parent.Append (newTrInner);
				Element newTr = newTrInner.Bind (row, "rec_id", "wms.GoodsSN.getSNPrintAdapter", (string[])null)
					.SetAttr ("type", 1).SetAttr ("rec_id", rec_id);
				newTr
					.Field ("print_count").SetValue (num);
			}
		}


		[Click("#btn_delete")]
		void OnDelete(){
			Element parent = Q ("#goods_list");
			Element checkedElement = parent.Q ("tr:checked");
			if (checkedElement == null) {
				ShowErrMsg ("请选择要删除的行！", false);
				return;
			}
			if (Confirm ("确认删除？", "删除记录")) {
				// :root>tr limits the match to direct rows of the list.
				parent.A (":root>tr:checked").ForEach (e => {
					e.Destroy (true, true);
				});
				DisplayTotalCount ();
			}
		}

		[Click ("#btn_clear")]
		void OnClear ()
		{
			if (!Confirm ("确认清空货品？", "仓储管理系统")) return;
			// Only the list is cleared here; the total is reset by hand to 0.
			Q ("#goods_list").ListViewClear ();
			Q ("#total_num").SetValue (0);
		}

		[Click ("#btn_refresh")]
		void OnRefresh ()
		{
			OnReLoadPrintTemplate ();
		}

		[Click ("#btn_print")]
		void OnPrint ()
		{
			string printerName = Q ("#printer_list").StringValue;
			if (printerName == string.Empty) {
				ShowErrMsg ("请选择打印机", false);
				return;
			}
			int templateIndex = Q ("#print_template").IntegerValue;
			if (templateIndex == 0) {
				ShowErrMsg ("请选择打印模板", false);
				return;
			}

			Element goodsList = Q ("#goods_list");
			int count = goodsList.ChildrenCount;
			// One child means only the header row is left, so there is nothing to print.
			if (count == 1) {
				ShowErrMsg ("没有需要打印的数据，请添加！", false);
				return;
			}
			var app = DynamicScriptObject.GetObject ("BarTender.Application");
			if (app == null) {
				ShowErrMsg ("请打开BarTender条码打印软件！", false);
				return;
			}
			dynamic Format;
			try {
				var Formats = app.Formats;
				Format = Formats.GetFormat (templateIndex);
				var PrintSetup = Format.PrintSetup;
				PrintSetup.Printer = printerName;
				// Turning off the database makes the labels take their values from the named
				// substrings set per row below.
				Format.UseDatabase = false;
			} catch (Exception) {
				ShowErrMsg ("BarTender调用失败！", false);
				return;
			}
			if (!Confirm ("确定打印条码？", "提示"))
				return;
			// 第一个tr为表头不参与打印
			Element fitstTr = goodsList.Child (0);
			var fieldNames = new List<object> ();
			// 取表头
			for (var i = 0; i < fitstTr.ChildrenCount; i++) { 
				Element tdSpan = fitstTr.Child (i);
				var fieldName = tdSpan.GetText ();
				fieldNames.Add (fieldName);
			}
			for (var i = 1; i < count; i++) {	
				Element tr = goodsList.Child (i);
				int paintCount = 1;
				for (var j = 0; j < tr.ChildrenCount; j++) {	
					Element tdSpan = tr.Child (j);
					var fieldValue = tdSpan.GetText ();
					try {
						// A column with no matching substring in the template throws; that column
						// is skipped and the row still prints.
						Format.SetNamedSubStringValue (fieldNames [j], fieldValue);
					} catch (Exception) {
						// nothing
					}
				}
				try {
					// Each row is a separate print job with one copy.
					Format.IdenticalCopiesOfLabel = paintCount;
					Format.PrintOut (0, 0);
				} catch (Exception) {
					ShowErrMsg ("BarTender调用失败！", false);
					return;
				}
			}
			DisplayTotalCount ();
		}
		[DblClickTR ("#goods_list")]
		void OnDoulbeClickRow(){
			if (Confirm ("确认删除？", "删除记录")) {
				Q ("#goods_list").A (":root>tr:checked").ForEach(e=>{
					// The list is refreshed explicitly after the rows are destroyed.
					e.Destroy (false, true);
				});
				Q ("#goods_list").Update ();
			}
			DisplayTotalCount ();
		}

		[ButtonStateChanged ("#is_clear")]
		void OnBtnIsClear(Element e){
			DB.Cfg ["goods_list_is_clear_sn"] = e.BoolValue;
		}

		// 清空没有打印的数据
		private void ClearWaitPrintSn ()
		{
			// Only when the clear option is on and at least one data row exists (count > 1) does
			// adding new rows first offer to empty the list.
			bool is_clear = Q ("widget[field='isClear']").BoolValue;
			if (is_clear) {
				int count = Q ("#goods_list").ChildrenCount;
				if (count > 1 && Confirm ("是否清空待打印条码货品？", "仓储管理系统")) {
						Q ("#goods_list").ListViewClear ();
				}
			}
		}
		private void DisplayTotalCount ()
		{
			Element goodsList = Q ("#goods_list");
			// Subtract the header row: four children give a total of 3.
			int count = goodsList.ChildrenCount - 1;
			Q ("#total_num").SetValue (count);
		}

		private int OnGetGoodsBySn(string sn)
		{
			// The adapter result is cast to int; OnClickSn treats 0 as "no goods for this serial".
			return (int)DB.Call ("wms.GoodsSN.getSpecBySNAdapter", sn);
		}
		[Click ("#btn_sn")]
		void OnClickSn ()
		{
			var edt_sn = Q ("#edt_sn");
			string sn = edt_sn.StringValue.Trim ();
			//clear scan input
			edt_sn.SetValue (string.Empty);
			if (string.IsNullOrEmpty (sn))
				return;
			int specId;
			try {
				specId = OnGetGoodsBySn (sn);
				if (specId == 0) {
					ShowErrMsg ("没找到该sn码对应的货品", false);
					// Focus goes back to the input so the operator can scan again at once.
					edt_sn.SetState (ElementState.STATE_FOCUS, 0);
					return;
				}
			} catch (Exception e){
				ShowException (e);
				return;
			}
			ClearWaitPrintSn ();
			LoadSpecSn (specId, 1, sn);
			DisplayTotalCount ();
			// An empty message with status true only plays the success sound, confirming the scan.
			ShowErrMsg (string.Empty, true);
		}
	}
}
