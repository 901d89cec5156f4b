/*
 * Edits the return keywords kept in the logistics_trace_keywords config value: OnLoad shows them,
 * and save passes the text to the database call.
 */
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;

namespace LorreZo.Control
{

    /// <summary>
    /// 关键词窗口
    /// </summary>
    
    [Window(Title = "设置退件关键词", View = "statistic/sta_send/sales_logistics_trade_keyword.html", Width = 400, Height = 280)]
    class LogisticsTraceKeywordWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            string keyworks= DB.Cfg.Get("logistics_trace_keywords", string.Empty);
            if(!string.IsNullOrEmpty( keyworks))
            {
                Q("#keyword").Value = keyworks;
            }
        }
        
        [Click("#btn_save")]
        void save()
        {
            var keyword = (string)Q("#keyword").GetValue();
            // An empty box skips the database call, but the dialog still reports success and
            // closes with 1, so the stored keywords stay as they were.
            if (!string.IsNullOrEmpty(keyword))//保存
            {
                DB.Call("statistic.GoodsSendStatistic.insertOrUpdateLogisticsTraceKeyWork", keyword);
            }
            Alert("保存成功");
            EndDialog(1);
        }
    }

}
