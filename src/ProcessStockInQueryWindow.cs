/*
 * Manages production stock-in orders through a paged order list from "wms.stockin.Process.query",
 * with bottom tabs for the detail, process info, log and notes of the checked row. Clicking a row
 * or expanding a tab reads the checked row's data and binds only the active tab by its name. Menu
 * and button commands send the selected orders to batch server calls through base-class helpers,
 * and the context menu enables items by the checked row's status. After the edit dialog or a
 * remark, only the affected rows are re-queried through RefreshSelectedStockinOrder instead of the
 * whole list.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/process/process_stockin_query.html", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "生产入库管理", Width = 700, Height = 350, ExStyle = ExStyle.WS_EX_ACCEPTFILES)]
    class ProcessStockInQueryWindow : StockInQueryEditableWindow
    {
        /// <summary>
        /// The tab lists are attached to their queries before any row is chosen; the search runs at
        /// once, and the stockin_no filter is focused 10 ms later through a timer rather than
        /// directly.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.Base.getDetail");
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stockin_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");
            OnClickSearch();
            Window.SetTimeout(() => { Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS); }, 10, false);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_order_list").DbPageBind("wms.stockin.Process.query", param);
            // The note count belongs to the previously checked row, so each new search clears it.
            Q("#note_count").SetValue(string.Empty);
        }

        [ClickTR("#stockin_order_list")]
        void OnClickStockOrderList()
        {
            Element tr = Q("#stockin_order_list>tr:checked");
            // With no checked row only the note count is reset; the flag field and the tabs keep
            // their last values.
            if (tr == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            // Missing row data falls back to 0, which also leaves the note count blank.
            int flagId = tr.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flagId);

            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            int stockinId = tr.RecId();
            // BindTab hands the row id to OnBindTab together with a tab name and its element.
            this.BindTab("#bottom_tabs", OnBindTab, stockinId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Reruns the row handler so a newly expanded tab gets bound for the currently checked
            // row.
            OnClickStockOrderList();
        }

        /// <summary>
        /// Tab names not listed bind nothing; the detail list is looked up under the tab element,
        /// the other three from the whole window, and the log and note queries take an extra 30
        /// before the id.
        /// </summary>
        void OnBindTab(string name, Element el, int stockinId)
        {
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
                    break;
                case "process_order_info":
                    Q("#process_order_info").Bind("wms.stockin.Process.getProcessInfo", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
            }
        }

        [DblClickTR("#stockin_order_list")]
        void OnDoubleClickList()
        {
            // The checked row's id goes to the process dialog; on IDOK only that row is refreshed
            // through a one-item list.
            Element tr = Q("#stockin_order_list>tr:checked");
            int id = tr.RecId();

            StockinOrderParams ps = new StockinOrderParams()
            {
                StockinOrderId = id,
            };
            int ret = DoModal<StockInProcessWindow, StockinOrderParams>(null, ps);
            if (ret == IDOK)
            {
                RefreshStockinOrder(id);
            }
        }

        [Click("#btn_check")]
        [Command("#mnu_stockin_check")]
        void OnClickCheck()
        {
            // Shares the batch-check server call with the inspect-check command below, which
            // passes one more true.
            BatchProcessCheck("wms.stockin.Process.checkBatch", "确定审核入库单嘛?", "生产入库单审核失败列表", true, true);
        }

        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            // At least one selected row is needed; a cancelled dialog or a remark that is blank
            // after trimming sends nothing.
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择退换单");
                return;
            }

            TextInput title = new TextInput()
            {
                Title = "请输入追加备注:",
            };
            int ret = DoModal<TextInputWindow, InputField[]>(null, new InputField[] { title });
            if (ret != IDOK)
            {
                return;
            }

            string value = title.Value.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // The same text is appended to every selected order, then only those rows are
            // re-queried.
            DB.Exec("wms.stockin.Process.addRemark", ids, value);
            RefreshSelectedStockinOrder(ids);
        }

        [Command("#mnu_stockin_correct")]
        void OnCommandStockinCorrect()
        {
            OnCommonStockinCorrect();
        }

        [Command("#mnu_stockin_cancel")]
        void OnClickStockinCancel()
        {
            // Cancel and return-to-edit pass a confirmation message, while submit, split and the
            // inspect marks pass an empty string.
            BatchProcess("wms.stockin.Process.cancelBatch",
                "确定要取消入库单吗?", "入库单取消错误列表", true);
        }

        [Click("#btn_edit")]
        [Command("#mnu_stockin_edit")]
        void OnClickStockinEdit()
        {
            BatchProcess("wms.stockin.Process.returnEdit",
                "确定要返回编辑入库单吗?", "入库单返回编辑错误列表", true);
        }

        [Command("#mnu_stockin_inspect_check")]
        void OnClickInspectCheck()
        {
            base.BatchProcessCheck("wms.stockin.Process.checkBatch", "确认入库单质检完成嘛?", "生产入库单确认质检失败列表", true, true, true);
        }

        [Command("#mnu_stockin_split_inspect")]
        void OnStockinSplitInspect()
        {
            // Unlike the other batch calls, this passes false as the last argument and then
            // refreshes the whole list.
            BatchProcess("wms.stockin.Process.splitInspectOrder", string.Empty, "拆分已质检货品错误列表", false);
            Q("#stockin_order_list").DbRefresh();
        }

        [Command("#mnu_stockin_not_inspect")]
        void OnStockinNotInspect()
        {
            BatchProcess("wms.stockin.Base.notInspect", string.Empty, "标记无需质检错误列表", true);
        }

        [Command("#mnu_stockin_ref_inspect")]
        void OnStockinRefInspect()
        {
            BatchProcess("wms.stockin.Base.refInspect", string.Empty, "撤销质检返回待审核", true);
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Items are reset from the checked row's status each time the menu opens; with no
            // checked row the menu states are left as they were.
            Element tr = Q("#stockin_order_list>tr:checked");
            if (tr != null)
            {
                // Submit, check, edit and cancel start disabled; only the switch below enables
                // them, for status 20 or 30.
                e.ForEach((o) => { o.SetState(ElementState.STATE_DISABLED); }, "#mnu_stockin_submit,#mnu_stockin_check,#mnu_stockin_edit,#mnu_stockin_cancel");
                int status = Q("#stockin_order_list>tr:checked").GetData("status", 0).ToInteger();

                // Split, not-inspect and inspect are enabled only for status 37, inspect-check
                // only for 40, ref-inspect for 37 or 40, and correct only for 80; for example,
                // status 40 enables inspect-check and ref-inspect but keeps split disabled.
                e.ForEach((o) => { o.ChangeState(status != 37, ElementState.STATE_DISABLED); }, "#mnu_stockin_split_inspect,#mnu_stockin_not_inspect,#mnu_stockin_inspect");
                e.Q("#mnu_stockin_inspect_check").ChangeState(status != 40, ElementState.STATE_DISABLED);
                e.Q("#mnu_stockin_ref_inspect").ChangeState(!((status == 37) || (status == 40)), ElementState.STATE_DISABLED);
                e.Q("#mnu_stockin_correct").ChangeState(status != 80, ElementState.STATE_DISABLED);

                switch (status)
                {
                    // Status 20 enables cancel and submit, 30 enables check and edit, and any
                    // other status leaves all four disabled.
                    case 20:
                        e.ForEach((o) => { o.SetState(0, ElementState.STATE_DISABLED); }, "#mnu_stockin_cancel,#mnu_stockin_submit");
                        break;
                    case 30:
                        e.ForEach((o) => { o.SetState(0, ElementState.STATE_DISABLED); }, "#mnu_stockin_check,#mnu_stockin_edit");
                        break;
                }
            }
        }


        [Command("#mnu_stockin_submit")]
        void OnStockinSubmit()
        {
            BatchProcess("wms.stockin.Process.submit", string.Empty, "递交错误列表", true);
        }

        public override void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            // Passes the ids with the "stockin_id" key, the querySome and full query names, and
            // the force flag to RebindSelected.
            this.RebindSelected("#stockin_order_list", "wms.stockin.Process.querySome", "stockin_id", ids, "wms.stockin.Process.query", force);
        }

        void RefreshStockinOrder(int stockinId)
        {
            // Wraps the single id in a list so one-row refreshes share the multi-row path.
            List<int> ids = new List<int>()
            {
                stockinId,
            };
            RefreshSelectedStockinOrder(ids);
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的生产入库单");
                return;
            }

            // The closure captures this local, so the printed data uses the sort type read at
            // click time.
            int sortType = Q("#print_stockin_sort_type").IntegerValue;
            // PrintHelper calls this with the order ids; the template and extra argument are not
            // used.
            Func<PrintTemplate, List<int>, object, IList> func = (PrintTemplate template, List<int> orderIds, object ext) =>
            {
                return DB.Call("wms.stockin.Process.getPrintData", orderIds, sortType) as IList;
            };
            bool showPreview = true;
            // The print-more button prints the same orders without a preview.
            if (btn.Test("#btn_print_more"))
            {
                showPreview = false;
            }
            bool ret = PrintHelper.Print(this, "生产入库单", "stockin", ids, func, showPreview);
            if (ret)
            {
                // The print log entry, with 30, is added for the ids only when Print returns true.
                DB.Call("wms.StockLog.addPrintLog", ids, "打印生产入库单", 30);
            }
        }
    }
}
