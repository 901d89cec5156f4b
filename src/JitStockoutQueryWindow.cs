/*
 * Lists JIT stock-out orders by plugging JIT routines into the StockOutQueryEditableWindow base:
 * the list query, the single-row and selected-row refresh, and the per-tab detail binding are
 * overridden here. Submit and check run as batches over the selected orders through the
 * BatchProcess helpers, and check failures are shown in an ErrorListWindow. Given the
 * btn_free_allocated button, StockoutErrorHandle reruns the check with force on for the orders
 * picked in that error list. The context menu enables each action only for the order states listed
 * in OnInitPopupMenu, and a double-click opens the order in StockOutJitWindow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "JIT出库单管理", Width = 700, Height = 350, View = "stock/stock_out/jit_stockout_query.html", Style = Style.WS_OVERLAPPED)]
    class JitStockOutQueryWindow : StockOutQueryEditableWindow
    {
        protected override void OnLoad()
        {
            // Registers the routine for each detail list, matching the ones used by the tab binds
            // below.
            this.BindAttach(new Dictionary<string, string>()
            {
                {"#stockout_order_detail_list","wms.stockout.JitOrder.getOrderDetailAdapter"},
                {"#stockout_order_log_list","wms.StockLog.getInOutLog"},
                {"#note_list","setting.CommonNote.queryByOrder"}
            });
            // srcOrderType is set before base.OnLoad so that it already holds JIT_JIT when the
            // base load runs.
            srcOrderType = (int)STOCK_OUT_ORDER_TYPE.JIT_JIT;
            base.OnLoad();
        }

        /// <summary>
        /// Pages the order list from the JIT stock-out query with the parameters exactly as given.
        /// </summary>
        protected override void BindStockoutQuery(Dictionary<string, object> qps)
        {
            Q("#stockout_order_list").DbPageBind("wms.stockout.JitOrder.queryJitStockoutOrder", qps);
        }

        [Command("#mnu_stockout_submit")]
        void OnStockoutSubmit()
        {
            // BatchProcess gets the submit call, the confirmation text and the failure list title.
            // The whole list is refreshed afterwards.
            BatchProcess((stockoutIds) =>
            {
                return BatchSubmit(stockoutIds);
            }, "确定提交出库单吗?", "提交失败原因");
            Q("#stockout_order_list").DbRefresh();
        }

        protected IList BatchSubmit(List<int> stockoutIds)
        {
            return DB.Call("wms.stockout.JitOrder.batchSubmit", stockoutIds) as IList;
        }

        [Command("#mnu_stockout_check")]
        [Click("#btn_check")]
        void OnClickCheck()
        {
            // BatchProcessImpl<bool> gets the check call, the confirmation text, true, the list
            // selector and a handler. The handler shows failures keyed by order_id, with order
            // number, merchant code and reason columns.
            BatchProcessImpl<bool>((stockoutIds, isForce) =>
            {
                return BatchCheck(stockoutIds, false);
            }, "确定审核出库单吗?", true, "#stockout_order_list", (errorList, ids) =>
            {
                errorWin = ErrorListWindow.Show(this,
                                new ErrorListParams()
                                {
                                    Title = "审核失败原因",
                                    Key = "order_id",
                                    Head = new TupleList(){{"order_no","出库单编号"},{"order_name","商家编码"},{"error","错误原因"}},
                                    Rows = errorList
                                }
                            );
            });
        }
        
        protected IList BatchCheck(List<int> stockoutIds, bool isForce)
        {
            return DB.Call("wms.stockout.JitOrder.batchCheck", stockoutIds, isForce) as IList;
        }

        /// <summary>
        /// Handles a button in an error list window. For btn_free_allocated it takes the ids
        /// selected in that window (self) and stops if there are none. It then hides the list and
        /// reruns BatchCheck with force true, showing any remaining failures in a new list. Other
        /// button ids do nothing.
        /// </summary>
        protected void StockoutErrorHandle(Action cb, Window self, string btnId)
        {
            switch (btnId)
            {
                case "btn_free_allocated":
                    List<int> ids = self.Q("#error_list").SelectedRowsId();
                    if (ids.Count == 0)
                    {
                        self.Alert("选择出库单");
                        return;
                    }
                    HideErrorList();
                    var errorList = BatchCheck(ids, true);
                    if (errorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this,
                                    new ErrorListParams()
                                    {
                                        Title = "审核失败原因",
                                        Key = "order_id",
                                        Head = new TupleList(){{"order_no","订单编号"},{"error","错误原因"}},
                                        Rows = errorList
                                    }
                                );
                    }
                    break;
                default:
                    break;
            }
        }

        protected override void RefreshSelectedStockout(string stockoutListSelector, List<int> ids)
        {
            // Rebinds the given rows by stockout_id through the JIT batch query, with the JIT list
            // query as the second routine.
            this.RebindSelected("#stockout_order_list", "wms.stockout.JitOrder.batchQuery", "stockout_id", ids, "wms.stockout.JitOrder.queryJitStockoutOrder",true);
        }

        protected override void RefreshStockout(int stockoutId)
        {
            // Reads one order and binds it into the list row whose rec_id equals stockoutId.
            Row data = DB.Row("wms.stockout.JitOrder.getJitStockOutOrderInfo", stockoutId);
            Element item = Q(string.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId));
            item.Bind(data, "stockout_id", "wms.stockout.PurchaseReturn.query");
        }

        /// <summary>
        /// Detail, position, log and note tabs bind by stockoutId, the return order tab binds by
        /// srcOrderId, and stockout_pack_order binds nothing.
        /// </summary>
        protected override void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId)
        {
            switch (name)
            {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.JitOrder.getOrderDetailAdapter", stockoutId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Base.orderDetailExecuteAdapter", stockoutId);
                    break;
                case "purchase_return_order_info":
                    el.Bind("purchase.PurchaseReturn.getInfo", srcOrderId);
                    break;
                case "stockout_pack_order":
                    break;
                case "stockout_order_log":
                    el.Q("#stockout_order_log_list").DbBind("wms.StockLog.getInOutLog", (int)STOCK_ORDER_TYPE.STOCK_OUT, stockoutId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)NOTE_ORDER_TYPE.STOCK_OUT, stockoutId);
                    break;
                default:
                    break;
            }
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Menu states follow the checked order's status; with no order checked they stay as
            // they were. For example: CONFIRMED enables submit and cancel, PROCESSED enables check
            // and edit, and GENERATING_ORDER or PROCESSING enables push and edit. PART_PQC enables
            // only cancel, and PART_FINISH_NOT_DEAL enables only termination.
            Element stockout = Q("#stockout_order_list>tr:checked");
            if (stockout != null)
            {
                int status = Q("#stockout_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(status != (int)STOCKOUT_ORDER_STATE.CONFIRMED, ElementState.STATE_DISABLED), "#mnu_stockout_submit");
                e.ForEach(o => o.ChangeState(status != (int)STOCKOUT_ORDER_STATE.CONFIRMED && status != (int)STOCKOUT_ORDER_STATE.PART_PQC, ElementState.STATE_DISABLED), "#mnu_stockout_cancel");
                e.ForEach(o => o.ChangeState(status != (int)STOCKOUT_ORDER_STATE.PROCESSED, ElementState.STATE_DISABLED), "#mnu_stockout_check");
                e.ForEach(o => o.ChangeState(status != (int)STOCKOUT_ORDER_STATE.GENERATING_ORDER && status != (int)STOCKOUT_ORDER_STATE.PROCESSING, ElementState.STATE_DISABLED), "#mnu_stockout_push");
                e.ForEach(o => o.ChangeState(status != (int)STOCKOUT_ORDER_STATE.PROCESSED && status != (int)STOCKOUT_ORDER_STATE.PROCESSING && status != (int)STOCKOUT_ORDER_STATE.GENERATING_ORDER, ElementState.STATE_DISABLED), "#mnu_stockout_edit");
                e.ForEach(o => o.ChangeState(status != (int)STOCKOUT_ORDER_STATE.PART_FINISH_NOT_DEAL, ElementState.STATE_DISABLED), "#mnu_stockout_termination");
            }

        }

        [DblClickTR("#stockout_order_list")]
        void OnDoubleClickList()
        {
            var elem = Q("#stockout_order_list>tr:checked");
            var recId = elem.RecId();
            // The checked row's id opens StockOutJitWindow, and only an IDOK result re-reads that
            // one row.
            var param = new StockoutOrderParams() { StockoutOrderId = recId };
            if (DoModal<StockOutJitWindow, StockoutOrderParams>(null, param) == IDOK)
            {
                RefreshStockout(recId);
            }
        }
    }
}
