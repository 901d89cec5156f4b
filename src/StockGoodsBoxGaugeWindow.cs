/*
 * Two windows for box gauges. The list window searches gauges and, from its update menu, copies
 * the selected row's names, quantity and box and spec ids into a `StockPackPrintModel`. It then
 * opens the edit dialog with that model. The dialog shows the values, saves the new quantity by
 * box and spec id, and the list refreshes only if the dialog returns IDOK.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control {
	[Window(View = "stock/move/stock_goods_gauge.html", Title = "箱规", Width = 1024, Height = 768,
		Style = Style.WS_DLGFRAME)]
	class StockGoodsBoxGaugeWindow: BaseWindow<object> {
		
		public StockGoodsBoxGaugeWindow() { }
		
		protected override void OnLoad() {
			OnSearch();
		}

		protected override void OnUnload() { }

		[Command("#mnu_update")]
		void OnAddPlannedCost() {
			Element table = Q("#gauge_list");
			Element tr = table.SelectedRow();
			if (tr == null) {
				Alert("请选择要修改的箱规");
				return;
			}
			StockPackPrintModel model = new StockPackPrintModel();
			model.boxName = tr.Field("box_name").StringValue;
			model.goodsName = tr.Field("goods_name").StringValue;
			model.specName = tr.Field("spec_name").StringValue;
			model.num = tr.Field("num").IntegerValue;
			// box_id and spec_id come from row data, defaulting to 0; they are the keys the edit
			// dialog sends when it saves.
			model.boxNo = tr.GetData("box_id",0);
			model.specId = tr.GetData("spec_id",0);
			// Any result other than IDOK leaves the list as it is.
			if(this.DoModal<StockGoodsBoxGaugeEditWindow, StockPackPrintModel>(null, model)!=IDOK) {
				return;
			}
			table.DbRefresh();//刷新
		}
		
		/** 搜索 */
		[Click("#btn_search")]
		void OnSearch() {
			Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#gauge_list").DbPageBind("wms.GoodsPack.queryGauge", queryParams);
		}
	}
	[Window(View = "stock/move/stock_goods_gauge_edit.html", Title = "修改箱规数量", Width = 400, Height = 330,
		Style = Style.WS_CAPTION | Style.WS_DLGFRAME, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
	class StockGoodsBoxGaugeEditWindow: BaseWindow<StockPackPrintModel> {

		public StockGoodsBoxGaugeEditWindow() { }
		
		protected override void OnLoad() {
			// The name fields are for display only; OnSave reads back just the quantity.
			this.Field("box_name").Value = args.boxName;
			this.Field("goods_name").Value = args.goodsName;
			this.Field("spec_name").Value = args.specName;
			this.Field("num").Value = args.num;
		}
		
		[Click("#btn_save")]
		void OnSave() {
			int num = Q("#num").IntegerValue;
			DB.Call("wms.GoodsPack.updateGauge", args.boxNo,args.specId,num);
			// Ending with 1 matches IDOK, which makes the list window refresh.
			EndDialog(1);
		}
	}
}
