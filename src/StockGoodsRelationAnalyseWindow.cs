/*
 * Controls a goods-relation analysis and its scheduled refresh. On load it shows the last saved
 * end date and whether a refresh is booked. Choosing a warehouse shows that warehouse's last
 * refresh time. Search pages the analysis results for a chosen warehouse. Analyse registers a
 * refresh, with or without a date range, depending on the toggle button's type attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

/** 货品关联分析 */
namespace LorreZo.Control {
	[Window(Title = "货品关联分析", View = "statistic/sta_advance/stock_goods_relation.html", Width = 960, Height = 640,
		Style = Style.WS_DLGFRAME)]
	class StockGoodsRelationAnalyseWindow : BaseWindow<object> {
		
		public StockGoodsRelationAnalyseWindow() { }
		#region 事件

		protected override void OnLoad() {
			// "0000-00-00" stands for "no date" throughout this window.
			string lastDate = DB.Cfg.Get("stat_refresh_stockout_goods_relation_end_date", "0000-00-00");
			Q("#statistics_end_date").SetValue(lastDate);
			// The booked flag from config sets the analyse button's label and icon.
			bool isAnalyse = DB.Cfg.Get("stat_refresh_stockout_goods_relation", false);
			if (isAnalyse) {
				Q("#btn_analyse").SetValue("已预约");
				Q("#btn_analyse").SetStyleAttr("background-image", "url(/theme/menu-ico/fix.png)");
			} else {
				Q("#btn_analyse").SetValue("未预约");
				Q("#btn_analyse").SetStyleAttr("background-image", "url(/theme/icon/delete.png)");
			}
		}

		[SelectChanged("#warehouse_id")]
		void OnWarehouseChange() {
			// The warehouse select returns an int[]; only the first id is used, and null gives 0.
			// The config key is the prefix plus that id, e.g. warehouse 5 reads
			// "refresh_stockout_goods_relation_datetime5".
			int[] warehouseIdList = (int[])Q("#warehouse_id").Value;
			int warehouseId = 0;
			if (warehouseIdList != null) {
				warehouseId = warehouseIdList[0];
			}
			int lastDate = DB.Cfg.Get("refresh_stockout_goods_relation_datetime" + warehouseId, 0);
			// A stored 0 means no refresh time is known; any other value is converted with
			// ModelUtils.FromZalnozaTimestamp and formatted to the second.
			if (lastDate == 0) {
				Q("#span_time").SetValue("0000-00-00 00:00:00");
			} else {
				DateTime dateTime = ModelUtils.FromZalnozaTimestamp(lastDate);
				Q("#span_time").SetValue(dateTime.ToString("yyyy-MM-dd HH:mm:ss"));
			}
		}

		[Click("#btn_search")]
		void OnClickSearch() {
			Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			int[] warehouseIdList = (int[])Q("#warehouse_id").Value;
			// Only a null selection is rejected; the warehouse is expected among the [qp]
			// parameters collected above.
			if (warehouseIdList == null) {
				Alert("请选择仓库");
                return;
			}

			// The paged bind runs inside the DB.Protect scope, which is disposed as soon as the
			// bind returns.
			using (DB.Protect(true, 180000)) {
				Q("#relation_list").DbPageBind("statistic.AdvanceAnalysisStatistic.goodsRelationAnalysis", queryParams);
			}
		}

		[Click("#btn_analyse")]
		void OnClickAnalyse() {
			string startDate = "0000-00-00";
			string endDate = "0000-00-00";
			// The toggle button's type attribute marks range mode: 0 means no range, any other
			// value means both dates must be set.
			int type = Q("#btn_statistics_end_date").Attr("type").ToInteger();
			if (type != 0) {	//表示设置时间段
				startDate = Convert.ToString(Q("#statistics_start_date").Value);
				// The date-only and the date-time zero forms are both treated as unset.
				if (startDate == "0000-00-00" || startDate == "0000-00-00 00:00:00") {
					Alert("请设置统计开始日期，或取消统计截止日期");
					return;
				}

				endDate = Convert.ToString(Q("#statistics_end_date").Value);
				if (endDate == "0000-00-00" || endDate == "0000-00-00 00:00:00") {
					Alert("请设置统计截止日期，或取消统计截止日期");
					return;
				}
				string msg = string.Concat("确认统计开始时间：", startDate, " 截止时间：", endDate);
				if (!Confirm(msg)) {
					return;
				}

				// Calling the toggle here flips type back to 0 and hides the date panel once the
				// range is confirmed.
				OnClickStatisticsEndDate();//取消设置时间段
			}
			// Without a range both dates stay "0000-00-00"; the end date field then shows whatever
			// endDate was sent.
			DB.Call("statistic.AdvanceAnalysisStatistic.registerRefreshStockoutGoodsRelation", startDate, endDate);
			Q("#btn_analyse").SetValue("已预约");
			Q("#btn_analyse").SetStyleAttr("background-image", "url(/theme/menu-ico/fix.png)");
			Q("#statistics_end_date").SetValue(endDate);
		}
		[Click("#btn_statistics_end_date")]
		void OnClickStatisticsEndDate() {
			// Flips between showing the date panel (type 1) and hiding it (type 0), and updates
			// the button text to match.
			int type = Q("#btn_statistics_end_date").Attr("type").ToInteger();
			if (type == 0) {
				Q("#date").SetStyleAttr("display", "inline");
				Q("#btn_statistics_end_date").SetAttr("type", 1);
				Q("#btn_statistics_end_date").SetText("取消预约时间段");
			} else {
				Q("#date").SetStyleAttr("display", "none");
				Q("#btn_statistics_end_date").SetAttr("type", 0);
				Q("#btn_statistics_end_date").SetText("设置预约时间段");
			}
		}
		[Click("#btn_clean_date")]
		void OnClickCleanDate() {
			// Clears only the end date; the start date is left as it is.
			Q("#statistics_end_date").SetValue("0000-00-00");
		}
		#endregion
	}
}
