/*
 * Shows a small notice dialog whose save button, when the today_will_notice box is ticked, stores
 * the start of the next day in the local config under that same key, then closes with result 1
 * either way.
 */
using System;
using LorreZo.Model;
using CommonUtil;

using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/split_trade_recompute_gift_notice.html", Title = "", Width = 400, Height = 220,Style=Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_SYSMENU)]
    class SplitTradeRecomputeGiftNoticeWindow : BaseWindow<object>
    {
        public SplitTradeRecomputeGiftNoticeWindow(){}

        
        //保存几天内不再提醒
        [Click("#btn_save")]
        void OnClickSave()
        {
            bool today_will_notice = Q("#today_will_notice").BoolValue;
            if (today_will_notice)            
            {
                // Any moment today yields tomorrow's date followed by 00:00:00, so the stored
                // value is always midnight of the next day.
                string next= DateTime.Now.AddDays(1).ToString("yyyy-MM-dd")+" 00:00:00";
                LorreZo.Model.LDB.Cfg["today_will_notice"] = next;
            }
            EndDialog(1);                    
        }
    }
}
