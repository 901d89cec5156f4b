/*
 * Shows a live board of replenishment performance for the current day. It binds statistics counted
 * from midnight of Session.Now, reloads them every five minutes through an interval timer and on a
 * click of #ref_no, and replaces the seq_no text of a few top rows with a picture element. The
 * timer id is held in a static field and cleared in OnUnload.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;

namespace LorreZo
{
    namespace Control
    {
        [Window(Title = "补货业绩", View = "statistic/sta_live_view/supply_performance.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE, Width = 960, Height = 640)]

        class SupplyPerformWindow : BaseWindow<object>
        {
            protected static int timeId = 0;
            protected override void OnLoad()
            {
                this.SetTitle(string.Empty);
                
                Q("[class=sys_caption]").SetText(string.Empty);
                Q("#title_info").SetValue("补货实时看板"); 

                LoadInfo();
                timeId = SetInterval(() =>
                    {
                        LoadInfo();
                    }, 300000); // 5*60*1000
            }

            [Click("#ref_no")]
            private void LoadInfo()
            {
                var now = Session.Now;
                var date = now.ToString("yyyy-MM-dd");
                // Midnight of the session's current day, in yyyy-MM-dd HH:mm:ss form, is the lower
                // bound of the query and is passed as consignTime.
                date += " 00:00:00"; // 查询当天零点起的数据
                Dictionary<string, string> receiveTime = new Dictionary<string, string>();
                receiveTime.Add("consignTime", date);

                Q("#supply_performance").DbBind("statistic.LiveViewStatistic.supplyPerformance", receiveTime);
                Q("table>tr.header").SetState(ElementState.STATE_DISABLED);
                // Runs after each bind, because the bind rewrites the rows and their seq_no cells.
                setPicture();
            }

            protected override void OnUnload()
            {
                ClearTimer(timeId);
            }

            private void setPicture()
            {
                // nth-child 2 to 4 covers the second to fourth rows of the table. The loop stops
                // at the first missing row, so a shorter table gets fewer pictures.
                for (int i = 2; i < 5; i++)
                {
                    var seqNo = Q($"table > tr:nth-child({i}) > td[field=seq_no]");
                    if (seqNo == null) return;

                    seqNo.SetValue(string.Empty);
                    seqNo.Append(new Element("picture"));
                }

            }
        }
    }
}
