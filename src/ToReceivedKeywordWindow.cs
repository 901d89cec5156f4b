/*
 * Edits the collect-to-signed keywords kept in the to_received_keywords config value: OnLoad shows
 * them, and save sends the trimmed text to the database call.
 */
using System;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;

namespace LorreZo.Control
{

    /// <summary>
    /// 代收转签收关键词窗口
    /// </summary>
    
    [Window(Title = "设置代收转签收关键词", View = "statistic/sta_send/sales_logistics_to_received_keyword.html", Width = 400, Height = 280)]
    class ToReceivedKeywordWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            string keyworks = DB.Cfg.Get("to_received_keywords", string.Empty);
            if (!string.IsNullOrEmpty(keyworks))
            {
                Q("#keyword").Value = keyworks;
            }
        }

        [Click("#btn_save")]
        void save()
        {
            // The text is trimmed and sent even when empty, so an empty box sends an empty string.
            var keyword = (string)Q("#keyword").GetValue();
            DB.Call("statistic.GoodsSendStatistic.insertOrUpdateToReceivedKeyWork", keyword.Trim());
            Alert("保存成功");
            EndDialog(1);
        }
    }

}
