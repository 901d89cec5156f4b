/*
 * Lets the user pick one pre-trade from a list of status-30 pre-trades of the type given in args,
 * filtered by the search bar. A double-click copies the checked row's ids and names back into args
 * and closes with IDOK, and the caller reads the choice from args.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "sales/pretrade/pre_trade_relate.html", Title = "关联预约单", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 960, Height = 600)]
	class PreTradeWaitListWindow: BaseWindow<PreTradeParams>
	{
		public PreTradeWaitListWindow()
		{
		}

		protected override void OnLoad()
		{
			OnSearch();
		}

		[Click("#btn_search")]
		void OnSearch()
		{
			Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
			// The status and type filters are fixed here and override any search-bar values with
			// the same keys.
			qp["pre_trade_status"] = "30";
			qp["pre_trade_type"] = args.PreTradeType;
			Q("#pre_trade_list").DbPageBind("sales.PreTrade.query", qp);
		}

		[DblClickTR("#pre_trade_list")]
		void OnClickSave()
		{
			Element rec = Q("#pre_trade_list > tr:checked");
			if (rec == null) 
			{ 
				this.Alert("选择预约单无效，请重新选择!");
				return;
			}

			// args serves as both input and result, so every field the caller reads is overwritten
			// here.
			args.PreTradeId = rec.GetData("pre_trade_id", 0);
			args.PreTradeNo = rec.GetData("pre_trade_no", string.Empty);
			args.CustomerId = rec.GetData("customer_id", 0);
			args.BuyerNick = rec.GetData("buyer_nick", string.Empty);
			args.ShopId = rec.GetData("shop_id", 0);
			args.ShopName = rec.Field("shop_name").StringValue;
			args.WarehouseId = rec.GetData("warehouse_id", 0);
			args.WarehouseName = rec.Field("warehouse_name").StringValue;

			this.EndDialog(IDOK);
		}
	}
}
