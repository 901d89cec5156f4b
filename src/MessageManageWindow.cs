/*
 * Loads employee messages page by page into #msg_list, shows the selected one in a detail pane and
 * marks it read after a short delay. limit comes from the list's count attribute and current
 * counts pages loaded; PageQuery appends one page and advances current only when rows came back,
 * so an empty page is requested again next time. Scrolling the left pane loads further pages
 * through the same debounce used for marking read, and search resets the paging.
 * MessageManagePopWindow reuses the query and detail logic in a child popup, shows the first
 * message at once and keeps an audio-toggle setting in step with the main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Reflection.Emit;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using CommonUtil;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using Utils = CommonUtil.Utils;

namespace LorreZo.Control
{
    [Window(View = "oa/message_manage.html", Title = "消息管理", Width = 960, Height = 640, Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class MessageManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// limit is the page size sent to the query; current is the zero-based page index sent as
        /// "current".
        /// </summary>
        int limit;
        int current;
        /// <summary>
        /// -1 means no debounce timer is pending; Debounce and its callback keep this in step.
        /// </summary>
        int timerId = -1;
        protected override void OnLoad()
        {
            Init();
            PageQuery();
        }

        protected void Init()
        {
            // int.Parse throws if the list's count attribute is missing or not a number.
            limit = int.Parse(Q("#msg_list").Attr("count"));
            current = 0;
        }

        protected void PageQuery()
        {
            var ul = Q("#msg_list");
            Dictionary<string, object> param;
            var query = Q(".flat_bar");
            // A view without a filter bar, as in the popup, queries with only paging parameters.
            param = query == null ? new Dictionary<string, object>() : query.ToQueryParam("[qp]");
            // Dictionary.Add throws on a duplicate key, so the filter fields must not use the
            // names current or limit.
            param.Add("current", current);
            param.Add("limit", limit);
            var rows = DB.Rows("oa.EmployeeMessage.pageQuery", param);
            if (rows.Count > 0)
            {
                // Only the first page hides the placeholder; later pages find it already hidden.
                if (current==0)
                {
                    Q("#no_data").SetStyleAttr("display", "none", true);
                }
                foreach (var row in rows)
                {
                    ul.Append(buildMsgItem(row), true);
                }
                // For example, a first load that returns rows sets current to 1, so the next
                // scroll requests page 1.
                ++current;
            }
            // current still 0 means the first page was empty, so the placeholder returns and the
            // detail pane is blanked.
            if (current == 0)
            {
                Q("#no_data").SetStyleAttr("display", "block", true);
                Q("#msg #who").SetText(string.Empty, true);
                Q("#msg #when").SetText(string.Empty, true);
                Q("#msg #data-type").SetText(string.Empty, true);
                Q("#msg #content").SetText(string.Empty, true);
            }
            
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Clearing the list and resetting current makes the search start again from page 0.
            Q("#msg_list").Clear(true);
            current = 0;
            PageQuery();
        }

        [Click("#btn_handle_read")]
        void HandleRead()
        {
            var param = Q(".flat_bar").ToQueryParam("[qp]");
            // Marks as read every message matching the current filter, then reloads from the first
            // page so the tags show the new state.
            DB.Call("oa.EmployeeMessage.handleReadByParams", param);
            OnClickSearch();
        }

        /// <summary>
        /// Children are added as date, tag, h2 and content; ShowMessage reads them by index 0 to 3,
        /// so this order must not change.
        /// </summary>
        Element buildMsgItem(Row row)
        {
            var li = new Element("option", null)
                .SetAttr("class", "msg_item", true)
                .SetAttr("rec_id", row["rec_id"].ToInteger(), true);
            var date = new Element("span", null)
                .SetAttr("class", "msg_date", true)
                .SetText(row["created"].ToString(), true);
            li.Append(date, true);
            Element tag = new Element("span", null)
                .SetAttr("class", "msg_tag unread", true)
                .SetText("未读", true);
            if (row["is_read"].ToBool())
            {
                tag.RemoveAttr("class", true)
                    .SetAttr("class", "msg_tag readed", true)
                    .SetText("已读", true);
            }
            li.Append(tag, true);
            Element h2 = new Element("h2", null);
            object msg_type = row["msg_type"];
            // The type value is appended to the class name with no space, so a msg_type of 2 gives
            // the class "msg_type2".
            Element type = new Element("span", null)
                .SetAttr("class", "msg_type" + msg_type, true)
                .SetText("【" + Session.Transform("oa_msg_type", msg_type) + "】", true);
            Element title = new Element("span", null)
                .SetText(row["title"].ToString(), true);
            h2.Append(type, true)
                .Append(title, true);
            li.Append(h2, true);
            Element content = new Element("span", null)
                .SetAttr("class", "msg_content", true)
                .SetText(row["message"].ToString(), true);
            li.Append(content, true);
            return li;
        }

        [SelectChanged("#msg_list")]
        void OnSelectChange(Element e)
        {
            var option = e.SelectedOption();
            ShowMessage(option);
        }

        protected void ShowMessage(Element option)
        {
            Q("#msg #who").SetText("来自：系统", true);
            Q("#msg #when").SetText(option.Child(0).StringValue, true);
            string data_type = option.Child(2).Html;
            // Drops the first 6 and last 3 characters of the h2's inner HTML; for a length of 30
            // that is Substring(6, 21), and HTML shorter than 9 characters throws.
            Q("#msg #data-type").SetHtml(data_type.Substring(6, data_type.Length - 9), 0);
            // The message text is set as HTML so its links render, and each anchor then gets the
            // hlink class so OnClickHyperLink handles it.
            Q("#msg #content").SetHtml(option.Child(3).StringValue, 0);
            foreach (var lh in A("#msg #content a"))
            {
                lh.SetAttr("class", "hlink", true).SetStyleAttr("display", "inline-block", true);
            }
            Q("#msg").Update(true);

            // Already-read messages need no database call or tag change.
            if (option.Exists(".readed"))
            {
                return;
            }
            // Marking waits 500 ms, and timerId is shared with scroll loading, so a newer
            // selection or a scroll within that time cancels this mark-read.
            Debounce(() =>
            {
                DB.Exec("oa.EmployeeMessage.handleRead", option.RecId());
                var tag = option.Child(1)
                    .RemoveAttr("class", true)
                    .SetAttr("class", "msg_tag readed", true)
                    .SetText("已读", true);
            }, 500);
        }

        [Click(".hlink")]
        [MouseClick(".hlink")]
        void OnClickHyperLink(Element a)
        {
            var href = a.Attr("href");
            // Only absolute http or https addresses are opened; any other href is ignored.
            if (!IsWebLink(href))
            {
                return;
            }
            Utils.ShellExec(href, null);
        }

        private static bool IsWebLink(string href)
        {
            Uri uri;
            return !string.IsNullOrEmpty(href)
                && Uri.TryCreate(href.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        [MouseWheel("#left")]
        void OnMouseWheel1(Element e)
        {
            // Loads the next page when the first child's scrollable area top is at or above the
            // pane's top edge, debounced so a burst of wheel events queries once.
            if (e.Child(0).GetLocation(ElementAreas.SCROLLABLE_AREA).Top <= 0)
            {
                Debounce(() =>
                {
                    LoadNext();
                }, 500);
            }
        }

        void LoadNext()
        {
            // The query runs synchronously between showing and hiding the loading indicator.
            ShowLoadingLogo();
            PageQuery();
            HideLoadingLogo();
        }

        void ShowLoadingLogo()
        {
            Q("#loading").SetStyleAttr("display", "block",true);
        }

        void HideLoadingLogo()
        {
            Q("#loading").SetStyleAttr("display", "none", true);
        }
        /// <summary>
        /// Each call cancels the pending timer before scheduling a new one, so only the last
        /// callback within millsec runs.
        /// </summary>
        void Debounce(Action cb, int millsec)
        {
            if (timerId != -1)
            {
                Window.ClearTimer(timerId);
            }
            timerId = Window.SetTimeout(() =>
            {
                cb();
                timerId = -1;
            }, millsec, false);
        }
    }

    /// <summary>
    /// OnLoad here replaces the base version, repeating Init and PageQuery and adding the
    /// first-message display and audio toggle.
    /// </summary>
    [Window(View = "oa/message_manage_pop.html", Title = "消息管理", Width = 600, Height = 400,Style = Style.WS_CHILD, NoBorder = true)]
    class MessageManagePopWindow: MessageManageWindow
    {
        protected override void OnLoad()
        {
            SetWindowSize(1000, 480, -1002, -482);
            Init();
            PageQuery();
            // Showing the first message also schedules its mark-read if it is unread.
            var first = Q("#msg_list > option:first-child");
            if (first!=null)
            {
                ShowMessage(first);

            }
            var play = Q(".play_msg_audio");
            Insert(play.Clone(), 0, true);
            // The setting defaults to 1 when absent, so audio starts enabled.
            var enabled = LDB.Cfg.Get("msg_play_audio", 1);
            if (enabled == 1)
            {
                Q(".play_msg_audio").SetValue(true, true);
            }
        }

        [Click("#more_msg")]
        void OnClickMoreMsg()
        {
            // Asks the main window to open the full message window, then closes this popup with
            // result 1.
            var window = Window.FromName("MainWindow");
            window.Xcall("Open", "MessageManageWindow");
            EndDialog(1);
        }

        [ButtonStateChanged(".play_msg_audio")]
        void OnClickPlayAudio()
        {
            var btn = Q(".play_msg_audio");
            bool enable = btn.BoolValue;
            // Stored as 1 or 0; the main window's toggle is then set and a click event is sent to
            // #play_msg_audio_tmp so its own handler runs.
            LDB.Cfg.Set("msg_play_audio", enable ? 1 : 0);
            var window = Window.FromName("MainWindow");
            window.Q("#play_msg_audio").SetValue(enable, true);
            window.Q("#play_msg_audio_tmp")
                .SendEvent(BehaviorEvents.BUTTON_CLICK, default(IntPtr), 0u);
        }
    }
}
