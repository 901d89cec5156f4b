/*
 * Drives the Alipay account check window, a paged list of check records with detail tabs for the
 * checked row. OnLoad sets a default platform and a consign range from the first of the current
 * month to the end of today, attaches the list, and hides the totals. Search, the tid import and
 * the batch actions rebind or refresh the list from the filter bar's [qp] fields. Totals are
 * computed only when the user clicks for them, and RefTotal hides them again after each search so
 * stale sums are not shown. The errorWin field holds the last error list window opened by the
 * set-success or archive action, and OnUnload closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using Row = LorreZo.Model.Row;
using DB = LorreZo.Model.DB;
using JSON = fastJSON.JSON;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/alipay_account_check.html", Title = "支付宝对账", Style = Style.WS_THICKFRAME, Width = 540, Height = 320)]
    public class AlipayAccountCheckWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Set by both OnClickSetSuccess and OnClickfile, so a later error window replaces the
        /// reference to an earlier one; OnUnload closes only the one held here.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            // Attaches each bottom-tab list to a query name; these are the same names OnBindTab
            // later binds with the row's arguments.
            this.BindAttach(new Dictionary<String, String> {
                { "#trade_order_list", "finance.AlipayAccountCheck.getTradeOrdersByTid" },
                { "#refund_order_list", "finance.AlipayAccountCheck.getRefundOrdersByTid" },
                { "#payment_detail_list", "finance.AlipayAccountCheck.getRawPaymentDetailByTid" },
                { "#alipay_log_list", "finance.AlipayAccountCheck.getLog" },
                { "#note_list", "setting.CommonNote.queryByOrder" }
            });
            // The platform filter starts at platform id 1.
            Q("[qp=platform_id]").SetValue("1", true);
            var now = Session.Now;
            // Default range runs from midnight on the first day of the current month to 23:59:59
            // today, both taken from Session.Now.
            string start = now.ToString("yyyy-MM") + "-01 00:00:00";
            string end = now.ToString("yyyy-MM-dd 23:59:59");
            QP("consign_from").SetValue(start, true).SetAttr("defval", start, true);
            QP("consign_to").SetValue(end, true).SetAttr("defval", end, true);

            // The list is attached without an initial bind, and RefTotal then puts the totals area
            // into its hidden, click-to-load state.
            Q("#account_check_list").Xcall("attach", "finance.AlipayAccountCheck.query");
            RefTotal();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<String, Object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // An all-zero timestamp means the date picker is empty, so the key is removed and the
            // query has no bound on that side; the indexer assumes both keys are present in the
            // dictionary, or it throws.
            if (param["consign_from"].Equals("0000-00-00 00:00:00"))
            {
                param.Remove("consign_from");
            }
            if (param["consign_to"].Equals("0000-00-00 00:00:00"))
            {
                param.Remove("consign_to");
            }
            Q("#account_check_list").DbPageBind("finance.AlipayAccountCheck.query", param);
            // The totals belong to the previous filter, so they are hidden until clicked again.
            RefTotal();
        }

        void refreshSelected(List<int> recIds)
        {
            // Passes the changed rec_id values, the batch query and the list's main query to
            // RebindSelected, so only rows touched by a batch action are reloaded from the
            // database.
            this.RebindSelected("#account_check_list", "finance.AlipayAccountCheck.batchQuery", "rec_id", recIds, "finance.AlipayAccountCheck.query", true);
        }

        /// <summary>
        /// Runs on a row click or when the bottom tabs expand; with no checked row it only clears
        /// the note count badge.
        /// </summary>
        [Expanded("#bottom_tabs"), ClickTR("#account_check_list")]
        void OnSelectOrder()
        {
            Element el = Q("#account_check_list > tr:checked");
            if (el == null)
            {
                Q("#note_count").SetValue(String.Empty, true);
                return;
            }
            int noteCount = Q("#account_check_list > tr:checked").GetData("note_count", 0);
            // A note count of zero shows as an empty badge rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : String.Empty, true);
            int platform_id = el.GetData("platform_id", 0);
            string tid = el.Field("tid").StringValue;
            // BindTab calls OnBindTab for the tab being bound, passing the row's rec id, platform
            // id and tid through.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int, string>(OnBindTab), el.RecId(), platform_id, tid);
        }

        private void OnBindTab(string name, Element el, int recId, int platformId, string tid)
        {
            // Order, refund and payment tabs look up by platform id and tid, while the log and
            // note tabs use the check record's rec id; 100 is the same note type OnAddNote
            // creates.
            switch (name)
            {
                case "trade_order_list":
                    el.Q("#trade_order_list").DbBind("finance.AlipayAccountCheck.getTradeOrdersByTid", platformId, tid);
                    break;
                case "refund_order_list":
                    el.Q("#refund_order_list").DbBind("finance.AlipayAccountCheck.getRefundOrdersByTid", platformId, tid);
                    break;
                case "payment_detail_list":
                    el.Q("#payment_detail_list").DbBind("finance.AlipayAccountCheck.getRawPaymentDetailByTid", platformId, tid);
                    break;
                case "alipay_log_list":
                    el.Q("#alipay_log_list").DbBind("finance.AlipayAccountCheck.getLog", recId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 100, recId);
                    break;
            }
        }

        [Click("#btn_add_note")]
        void OnAddNote()
        {
            // Adding a note requires a checked row; its rec id becomes the note's OrderId.
            Element tr = Q("#account_check_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择对账单");
                return;
            }
            int orderId = tr.RecId();
            var param = new NoteEditParams
            {
                Type = 100,
                OrderId = orderId
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                // On OK the new note count is written back into the row's data and the badge, and
                // the note tab is refreshed.
                Q(String.Format("#account_check_list > tr[rec_id={0}]", orderId)).SetData("note_count", param.NoteCount, true);
                Q("#note_count").SetValue(param.NoteCount, true);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择便签");
                return;
            }
            // Editing passes the note's own rec id and current text, without a type or order id.
            var param = new NoteEditParams
            {
                NoteRecId = tr.RecId(),
                Message = tr.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_set_success")]
        void OnClickSetSuccess()
        {
            // Works on every selected row, not only the checked one.
            List<int> recIds = Q("#account_check_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择对账单");
                return;
            }
            // Starts as an empty list, so cancelling the reason dialog shows no error window, but
            // refreshSelected below still runs.
            IList errors = new ArrayList();
            var input = new TextInput
            {
                Title = "请填写原因",
                AllowEmpty = true
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
            {
                String reason = input.Value;
                // The reason may be an empty string because AllowEmpty is set; the result is cast
                // to IList and each row is shown as order_no and error columns.
                errors = (IList) DB.Call("finance.AlipayAccountCheck.setCheckSuccess", recIds,reason);
            }
            if (errors.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "设置对账成功失败原因",
                    Key = "order_id",
                    Head = new TupleList {
                        { "order_no", "对账单号"},
                        { "error", "错误原因"}
                    },
                    Rows = errors
                });
            }
            refreshSelected(recIds);
        }


        [Click("#btn_check")]
        protected void OnAutoCheck()
        {
            // Runs only after the user confirms; the server call takes no arguments and the list
            // is not refreshed, so results appear only after a later search.
            if (!Confirm("确定自动对账吗?"))
                return;
            DB.Call("finance.AlipayAccountCheck.autoAccountCheck");
            Alert("对账任务已提交,请稍后查看");
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // Hands the current filter dictionary to the export window, which reads consign_from,
            // consign_to and platform_id from it.
            DoModal<ExportPaymentDeatilWindow, Dictionary<string, object>>(null, param);
        }
        //归档平台对账单
        [Command("#mnu_file")]
        void OnClickfile()
        {
            var ids = Q("#account_check_list").SelectedRowsId(false);
            if (ids.Count < 1)
            {
                Alert("请选择需要归档的平台对账单！");
                return;
            }
            // Wraps the archive call in DB.Protect with 5*60*1000 = 300000.
            using (DB.Protect(true,5*60*1000))
            {
                IList errors = (IList)DB.Call("finance.HisAlipayAccountCheck.batchAlipayAccountCheckFile", ids);
                // A null result is tolerated here and treated as no errors.
                if (errors != null && errors.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "平台对账单归档错误",
                        Key = "order_id",
                        Head = new TupleList {
                        { "order_no", "对账单号"},
                        { "error", "错误原因"}
                    },
                        Rows = errors
                    });
                }
            }
            // Reloads the whole list rather than only the selected rows.
            Q("#account_check_list").DbRefresh();
        }


        [MouseUp("#total_click")]
        void OnClickTotal()
        {
            // Swaps the click-to-load link for the totals display.
            Q("#total_click").SetStyleAttr("display", "none", true);
            Q("#total_info").SetStyleAttr("display", "inline", true);
            // When #total_count reads 0 the three sums are set to 0 without querying the database.
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_send_amount").SetValue(0, true);
                Q("#total_refund_amount").SetValue(0, true);
                Q("#total_pay_amount").SetValue(0, true);
            }
            else
            {
                // Sums use the filter bar as it is now, passed without removing all-zero dates as
                // OnSearch does.
                var records = DB.Row("finance.AlipayAccountCheck.queryTotalRawAliAccountInfo", this.ToQueryParam(".flat_bar", "[qp]"));
                Q("#total_send_amount").SetValue(records["send_amount"], true);
                Q("#total_refund_amount").SetValue(records["refund_amount"], true);
                Q("#total_pay_amount").SetValue(records["pay_amount"], true);
            }
        }

        /// <summary>
        /// Restores the hidden state: link shown, totals hidden, sums cleared.
        /// </summary>
        private void RefTotal()
        {
            Q("#total_click").SetStyleAttr("display", "inline", true);
            Q("#total_info").SetStyleAttr("display", "none", true);
            Q("#total_send_amount").SetValue(String.Empty, true);
            Q("#total_refund_amount").SetValue(String.Empty, true);
            Q("#total_pay_amount").SetValue(String.Empty, true);
        }

        [MouseClick("#btn_search_by_tid")]
        void OnClickSearchByTid(Element e)
        {
            var btnId = e.Attr("id");
            //导入最大条数
            int rowLimit = 500;
            //查询参数
            int importType = 0;
            // import_no_type is 1 when the click came from #btn_search_by_tid, otherwise 0.
            if (btnId == "btn_search_by_tid")
            {
                importType = 1;
            }

            // The import dialog accepts at most 500 rows of at most 39 characters each.
            var input = new ExcelColumnImportParams
            {
                Title = importType == 1 ? "导入原始单号" : "导入原始单号",
                MaxCharCount = 39,
                MaxRowCount = rowLimit
            };//字符长度39

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, input) == IDOK)
            {
                var param = this.ToQueryParam(".flat_bar", "[qp]");
                param.Add("import_no_type", importType);
                // The imported column values are passed to the query as an extra argument
                // alongside the filter fields.
                Q("#account_check_list").DbPageBind("finance.AlipayAccountCheck.query", param, input.ColumnData);
            }
        }
    }


}
