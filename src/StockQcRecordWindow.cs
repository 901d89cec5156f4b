/*
 * Lists stock count records between two dates and works out their totals only when the user clicks
 * the total area. Every search hides the totals again through RefTotal, so sums for an older
 * filter are never left on screen.
 */
namespace LorreZo.Control
{
	using Htmlayout;
	using System.Linq;
	using System.Collections.Generic;
	using System;
	using LorreZo.Model;
	using LorreZo.Service;
	using CommonUtil;

	using RowsMap = System.Collections.Generic.Dictionary<string, object>;

	[Window(View = "stock/stock_pd/stock_qc_record.html", Title = "清点记录", Width = 1024, Height = 768, Style = Style.WS_SYSMENU)]
	class StockQcRecordWindow : BaseWindow<RowsMap>
	{
		protected override void OnLoad()
		{
			var from = DateTime.Now.ToString("yyyy-MM-dd");
			// The default range runs from today to the next day, both as plain dates.
			var to = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
			Q("#ct_from").SetValue(from).SetAttr("defval", from);
			Q("#ct_to").SetValue(to).SetAttr("defval", to);

			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var param = this.ToQueryParam(".flat_bar", "[qp]");

			Q("#stock_qc_record_list").DbPageBind("wms.StockPd.queryQcRecord", param);

			RefTotal();
		}

		[MouseUp("#total_click")]
		void OnClickTotal()
		{
			Q("#total_click").SetStyleAttr("display", "none");
			Q("#total_info").SetStyleAttr("display", "inline");

			// With no records, the sums are shown as formatted zeros without querying.
			if (Q("#total_count").IntegerValue == 0)
			{
				Q("#sum_position_num").SetValue(ModelUtils.ToGoodsNum(0));
				Q("#sum_goods_type").SetValue(ModelUtils.ToAmount(0));
				Q("#sum_goods_num1").SetValue(ModelUtils.ToAmount(0));
				Q("#sum_goods_num2").SetValue(ModelUtils.ToAmount(0));
				return;
			}

			// The same filter fields as the list are used, so the sums match the shown records.
			var param = this.ToQueryParam(".flat_bar", "[qp]");

			var rows = (List<object>)DB.Call("wms.StockPd.queryQcRecordSum", param);
			// Only the first row of the sum query is read.
			var row = (Row)rows[0];

			Q("#sum_position_num").SetValue(row.GetValue("sum_position_num", 0));
			Q("#sum_goods_type").SetValue(row.GetValue("sum_goods_type", 0));
			Q("#sum_goods_num1").SetValue(row.GetValue("sum_goods_num1", 0));
			Q("#sum_goods_num2").SetValue(row.GetValue("sum_goods_num2", 0));
		}

		void RefTotal()
		{
			// Shows the click prompt and blanks all four sums until the next click recomputes
			// them.
			Q("#total_click").SetStyleAttr("display", "inline");
			Q("#total_info").SetStyleAttr("display", "none");

			Q("#sum_position_num").SetValue(string.Empty);
			Q("#sum_goods_type").SetValue(string.Empty);
			Q("#sum_goods_num1").SetValue(string.Empty);
			Q("#sum_goods_num2").SetValue(string.Empty);
		}
	}
}
