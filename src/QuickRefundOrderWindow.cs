/*
 * Creates a refund quickly from a pre-stock-in order. btnSave needs a tid or a trade_no and asks
 * quickCreateStockInOrder for the matching trade ids and trade-order ids. It then opens
 * RefundWindow pre-filled with those ids. A server error is shown in #tip_info and the dialog
 * stays open. This dialog ends with 1 only when the refund window returns 1.
 */
using CommonUtil;
using Htmlayout;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using System;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/pre_stockin/quick_refund_order_add.html", Title = "快速新建退换单", Style = Style.WS_OVERLAPPED, Width = 400, Height = 280)]
    class QuickRefundOrderWindow : BaseWindow<RefundParams>
    {
        public QuickRefundOrderWindow()
        {
        }

        protected override void OnLoad()
        {
        }

		[Click("#btn_save")]
        void btnSave()
		{
			object tid = Q("[field='tid']").GetValue();
			object trade_no = Q("[field='trade_no']").GetValue();
			// Stops only when both fields are empty strings; one filled number is enough.
			if (tid.Equals(string.Empty) && trade_no.Equals(string.Empty))
            {
                this.Alert("请至少填写一个原始单号/系统单号");
                return;
            }
            IDictionary<string, object> tradeIdMap;
			try
			{
				// The pre-stock-in id comes from the caller's params, together with both numbers
				// as entered.
				tradeIdMap = (IDictionary<string, object>)DB.Call("wms.stockin.PreStockin.quickCreateStockInOrder", args.PreStockinID, tid, trade_no);
			}
			catch (Exception ex)
			{
				Q("#tip_info").Clear();
				Q("#tip_info").SetText(ex.Message);
                return;
			}

            // Cast<int> unboxes each element, so every id in these lists must be a boxed int.
            List<object> tids = (List<object>)tradeIdMap["tradeIdList"];
            List<int> tradeIdList = tids.Cast<int>().ToList();

            List<object> tradeOrderIds = (List<object>)tradeIdMap["tradeOrderIdList"];
            List<int> tradeOrderIdList = tradeOrderIds.Cast<int>().ToList();

            RefundParams param = new RefundParams
            {
                Type = 2,
                PreStockinID = args.PreStockinID,
                PreWarehouseID = args.PreWarehouseID,
                TradeIdList = tradeIdList,
                TradeOrderIdList = tradeOrderIdList
            };
            int? ret = DoModal<RefundWindow, RefundParams>(null, param);
            // If the refund window is cancelled, this dialog stays open for another try.
            if (ret != 1) return;

            EndDialog(1);
        }
    }
}
