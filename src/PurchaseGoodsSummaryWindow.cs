/*
 * Shows at load the goods totals that purchase.PurchaseOrder.getPurchaseGoodsSummary returns for
 * the purchase ids given in PurchaseGoodsSummaryParams.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control {
	/// <summary>
	/// 采购货品汇总参数
	/// </summary>
	class PurchaseGoodsSummaryParams{
		//采购单ID
		public List<int> purchaseIds;
	}

	/// <summary>
	/// 采购货品汇总窗口
	/// </summary>
	[Window(View = "purchase/purchase_order/purchase_goods_summary.html", Title = "采购货品汇总", Style = Style.WS_VISIBLE, Width = 1024, Height = 768)]
	class PurchaseGoodsSummaryWindow : BaseWindow<PurchaseGoodsSummaryParams> {

		protected override void OnLoad() {
			this.Q("#purchase_goods_list").DbBind("purchase.PurchaseOrder.getPurchaseGoodsSummary", args.purchaseIds);
		}
	}
}
