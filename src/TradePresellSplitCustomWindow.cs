/*
 * Splits the given trades by presell delivery time. OnLoad prefills the tolerance days, minimum
 * amount and to-pre-order switch from saved config. OnSave validates the values, calls the batch
 * presell split, and writes the three values back to config so the next open shows them. It then
 * puts any error list on args and closes with 1.
 */
using System;
using System.Collections;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;


/* ResX Name: TradePresellSplitCustomWin */
namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_presell_split_custom.html",
		Title = "按发货时间拆分", Style = Style.WS_OVERLAPPED, Width = 350, Height = 200)]
    class TradePresellSplitCustomWindow : BaseWindow<TradeAutoSplitParams>
    {
        protected override void OnLoad()
        {
            // The to-pre-order option is shown only when the status to handle is 30 or more; below
            // that its container is hidden and config is not read for it.
            if (args.TradeStatusToHandle < 30)
            {
                Q("#to_pre_order_div").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#to_pre_order").SetValue(LDB.Cfg.Get("stock_split_presell_to_pre_order", String.Empty), true);
            }
            Q("#tolerance_days").SetValue(LDB.Cfg.Get("stock_split_presell_tolerance_days", 1).ToInteger(), true);
            Q("#min_amount").SetValue(LDB.Cfg.Get("stock_split_presell_min_amount", "0.1"), true);
        }
        
		#region 保存
		[Click("#btn_save")]
        void OnSave()
        {
			//时间跨度范围
			int toleranceDays = Q("#tolerance_days").IntegerValue;
			
			//最小拆分金额
			decimal minAmount = Q("#min_amount").DecimalValue;
			
			//是否转预订单
			bool toPreOrder = Q("#to_pre_order").BoolValue;
			
			// Only negative values are rejected, so 0 days passes; a minimum amount of 0 also
			// passes the next check.
			if(toleranceDays < 0)
			{
				Alert("时间跨度范围必须大于0");
				return;
			}
			if(minAmount < 0)
			{
				Alert("最小拆分金额必须大于等于0");
				return;
			}
			IList errorList = (IList)DB.Call("sales.TradeEdit.batchSplitByPresellTime", args.TradeStatusToHandle, args.TradeIds, toleranceDays, minAmount, toPreOrder, args.BatchForcePwd);
			// Config is written after the split call using the submitted values, so it always
			// matches what was last sent.
			LDB.Cfg["stock_split_presell_tolerance_days"] = toleranceDays;
			LDB.Cfg["stock_split_presell_min_amount"] = minAmount;
			LDB.Cfg["stock_split_presell_to_pre_order"] = toPreOrder;
			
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
