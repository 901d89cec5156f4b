/*
 * Lists repair orders in a paged grid and runs the after-sales actions on them. The grid is filled
 * either from the filter bar's query parameters or from a column of numbers imported through a
 * modal. Clicking a row updates the note count, the flag selector and the row tooltip, then binds
 * the active bottom tab for that repair id through OnBindTab. Each action reads the checked row's
 * status and freeze_reason, opens a modal where needed and calls a server procedure through DB. It
 * then refreshes the affected rows with RefreshRepairOrder for one order or
 * RefreshSelectedRepairOrder for a batch. Batch calls return failure lists, which open an
 * ErrorListWindow kept in errorWin, and OnUnload closes that window.
 */
using System;
using System.Collections;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
namespace LorreZo.Control
{
    /// <summary>
    /// 售后 保修单
    /// </summary>
    [WindowAttribute(View = "stock/stock_repair/stock_repair.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 800, Height = 600)]
    class StockRepairWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the latest error-list window opened by BatchRepair or by a charge handler. Each
        /// new error list overwrites this reference, so OnUnload can close only the one opened
        /// last.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Attaches the handle and log grids to their queries, then runs a search with the current
        /// filter bar so the list is already filled when the window opens.
        /// </summary>
        protected override void OnLoad()
        {

            // OnBindTab later binds these same query names with a repair id.
            Q("#repair_order_handle_list").Xcall("attach", "aftersales.repair.TradeRepairQ.listRepairHandle");
            Q("#repair_order_log_list").Xcall("attach", "aftersales.repair.TradeRepairQ.listRepairLog");
            OnClickSearch();
        }
        protected override void OnUnload()
        {
            // Ends the open error list with IDOK when this window unloads, so it is not left
            // behind without its owner.
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }
        /// <summary>
        /// Re-reads one repair order by id and rebinds only its row, keyed by repair_id. If that
        /// row is not in the current page, tr is null and nothing on screen changes, although the
        /// database read still runs.
        /// </summary>
        void RefreshRepairOrder(int repairId)
        {
            Row row = DB.Row("aftersales.repair.TradeRepairQ.get", repairId);
            Element tr = Q("#repair_order_list > tr[rec_id=" + repairId + "]");
            if (tr != null) tr.Bind(row, "repair_id", "wms.stockrepair.StockRepairQ.query");
        }
        /// <summary>
        /// Batch form of RefreshRepairOrder. All given ids are re-read in one call and the matching
        /// rows of the list are rebound.
        /// </summary>
        void RefreshSelectedRepairOrder(List<int> ids)
        {
            this.RebindSelected("#repair_order_list", "wms.stockrepair.StockRepairQ.listRepairByIds", "repair_id", ids, "wms.stockrepair.StockRepairQ.query");
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the inputs marked [qp] under .flat_bar into query parameters, and the page
            // bind runs the list query with them.
            Dictionary<string, Object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#repair_order_list").DbPageBind("wms.stockrepair.StockRepairQ.query", queryParam);
            // Clears the note count and resets the note grid, so notes of an order selected before
            // the search are not left on screen.
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        /// <summary>
        /// Rf模式下的查询方式
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_search_by_tid,#btn_search_by_trade_no")]
        void OnClickBatchSearch(Element e)
        {
            // Maps the clicked button to the import_no_type sent to the query: 1 for the tid
            // button (原始单号) and 2 for the trade-number button (订单编号). Any other id keeps 0 and an
            // empty description.
            var elementId = e.Attr("id");
            int queryType = 0;
            string typeDesc = string.Empty;
            if ("btn_search_by_tid".Equals(elementId))
            {
                queryType = 1;
                typeDesc = "原始单号";
            }
            else if ("btn_search_by_trade_no".Equals(elementId))
            {
                queryType = 2;
                typeDesc = "订单编号";
            }

            // The import dialog accepts at most 500 rows of at most 39 characters each. The
            // collected values come back in dto.ColumnData.
            ExcelColumnImportParams dto = new ExcelColumnImportParams()
            {
                Title = "导入" + typeDesc,
                ColumnName = typeDesc,
                MaxCharCount = 39,
                MaxRowCount = 500
            };

            // Cancelling the import leaves the current list as it was.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, dto) != IDOK) return;
            // Filter-bar values are not used here. The query gets only import_no_type plus the
            // imported column, which is passed as an extra argument.
            Dictionary<string, Object> queryParam = new Dictionary<string, object>();
            queryParam.Add("import_no_type", queryType);
            Q("#repair_order_list").DbPageBind("wms.stockrepair.StockRepairQ.query", queryParam, dto.ColumnData);
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }


        [ClickTR("#repair_order_list")]
        void OnClickRepairOrderList()
        {
            // Reads the checked row instead of the click target, so ChangeTab can reuse this
            // method without an element.
            Element tr = Q("#repair_order_list>tr:checked");
            if (tr == null) return;
            int repairId = tr.RecId();
            // A row with rec id 0 only clears the note count. Flag and tab binding are skipped.
            if (repairId == 0)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }

            // Shows the count only when it is positive, so 0 is displayed as blank.
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            if (tr != null)
            {
                // For status 60 or 100 the row tooltip shows the text of the row's
                // conclution_words field after the 保修结束语 label.
                if (tr.GetData("repair_status", 0) == 60 || tr.GetData("repair_status", 0) == 100)
                {
                    tr.SetAttr("title", "保修结束语：" + tr.Q("[field='conclution_words']").Value);
                }

            }


            // Sets the flag selector to the row's flag, then binds the active bottom tab for this
            // repair id through OnBindTab.
            int flagId = tr.GetData("flag_id", 0);
            Q("#repair_flag").SetValue(flagId);
            this.BindTab("#bottom_tabs", OnBindTab, repairId);
        }
        /// <summary>
        /// Expanding another tab runs the row-click logic again, so the newly shown tab gets bound
        /// for the current selection.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void ChangeTab()
        {
            OnClickRepairOrderList();
        }
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, refreshes both the flag dropdown and the context-menu
            // flag list, so new or renamed flags show up in both places.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.REPAIR);
            Q("#repair_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -1);
        }
        [UpdatePopupUI("#repair_context_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");

            // Disables every status-dependent menu item first, then enables only the items the
            // checked row's status allows. With no checked row, all of them stay disabled. For
            // example, status 40 enables register and all five charge items, while stop-wait and
            // revert stay disabled.
            ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#mnu_repair_order_stop_wait,#mnu_register,#mnu_charge,#mnu_charge_some,#mnu_charge_cancel,#mnu_charge_finish,#mnu_charge_reset,#mnu_revert_repair");
            if (tr == null) return;
            switch (tr.GetData("repair_status", 0))
            {
                case 35://已登记
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_repair_order_stop_wait");
                    break;
                case 40://待维修
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_register,#mnu_charge,#mnu_charge_some,#mnu_charge_cancel,#mnu_charge_finish,#mnu_charge_reset");
                    break;
                case 70://待发货
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_revert_repair");
                    break;
                // Status 110 and any unlisted status leave all eight items disabled.
                case 110://待入库
                    break;
                default:
                    break;
            }
        }
        [SelectChanged("#repair_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgFlag(Element e)
        {
            // When the dropdown fires and the chosen option carries unuse, the selector is reset
            // to 0 and nothing else happens. Menu items (li) skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // Works on every selected row, not just the checked one. The count is checked before
            // the confirmation prompt.
            List<int> ids = Q("#repair_order_list").SelectedRowsId();
            int selectCount = ids.Count;
            if (selectCount == 0)
            {
                Alert("请选择要修改的保修单");
                return;
            }
            if (!Confirm("确定要修改标记吗?")) return;
            // The new flag is the value attribute for a menu item, or the dropdown's integer value
            // for the selector.
            int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Call("aftersales.repair.TradeRepair.batchChangeFlag", ids, flagId);
            RefreshSelectedRepairOrder(ids);
        }

        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            Element tr = Q("#repair_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择保修单");
                return;
            }

            // Builds work-order parameters from the checked row: order type 11 and object type 3,
            // the repair id and repair_no as the order, the row's shop and rcv_warehouse_id, and
            // the customer as the object.
            TaskParams dto = new TaskParams();
            dto.orderType = 11;//工单类型：维修
            dto.orderID = tr.RecId();//订单ID
            dto.orderNO = tr.Field("repair_no").StringValue;//订单编号
            dto.shopID = tr.GetData("shop_id", 0);//面单所属店铺ID
            dto.shopName = tr.Field("shop_name").StringValue;//订单所属店铺
            dto.warehouseID = tr.GetData("rcv_warehouse_id", 0);//进货仓库ID
            int customer_id = tr.GetData("customer_id", 0);
            // Loads the customer only to get a nickname. A row without a nickname key gives an
            // empty object name.
            Row customerRow = DB.Row("crm.Customer.get", customer_id);
            dto.objectId = customer_id;//外部对象ID（买家ID，采购单元ID）
            dto.objectName = (customerRow.ContainsKey("nickname") ? (string)customerRow["nickname"] : string.Empty);//nick

            dto.objectType = 3;//工单对象：买家Customer

            // The dialog result is not used any further, and the repair list is not refreshed.
            if (DoModal<NewServiceCaseWindow, TaskParams>(null, dto) != IDOK) return;
        }
        /// <summary>
        /// 绑定选项卡
        /// </summary>
        /// <param name="name">选项卡名</param>
        /// <param name="el">选项卡容器对象</param>
        /// <param name="repairId">保修单ID</param>
        void OnBindTab(string name, Element el, int repairId)
        {
            // name is the tab being bound, and each case binds that tab's grid with the repair id.
            // The parts and note grids are looked up from the whole window rather than inside el.
            // Notes are queried with type 7, the same type OnAddNote saves with.
            switch (name)
            {
                case "repair_order_goods"://设置保修货品选项卡
                    el.Q("#repair_order_goods_list").DbBind("aftersales.repair.TradeRepairQ.getRepairGoods", repairId);
                    // Only the first goods row gets the fault-description tooltip, taken from its
                    // error_remark field.
                    Element tr = Q("#repair_order_goods_list > tr:not(.header)");
                    if (tr != null) tr.SetAttr("title", "保修故障描述：" + tr.Field("error_remark").Value);
                    break;
                case "repair_order_handle"://设置保修处理选项卡
                    el.Q("#repair_order_handle_list").DbBind("aftersales.repair.TradeRepairQ.listRepairHandle", repairId);
                    break;
                case "repair_order_all_parts":
                    Q("#repair_order_all_parts").DbBind("aftersales.repair.TradeRepairQ.listValidHandleDetail", repairId);
                    break;
                case "repair_order_log"://设置保修日志选项卡
                    el.Q("#repair_order_log_list").DbBind("aftersales.repair.TradeRepairQ.listRepairLog", repairId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 7, repairId);
                    break;
            }
        }
        /// <summary>
        /// Shared flow for batch actions. It takes the selected ids, asks for confirmation only
        /// when tip is non-empty, and calls sql with the id list. It expects back a list of failure
        /// rows keyed by id with no and error columns, shown under the title error. The selected
        /// rows are refreshed whether or not some of them failed.
        /// </summary>
        void BatchRepair(string sql, string tip, string error)
        {
            List<int> ids = Q("#repair_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要处理的保修单");
                return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }
            // A null or empty result is treated as full success, and no success message is shown.
            var errorList = (IList)DB.Call(sql, ids);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = error,
                    Key = "id",
                    Head = new CommonUtil.TupleList() { { "no", "保修单" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            RefreshSelectedRepairOrder(ids);
        }
        [Click("#btn_stockin")]
        void OnClickStockin()
        {
            // Checks the stock_in_repair_new right before any row checks, so a user without it
            // never gets a status message.
            if (!ModelUtils.HasRight("stock_in_repair_new", true))//保修入库|优先入库
            {
                Alert("权限不足");
                return;
            }
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择要处理的保修单！");
                return;
            }

            // Stock-in is allowed only from status 30 or 35, and only when the row is not frozen
            // (freeze_reason is 0).
            if (tr.GetData("repair_status", 0) != 30 && tr.GetData("repair_status", 0) != 35)
            {
                Alert("保修单状态不正确！");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            int repairId = tr.RecId();
            StockinOrderParams dto = new StockinOrderParams();
            dto.TransferId = repairId;
            // The row is refreshed only when the stock-in dialog returns IDOK.
            if (this.DoModal<StockInRepairWindow, StockinOrderParams>(null, dto) == IDOK)
                RefreshRepairOrder(repairId);

        }

        [Click("#btn_repair_handle")]
        void OnClickRepairHandle()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择要处理的保修单！");
                return;
            }
            // Handling needs status 40, no freeze and a registered repairer (repairer_id not 0).
            // The checks run in this order, and the first one that fails is the one reported.
            if (tr.GetData("repair_status", 0) != 40)
            {
                Alert("不是待维修状态，不能进行保修处理操作！");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            if (tr.GetData("repairer_id", 0) == 0)
            {
                Alert("您选择的保修单没有登记，请先登记后再处理保修！");
                return;
            }
            int repairId = tr.RecId();
            if (repairId == 0)
            {
                Alert("保修单数据异常!");
                return;
            }


            Dictionary<string, Object> dto = new Dictionary<string, object>()
            {
                { "repairId",repairId }

            };


            // After a confirmed handle, unbinds the bottom tabs so they are bound again with fresh
            // handle data on the next selection, then refreshes the row.
            if (this.DoModal<RepairHandleWindow, Dictionary<string, object>>(null, dto) == IDOK)
            {
                this.UnbindTab("#bottom_tabs");
                RefreshRepairOrder(repairId);
            }
        }

        [Click("#btn_register")]
        [Command("#mnu_register")]
        void OnClickRegister()
        {
            // Registering goes through BatchRepair, so all selected rows are sent and failures are
            // listed per order.
            BatchRepair("wms.stockrepair.StockRepair.register", "确定登记保修单吗？", "保修单登记错误列表");
        }

        [Command("#mnu_charge")]
        void OnClickChargeAll()
        {

            // The confirmation comes before the selection check here, unlike OnClickChargeFinish.
            if (!Confirm("确定对全部配件收费吗？")) return;
            List<int> ids = Q("#repair_order_list").SelectedRowsId();
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择要处理的保修单！");
                return;
            }
            // At most 50 orders per charge call. For example, 51 selected rows stop here and no
            // server call is made.
            if (ids.Count > 50)
            {
                Alert("一次操作的保修单不能超过50个！");
                return;
            }
            // Each order becomes one map holding only repair_id, which asks to charge all its
            // parts. The charge-some path adds a charge_goods_list to the map.
            List<Dictionary<string, Object>> dtos = new List<Dictionary<string, Object>>();

            foreach (int repairId in ids)
            {
                Dictionary<string, Object> param = new Dictionary<string, object>();
                param.Add("repair_id", repairId);
                dtos.Add(param);
            }
            this.CallCharge(dtos);
            RefreshSelectedRepairOrder(ids);
        }

        /// <summary>
        /// Sends every charge request in one server call. Failures open the error list; otherwise a
        /// single success alert is shown. Callers refresh the rows themselves afterwards.
        /// </summary>
        private void CallCharge(List<Dictionary<string, Object>> dtos)
        {
            var errorList = (IList)DB.Call("wms.stockrepair.StockRepair.createCharge", dtos);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "保修单收费错误列表",
                    Key = "id",
                    Head = new CommonUtil.TupleList() { { "no", "保修单" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            else
            {
                Alert("保修单创建收费成功");
            }
        }

        [Command("#mnu_charge_some")]
        void OnCommandChargeSome()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择保修单");
                return;
            }

            // Partial charging needs the checked row to be in status 40, not frozen, and to have a
            // non-zero rec id.
            if (tr.GetData("repair_status", 0) != 40)
            {
                Alert("不是待维修状态，不能添加收费！");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            int repairId = tr.RecId();
            if (repairId == 0)
            {
                Alert("保修单数据异常!");
                return;
            }
            // The accessory dialog fills dto.rst with the chosen parts, which are sent as
            // charge_goods_list for this one order.
            RepairSelectAcesParams dto = new RepairSelectAcesParams { repairId = repairId };
            if (this.DoModal<RepairSelectAccessoriesWindow, RepairSelectAcesParams>(null, dto) == IDOK)
            {
                // A second confirmation comes after the part selection. Declining it discards the
                // choice without charging.
                if (!this.Confirm("确定对选择的配件收费吗？"))
                {
                    return;
                }
                Dictionary<string, Object> param = new Dictionary<string, object>();
                param.Add("repair_id", repairId);
                param.Add("charge_goods_list", dto.rst);
                List<Dictionary<string, Object>> dtos = new List<Dictionary<string, Object>>();
                dtos.Add(param);
                this.CallCharge(dtos);
                RefreshRepairOrder(repairId);
            }
        }
        [Command("#mnu_charge_cancel")]
        void OnClickChargeCancel()
        {
            // Same 50-order limit and error-list handling as charging. The selected rows are
            // refreshed after both success and failure.
            if (!Confirm("确定取消收费吗？")) return;
            List<int> ids = Q("#repair_order_list").SelectedRowsId();
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择要取消收费的保修单！");
                return;
            }
            if (ids.Count > 50)
            {
                Alert("一次取消收费的保修单不能超过50个！");
                return;
            }
            var errorList = (IList)DB.Call("wms.stockrepair.StockRepair.cancelCharge", ids);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "取消收费错误列表",
                    Key = "id",
                    Head = new CommonUtil.TupleList() { { "no", "保修单" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            else
            {
                Alert("取消收费成功");
            }
            RefreshSelectedRepairOrder(ids);
        }
        [Command("#mnu_charge_finish")]
        void OnClickChargeFinish()
        {
            List<int> ids = Q("#repair_order_list").SelectedRowsId();
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择保修单！");
                return;
            }
            // Here the selection is checked before the confirmation, and the 50-order limit is
            // checked after it.
            if (!Confirm("确定已收费吗？")) return;
            if (ids.Count > 50)
            {
                Alert("一次操作的保修单不能超过50个！");
                return;
            }
            var errorList = (IList)DB.Call("wms.stockrepair.StockRepair.finishCharge", ids);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "操作已收费错误列表",
                    Key = "id",
                    Head = new CommonUtil.TupleList() { { "no", "保修单" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            else
            {
                Alert("已收费成功");
            }
            RefreshSelectedRepairOrder(ids);
        }
        [Command("#mnu_charge_reset")]
        void OnClickChargeReset()
        {
            // Reset follows the same confirm, select, limit, call and refresh order as cancel.
            if (!Confirm("确定重置收费吗？")) return;
            List<int> ids = Q("#repair_order_list").SelectedRowsId();
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择要重置收费的保修单！");
                return;
            }
            if (ids.Count > 50)
            {
                Alert("一次重置收费的保修单不能超过50个！");
                return;
            }
            var errorList = (IList)DB.Call("wms.stockrepair.StockRepair.resetCharge", ids);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "重置收费错误列表",
                    Key = "id",
                    Head = new CommonUtil.TupleList() { { "no", "保修单" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            else
            {
                Alert("重置收费成功");
            }
            RefreshSelectedRepairOrder(ids);
        }
        [Click("#btn_finish")]
        [Command("#mnu_finish")]
        void OnClickFinish()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择要完成保修的保修单！");
                return;
            }
            // Finishing needs status 40 and no freeze. The conclusion is chosen from the
            // REPAIR_COMPLETE reasons, and its ReasonID is passed to the server.
            if (tr.GetData("repair_status", 0) != 40)
            {
                Alert("不是待维修状态不能做完成保修操作！");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            ReasonSelectParams dto = new ReasonSelectParams
            {
                Title = "保修结束语",
                Type = OPER_REASON_TYPE.REPAIR_COMPLETE,
            };
            if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, dto) != IDOK)
            {
                return;
            }
            int repairId = tr.RecId();
            DB.Call("wms.stockrepair.StockRepair.finish", repairId, dto.ReasonID);
            // This success alert is shown whenever the call returns, because the result of the
            // call is not checked.
            Alert("保修完成，保修货品已生成订单!");
            RefreshRepairOrder(repairId);
        }

        [Click("#btn_end")]
        void OnClickEnd()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择要终止保修的保修单！");
                return;
            }
            // Ending uses the same status, freeze and reason checks as finishing, but asks for
            // confirmation before the reason dialog and runs DB.Exec instead of DB.Call.
            if (tr.GetData("repair_status", 0) != 40)
            {
                Alert("不是待维修状态不能做保修终止操作");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            if (!Confirm("此操作为不发货完成操作，终止后将不可进行其他操作。确定要终止保修吗?")) return;
            int repairId = tr.RecId();
            ReasonSelectParams dto = new ReasonSelectParams
            {
                Title = "保修结束语",
                Type = OPER_REASON_TYPE.REPAIR_COMPLETE,
            };
            if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, dto) != IDOK)
            {
                return;
            }
            DB.Exec("wms.stockrepair.StockRepair.end", repairId, dto.ReasonID);
            Alert("保修已终止!");
            RefreshRepairOrder(repairId);
        }
        [Click("#btn_print")]
        void OnClickPrint()
        {
            // Printing needs a selected row that is not frozen and has status 70. The freeze check
            // comes first, so a frozen row gets the freeze message whatever its status.
            Element tr = Q("#repair_order_list").SelectedRow();
            if (null == tr)
            {
                Alert("请选择要打印的保修单");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("保修单状态不对或被冻结");
                return;
            }
            if (tr.GetData("repair_status", 0) != 70)
            {
                Alert("保修单状态不是待发货");
                return;
            }
            // The row's out_trade_no is passed as trade_no, and the main window reopens the sales
            // print window with it.
            Dictionary<string, Object> dto = new Dictionary<string, object>{
                { "trade_no",tr.Field("out_trade_no").GetValue().ToString()}
            };
            Window.FromName("MainWindow").Xcall("ReOpen", "StockSalesPrintWindow", dto);
        }
        [Click("#btn_stop_wait")]
        [Command("#mnu_repair_order_stop_wait")]
        void OnClickStopWait()
        {
            // Stop-wait goes through BatchRepair; the context menu enables it only for status 35.
            BatchRepair("wms.stockrepair.StockRepair.stopWait", "确定终止等待保修单吗？", "保修单终止等待错误列表");
        }
        [Command("#mnu_relevance_trade_detail")]
        void OnShowTradeDetail()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr != null)
            {
                // A trade_id of 0 means no linked order, so an alert is shown instead of the
                // detail window. With no checked row, nothing happens.
                if (tr.GetData("trade_id", 0) != 0)
                    this.DoModal<TradeInfoWindow, int>(null, tr.GetData("trade_id", 0));
                else
                    Alert("没有关联的订单！");
            }
        }
        [Click("#btn_revert_repair")]
        [Command("#mnu_revert_repair")]
        void OnClickRevertStockin()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择要驳回入库的保修单");
                return;
            }
            // Reverting needs status 70 and no freeze. A reason id of 0 is rejected even when the
            // reason dialog returned IDOK.
            if (tr.GetData("repair_status", 0) != 70)
            {
                Alert("保修单状态不正确");
                return;
            }
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败，单据已冻结");
                return;
            }
            int repairId = tr.RecId();
            ReasonSelectParams dto = new ReasonSelectParams { Title = "驳回原因", Type = OPER_REASON_TYPE.REPAIR_REVERT };
            if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, dto) != IDOK)
            {
                return;
            }
            if (dto.ReasonID == 0)
            {
                Alert("请选择驳回原因");
                return;
            }
            DB.Call("wms.stockrepair.StockRepair.revertRepair", repairId, dto.ReasonID);
            RefreshRepairOrder(tr.RecId());
            Alert("驳回成功");
        }
        [Command("#mnu_revert_handle")]
        void OnRevertHandle()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            // Works on the checked handle row in the handle tab. It returns silently when no
            // repair row or no handle row is checked.
            if (tr == null) return;
            if (tr.GetData("freeze_reason", 0) != 0)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            Element handleTr = Q("#repair_order_handle_list > tr:checked:not(.header)");
            if (handleTr == null) return;

            // A handle row with status 5 is reported as already cancelled and is not sent.
            if (handleTr != null && handleTr.GetData("status", 0) == 5)
            {
                Alert("保修处理已取消");
                return;
            }
            DB.Call("wms.stockrepair.StockRepair.revertHandle", handleTr.RecId());
            Alert("驳回成功");
        }
        [ClickTR("#repair_order_handle_list > tr")]
        void OnClickRepairHandleTr()
        {
            // Shows the parts of the checked handle record in the parts grid.
            Element tr = Q("#repair_order_handle_list > tr:checked:not(.header)");
            if (tr != null)
            {
                Q("#repair_order_parts").DbBind("aftersales.repair.TradeRepairQ.listHandleDetail", tr.RecId());
            }
        }
        [DblClickTR("#repair_order_list")]
        [Command("#mnu_repair_order_edit")]
        void OnDoubleClickList(Element e)
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择要修改的保修单");
                return;
            }
            // Blocks only rows that are both frozen and in status 20. Frozen rows in any other
            // status pass this check.
            if (tr.GetData("freeze_reason", 0) != 0 && tr.GetData("repair_status", 0) == 20)
            {
                Alert("操作失败：单据已冻结！");
                return;
            }
            int repairId = tr.RecId();
            int repairStatus = tr.GetData("repair_status", 0);
            // Only status 20 is passed through; every other status becomes 0. For example, 20
            // stays 20 and 40 becomes 0.
            repairStatus = repairStatus == 20 ? repairStatus : 0;

            Dictionary<string, Object> dto = new Dictionary<string, object>{
                {"repairId",repairId},
                {"repairStatus",repairStatus},
                {"freezeReason",tr.GetData("freeze_reason",0)},
                {"win",this}
            };
     
        }
        [Command("#mnu_repair_order_handle_detail")]
        void OnShowRepairOrderHandleDetail()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr != null)
            {
                // Opens the handle window with status 1 added to the parameters, which
                // OnClickRepairHandle does not add. The list is not refreshed afterwards.
                Dictionary<string, Object> dto = new Dictionary<string, object>();
                dto["repairId"] = tr.RecId();
                dto["status"] = 1;
                this.DoModal<RepairHandleWindow, Dictionary<string, object>>(null, dto);
            }
        }
        [Command("#mnu_out_trade_detail")]
        void OnShowOutTradeDetail()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null) return;
            // An out_trade_id of 0 means there is no shipping order to show.
            int outTradeId = tr.GetData("out_trade_id", 0);
            if (outTradeId == 0)
            {
                Alert("不存在发货订单");
                return;
            }
            if (tr != null)
            {
                this.DoModal<TradeInfoWindow, int>(null, outTradeId);
            }
        }
        [Click("#btn_add_note")]
        void OnAddNote()
        {
            Element tr = Q("#repair_order_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择保修单");
                return;
            }
            int repairId = tr.RecId();
            // Saves the note with type 7 and the repair id as the owning order.
            NoteEditParams dto = new NoteEditParams()
            {
                Type = 7,
                OrderId = repairId,
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, dto) == IDOK)
            {
                // Writes the new count back into the row data, so later row clicks show it without
                // reloading the list. Then refreshes the note grid.
                Q("#repair_order_list > tr[rec_id=" + repairId + "]").SetData("note_count", dto.NoteCount);
                Q("#note_count").SetValue(dto.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择便签");
                return;
            }
            // Edits the checked note using its rec id and current message text. Only the note grid
            // is refreshed; the row's note_count is not changed.
            NoteEditParams dto = new NoteEditParams
            {
                NoteRecId = tr.RecId(),
                Message = tr.Field("message").Text,
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, dto) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_export")]
        void OnExport()
        {
            // Opens the export dialog without parameters, so it does not receive the current
            // filter or selection.
            this.DoModal<RepairExportWindow, object>();
        }
    }
}
