/*
 * Three near-identical full-screen board windows each show one server statistic for the current
 * day and refresh it. Each binds a different query: packagePerformance, pickPerformance or
 * scanPerformance. OnLoad clears the window caption, sets the heading, calls LoadInfo once, then
 * registers a repeating timer that calls LoadInfo again. LoadInfo builds a single consignTime
 * parameter at midnight of the session day, rebinds the table, disables the header row and calls
 * setPicture, which swaps the sequence cell of the first three data rows for a picture element.
 * OnUnload cancels the timer through the id stored in OnLoad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fastJSON;
using Microsoft.Win32;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Popup style with no caption bar, so OnLoad blanks the title and the page's own caption
    /// element and writes the heading into #title_info instead.
    /// </summary>
    [WindowAttribute(Title = "打包业绩",
        View = "statistic/sta_live_view/package_performance.html",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_THICKFRAME,
        Width = 960, Height = 640
    )]
    class PackagePerformWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Kept by each board, so closing one board clears its own interval.
        /// </summary>
        public int timeId = 0;
        /// <summary>
        /// LoadInfo runs before the interval is registered so the board shows data at once rather
        /// than after the first tick; 1000 * 60 * 5 is 300000 ms, a five-minute refresh.
        /// </summary>
        protected override void OnLoad()
        {
            this.SetTitle(string.Empty);
            this["[class=sys_caption]"].SetText(string.Empty);
            this["#title_info"].SetValue("打包实时看板");
            LoadInfo();
            timeId = Window.SetInterval(() => {
                LoadInfo();
            }, 1000 * 60 * 5);
        }

        /// <summary>
        /// Reached three ways: once from OnLoad, on every timer tick, and when #ref_no is clicked,
        /// so a click refreshes immediately without resetting the timer.
        /// </summary>
        [Htmlayout.Click("#ref_no")]
        private void LoadInfo()
        {
            DateTime now = LorreZo.Service.Session.Now;
            // The query always starts at 00:00:00 of Session.Now's date in yyyy-MM-dd form, so the
            // board covers the current day up to the moment of binding.
            string consignTime= now.ToString("yyyy-MM-dd");
            consignTime += " 00:00:00";
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("consignTime", consignTime);
            this["#package_performance"].DbBind("statistic.LiveViewStatistic.packagePerformance", param);
            // Reapplied after every bind because the header disabled state is set on whatever
            // header rows exist once the table has been repopulated.
            this["table>tr.header"].SetState(ElementState.STATE_DISABLED, 0);
            setPicture();
        }

        /// <summary>
        /// Cancels the interval whose id OnLoad saved, so the five-minute refresh does not outlive
        /// the window.
        /// </summary>
        protected override void OnUnload()
        {
            Window.ClearTimer(timeId);
        }

        /// <summary>
        /// nth-child is 1-based, so rows 2, 3 and 4 are the three rows after the table's first
        /// child row. The loop returns at the first missing sequence cell, so a table with fewer
        /// rows gets only as many pictures as it has rows; each found cell has its text cleared and
        /// a picture element appended.
        /// </summary>
        private void setPicture()
        {
            for (int row = 2; row < 5; row++)
            {
                Element seqNo = this[string.Format("table > tr:nth-child({0}) > td[field=seq_no]", row)];
                if (seqNo == null)
                {
                    return;
                }
                seqNo.SetValue(string.Empty);
                seqNo.Append(new Element("picture", null));
            }
        }
    }

    [WindowAttribute(Title = "拣货业绩",
        View = "statistic/sta_live_view/pick_performance.html",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_THICKFRAME,
        Width = 960, Height = 640
    )]
    class PickPerformWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Kept by each board, as with the packing board.
        /// </summary>
        protected int timeId = 0;
        protected override void OnLoad()
        {
            this.SetTitle(string.Empty);
            this["[class=sys_caption]"].SetText(string.Empty);
            this["#title_info"].SetValue("拣货实时看板");
            LoadInfo();
            // Same load-then-interval order and 300000 ms period as the packing board.
            timeId = Window.SetInterval(() => {
                LoadInfo();
            }, 1000 * 60 * 5);
        }

        protected override void OnUnload()
        {
            Window.ClearTimer(timeId);
        }

        [Htmlayout.Click("#ref_no")]
        private void LoadInfo()
        {
            DateTime now = LorreZo.Service.Session.Now;
            string consignTime = now.ToString("yyyy-MM-dd");
            consignTime += " 00:00:00";
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("consignTime", consignTime);
            // Only the target element and the query id differ from the packing board's LoadInfo.
            this["#pick_performance"].DbBind("statistic.LiveViewStatistic.pickPerformance", param);
            this["table>tr.header"].SetState(ElementState.STATE_DISABLED, 0);
            setPicture();
        }

        private void setPicture()
        {
            for (int row = 2; row < 5; row++)
            {
                Element seqNo = this[string.Format("table > tr:nth-child({0}) > td[field=seq_no]", row)];
                if (seqNo == null)
                {
                    return;
                }
                seqNo.SetValue(string.Empty);
                seqNo.Append(new Element("picture", null));
            }
        }
    }

    [WindowAttribute(Title = "验货业绩",
        View = "statistic/sta_live_view/scan_performance.html",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_THICKFRAME,
        Width = 960, Height = 640
    )]
    class ScanPerformWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Kept by each board, as with the other boards.
        /// </summary>
        protected int timeId = 0;
        protected override void OnLoad()
        {
            this.SetTitle(string.Empty);
            this["[class=sys_caption]"].SetText(string.Empty);
            this["#title_info"].SetValue("扫描实时看板");
            LoadInfo();
            // Same load-then-interval order and 300000 ms period as the other two boards.
            timeId = Window.SetInterval(() => {
                LoadInfo();
            }, 1000 * 60 * 5);
        }

        [Htmlayout.Click("#ref_no")]
        private void LoadInfo()
        {
            DateTime now = LorreZo.Service.Session.Now;
            string consignTime = now.ToString("yyyy-MM-dd");
            consignTime += " 00:00:00";
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("consignTime", consignTime);
            // Binds #scan_performance with the same consignTime parameter shape as the other
            // boards.
            this["#scan_performance"].DbBind("statistic.LiveViewStatistic.scanPerformance", param);
            this["table>tr.header"].SetState(ElementState.STATE_DISABLED, 0);
            setPicture();
        }

        protected override void OnUnload()
        {
            Window.ClearTimer(timeId);
        }

        private void setPicture()
        {
            for (int row = 2; row < 5; row++)
            {
                Element seqNo = this[string.Format("table > tr:nth-child({0}) > td[field=seq_no]", row)];
                if (seqNo == null)
                {
                    return;
                }
                seqNo.SetValue(string.Empty);
                seqNo.Append(new Element("picture", null));
            }
        }
    }
}
