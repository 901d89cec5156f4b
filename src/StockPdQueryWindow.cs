/*
 * Lists stock-count orders filtered by the search bar and, for the checked row, binds the active
 * bottom tab (goods, detail, profit-and-loss, log, notes) to that order's id. Single-order actions
 * read the checked row, confirm, call a wms.StockPd procedure and then reload just the affected
 * rows through RefreshSelectedOrders. BatchProcess does the same for every selected row and
 * reports per-order failures in a separate error window. Order status, carried as row data,
 * decides which popup-menu items are enabled and whether the refresh button appears. The errorWin
 * field links BatchProcess to OnUnload, which closes any error window still referenced.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_pd_query.html", Title = "盘点单查询", Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockPdQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the error list window most recently opened by BatchProcess; a later batch with
        /// failures replaces the reference, so only that last window is closed on unload.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Pairs each bottom-tab list with the procedure that fills it; OnBindTab binds the
            // same lists with the same procedures per order.
            this.BindAttach(new  Dictionary<string, string>(){
                {"#order_goods_list", "wms.StockPd.getPdGoods"},
                {"#order_detail_list", "wms.StockPd.getDetail"},
                {"#order_execute_list", "wms.StockPd.getExecuteDetail"},
                {"#order_log_list", "wms.StockPd.getPdLog"},
                {"#note_list", "setting.CommonNote.queryByOrder"}
                });
            // Sets the remark box's enabled state and value from the remark option before the
            // first search collects the bar's query parameters.
            OnRemarkOptionChange();
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("wms.StockPd.query", queryParam);
            // The note count is cleared here and filled again only when a row is clicked in
            // OnClickOrderList.
            Q("#note_count").SetValue(string.Empty);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            Window.FromName("MainWindow").Xcall("ReOpen", "StockPdWindow");
        }

        [ClickTR("#order_list")]
        void OnClickOrderList()
        {
            Element el = Q("#order_list>tr:checked");
            // With nothing checked, only the note count is cleared; the bottom tabs are not
            // rebound and keep what they last showed.
            if (el == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            int noteCount = Q("#order_list>tr:checked").GetData("note_count", 0);
            // A count of 0 shows an empty box instead of "0"; e.g. 2 shows "2".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            int id = el.RecId();
            // Hands the order id to OnBindTab, which picks the list and procedure from the tab
            // name.
            this.BindTab("#bottom_tabs", OnBindTab, id);

            ShowRefreshBtn();
        }

        [DblClickTR("#order_list"), Command("#mnu_edit")]
        void OnDblClickOrderList()
        {
            Element el = Q("#order_list>tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            int id = el.RecId();
            // The list is reloaded only when the edit dialog returns IDOK.
            if (this.DoModal<StockPdWindow, int>(null, id) == IDOK)
            {
                Q("#order_list").DbRefresh();
            }
        }

        [Click("#btn_create_virtual_release_strategy")]
        void OnCreateStrategy(Element e)
        {
            Element el = Q("#order_list>tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            int id = el.RecId();
            AvailableNumExtractReserveParams param = new AvailableNumExtractReserveParams
            {
                orderId = id,
                orderType = (int)DBEnum.HoldOrderTypeEnum.Stockpd,
            };
            // The reserve window receives the order id tagged with the stock-count hold order
            // type; its result is not checked and the list is not reloaded.
            this.DoModal<AvailableNumExtractReserveWindow, AvailableNumExtractReserveParams>(null, param);
        }

        [Command("#mnu_calc_execute")]
        void OnClickCalcExecute()
        {
            Element el = Q("#order_list>tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            if (!Confirm("确定计算盘点单" + el.Field("pd_no").StringValue + "的盈亏吗?"))
            {
                return;
            }
            int id = el.RecId();
            // Profit and loss is computed on the server first, so the execute window opened next
            // shows the fresh figures; the completion message appears only after that modal window
            // closes.
            DB.Call("wms.StockPd.calcExecute", id);
            this.DoModal<StockPdExecuteWindow, int>(null, id);
            Alert("计算盈亏完成");
        }

        [Command("#mnu_apply_pd")]
        [Click("#btn_apply_pd")]
        void OnClickApply()
        {
            Element el = Q("#order_list>tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            if (!Confirm("确定对盘点单" + el.Field("pd_no").StringValue + "应用盘点结果吗?"))
            {
                return;
            }

            int id = el.RecId();
            DB.Call("wms.StockPd.apply", id);
            // Only the applied order's row is reloaded, not the whole page.
            RefreshSelectedOrders(new List<int> { id });
            Alert("已成功按盘点单更新系统库存");
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds the newly current tab to the checked order, or just clears
            // the note count when none is checked.
            OnClickOrderList();
            ShowRefreshBtn();
        }

        void ShowRefreshBtn()
        {
            Element el = Q("#bottom_tabs").Q(".strip > [panel]:current");
            // The refresh button is offered only on the order_detail tab for a checked order whose
            // status lies strictly between Submited and Executed; every other case sets
            // no_refresh_btn on body.
            if (el.Attr("panel") == "order_detail"
                &&Exists("#order_list > tr:checked"))
            {
                int orderStatus = Q("#order_list > tr:checked").GetData("status", 0);
                if (orderStatus < (int)OrderStateEnum.Executed && orderStatus > (int)OrderStateEnum.Submited)
                {
                    Q("body").RemoveAttr("no_refresh_btn");
                }
                else
                {
                    Q("body").SetAttr("no_refresh_btn", true);
                }
            }else{
                Q("body").SetAttr("no_refresh_btn", true);
            }
                
        }



        void OnBindTab(string name, Element el, int orderId)
        {
            // Tab names not listed here bind nothing.
            switch (name)
            {
                case "order_goods":
                    el.Q("#order_goods_list").DbPageBind("wms.StockPd.getPdGoods", orderId);
                    break;
                case "order_detail":
                    el.Q("#order_detail_list").DbPageBind("wms.StockPd.getDetail", orderId);
                    break;
                case "order_execute":
                    el.Q("#order_execute_list").DbPageBind("wms.StockPd.getExecuteDetail", orderId);
                    break;
                case "order_log":
                    el.Q("#order_log_list").DbPageBind("wms.StockPd.getPdLog", orderId);
                    break;
                case "note_list":
                    // Notes bind without paging, by note type plus order id, and are looked up
                    // from the window root rather than from the tab element.
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)DBEnum.NoteTypeEnum.Stockpd, orderId);
                    break;
            }
        }

        [UpdatePopupUI("#order_list_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element el = Q("#order_list>tr:checked");
            // With no checked row the menu items keep their previous states.
            if (el != null)
            {
                int status = el.GetData("status", 0);
                // Each first argument is true when the item must be disabled: cancel stays enabled
                // for DRAFT, UNCONFIRM and QualityVerifyStock, edit and submit only for DRAFT,
                // count entry and re-edit for UNCONFIRM or QualityVerifyStock, and profit-and-loss
                // calculation and apply only for QualityVerifyStock.
                e.ForEach((el2) =>
                {
                    el2.ChangeState(status != (int)OrderStateEnum.DRAFT && status != (int)OrderStateEnum.UNCONFIRM && status != (int)OrderStateEnum.QualityVerifyStock, ElementState.STATE_DISABLED);
                }, "#mnu_do_cancel");

                e.ForEach((el2) =>
                {
                    el2.ChangeState(status != (int)OrderStateEnum.DRAFT, ElementState.STATE_DISABLED);
                }, "#mnu_edit,#mnu_submit");

                e.ForEach((el2) =>
                {
                    el2.ChangeState(status != (int)OrderStateEnum.UNCONFIRM && status != (int)OrderStateEnum.QualityVerifyStock, ElementState.STATE_DISABLED);
                }, "#mnu_pd_entry,#mnu_reedit");

                e.ForEach((el2) =>
                {
                    el2.ChangeState(status != (int)OrderStateEnum.QualityVerifyStock, ElementState.STATE_DISABLED);
                }, "#mnu_calc_execute,#mnu_apply_pd");
            }
        }

        [Command("#mnu_show_pd_execute")]
        void OnShowPdExecute()
        {
            Element el = Q("#order_list > tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            int id = el.RecId();
            // Shows the stored profit-and-loss rows without recalculating them first, unlike the
            // calculate command.
            this.DoModal<StockPdExecuteWindow, int>(null, id);
        }

        [Command("#mnu_do_cancel"), Click("#btn_do_cancel")]
        void OnCancel()
        {
            BatchProcess("确定取消所选盘点单吗？", "wms.StockPd.cancel", "取消盘点单失败列表");
        }

        [Command("#mnu_submit"), Click("#btn_submit")]
        void OnSubmit()
        {
            BatchProcess("确定要提交吗？", "wms.StockPd.submit", "提交盘点单失败列表");
        }


        void RefreshSelectedOrders(List<int> rows)
        {
            // Reloads the given rows, matched on rec_id, through wms.StockPd.batchQuery;
            // wms.StockPd.query, the list's search procedure, is passed as well.
            this.RebindSelected("#order_list", "wms.StockPd.batchQuery", "rec_id", rows, "wms.StockPd.query");
        }

        [Click("#btn_add_note")]
        void OnAddNote()
        {
            Element el = Q("#order_list > tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            int id = el.RecId();
            NoteEditParams param = new NoteEditParams
            {
                Type = (int)DBEnum.NoteTypeEnum.Stockpd,
                OrderId = id,
            };
            if (this.DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                // The dialog writes the new count back into param, and it is stored on the row so
                // selecting the order again shows it without a reload.
                Q("#order_list > tr[rec_id=" + id + "]").SetData("note_count", param.NoteCount);
                Q("#note_count").SetValue(param.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            Element el = Q("#note_list > tr:checked");
            if (el == null)
            {
                Alert("请选择便签");
                return;
            }
            // Unlike OnAddNote, the dialog gets the existing note's record id and text rather than
            // a note type and order id.
            NoteEditParams param = new NoteEditParams
            {
                NoteRecId = el.RecId(),
                Message = el.Field("message").Text
            };
            if (this.DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            Element el = Q("#order_list > tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            TaskParams param = new TaskParams();
            param.orderType = (int)DBEnum.QualityOrderTypeEnum.Stockpd_Service;
            param.orderID = el.RecId();
            param.orderNO = el.Field("pd_no").StringValue;
            param.warehouseID = el.GetData("warehouse_id", 0);
            // The order's creator is passed as the case's object, typed as an employee.
            param.objectId = el.GetData("creator_id", 0);
            param.objectName = el.Field("creator_name").StringValue;
            param.objectType = (int)DBEnum.TracelogOrderTypeEnum.Employee;

            // The dialog's result has no effect; nothing is refreshed either way.
            if (DoModal<NewServiceCaseWindow, TaskParams>(null, param) != IDOK) return;
        }

        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            // Works on every selected row, not just the checked one.
            List<int> orderIds = Q("#order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择盘点单");
                return;
            }

            TextInput inputAdd = new TextInput { Title = "请输入追加备注:" };

            if (!(DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputAdd }) == IDOK)) return;
            var strRemark = inputAdd.Value.Trim();
            // Whitespace-only input is trimmed to empty and dropped without a database call.
            if (string.IsNullOrEmpty(strRemark)) { return; }


            // One call adds the same remark to all selected orders.
            DB.Exec("wms.StockPd.addRemark", orderIds, strRemark);

            RefreshSelectedOrders(orderIds);
        }

        [Command("#mnu_pd_entry")]
        void OnCommandPdEntry()
        {
            Element cel = Q("#order_list > tr:checked");
            if (cel == null)
            {
                Alert("请选择盘点单");
                return;
            }

            int status = cel.GetData("status", 0);
            // Repeats the popup-menu rule for #mnu_pd_entry: only UNCONFIRM or QualityVerifyStock
            // orders can take count entry.
            if (status != (int)OrderStateEnum.UNCONFIRM && status != (int)OrderStateEnum.QualityVerifyStock)
            {
                Alert("盘点单状态不正确");
                return;
            }
            int id = cel.RecId();

            this.DoModal<StockPdEntryWindow, int>(null, id);
            // All selected rows are reloaded after the entry window closes, whatever its result.
            RefreshSelectedOrders(Q("#order_list").SelectedRowsId());
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> orderIds = Q("#order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的盘点单");
                return;
            }
            // The print data depends only on the order ids; the template and extra argument are
            // ignored.
            Func<PrintTemplate, List<int>, object, System.Collections.IList> printer = delegate(PrintTemplate template, List<int> ids, object ext)
            {
                return (System.Collections.IList)DB.Call("wms.StockPd.getPrintData", ids);
            };
            bool isDefault = true;
            // #btn_print_more turns isDefault off; any other button keeps it true.
            if (btn.Test("#btn_print_more"))
            {
                isDefault = false;
            }
            PrintHelper.Print(this, "盘点单", "stock_pd", orderIds, printer, isDefault);
        }

        [Command("#mnu_reedit")]
        void OnCommandReEdit()
        {
            BatchProcess("确定要返回编辑吗？", "wms.StockPd.reedit", "盘点单返回编辑失败列表");
        }

        void BatchProcess(string tip, string sql, string title)
        {
            List<int> list = Q("#order_list").SelectedRowsId();
            int count = list.Count;
            if (count == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            if (!Confirm(tip))
            {
                return;
            }
            // The procedure returns the orders that failed, each with order_no and error fields
            // and keyed by order_id.
            var failList = DB.Call(sql, list) as System.Collections.IList;

            if (failList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "order_id",
                    Head = new CommonUtil.TupleList { { "order_no", "盘点单编号" }, { "error", "错误原因" } },
                    Rows = failList,
                });
            }

            // Every selected row is reloaded, whether or not some orders failed.
            RefreshSelectedOrders(list);
        }

        [SelectChanged("[qp=remark_option]")]
        void OnRemarkOptionChange()
        {
            // Only the Input option enables the remark box; None, Free and any other value clear
            // it and disable it.
            switch (Q("[qp=remark_option]").IntegerValue)
            {
                case (int)SearchRemarkEnum.None:
                    Q("[qp=remark]").SetValue(null).SetState(ElementState.STATE_DISABLED);
                    break;
                case (int)SearchRemarkEnum.Free:
                    Q("[qp=remark]").SetValue(null).SetState(ElementState.STATE_DISABLED);
                    break;
                case (int)SearchRemarkEnum.Input:
                    // Only the disabled state is removed here; the box keeps its current value
                    // since nothing resets it.
                    Q("[qp=remark]").SetState(0, ElementState.STATE_DISABLED);
                    break;
                default:
                    Q("[qp=remark]").SetValue(null).SetState(ElementState.STATE_DISABLED);
                    break;
            }
        }
    }
}
