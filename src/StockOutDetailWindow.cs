/*
 * Shows stock-out detail rows in a paged list, searched by the filter bar or by stock-out numbers
 * imported through a modal dialog. On load it sets a seven-day consign range, preselects a list of
 * source order types, loads the spec property headers, and searches. Order type 21 and the reason
 * selector are kept in step by two change handlers.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	[Window(Title = "出库明细", View = "stock/stock_out/stock_out_detail.html", Style = Style.WS_DLGFRAME, Width = 960, Height = 640)]
	public class StockOutDetailWindow : BaseWindow<object>
	{
		private Dictionary<string, string> specCustHeaders;
		private int OPEN_REASON_TYPE_NONE = -100;
		protected override void OnLoad()
		{
			DateTime now = Session.Now;
			String begin = now.AddDays(-7).ToString("yyyy-MM-dd") + " 00:00:00";
			this.Q("#consign_from").SetValue(begin, true).SetAttr("defval", begin, true);
			String end = now.ToString("yyyy-MM-dd") + " 23:59:59";
			this.Q("#consign_end").SetValue(end, true).SetAttr("defval", end, true);
			// The source order type is multi-valued; its value is a comma-separated list of type
			// codes.
			this.Q("#src_order_type").SetValue("2,4,8,9,5,14,21,24,34", true);
			this.specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", String.Empty, true);
			OnClickSearch();
		}

		protected override void OnUnload()
		{
		}

		[SelectChanged("#src_order_type")]
		void OnSelectChangedOrderType() {
			Element el = this.Q("#src_order_type");
			if (el != null && el.GetValue() != null) {
				// The value is wrapped in commas so that 21 matches only as a whole item. For
				// example, "2,21" becomes ",2,21," and matches ",21,", while "121" becomes ",121,"
				// and does not.
				String hasValue = "," + el.StringValue + ",";
				if (!hasValue.Contains("," + 21 + ",")) {
					this.Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE, true);
				}
			}
		}

		[SelectChanged("#reason_id")]
		void OnSelectChangedOtherStockReason() {
			Element el = this.Q("#reason_id");
			// Choosing any reason other than the -100 sentinel sets the order type to 21, which
			// replaces the whole multi-selection with that single type.
			if (el != null && el.GetValue() != null && !el.GetValue().Equals(OPEN_REASON_TYPE_NONE)) {
				this.Q("#src_order_type").SetValue(21, true);
			}
		}

		[MouseClick("#btn_search_by_stockout_no")]
		void OnClickSearchByLogistics(Element e) {
			string buttonId = e.Attr("id");
			int maxRowCount = 3000;
			String title = String.Empty; ;
			String columnName = String.Empty;
			if (buttonId == "btn_search_by_stockout_no") {
				title = "导入出库单号";
				columnName = "出库单号";
			}
			ExcelColumnImportParams excelParams = new ExcelColumnImportParams() { Title = title, ColumnName = columnName, MaxRowCount = maxRowCount };
			int ret = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, excelParams);

			// Unlike the stock-in window, the imported numbers are added on top of the current
			// filter-bar parameters, so both sets of conditions go into the query.
			if (ret == 1) {
				Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar");
				if (buttonId == "btn_search_by_stockout_no") {
					queryParam.Add("stockout_no_list", excelParams.ColumnData);
				}
				this.Q("#stock_out_collect_list").DbPageBind("wms.stockout.Base.getStockoutDetail", queryParam);
			}
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			Dictionary<String, Object> all = this.ToQueryParam(".flat_bar");
			// The paged bind runs inside a DB.Protect scope, which is disposed as soon as the bind
			// returns.
			using (DB.Protect(true, 180000))
			{
				this.Q("#stock_out_collect_list").DbPageBind2("wms.stockout.Base.getStockoutDetail", this.specCustHeaders, all);
			}
		}
	}
}
