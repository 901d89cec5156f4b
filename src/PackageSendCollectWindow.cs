/*
 * Shows a package dispatch summary with two date filter modes and three groupings, and opens a
 * detail dialog for a double-clicked row. OnLoad runs the mode handler first, so the date fields
 * hold today's range before any search.
 */
namespace LorreZo.Control
{
	using Htmlayout;
	using System.Linq;
	using System.Collections.Generic;
	using LorreZo.Model;
	using LorreZo.Service;
	using CommonUtil;

	[Window(Title = "包装汇总帐", View = "statistic/sta_send/package_send_collect.html", Width = 1024, Height = 768, Style = Style.WS_SYSMENU)]
	public class PackageSendCollectWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			OnClickQueryType(Q("#query_type"));

			Q("#collect_list").Xcall("attach", "statistic.GoodsSendStatistic.packageSendCollect");
		}


		protected override void OnUnload()
		{

		}

		[SelectChanged("#query_type")]
		void OnClickQueryType(Element e)
		{
			var now = Session.Now;

			var queryType = e.IntegerValue;

			// Mode 0 uses full date-times covering the whole current day, from 00:00:00 to
			// 23:59:59; other modes take plain dates. Each value is also stored in defval.
			if (queryType == 0)
			{
				Q("#consign_time").SetStyleAttr("display", "block", true);
				Q("#send_time").SetStyleAttr("display", "none", true);

				var from = now.ToString("yyyy-MM-dd") + " 00:00:00";
				Q("#consign_from").SetValue(from).SetAttr("defval", from);

				var to = now.ToString("yyyy-MM-dd") + " 23:59:59";
				Q("#consign_to").SetValue(to).SetAttr("defval", to);
			}
			else
			{
				Q("#consign_time").SetStyleAttr("display", "none", true);
				Q("#send_time").SetStyleAttr("display", "block", true);

				var from = now.ToString("yyyy-MM-dd");
				Q("#send_from").SetValue(from).SetAttr("defval", from);

				var to = now.ToString("yyyy-MM-dd");
				Q("#send_to").SetValue(to).SetAttr("defval", to);
			}
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var param = this.ToQueryParam(".flat_bar", "[qp]");
			// A group_by of 0 uses the plain summary query, 1 uses the warehouse query, and any
			// other value uses the shop query.
			int groupBy = param["group_by"].ToInteger();

			using (DB.Protect(true, 180000))
			{
				if (groupBy == 0)
				{
					Q("#collect_list").DbPageBind("statistic.GoodsSendStatistic.packageSendCollect", param);
				}
				else if (groupBy == 1)
				{
					Q("#collect_list").DbPageBind("statistic.GoodsSendStatistic.packageSendCollectForWarehouse", param);
				}
				else
				{
					Q("#collect_list").DbPageBind("statistic.GoodsSendStatistic.packageSendCollectForShop", param);
				}
			}

		}

		[DblClickTR("#collect_list")]
		void QueryPackagerDetails()
		{
			var param = this.ToQueryParam(".flat_bar", "[qp]");
			var selectTr = Q("#collect_list>tr:checked");
			if (selectTr == null)
			{
				Alert("未选中列表！", false, "星云ERP旗舰版");
				return;
			}
			var warehouseId = selectTr.GetData("warehouse_id", 0);
			var specNo = selectTr.GetData("spec_no", string.Empty);

			// The indexer overwrites any spec_no filter with the row's own code.
			param["spec_no"] = specNo;

			// Unlike the indexer above, Add throws if the filters already hold a warehouse_idcheck
			// key.
			param.Add("warehouse_idcheck", warehouseId);

			DoModal<PackagerCollectDetailWindow, Dictionary<string, object>>(null, param);
		}
	}
}
