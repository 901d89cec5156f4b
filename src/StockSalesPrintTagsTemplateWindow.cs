/*
 * Shows one row per shop, plus a leading pseudo-row with id 0, where the user picks a print type
 * and a tag template, along with one shared printer. On load, and whenever a row's print type
 * changes, the row's template popup is refilled by type: type 0 lists BarTender formats through
 * COM automation, type 1 lists stored templates, and other types get fixed options. The row's
 * selection is then restored from a config key built from type and shop id. Saving writes the
 * printer and every row's choices back to config and closes the dialog.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control{
    [Window(View="stock/stock_sales/stock_sales_print_tags_setting.html", Title="吊牌打印模板", Style=Style.WS_DLGFRAME, Width=600, Height=450)]
    class StockSalesPrintTagsTemplateWindow : BaseWindow<object> {

	/// <summary>
	/// Filled by GetNativeTemplates on its first call and reused for every type-1 row after that,
	/// so the query runs at most once per window.
	/// </summary>
	RowSet nativeTemplates = null;

	protected override void OnLoad() {
	    RowSet shopSet = DB.Rows("setting.Shop.list");
	    List<Row> shopList = shopSet.ToRowList();
		string[] columns = new string[] {"shop_id","shop_name","is_disabled"};
		// The pseudo-shop has id 0, so its settings are stored under keys ending in "_0".
		string[] values = new string[] {"0","货品/采购单模板","0"};
		Row item = new Row(columns,values);
	    shopList.Insert(0,item);
	    Element tr = Q("table.temp > tr");
	    Element tb = Q("#tags_list");

	    Q("#printer_list").SetValue(LDB.Cfg.Get("cfg_print_tags_printer", string.Empty));
	    foreach (Row row in shopList) {
		int shopID = row["shop_id"].ToInteger();
		Element shopTr = tr.Clone().AppendTo(tb);
		shopTr.SetAttr("rec_id", shopID).Q(".shop").SetValue(row["shop_name"]);
		int printType = LDB.Cfg.Get("print_type_"+shopID).ToInteger();
		shopTr.Q(".print_type").SetValue(printType);
		Element popup = shopTr.Q("widget.template > popup");
		if (printType == 0)
		    LoadBarTenderTemplate(popup);
		else if (printType == 1)
		    LoadNativeTemplate(popup);
		else
		    LoadExternalTemplate(popup, printType);
		// The key combines type and shop, so type 1 for shop 5 reads "print_temp_tags_1_5", and
		// each type keeps its own choice.
		int templateID = LDB.Cfg.Get("print_temp_tags_"+printType+"_"+shopID, 0).ToInteger();
		shopTr.Q("widget.template").SetValue(templateID);
	    }
	}

	void LoadExternalTemplate(Element popup, int printType) {
	    popup.Clear();
	    switch (printType) {
	    // Only type 2 gets options here; any other type above 1 leaves the popup empty.
	    case 2:
		popup.Append(new Element("option","无").SetAttr("value",0));
		popup.Append(new Element("option", "平台模板").SetAttr("value", 1));
		break;
	    }
        }

	void LoadNativeTemplate(Element popup) {
	    popup.Clear();
	    RowSet rs = GetNativeTemplates();
	    popup.Append(new Element("option","无").SetAttr("value",0));
	    foreach (Row row in rs) {
		popup.Append(new Element("option", row["title"]).SetAttr("value", row["rec_id"]));
	    }
	}

	RowSet GetNativeTemplates() {
	    return nativeTemplates??(nativeTemplates=DB.Rows("setting.PrintTemplate.getAvailableByType","tags"));
	}

	void LoadBarTenderTemplate(Element popup) {
	    popup.Clear();
	    popup.Append(new Element("option", "无").SetAttr("value", 0));
	    dynamic printObject = GetBarTender();
	    // If no BarTender object is returned, the popup keeps only the "none" option with value 0.
	    if(printObject == null)
		return;
	    dynamic formatCollection = printObject.Formats;
	    dynamic formatCount = formatCollection.Count;
	    // The option value is the format's 1-based position in the BarTender collection, so the
	    // saved template id is an index.
	    for (int i = 1; i <= formatCount; i++) {
		dynamic format = formatCollection.GetFormat(i);
		string name = format.Title;
		Element option = new Element("option", name);
		option.SetAttr("value", i);
		popup.Append(option);
	    }
	}

	dynamic GetBarTender() {
	    return DynamicScriptObject.GetObject("BarTender.Application");
	}

	[SelectChanged(".print_type")]
	void OnPrintTypeChanged(Element e) {
	    Element tr = e.P("tr");
	    // The shop id comes from the rec_id attribute that OnLoad set on the cloned row.
	    int shopID = tr.RecId();
	    int printType = tr.Q("widget.print_type").IntegerValue;
	    Element popup = tr.Q("widget.template > popup");
	    if (printType == 0)
		LoadBarTenderTemplate(popup);
	    else if (printType == 1)
		LoadNativeTemplate(popup);
	    else
		LoadExternalTemplate(popup, printType);
	    int templateID = LDB.Cfg.Get("print_temp_tags_" + printType + "_" + shopID, 0).ToInteger();
	    tr.Q("widget.template").SetValue(templateID);
	}

	[Click("#btn_save")]
	void OnClickSave() {
	    string printerName = Q("#printer_list").StringValue;

	    LDB.Cfg["cfg_print_tags_printer"] = printerName;
	    // Only the template under the current type's key is written for each row, so choices saved
	    // earlier for other types stay in config.
	    ForEach(element=>{
		    int shopID = element.RecId();
		    int printType = element.Q("widget.print_type").IntegerValue;
		    LDB.Cfg["print_type_" + shopID] = printType;
		    int templateID = element.Q("widget.template").IntegerValue;
		    LDB.Cfg["print_temp_tags_" + printType + "_" + shopID] = templateID;
		},"#tags_list > tr:not(.header)"
		);
	    EndDialog(1);
	}

    }//class StockSalesPrintTagsTemplateWindow


}//namespace
