/*
 * Shows a live sales dashboard. OnLoad clears the window titles, loads the data and starts a
 * repeating timer that reloads it. OnUnload stops that timer. Each load binds today's sales
 * figures, disables the header rows and puts picture elements in the seq_no cells of the first
 * rows after the header.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(
        Title = "销售业绩",
        View = "statistic/sta_live_view/sell_performance.html",
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_TABSTOP,
        Width = 960, Height = 640)]
    class SellPerformWindow : BaseWindow<object>
    {
        /// <summary>
        /// A static field holding the interval id returned by SetInterval, so OnUnload can clear
        /// that timer.
        /// </summary>
        protected static int timeId = 0;
        protected override void OnLoad()
        {
            SetTitle(string.Empty);
            Q("[class=sys_caption]").SetText(string.Empty, true);
            Q("#title_info").SetValue("销售实时看板", true);
            LoadInfo();
            // LoadInfo runs once directly and then again on every interval tick until OnUnload
            // clears the timer.
            timeId = Htmlayout.Window.SetInterval(() =>
            {
                LoadInfo();
            }
            , 300000);
        }

        protected override void OnUnload()
        {
            Htmlayout.Window.ClearTimer(timeId);
        }

        //查询
        [Click("#ref_no")]
        void LoadInfo()
        {
            DateTime now = Session.Now;
            string from = now.ToString("yyyy-MM-dd");
            // consignTime is midnight of the current session day, in the form yyyy-MM-dd 00:00:00.
            from += " 00:00:00";
            Dictionary<string, string> initParma = new Dictionary<string, string>();            
            initParma.Add("consignTime", from);
            Q("#sell_performance").DbBind("statistic.LiveViewStatistic.sellPerformance", initParma);
            // Disabling the header rows comes after the bind so it applies to the rows just
            // produced.
            Q("table>tr.header").SetState(ElementState.STATE_DISABLED, 0, true);
            setPicture();
        }


        private void setPicture()
        {
            //设置图片
            for (int i = 2; i < 5; i++)
            {
                // Rows 2 to 4 are visited, which skips the first row. The loop returns at the
                // first row without a seq_no cell, so a result with one data row only changes row
                // 2.
                Element element = Q(string.Format("table > tr:nth-child({0}) > td[field=seq_no]", i));
                if (element == null) { return; }
                // The cell's text is cleared before the picture element is appended, so the
                // picture replaces the sequence number.
                element.SetValue(string.Empty, true);
                element.Append(new Element("picture"), true);
            }
        }
    }
}
