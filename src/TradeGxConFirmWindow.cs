/*
 * Confirms an offline split of a trade. OnClickOperate saves the "don't alert again" choice
 * locally, sends the trade id and split map to the server, and closes with 1, which
 * TradeGxSplitWindow checks as IDOK. The export button exports the source trade so it can be
 * reviewed first.
 */
namespace LorreZo.Control
{
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using CommonUtil;
	using Htmlayout;
	using LorreZo.Model;
	using LorreZo.Service;

	/// <summary>
	/// Carries the trade to split and a map from split index to the goods lines of each new trade,
	/// as built by TradeGxSplitWindow.
	/// </summary>
	internal class OfflineTradeGxSplitParams
	{
		public int TradeId;

		public Dictionary<int, List<Dictionary<string, object>>> TradeMap;
	}

	[Window(Title="取消原订单", View="sales/trade_check/gx_split_confirm.html", Width=600, Height=368, Style=Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
	internal class TradeGxConFirmWindow : BaseWindow<OfflineTradeGxSplitParams>
	{
		private int tradeId;

		private Dictionary<int, List<Dictionary<string, object>>> tradeMap;

		public TradeGxConFirmWindow()
		{
		}

		protected override void OnLoad()
		{
			this.tradeId = base.args.TradeId;
			this.tradeMap = base.args.TradeMap;
		}

		[Click("#btn_operate")]
		private void OnClickOperate()
		{
			// TradeGxSplitWindow reads this same local key and skips this window on later offline
			// splits when it is set.
			LDB.Cfg.Set("is_alert_offline_fx_trade_split", base.Q("#is_alert_again").BoolValue);
			DB.Call("fenxiao.sales.TradeGxEdit.offlineSplit", new object[] { this.tradeId, this.tradeMap });
			base.Alert("已经取消订单，并生成新的拆分导入任务", false, "旺店通ERP旗舰版");
			base.EndDialog(1);
		}

		[Click("#btn_import")]
		private void OnClickExportFee()
		{
			// Exports by the trade id alone; the three trailing parameters are passed as null.
			base.ExportBySQL("sales.TradeQuery.exportSrcTrade", false, new object[] { this.tradeId, null, null, null });
		}
	}
}
