/*
 * Handlers for the sales stock-out print window act on the stock-out rows checked in the trade
 * list: queueing, hot-item locks, priority, flags, logistics, sender, picker and package changes,
 * plus the detail panes. Most handlers follow one path: read the checked row ids, ask for
 * confirmation, make one DB.Call with the ids, show any returned error rows in an ErrorListWindow
 * stored in errorWin, then rebind the changed rows or reload the whole list. Logistics changes go
 * through ChangeLogisticsImpl, which first checks print status and may offer a sub-parent waybill
 * recycling prompt. RefreshTradeInfo stores stockout_id and receiver_area on #mid_bar, which
 * OnShowMidUnFuzzlyInfo later reads to reveal masked fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using LorreZo.Model;

using Htmlayout;

using CommonUtil;

namespace LorreZo.Control
{
    partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        [Command("#mnu_unqueue")]
        [Click("#mnu_unqueue")]
        void OnUnQueue()
        {
            // SelectedRowsId(false) yields the ids of the checked rows; every handler below stops
            // with an alert when this list is empty, so no empty id list ever reaches the server.
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择要停止排队的出库单");
                return;
            }

            if (!Confirm("确定对所选出库单不再排队吗?"))
                return;

            // The call returns a list of failed rows; the list is reloaded before the error window
            // opens, so rows that did change are already current behind it.
            IList errors = (IList)DB.Call("wms.stockout.Sales.unQueue", new object[] { stockoutIds });
            // The whole list is reloaded here, not just the selected rows.
            tradeList.DbRefresh();
            if (errors.Count > 0)
            {
                // Each error row is shown with its order_no and error columns, keyed by order_id.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "撤销排队失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" },
                    },
                    Rows = errors
                });
            }
        }

        [Command("#mnu_remove_baokuan_lock")]
        [Click("#mnu_remove_baokuan_lock")]
        void OnRemoveBaokuan()
        {
            // getWarehouseId must succeed before anything else; when it fails, the handler stops
            // without touching the selection.
            if (!getWarehouseId())
                return;

            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择要解除爆款锁定的出库单");
                return;
            }

            if (!Confirm("确定对所选出库单解除爆款锁定吗?"))
                return;

            IList errors = (IList)DB.Call("wms.stockout.Sales.removeBKLock", new object[] { stockoutIds });
            // Only the affected rows are rebound here, unlike the full reload used by the unqueue
            // handler.
            RefreshSelectedTrades(stockoutIds, true);
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "解除爆款锁定列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" },
                    },
                    Rows = errors
                });
            }
        }

        [Command("#mnu_prior_consign")]
        [Click("#mnu_prior_consign")]
        void OnPriorConsign()
        {
            // The checkbox dialog comes before the selection check, so the user is asked for the
            // flag even when no row is checked.
            CheckInput priorityCheck = new CheckInput() { Title = "优先发货" };
            if (DoModal<TextInputWindow, InputField[]>(this, null, new InputField[] { priorityCheck }) != Window.IDOK)
                return;

            // The checkbox value is sent as is, so leaving it unchecked sends false for all
            // selected rows.
            bool priority = priorityCheck.Value;

            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择要优先发货的出库单");
                return;
            }

            if (!Confirm("确定对所选出库单优先发货吗?"))
                return;

            IList errors = (IList)DB.Call("wms.stockout.Sales.setPriorConsign", new object[] { stockoutIds, priority });
            tradeList.DbRefresh();
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "设置优先发货失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" },
                    },
                    Rows = errors
                });
            }
        }

        void RefreshSelectedTradesForPrint(List<int> stockoutIds, bool force = true)
        {
            // A limit of 0 means no limit: every selection is rebound row by row. For example,
            // with a limit of 500, 300 selected ids are rebound in place, while 800 trigger a full
            // reload.
            int limit = PrintSetting.PrintRefreshLimit.GetValue(0);
            int count = stockoutIds.Count;

            if (limit == 0 || count <= limit)
            {
                RefreshSelectedTrades(stockoutIds, force);
                return;
            }

            // A set makes each row lookup constant time during the re-check loop below.
            HashSet<int> idSet = new HashSet<int>(stockoutIds);
            Element tbl = Q("#trade_list");
            List<int> originalIds = tbl.AllRowsId();
            int originalCount = originalIds.Count;

            // With an empty table there is nothing to reload or re-check, so the method returns
            // before DbRefresh.
            if (originalCount == 0)
                return;

            // A full reload drops the checked state, so each row whose record id was in the
            // selection is checked again afterwards.
            tbl.DbRefresh();
            foreach (Element tr in tbl.Rows())
            {
                if (idSet.Contains(tr.RecId()))
                    tr.SetState(ElementState.STATE_CHECKED, 0, false);
            }
            // The table is redrawn once, after all rows have their state set, rather than once per
            // row.
            tbl.Refresh();

            // The selected counter is set from the requested id count, not from how many rows were
            // found again after the reload.
            Q("#selected_count").SetValue(count, true);
        }

        void RefreshSelectedTrades(List<int> ids, bool force = true)
        {
            // Rebinds only the rows with these stock-out ids, using the batch query keyed on
            // stockout_id; the plain query name and force are passed on to RebindSelected.
            this.RebindSelected("#trade_list", "wms.stockout.Sales.batchQuery", "stockout_id",
                ids, "wms.stockout.Sales.query", force);
        }

        void RefreshSelectedTrades(List<long> idsl, bool force = true)
        {
            // Each long is narrowed with an unchecked cast, so ids must fit in int for the rows to
            // match.
            List<int> ids = new List<int>();
            foreach (long id in idsl)
                ids.Add((int)id);
            RefreshSelectedTrades(ids, force);
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, both the flag select and the flag menu are reloaded so
            // they show any added or removed flags.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKOUT);
            Q("#stockout_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#stockout_flag")]
        [Command("#flag_list > li")]
        void OnChgStockoutFlag(Element e)
        {
            // The handler serves both the #stockout_flag select and the #flag_list menu items.
            // Only for the select is the checked option tested for an unuse attribute; such an
            // option resets the select to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                Q("#stockout_flag").SetValue(0, true);
                return;
            }

            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定修改出库单标记吗？"))
                return;

            // A menu item carries the flag id in its value attribute, while the select gives it as
            // its own integer value.
            int flagId = e.TagName.Equals("li") ? e.AttrInt("value") : e.IntegerValue;
            IList errors = (IList)DB.Call("wms.stockout.Sales.chgFlag", new object[] { stockoutIds, flagId });
            // Unlike most handlers here, a null result is tolerated, and the rows are rebound
            // whether or not errors came back.
            if (errors != null && errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "修改标记失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单编号" },
                        { "error", "错误原因" },
                    },
                    Rows = errors
                });
            }

            RefreshSelectedTrades(stockoutIds);
        }

        [UpdatePopupUI("#mnu_chg_warehouse_logistics")]
        void OnInitLogisticsMnu(Element e)
        {
            // The warehouse-bound logistics submenu is filled each time its popup opens, from the
            // rows in tradeList.
            TradeUtils.AppendWarehouseBindLogisticsList(tradeList, Q("#mnu_warehouse_logistics_list"));
        }

        [Command("#mnu_logistics_list > li,#mnu_warehouse_logistics_list > li")]
        [SelectChanged("#trade_logistics")]
        void OnChgStockoutLogistics(Element e)
        {
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定修改出库单物流吗？"))
                return;

            // Menu items give the id through their value attribute and the select gives its own
            // value; an id of 0 is rejected only after confirmation.
            int id = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            if (id == 0)
            {
                Alert("请选择正确的物流公司");
                return;
            }

            // The list is refreshed after this call even when ChangeLogisticsImpl stopped early at
            // one of its prompts.
            ChangeLogisticsImpl("wms.stockout.Sales.changeLogistics", stockoutIds, id, false);
            // The config value sets the refresh mode, with 3000 as the default: for example, 5000
            // changed rows cause one full reload, while 200 are rebound in place.
            int count = DB.Cfg.Get("change_logistics_table_refresh", 3000);
            if (stockoutIds.Count > count)
                tradeList.DbRefresh();
            else
                RefreshSelectedTrades(stockoutIds);
        }

        bool CheckPrintStatus()
        {
            // The check reads the checked rows from the table itself, not from any id list a
            // caller passes in.
            List<Element> rows = A("#trade_list>tr:checked");
            string[] head = { "order_no", "logistics_name", "print_status" };
            List<Row> printedRows = new List<Row>();

            foreach (Element row in rows)
            {
                Row r = null;

                // Rows whose status data is anything other than CONSIGNED are skipped, so only
                // consigned rows can be reported.
                if (row.GetData("status", 0) != (int)TRADE_STATUS.CONSIGNED)
                    continue;

                string printStatus = row.Field("logistics_print_status").StringValue;
                string logisticsName = row.Field("logistics_name").StringValue;

                // A consigned row is reported only when its logistics print status text matches
                // one of these two values; r stays null otherwise and the row is not added.
                if (printStatus.Equals("已打印") || printStatus.Equals("打印中"))
                {
                    string tradeNo = row.Field("src_order_no").StringValue;
                    r = new Row(head, new object[] { tradeNo, logisticsName, printStatus });
                }

                if (r != null)
                    printedRows.Add(r);
            }

            if (printedRows.Count > 0)
            {
                // Execution blocks until the user chooses; only the continue button ends the
                // dialog with IDOK, through handleErrorList.
                int res = DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams
                {
                    Title = "已打印订单列表",
                    Buttons = new TupleList
                    {
                        { "change_logistics_btn_break", "返回" },
                        { "change_logistics_btn_continue", "继续修改" }
                    },
                    Click = (Window self, string btn) =>
                    {
                        handleErrorList(self, btn);
                    },
                    Head = new TupleList
                    {
                        { "order_no", "订单编号" },
                        { "logistics_name", "物流公司" },
                        { "print_status", "打印状态" }
                    },
                    Rows = printedRows
                });
                if (res != Window.IDOK)
                    return false;
            }
            // With no reported rows, no dialog opens and the caller goes ahead.
            return true;
        }

        void handleErrorList(Window self, string btnId)
        {
            // Any button other than continue, including the return button, ends the dialog as
            // cancelled.
            if (btnId.Equals("change_logistics_btn_continue"))
            {
                self.EndDialog(Window.IDOK);
            }
            else
            {
                self.EndDialog(Window.IDCANCEL);
            }
        }

        [Command("#mnu_chg_trade_sender li")]
        void OnChgTradeSender(Element e)
        {
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // No confirmation is asked before the sender change, unlike the logistics handlers.
            int senderId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            
            // DB.Protect is held for the call and the error display, with 3000 * 60 (180000) as
            // its second argument.
            using (DB.Protect(true, 3000 * 60))
            {
                IList errors = (IList)DB.Call("wms.stockout.Sales.changeTradeSender", new object[] { stockoutIds, senderId });
                if (errors.Count > 0)
                {
                    // This error list has no Key set, unlike most others in this window.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "修改寄件人失败列表",
                        Head = new TupleList
                        {
                            { "order_no", "出库单" },
                            { "error", "错误原因" },
                        },
                        Rows = errors
                    });
                }
                else
                    HideErrorList();
            }
            RefreshSelectedTrades(stockoutIds);
        }

        [Command("#mnu_chg_personal_logistics li")]
        void OnChgPersonalLogistics(Element e)
        {
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定修改出库单物流吗？"))
                return;

            // The id comes only from the value attribute, because this handler serves menu items
            // alone.
            int logisticsId = e.AttrInt("value");
            if (logisticsId == 0)
            {
                Alert("请选择正确的物流公司");
                return;
            }

            ChangeLogisticsImpl("wms.stockout.Sales.changeLogistics", stockoutIds, logisticsId, false);
            // When the sub-parent waybill recycling switch is on, the whole list is reloaded
            // instead of only the selected rows.
            if (DB.Cfg.Get("recycle_logisticsno_sub_parentwaybill_switch", false))
                tradeList.DbRefresh();
            else
                RefreshSelectedTrades(stockoutIds);
        }

        void ChangeLogisticsImpl(string method, List<int> ids, int logisticsId, bool force)
        {
            // Every logistics change is gated first by the print-status check; when the user backs
            // out there, no server call is made.
            if (!CheckPrintStatus())
            {
                return;
            }

            List<int> subStockoutIds = new List<int>();
            if (DB.Cfg.Get("recycle_logisticsno_sub_parentwaybill_switch", false))
            {
                // Only with the recycling switch on does the server return the waybill numbers
                // that the change would recycle, one row per stock-out.
                IList recycleList = (IList)DB.Call("wms.stockout.Sales.getSubParentWaybill", new object[] { ids });
                if (recycleList != null && recycleList.Count > 0)
                {
                    // Each row is cast to OrderedDictionary<string, object>, and stockout_id must
                    // be a boxed int, or the cast throws.
                    foreach (OrderedDictionary<string, object> d in recycleList)
                    {
                        if ((int)d["stockout_id"] != 0)
                            subStockoutIds.Add((int)d["stockout_id"]);
                    }
                    // An empty or null result skips this dialog, so the change goes ahead without
                    // a prompt.
                    int res = DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams
                    {
                        Title = "子母单更换物流回收的物流单号列表",
                        Buttons = new TupleList
                        {
                            { "stock_transfer_btn_break", "返回" },
                            { "stock_transfer_btn_continue", "继续" }
                        },
                        Click = (Window self, string btn) =>
                        {
                            subParentHandleErrorList(self, btn);
                        },
                        Head = new TupleList
                        {
                            { "stockout_no", "出库单" },
                            { "logistics_no", "物流单号" },
                        },
                        Rows = recycleList
                    });
                    // 1 is the value that continue returns here, through subParentHandleErrorList
                    // and IDOK.
                    if (res != 1)
                    {
                        return;
                    }
                }
            }

            // The change runs under DB.Protect with the same 3000 * 60 argument used by the other
            // bulk actions.
            using (DB.Protect(true, 3000 * 60))
            {
                // The force flag is passed to the server; the first pass sends false, and the
                // force button sends true.
                IList errors = (IList)DB.Call(method, new object[] { ids, logisticsId, force });

                if (errors.Count > 0)
                {
                    // The error window offers a force-change button. Its click handler captures
                    // method, ids and logisticsId, so a forced retry targets the same rows even if
                    // the selection changed meanwhile.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "修改物流失败列表",
                        Key = "order_id",
                        Head = new TupleList
                        {
                            { "order_no", "出库单" },
                            { "error", "错误原因" },
                        },
                        Buttons = new TupleList
                        {
                            { "mnu_force_change", "强制修改", "stock_salesout_order_operation_add_logistics" }
                        },
                        Click = (Window self, string btn) =>
                        {
                            // A forced retry calls this method again, so the print-status check
                            // and the recycling prompt run a second time.
                            ErrorListHandle(self, btn, method, ids, logisticsId);
                        },
                        Rows = errors
                    });
                }
                else
                    HideErrorList();
            }

        }

        void subParentHandleErrorList(Window self, string btnId)
        {
            // Only the continue button returns IDOK, which the caller compares with 1; any other
            // button cancels the change.
            if (btnId.Equals("stock_transfer_btn_continue"))
            {
                self.EndDialog(Window.IDOK);
            }
            else
            {
                self.EndDialog(Window.IDCANCEL);
            }
        }

        void ErrorListHandle(Window self, string btnId, string method, List<int> ids, int logisticsId)
        {
            switch (btnId)
            {
                // Only the force-change button does anything; any other button id is ignored.
                case "mnu_force_change":
                    ChangeLogisticsImpl(method, ids, logisticsId, true);
                    break;
                default:
                    break;
            }
        }

        [Command("#mnu_refresh_logistics")]
        void OnRefreshLogistics()
        {
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // Refreshing logistics is gated by the same print-status check as changing it.
            if (!CheckPrintStatus())
            {
                return;
            }

            using (DB.Protect(true, 3000 * 60))
            {
                // The server refreshes logistics for all selected ids in one call; failed rows
                // come back as the error list.
                IList errors = (IList)DB.Call("wms.stockout.Sales.refreshLogistics", new object[] { stockoutIds });

                if (errors.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "刷新物流失败列表",
                        Key = "order_id",
                        Head = new TupleList
                        {
                            { "order_no", "出库单" },
                            { "error", "错误原因" },
                        },
                        Rows = errors
                    });
                }
                else
                    HideErrorList();
            }
            // The refresh mode depends on the recycling switch: a full reload when it is on, a
            // rebind of the selected rows when it is off.
            if (DB.Cfg.Get("recycle_logisticsno_sub_parentwaybill_switch", false))
                tradeList.DbRefresh();
            else
                RefreshSelectedTrades(stockoutIds);
        }

        [Command("#mnu_chg_logistics_by_platform li")]
        void OnChgLogisticsByPlatform(Element e, BehaviorArguments evt)
        {
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定按平台修改出库单物流吗？"))
                return;

            // As with personal logistics, the id is taken from the value attribute, and 0 is
            // rejected after confirmation.
            int logisticsId = e.AttrInt("value");
            if (logisticsId == 0)
            {
                Alert("请选择正确的物流公司");
                return;
            }

            // Same flow as a normal logistics change, but through the by-platform server method.
            ChangeLogisticsImpl("wms.stockout.Sales.changeLogisticsByPlatform", stockoutIds, logisticsId, false);

            if (DB.Cfg.Get("recycle_logisticsno_sub_parentwaybill_switch", false))
                tradeList.DbRefresh();
            else
                RefreshSelectedTrades(stockoutIds);
        }

        [Click("#my_logistics_setting")]
        void OnClickMyLogisticsSetting()
        {
            // The personal logistics menu is reloaded only when the settings window closes with
            // IDOK.
            int res = this.DoModal<PersonalLogisticsWindow, object>(null, null);
            if (res == Window.IDOK)
                Q("#mnu_chg_personal_logistics").DbRefresh();
        }

        [Command("#picker_list > li")]
        void OnAddPicker(Element e)
        {
            // The picker can only be set once getWarehouseId succeeds.
            if (!getWarehouseId())
                return;

            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定设置拣货员吗？"))
                return;

            // A picker id of 0 is rejected.
            int pickerId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            if (pickerId == 0)
            {
                Alert("请选择正确的拣货员");
                return;
            }

            // Each selected row is found in the table by its rec_id, and its picklist_no is read.
            // A single non-empty value aborts the whole batch before any server call.
            for (int i = 0; i < stockoutIds.Count; ++i)
            {
                int stockoutId = stockoutIds[i];
                string picklistNo = Q(string.Format("#trade_list > tr[rec_id={0}]", stockoutId))
                    .Field("picklist_no").StringValue;
                if (!string.IsNullOrEmpty(picklistNo))
                {
                    Alert("所选订单已有分拣波次，请去分拣波次管理界面修改");
                    return;
                }
            }

            // Registration runs only when no selected row has a picklist_no yet.
            IList errors = (IList)DB.Call("wms.stockout.Sales.batchRegisterPicker", new object[] { stockoutIds, pickerId });
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "登记失败原因列表",
                    Head = new TupleList
                    {
                        { "order_no", "物流单号" },
                        { "error", "错误原因" },
                    },
                    Rows = errors
                });
            }
            // The rows are rebound even when some registrations failed, so the successful ones
            // show their new picker.
            RefreshSelectedTrades(stockoutIds);
        }

        [Command("#package_list > li")]
        void OnAddPackage(Element e)
        {
            if (!getWarehouseId())
                return;

            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定设置包装吗？"))
                return;

            int packageId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            // Only negative ids are rejected, so 0 passes here, unlike the picker and logistics
            // handlers.
            if (packageId < 0)
            {
                Alert("请选择正确的包装");
                return;
            }
            // Each selected row's status text is checked on the screen; one row in any of the
            // three listed states aborts the whole batch before the server call.
            for (int i = 0; i < stockoutIds.Count; ++i)
            {
                int stockoutId = stockoutIds[i];
                string status = Q(string.Format("#trade_list > tr[rec_id={0}]", stockoutId)).Field("status").StringValue;
                if ("已取消".Equals(status) || "已完成".Equals(status) || "待放回".Equals(status))
                {
                    Alert("未发货的状态的出库单才能修改包装");
                    return;
                }
            }
            // The call's return value is not read, and the success alert follows whenever the call
            // does not throw.
            DB.Call("wms.stockout.Sales.batchRegisterPackage", new object[] { stockoutIds, packageId });
            Alert("修改成功");
            RefreshSelectedTrades(stockoutIds);
        }

        /// <summary>
        /// A shared bulk action: sql names the server method, tip is the confirmation text and
        /// error becomes the error window title.
        /// </summary>
        void BatchProcess(string sql, string tip, string error)
        {
            List<int> stockoutIds = tradeList.SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm(tip))
                return;

            // The loading indicator is sized by the selection count and is always cleared in the
            // finally block, even if the call or the refresh throws.
            baseLoading(stockoutIds.Count);
            using (DB.Protect(true, 3000 * 60))
            {
                try
                {
                    IList errors = (IList)DB.Call(sql, new object[] { stockoutIds });

                    // The rows are rebound before the error list opens, so changed rows are
                    // current behind it.
                    RefreshSelectedTrades(stockoutIds);
                    if (errors.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = error,
                            Key = "order_id",
                            Head = new TupleList
                            {
                                { "order_no", "出库单号" },
                                { "error", "错误原因" },
                            },
                            Rows = errors
                        });
                    }
                }
                finally { baseUnLoading(); }
            }
        }

        Element RefreshTradeInfo(Element tr = null)
        {
            // With no row given, the first checked, visible row is used; when there is none, null
            // is returned and the panel is left as it was.
            if (tr == null)
                tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
                return null;

            int tradeId = tr.GetData("trade_id", 0);
            // The row's field inputs are read into a dictionary; every key indexed below must be
            // present, or the lookup throws.
            Dictionary<string, object> l = tr.Inputs("[field]:not([not_update]):not([not_insert])");

            Element mid_bar = Q("#mid_bar");
            // stockout_id and receiver_area are stored on the bar so the unmask handler can fetch
            // plain text for this stock-out and rebuild the address.
            mid_bar.SetData("stockout_id", tr.RecId(), true);
            mid_bar.SetData("receiver_area", l["receiver_area"].ToString(), true);
            mid_bar.Field("src_order_no").SetText(l["src_order_no"], true);
            mid_bar.Field("src_tids").SetText(l["src_tids"], true);
            mid_bar.Field("logistics_no").SetText(l["logistics_no"], true);

            Element el_buyer_nick = mid_bar.Field("buyer_nick");
            el_buyer_nick.SetText(l["buyer_nick"], true);
            string text_buyer_nick = el_buyer_nick.StringValue;
            // Text containing '*' is treated as masked and gets the fuzzy attribute, which the
            // unmask handler later removes.
            if (text_buyer_nick.Contains("*"))
                el_buyer_nick.SetAttr("fuzzy", true, true);

            Element el_receiver_name = mid_bar.Field("receiver_name");
            el_receiver_name.SetText(l["receiver_name"], true);
            string text_receiver_name = el_receiver_name.StringValue;
            if (text_receiver_name.Contains("*"))
                el_receiver_name.SetAttr("fuzzy", true, true);

            // The address is shown as area, a space, then street address; the unmask handler
            // rebuilds the same format.
            string receiver_address = l["receiver_area"].ToString() + " " + l["receiver_address"].ToString();
            Element el_receiver_address = mid_bar.Field("receiver_address");
            el_receiver_address.SetText(receiver_address, true);
            string text_receiver_address = el_receiver_address.StringValue;
            if (text_receiver_address.Contains("*"))
                el_receiver_address.SetAttr("fuzzy", true, true);

            Q("#buyer_message").SetValue(l["buyer_message"], true);
            Q("#cs_remark").SetValue(l["cs_remark"], true);
            Q("#print_remark").SetValue(l["print_remark"], true);

            // The remark area needs both ids for later note actions on this order.
            Q("#remark").SetData("trade_id", tradeId, true).SetData("stockout_id", tr.RecId(), true);
            Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0), true);

            int noteCount = tr.GetData("note_count", 0);
            // A zero note count shows as empty text rather than 0.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            int flag_id = tr.GetData("flag_id", 0);
            Q("#stockout_flag").SetValue(flag_id, true);

            return tr;
        }

        [Event(Code = 1u, Cmd = 32771u, Target = "widget[field=buyer_nick],widget[field=receiver_address],widget[field=receiver_name]")]
        protected void OnShowMidUnFuzzlyInfo(Element e, MouseArguments evt)
        {
            // Only clicks on the field's icon trigger unmasking; other clicks are ignored.
            if (!evt.IsOnIcon)
                return;
            int Id = Q("#mid_bar").GetData("stockout_id", 0);
            // A positive report type means decrypt settings must be chosen first; cancelling that
            // dialog aborts. Otherwise 0 is sent for both settings.
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", new object[] { "stockout", Id });

            int decryptType = 0;
            int expireDate = 0;
            if (reportType > 0)
            {
                DecryptSettingParam param = new DecryptSettingParam()
                {
                    ReportType = reportType,
                };
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param) == Window.IDOK)
                {
                    decryptType = param.DecryptType;
                    expireDate = param.ExpireDate;
                }
                else return;
            }
            // The plain text is fetched by the stock-out id saved on the mid bar and the clicked
            // widget's field name.
            Dictionary<string, object> order_info = PddVirtualUtil.GetOrderInfoPlain(Id, 1, e.Attr("field"), decryptType, expireDate);

            string plain_text = order_info["plain_text"].ToString();
            // The address field gets the saved area added back in front, to match the masked
            // layout built by RefreshTradeInfo.
            if (e.Attr("field").Equals("receiver_address"))
                e.SetValue(Q("#mid_bar").GetData("receiver_area", string.Empty) + " " + plain_text, true).RemoveAttr("fuzzy", true);
            else
                e.SetValue(plain_text, true).RemoveAttr("fuzzy", true);
        }

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Switching bottom tabs reuses the trade-list click handler with a null element.
            OnClickTradeList(null);
        }

        /// <summary>
        /// Binds the pane named by name for one stock-out. Most panes bind by stockoutId; the stock
        /// detail and note panes bind by tradeId.
        /// </summary>
        void OnBindTab(string name, Element el, int stockoutId, int tradeId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("wms.stockout.Sales.getDetail", stockoutId);
                    break;
                case "trade_detail":
                    // Trade detail is copied from the row's inputs; when the row is no longer in
                    // the list, the method returns before the logistics count update at the end.
                    Element tr = tradeList.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                    if (tr == null) return;
                    Dictionary<string, object> l = tr.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(l);
                    el.SetData("trade_id", tr.GetData("trade_id", 0), true);
                    el.SetData("stockout_id", stockoutId, true);
                    UpdatePhoneFuzzy();
                    break;
                case "stockout_order_pick_position":
                    el.Q("#stockout_order_pick_position_list").DbBind("wms.stockout.Sales.getStockoutDetailPickPosition", stockoutId, false);
                    break;
                case "stockout_order_pick_position_log":
                    el.Q("#stockout_order_pick_position_log_list").DbBind("wms.stockout.Sales.getStockoutDetailPickPositionLog", stockoutId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Sales.getPrintDetailPosition", stockoutId);
                    break;
                case "goods_stock_detail":
                    el.Q("#goods_stock_detail_list").DbBind("wms.StockSpec.detailStockGetPositionAdapterByTrade", tradeId);
                    break;
                case "stock_list":
                    el.Q("#stock_list").DbBind("wms.stockout.Sales.getDetailStock", stockoutId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, tradeId);
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("wms.stockout.Sales.getLog", stockoutId);
                    break;
                case "sc_code_detail":
                    // The row is only checked for presence; when it is gone, the pane is left
                    // unbound.
                    Element tr2 = tradeList.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                    if (tr2 == null)
                        return;
                    el.Q("#sc_code_list").DbBind("wms.stockout.Sales.getScCodeDetail", stockoutId);
                    break;
                case "logistics_list":
                    el.Q("#logistics_list").DbBind("wms.stockout.Sales.getLogisticsOrderList", stockoutId);
                    // When refreshLogisticsCount is off, the count is fetched only for this pane;
                    // when it is on, it is fetched after every pane, below.
                    if (!refreshLogisticsCount)
                    {
                        int count = (int)DB.Call("sales.TradeQuery.getLogisticsNum", new object[] { tradeId });
                        // A count of 1 or less shows as empty text, so the badge appears only for
                        // two or more logistics numbers.
                        Q("#logistic_count").SetValue(count > 1 ? count.ToString() : string.Empty, true);
                    }
                    break;
                case "logistics_detail_list":
                    el.Q("#logistics_detail_list").DbBind("wms.stockout.Waybill.listLogisticsNoSpec", stockoutId);
                    break;
                case "spec_lack_list":
                    Element tr3 = tradeList.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                    if (tr3 == null) return;
                    // The lack list also needs the row's warehouse_id, so the row must still be in
                    // the list.
                    el.Q("#spec_lack_list").DbBind("wms.stockout.Sales.getLackSpecAdapter", tradeId, tr3.GetData("warehouse_id", 0));
                    break;
            }
            if (refreshLogisticsCount)
            {
                int count = (int)DB.Call("sales.TradeQuery.getLogisticsNum", new object[] { tradeId });
                Q("#logistic_count").SetValue(count > 1 ? count.ToString() : string.Empty, true);
            }
        }
        [Click("#btn_print_plan,#btn_print_plan_more")]
        [Command("#mnu_print_plan")]
        private void OnPrintPlan(Element btn)
        {
            if (!getWarehouseId())
                return;
            bool isNoLogisticsNo = false;
            // The return inside the callback only ends that row's check; the flag stays set once
            // any checked, visible row has an empty logistics number.
            tradeList.ForEach((element) =>
                {
                    string logisticsNo = element.Field("logistics_no").StringValue;
                    if (logisticsNo == null || logisticsNo == string.Empty)
                    {
                        isNoLogisticsNo = true;
                        return;
                    }
                }, ":root > tr:checked:not([hidden])");
            if (isNoLogisticsNo)
            {
                Alert("存在出库单无物流单号");
                return;
            }
            // GetSelectedOrders returns null when the user declines at its mismatched-logistics
            // prompt, and printing stops.
            SelectOrders orders = GetSelectedOrders("物流公司不一致，是否继续打印？", false);
            if (orders == null)
                return;

            // The second argument is true unless the button is #btn_print_plan_more; a null btn
            // also gives true.
            PrintPlan(orders, btn == null || !btn.Test("#btn_print_plan_more"), this);
        }
    }
}
