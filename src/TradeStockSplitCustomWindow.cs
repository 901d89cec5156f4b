/*
 * Collects a custom stock split rule from the user: a type, a reason and two ratio limits, all
 * prefilled from saved config. OnSave requires both limits to be strictly between 0 and 1, with
 * topLimit not above downLimit. It stores all four values in config before calling the batch stock
 * split with the trades and their status, then puts any error list on args and closes with 1.
 */
using System;
using System.Collections;
using Htmlayout;

using LorreZo.Model;
using CommonUtil;

/* ResX Name: TradeStockSplitCustomWin */
namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_stock_split_custom.html",
		Title = "请输入拆分条件", Style = Style.WS_OVERLAPPED, Width = 290, Height = 200)]
    class TradeStockSplitCustomWindow : BaseWindow<TradeAutoSplitParams>
    {
        protected override void OnLoad()
        {
            // With no trades this only warns and returns, so the fields are left unfilled from
            // config.
            if (args.TradeIds == null || args.TradeIds.Count == 0)
			{
				Alert("请选择要拆分的订单");
				return;
			}
			Q("#split_type").SetValue(LDB.Cfg.Get("stock_split_custom_type", 0).ToInteger(), true);
			Q("#split_reason").SetValue(LDB.Cfg.Get("stock_split_custom_reason", 1).ToInteger(), true);
			Q("#split_toplimit").SetValue(LDB.Cfg.Get("stock_split_custom_topLimit", String.Empty), true);
			Q("#split_downlimit").SetValue(LDB.Cfg.Get("stock_split_custom_downLimit", String.Empty), true);
		}
        
		#region 保存
		[Click("#btn_save")]
        void OnSave()
        {
            //拆分类型
			int type = Q("#split_type").IntegerValue;
			
			//拆分原因
			int reason = Q("#split_reason").IntegerValue;
			
			//比例上限
			decimal topLimit = Q("#split_toplimit").DecimalValue;
			
			//比例下限
			decimal downLimit = Q("#split_downlimit").DecimalValue;
			
			// Both bounds are exclusive: 0.5 passes, while 0 or 1 is rejected. An empty field
			// reads through DecimalValue, so it must also come out inside this range.
			if(topLimit >= 1 || topLimit <= 0)
			{
				Alert("拆分比例上限范围是0至1");
				return;
			}
			if(downLimit >= 1 || downLimit <= 0)
			{
				Alert("拆分比例下限范围是0至1");
				return;
			}
			// topLimit may equal downLimit but not exceed it; for example, top 0.3 with down 0.6
			// passes, and top 0.7 with down 0.6 is rejected.
			if(topLimit > downLimit){
				Alert("拆分比例上限不能高于下限");
				return;
			}
			// Settings are saved before the split call, so they persist even when the split
			// returns errors.
			LDB.Cfg["stock_split_custom_type"] = type;
			LDB.Cfg["stock_split_custom_reason"] = reason;
			LDB.Cfg["stock_split_custom_topLimit"] = topLimit;
			LDB.Cfg["stock_split_custom_downLimit"] = downLimit;
			IList errorList = (IList)DB.Call("sales.TradeEdit.batchStockSplitCustom", args.TradeIds, args.TradeStatusToHandle, type, reason, topLimit, downLimit, args.BatchForcePwd);
			//返回错误列表
			if (errorList != null && errorList.Count > 0)
			{
				args.ErrorList = errorList;
			}
			EndDialog(1);
		}
		#endregion
	}
}
