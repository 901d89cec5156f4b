/*
 * Shows a paged print log for a date range and, for a failed row, opens a help page chosen by
 * matching its error message against a keyword dictionary. OnLoad fills the date filters,
 * schedules the first search on a short timer, and fetches the FAQ dictionary with an HTTP POST
 * into faqDict and defaultUrl. OnFAQ later reads those two fields, so a failed load leaves the
 * empty list and the built-in link in place. The popup menu handler enables the FAQ item only when
 * the checked row's status is failed.
 */
using System.Collections.Generic;
using CommonUtil;
using System;
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_sales/print_log.html",
		Title = "打印日志",
		Style = Style.WS_SYSMENU,
		Width = 1024, Height = 768)]
	class PrintLogWindow : BaseWindow<object>
	{
		/// <summary>
		/// Decoded FAQ entries, each a map holding a url and a keywords list; it stays empty if
		/// LoadFAQ fails, and OnFAQ then goes straight to defaultUrl.
		/// </summary>
		private IList<object> faqDict = new List<object>();
		private string defaultUrl = "https://help.example/print-guide/default";

		public PrintLogWindow() { }

        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            string defaultDate = now.ToString("yyyy-MM-dd");
            defaultDate = now.AddDays(-1).ToString("yyyy-MM-dd");
            // The default range runs from one day before Session.Now to one day after it, so
            // today's records fall inside; defval stores the same value as the field's default.
            Q("[qp='time_from']").SetValue(defaultDate, true).SetAttr("defval", defaultDate, true);
            defaultDate = now.AddDays(1).ToString("yyyy-MM-dd");
            Q("[qp='time_to']").SetValue(defaultDate, true).SetAttr("defval", defaultDate, true);
            // The first search runs on a 10 ms window timer rather than inline, so OnLoad returns
            // first and LoadFAQ below runs before the list binds.
            Window.SetTimeout(() => { OnClickSearch(); }, 10);
            LoadFAQ();
        }

        /// <summary>
        /// 取得FAQ的词库<br/>
        /// json格式如下，dict的属性中有；url：打印指南分享的链接，keywords：搜索关键词
        /// <code>
        /// {"dict":[{"url":"https://help.example/print-guide/range","keywords":["1390个字符","超出范围","打印范围"]}]}
        /// </code>
        /// </summary>
        private void LoadFAQ()
        {
            // Any failure here, whether network, JSON decoding, a missing dict key or a bad cast,
            // is only logged; fields already assigned keep their new values and the rest keep
            // their old ones.
            try
            {
                var headers = new Dictionary<string, string>();
                headers.Add("accept", "application/json");
                headers.Add("cache-control", "no-cache");
                headers.Add("content-type", "application/x-www-form-urlencoded");
                string resp = Utils.httpPost(Hwnd(true), "https://faq.example/version3/print_faq_manual.txt", headers, "");
                var map = (IDictionary<string, object>)JSON.Decode(resp);
                faqDict = (IList<object>)map["dict"];
                if (map.ContainsKey("default"))
                {
                    // The optional default entry replaces the link used when no keyword set
                    // matches.
                    defaultUrl = (string)map.GetValue<string, object>("default", defaultUrl);
                }
            }
            catch (System.Exception)
            {
                LocalLog.Log("获取打印日志FAQ失败");
            }
        }

        [Command("#mnu_faq")]
        void OnFAQ(Element e)
        {
            var tr = Q("#print_log_list >tr:checked");
            var message = tr.Field("printing_message").GetText();
            // The first entry whose every keyword occurs in the message wins, using case-sensitive
            // ordinal Contains; e.g. keywords [A, B] match "xA yB" but not "A only", and an entry
            // with an empty keywords list matches any message.
            foreach (var item in faqDict)
            {
                var itemMap = (IDictionary<string,object>)item;
                var keywords = (List<object>)itemMap["keywords"];
                var contain = true;
                foreach (string keyword in keywords)
                {
                    if (!message.Contains(keyword))
                        contain = false;
                }
                if (contain)
                {
                    Utils.ShellExec(itemMap["url"] as string);
                    return;
                }
            }
            // Reached when faqDict is empty or no entry matched.
            Utils.ShellExec(this.defaultUrl);
        }

        [UpdatePopupUI("#menu")]
        void OnInitPopupMenu(Element e)
        {
            var tr = Q("#print_log_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中要操作的行!");
                return;
            }

            // The FAQ item is disabled first and re-enabled only for a row whose printing_status
            // is failed; success, an empty status and any other value leave it disabled.
            e.ForEach((el) =>
            {
                el.SetState(ElementState.STATE_DISABLED, 0);
            }, "#mnu_faq");

            switch (tr.GetData("printing_status", ""))
            {
                case "failed":
                    e.ForEach((el) =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_faq");
                    break;
                case "success": break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar");

            // The query binding runs inside the DB.Protect scope, which the using block ends even
            // if binding throws.
            using (DB.Protect(true, 180000))
            {
                Q("#print_log_list").DbPageBind("wms.stockout.Print.query", queryParams);
            }

        }
    }
}
