/*
 * Builds a list of goods specs and suites in the #goods_list table and prints barcode labels for
 * them. Rows come in by scanning a barcode, entering a goods number, picking specs or suites in
 * dialogs, importing a file, or pulling stock-in, stock-out, purchase and wrong-barcode records.
 * Each path clones the template row, binds it to a query row and adds to that row's print_count.
 * The chosen warehouse and zone fill in stock numbers and default positions on those rows.
 * Printing goes either to a BarTender format chosen by index (printType 0) or to a native print
 * template. Two mode flags lock the other ways of adding goods while stock-in detail or direct
 * goods are being pulled in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// A child window. Its fields cache settings and mode flags shared by every handler. Row 0 of
    /// #goods_list is always the header row, so data rows start at child index 1 and a list with
    /// one child counts as empty.
    /// </summary>
    [Window(View = "stock/stock_barcode_print/stock_barcode_print.html", Title = "库存条码打印", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN)]
    class StockBarCodePrintWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Custom goods property names, extended in OnLoad with the custom_price1 and custom_price2
        /// aliases, then handed to the list's attach2 call.
        /// </summary>
        private Dictionary<string, string> goodsCustHeaders;
        /// <summary>
        /// Spec ids of rows added through the spec loaders. OnSelecWarehouseChange reads this list
        /// to refresh stock numbers. Clearing the list replaces it with a new one, and
        /// GetGoodsSpecInfosByTempTable2 and 3 overwrite it.
        /// </summary>
        private List<int> saveGoodsSpecId = new List<int>();
        /// <summary>
        /// Suite ids of rows added by LoadSuiteBarcode, read by OnSelecWarehouseChange to refresh
        /// suite stock numbers.
        /// </summary>
        private List<int> saveGoodsSuiteId = new List<int>();
        /// <summary>
        /// True while rows may only be added from stock-in details by order. Entering this mode
        /// disables or hides the other ways of adding goods, and only OnClear turns it off.
        /// </summary>
        private bool isUseStockinDetailAddGoods = false;
        /// <summary>
        /// True while direct goods are being pulled in. Entering this mode shows #btn_direct and
        /// hides the print buttons. OnClickDirect and OnClear turn it off.
        /// </summary>
        private bool isUseDirectAddGoods = false;
        /// <summary>
        /// Stays null when no wave could be loaded, so every use first checks for null and
        /// ShowErrMsg then falls back to alerts.
        /// </summary>
        private CommonUtil.WaveOut audio = null;
        /// <summary>
        /// Stock-in ids already pulled in during direct mode. They are skipped if picked again and
        /// passed to getStockoutIdList when the direct list is finalised.
        /// </summary>
        private List<int> directStockinIds = new List<int>();
        /// <summary>
        /// Copies of LDB.Cfg switches. OnLoad sets them and OnSwitchChange keeps them in step with
        /// the checkboxes.
        /// </summary>
        private bool openVoicePrompt;
        private bool fastPrint;
        private bool clearGoodsList;
        private bool printWhite;
        /// <summary>
        /// 0 selects BarTender printing and the BarTender format list. Any other value selects
        /// native print templates.
        /// </summary>
        private int printType;
        private bool autoClear;

        /// <summary>
        /// Native barcode templates, fetched on first use and then reused for the window's
        /// lifetime, so Refresh does not re-read them.
        /// </summary>
        private RowSet nativeTemplates;

        protected override void OnLoad()
        {
            // The settings must be read before OnReLoadPrintTemplate runs, because that call
            // branches on printType and restores the template saved for it.
            audio = ControlUtils.LoadStdWave(this, "sfn");
            openVoicePrompt = LDB.Cfg.Get("scanf_stockbarcode_open_voice_prompt", false);
            fastPrint = LDB.Cfg.Get("stock_barcode_print_fast", false);
            clearGoodsList = LDB.Cfg.Get("goods_list_is_clear", false);
            printWhite = LDB.Cfg.Get("stock_barcode_print_white", false);
            printType = LDB.Cfg.Get("stock_barcode_print_type", 0);
            autoClear = LDB.Cfg.Get("auto_clear_printed", false);
            OnReLoadPrintTemplate();
            Q("#printer_list").SetValue(LDB.Cfg.Get("cfg_goods_barcode_printer", string.Empty), true);

            // Goods and spec custom property names are loaded into their header elements. The spec
            // names prop7 and prop8 then supply the labels for the two custom prices.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "goods_prop", "#prop_goods");
            Dictionary<string, string> specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop");
            
             //show alias
            goodsCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", string.Empty));
            // Together with the Add above, this maps the custom price fields to the prop7 and
            // prop8 spec names, or to an empty string when those are missing. Dictionary.Add
            // throws if the goods header map already holds either key.
            goodsCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", string.Empty));
            Q("#custom_price1").SetValue(specCustHeaders.GetValue("prop7", string.Empty), true);
            Q("#custom_price2").SetValue(specCustHeaders.GetValue("prop8", string.Empty), true);

            Q("#goods_list").Xcall("attach2", "wms.StockBarcode.querySome", goodsCustHeaders);

            // A stored warehouse id of 0 means none was saved, so the selector's current value is
            // used. Otherwise the saved id is pushed into the selector.
            int warehouseId = LDB.Cfg.Get("stock_barcode_warehouse_id", 0);
            if (warehouseId == 0)
            {
                warehouseId = Q("#warehouse_list").IntegerValue;
            }
            else
            {
                Q("#warehouse_list").SetValue(warehouseId, true);
            }
            // With no warehouse at all, the alert exception ends OnLoad here, before the zone list
            // is bound.
            if (warehouseId == 0)
            {
                throw new Htmlayout.AlertException("没有所有仓库的权限!!!");
            }
            // Zones are bound for the chosen warehouse. The saved zone is read from a
            // per-warehouse key, so warehouse 5 reads "stock_barcode_zone_id5".
            Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);
            Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + warehouseId, 0), true);
            // The finish-direct button stays hidden until direct mode is entered in
            // OnClickDirect's counterpart, OnClickSelectOrderDirect.
            Q("#btn_direct").SetStyleAttr("display", "none", true);
        }

        protected override void OnUnload()
        {
            // Releases the wave player if OnLoad obtained one.
            if (audio != null)
            {
                audio.Close();
            }
        }

        [SelectChanged("#print_type")]
        private void OnPrintTypeChange()
        {
            // The new type is saved and the template list rebuilt. Each print type keeps its own
            // saved template key, so switching type restores that type's last template.
            printType =  Q("#print_type").IntegerValue;
            LDB.Cfg["stock_barcode_print_type"] = printType;
            OnReLoadPrintTemplate();
        }

        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            // The checkbox's lp_key attribute picks the setting. Each case updates the cached
            // field and the LDB.Cfg entry, and a checkbox with any other key changes nothing.
            switch (e.Attr("lp_key"))
            {
                case "goods_list_is_clear":
                    clearGoodsList = e.BoolValue;
                    LDB.Cfg["goods_list_is_clear"] = clearGoodsList;
                    break;
                // The checkbox key differs from the stored key. OnLoad reads
                // "scanf_stockbarcode_open_voice_prompt", so that key is the one written here.
                case "open_voice_prompt_status":
                    openVoicePrompt = e.BoolValue;
                    LDB.Cfg["scanf_stockbarcode_open_voice_prompt"] = openVoicePrompt;
                    break;
                case "stock_barcode_print_fast":
                    fastPrint = e.BoolValue;
                    LDB.Cfg["stock_barcode_print_fast"] = fastPrint;
                    break;
                case "stock_barcode_print_white":
                    printWhite = e.BoolValue;
                    LDB.Cfg["stock_barcode_print_white"] = printWhite;
                    break;
                case "auto_clear_printed":
                    autoClear = e.BoolValue;
                    LDB.Cfg["auto_clear_printed"] = autoClear;
                    break;
            }
        }

        /// <summary>
        /// Reports a result either by sound or by alert. In fast print mode a failure writes the
        /// message to #error_msg and plays "ff" with no modal dialog, and only falls back to an
        /// alert when there is no wave player. Outside fast print mode a sound plays only when
        /// voice prompts are on, and any failure shows an alert. For example, fastPrint true with
        /// audio loaded and succ false gives the text plus "ff" and no alert.
        /// </summary>
        private void ShowErrMsg(string message, bool succ)
        {
            if (fastPrint)
            {
                if (!succ)
                {
                    if (audio != null)
                    {
                        Q("#error_msg").SetText(message, true);
                        audio.Play("ff");
                    }
                    else
                    {
                        Alert(message, false);
                    }
                }
                else if (audio != null)
                {
                    audio.Play("s");
                }
            }
            else
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play(succ ? "s" : "f");
                }
                if (!succ)
                {
                    Alert(message, false);
                }
            }
        }

        private RowSet GetNativeTemplates()
        {
            // The ??= style assignment caches the first result. A null result would be fetched
            // again on the next call.
            return nativeTemplates ?? (nativeTemplates = DB.Rows("setting.PrintTemplate.getAvailableByType", "barcode"));
        }

        private void OnReLoadPrintTemplate()
        {
            // Rebuilds the template popup from scratch, always starting with the "无" option of
            // value 0, which the print methods treat as no template chosen.
            Element parent = Q("#print_template");
            Q("#error_msg").SetText(string.Empty, true);
            Element option = parent.Q("popup");
            option.Clear(true);
            option.Append(new Element("option", "无").SetAttr("value", 0), true);
            switch (printType )
            {
                case 0:
                    // A null object here means BarTender could not be reached. The list is left
                    // with only "无", and the early return skips restoring the saved template.
                    dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");
                    if (bartender == null)
                    {
                        parent.SetValue(0, true);
                        ShowErrMsg("无法连接到BarTender！",false);
                        return;
                    }
                    else
                    {
                        var formats = bartender.Formats;
                        int count = formats.Count;

                        // BarTender formats are numbered from 1, and each option's value is that
                        // index. OnBarTenderPrint passes the selected value straight back to
                        // GetFormat.
                        for (int i = 1; i <= count; i++)
                        {
                            dynamic dataFormat = formats.GetFormat(i);
                            string formatName = (string)dataFormat.Title;
                            Element e = new Element("option", formatName);
                            e.SetAttr("value", i);
                            option.Append(e, true);
                        }
                        if (option.ChildrenCount != 0)
                        {
                            parent.SetValue(1, true);
                        }
                    }
                    break;
                default:
                    // Native templates use their rec_id as the option value, which OnLocalPrint
                    // passes to PrintTemplate.Load.
                    RowSet templates = GetNativeTemplates();
                    foreach (var row in templates)
                    {
                        option.Append(new Element("option", row["title"]).SetAttr("value", row["rec_id"]), true);
                    }
                    break;
            }
            // Restores the template saved for this print type. For printType 2 the key is
            // "cfg_goods_barcode_template_2", and 0 is used when nothing was saved.
            parent.SetValue(LDB.Cfg.Get("cfg_goods_barcode_template_" + printType, 0), true);
        }

        [Click("#btn_add_spec")]
        private void OnAddSpec()
        {
            // The spec picker allows several specs with a quantity each. Those quantities become
            // the print counts through LoadGoodsSpecInfosBySpecId.
            var args = new GoodsSpecSelectParams()
            {
                Multiple = true,
                WithNumber = true
            };
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, args, null) == IDOK)
            {
                ClearWaitPrintBarGoods();
                LoadGoodsSpecInfosBySpecId(args.SpecIds, args.Numbers);
                DisplayTotalCount();
            }
        }

        [Click("#btn_tags")]
        private void BtnTags()
        {
            // Builds one total per spec across all data rows and passes it to the tags window. Its
            // dialog result is ignored.
            var args = new StockTagsPrintParams();
            
            //基础资料中寻找spec的case
            this.ForEach((Element element) =>
            {
                int type = element.AttrInt("type");
                // Rows of type 1 are specs. Their print_count is added to that spec's running
                // total, so two rows for spec 7 with counts 2 and 3 give 5.
                if (type == 1) {
                    int specId = element.GetData("spec_id", 0).ToInteger();
                    var specNum = args.specNumList.Find(obj => obj.SpecId == specId);
                    if (specNum == null)
                    {
                        specNum = new LorreZo.Model.SpecIdNumPair();
                        specNum.SpecId = specId;
                        specNum.Num = element.Field("print_count").DecimalValue;
                        args.specNumList.Add(specNum);
                    }
                    else
                    {
                        specNum.Num = specNum.Num + element.Field("print_count").DecimalValue;
                    }
            
                }
                //基础资料中寻找suite的case
                else {
                    // Any row not of type 1 is treated as a suite and expanded into its component
                    // specs. Each component's num is multiplied by the suite row's print_count.
                    int suiteId = element.GetData("suite_id", 0).ToInteger();
                    decimal printNum = element.Field("print_count").DecimalValue; 
                    RowSet rows = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (Row row in rows) {                       //将套装转成等效的单品列表，对单品数量增减就好了
                        int specId = row["spec_id"].ToInteger();
                        var specNum = args.specNumList.Find(obj => obj.SpecId == specId);
                        if (specNum == null)
                        {
                            specNum = new LorreZo.Model.SpecIdNumPair();
                            specNum.SpecId = specId;
                            // Example: a suite row with print_count 3 whose parts are spec 7 with
                            // num 2 and spec 9 with num 1 adds 6 to spec 7 and 3 to spec 9.
                            specNum.Num = row["num"].ToDecimal(0) * printNum;
                            args.specNumList.Add(specNum);
                        }
                        else
                        {
                            specNum.Num = specNum.Num + row["num"].ToDecimal(0) * printNum;
                        }
                    }

                    

                }
            }, "#goods_list>tr:not(.header)");
            this.DoModal<StockTagsPrintWindow, StockTagsPrintParams>(null, args, null);

        }

        [MouseClick("#btn_add_suit")]
        private void OnAddSuite()
        {
            // Only the single suite chosen in the picker is loaded, with one label added.
            var args = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, args, null) == IDOK)
            {
                ClearWaitPrintBarGoods();
                LoadSuiteBarcode(new List<int> { args.SuiteInfo.SuiteId });
                DisplayTotalCount();
            }
        }

        [SelectChanged("#printer_list")]
        private void OnPrinterChange(Element e)
        {
            // The printer choice is stored on every change and restored in OnLoad.
            LDB.Cfg["cfg_goods_barcode_printer"] = e.Value;
        }

        [SelectChanged("#print_template")]
        private void OnTemplateChange(Element e)
        {
            // Saved under a key that includes the current print type, matching the restore in
            // OnReLoadPrintTemplate.
            LDB.Cfg["cfg_goods_barcode_template_" + printType] = e.Value;
        }


        [Click("[import_code=print_barcode] button")]
        private void OnImportData(Element btn)
        {
            // The row count taken before import is compared at the end to tell whether any new
            // rows were added.
            int count = Q("#goods_list").ChildrenCount;
            var importData = Q("[import_code=print_barcode]").importQuery("wms.StockBarcode.queryImport");
            // A null import result means nothing was imported, so the list is left untouched.
            if (importData == null)
            {
                return;
            }
            List<int> specList = new List<int>();
            List<int> suiteList = new List<int>();
            // Type 1 rows are specs and every other type is a suite. Both loaders add one label
            // per row, either to a new row or to an existing one.
            foreach (var row in importData)
            {
                if (row["type"].ToInteger() ==1) {
                    specList.Add((int)row["target_id"]);
                }
                else {
                    suiteList.Add((int)row["target_id"]);
                }
            }
            LoadSpecBarcode(specList);
            LoadSuiteBarcode(suiteList);
            Element tbody = Q("#goods_list");
            // A second pass tops each row up by num minus 1. Importing num 5 for a new spec
            // creates the row with 1 and then adds 4. If the row already held 2, the loader makes
            // it 3 and this pass makes it 7.
            foreach (var row in importData)
            {
                int extraCount = row["num"].ToInteger() - 1;
                int type = row["type"].ToInteger();
                int targetId = row["target_id"].ToInteger();
                if (extraCount <= 0)
                {
                    continue;
                }
                if (type == 1)
                {
                    // Spec rows tied to a purchase number carry a non-empty data-purchase_no, so
                    // they are never bumped here.
                    Element tr = tbody.Q(string.Format("[data-spec_id={0}][data-purchase_no=''][type=1]", targetId));
                    if (tr != null)
                    {
                        int printCount = tr.Field("print_count").IntegerValue;
                        tr.Field("print_count").SetValue(extraCount + printCount, true);
                    }
 
                }
                else {
                    Element tr = tbody.Q(string.Format("[data-suite_id={0}][type=2]", targetId));
                    if (tr != null)
                    {
                        int printCount = tr.Field("print_count").IntegerValue;
                        tr.Field("print_count").SetValue(extraCount + printCount, true);
                    }
                }
            }
            // Only a change in row count counts as new data. Counts added to existing rows still
            // report "no new barcodes".
            if (count == Q("#goods_list").ChildrenCount)
            {
                ShowErrMsg("导入完成，没有新增的条码", false);
            }
            else
            {
                ShowErrMsg("导入完成", false);
            }
        
            DisplayTotalCount();
        }

        private void LoadSpecBarcode(List<int> specIds, int num = 1)
        {
            // An empty list returns before any query, which lets OnImportData call this method
            // without checking.
            if (specIds.Count == 0)
            {
                return;
            }
            List<int> arrSpecIds = new List<int>();

            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            int warehouseId = Q("#warehouse_list").IntegerValue;
            int zoneId = Q("#zone_list").IntegerValue;
            // Stock-barcode rows for the given specs in the current warehouse. Each row's rec_id
            // identifies the list row that should receive it.
            RowSet rows = DB.Rows("wms.StockBarcode.querySome", specIds, warehouseId);
            foreach (Row row in rows)
            {
                int recId = (int)row["rec_id"];

                // A matching plain spec row, with type 1 and an empty purchase number, has num
                // added to its count instead of being duplicated.
                Element tr = tbody.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=1]", recId));
                if (tr != null)
                {
                    int printCount = tr.Field("print_count").IntegerValue;
                    tr.Field("print_count").SetValue(num + printCount, true);
                    continue;
                }


                Element newTr = specClone.Clone();
                tbody.Append(newTr, true);
                // A new row is bound to the query row. It gets type 1, the rec_id attribute used
                // by later lookups, and a print_count of num.
                newTr.Bind(row, "rec_id", "wms.StockBarcode.querySome").SetAttr("type", 1, true).SetAttr("rec_id", recId, true).Field("print_count").SetValue(num, true);
                // The empty data-purchase_no lets the [data-purchase_no=''] selectors in this
                // class find the row again.
                newTr.SetData("purchase_no", string.Empty, true);
                int specId = row["spec_id"].ToInteger();
                arrSpecIds.Add(specId);
                saveGoodsSpecId.Add(specId);
            }
            // Default positions are looked up only for rows created in this call.
            if (arrSpecIds.Count > 0)
            {
                DefaultPosition(arrSpecIds);
            }
        }

        private void LoadSuiteBarcode(List<int> suiteIds, string barcode = null, int num = 1)
        {
            if (suiteIds.Count == 0)
            {
                return;
            }
            List<int> arrIds = new List<int>();

            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            var warehouseId = Q("#warehouse_list").Value;
            RowSet rows = DB.Rows("goods.Barcode.querySuitPrint", suiteIds);
            foreach (Row row in rows)
            {
                // When a barcode is given, only suite rows whose barcode matches it exactly, with
                // case compared, are loaded.
                if (barcode != null && string.Compare(barcode, (string)row["barcode"], false) != 0)
                {
                    continue;
                }
                int recId = (int)row["rec_id"];
                Element tr = tbody.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=2]", recId));
                if (tr != null)
                {
                    int printCount = tr.Field("print_count").IntegerValue;
                    tr.Field("print_count").SetValue(num + printCount, true);
                    continue;
                }
                Element newTr = specClone.Clone();
                tbody.Append(newTr, true);
                
                // Suite rows are marked type 2, which keeps them apart from spec rows in every
                // selector and in BtnTags.
                newTr.Bind(row, "rec_id", "goods.Barcode.querySuitPrint").SetAttr("type", 2, true).SetAttr("rec_id", row["rec_id"], true).Field("print_count").SetValue(num, true);
                int suitId = row["suite_id"].ToInteger();
                arrIds.Add(suitId);
                saveGoodsSuiteId.Add(suitId);
            }
            // Suite stock for newly added suites is fetched for the selected warehouse and written
            // into the stock_num field of the matching type 2 rows.
            if (arrIds.Count > 0)
            {
                RowSet rowSet = DB.Rows("goods.Suite.getSuiteStock", warehouseId, arrIds);
                foreach (Row row in rowSet)
                {
                    int suitId = (int)row["suite_id"];
                    Element tr = tbody.Q(string.Format("[data-suite_id={0}][type=2]", suitId));
                    if (tr != null)
                    {
                        tr.Field("stock_num").SetValue(row["stock_num"], true);
                    }
                   
                }
            }
        }

        [Click("#btn_delete")]
        private void OnDelete()
        {
            Element goods = Q("#goods_list");
            // Only the first checked row is looked up, to find out whether anything is checked at
            // all.
            Element firstChecked = goods.Q("tr:checked");
            if (firstChecked == null)
            {
                ShowErrMsg("请选择要删除的行！",false);
                return;
            }
            if (Confirm("确认删除？", "删除记录"))
            {
                // Every checked data row is destroyed. The saved id lists are left as they are, so
                // a later warehouse change simply finds no row for removed ids.
                Q("#goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(true, true));
            }
            // Runs even when the user declines, which is harmless because nothing changed.
            DisplayTotalCount();
        }

        [Click("#btn_clear")]
        private void OnClear()
        {
            // One child means only the header row remains.
            if (Q("#goods_list").ChildrenCount <= 1)
            {
                ShowErrMsg("当前待打印货品列表为空，不需要清空！", false);
                return;
            }
            if (!Confirm("确认清空货品？", "仓储管理系统"))
            {
                return;
            }
            Q("#goods_list").ListViewClear();
            // Clearing resets the id lists, the direct stock-in ids and the total, so a later
            // warehouse change or direct pull starts empty.
            saveGoodsSpecId = new List<int>();
            saveGoodsSuiteId = new List<int>();
            directStockinIds.Clear();
            Q("#total_num").SetValue(0, true);
            // SetState(0, STATE_DISABLED) clears the disabled flag, undoing the locks set when the
            // by-order mode was entered, and hidden buttons are shown again.
            if (isUseStockinDetailAddGoods)
            {
                Q("#btn_barcode").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#edt_goods_no").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_goods_no").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#brand_id").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_add_spec").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_add_suit").SetStyleAttr("display", "block", true);
                Q("#print_barcode").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_select_out_order").SetStyleAttr("display", "block", true);
                Q("#btn_select_purchase_order").SetStyleAttr("display", "block", true);
                Q("#btn_select_error_barcode").SetStyleAttr("display", "block", true);
                Q("#btn_select_order_by_direct").SetStyleAttr("display", "block", true);
                Q("#btn_select_purchase_order_by_order").SetStyleAttr("display", "block", true);
                isUseStockinDetailAddGoods = false;
            }
            // The same unlock runs for direct mode, after which the flag is cleared.
            if (isUseDirectAddGoods)
            {
                Q("#btn_barcode").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#edt_goods_no").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_goods_no").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#brand_id").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_add_spec").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_add_suit").SetStyleAttr("display", "block", true);
                Q("#print_barcode").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_select_out_order").SetStyleAttr("display", "block", true);
                Q("#btn_select_purchase_order").SetStyleAttr("display", "block", true);
                Q("#btn_select_error_barcode").SetStyleAttr("display", "block", true);
                Q("#btn_select_order_by_order").SetStyleAttr("display", "block", true);
                Q("#btn_select_purchase_order_by_order").SetStyleAttr("display", "block", true);
                isUseDirectAddGoods = false;
            }
        }

        [MouseClick("#btn_apply_to_all")]
        private void OnApplyToAll()
        {
            // This returns the first checked row. Its print_count is copied to every data row,
            // whether checked or not.
            var checkedTr = Q("#goods_list > tr:checked");
            if (checkedTr == null)
            {
                Alert("请选择货品", false);
                return;
            }
            int printCount = checkedTr.Field("print_count").IntegerValue;
            this.ForEach((Element element) =>
            {
                element.Field("print_count").SetValue(printCount, true);
            }, "#goods_list>tr:not(.header)");
            DisplayTotalCount();
        }

        [Click("#btn_refresh")]
        private void OnRefresh()
        {
            OnReLoadPrintTemplate();
        }

        [Click("#btn_print,#btn_print_select")]
        private void OnClickPrint(Element btn)
        {
            // Tells which button fired. Only the native print path uses the selected-rows flag.
            bool printSelect = btn.Test("#btn_print_select");
            OnPrint(printSelect);
        }

        [Click("#btn_direct")]
        private void OnClickDirect(Element btn)
        {
            // Each data row's spec_no and integer stock_num are collected. These pairs, the
            // warehouse and every stock-in id pulled in so far go to getStockoutIdList.
            List<Dictionary<string,object>> specInfoList = new List<Dictionary<string, object>>();
            this.ForEach((Element element) =>
            {
                String spec_no = element.Field("spec_no").StringValue;
                int stock_num = element.Field("stock_num").IntegerValue;
                Dictionary<string, object> specInfo = new Dictionary<string, object>();
                specInfo["spec_no"] = spec_no;
                specInfo["stock_num"] = stock_num;
                specInfoList.Add(specInfo);

            }, "#goods_list>tr:not(.header)");
            int warehouseId = Q("#warehouse_list").IntegerValue;
            List<int> stockoutIds = new List<int>();
            List<object> stockIdList = (List< object>)DB.Call("wms.StockBarcode.getStockoutIdList",warehouseId,specInfoList,directStockinIds);
            
            // The list is emptied before the replacement rows are fetched, so an empty result
            // leaves no rows and shows "无可打印货品".
            Q("#goods_list").ListViewClear();
            RowSet rows = DB.Rows("wms.StockBarcode.querySomeByDirectPrint", stockIdList, specInfoList);
            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            if (rows.Count == 0)
            {
                Alert("无可打印货品", false);
                return;
            }
            foreach (Row row in rows)
            {
                Element newTr = specClone.Clone();
                tbody.Append(newTr, true);
                newTr.Bind(row, "rec_id", "wms.StockBarcode.querySomeByDirect");
            }
            // OnZoneChange saves the zone and fills default positions for the new rows.
            OnZoneChange();
            DisplayTotalCount();
            // Ends direct mode. The print buttons come back, #btn_direct is hidden, and every edit
            // in the rows becomes read-only, so the counts from the query are printed as they are.
            Q("#btn_print").SetStyleAttr("display","block", true);
            Q("#btn_print_select").SetStyleAttr("display", "block", true);
            Q("#btn_direct").SetStyleAttr("display", "none", true);
            tbody.ForEach((Element el) => { el.SetState(ElementState.STATE_READONLY, 0, true); }, "edit");
            isUseDirectAddGoods = false;
            directStockinIds.Clear();
        }

        private void OnPrint(bool printSelect = false)
        {
            // printType 0 goes to BarTender, which always prints the whole list. Any other value
            // uses native templates and honours printSelect.
            switch (printType)
            {
                case 0:
                    OnBarTenderPrint();
                    break;
                default:
                    OnLocalPrint(printSelect);
                    break;
            }
        }

        private void OnLocalPrint(bool printSelect)
        {
            // The checks run in order: warehouse, printer, template, rows. The first missing one
            // is reported and printing stops.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                ShowErrMsg("请选择仓库！", false);
                return;
            }
            string printer = Q("#printer_list").StringValue;
            if (printer == string.Empty)
            {
                ShowErrMsg("请选择打印机！", false);
                return;
            }
            int templateId = Q("#print_template").IntegerValue;
            if (templateId == 0)
            {
                ShowErrMsg("请选择打印模板！", false);
                return;
            }
            // Either all data rows or only the selected ones. Nothing is filtered by print_count
            // here, so a count of 0 is passed on unchanged.
            IEnumerable<Element> nodeList = Q("#goods_list").Rows();
            if (printSelect)
            {
                nodeList = Q("#goods_list").SelectedRows();
            }
            if (nodeList == null || nodeList.Count() == 0)
            {
                ShowErrMsg("没有需要打印的数据，请添加！", false);
                return;
            }
            int actualSize = nodeList.Count();
            PrintTemplate pt = PrintTemplate.Load(templateId, printer, false, false);
            // For these two PDF printer names, every row's data goes into one SimplePrintPDF call,
            // each entry carrying its own copy count. Any other printer gets one SimplePrint call
            // per data item.
            if (printer == "导出为WPS PDF" || printer == "Microsoft Print to PDF")
            {
                int index = 0;
                Dictionary<PrintData, int> printDataList = new Dictionary<PrintData, int>();
                while (index < actualSize)
                {
                    Element tempChild = nodeList.ElementAt(index);
                    int printCount = tempChild.Q("edit[field=print_count]").IntegerValue;
                    
                    index++;

                    // getPrintData returns a one-item list for the row, which ListMapToPrintData
                    // turns into print data.
                    System.Collections.IList row = getPrintData(tempChild);
                    List<PrintData> printData = PrintHelper.ListMapToPrintData(row);
                    foreach (PrintData data in printData)
                    {
                        printDataList.Add(data, printCount);
                    }
                }
                PrintTemplate.SimplePrintPDF(pt, "条码", printDataList);
            }
            else
            {
                int index = 0;
            
                while (index < actualSize)
                {
                    Element tempChild = nodeList.ElementAt(index);
                    int printCount = tempChild.Q("edit[field=print_count]").IntegerValue;
                    index++;
                    
                    System.Collections.IList row = getPrintData(tempChild);
                    List<PrintData> printData = PrintHelper.ListMapToPrintData(row);
                    foreach (PrintData data in printData)
                    {
                        PrintTemplate.SimplePrint(pt, "条码", data, printCount, string.Empty);
                    }

                }
            }
            // With any checked row, only the checked rows are removed. Otherwise the whole list is
            // cleared and the id lists and total are reset. Either way the code first sleeps one
            // second on this thread.
            if (autoClear)
            {
                Element ele = Q("#goods_list").Q("tr:checked");
                if (ele != null)
                {
                    System.Threading.Thread.Sleep(1000);
                    Q("#goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(true, true));
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                    Q("#goods_list").ListViewClear();
                    saveGoodsSpecId = new List<int>();
                    saveGoodsSuiteId = new List<int>();
                    Q("#total_num").SetValue(0, true);
                }
                DisplayTotalCount();
            }
        
        }
        
        //返回作为打印数据的List
        private System.Collections.IList getPrintData(Element tempChild) {
            // The dictionary keys are the field names a template can reference, and every value is
            // read as the row's string value. Adding a key twice would make Dictionary.Add throw.
            List<Dictionary<string, object>> ret = new List<Dictionary<string, object>>();

            Dictionary<string, object> row = new Dictionary<string, object>();

            row.Add("img_url", tempChild.Field("img_url").StringValue);
            row.Add("goods_name",tempChild.Field("goods_name").StringValue);
            row.Add("short_name", tempChild.Field("short_name").StringValue);
            row.Add("spec_name", tempChild.Field("spec_name").StringValue);
            row.Add("goods_no", tempChild.Field("goods_no").StringValue);
            row.Add("spec_code", tempChild.Field("spec_code").StringValue);
            row.Add("purchase_no", tempChild.Field("purchase_no").StringValue);
            row.Add("purchase_warehouse_name", tempChild.Field("purchase_warehouse_name").StringValue);
            row.Add("purchase_num",tempChild.Field("purchase_num").StringValue);
            row.Add("purchase_remark", tempChild.Field("purchase_remark").StringValue);
            row.Add("spec_no", tempChild.Field("spec_no").StringValue);
            row.Add("position_no",tempChild.Field("position_no").StringValue);
            row.Add("provider_goods_no",tempChild.Field("provider_goods_no").StringValue);
            row.Add("provider_name",tempChild.Field("provider_name").StringValue);
            row.Add("address",tempChild.Field("address").StringValue);
            row.Add("provider_no",tempChild.Field("provider_no").StringValue);
            row.Add("brand_id",tempChild.Field("brand_id").StringValue);
            row.Add("class_id",tempChild.Field("class_id").StringValue);
            row.Add("retail_price",tempChild.Field("retail_price").StringValue);
            row.Add("stock_num", tempChild.Field("stock_num").StringValue);
            row.Add("market_price", tempChild.Field("market_price").StringValue);
            row.Add("barcode", tempChild.Field("barcode").StringValue);
            row.Add("cat_string", tempChild.Field("cat_string").StringValue);
            row.Add("washing_label", tempChild.Field("washing_label").StringValue);
            row.Add("custom_price1", tempChild.Field("custom_price1").StringValue);
            row.Add("custom_price2", tempChild.Field("custom_price2").StringValue);
            row.Add("prop_goods1", tempChild.Field("prop_goods1").StringValue);
            row.Add("prop_goods2", tempChild.Field("prop_goods2").StringValue);
            row.Add("prop_goods3", tempChild.Field("prop_goods3").StringValue);
            row.Add("prop_goods4", tempChild.Field("prop_goods4").StringValue);
            row.Add("prop_goods5", tempChild.Field("prop_goods5").StringValue);
            row.Add("prop_goods6", tempChild.Field("prop_goods6").StringValue);
            row.Add("prop1", tempChild.Field("prop1").StringValue);
            row.Add("prop2", tempChild.Field("prop2").StringValue);
            row.Add("prop3", tempChild.Field("prop3").StringValue);
            row.Add("prop4", tempChild.Field("prop4").StringValue);
            row.Add("prop5", tempChild.Field("prop5").StringValue);
            row.Add("prop6", tempChild.Field("prop6").StringValue);
            row.Add("ggremark",tempChild.Field("ggremark").StringValue);
            row.Add("gsremark",tempChild.Field("gsremark").StringValue);
            row.Add("expire_date",tempChild.Field("expire_date").StringValue);
            row.Add("production_date",tempChild.Field("production_date").StringValue);
            row.Add("batch_no",tempChild.Field("batch_no").StringValue);
            row.Add("validity_days",tempChild.Field("validity_days").StringValue);
            row.Add("sodremark",tempChild.Field("sodremark").StringValue);
            row.Add("direct_sales_combination", tempChild.Field("direct_sales_combination").StringValue);
            row.Add("direct_sales_type", tempChild.Field("direct_sales_type").StringValue);


            // A single row in a list, which is the shape ListMapToPrintData is given.
            ret.Add(row);
            return ret;
        }

        private void OnBarTenderPrint()
        {
            // Same checks as native printing, except that emptiness is judged by child count. A
            // size of 1 is the header alone.
            int warehouseId = Q("#warehouse_list").IntegerValue;

            if (warehouseId == 0)
            {
                ShowErrMsg("请选择仓库！", false);
                return;
            }
            string printer = Q("#printer_list").StringValue;


            if (printer == string.Empty)
            {
                ShowErrMsg("请选择打印机！", false);
                return;
            }
            int templateId = Q("#print_template").IntegerValue;
            if (templateId == 0)
            {
                ShowErrMsg("请选择打印模板！", false);
                return;
            }
            Element tbody = Q("#goods_list");
            int size = tbody.ChildrenCount;
            if (size == 1)
            {
                ShowErrMsg("没有需要打印的数据，请添加！", false);
                return;
            }
            // BarTender is looked up again at print time, so it may have been closed since the
            // template list was built.
            dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");
            if (bartender == null)
            {
                ShowErrMsg("请打开BarTender条码打印软件！", false);
                return;
            }
            dynamic dataFormat;
            try
            {
                dynamic Formats = bartender.Formats;
                // templateId is the 1-based format index stored as the option value. Setting
                // UseDatabase to false makes the format take the named values added below.
                dataFormat = Formats.GetFormat(templateId);
                dataFormat.PrintSetup.Printer = printer;
                dataFormat.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！", false);
                return;
            }

            // Fast print skips the confirmation so a scan can print at once.
            if (!fastPrint)
            {
                if (!Confirm("确定打印条码？", "提示"))
                    return;
            }

            // Header cell texts become the value names for each column. The column whose header is
            // "图片" is read as the image. With no such header, imgPatchIndex stays 0 and column 0
            // is read as the image.
            var theadTr = tbody.Child(0);
            List<string> headers = new List<string>();
            int imgPatchIndex = 0;
            for (int i = 0; i < theadTr.ChildrenCount; i++)
            {
                string text = theadTr.Child(i).Text;
                if (text.Equals("图片"))
                {
                    imgPatchIndex = i;
                }
                headers.Add(text);

            }

            for (int i = 1; i < size; i++)
            {
                Element element = tbody.Child(i);
                // Rows with a print_count below 1 print nothing.
                int printCount = element.Q("edit[field=print_count]").IntegerValue;

                if (printCount < 1)
                {
                    continue;
                }
            
                for (int j = 0; j < element.ChildrenCount; j++)
                {
                    string value = string.Empty;
                    if (imgPatchIndex == j)
                    {
                        // The first child of the image cell supplies its src. When that yields no
                        // data, a fixed built-in value is sent in its place.
                        string messyCode = element.Child(j).Child(0).Attr("src");
                         value = GetImageData(messyCode);
                         if (value == null || value.Equals(string.Empty))
                         {
                             value = "iVBORw0KGgoAAAANSUhEUgAAAHgAAAB4CAIAAAC2BqGFAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAACxIAAAsSAdLdfvwAABgrSURBVHhe7V1peFPVuu7z3B/331WbOU2T7OwpadO0mZMOFJBZxOkKqAyOHCeUKh5REHBAiqgggsdZOI+I4gjKRQVRPEdwBqmAR1BooaXQ1o6Zp/uttdPapkmbpGlSab/nfaBt9l7Du7/1rm8NeyUrNGJpsRGi02QjRKfJRohOk40QnSYbITpNNkJ0mmyE6DRZViAQgP+8Xg/+NVhVdeS1V7dUrnwGsKpy3ZDGyvVPrFq/fHnlM88853A4AwGv1+fxJmBBuMHrdUKt6+vPrXw8NVWurFy7atWaTZu2VFUdxZSGuc2CDLnf686cvWvBIpN5Aqu2q9U2tWbIQ12iIk2EqnDXrr1cFZK2+Xffp1Do1VDxiCwSh0Zjy8u3afJsFvPYhfc+2HCuicsiy+dzw3+f7NzL0BY+X02RVoaxMIx56ENFFonF5KZ/vgnld7kcLqfX5XK74janq93jcYeCoYp7FvEFyojEBwBgzwagSIuQx2jzbJ/v+RciGhpOTc1phrLk5uhYxsIyZvzvEIeNoewCHvPk6ucQy+4OTLQnIaJdbgfcu/qJDQI+xdAprTVtxbCpGXtujjZPbT1T15AVCAZAMcCXGfav4cgMA23OxuNRCxcuB6ZAAV1OB2bOiRGvwb2vb3lLLFaTpLFXFgOE6U+wZgGfXXTfw1mHqo6YTOPBz/EHETcMRbCMXcBn5lw/z+P1+f1epzMBcjmDW4DlPV98rlQWKZUGaMQRWaQUJlpltZknZL3y8mYNW8wy1kj/B2D/R0C/Qg0zDpOaNYuF6imTpjc3twSDPmfYlxMwp6sDWK6qqirQmuUynRpVPCKX5NCTuu6gbXnq4qzlDz8BMUYMdwY3t5KUSakEmDMNI0EYRCKNzTr+5O+ngaxkWHY6g0FvTXVdsXUqn5dHEJZeuSQDQmkmSQsdUxJMEI1kLV26UqOx9/oMPSKaMYglNEUVGQyjDMZR6N9MokxXaLPZxv7w40+Y5YQVAwwEvaWl9cbrb6NVZqNxTK8skoKxHMghIQQSsTQdnWtgOGv5slV5GpCO7q5uB0BHnCvTVCx44OCBqtrautOna09n2mpqahobG6H3xr6cDNFut7ulueX48d9rU1mdWrCDBw/Nv/NemVSD9LY7mRjAcNay5ZUQY/d4AjQKA8US5p6KB8F3wPx+PwwgM27BYMDv8yXFcNigHbjdrnByKTWOqPl3/F0qhvitG5kYwHDWsmVAdIR0WKAh0EzhkSO/ws0Q2KModcT6NKcT9bEHfqxSETqKihSQGNLBmAmFwWIZc+5cgw88CLE8AC8aLgbdrOf0qTpDUbmKgJCxO5+d0gF9IvSY3WBWKMwmy5i6ujOY6BGLy3A8c1pfNFqpAj3ozieOOsCje0cdSoXZbB4hOjHjiDYUjSZU+gg+Y0mHhVCYzOaxw4Zot8vZDWjCpKMTCVgX0SPSEcU8Hk8oFI4ZuswfgFpDoJ5YzxT406NHpAMbBHlgECwCp/Dr4Z+P7fho98bXtrz4wqbNr7+z57Ovqk+ikSeY18vNpcTFuD/gqa09YzZeTCiLIvgcjtIBnHm9aAq+uubkmrUbLplyjUZtl+Xki4SsUMDA6C5XVqAvHDNn9t/efe99IBmudLraMN39WCDoqautt5jGqQh9BJ/DTjqAr1Aw5PMFNqx/WacrzeYxOTlGkjL2qD5tIgizWMIKxcTkSZd/thst33S6dl/GEW02jVMShT0S7JKOPI295xOAOBo8+nwjGrEcCtXXn7t25s38C1ml3MgyaGKSW1Hqqj43lcYydoa2yyT5Mql69RPr4uG6T4+OOWA536SDY7mu7uzECVcJ+FTnjESfM5zoGiupMvKyiSWLV8DtHg9KJ5xiLxuRDmQer9vt8sy8+iY+n2JYNKXZVdluP0cBw5phSC3gURvWvwRch5OLZvFIR1SPPp+IRu68ds0G/kVs1Nm1/mAllSaVsuCH7w9COrGcuh+PPu+lA2gJBALHfzuWl2dVKU09axo/rBCQzLr2Vr8/4Pa0Q6rh1LvZiHSgEO3xyid5fJZhImqaAEjaKJcX7N/3QzAUiLrcPtylw+fztra2jSmfpsiFqoFu9Lm+1ycEfHrZQ5VIqZ1RaBnm0gFjk+C33xyAylNk0roRBoxlLpk0HY/bY3r0sJUOtO9tyxvvisUs1aOOyUCl0hfpSmGAHgzG9OhhKx1otL12zXMiIdOzjsmAJk0Mqf/xB7Q6HE6+mw1z6UCB3ROVz4qEbM86JgOaMhGKgn1ffQNyFE6+mw1z6UBEr1/3slDIwNCjZzUTBkUZGMpw8EBVKOQPJ9/NkpAObvbu/CH63Xd2SMUadsA7GUnCYNSPPn26zu9PvDMEoqPNR59PGh049NMvNK1H/og21KIppOSQI9VeedlcoASPWSKti2iCiDYffd5HHV4vuLV3yiXTpTkaGg1YkhQQtC9UQD+1egPuCWOODIetdLi5XY3PP7+Jz1OpGXv07Zz9w4rDcNORw/8JBgN4L3akDXPpQM4HtWg411RsG6fMNaBN7D0rGw9YupTPYyoqFmJ3jm7DXDo4Q13iW2++J+RRaBtRYuGHGa7PzdXpCkedqD4ZCPj7mL2rrT1jMl48BKWDW9tPgznd+EWKvy9cln0RwdBQR27Td79AKwOEUpcj1Xy4fTek0MfEvz/gPnu2wW6dSCiLItLJsHRAoaGngtJ7fe4+KpASc7rafT6v2+2dN28BcE2RUH9rRK17Aa6xy3O1Egmz8ZW3kWi4+9qDCEQ3NPxRYp+sVBZGJJVJ6QBifX5XS2vjmqf/0djYGAwGB5drJzxLVyDghShk6cOPS3JosYSFymIZQeLQkwH0d5Iy8niMtqB02/ZdiGXU+PoqISa6qdg+WaHURaSWMemAOns86P3GBxY98t//pZgz63aHwxkM+h2Jb+KP1/DLcU5Xm9eH2tCu3XumTb0WRjFCAa2QF5AqA02ZGcoMg2xSZczN0Ql4NEXq58+/9/cT1Z2+3I8fcESDR0eXjmjbdpF0mAaRaFRiKP1LL/5TIGCgbnwePXvOvA5nWyAYs6tJmeH0IXeP2/fpJ3sqFtw/unyShjUR8kJCUUCpCgsLSi679LrKx9ccOnQYLguFuKbWf6m6PDqmdEQjehClw+lE/dKuT/6lyNURqiJopKCG0Eivmz2vvaMjhDQkfOXgGXDn8SC6wVpbW44e/XXfV99/+eVX333348kT1V4fKiE3cxT/g+8mHdGITqN0QIkdUG6owZGjR3TaEoXMiF+KwpnSpbxsZtbsG9Fb3UhDEttgmIyhLY0w7vBAV9F9+x0omMcLuTujjkr6sKEjHeAbbdDpNTU2jx03SSJRs0xxRL58PjlrzjyHy+kPoC0U4fv+IjZUpAN82e8P+LyBObPn8QUUw6I3ZXrma2IYK49Hz7v1bp/P7/f74m+2Q8GSlo5UTvwDZW6sicuWruRnkywNOUYbMtB2lirh81QVCx4E3/cNfnydQhsq0gEsb9y0WSSCMCMyuwjQNIpDHlr8KNwSz+7CIWIZlA6OICAKdeKff/a1QlFEEMZeihEFENUKeepVK9HuQo/HkwqqIYnBfWCZkw7UawPL7UDW8WPVRbpyuUwf9ySDlVbZRQL1+mdfgNvdiOqBxSFQGBgculzBUBASBINRYmpfOMucdDhRqw8EvU3NrRMmXiES0WxCJ1WwZhVpEImoV17ehLluH4hfQ6vitvgfPvLLO+9t2/7RzpqaGvgVN5fUcJ2sdAyUaOSDUA2/P3jTzfP5AhKHGT1y6R/ANWHIleZt3fo+kIJTxWknaEAl3F5fX3//fQ8xjEEkpsQSWpdftm7ti0B+qrqBTEkHhBloaeOxR9dAFMHS6DSFiFzigZqxq5RGpVz74Yc7MdfJNHYIFT/++FObZYyQpyFVZnw8hlUpN/IuUj36yGrOr8OXDsAyIx1ABlRg85a3RCI1ScY6XyE+sGa5XKciivbs/jek6XS1hvOI2yBSXLvu2f+5QEJR3Ib+cLIUZRQIqKdWr8dcDzSU7MejYxA9AOmAsStuqv/ev58g9EqlHs9mDAzAda5eQ9v37/sGUg5nFJ9BYdxutF9p5RNPw8iz80Xt8LOHbkAs1Lz4Au4GYEyOuE6S7jRLB5JmKPSJEzUm0yiZlDvipUfiyQHSkcu0Om3ZTwfRpBoOQuJlBOjz4Dexlix5RMAn0FFVSMdQwSBZUmnNkbCbN2+BC9BUaoJTHF2WnHQk6dHQuUOY0d7mmDplhkjEsgP35W6AoCVHlm8ylf9yFB+7kMjEE3ANdQmFghX3PAB+TffY4GEjiKJced4HH3yEuEZbcpNx6rRJB/iykzu18M7b7xVkkwPZqhIL8OSkIm2JbcqJ39F8fGdLj4sXuBh6RY83cMu8u/ng1+E0TQxrAGlSKPSkUv/Zri87k03Y/AHXObTWPmmQpQO1ONQ8n1y9VshXqdFsRmpEIwJqulQsyB8/7tL6s2cxKQms8AKDME6BW2Zdd7OAr0IJIg0xsYxZzRTLZQY1Y9q3H3UD+JCbxMzn9/zR1Dyq9BKlYjClw+lES1Nvv/2+NIchqbjG2cnCwrBWgZCaNu3q5j9aYaCHuY7XnK52GLm0trRfedUsgZBkWah7uOXBzyBN2gLbwYOHEvdrj8/rbW1tHV1+KcRI3UqLkDLpgDJByb79+gBLQRtELRG1x86ePcVgjbix24R8dvr/Xt/R3oFPWYqbFDRehdDTf66hacLEy8XirvEq0hAkTdICs3HML0ePJci1G73D0RKb6IFLB54zCp46VWOzjJVJCqEN4u0Qxog0Uwe0NQtGHJCRgEddP/cOFFN4wanji0NwUMGFRqdO1Y0qnazI5c4KBUCZkYZAN1BaMq66+mQiXP9JtEJe2K20CFg6BjYEh3L4/b6ODscVV80UQkvstWgyaIDmglbyL7hACYNPYASfUBqPhYmDxwN3fbR9d05OXq9j1IpFEmbchKlnzzZgrh1xsN1F9NTUSwew7ME7YCruWsLnMViXB0+ao0MuL7BZxjc1tfh8ARDKcMniMkcw5K6pOaMrKFNFnhkDPaRdKFBPm3pNc3NrMBSPNA2WdLRjIJafXfeSkE8zFBQumdmMgcFGEmZj0bi603/4IbxKyJBS+w7//B+GMkd5YQudlVss5Ktnzry+w9ERCPR7PGfS0tH3xL+7DbpvYHnb9k+lOWoVCR0U3Dg4vV9MWCFOEAiZuXPu8PtgAA0yHW9Mhh0UBaMPLV4hFrO9UgbgutB2vkB10y23ezxoEbNPrgdHOnAHGDrw488ajQVCfZYuGYzhSd+A1i2T6Qr11iNHj4LHhUsWr6EwacvmbTJJAYWC0cjEO2FjaBsvm15w1+IgOuijj4mnQZAOyAxC0bq6+rLSCTnSPDUoRlJToAMEoTCQROHevdxYLoHxhcOBl9a+2EsoCgk5hBl9DqxoK0vZBDxmMV7DjH2SRKqlA7JBGwHcrqtnzBagXQPgyCgASKtu4MUXqYR5e+u2RFnm2uKhn37Wam2yXC2MfSIT7wFcLzShauPxiRUrn4J73WhhrTfXKZUOyICbcrzv/kU8npxh4MZ0KwYAojGBgHmWW050o22icRqUH0L+2tr60uJJUnEBGqqwEG/E4yI2krRA37j+mVdRpojqiFxTLR2QzfP/2CgUUDSFRg0RN6YDtI2fTT6w6GEoCW7I4YL1a+DLIOWtba2XTZsBlOGBFSQY/wviKMKRCPM2vvYGfsARXKdOOrA7hD75eLdCVqBS4XF2ehUDhieQqYBP3jD3Nh/6ChVvuGRxGBQebgn4gzfdcidPoIIhSUTi/YHTEAtBmCDKejO8hglxThfXKZIOjuXDhw/r8ksJ9MpNBhQDWjooxpTJV7a0tAYDIM0JTNpxe0cfWrwKDaxoqG+SAyvwayVawzTs2L4Hc901HE2FdHAzXg3nmseOuVQqzlOzGYgxILaRSfNs1vLq6lNQw/gVA4oPzRxu2bDhFaR4+KWKiMQTApREKdfTpOnzL9AaJnbqNohl+peOvl+tAHfw+txer2/urNsEAhoab8+L0wHIVJ5bkK8xHzjQdapRnEzDZaj3fufdHRIpqyJRUhGJJwHQEIhY1HnGb787gMoDg2R3R5d05MoLIq4Pv1oRVTo690d73R48glryqJBHw8OJuDINgEwJZZEiV/vJzs/DtYrbuPOzv/ziO1KlVyiKWLoUf41LZBZJgGXNMll+UWFZ1SH0nVjw6JOWDiD6LCgHpPLaa5tFQggz4KO0hxm0DRq7WKTauGkzlAR7aDy+DJF1BzdJcOTosaLC0lyZFhU+lWGSGSRUKsmzWsccP44mVL0+Twue+E9QOsxjauvq4f49n+1VKPLROxADeJE6OaBmTlt4fHJF5ZNQEk8CITOoC5olP1PfUFY+WSxhe551lxJwUZBFJGHLyifVnD4DJWxqbSkfnZh0mEym0e3tHb///luRrixXls+yEN90XzlOA5Av8Hnk/LsWBYFlLyIvTGN/BgEJRHLtbY4rr7wOOkA8S54axegFaCLFIiE9ceLljU0NHp+vfFSM8C66dCj1ZaVTT5w8dcnUKySifDSbgbUyfUCTJ3bgaMb0GxwOt9/viV+a4XF4vO5AIHjrrRXwnHCCg6p4VjVjFfCpq6fPbmxsnjRxukLetWQTRizpMKlIfXHJ5OkzbhBLGRhn0+jLb9IqGqzaKpaoR4+99Ny5P0AB8GxGXO6MQ2a0dLJ0+QrQHCh2esIk0BChiL72ulvHjb8q5rvgvaUDHgJDmxVyPX4HYpAaXVSEXQDESm8oPfrLb0AZWmFwgnDEMw5EDwNuef6Fl4QigibBkdO04oOH8na5DB0HhNjr+WlM6QgD9dGD2uh6w8bSJUp5EUXq9331HVDmcLUg+oDAOBwaRANu+eD9nbIcLcRz6S08cG1laOSUvT6KLR2ZAsNaVSqzJEf97rs7sC/DADfefV8gGnDL/n3f0SqDQlGY9oEVzo6N+GMYYemI6dHpQ9gLaMoMPfiGDXgqsvuMTT8GJCOWfz32q75wVK40MozNOJBHDw2iASAaxfxsdsmDK4Gy2AsZUQwPTIJn65suHjNNLFKrWVCMKO03gxgK0sG1OOg97DwBefPNd3k9ATzBEu+iCTwPn9/jcDhnXn2jUEAz6jQrRlzIuHSA33GuZxcJNdMum97W1oa/dzMByfD5vMFgaP6d9wh5dKr2YqccGZcOE8vqWdaaI9YV2yaePlWLQ+YEWHa7Uci8YsVqtA03MxtL4kIGpYNr4Gg0IZNr8/Ot4X38iSyzulxomfXVl94QCmm0fxWFGUNRNwAZlI6wYhBKk0Kh3bULz38m4st4zij0fzs+lucUqZQ43ofGMYg7KweETEkHVgzGQqlsUpF28+tbgTIUOyQSzcEtX3/zPcMY0fAVHRsIyXYp/pBDpqQDFMNCMUY+n1y9Cp1AiVeUwyT2aw48l//b8ZNGY7k0J69bmDFEdQPQJR0lEU9gkGFlaTufRyxciL7T1pPIi6ugGMGgv6GhcfzFl0uE+egIzCGsGF0AhrOWLl2Vpy5L654u1izkUdfMuMXjdvljH4zY2+DKQMDndrtnXjNXKGDZ8MaMoasYnbBq1GVZjz32FJIONEhPR9OD2EAsVk8cf2VTYzP4ZkK+7PWi12QWLFiczVfh5R4rTnPoKgYHhjWxIB2vv75VowEvMySyZydJwIBClpNvMo49fqy6c5Y5HoOn4XB7UAdY+fizgmyGoaD3G6IhczSYtVpb1vHfTpSUTMGTioO75whaEDrsltZ/+80PQFn8LLucHS43WmZ9beObIhFNkUiRIxIfsgCWFTL9pZfMzIIKrKh8OptHgodH+HwKAYpBEPpcaf5HH34KOYY5jMs6uBd7du78Qq7QKtEBNpxi/BWAKb3wAmLrm9uyAkFvW3tbsX2iWMgO2lyBjaZMQgH54vPcEScJBHPcloEff6jSsGaFvEhNl6IDrlA58d6B7uD+GPFR9z92/3vER6n6O/cR+gFVnKHMF12ovGHufKhCFvdS8dEjv5aPmsrLJpVKHRP5itIAYWWoEoGAfORR9OVHCZ3WAFeClB/77YTRVCKRsDRlpUjLkAcqJEHoJGJGLGDunv9ARzvqXYBotPwDFgyF1q1/ecKE6brCck2eHUIRjcY+cKg1drnc8OCSx7lcEjWvN3DtdX9j1cVW22SLbcJfANYJxSWTJ0y6vKJi0df7UW/EGdLoEUuDjRCdJhshOk02QnSabIToNNkI0WmyEaLTZCNEp8lGiE6LhUL/D26eR3LoUkU0AAAAAElFTkSuQmCC";
                         }
                    }
                    else
                    {
                        // For every other column the cell's displayed text is sent under that
                        // column's header text.
                        value = element.Child(j).Text;
                    }
                    ControlUtils.AddPrintInfo(dataFormat, headers[j], value);
                }
                // Operator name, number, real name and print time are added for every label,
                // together with category data from the row's cat_json.
                ControlUtils.AddPrintInfo(dataFormat, "打单员", Session.Username());
                ControlUtils.AddPrintInfo(dataFormat, "打单员的昵称", Session.Username());
                ControlUtils.AddPrintInfo(dataFormat, "打单员的编号", Session.GetEmployeeNo());
                ControlUtils.AddPrintInfo(dataFormat, "打单员的姓名", Session.GetEmployeeName());
                ControlUtils.AddPrintInfo(dataFormat, "打印时间", Session.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ControlUtils.AddCateJson(element, dataFormat, "cat_json", "类目", "类目属性值");
                try
                {
                    // printCount identical copies are printed for this row. A BarTender failure
                    // stops the loop, leaving later rows unprinted.
                    dataFormat.IdenticalCopiesOfLabel = printCount;
                    dataFormat.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowErrMsg("BarTender调用失败！", false);
                    return;
                }
                // With white printing on, a blank label set with the same copy count follows each
                // row except the last child. With 3 data rows (size 4) the order is row 1, blank,
                // row 2, blank, row 3.
                if (printWhite && i != size - 1)
                {
                     try
                     {
                         // Every header value and operator field is emptied, so the blank label
                         // reuses the same format with no data.
                         foreach (string s in headers)
                         {
                             ControlUtils.AddPrintInfo(dataFormat, s, string.Empty);
                         }
                      
                         ControlUtils.AddPrintInfo(dataFormat, "打单员", string.Empty);
                         ControlUtils.AddPrintInfo(dataFormat, "打单员的昵称", string.Empty);
                         ControlUtils.AddPrintInfo(dataFormat, "打单员的编号", string.Empty);
                         ControlUtils.AddPrintInfo(dataFormat, "打单员的姓名", string.Empty);
                         ControlUtils.AddPrintInfo(dataFormat, "打印时间", string.Empty);
                         ControlUtils.AddPrintInfo(dataFormat, "类目属性值", string.Empty);
                         dataFormat.IdenticalCopiesOfLabel = printCount;
                         dataFormat.PrintOut(0, 0);
                     }
                     catch (Exception)
                     {
                         ShowErrMsg("BarTender调用失败！", false);
                         return;
                     }

                }

            }
            // Same auto-clear rule as native printing: checked rows only if any are checked,
            // otherwise the whole list.
            if (autoClear)
            {
                Element ele = Q("#goods_list").Q("tr:checked");
                if (ele != null)
                {
                    System.Threading.Thread.Sleep(1000);
                    Q("#goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(true, true));
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                    Q("#goods_list").ListViewClear();
                    saveGoodsSpecId = new List<int>();
                    saveGoodsSuiteId = new List<int>();
                    Q("#total_num").SetValue(0, true);
                }
            }
            DisplayTotalCount();
        
        
        }

        private string GetImageData(string path)
        {
            // Drops the first seven characters of the src and treats the rest as a local file
            // path. A src that is null or seven characters or shorter gives an empty string.
            if (path == null || path.Length <= 7)
            {
                return string.Empty;
            }
            path = path.Substring(7);
            string type = path.Right(4).ToLower();
            if (type.Equals(".png") && type.Equals(".jpg") && type.Equals(".gif"))
            {
                return string.Empty;
            }
            try
            {
                // The limit is 524288 bytes. Larger files give an empty string rather than being
                // sent.
                const int MAX_FILE = 1024 * 1024 / 2;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length > MAX_FILE)
                    {
                        return string.Empty;
                    }
                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                    byte[] buf = new byte[fs.Length];
                    // A short read also gives an empty string, so only a fully read file is
                    // encoded as Base64.
                    if (fs.Read(buf, 0, buf.Length) < buf.Length)
                    {
                        return string.Empty;
                    }
                    fs.Close();
                    return Convert.ToBase64String(buf);
                }
            }
            catch (System.IO.IOException)
            {
                return string.Empty;
            }
        }

        [DblClickTR("#goods_list")]
        private void OnDoulbeClickRow()
        {
            // Deletes every checked row after confirmation, then recomputes the total.
            if (Confirm("确认删除？", "删除记录"))
            {
                Q("#goods_list").A(":root>tr:checked").ForEach(o => o.Destroy(true, true));
            }
            DisplayTotalCount();
        }


        private void ClearWaitPrintBarGoods()
        {
            // In fast print mode the list is always cleared without asking, so each scan holds
            // only the goods just added. The total is not reset here, and callers follow with
            // DisplayTotalCount.
            if (fastPrint)
            {
                Q("#goods_list").ListViewClear();
                saveGoodsSpecId = new List<int>();
                saveGoodsSuiteId = new List<int>();
            }
            else
            {
                // Otherwise clearing happens only when the clear-list switch is on, data rows
                // exist and the user agrees.
                if (clearGoodsList)
                {
                    int size = Q("#goods_list").ChildrenCount;
                    if (size > 1 && Confirm("是否清空待打印条码货品？", "仓储管理系统"))
                    {
                        Q("#goods_list").ListViewClear();
                        saveGoodsSpecId = new List<int>();
                        saveGoodsSuiteId = new List<int>();
                    }

                }
            }
        }

        [SelectChanged("#warehouse_list")]
        private void OnSelecWarehouseChange(Element e)
        {
            // In either pull-in mode the rows belong to the old warehouse, so they are dropped
            // before the change.
            if (isUseStockinDetailAddGoods || isUseDirectAddGoods)
            {
                Q("#goods_list").ListViewClear();
                saveGoodsSpecId = new List<int>();
                saveGoodsSuiteId = new List<int>();
                Q("#total_num").SetValue(0, true);
            }

            Element goods = Q("#goods_list");
            int warehouseId = Q("#warehouse_list").IntegerValue;
            // The new warehouse is saved, and the zone list is rebound with that warehouse's saved
            // zone. OnZoneChange then saves the zone and refreshes positions.
            LDB.Cfg["stock_barcode_warehouse_id"] = warehouseId;
            Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);
            Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + warehouseId, 0), true);
            OnZoneChange();
            if (saveGoodsSpecId.Count > 0)
            {
                // Stock numbers of existing plain spec rows are refreshed for the new warehouse by
                // rec_id. Rows not returned keep their old number.
                RowSet rowset = DB.Rows("wms.StockBarcode.querySome", saveGoodsSpecId, warehouseId);
                foreach (Row row in rowset)
                {
                    int recId = row["rec_id"].ToInteger();
                
                    Element tr = goods.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=1]", recId));
                    if (tr != null)
                    {
                        tr.Field("stock_num").SetValue(row["stock_num"].ToGoodsNum(), true);
                    }
                }
            }
            if (saveGoodsSuiteId.Count > 0)
            {
                RowSet rowset = DB.Rows("wms.StockBarcode.querySomeSuite", saveGoodsSuiteId, warehouseId);
                foreach (Row row in rowset)
                {
                    int recId = (int)row["rec_id"];

                    Element tr = goods.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=2]", recId));
                    if (tr != null)
                    {
                        // A null suite stock from the query is shown as 0.
                        if (row["suite_stock_num"] == null)
                        {
                            tr.Field("stock_num").SetValue(0, true);
                        }
                        else
                        {
                            tr.Field("stock_num").SetValue(row["suite_stock_num"], true);
                        }
                    }
                }
            }
        }

        [SelectChanged("#zone_list")]
        private void OnZoneChange()
        {
            int warehouse_id = Q("#warehouse_list").IntegerValue;
            int zone_id = Q("#zone_list").IntegerValue;
            // The zone is saved under a key that includes the warehouse id, and then default
            // positions are recomputed for every row.
            LDB.Cfg["stock_barcode_zone_id" + warehouse_id] = zone_id;
            DefaultPosition(null);
        }

        private void DefaultPosition(List<int> specIdList = null)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            int zoneId = Q("#zone_list").IntegerValue;
            // Without both a warehouse and a zone there is no position to look up, and existing
            // position_no values stay as they are.
            if (warehouseId == 0 || zoneId == 0)
            {
                return;
            }
            List<Dictionary<string, object>> specs = new List<Dictionary<string, object>>();
            if (specIdList == null)
            {
                // With no id list, every row's position_no is blanked and each row's spec_id is
                // sent with defect 0. Rows with no spec_id field value, such as suites, are left
                // out.
                foreach (Element element in Q("#goods_list").Rows())
                {
                    var fields = element.Fields(true, new string[] { "spec_id" });
                    fields.Add("defect", 0);
                    if (fields.GetValue<string, object>("spec_id", null) != null)
                    {
                        specs.Add(fields);
                    }
                    element.Field("position_no").SetValue(string.Empty, true);
                }
            }
            else
            {
                foreach (int specId in specIdList)
                {
                    specs.Add(new Dictionary<string, object> { { "spec_id", specId }, { "defect", 0 } });
                }
            }
            if (specs.Count == 0)
            {
                return;
            }
            // Each returned spec's position_no is written to every row carrying that data-spec_id,
            // so duplicate rows for one spec share a position.
            RowSet rows = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specs);
            foreach (Row row in rows)
            {
                int specId = (int)row["spec_id"];
                int positionId = (int)row["position_id"];
                string positionNO = (string)row["position_no"];
                Q("#goods_list").ForEach(tr => { tr.Field("position_no").SetValue(positionNO, true); }, string.Format("[data-spec_id={0}]", specId));
            }
        }

        private void LoadGoodsSpecInfosBySpecId(List<int> arrSpecIds, List<decimal> numbers)
        {
            List<int> arrIds = new List<int>();
            int wID = Q("#warehouse_list").IntegerValue;
            int zID = Q("#zone_list").IntegerValue;
            RowSet rowset = DB.Rows("wms.StockBarcode.querySome", arrSpecIds, wID);
            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            foreach (Row row in rowset)
            {
                int recID = (int)row["rec_id"];
                int specId = (int)row["spec_id"];
                Element tr = tbody.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=1]", recID));
                // numbers runs parallel to arrSpecIds, and the first index of the spec is used.
                // With ids [11, 12] and numbers [3, 1], the row for spec 12 gets 1.
                decimal count = numbers[arrSpecIds.IndexOf(specId)];
                if (tr == null) {
                    Element newTr = specClone.Clone();
                    tbody.Append(newTr, true);
                    newTr.Bind(row, "rec_id", "wms.StockBarcode.querySome").SetAttr("type", 1, true).SetAttr("rec_id", row["rec_id"], true).Field("print_count").SetValue(count, true);
                    newTr.SetData("purchase_no", string.Empty, true);
                    saveGoodsSpecId.Add(specId);
                    arrIds.Add(specId);
                }
                else
                {
                    // An existing plain spec row gets the number added to its current count, for
                    // example 2 plus 3 gives 5.
                    int pCount = tr.Field("print_count").IntegerValue;
                    tr.Field("print_count").SetValue(pCount + count, true);
                }
            }
            if (arrIds.Count > 0)
            {
                DefaultPosition(arrIds);
            }
        }

        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            var args = new StockInOrderSelectParams() { WarehouseId = warehouseId, Multiple = true };
            if (this.DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, args, null) != IDOK)
            {
                return;
            }
            int stockInId = args.stockInId;
            // The dialog can change the warehouse. The selector and zone list then follow the
            // dialog's choice before goods are loaded.
            if (warehouseId != args.WarehouseId)
            {
                Q("#warehouse_list").SetValue(args.WarehouseId, true);
                Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId);
                Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + args.WarehouseId, 0), true);
            }

            List<int> specIds = new List<int>();
            foreach (int id in args.stockInIds)
            {
                specIds.Add(id);
            }

            List<Dictionary<string, object>> specArr = new List<Dictionary<string, object>>();    
            // Each detail row from the chosen stock-in ids becomes a spec id and quantity pair for
            // GetGoodsSpecInfosByTempTable2.
            RowSet rowSet = DB.Rows("wms.stockin.Base.getSomeDetail", specIds);    
            foreach (Row row in rowSet)
            {
                specArr.Add(new Dictionary<string, object> { { "spec_id", (int)row["spec_id"] }, { "num", (decimal)row["num"] } });
            }
            
            int providerId = 0;
            // A provider filter applies only when srcOrderType is 10. It is then read from
            // args.stockInId, and 0 means no provider filter.
            if (args.srcOrderType == 10)
            {
                var data = (IDictionary<string, object>)DB.Call("wms.stockin.Purchase.get", stockInId);
                providerId = (int)data["provider_id"];
            }
            ClearWaitPrintBarGoods();
            GetGoodsSpecInfosByTempTable2(specArr, providerId);
            OnZoneChange();
            DisplayTotalCount();
        }

        [MouseClick("#btn_select_order_by_order")]
        private void OnClickSelectOrder(Element btn)
        {
            
            // Entering by-order mode needs confirmation. Saying no returns before the dialog.
            // Saying yes clears the list and locks the other ways of adding goods, even if the
            // dialog that follows is cancelled.
            if (!isUseStockinDetailAddGoods)
            {
                if (Confirm("需清除当前页面已经引入的货品，后续货品只能使用该功能添加？","仓储管理系统"))
                {
                    Q("#goods_list").ListViewClear();
                    saveGoodsSpecId = new List<int>();
                    saveGoodsSuiteId = new List<int>();
                    Q("#total_num").SetValue(0, true);
                    Q("#btn_barcode").SetState(ElementState.STATE_DISABLED,0, true);
                    Q("#edt_barcode").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#edt_goods_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_goods_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#brand_id").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_add_spec").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_add_suit").SetStyleAttr("display", "none", true);
                    Q("#print_barcode").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_select_out_order").SetStyleAttr("display", "none", true);
                    Q("#btn_select_order_by_direct").SetStyleAttr("display", "none", true);
                    Q("#btn_select_purchase_order").SetStyleAttr("display", "none", true);
                    Q("#btn_select_error_barcode").SetStyleAttr("display", "none", true);
                    Q("#btn_select_purchase_order_by_order").SetStyleAttr("display", "none", true);
                    isUseStockinDetailAddGoods = true;
                }
                else { return; }
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            var args = new StockInOrderSelectParams() { WarehouseId = warehouseId, Multiple = true };
            if (this.DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, args, null) != IDOK)
            {
                return;
            }
            int stockInId = args.stockInId;
            if (warehouseId != args.WarehouseId)
            {
                Q("#warehouse_list").SetValue(args.WarehouseId, true);
                Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId);
                Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + args.WarehouseId, 0), true);
            }

            List<int> specIds = new List<int>();
            foreach (int id in args.stockInIds)
            {
                specIds.Add(id);
            }

            List<Dictionary<string, object>> specArr = new List<Dictionary<string, object>>();
            // The detail rec_id is kept for each line because GetGoodsSpecInfosByTempTable4
            // matches rows by that id, not by spec.
            RowSet rowSet = DB.Rows("wms.stockin.Base.getSomeDetailOrigin", specIds);    
            foreach (Row row in rowSet)
            {
                specArr.Add(new Dictionary<string, object> {{ "rec_id", (int)row["rec_id"]},{ "spec_id", (int)row["spec_id"] }, { "num", (decimal)row["num"] } });
            }

            int providerId = 0;
            if (args.srcOrderType == 10)
            {
                var data = (IDictionary<string, object>)DB.Call("wms.stockin.Purchase.get", stockInId);
                providerId = (int)data["provider_id"];
            }
            ClearWaitPrintBarGoods();
            GetGoodsSpecInfosByTempTable4(specArr, providerId);
            OnZoneChange();
            DisplayTotalCount();
        }

        [MouseClick("#btn_select_order_by_direct")]
        private void OnClickSelectOrderDirect(Element btn)
        {
            // Entering direct mode clears the list, locks the other ways of adding goods and swaps
            // the print buttons for #btn_direct. Declining returns before the dialog.
            if (!isUseDirectAddGoods)
            {
                if (Confirm("需清除当前页面已经引入的货品，后续货品只能使用该功能添加？","仓储管理系统"))
                {
                    Q("#goods_list").ListViewClear();
                    saveGoodsSpecId = new List<int>();
                    saveGoodsSuiteId = new List<int>();
                    Q("#total_num").SetValue(0, true);
                    Q("#btn_barcode").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#edt_barcode").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#edt_goods_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_goods_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#brand_id").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_add_spec").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_add_suit").SetStyleAttr("display", "none", true);
                    Q("#print_barcode").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#btn_select_out_order").SetStyleAttr("display", "none", true);
                    Q("#btn_select_order_by_order").SetStyleAttr("display", "none", true);
                    Q("#btn_select_purchase_order").SetStyleAttr("display", "none", true);
                    Q("#btn_select_error_barcode").SetStyleAttr("display", "none", true);
                    Q("#btn_select_purchase_order_by_order").SetStyleAttr("display", "none", true);
                    Q("#btn_print").SetStyleAttr("display", "none", true);
                    Q("#btn_print_select").SetStyleAttr("display", "none", true);
                    Q("#btn_direct").SetStyleAttr("display", "block", true);
                    isUseDirectAddGoods = true;
                }
                else { return; }
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            var args = new StockInOrderSelectParams() { WarehouseId = warehouseId, Multiple = true, Direct = true };
            if (this.DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, args, null) != IDOK)
            {
                return;
            }
            
            if (warehouseId != args.WarehouseId)
            {
                Q("#warehouse_list").SetValue(args.WarehouseId, true);
                Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId);
                Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + args.WarehouseId, 0), true);
            }

            List<int> specIds = new List<int>();
            foreach (int id in args.stockInIds)
            {
                // Stock-in ids already pulled in are skipped. If every chosen id was already
                // added, nothing happens.
                if (!directStockinIds.Contains(id))
                {
                    specIds.Add(id);
                    directStockinIds.Add(id);
                }
            }
            if (specIds.Count == 0)
            {
                return;
            }
            
            ClearWaitPrintBarGoods();
            RowSet rows = DB.Rows("wms.StockBarcode.querySomeByDirect", specIds, warehouseId);
            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            if (rows.Count == 0)
            {
                Alert("当前仓库无该货品", false);
                return;
            }
            // Direct rows are appended as they are, without merging into existing rows or setting
            // type and rec_id attributes.
            foreach (Row row in rows)
            {
                Element newTr = specClone.Clone();
                tbody.Append(newTr, true);
                newTr.Bind(row, "rec_id", "wms.StockBarcode.querySomeByDirect");
            }
            OnZoneChange();
            DisplayTotalCount();
        }

        [MouseClick("#btn_select_out_order")]
        private void OnClickSelectOutOrder()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            var args = new StockOutOrderSelectParams() { WarehouseId = warehouseId, Multiple = true };
            if (this.DoModal<StockOutOrderMultiSelectWindow2, StockOutOrderSelectParams>(null, args, null) != IDOK)
            {
                return;
            }
            // Same flow as stock-in selection, but for stock-out details, with no provider filter.
            int stockOutId = args.stockOutId;
            if (warehouseId != args.WarehouseId)
            {
                Q("#warehouse_list").SetValue(args.WarehouseId, true);
                Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId);
                Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + args.WarehouseId, 0), true);
            }

            List<int> specIds = new List<int>();
            foreach (int id in args.stockOutIds)
            {
                specIds.Add(id);
            }

            List<Dictionary<string, object>> specArr = new List<Dictionary<string, object>>();
            RowSet rowSet = DB.Rows("wms.stockout.Base.getSomeDetail",specIds);
            foreach (Row row in rowSet)
            {
                specArr.Add(new Dictionary<string, object> { { "spec_id", (int)row["spec_id"] }, { "num", (decimal)row["num"] } });
            }
            ClearWaitPrintBarGoods();
            GetGoodsSpecInfosByTempTable2(specArr);
            OnZoneChange();
            DisplayTotalCount();
        }

        [Click("#btn_add_stock")]
        private void OnClickSave()
        {
            // Needs at least one checked row. Each checked data row then gets a print_count equal
            // to its integer stock number.
            var trChecked = Q("#goods_list > tr:checked");
            if (trChecked == null)
            {
                Alert("请选择货品", false);
                return;
            }

            this.ForEach((Element element) =>
            {
                element.Field("print_count").SetValue(element.Field("stock_num").IntegerValue, true);
            }, "#goods_list>tr:checked:not(.header)");
            DisplayTotalCount();
        }

        [MouseClick("#btn_select_purchase_order,#btn_select_purchase_order_by_order")]
        private void OnClickSelectPurchaseOrder(Element btn)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            var args = new PurchaseOrderSelectParams() { WarehouseId = warehouseId, Multiple = true };
            // #btn_select_purchase_order limits the dialog to status 40 and stock-in statuses 0, 1
            // and 5. The by-order button passes the dialog's defaults.
            if (btn.Test("#btn_select_purchase_order")) {
                args.Status = new int[1] {40} ;  //选取采购单，状态为以入库的采购单
                args.StockinStatus = new int[3] { 0, 1, 5 };
            }
            if (this.DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, args, null) != IDOK)
            {
                return;
            }
            List<int> purchaseIds = new List<int>();
            List<int> providerIds = new List<int>();
            foreach (PurchaseOrderInfo info in args.PurchaseOrderList)
            {
                purchaseIds.Add(info.PurchaseId);
                providerIds.Add(info.ProviderId);
            }
          
            List<Dictionary<string, object>> specArr = new List<Dictionary<string, object>>();
            
            // Purchase detail lines for the selected orders in this warehouse. Each line carries
            // its expected quantity and purchase details into specArr.
            RowSet rowSet = DB.Rows("wms.stockin.Purchase.getDetailByPurchaseAdapter", warehouseId, purchaseIds);
            if (rowSet.Count == 0)
            {
                Alert("该采购单无未入库货品，请引用入库单",false);
                return;
            }
            
            foreach (Row row in rowSet)
            {
                specArr.Add(new Dictionary<string, object> {
                    { "spec_id", (int)row["spec_id"] },
                    { "num", (decimal)row["expect_num"] },
                    { "purchase_no", (string)row["purchase_no"]},
                    { "purchase_warehouse_name", (string)row["warehouse_name"] },
                    { "purchase_num", (decimal)row["purchase_num"] },
                    { "purchase_remark", (string)row["purchase_remark"] }
                });
              
            }
            int providerId = 0;
            // A provider filter applies only when every chosen order has the same provider. [4, 4]
            // gives 4, while [4, 6] gives 0, meaning no filter.
            if (providerIds.Distinct().Count() == 1)
            {
                providerId = providerIds[0];
            }
            ClearWaitPrintBarGoods();
            // Plain selection merges by spec and drops the purchase details. By-order selection
            // keeps one row per spec and purchase number.
            if (btn.Test("#btn_select_purchase_order"))
            {
                GetGoodsSpecInfosByTempTable2(specArr, providerId);
            }
            else
            {
                GetGoodsSpecInfosByTempTable3(specArr, providerId);
            }
            
            OnZoneChange();
            DisplayTotalCount();
        }

        [MouseClick("#btn_select_error_barcode")]
        private void OnClickSelectErrorBarcode()
        {
            // The wrong-barcode window is opened in selection mode for the current warehouse. On
            // OK it leaves a specIds list in args.
            Dictionary<string, object> args = new Dictionary<string, object>
            {
                {"type", 20 },
                { "is_select", true },
                { "warehouse_id", Q("#warehouse_list").IntegerValue }
            };
            if (this.DoModal<StockWrongBarcodeWindow, Dictionary<string, object>>(null, args, null) != IDOK)
            {
                return;
            }
            List<decimal> numbers = new List<decimal>();
            // ConvertAll builds a separate copy of the returned ids, and each spec is given one
            // label.
            List<int> arrSpecIds = ((List<int>)args["specIds"]).ConvertAll(o => o);
            
            for(int i = 0; i < arrSpecIds.Count; i++) {
                numbers.Add(1);
            }
            ClearWaitPrintBarGoods();
            LoadGoodsSpecInfosBySpecId(arrSpecIds, numbers);
            DisplayTotalCount();
        }

        private void GetGoodsSpecInfosByTempTable2(List<Dictionary<string, object>> specArr, int providerId = 0)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            List<int> SpecIds = new List<int>();
            foreach (Dictionary<string, object> obj in specArr)
            {
                SpecIds.Add(obj["spec_id"].ToInteger()); 
            }

            // Spec rows for the requested specs, the warehouse and the provider filter. An empty
            // result alerts and returns, leaving the list as it was after ClearWaitPrintBarGoods.
            RowSet rows = DB.Rows("wms.StockBarcode.querySome", SpecIds, warehouseId, providerId);
            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            if (rows.Count == 0)
            {
                Alert("当前仓库无该货品", false);
                return;
            }

            foreach (Row row in rows)
            {
                int recId = (row["rec_id"]).ToInteger();
                int specID = row["spec_id"].ToInteger(); 
                Element tr = tbody.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=1]", recId));
                // Find returns the matching id, or 0 when none matches, so the test passes only
                // for a positive spec id present in the request.
                bool isRequestedSpec = SpecIds.Find(specId => specId == specID) > 0;
                if (tr == null && isRequestedSpec)
                {
                    Element newTr = specClone.Clone();
                    tbody.Append(newTr, true);
                    // New rows keep the template's default print_count. The quantities are added
                    // in the second pass.
                    newTr.Bind(row, "rec_id", "wms.StockBarcode.querySome").SetAttr("type", 1, true).SetAttr("rec_id", row["rec_id"], true).Field("print_count");
                    newTr.SetData("purchase_no", string.Empty, true);
                }
   
            }
            // Every detail line adds its num to the first plain row for its spec. Two lines for
            // spec 8 with num 2 and 3 add 5 in total.
            foreach (var obj in specArr)
            {
                int specID = obj["spec_id"].ToInteger();
                Element tr = tbody.Q(string.Format("tr[data-spec_id={0}][data-purchase_no=''][type=1]", specID));
                if (tr != null)
                {
                    int cCount = tr.Field("print_count").IntegerValue;//显示的勾取数量
                    int num = obj["num"].ToDecimal(0).ToInteger(); //添加的数量
                    tr.Field("print_count").SetValue(cCount + num, true);
                }
            }
            // The saved spec ids are replaced by this request's ids, so a warehouse change
            // refreshes only these specs.
            saveGoodsSpecId = SpecIds;
        }

        private void GetGoodsSpecInfosByTempTable4(List<Dictionary<string, object>> specArr, int providerId = 0)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            List<int> stockinDetailIds = new List<int>();
            foreach (Dictionary<string, object> obj in specArr)
            {
                stockinDetailIds.Add(obj["rec_id"].ToInteger());
            }

            // Rows are fetched by stock-in detail ids. A line's count is added only where a list
            // row's rec_id attribute equals the detail's rec_id.
            RowSet rows = DB.Rows("wms.StockBarcode.querySomeByStockinDetailIds", stockinDetailIds, warehouseId, providerId);
            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            if (rows.Count == 0)
            {
                Alert("当前仓库无该货品", false);
                return;
            }

            foreach (Row row in rows)
            {
                int recID = row["rec_id"].ToInteger();
                Element tr = tbody.Q(string.Format("[rec_id={0}][data-purchase_no=''][type=1]", recID));
                // Same Find test as the spec variant: the row's rec_id must be a positive id
                // present in stockinDetailIds.
                bool a = stockinDetailIds.Find(recId => recId == recID) > 0;
                if (tr == null && a)
                {
                    Element newTr = specClone.Clone();
                    tbody.Append(newTr, true);
                    newTr.Bind(row, "rec_id", "wms.StockBarcode.querySomeByStockinDetailIds").SetAttr("type", 1, true).SetAttr("rec_id", row["rec_id"], true).Field("print_count");
                    newTr.SetData("purchase_no", string.Empty, true);
                }
            }
            // Quantities are added per detail line, so each stock-in detail feeds only its own
            // row. The saved spec ids are not updated here.
            foreach (var obj in specArr)
            {
                int recID = obj["rec_id"].ToInteger();
                Element tr = tbody.Q(string.Format("tr[rec_id={0}][data-purchase_no=''][type=1]", recID));
                if (tr != null)
                {
                    int cCount = tr.Field("print_count").IntegerValue;//显示的勾取数量
                    int num = obj["num"].ToDecimal(0).ToInteger(); //添加的数量
                    tr.Field("print_count").SetValue(cCount + num, true);
                }
            }
        }




        private void GetGoodsSpecInfosByTempTable3(List<Dictionary<string, object>> specArr, int providerId = 0)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            List<int> SpecIds = new List<int>();
            foreach (Dictionary<string, object> obj in specArr)
            {
                SpecIds.Add(obj["spec_id"].ToInteger()); 
            }

            RowSet rows = DB.Rows("wms.StockBarcode.querySome", SpecIds, warehouseId,providerId);
            Element tbody = Q("#goods_list");
            Element specClone = Q("#goods_list_template > tr");
            if (rows.Count == 0)
            {
                Alert("当前仓库无该货品", false);
                return;
            }

            // Rows are keyed by spec and purchase number. A line whose pair already has a row adds
            // its num there. Otherwise a new row is made from the first query row for that spec.
            foreach (var obj in specArr)
            {
                int specID = obj["spec_id"].ToInteger(); 
                string purcahseNo = obj["purchase_no"].ToString(); 
                Element tr = tbody.Q(string.Format("tr[data-spec_id={0}][data-purchase_no={1}][type=1]",specID, purcahseNo));
                if (tr != null)
                {
                    int cCount = tr.Field("print_count").IntegerValue;//显示的勾取数量
                    int num = obj["num"].ToDecimal(0).ToInteger(); //添加的数量
                    tr.Field("print_count").SetValue(cCount + num, true);
                }
                else
                {
                    Row row = rows.Where(o => o.GetValue<string, object>("spec_id", 0).ToInteger() == specID).First();
                    if (row != null)
                    {
                        string purcahseWarehouseName = obj["purchase_warehouse_name"].ToString();
                        int purchaseNum = obj["purchase_num"].ToInteger();
                        string purchaseRemark = obj["purchase_remark"].ToString();
                        Element newTr = specClone.Clone();
                        tbody.Append(newTr, true);
                        newTr.Bind(row, "rec_id", "wms.StockBarcode.querySome").SetAttr("type", 1, true).SetAttr("rec_id", row["rec_id"], true).Field("print_count");
                        // The row's data-purchase_no holds the purchase number, so the plain-row
                        // selectors that look for an empty purchase number never match it. Spec 8
                        // on purchases P1 and P2 therefore gives two separate rows.
                        newTr.SetData("purchase_no", purcahseNo, true);
                        newTr.Field("purchase_no").SetValue(purcahseNo, true);
                        newTr.Field("purchase_warehouse_name").SetValue(purcahseWarehouseName, true);
                        newTr.Field("purchase_num").SetValue(purchaseNum, true);
                        newTr.Field("purchase_remark").SetValue(purchaseRemark, true);
                        int num = obj["num"].ToDecimal(0).ToInteger(); //添加的数量
                        // Unlike the other temp-table loaders, a new purchase row gets print_count
                        // set directly to the line's num.
                        newTr.Field("print_count").SetValue(num, true);
                    }
                }
            }
            saveGoodsSpecId = SpecIds;
        }

        [EditValueChanged("[field='print_count']")]
        private void OnEditPrintCountChange()
        {
            // Any print_count edit recomputes the total.
            DisplayTotalCount();
        }

        private void DisplayTotalCount()
        {
            Element ele = Q("#goods_list");
            int totalCount = 0;
            // Starts at child 1 to skip the header. A count that fails to parse is taken as 0, and
            // values below 1 are left out, so counts 2, 0, -1 and 3 give 5.
            for (int i = 1; i < ele.ChildrenCount; i++) 
            {
                Element el = ele.Child(i);
                int printCount = 0;
                try
                {
                    printCount = el.Q("edit[field=print_count]").Value.ToInteger(); 
                }
                catch (System.Exception)
                {
                    printCount = 0;
                }
                if (printCount < 1)
                {
                     continue;
                }
                totalCount += printCount; 
            }
            Q("#total_num").SetValue(totalCount, true);
        }

        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // The input is emptied straight away so the next scan starts clean, and a blank scan
            // does nothing.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty, true);
            if (barcode == string.Empty)
            {
                return;
            }
            
            int warehouseId = Q("#warehouse_list").IntegerValue;
            var binfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false);
            if (binfo == null)
            {
                // An unknown barcode shows an error and puts focus back on the input.
                ShowErrMsg("没找到该条码对应的货品", false);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            ClearWaitPrintBarGoods();
            // Suites and specs each load one label, either a new row or one more on an existing
            // row.
            if (binfo.IsSuite)
            {
                LoadSuiteBarcode(new List<int> {binfo.TargetId});
            }
            else
            {
                LoadSpecBarcode(new List<int> { binfo.TargetId });
            }
            DisplayTotalCount();

            // Reports success, which plays the success sound when the settings allow.
            ShowErrMsg(string.Empty, true);
            // In fast print mode the list was cleared first, so this prints only what this scan
            // added.
            if (fastPrint)
            {
                OnPrint();
            }
            // Focus is restored through a 1 ms timeout, after the current event has finished.
            Htmlayout.Window.SetTimeout(() => { Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true); }, 1, false);
        }

        [Click("#btn_goods_no")]
        private void OnClickGoodsNo()
        {
            string goodsNo = Q("#edt_goods_no").StringValue.Trim();
            Q("#edt_goods_no").SetValue(string.Empty, true);
            if (goodsNo == string.Empty)
            {
                return;
            }
            // The goods number lookup is narrowed by the brand selector's value and returns spec
            // ids. Each id gets one label.
            string brandId = Q("#brand_id").StringValue;

            List<decimal> numbers = new List<decimal>();
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("brand_id", brandId);
            param.Add("goods_no", goodsNo);
            var datas = (IList<object>)DB.Call("goods.Goods.getSpecNoByGoodsNo", param);
            if (datas.Count == 0)
            {
                ShowErrMsg("没找到该货品编号对应的货品", false);
                Q("#edt_goods_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            List<int> arrIds = datas.Select(CommonUtil.ExtensionMethods.ToInteger).ToList();
            for (int i = 0; i < arrIds.Count; i++)
            {
                numbers.Add(1);
            }
            ClearWaitPrintBarGoods();
            LoadGoodsSpecInfosBySpecId(arrIds, numbers);
            DisplayTotalCount();
            
            ShowErrMsg(string.Empty, true);
            if (fastPrint)
            {
                OnPrint();
            }
            Htmlayout.Window.SetTimeout(() => { Q("#edt_goods_no").SetState(ElementState.STATE_FOCUS, 0, true); }, 1, false);
        }
    }
}
