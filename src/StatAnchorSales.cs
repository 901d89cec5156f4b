/*
 * Two anchor sales report windows: a performance report that switches between summary modes, and a
 * detail list of live orders. In the performance window, goodsType holds the mode. It is restored
 * from and saved to LDB.Cfg, and it drives both ChooseTable, which toggles body attributes and
 * filter fields, and OnClickSearch, which picks the list and query for that mode. Both windows
 * choose between an anchor dropdown and an anchor selector by comparing the anchor count with a
 * configured limit. The detail window refuses to query without a time range, and its clear action
 * restores today's live dates before searching again.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {

	[Window(Title = "主播绩效报表", View = "statistic/stat_anchor/anchor_sales_performance.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
	internal class StatAnchorSalesPerformanceWindow : BaseWindow<object> {
		// goodsType 1.按场次汇总, 3.按主播汇总, 4.按助播汇总, 5.按场控汇总, 6.按运营汇总
		int goodsType = 1;
		/// <summary>
		/// Defaults the date range to today from 00:00:00 to 23:59:59 and stores the same values as
		/// defval.
		/// </summary>
		protected override void OnLoad() {
			DateTime now = Session.Now;
			String start= now.ToString("yyyy-MM-dd");
			start += " 00:00:00";
			String end = now.ToString("yyyy-MM-dd");
			end += " 23:59:59";
			Q("#anchor_start_date").SetValue(start).SetAttr("defval", start);
			Q("#anchor_end_date").SetValue(end).SetAttr("defval", end);
			// Shows when the per-anchor sales stats were last refreshed, read from DB.Cfg with 0
			// as the default.
			DateTime refreshTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_statsales_per_anchor_date", 0));
			Q("#span_time").SetValue(refreshTime.ToString("yyyy-MM-dd HH:mm:ss"));
			// Restores the last chosen mode, or 1 if none was saved, and labels the button from
			// the matching option before ChooseTable sets the label again.
			goodsType = LDB.Cfg.Get("statSales_anchor_performance_query_type_config",1);
			Q("#btn_query_type").SetText(Q(String.Format("#opt_query_mode>option[mode={0}]", goodsType)).GetText());
			ChooseTable();
			ChooseAnchorType();
		}
		// 点击职责模式
		[MouseClick("#opt_query_mode>option")]
		private void OnClickQueryMode(Element e) {
			// The clicked option's mode attribute becomes the mode and is saved for the next
			// opening, and the layout is switched before searching.
			goodsType = e.AttrInt("mode");
			LDB.Cfg["statSales_anchor_performance_query_type_config"] = goodsType;
			ChooseTable();
			OnClickSearch();
		}

		/// <summary>
		/// Below the limit (default 10000) the dropdown is shown and the selector marked deleted;
		/// at or above it the roles swap.
		/// </summary>
		private void ChooseAnchorType() {
            var liveCount = DB.Call("setting.strategy.anchor.Anchor.getAnchorCount", 0);
            var liveLimit = DB.Cfg.Get("anchor_count_limit", 10000);
            if (liveCount.ToLong() < liveLimit) 
            {
                Q("#anchor_dropdown").RemoveAttr("deleted");
                Q("#anchor_selector").SetAttr("deleted","");
            } else {
                Q("#anchor_selector").RemoveAttr("deleted");
                Q("#anchor_dropdown").SetAttr("deleted","");
            }
        }
        
        private void ChooseTable() {
			Element label = Q("#btn_query_type");
			// Each mode sets the other no_table attributes on body and removes one: mode 1 removes
			// no_table3, mode 3 removes no_table, and modes 4 to 6 remove their own number. It
			// marks filters that do not apply as deleted and records the mode on body; any other
			// value changes nothing.
			switch (goodsType) {
				case 1:
					Q("body").SetAttr("no_table", "").SetAttr("no_table4", "").SetAttr("no_table5", "").SetAttr("no_table6", "");
					Q("body").RemoveAttr("no_table3");
					Q("#studio_name").RemoveAttr("deleted");
                    Q("#shop_list").RemoveAttr("deleted");
                    Q("#anchor_list").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");
                    Q("#assist_anchor_list").RemoveAttr("deleted");
                    Q("#control_anchor_list").RemoveAttr("deleted");
                    Q("#operation_anchor_list").RemoveAttr("deleted");
					label.SetText("按场次汇总");
					Q("body").SetAttr("mode", "1");
					break;
				case 3:
					Q("body").SetAttr("no_table3", "").SetAttr("no_table4", "").SetAttr("no_table5", "").SetAttr("no_table6", "");
					Q("body").RemoveAttr("no_table");
                    Q("#anchor_list").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");
                    Q("#studio_name").SetAttr("deleted","");
                    Q("#shop_list").SetAttr("deleted","");
                    Q("#assist_anchor_list").SetAttr("deleted","");
                    Q("#control_anchor_list").SetAttr("deleted","");
                    Q("#operation_anchor_list").SetAttr("deleted","");
                    label.SetText("按主播汇总");
					Q("body").SetAttr("mode", "3");
					break;
				case 4:
					Q("body").RemoveAttr("no_table4");
					Q("body").SetAttr("no_table", "").SetAttr("no_table3", "").SetAttr("no_table5", "").SetAttr("no_table6", "");
					Q("#assist_anchor_list").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");
                    Q("#studio_name").SetAttr("deleted","");
                    Q("#shop_list").SetAttr("deleted","");
                    Q("#anchor_list").SetAttr("deleted","");
                    Q("#control_anchor_list").SetAttr("deleted","");
                    Q("#operation_anchor_list").SetAttr("deleted","");
                    label.SetText("按助播汇总");
					Q("body").SetAttr("mode", "4");
					break;
				case 5:
					Q("body").RemoveAttr("no_table5");
					Q("body").SetAttr("no_table", "").SetAttr("no_table3", "").SetAttr("no_table4", "").SetAttr("no_table6", "");
					Q("#control_anchor_list").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");
                    Q("#studio_name").SetAttr("deleted","");
                    Q("#shop_list").SetAttr("deleted","");
                    Q("#anchor_list").SetAttr("deleted","");
                    Q("#assist_anchor_list").SetAttr("deleted","");
                    Q("#operation_anchor_list").SetAttr("deleted","");
                    label.SetText("按场控汇总");
					Q("body").SetAttr("mode", "5");
					break;
				case 6:
					Q("body").RemoveAttr("no_table6");
					Q("body").SetAttr("no_table", "").SetAttr("no_table3", "").SetAttr("no_table4", "").SetAttr("no_table5", "");
					Q("#operation_anchor_list").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");
                    Q("#studio_name").SetAttr("deleted","");
                    Q("#shop_list").SetAttr("deleted","");
                    Q("#anchor_list").SetAttr("deleted","");
                    Q("#assist_anchor_list").SetAttr("deleted","");
                    Q("#control_anchor_list").SetAttr("deleted","");
					label.SetText("按运营汇总");
					Q("body").SetAttr("mode", "6");
					break;
				default: break;
			}
		}
		// 手动计算提成
		[Click("#btn_cal_commission")]
		private void OnClickCalCommission() {
			// Runs the refresh for the #refresh_date value inside a DB.Protect scope that is
			// disposed when the call returns or throws.
			int dateValue = Q("#refresh_date").IntegerValue;
			using (DB.Protect(true, 300000)) {
				DB.Call("statistic.StatAnchorSalesStatistic.refreshStatAnchorInfos",
						dateValue); 
			}
		}
		// 直播间管理
		[Click("#btn_live_mgr")]
		private void OnClickLiveMgr() {
			Window.FromName("MainWindow").Xcall("Open", "LiveBroadcastWindow");
		}

		[Click("#btn_search")]
		private void OnClickSearch() {
            var queryParams = this.ToQueryParam(".flat_bar","[qp]");
            // type carries the current mode to the query along with the filter bar fields.
            queryParams["type"] = goodsType;
            
            using (DB.Protect(true, 300000)) {
			//添加分页
			switch (goodsType) {
				case 1:
					Q("#goods_sell_list").DbPageBind("statistic.StatAnchorSalesStatistic.statAnchorPerformanceByLiveBo",
							queryParams);
					break;
				case 3:
					Q("#goods_sell_list3").DbPageBind("statistic.StatAnchorSalesStatistic.statAnchorPerformanceByAnchor",
							queryParams);
					break;
				case 4:
					Q("#goods_sell_list4").DbPageBind("statistic.StatAnchorSalesStatistic.statAnchorPerformanceByAssist",
							queryParams);
					break;
				case 5:
					Q("#goods_sell_list5").DbPageBind("statistic.StatAnchorSalesStatistic.statAnchorPerformanceByControl",
							queryParams);
					break;
				case 6:
					Q("#goods_sell_list6").DbPageBind("statistic.StatAnchorSalesStatistic.statAnchorPerformanceByOperation",
							queryParams);
					break;
				default: break;
			}
            }
		}
		
	}

	[Window(Title = "直播订单明细", View = "statistic/stat_anchor/anchor_trade_detail.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
	internal class StatAnchorSalesDetailWindow : BaseWindow<object> {

		/// <summary>
		/// Read two at a time as from/to pairs, so haveTimeParams relies on the array having an
		/// even length.
		/// </summary>
		string[] timeQueryParamKeys = { "live_from",  "live_to",  "ct_from", "ct_to" };
		protected override void OnLoad() {
			resetTime();
			ChooseAnchorType();
		}
		
		[Click("#btn_search")]
		private void OnSearch() {
			Dictionary<String, Object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			// Throws AlertException when no time range is given, which stops the bind below.
			haveTimeParams(queryParams);
			Q("#anchor_sales_detail_list").DbPageBind("statistic.StatAnchorSalesStatistic.statAnchorDetail", queryParams);
		}

		private void ChooseAnchorType() {
            var liveCount = DB.Call("setting.strategy.anchor.Anchor.getAnchorCount", 0);
            var liveLimit = DB.Cfg.Get("anchor_count_limit", 10000);
            if (liveCount.ToLong() < liveLimit) {
                Q("#anchor_dropdown").RemoveAttr("deleted");
                Q("#anchor_selector").SetAttr("deleted","");
              } else {
                Q("#anchor_selector").RemoveAttr("deleted");
                Q("#anchor_dropdown").SetAttr("deleted","");
              }
        }

		/// <summary>
		/// Passes when either end of any pair is present as a key, e.g. ct_to alone is enough;
		/// otherwise it alerts.
		/// </summary>
		private void haveTimeParams(Dictionary<String, Object> queryParams) {
			bool flag = false;
			for (int i = 0; i < timeQueryParamKeys.Length; i+=2) {
				if (queryParams.ContainsKey(timeQueryParamKeys[i]) || queryParams.ContainsKey(timeQueryParamKeys[i+1])) {
					flag = true;
					break;
				}
			}
			if(!flag)throw new AlertException("请选择时间范围");
		}

		private void resetTime() {
			DateTime now = Session.Now;
			String start= now.ToString("yyyy-MM-dd");
			// Only the live range is defaulted, to today's date without a time part, so the first
			// search has a time range.
			Q("#live_from").SetValue(start);
			String end = now.ToString("yyyy-MM-dd");
			Q("#live_to").SetValue(end);
		}

		[MouseClick("[class=clear_search]")]
		private void OnClickClearSearch() {
			// resetTime runs after clearConditions so the search that follows still has the live
			// date pair.
			clearConditions();
			resetTime();
			OnSearch();
		}
	}
}
