using Htmlayout;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

/*调拨入库*/
namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/transfer/transfer_stockin_query.html", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "调拨入库管理", Width = 700, Height = 350)]
    class TransferStockInQueryWindow : StockInQueryEditableWindow
    {
        bool openTransferToStockin;//是否开启开启调拨转入库(true：开启)
        protected override void OnLoad()
        {
            // Read once per window load; changing the setting takes effect only after the window
            // is reopened.
            this.openTransferToStockin = DB.Cfg.Get("open_transfer_to_stockin", false);
            Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.Base.getDetail");
            Q("#transfer_stockin_log_list").Xcall("attach", "wms.StockLog.getInOutLog");//操作记录
            Q("#transfer_order_info_list").Xcall("attach", "wms.stocktransfer.Manage.getDetail");//调拨单信息
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");

            OnClickSearch();

            // The focus change is deferred by 10 ms; the existing comment says the list becomes
            // unselectable without the delay.
            Window.SetTimeout(() =>//不延时列表会变成不可选中状态
            {
                Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS);
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam();
            if (queryParams.ContainsKey("stockin_status")
                && (queryParams["stockin_status"].ToInteger() == -2))
            {
                // A status filter of -2 is widened to the two codes 20 and 30, sent as "20,30", so
                // one choice covers both states.
                queryParams["stockin_status"] = String.Join(",", new[] { 20, 30 });
            }
            Q("#stockin_order_list").DbPageBind("wms.stockin.Transfer.query", queryParams);
            // A new search clears the note badge, because no row is checked yet.
            Q("#note_count").SetValue(string.Empty);
        }

        [ClickTR("#stockin_order_list")]
        void OnClickStockinTransferList()
        {
            // With no checked row the badge is cleared and the bottom tabs are left bound to the
            // previous order.
            var item = Q("#stockin_order_list>tr:checked");
            if (item == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            var transferID = item.AttrInt("data-transfer_id", 0);
            var stockinID = item.AttrInt("data-stockin_id", 0);
            int flagID = item.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flagID);
            var noteCount = item.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            // Only the active tab is bound, with both the stock-in id and the transfer id, so
            // switching tabs must call back in here.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int>(this.OnBindTab), stockinID, transferID);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Rebinding on tab change is what loads the newly shown tab for the current row.
            OnClickStockinTransferList();
        }

        [Command("#mnu_stockin_inspect_check")]
        void OnClickInspectCheck()
        {
            // This calls the same service as approval; only the final flag differs (true here,
            // false in OnClickCheck).
            BatchProcessCheck("wms.stockin.Transfer.check", "确认入库单质检完成嘛?", "调拨入库单确认质检失败列表", true, true, true);
        }

        [Command("#mnu_stockin_split_inspect")]
        void OnStockinSplitInspect()
        {
            BatchProcess("wms.stockin.Transfer.splitInspectOrder", string.Empty, "拆分已质检货品错误列表", false);
            // The list is refreshed in full because splitting can add rows that a refresh of the
            // selected rows alone would not show.
            Q("#stockin_order_list").DbRefresh();
        }


        /// <summary>
        /// 标记无需质检
        /// </summary>
        [Command("#mnu_stockin_not_inspect")]
        void OnStockinNotInspect()
        {
            BatchProcess("wms.stockin.Base.notInspect", string.Empty, "标记无需质检错误列表", true);
        }


        /// <summary>
        /// 撤销质检
        /// </summary>
        [Command("#mnu_stockin_ref_inspect")]
        void OnStockinRefInspect()
        {
            BatchProcess("wms.stockin.Base.refInspect", string.Empty, "撤销质检返回待审核", true);
        }



        /// <summary>
        /// Tab names must match the tab names in the view; an unknown name binds nothing.
        /// </summary>
        void OnBindTab(string name, Element el, int stockinId, int transferId)
        {
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
                    break;
                case "transfer_order_info"://调拨信息
                    el.Q("#transfer_order_info_list").DbBind("wms.stocktransfer.Manage.getDetail", transferId);
                    break;
                case "transfer_stockin_log"://操作记录
                    // 30 is the order type passed to the log service; the same code is used for
                    // print logs and service cases in this window.
                    Q("#transfer_stockin_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
            }
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var rows = Q("#stockin_order_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择要打印的入库单");
                return;
            }

            var sortType = Q("#print_stockin_sort_type").IntegerValue;//打印调拨入库单排序
            Func<PrintTemplate, List<int>, object, IList> getPrintData = (template, orderIds, ext) =>
            {
                var printData = (IList)DB.Call("wms.stockin.Transfer.getPrintData", orderIds, sortType);
                return printData;
            };

            // The plain print button skips review, and the "print more" button shows it.
            bool skipReview = true;

            if (btn.Test("#btn_print_more"))
            {
                skipReview = false;
            }

            // The print log is written only when printing reports success, so cancelled prints
            // leave no log.
            if (PrintHelper.Print(this, "调拨入库单", "transfer_stockin", rows, getPrintData, skipReview, null, 1, true))
            {
                DB.Call("wms.StockLog.addPrintLog", rows, "打印调拨入库单", 30);
            }
        }

        [Click("#btn_submit")]
        [Command("#mnu_stockin_transfer_submit")]
        void OnStockinSubmit()
        {
            BatchProcess("wms.stockin.Transfer.submit", "确定提交入库单嘛?", "调拨入库单提交错误列表", true);
        }

        [Click("#btn_check")]
        [Command("#mnu_stockin_transfer_check")]
        void OnClickCheck()
        {
            BatchProcessCheck("wms.stockin.Transfer.check", "确定审核入库单嘛?", "调拨入库单审核失败列表", true, true, false);
        }

        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            var rows = Q("#stockin_order_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择退换单");
                return;
            }
            var remark = new TextInput() { Title = "请输入追加备注:" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remark }) == IDOK)
            {
                // A blank or whitespace-only remark is dropped without calling the server.
                var val = remark.Value.Trim();
                if (String.IsNullOrEmpty(val))
                {
                    return;
                }

                DB.Exec("wms.stockin.Transfer.addRemark", rows, val);
                RefreshSelectedStockinOrder(rows);
            }
        }

        /// <summary>
        /// 返回编辑
        /// </summary>
        [Click("#btn_edit")]
        [Command("#mnu_stockin_edit")]
        void OnTransferStockinEdit()
        {
            BatchProcess("wms.stockin.Transfer.returnEdit", "确定要返回编辑入库单吗?", "调拨入库单返回编辑错误列表", true);
        }

        /// <summary>
        /// 编辑入库单
        /// </summary>
        [DblClickTR("#stockin_order_list")]
        void OnDoubleClickList()
        {
            var items = Q("#stockin_order_list > tr:checked");
            // With no checked row this reads 0, and the edit window opens for order id 0.
            var orderId = items.GetData("stockin_id", 0);

            var p = new StockinOrderParams
            {
                StockinOrderId = orderId,
            };

            if (this.DoModal<StockInTransferWindow, StockinOrderParams>(null, p) == IDOK)
            {
                var rows = Q("#stockin_order_list").SelectedRowsId();
                RefreshSelectedStockinOrder(rows);
                Q("#stockin_order_detail_list").DbRefresh();
            }
        }


        /// <summary>
        /// 取消
        /// </summary>
        [Click("#btn_cancal")]
        [Command("#mnu_stockin_cancel")]
        void OnTransferStockinCancel()
        {
            // Cancel goes through the other-stock-in batch service, not a transfer-specific one.
            BatchProcess("wms.stockin.Other.batchCancel", "确定要取消入库单嘛?", "调拨入库单取消错误列表", true);
        }

        public override void RefreshSelectedStockinOrder(List<int> rows, bool force = true)
        {
            // Rebinds only the given rows with fresh data, so the current paging and scroll
            // position are kept.
            this.RebindSelected("#stockin_order_list", "wms.stockin.Transfer.batchQuery", "stockin_id", rows, "wms.stockin.Transfer.query", force);
        }


        /// <summary>
        /// 开启调拨转其它入库模式
        /// </summary>
        [Command("#open_other_stock_in")]
        void openOtherStockin()
        {
            // The setting is checked before the selection, so the user hears about the
            // configuration first.
            if (!this.openTransferToStockin)
            {
                Alert("未开启调拨转其它或调整入库配置，请配置");
                return;
            }

            var rows = Q("#stockin_order_list").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择入库单");
                return;
            }
            // Routing to another receipt works on exactly one order, because its transfer and
            // stock-in numbers are copied into the new receipt.
            if (rows.Count > 1)
            {
                Alert("只能选择一个入库单");
                return;
            }
            var warehouse = new SelectWarehouseParams { isOuter = false };
            //选择调入仓库
            if (this.DoModal<SelWarehouseWindow, SelectWarehouseParams>(null, warehouse) != IDOK)
            {
                return;//取消
            }

            //打开入库单维护
            var first = rows.First();
            var data = new StockinOrderParams
            {
                WarehouseId = warehouse.WarehouseId,
                TransferId = first.AttrInt("data-transfer_id", 0),
                TransferNo = first.Field("transfer_no").StringValue,
                StockinNo = first.Field("stockin_no").StringValue,
                TransferToStockinFlag = true
            };
            if (this.DoModal<StockInOtherWindow, StockinOrderParams>(null, data) == IDOK)
            {
                var transferId = first.AttrInt("data-transfer_id", 0);
                // The log is written only after the other-receipt window returns OK; the outer
                // route in openOuterStockin logs before its window opens, whatever the result.
                DB.Call("wms.StockLog.addTransferOuterLog", transferId, "尝试转内仓其它入库");
            }
        }

        /// <summary>
        /// 开启调拨转调整入库模式
        /// </summary>
        [Command("#open_outer_stock_in")]
        void openOuterStockin()
        {
            var rows = Q("#stockin_order_list").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择入库单");
                return;
            }

            if (rows.Count > 1)
            {
                Alert("只能选择一个入库单");
                return;
            }
            // This route has no configuration check, unlike openOtherStockin.
            var transferId = rows.First().AttrInt("data-transfer_id", 0);
            DB.Call("wms.StockLog.addTransferOuterLog", transferId, "尝试转外仓调整入库");

            var p = new StockOuterInParam();
            p.orderId = rows.First().AttrInt("data-stockin_id", 0);
            p.isOpen = true;//是否开启自动审核
            this.DoModal<StockOuterInWindow, StockOuterInParam>(null, p);
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            var recId = Q("#stockin_order_list>tr:checked");
            if (recId != null)
            {
                var status = Q("#stockin_order_list>tr:checked").GetData("stockin_status", 0).ToInteger();//入库单状态

                // The inspection actions are enabled only at status 37, and confirming inspection
                // only at status 40.
                e.ForEach(o => o.ChangeState(status != 37, ElementState.STATE_DISABLED),
                    "#mnu_stockin_split_inspect,#mnu_stockin_not_inspect,#mnu_stockin_inspect"//拆分已质检货品、标记无需质检、质检
                );

                e.Q("#mnu_stockin_inspect_check").ChangeState(
                    status != 40,
                    ElementState.STATE_DISABLED
                );//确认质检完成

                e.Q("#mnu_stockin_ref_inspect").ChangeState(
                    (status != 37)
                    && (status != 40),
                    ElementState.STATE_DISABLED
                );//撤销质检

                // All status-driven items are disabled first, then re-enabled per status below, so
                // any unlisted status leaves them all disabled.
                e.ForEach(o => o.SetState(ElementState.STATE_DISABLED, 0), "#mnu_stockin_transfer_submit,#mnu_stockin_transfer_check,#mnu_stockin_edit,#mnu_stockin_cancel,#mnu_stockin_push,#mnu_stockin_termination");

                switch (status)
                {
                    case 30:
                        e.ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "#mnu_stockin_transfer_check,#mnu_stockin_edit");
                        break;
                    case 32:
                    case 33:
                        e.ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "#mnu_stockin_push,#mnu_stockin_edit");
                        break;
                    case 20:
                        e.ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "#mnu_stockin_cancel,#mnu_stockin_transfer_submit");
                        break;
                }
            }
        }

        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            var item = Q("#stockin_order_list > tr:checked");
            if (item == null)
            {
                Alert("请选择调拨入库单！");
                return;
            }

            var param = new TaskParams();
            param.orderType = 30;
            param.orderID = item.RecId();
            param.orderNO = item.Field("stockin_no").StringValue;
            param.warehouseID = item.GetData("to_warehouse_id", 0);
            param.objectId = item.GetData("logistics_id", 0);
            param.objectName = item.Field("logistics_name").StringValue;
            // objectType 4 goes with the logistics id and name taken from the row.
            param.objectType = 4;
            this.DoModal(className: "NewServiceCaseWindow", initParams: param);
        }
    }

    class TransferStockInSelectParams
    {
        public int StockinId = 0;//入库单ID
        public int TransferId = 0;//调拨单ID
        public string StockinNo = string.Empty;//入库单号
        public string TransferNo = string.Empty;//调拨单号
    }

    /// <summary>
    /// 调拨入库
    /// </summary>
    [Window(View = "stock/stock_in/transfer_stockin_query.html", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "调拨入库管理", Width = 700, Height = 350)]
    class TransferStockInSelectWindow : BaseWindow<TransferStockInSelectParams>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam();
            Q("#stockin_order_list").DbPageBind("wms.stockin.Transfer.query",
                queryParams
            );
        }
    }


    /// <summary>
    /// 选择入库仓库
    /// </summary>
    [Window(Title = "选择入库仓库", View = "stock/stock_outer/stock_outer_select_warehouse.html", Style = Style.WS_SYSMENU, Width = 300, Height = 250)]
    class SelWarehouseWindow : BaseWindow<SelectWarehouseParams>
    {
        protected override void OnLoad()
        {
            Q("#warehouse_list").DbBindSelect("setting.Warehouse.mineInternal");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // A value of 0 is saved when no warehouse is picked; the caller still receives OK.
            args.WarehouseId = Q("#warehouse_list").IntegerValue;
            EndDialog(IDOK);
        }
    }
}
