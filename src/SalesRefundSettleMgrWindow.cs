/*
 * Lists refund and exchange settlement orders for the filter values in the top bar and can submit
 * an automatic settlement job. Selecting a row passes its record id into the bottom tab binding,
 * which loads that order's refund details.
 */
namespace LorreZo.Control {
	using Htmlayout;
	using System.Collections.Generic;
	using CommonUtil;
	using LorreZo.Model;

	[Window(View = "finance/settle/sales_refund_mgr.html", Title = "订单退换结算", Style = Style.WS_THICKFRAME, Width = 540, Height = 320)]
	class SalesRefundSettleMgrWindow : BaseWindow<object> {

		ErrorListWindow errorWin;

		protected override void OnLoad() {
			this.BindAttach(new Dictionary<string, string>() {
				//退款单明细
				["#settle_order_detail_list"] = "finance.settle.Refund.getDetail",
			});
			this.OnSearch();
		}

		/// <summary>
		/// Ends the error list dialog if one was created, so it does not outlive this window.
		/// </summary>
		protected override void OnUnload() {
			if (this.errorWin != null) {
				this.errorWin.EndDialog(1);
			}
		}

		//查询
		[Click("#btn_search")]
		void OnSearch() {
			var qryParam = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#settle_order_list").DbPageBind("finance.settle.Refund.query", qryParam);
		}

		//自动结算订单
		[Click("#btn_auto_settle")]
		void OnAutoSettle() {
			if (!this.Confirm("确定结算当前待结算订单吗?")) {
				return;
			}
			// The call's result is not checked, and the alert only reports that the job was
			// submitted, not that settlement finished.
			DB.Call("finance.settle.Refund.autoSettle");
			this.Alert("结算任务已提交,请稍后");
		}

		//选择退换货单
		[ClickTR("#settle_order_list"), Expanded("#bottom_tabs")]
		void OnSelectOrder() {
			var tr = this.Q("#settle_order_list > tr:checked");
			if (tr == null) {
				return;
			}
			// OnBindTab receives the selected row's record id as settleOrderId.
			this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
		}

		void OnBindTab(string name, Element el, int settleOrderId) {
			switch (name) {
			//退款单明细
			case "settle_order_detail":
				el.Q("#settle_order_detail_list").DbBind("finance.settle.Refund.getDetail", settleOrderId);
				break;
			}
		}

	}
}
