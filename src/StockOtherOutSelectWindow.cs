/*
 * Lets the user pick other-outbound orders in a dialog: a filtered, paged order list with a detail
 * preview of the clicked order. On OK or a double-click the chosen row is copied into
 * StockOtherOutOrderInfo on the args, and the dialog ends with IDOK. Callers read the result from
 * args afterwards.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Order values copied from a selected list row and handed back to the caller.
    /// </summary>
    class StockOtherOutOrderInfo
    {
        public int OtherOutOrderId;
        public string OtherOutOrderNo;
        public int WarehouseId;
        public int LogisticsId;
        public string LogisticsNo;
        public string Remark;
        public int VersionId;
        public int ReasonId;
    }

	/// <summary>
	/// Dialog input and output: Status and Mask narrow the search, and the choice comes back in
	/// SingleOtherOutOrderInfo or OtherOUtOrderList.
	/// </summary>
	class StockOtherOutSelectParams
	{
		public int[] Status;
        public bool Multiple;
        public bool Mask;
        public StockOtherOutOrderInfo SingleOtherOutOrderInfo;
        public List<StockOtherOutOrderInfo> OtherOUtOrderList;
	}

	//其它出库业务单选择
	[Window(View = "stock/stock_other/stock_other_out_select.html",
		Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
		Title = "选择业务单", Width = 960, Height = 640)]
	class StockOtherOutSelectWindow : BaseWindow<StockOtherOutSelectParams>
	{
        /// <summary>
        /// Chooses between the single and list result in OnSelectedDClick; it starts false.
        /// </summary>
        bool select_more = false;
		protected override void OnLoad()
		{
			// A preset status list locks the status filter so the user cannot change it.
			if (this.args.Status != null)
				this.QP("status").Parent.SetState(ElementState.STATE_DISABLED);

            Q("#other_out_detail_list").Xcall("attach", "wms.stockother.OutQuery.getDetail");
			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			// Preset statuses override the bar value and are joined by commas, so {1, 2} becomes
			// "1,2".
			if (args.Status != null)
				queryParams["status"] = String.Join(",", args.Status);
            // Mask adds mask = 0 to the query.
            if (this.args.Mask)
                queryParams["mask"] = 0;
			Q("#order_list").DbPageBind("wms.stockother.OutQuery.query", queryParams);
		}

		[ClickTR("#order_list")]
		void OnSelectOrderList()
		{
			var trElem = Q("#order_list>tr:checked");
			if (trElem == null)
				return;

			var orderId = trElem.RecId();
			// Previews the lines of the clicked order.
			Q("#other_out_detail_list").DbBind("wms.stockother.OutQuery.getDetail", orderId);
		}

        /// <summary>
        /// Number and remark come from visible fields; the other values come from row data,
        /// defaulting to 0 or empty when missing.
        /// </summary>
        private StockOtherOutOrderInfo RowToOrderInfo(Element tr)
        {
            var info = new StockOtherOutOrderInfo()
            {
                OtherOutOrderId = tr.RecId(),
                OtherOutOrderNo = tr.Field("other_out_no").StringValue,
                WarehouseId = tr.GetData("warehouse_id", 0),
                LogisticsId = tr.GetData("logistics_id", 0),
                LogisticsNo = tr.GetData("logistics_no", String.Empty),
                VersionId = tr.GetData("version_id", 0),
                Remark = tr.Field("remark").StringValue,
                ReasonId = tr.GetData("reason_id", 0)
            };
            return info;
        }

		[Click("#btn_ok")]
		[DblClickTR("#order_list")]
		void OnSelectedDClick()
		{
            if (!this.select_more)
            {
                var trElem = Q("#order_list > tr:checked");
                // Without a checked row the dialog stays open.
                if (trElem == null)
                    return;

                args.SingleOtherOutOrderInfo = this.RowToOrderInfo(trElem);
            }
            else
            {
                var orderList = new List<StockOtherOutOrderInfo>();
                this.ForEach(delegate(Element tr)
                {
                    orderList.Add(this.RowToOrderInfo(tr));
                }, "#purchase_order_list > tr:checked");
                // An empty selection also leaves the dialog open.
                if (orderList.Count == 0)
                    return;

                this.args.OtherOUtOrderList = orderList;
            }
			EndDialog(IDOK);
		}
	}
}
