/*
 * Manages repair stock-in orders. A search fills a paged order list, and checking a row binds the
 * bottom tabs (details, stock log, notes) to that order's id through OnBindTab. Batch actions
 * (submit, check, cancel, return to edit) go through inherited BatchProcess helpers. The context
 * menu is enabled according to the checked row's status. After an edit or a remark, only the
 * affected rows are re-queried and rebound, instead of running the whole search again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/repair/repair_stockin_query.html", Title = "保修入库单管理", Style = Style.WS_OVERLAPPED, Width = 700, Height = 350)]
    class RepairStockInQueryWindow : StockInQueryEditableWindow
    {
        protected override void OnLoad()
        {
            OnClickSearch();
            // Focus on the order-number field is scheduled after 10 ms rather than set directly
            // during load.
            SetTimeout(() =>
            {
                Q("[qp='stockin_no']").ChangeState(true, ElementState.STATE_FOCUS);
            }, 10);
            // Maps each bottom-tab list to the data call that backs it.
            this.BindAttach(new Dictionary<string, string>
            {
                    { "#stockin_order_detail_list", "wms.stockin.Base.getDetail" },
                    { "#stockin_order_log_list", "wms.StockLog.getInOutLog" },
                    { "#note_list", "setting.CommonNote.queryByOrder" }
            });
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> searchArgs = this.ToQueryParam(".flat_bar");
            Q("#stockin_order_list").DbPageBind("wms.stockin.RepairQ.query", searchArgs);
            // A new search clears the previous order's note count and reattaches the note list to
            // its query.
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        [ClickTR("#stockin_order_list")]
        void OnClickStockOrderList()
        {
            Element selectRowData = Q("#stockin_order_list>tr:checked");
            // With no checked row, only the note count is cleared, and the tab lists keep their
            // last binding.
            if (selectRowData == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            var stockinId = selectRowData.RecId();
            var flagId = selectRowData.GetData<int>("flag_id");
            Q("#stockin_flag").SetValue(flagId);
            var noteCount = selectRowData.GetData<int>("note_count");
            // A zero count shows as blank text, e.g. 0 gives "" and 3 gives "3".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            // Passes the row's record id to OnBindTab, which receives the tab name and element and
            // binds the matching list.
            this.BindTab("#bottom_tabs", OnBindTab, stockinId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Re-running the row handler binds the newly expanded tab for the same checked row.
            OnClickStockOrderList();
        }

        void OnBindTab(string name, Element el, int stockinId)
        {
            switch (name)
            {
                case "stockin_order_detail":
                    // The detail list is looked up inside the tab element, while the other two
                    // cases query from the window root.
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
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
            Element selectRowData = Q("#stockin_order_list>tr:checked");
            var stockinOrderId = selectRowData.RecId();
            StockinOrderParams p = new StockinOrderParams
            {
                StockinOrderId = stockinOrderId
            };

            // Only an IDOK result re-reads and rebinds this single row.
            if (DoModal<StockInRepairWindow, StockinOrderParams>(null, p) == IDOK)
            {
                RefreshStockinOrder(stockinOrderId);
            }
        }

        //审核入库单
        [Click("#btn_check"), Command("#mnu_stockin_check")]
        void OnClickCheck()
        {
            BatchProcessCheck("wms.stockin.Repair.check", "确定审核入库单嘛?", "保修入库单审核失败列表");
        }

        //取消入库单
        [Command("#mnu_stockin_cancel")]
        void OnClickStockinCancel()
        {
            BatchProcess("wms.stockin.Repair.cancel", "确定要取消入库单吗?", "入库单取消错误列表");
        }

        //入库单返回编辑
        [Click("#btn_edit"), Command("#mnu_stockin_edit")]
        void OnClickStockinEdit()
        {
            BatchProcess("wms.stockin.Repair.returnEdit", "确定要返回编辑入库单吗?", "入库单返回编辑错误列表");
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element selectRowData = Q("#stockin_order_list>tr:checked");
            // With no checked row, the menu items keep whatever states they had before.
            if (selectRowData == null)
                return;
            // Every menu item is disabled first, and the switch re-enables only the allowed ones,
            // so a status not listed leaves all four disabled.
            e.ForEach((o) =>
            {
                o.ChangeState(true, ElementState.STATE_DISABLED);
            }, "#mnu_stockin_submit,#mnu_stockin_check,#mnu_stockin_edit,#mnu_stockin_cancel");
            // A row without status data reads as 0 and falls to the default case.
            var status = Q("#stockin_order_list>tr:checked").GetData("status", 0).ToInteger();
            switch (status)
            {
                case 20:
                    e.ForEach((o) =>
                    {
                        o.ChangeState(false, ElementState.STATE_DISABLED);
                    }, "#mnu_stockin_cancel,#mnu_stockin_submit");
                    break;

                case 30:
                    e.ForEach((o) =>
                    {
                        o.ChangeState(false, ElementState.STATE_DISABLED);
                    }, "#mnu_stockin_check,#mnu_stockin_edit,#mnu_stockin_cancel");
                    break;

                // Statuses 32 and 33 enable only the return-to-edit item.
                case 32:
                case 33:
                    e.Q("#mnu_stockin_edit").ChangeState(false, ElementState.STATE_DISABLED);
                    break;

                case 80:
                default:
                    break;
            }
        }

        [Command("#mnu_stockin_submit")]
        void OnStockinSubmit()
        {
            BatchProcess("wms.stockin.Repair.submit", string.Empty, "递交错误列表");
        }

        public override void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            // Rebinds only the rows with the given ids via querySome, matched on stockin_id, and
            // passes force through unchanged.
            this.RebindSelected("#stockin_order_list", "wms.stockin.RepairQ.querySome", "stockin_id", ids, "wms.stockin.RepairQ.query", force);
        }

        void RefreshStockinOrder(int stockinId)
        {
            Row stockinOrderQueryRow = DB.Row("wms.stockin.RepairQ.queryOne", stockinId);
            // Finds the list row by its rec_id attribute and rebinds it in place with the freshly
            // queried row.
            Element stockOrderRow = Q(string.Format("#stockin_order_list > tr[rec_id={0}]", stockinId));
            stockOrderRow.Bind(stockinOrderQueryRow, "stockin_id", "wms.stockin.RepairQ.query");
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var stockinList = Q("#stockin_order_list").SelectedRowsId();
            if (stockinList.Count == 0)
            {
                Alert("请选择要打印的入库单");
                return;
            }
            // Print data for all given order ids comes from one call, and the template and ext
            // arguments are not used.
            Func<PrintTemplate, List<int>, object, IList> dataPreGetter = (template, orderIds, ext) =>
            {
                return (IList)DB.Call("wms.stockin.Base.getPrintData", orderIds, 0);
            };
            bool directPrint = true;
            // The plain print button prints directly, while the print-more button passes false.
            if (btn.Test("#btn_print_more"))
            {
                directPrint = false;
            }
            if(PrintHelper.Print(this, "保修入库单", "stockin", stockinList, dataPreGetter, directPrint))
            {
                // A print log is written for all selected ids only when Print returns true.
                DB.Call("wms.StockLog.addPrintLog", stockinList, "打印保修入库单", 30);
            }
        }

        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            var selected = Q("#stockin_order_list").SelectedRowsId();
            if (selected.Count == 0)
            {
                Alert("请选择保修入库单");
                return;
            }
            TextInput textInput = new TextInput() { Title = "请输入追加备注:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { textInput }) != IDOK)
            {
                return;
            }
            // Input that is empty after trimming ends the command without writing anything.
            var content = textInput.Value.Trim();
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            // The same remark is added to every selected order, and then only those rows are
            // refreshed.
            DB.Exec("wms.stockin.Repair.addRemark", selected, content);
            RefreshSelectedStockinOrder(selected);
        }

        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            Element stockinOrderRow = Q("#stockin_order_list > tr:checked");
            if (stockinOrderRow == null)
            {
                Alert("请选择入库单！");
                return;
            }
            TaskParams p = new TaskParams();
            // The service case is tied to this order's id, number and warehouse, with the
            // logistics id as its object and that id's display name taken from Session.
            p.orderType = 3;
            p.orderID = stockinOrderRow.RecId();
            p.orderNO = stockinOrderRow.Field("stockin_no").StringValue;
            p.warehouseID = stockinOrderRow.GetData<int>("warehouse_id");
            p.objectId = stockinOrderRow.GetData<int>("logistics_id");
            p.objectName = Session.Transform("logistics_name", stockinOrderRow.GetData<int>("logistics_id"));
            p.objectType = 6;
            DoModal<NewServiceCaseWindow, TaskParams>(null, p);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            // The window opens modally, and nothing further happens whatever result it returns.
            if (this.DoModal("ExportRepairStockInWindow", null) == IDOK)
            {
                return;
            }
        }
    }
}
