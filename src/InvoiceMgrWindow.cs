/*
 * Manages a paged list of invoice orders. It filters the list through the
 * finance.invoice.InvoiceOrder database calls, keeps a popup menu in step with the checked row's
 * status, and runs single and batch actions on the selected rows. Most batch actions go through
 * BatchProcess and BatchProcessImpl: they collect the selected ids, may ask for confirmation, call
 * a handler that returns per-order error rows, rebind only those rows and then show any errors.
 * The errorWin field holds the most recently opened error list window, and each new error list
 * replaces it. Clicking a row copies its file links into the middle bar and binds the bottom tabs
 * to that invoice id.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// A child window with no typed input parameter; apart from errorWin, all the state it works
    /// with lives in the elements of its HTML view.
    /// </summary>
    [Window(View = "finance/invoice/invoice_mgr.html", Title = "发票管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP, Width = 600, Height = 400)]
    public class InvoiceMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Refers only to the last error list window opened by any action in this class. A newer
        /// error list overwrites it, so OnUnload can close only that latest window.
        /// </summary>
        private ErrorListWindow errorWin;

        /// <summary>
        /// Wires the detail lists, fills a default date range, removes the raw-invoice button when
        /// the setting disallows it, and then runs the first search.
        /// </summary>
        protected override void OnLoad()
        {
            // Pairs each bottom detail list with the query it loads; OnBindTab binds the same two
            // query names when the matching tab is bound for a clicked row.
            this.BindAttach(new Dictionary<string, string>
            {
                { "#invoice_order_list", "finance.invoice.InvoiceOrder.getDetailAdapter"},
                { "#invoice_log_list", "finance.invoice.InvoiceOrder.getLog"}
            });

            //设置默认时间
            DateTime now = Session.Now;
            // The start date is the first day of the current month: on the 17th, AddDays(1 - 17)
            // moves back 16 days to the 1st. The zeros are not DateTime format specifiers, so they
            // are copied as a literal midnight time.
            string startDate = now.AddDays(1 - now.Day).ToString("yyyy-MM-dd 00:00:00");
            Q("#start_date").SetValue(startDate);
            // The end date is today with the literal time 23:59:59, so the default range covers
            // the month so far, including all of today.
            string endDate = now.ToString("yyyy-MM-dd 23:59:59");
            Q("#end_date").SetValue(endDate);
            //下载原始发票开关
            int allowDowanload = Model.DB.Cfg.Get("allow_download_raw_invoice", 0);
            // With the setting absent (read as the default 0) or set to 0, the raw-invoice button
            // is removed from the view, so OnClickRawInvoice cannot be reached from it.
            if (allowDowanload == 0) { Q("#btn_raw_invoice").Destroy(true, true); }
            // Runs after both date fields are filled, so RefreshWaitFlushRedInvoiceNum, which
            // reads #start_date and #end_date directly, counts over the default month range.
            OnClickSearch();
        }

        /// <summary>
        /// 关闭窗口时，错误列表窗口也要关闭
        /// </summary>
        protected override void OnUnload()
        {
            // EndDialog(1) closes the last error list still tied to this window, so it does not
            // stay open after the manager is unloaded.
            if (errorWin != null) { errorWin.EndDialog(1); }
        }

        /// <summary>
        /// 隐藏错误窗口信息
        /// </summary>
        private void HideErrorList()
        {
            if (errorWin != null) { errorWin.Hide(); }
        }

        /// <summary>
        /// Runs while the invoice popup menu is being prepared. Each item's final state is built in
        /// layers: the permission check, a full enable, the disabling of status-dependent items,
        /// the enables for the current status, and finally the red-invoice override.
        /// </summary>
        [UpdatePopupUI("#invoice_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // Only the checked row drives the menu. With no checked row, an alert is shown and the
            // item states are left as they were.
            Element tr = Q("#invoice_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中要操作的行!");
                return;
            }
            //发票资料权限
            string strRight = InvoiceWindow.checkInvoiceRight(tr.GetData("invoice_type", 0), tr.GetData("invoice_kind", 0));
            // checkInvoiceRight returns an empty string when the row's invoice type and kind are
            // allowed. Any other text is the denial message: every menu child is disabled, and the
            // method stops before the status logic.
            if (strRight.Length > 0)
            {
                Q("#invoice_menu").Children.ForEach(el =>
                {
                     el.SetState(ElementState.STATE_DISABLED, 0, true);
                });
                Alert(strRight);
                return;
            }
            // Enables every child first, so items disabled for a previously checked row, or by an
            // earlier permission denial, do not carry over to this row.
            Q("#invoice_menu").Children.ForEach(el =>
            {
                 el.SetState(0, ElementState.STATE_DISABLED, true);
            });
            // Every status-dependent item is disabled first, and the switch below only enables
            // items. A status with no case leaves all of these items disabled. Items missing from
            // this list stay enabled.
            e.ForEach(el =>
            {
                el.SetState(ElementState.STATE_DISABLED, 0);
            }, "#mnu_submit,#mnu_check,#mnu_merge,#mnu_return_edit,#mnu_cancel,#mnu_flush_red,#mnu_resync,#mnu_re_upload,#mnu_re_forlink,#mnu_cancel_upload,#mnu_mark_wait_invalid,#mnu_mark_invalid,#mnu_cancel_invalid,#mnu_add_trade,#mnu_batch_download_invoice");
            // Both values are read from the row's data with the defaults 0 and false. A row
            // without a status therefore matches no case and keeps every listed status item
            // disabled.
            int status = tr.GetData("status", 0);
            bool isRed = tr.GetData("is_red", false);
            switch (status)
            {
                case 10: //草稿
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_submit,#mnu_merge,#mnu_cancel,#mnu_add_trade");
                    break;
                case 20: //已提交
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_check,#mnu_merge,#mnu_return_edit,#mnu_add_trade");
                    break;
                case 35: //待开票
                    e.Q("#mnu_cancel").SetState(0, ElementState.STATE_DISABLED);
                    break;
                case 40: //待撤回
                    e.Q("#mnu_return_edit").SetState(0, ElementState.STATE_DISABLED);
                    break;
                case 26: //待下载
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_resync,#mnu_return_edit");
                    break;
                case 85: //提交失败
                    e.Q("#mnu_return_edit").SetState(0, ElementState.STATE_DISABLED);
                    break;
                case 60: //开票成功
                    e.ForEach(el =>
                        {
                            el.SetState(0, ElementState.STATE_DISABLED);
                        }, "#mnu_resync,#mnu_flush_red,#mnu_mark_wait_invalid,#mnu_batch_download_invoice");
                    // Bit 128 of invoice_mask controls re-upload. For a mask of 130, 130 & 128 =
                    // 128, so the item stays disabled. For a mask of 2, 2 & 128 = 0, so it is
                    // enabled.
                    if ((tr.GetData("invoice_mask", 0) & 128) == 0)
                    {
                        //待重传上传发票中间状态
                        Q("#mnu_re_upload").SetState(0, ElementState.STATE_DISABLED);
                    }
                    break;
                case 70: //开票异常
                // Statuses 70 and 80 fall through to the same case and enable the same three
                // items.
                case 80: //开票失败
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_resync,#mnu_return_edit,#mnu_batch_download_invoice");
                    break;
                case 100: //待关联
                    e.ForEach(el =>
                        {
                            el.SetState(0, ElementState.STATE_DISABLED);
                        }, "#mnu_resync,#mnu_re_upload,#mnu_re_forlink,#mnu_cancel_upload,#mnu_mark_wait_invalid,#mnu_batch_download_invoice");
                    break;
                case 110: //待重传
                    e.ForEach(el =>
                        {
                            el.SetState(0, ElementState.STATE_DISABLED);
                        }, "#mnu_re_forlink, #mnu_re_upload");
                    break;
                case 90: //待上传
                    e.ForEach(el =>
                        {
                            el.SetState(0, ElementState.STATE_DISABLED);
                        }, "#mnu_cancel_upload");
                    break;
                case 65: //作废
                    e.ForEach(el =>
                        {
                            el.SetState(0, ElementState.STATE_DISABLED);
                        }, "#mnu_mark_invalid,#mnu_cancel_invalid,#mnu_batch_download_invoice");
                    break;
            }
            //红票不能冲红
            if (isRed)
            {
                // Applied after the switch, so it overrides any status. A red invoice in draft
                // status 10 still loses merge, even though case 10 enabled it.
                e.ForEach(el =>
                {
                    el.SetState(ElementState.STATE_DISABLED, 0);
                }, "#mnu_flush_red,#mnu_merge");
            }
        }

        /// <summary>
        /// 查询发票
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the query conditions from the [qp] elements inside .flat_bar.
            Dictionary<string, object> cond = this.ToQueryParam(".flat_bar", "[qp]");
            // The value-0 option of the invoice_mask filter may be missing, which is why the
            // element is checked for null before its checked state is read.
            Element zeroInvoiceNo = Q("[qp='invoice_mask'] option[value='0']");
            //当选中零发票，则需要将无发票也查出来
            if (zeroInvoiceNo != null && zeroInvoiceNo.GetState(ElementState.STATE_CHECKED))
            {
                cond["contain_no_invoice_mask"] = true;
            }
            // Every search also refreshes the pending-red count, using the date inputs rather than
            // the built conditions.
            Q("#invoice_list").DbPageBind("finance.invoice.InvoiceOrder.query", cond, null);
            RefreshWaitFlushRedInvoiceNum();
        }

        /// <summary>
        /// 发票中心下载原始发票，将原始发票数据下载到本地
        /// </summary>
        [Click("#btn_raw_invoice")]
        private void OnClickRawInvoice()
        {
            // A successful download only adds an alert. The list is searched again whatever the
            // dialog returns, including on cancel.
            if (DoModal<RawInvoiceWindow, int>(null, 0) == IDOK)
            {
                Alert("原始发票下载完成");
            }
            //刷新发票列表
            OnClickSearch();
        }

        /// <summary>
        /// 单击发票列表，需要绑定Tab内容
        /// </summary>
        [ClickTR("#invoice_list")]
        private void OnClickInvoiceList()
        {
            // With no checked row, nothing is copied and the tabs keep the previous invoice's
            // content.
            Element tr = Q("#invoice_list > tr:checked");
            if (tr == null) { return; }
            //取文件下载地址
            string fileUrl = tr.Field("file_url").StringValue;
            // The three links are copied into #mid_bar fields, so the controls there act on the
            // last clicked invoice. An empty link is copied as is and overwrites the previous one.
            Q("#mid_bar").Field("file_url").SetValue(fileUrl);
            //取文件下载ofd地址
            string ofdUrl = tr.Field("ofd_url").StringValue;
            Q("#mid_bar").Field("ofd_url").SetValue(ofdUrl);
            //取文件下载xml地址
            string xmlUrl = tr.Field("xml_url").StringValue;
            Q("#mid_bar").Field("xml_url").SetValue(xmlUrl);
            //获取发票id
            int invoiceId = tr.RecId();
            // BindTab calls OnBindTab with the tab's name, its element and this record id.
            this.BindTab("#bottom_tabs", OnBindTab, invoiceId);
        }

        /// <summary>
        /// Switching tabs reruns the whole row-click handler, which copies the links again and
        /// binds the new tab for the checked row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            //切换Tab之后，需要重新绑定原单地址
            OnClickInvoiceList();
        }

        /// <summary>
        /// Only the two known tab names bind anything, each by invoice id. Any other tab name is
        /// ignored, and its content is left unchanged.
        /// </summary>
        private void OnBindTab(string name, Element el, int invoiceId)
        {
            switch (name)
            {
                case "invoice_order_list": //原单信息
                    el.Q("#invoice_order_list").DbBind("finance.invoice.InvoiceOrder.getDetailAdapter", invoiceId);
                    break;
                case "invoice_log_list":
                    el.Q("#invoice_log_list").DbBind("finance.invoice.InvoiceOrder.getLog", invoiceId);
                    break;
            }
        }


        /// <summary>
        /// 批量导入原始单号/订单编号
        /// </summary>
        [MouseClick("#btn_search_by_tid,#btn_search_by_tradenos")]
        private void OnClickBatchSearch(Element e)
        {
            // The clicked button's id chooses the import type and column label: the tid button
            // gives 1 and 原始单号, the trade-number button gives 2 and 订单编号. Any other id returns
            // without opening a dialog.
            string id = e.Attr("id");
            int type = 0;
            string columnName = string.Empty;
            if ("btn_search_by_tid".Equals(id))
            {
                type = 1;
                columnName = "原始单号";
            }
            else if ("btn_search_by_tradenos".Equals(id))
            {
                type = 2;
                columnName = "订单编号";
            }
            else
            {
                return;
            }

            // The import dialog limits each value to 39 characters and the import to 1000 rows.
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入" + columnName,
                ColumnName = columnName,
                MaxCharCount = 39,
                MaxRowCount = 1000
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // The conditions hold only import_no_type, so the flat bar filters and dates are
                // not applied. The imported column values go in as the third argument of the paged
                // bind.
                Dictionary<string, object> cond = new Dictionary<string, object>();
                cond.Add("import_no_type", type);
                Q("#invoice_list").DbPageBind("finance.invoice.InvoiceOrder.query", cond, param.ColumnData);
            }
        }

        /// <summary>
        /// 重新同步发票
        /// </summary>
        [Command("#mnu_resync")]
        private void OnClickResync()
        {
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要同步的发票");
                return;
            }
            // as IList turns a result that is not a list into null, and null is handled like an
            // empty list: no error window is shown.
            var errors = Model.DB.Call("finance.invoice.InvoiceOrder.resync", ids) as IList;
            if (errors != null && errors.Count > 0)
            {
                // The rows are keyed by order_id and show order_no and error. This window also
                // replaces errorWin.
                errorWin =
                    ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = "同步失败原因",
                            Key = "order_id",
                            Head =
                                new TupleList
                                {
                                    {"order_no", "发票编号"},
                                    {"error", "错误原因"}
                                },
                            Rows = errors
                        });
            }
            // The selected rows are rebound whether or not some failed, so both successes and
            // failures show their new state.
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// 整合开票
        /// </summary>
        [Command("#mnu_merge")]
        private void OnClickMerge()
        {
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要整合的发票");
                return;
            }
            // type starts at -1 as a cancel marker. The dialog's return code is ignored, and only
            // a type of 0 or more written by the dialog lets the merge go on.
            InvoiceMergeParams param = new InvoiceMergeParams { type = -1 };
            DoModal<InvoiceMergeTypeWindow, InvoiceMergeParams>(null, param);
            if (param.type < 0)
            {//取消不做处理
                return;
            }
            // mergeInvoice's return value is not inspected. The whole list is refreshed, and the
            // completion alert always follows.
            Model.DB.Call("finance.invoice.InvoiceOrder.mergeInvoice", ids, param.type);
            Q("#invoice_list").DbRefresh();
            Alert("整合开票完成");
        }

        /// <summary>
        /// 人脸识别
        /// </summary>
        [Click("#face_recognition")]
        private void OnClickFaceRecognition()
        {
            this.DoModal<InvoiceFaceRecognition, object>(null, null);
        }


        /// <summary>
        /// 添加单据
        /// </summary>
        [Click("#btn_add_trade")]
        [Command("#mnu_add_trade")]
        private void OnAddTrade()
        {
            //一次只能操作一笔发票
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            // Exactly one selected row is required. Zero rows, or two or more, end the method with
            // an alert.
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择发票");
                return;
            }
            if (ids.Count() > 1)
            {
                Alert("一次只能操作一笔发票");
                return;
            }
            // The row is looked up again as the checked, non-hidden row. Its shop and customer ids
            // seed the trade picker, and InvoiceId is sent as 0.
            Element tr = Q("#invoice_list>tr:checked:not([hidden])");
            TradeSelectParams param = new TradeSelectParams
            {
                windowType = 1,
                ShopId = tr.GetData("shop_id", 0),
                InvoiceId = 0,
                CustomerId = tr.GetData("customer_id", 0)
            };
            if (DoModal<TradeSelectWindow, TradeSelectParams>(null, param) != IDOK) { return; }
            // Only on IDOK is the picked TradeId attached to this row's record id, after which the
            // whole list is refreshed.
            Model.DB.Call("finance.invoice.InvoiceOrder.addTrade", tr.RecId(), param.TradeId);
            Alert("添加完成");
            Q("#invoice_list").DbRefresh();
        }


        /// <summary>
        /// 发送短信
        /// </summary>
        [Click("#btn_send_message")]
        [Command("#mnu_send_message")]
        private void OnClickSendMessage()
        {
            // An empty tip means BatchProcess never asks for confirmation. sendSMS error rows open
            // the default error window titled with the given text.
            BatchProcess(
                invoiceIds => SendMessage(invoiceIds),
                string.Empty,
                "发送短信失败原因");
            // BatchProcess has already rebound the selected rows. This refreshes the whole current
            // page again.
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// 发送短信
        /// </summary>
        protected IList SendMessage(List<int> invoiceIds)
        {
            // The as IList cast turns a result that is not a list into null, which
            // BatchProcessImpl treats as no errors.
            return Model.DB.Call("finance.invoice.InvoiceOrder.sendSMS", invoiceIds) as IList;
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        [Click("#btn_send_email")]
        [Command("#mnu_send_email")]
        private void OnClickSendEmail()
        {
            // Queues the background task with force false. The selection is not checked here, and
            // the alert is shown right after the call.
            List<int> invoiceIds = Q("#invoice_list").SelectedRowsId();
            SendEmail(invoiceIds, false);
            Alert("邮件发送任务开始执行");
        }

        /// <summary>
        /// 补全邮箱地址后发送
        /// </summary>
        [MouseClick("#btn_send_email_update")]
        [Command("#mnu_send_email_update")]
        private void OnClickSendEmailUpdate()
        {
            var invoiceIds = Q("#invoice_list").SelectedRowsId();
            if (invoiceIds == null || invoiceIds.Count == 0)
            {
                Alert("请选择发票");
                return;
            }

            // Allows 1 to 10 rows. With 11 selected, the method returns before the input dialog
            // opens.
            if (invoiceIds.Count > 10)
            {
                Alert("一次最多选择10条记录");
                return;
            }
            // The title includes the count; three selected rows give 共选中3条….
            var textInput = new TextInput
            {
                Title = "共选中" + invoiceIds.Count + "条发票信息，本次发送会忽略已有邮箱地址的发票，但不会修改已有信息"
            };
            InputField[] inputFields = { textInput };
            if (DoModal<InvoiceTextInputWindow, InputField[]>(null, inputFields) != IDOK) { return; }
            // Only on IDOK are the ids and the text from the single input field sent to the
            // address-update mail call.
            Model.DB.Call("finance.invoice.InvoiceOrder.sendEmailForUpdateAddress", invoiceIds, textInput.Value);
            Alert("邮件发送任务开始执行");
        }

        /// <summary>
        /// 强制发送邮件
        /// </summary>
        [Command("#mnu_send_email_again")]
        private void OnClickSendForceEmail()
        {
            List<int> invoiceIds = Q("#invoice_list").SelectedRowsId();
            // Same background task as the plain send, except that force is true.
            SendEmail(invoiceIds, true);
            Alert("邮件发送任务开始执行");
        }


        /// <summary>
        /// 发送邮件
        /// </summary>
        protected void SendEmail(List<int> invoiceIds, bool force)
        {
            // Both plain and forced sending end here; force is passed through unchanged.
            Model.DB.Call("finance.invoice.InvoiceOrder.addSendEmailBackgroundTask", invoiceIds, force);
        }

        /// <summary>
        /// 清除短信标记
        /// </summary>
        [Command("#mnu_sms_clear")]
        private void OnCommandSmsClear()
        {
            // Clears the SMS mark on the selected rows without confirmation, then rebinds the rows
            // and refreshes the page like the other batch actions.
            BatchProcess(
                invoiceIds => SmsMaskClear(invoiceIds),
                string.Empty,
                "清除短信发送标记失败原因");
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// 清除短信标记
        /// </summary>
        protected IList SmsMaskClear(List<int> invoiceIds)
        {
            return Model.DB.Call("finance.invoice.InvoiceOrder.clearSmsMask", invoiceIds) as IList;
        }


        /// <summary>
        /// 重新刷新发票单据
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids)
        {
            // Rebinds only the rows whose invoice_order_id is in ids, using batchQuery, with the
            // list's main query name also given. Actions use it to update the changed rows without
            // re-paging.
            this.RebindSelected("#invoice_list", "finance.invoice.InvoiceOrder.batchQuery", "invoice_order_id", ids, "finance.invoice.InvoiceOrder.query", true);
        }

        /// <summary>
        /// 提交
        /// </summary>
        [Command("#mnu_submit")]
        private void OnCommandSubmit()
        {
            // Submits without confirmation. Rows that fail come back as error rows for the default
            // error window.
            BatchProcess(
                invoiceIds => InvoiceOrderSubmit(invoiceIds),
                string.Empty,
                "发票提交失败原因");
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// 发票提交
        /// </summary>
        protected IList InvoiceOrderSubmit(List<int> invoiceIds)
        {
            return Model.DB.Call("finance.invoice.InvoiceOrder.batchSubmit", invoiceIds) as IList;
        }

        /// <summary>
        /// 确认开票
        /// </summary>
        [Click("#btn_check")]
        [Command("#mnu_check")]
        private void OnCommandMakeTrue()
        {
            // At least one selected row is required before the first confirm round.
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理的发票");
                return;
            }
            // Starts a fresh round: there is no earlier error list, and the check is not forced.
            CheckImpl(null, ids, false);
        }

        /// <summary>
        /// Confirms invoices while keeping one running error list across rounds. errorList is the
        /// previous round's list (null in the first round), ids are the rows being confirmed now,
        /// and forceCheck goes straight to batchCheck. The merged list is shown with a button that
        /// calls back into this method with forceCheck true, so rounds can repeat until no errors
        /// remain.
        /// </summary>
        private void CheckImpl(IList<object> errorList, List<int> ids, bool forceCheck)
        {
            var newErrorList = Model.DB.Call("finance.invoice.InvoiceOrder.batchCheck", ids, forceCheck) as IList<object>;
            //重新确认发票时，上一次错误列表中需要剔除已经成功确认的发票编号
            if (errorList != null && errorList.Count > 0)
            {
                // Drops earlier errors for the orders retried now, then appends the new ones. For
                // earlier errors on orders 5, 7 and 9, where 5 and 7 are retried and only 7 fails
                // again, the list becomes 9 and then the new error for 7. An order_id of null is
                // read as 0.
                errorList = errorList.Cast<IDictionary<string, object>>()
                    .Where(o => !ids.Contains(o["order_id"] == null ? 0 : o["order_id"].ToInteger()))
                    .Cast<object>()
                    .ToList();
                newErrorList.ForEach(o =>
                {
                    errorList.Add(o);
                });
            }
            else
            {
                errorList = newErrorList;
            }
            // Shows the merged list if anything is left in it, otherwise hides the window. The
            // whole list is refreshed in both cases.
            if (errorList != null && errorList.Count > 0)
            {
                // The button's Click lambda captures this round's merged errorList, so the next
                // forced round starts from it rather than from the first round's list.
                errorWin =
                    ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = "确认开票错误原因",
                            Key = "order_id",
                            Head =
                                new TupleList
                                {
                                    {"order_no", "发票编号"},
                                    {"order_name", "原始单号"},
                                    {"error", "错误原因"}
                                },
                            Buttons = new TupleList { 
                                    { "btn_confirm_ignore_refund", "确认开票", "account_invoice_mgr_check"},
                            },
                            Rows = errorList,
                            Click = new Action<Window, string>((self, btn) => checkErrorHandle(self, btn, errorList))
                        });
            }
            else
            {
                // When no errors remain, the previous window is hidden, not closed, and errorWin
                // still refers to it, so OnUnload can end it later.
                if (errorWin != null) { errorWin.Hide(); }
            }
            //刷新订单发票列表
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// Handles buttons of the confirm error window. Only btn_confirm_ignore_refund acts; any
        /// other button id does nothing.
        /// </summary>
        private void checkErrorHandle(Window self, string btnId, IList<object> errorList)
        {
            switch (btnId)
            {
                case "btn_confirm_ignore_refund":
                    // The ids come from the rows selected in the error window's #error_list, so
                    // the user chooses which failed invoices to force.
                    List<int> ids = self.Q("#error_list").SelectedRowsId();
                    if (ids.Count == 0)
                    {
                        self.Alert("请选择要处理的发票");
                        return;
                    }
                    CheckImpl(errorList, ids, true);
                    break;
            }
        }

        /// <summary>
        /// 确认开票
        /// </summary>
        protected IList InvoiceCheck(List<int> invoiceIds)
        {
            // Runs the same batchCheck call as CheckImpl's first round, unforced, and returns its
            // error rows as an IList.
            return Model.DB.Call("finance.invoice.InvoiceOrder.batchCheck", invoiceIds, false) as IList;
        }
        /// <summary>
        /// 返回编辑
        /// </summary>
        [Command("#mnu_return_edit")]
        private void OnCommandReturnEdit()
        {
            //开票结果未同步，返回编辑给出提示
            var selInvoiceEditStatus = Q("#invoice_list").SelectedRows().OfType<Element>().FirstOrDefault(el => el.GetData("status", 0) == 80);
            // Only the first selected row with status 80 is named in the prompt. Declining cancels
            // the whole batch, and selections without a status 80 row never prompt.
            if (selInvoiceEditStatus != null)
            {
                string tip = "发票编号" + selInvoiceEditStatus.Field("invoice_order_no").StringValue + "可能存在以下情况：已成功开具，但开票系统未返回发票结果；请到您所使用的发票系统中核实该发票是否开具成功（成功后不需再重试）";
                if (!Confirm(tip)) { return; }
            }
            // Runs the return to editing through the shared batch path without a second
            // confirmation.
            BatchProcess(
                invoiceIds => InvoiceReturnEdit(invoiceIds),
                string.Empty,
                "返回编辑失败原因");
            Q("#invoice_list").DbRefresh();
        }


        /// <summary>
        /// 返回编辑
        /// </summary>
        protected IList InvoiceReturnEdit(List<int> invoiceIds)
        {
            return Model.DB.Call("finance.invoice.InvoiceOrder.batchReturnEdit", invoiceIds) as IList;
        }

        /// <summary>
        /// 发票编辑
        /// </summary>
        [DblClickTR("#invoice_list>tr")]
        private void OnModifyInvoiceOrder()
        {
            // Edits the checked, visible row; when no such row exists, the method alerts and
            // stops.
            Element tr = Q("#invoice_list>tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("选择发票无效,请重新选择");
                return;
            }
            //发票资料权限
            string strRight = InvoiceWindow.checkInvoiceRight(tr.GetData("invoice_type", 0), tr.GetData("invoice_kind", 0));
            // Same permission check as the popup menu. A denial shows its message and no editor
            // opens.
            if (strRight.Length > 0) { Alert(strRight); return; }
            int invoiceId = tr.RecId();
            InvoiceParams param = new InvoiceParams
            {
                InvoiceId = invoiceId,
                platformType = tr.GetData("platform_type", 0)
            };
            // When the editor is cancelled, the list is left untouched.
            if (DoModal<InvoiceWindow, InvoiceParams>(null, param) != IDOK) { return; }
            //重新读取发票
            Model.Row r = Model.DB.Row("finance.invoice.InvoiceOrder.get", invoiceId);
            //刷新发票
            Element chk = Q(string.Format("#invoice_list >tr[rec_id = {0}]", invoiceId));
            // The row whose rec_id equals invoiceId is rebound from the re-read record, and then
            // OnClickSearch queries the whole list again.
            chk.Bind(r, "invoice_order_id", "finance.invoice.InvoiceOrder.query");
            OnClickSearch();
        }

        /// <summary>
        /// 冲红
        /// </summary>
        [Click("#btn_flush_red")]
        [Command("#mnu_flush_red")]
        private void OnCommandFlushRed()
        {
            Element el = Q("#invoice_list>tr:checked:not([hidden])");
            int reasonId;
            ReasonSelectParams InParam = new ReasonSelectParams();
            // The reason dialog opens before any selection check. With nothing selected, the user
            // picks a reason and then gets BatchProcessImpl's selection alert.
            if (DoModal<FlushRedReasonSelectWindow, ReasonSelectParams>(null, InParam) != IDOK)
            { return; }
            reasonId = InParam.ReasonID;
            // A ReasonID of 0 means no reason was chosen, so nothing is flushed.
            if (reasonId == 0)
            {
                Alert("请选择发票冲红原因");
                return;
            }

            // showTip false means the confirmation appears only for more than one row: one
            // selected row is flushed at once, while three rows ask first. reasonId is captured by
            // the lambda.
            BatchProcess(
                invoiceIds => InvoiceFlushRed(invoiceIds, reasonId),
                "确定冲红所选发票?",
                "发票冲红失败原因",
                false);
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// 冲红
        /// </summary>
        protected IList InvoiceFlushRed(List<int> invoiceIds, int reasonId)
        {
            return Model.DB.Call("finance.invoice.InvoiceOrder.batchFlushRed", invoiceIds, reasonId) as IList;
        }

        /// <summary>
        /// 取消
        /// </summary>
        [Command("#mnu_cancel")]
        private void OnCommandCancel()
        {
            // With the default showTip true, the confirmation is asked even for a single row.
            BatchProcess(
                invoiceIds => InvoiceCancel(invoiceIds),
                "确定取消发票吗?",
                "发票冲红失败原因");
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// 取消
        /// </summary>
        protected IList InvoiceCancel(List<int> invoiceIds)
        {
            return Model.DB.Call("finance.invoice.InvoiceOrder.batchCancel", invoiceIds) as IList;
        }


        /// <summary>
        /// 转完成按钮事件
        /// </summary>
        [Click("#btn_to_complete")]
        private void OnToComplete()
        {
            BatchProcess(
                invoiceIds => ToComplete(invoiceIds),
                string.Empty,
                "转完成失败原因");
            Q("#invoice_list").DbRefresh();
        }

        /// <summary>
        /// 转完成
        /// </summary>
        protected IList ToComplete(List<int> invoiceIds)
        {
            return Model.DB.Call("finance.invoice.InvoiceOrder.batchToComplete", invoiceIds) as IList;
        }

        #region 发票列表批量操作的公共方法


        /// <summary>
        /// 批量处理发票，不携带参数
        /// </summary>
        protected void BatchProcess(Func<List<int>, IList> handler, string tip, string errorTitle, bool showTip = true)
        {
            // Adapts a one-argument handler to BatchProcessImpl's two-argument shape. The bool
            // argument is never read; with showDig false it receives default(bool), which is
            // false.
            Func<List<int>, bool, IList> cb = new Func<List<int>, bool, IList>((invoiceIds, args) =>
            {
                return handler(invoiceIds);
            });
            // Errors go to DefaultBatchErrorHander with the caller's title. The wrapped handler
            // and a null supplier are passed along with them.
            BatchProcessImpl(cb
                , tip, showTip, "#invoice_list"
                , (errorList, ids) => DefaultBatchErrorHander(errorList
                                                            , errorTitle
                                                            , ids
                                                            , cb
                                                            , null)
            );
        }

        /// <summary>
        /// 批量处理发票，不携带参数
        /// </summary>
        protected void BatchProcessImpl<T>(Func<List<int>, T, IList> handler, string tip, bool showTip, string tradeList, Action<IList, List<int>> errorHandler)
        {
            // Short form with no argument window, no supplier and showDig false, so the handler
            // always gets default(T).
            BatchProcessImpl<T>(handler, tip, showTip, tradeList, errorHandler, null, null, false);
        }

        /// <summary>
        /// 批量处理发票，携带参数
        /// </summary>
        protected void BatchProcessImpl<T>(Func<List<int>, T, IList> handler, string tip, bool showTip, string tradeList, Action<IList, List<int>> errorHandler, Window w, Func<Window, T> argSuppiler, bool showDig)
        {
            // tradeList is the selector of the list whose selected row ids are processed.
            var ids = Q(tradeList).SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理的发票");
                return;
            }
            // Confirmation rule: an empty tip never asks. A non-empty tip always asks when showTip
            // is true, and asks only for two or more rows when showTip is false.
            if (!string.IsNullOrEmpty(tip) && (showTip || ids.Count > 1))
            {
                if (!Confirm(tip)) { return; }
            }
            T arg;
            // When showDig is set, the supplier builds the argument from window w. Any exception
            // it throws silently cancels the action before the handler runs.
            if (showDig)
            {
                try
                {
                    arg = argSuppiler(w);
                }
                catch (Exception)
                {
                    return;
                }
            }
            else
            {
                arg = default(T);
            }

            // The handler returns error rows. The rows are rebound before the errors are shown, so
            // the list behind the error window is already current.
            var errorList = handler(ids, arg);
            RefreshSelectedOrders(ids);
            if (errorList != null && errorList.Count > 0)
            {
                errorHandler(errorList, ids);
            }
        }

        /// <summary>
        /// 对批量操作发票失败的处理函数, 显示批量操作发票的错误列表
        /// </summary>
        private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle, List<int> ids, Func<List<int>, T, IList> handler, Func<Window, T> argSuppiler)
        {
            // Opens the shared two-column error window keyed by order_id and replaces errorWin
            // with it.
            errorWin =
                ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = errorTitle,
                        Key = "order_id",
                        Head =
                            new TupleList
                                {
                                    {"order_no", "发票编码"},
                                    {"error", "错误原因"},
                                },
                        Rows = errorList
                    });
        }
        #endregion


        /// <summary>
        /// 修改备注
        /// </summary>
        [Command("#mnu_modify_remark")]
        private void OnModifyInvoiceRemark()
        {
            // Works on the single selected row and passes its current remark text to the editor.
            Element el = Q("#invoice_list").SelectedRow();
            if (el == null)
            {
                Alert("请选择发票");
                return;
            }
            int invoiceId = el.RecId();
            string remark = el.Q("[field='remark']").Value.ToString();
            InvoiceRemarkParams inPar = new InvoiceRemarkParams { InvoiceId = invoiceId, Remark = remark };
            // The editor's result is ignored; the list is searched again either way.
            DoModal<InvoiceRemarkWindow, InvoiceRemarkParams>(null, inPar);
            OnClickSearch();
        }

        /// <summary>
        /// 清除变更标记
        /// </summary>
        [Command("#mnu_clear_change_sign")]
        private void OnClearChangeSign()
        {
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择要清除变更标记的发票");
                return;
            }
            if (!Confirm("确定要清除所选发票的变更标记吗？"))
            {
                return;
            }
            // Bit value 64 is passed as the mask for the change mark.
            OnClearMask(ids, 64);

        }

        /// <summary>
        /// 清除重开发票相同金额标记
        /// </summary>
        [Command("#mun_clear_same_amount")]
        private void OnClearSameAmount()
        {
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择要清除重开发票相同金额标记的发票");
                return;
            }
            if (!Confirm("确定要清除所选发票的相同金额标记吗？"))
            {
                return;
            }
            // Bit value 256 is passed to the same batch call, this time for the same-amount mark.
            OnClearMask(ids, 256);

        }

        /// <summary>
        /// 清除标记
        /// </summary>
        private void OnClearMask(List<int> ids, int mask)
        {
            // The call's result is not inspected. The completion alert is always shown before the
            // list is searched again.
            Model.DB.Call("finance.invoice.InvoiceOrder.batchClearInfoChangeSign", ids, mask);
            Alert("清除完毕");
            OnClickSearch();
        }

        /// <summary>
        /// 重新上传，重新获取链接，不再上传
        /// </summary>
        [Command("#mnu_re_upload,#mnu_re_forlink,#mnu_cancel_upload")]
        private void OnUploadFileHandle(Element e)
        {
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择发票");
                return;
            }

            string errorTitle = string.Empty;
            string msg = string.Empty;
            // The menu id chooses the target status and texts: re_upload sends 90, re_forlink 50
            // and cancel_upload 60. The popup menu's comments label 90 as 待上传 and 60 as 开票成功.
            string id = e.Attr("id");
            int status = 0;
            switch (id)
            {
                case "mnu_re_upload": status = 90; errorTitle = "重新上传失败原因"; msg = "重新上传成功"; break;
                case "mnu_re_forlink": status = 50; errorTitle = "重新获取链接失败原因"; msg = "重新获取链接成功"; break;
                case "mnu_cancel_upload": status = 60; errorTitle = "不再上传失败原因"; msg = "成功修改状态为开票成功"; break;
                default:
                    Alert("请选择正确的操作");
                    return;
            }
            // Either the error window or the success message is shown, never both. The selected
            // rows are rebound in both cases.
            var errorList = Model.DB.Call("finance.invoice.InvoiceOrder.uploadFailHandle", ids, status) as IList;

            if (errorList != null && errorList.Count > 0)
            {
                errorWin =
                    ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = errorTitle,
                            Key = "order_id",
                            Head =
                                new TupleList
                                {
                                    {"order_no", "发票编号"},
                                    {"error", "错误原因"}
                                },
                            Rows = errorList
                        });
            }
            else
            {
                Alert(msg);
            }
            RefreshSelectedOrders(ids);

        }

        /// <summary>
        /// 标记待作废，标记作废，取消待作废
        /// </summary>
        [Command("#mnu_mark_wait_invalid,#mnu_mark_invalid,#mnu_cancel_invalid")]
        private void OnMartInvalid(Element e)
        {
            List<int> ids = Q("#invoice_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要操作的发票");
                return;
            }
            string errorTitle = string.Empty;
            string msg = string.Empty;
            // The menu id chooses the mark type: 1 marks pending invalidation, 2 marks invalid, 3
            // cancels the pending mark. Each comes with its own error title and success message.
            string id = e.Attr("id");
            int type = 0;
            switch (id)
            {
                case "mnu_mark_wait_invalid": type = 1; errorTitle = "标记待作废失败原因"; msg = "标记待作废成功"; break;
                case "mnu_mark_invalid": type = 2; errorTitle = "标记作废失败原因"; msg = "标记作废成功"; break;
                case "mnu_cancel_invalid": type = 3; errorTitle = "取消待作废失败原因"; msg = "取消待作废成功"; break;
                default:
                    Alert("请选择正确的操作");
                    return;
            }
            // Same pattern as the upload handler: an error window or the success alert, then the
            // selected rows are rebound.
            var errorList = Model.DB.Call("finance.invoice.InvoiceOrder.batchMarkInvalid", ids, type) as IList;

            if (errorList != null && errorList.Count > 0)
            {
                errorWin =
                    ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = errorTitle,
                            Key = "order_id",
                            Head =
                                new TupleList
                                {
                                    {"order_no", "发票编号"},
                                    {"error", "错误原因"}
                                },
                            Rows = errorList
                        });
            }
            else
            {
                Alert(msg);
            }
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// 批量下载发票
        /// </summary>
        [Command("#mnu_batch_download_invoice")]
        private void OnCommandBatchDownload()
        {
            // Allows 1 to 10 selected rows. Each row's file link is opened through the shell
            // rather than fetched by this code.
            List<Element> invoices = Q("#invoice_list").SelectedRows();
            if (invoices.Count == 0)
            {
                Alert("请选择要操作的发票");
                return;
            }
            if(invoices.Count > 10)
            {
                Alert("操作批量下载时一次最多选中10条发票");
                return;
            }
            IList<Dictionary<string, object>> errorInvoices = new List<Dictionary<string, object>>();
            //下载发票
            foreach (Element el in invoices)
            {
                // A row with an empty file_url gets an error row and is skipped, without any shell
                // call.
                string fileUrl = el.Field("file_url").StringValue;
                string orderNo = el.Field("invoice_order_no").StringValue;
                // 判断文件链接是否为空
                if (string.IsNullOrEmpty(fileUrl))
                {
                    Dictionary<string, object> errorInvoice = new Dictionary<string, object>();
                    errorInvoice["order_no"] = orderNo;
                    errorInvoice["error"] = "发票链接为空";
                    errorInvoices.Add(errorInvoice);
                    continue;
                }
                try
                {
                    // An exception from ShellExec becomes an error row carrying its message, and
                    // the loop goes on. With four rows, one empty link and one failing call, two
                    // links open and two errors are listed.
                    Utils.ShellExec(fileUrl);
                }
                catch (Exception e)
                {
                    Dictionary<string, object> errorInvoice = new Dictionary<string, object>();
                    errorInvoice["order_no"] = orderNo;
                    errorInvoice["error"] = "下载发票失败，" + e.Message;
                    errorInvoices.Add(errorInvoice);
                }
            }

            if (errorInvoices.Count > 0)
            {
                // No Key is set here, unlike the other error windows; the rows are built locally
                // from order_no and error only.
                errorWin = ErrorListWindow.Show(this,
                                new ErrorListParams
                                {
                                    Title = "下载失败原因",
                                    Head =
                                        new TupleList
                                        {
                                            {"order_no", "发票编号"},
                                            {"error", "错误原因"}
                                        },
                                    Rows = errorInvoices
                                });
            }
        }

        /// <summary>
        /// 按钮查看待重开发票
        /// </summary>
        [Click("#btn_search_wait_flush_red_invoice")]
        private void OnCommandSearchWaitFlushRedInvoice()
        {
            // Reads conditions from a different container, .refresh_wait_flush_red_invoice_num_qp,
            // then sets invoice_mask to 1024, replacing any value read from there.
            Dictionary<string, object> cond = this.ToQueryParam(".refresh_wait_flush_red_invoice_num_qp", "[qp]");
            cond["invoice_mask"] = 1024;
            Q("#invoice_list").DbPageBind("finance.invoice.InvoiceOrder.query", cond, null);
            RefreshWaitFlushRedInvoiceNum();
        }

        /// <summary>
        /// 刷新开票日期内，待重开发票数，在查询完毕后执行
        /// </summary>
        protected void RefreshWaitFlushRedInvoiceNum()
        {
            // Reads the date inputs directly, so the count follows the on-screen range even when
            // the list was loaded by other conditions.
            string start_date = Q("#start_date").StringValue;
            string end_date = Q("#end_date").StringValue;
            int waitFlushRedNum = (int)Model.DB.Call("finance.invoice.InvoiceOrder.getWaitFlushRedInvoiceCount", start_date, end_date);
            // A result of -1 is shown as *; any other value is shown as its number.
            Q("#wait_flush_red_num").SetValue(waitFlushRedNum == -1 ? "*" : waitFlushRedNum.ToString());
        }
    }
}
