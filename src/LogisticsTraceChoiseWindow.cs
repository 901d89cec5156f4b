/*
 * Lists the available trace types from the database and lets the user open the authorize dialog
 * for one, by double-clicking its row or pressing the auth button inside it. The row's rec_id
 * becomes the type passed as args. When that dialog returns IDOK, this window also closes with 1.
 */
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{

    /// <summary>
    /// 物流追踪授权窗口
    /// </summary>
    
    [Window(Title = "授权选择", View = "statistic/sta_send/sales_logistics_trace_authorize_choise.html", Width = 550, Height = 420)]
    class LogisticsTraceChoiseWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q("#logistics_trace_appoint_list").DbBind("statistic.GoodsSendStatistic.queryTraceType");
        }
        [DblClickTR("#logistics_trace_appoint_list")]
        void ToAuthorize()
        {
            // Uses the checked row, so the double-clicked row must also be the checked one.
            Element rec = Q("#logistics_trace_appoint_list > tr:checked");
            int type = rec.RecId();
            args = type;
            if (DoModal<LogisticsTraceAuthorizeWindow, int>(null, args) == IDOK)
            {
                EndDialog(1);
            }
        }

        [MouseClick("#btn_wiki")]
        void ClickToWiki()
        {
            string url = "https://wiki.example/tongji/logistics-trace";
            // Hands the help page URL to the shell, which opens it in the system's default
            // handler.
            Utils.ShellExec(url);
        }
        [Click("#btn_auth")]
        void ClickAuth(Element e)
        {
            // The button sits inside a row, so its parent tr supplies the type without any prior
            // row selection.
            Element rec = e.SelectParent("tr");
            int type = rec.RecId();
            args = type;
            if (DoModal<LogisticsTraceAuthorizeWindow, int>(null, args) == IDOK)
            {
                EndDialog(1);
            }
        }
    }

}
