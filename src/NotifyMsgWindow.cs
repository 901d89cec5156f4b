/*
 * Shows queued notification messages one at a time in a borderless window. The message list in the
 * parameters is used up in place: each Next click removes the first entry and shows it, and the
 * counter shows how many remain. addNum lets a caller refresh the counter and the Next button for
 * a list it passes in.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    class NotifyMsgParams
    {
        public List<Dictionary<string, object>> msgs;
        public MainWindowHook owner;
    }


    [Window(View = "help/notify.html", Title = "通知消息", Style = Style.WS_OVERLAPPED, Width = 600, Height = 400, NoBorder = true)]
    class NotifyMsgWindow : BaseWindow<NotifyMsgParams>
    {
        protected override void OnLoad()
        {
            var msgs = args.msgs;
            // With no messages, the window keeps its default size and shows nothing.
            if (msgs.Count == 0) return;
            SetWindowSize(432, 250, -440 , -252);
            OnClickNext();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_next")]
        private void OnClickNext()
        {
            var msgs = args.msgs;
            if (msgs.Count == 0) return;
            var item = msgs[0];
            // Messages without from_name are attributed to the fixed system text.
            var from = item.ContainsKey("from_name") ? item["from_name"].ToString() : "系统";
            SetTitle("消息通知(来自" + from + ")");

            // Removing the entry from the passed-in list means a message is shown only once, and
            // the remaining count below already leaves out the one on screen.
            msgs.RemoveAt(0);
            var remainCount = msgs.Count;
            Q("#msg_num").SetValue(remainCount > 0 ? "(" + remainCount + ")" : string.Empty);
            if (remainCount == 0) Q("#btn_next").SetState(ElementState.STATE_DISABLED);

            // html_msg wins over msg when both are present.
            if (item.ContainsKey("html_msg"))
            {
                Q("#msg_info").SetHtml(item["html_msg"].ToString());
            }
            else
            {
                Q("#msg_info").SetHtml(item["msg"].ToString());
            }
            if(item.ContainsKey("topic")&& item["topic"].ToString().Equals("task")){
                Q("#system_info").SetText(string.Empty);
            }            
        }

        public void addNum(List<Dictionary<string, object>> msgs){
            int remainCount = msgs.Count;
            Q("#msg_num").SetValue(remainCount > 0 ? "(" + remainCount + ")" : string.Empty);
            if (remainCount == 0) Q("#btn_next").SetState(ElementState.STATE_DISABLED);
            else Q("#btn_next").SetState(0, ElementState.STATE_DISABLED);
        }
    }

}
