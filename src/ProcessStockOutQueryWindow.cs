/*
 * Manages production stock-out orders in a list window built on StockOutQueryEditableWindow. It
 * points the window's query, refresh and tab bindings at wms.stockout.Process and related database
 * procedures. OnLoad loads custom spec property headers and sets the source order type before base
 * loading, then registers attachment bindings after it. Batch submit and check go through the base
 * BatchProcess helpers, and failures are listed in an ErrorListWindow held in errorWin.
 * StockoutErrorHandle can re-run the check with force. Printing hands the selected ids and a data
 * getter to PrintHelper.Print and records a print log only when that call returns true.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/process_stockout_query.html", Style = Style.WS_MINIMIZEBOX, Title = "生产出库单管理", Width = 700, Height = 350)]
    class ProcessStockOutQueryWindow : StockOutQueryEditableWindow
    {
        /// <summary>
        /// Headers from LoadCustomPropName, passed along when the material detail tab is bound.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;

        protected override void OnLoad()
        {
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP,
                "prop", string.Empty, string.Empty, true);
            // Assigned before base.OnLoad so the value is already in place when base loading runs.
            this.srcOrderType = 2;
            base.OnLoad();
            // Each list selector is paired with the procedure that fills it; OnBindTabImpl binds
            // the same pairs.
            this.BindAttach(new Dictionary<string, string>
                {
                    { "#stockout_order_detail_list", "wms.stockout.Base.getOrderDetailAdapter" },
                    { "#goods_process_detail_list", "process.Process.getMaterialDetail" },
                    { "#stockout_order_detail_position_list", "wms.stockout.Base.orderDetailExecuteAdapter" },
                    { "#stockout_order_log_list", "wms.StockLog.getInOutLog" },
                    { "#note_list", "setting.CommonNote.queryByOrder" }
                });
        }

        protected override void OnUnload()
        {
            // Closes a still-open error list along with this window.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }


        protected override void BindStockoutQuery(Dictionary<string, object> qps)
        {
            Q("#stockout_order_list").DbPageBind("wms.stockout.Process.query", qps);
        }

        protected override void RefreshSelectedStockout(string stockoutListSelector, List<int> ids)
        {
            // Refreshes only the given ids through refreshSelect, keyed by stockout_id, with the
            // main query name passed alongside.
            this.RebindSelected(stockoutListSelector, "wms.stockout.Process.refreshSelect", "stockout_id", ids, "wms.stockout.Process.query", true);
        }

        protected override void RefreshStockout(int stockoutId)
        {
            // Re-reads one row and rebinds the matching tr by rec_id instead of reloading the
            // whole page.
            Row stockout = DB.Row("wms.stockout.Process.refreshOne", stockoutId);
            Element tr = Q(string.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId));
            tr.Bind(stockout, "stockout_id", "wms.stockout.Process.query");
        }

        protected override void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId)
        {

            // Tabs bind by stockoutId except the material tab, which uses srcOrderId; a tab name
            // not listed binds nothing.
            switch (name)
            {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.Base.getOrderDetailAdapter", stockoutId);
                    break;
                case "goods_process_detail":
                    el.Q("#goods_process_detail_list").DbBind2("process.Process.getMaterialDetail", specCustHeaders, srcOrderId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Base.orderDetailExecuteAdapter", stockoutId);
                    break;
                case "stockout_order_log":
                    // 31 is the same literal this window passes for notes and for the print log.
                    el.Q("#stockout_order_log_list").DbBind("wms.StockLog.getInOutLog", 31, stockoutId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 31, stockoutId);
                    break;
            }
        }

        [DblClickTR("#stockout_order_list")]
        private void OnDoubleClickList()
        {
            Element tr = Q("#stockout_order_list>tr:checked");
            int stockoutId = tr.RecId();
            var param = new StockoutOrderParams
            {
                StockoutOrderId = stockoutId
            };
            // Only an IDOK result from the edit window refreshes the row and its detail list.
            if (DoModal<StockOutProcessWindow, StockoutOrderParams>(null, param) == Window.IDOK)
            {
                RefreshStockout(stockoutId);
                Q("#stockout_order_detail_list").DbRefresh();
            }
        }

        [Command("#mnu_stockout_submit")]
        private void OnStockoutSubmit()
        {
            BatchProcess(delegate(List<int> stockoutIds)
            {
                return BatchSubmit(stockoutIds);
            }, "确提交出库单吗?", "提交失败原因");
        }

        protected IList BatchSubmit(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.Process.batchSubmit", stockoutIds);
        }

        protected IList BatchCheck(List<int> stockoutIds, bool isForce)
        {
            // isForce is passed through to batchCheck; OnClickCheck passes false and the
            // btn_free_allocated path passes true.
            return (IList)DB.Call("wms.stockout.Process.batchCheck", stockoutIds, isForce);
        }

        [Click("#btn_check")]
        [Command("#mnu_stockout_check")]
        private void OnClickCheck()
        {
            BatchProcessImpl<bool>(delegate(List<int> stockoutIds, bool isForce)
            {
                // The delegate ignores its isForce argument and always checks without force.
                return BatchCheck(stockoutIds, false);
            }, string.Empty, true, "#stockout_order_list", delegate(IList errorList, List<int> ids)
            {
                // Failures open an ErrorListWindow keyed by order_id, kept in errorWin so later
                // steps and OnUnload can close it.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "审核失败原因",
                    Key = "order_id",
                    Head = new TupleList()
                    {{"order_no", "出库单编号"}, {"error", "错误原因"}},
                    Rows = errorList
                });
            });
        }

        protected void StockoutErrorHandle(Action cb, Window self, string btnId)
        {
            // Only btn_free_allocated is handled; any other button id does nothing.
            switch (btnId)
            {
                case "btn_free_allocated":
                    // Ids come from the rows checked in the error list window, not from the main
                    // list.
                    var stockoutIds = self.Q("#error_list").SelectedRowsId(true);
                    if (stockoutIds.Count == 0)
                    {
                        self.Alert("选择出库单");
                        return;
                    }
                    // The old error list is hidden before rechecking, so a new one can take its
                    // place if the forced check still fails.
                    HideErrorList();
                    IList errorList = BatchCheck(stockoutIds, true);
                    if (errorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "审核失败原因",
                            Key = "order_id",
                            Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                            Rows = errorList
                        });
                    }
                    break;
            }

        }

        [UpdatePopupUI("#stock_ctx_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#stockout_order_list>tr:checked");
            if (tr != null)
            {
                // Menu states follow the checked row's status. Submit is enabled only at 48,
                // cancel at 48 or 77, check at 50, and edit at 50, 52 or 53. With no checked row,
                // the states are left as they were.
                int status = Q("#stockout_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(status != 48, ElementState.STATE_DISABLED, true), "#mnu_stockout_submit");
                e.ForEach(o => o.ChangeState(status != 48 && status != 77, ElementState.STATE_DISABLED, true), "#mnu_stockout_cancel");
                e.Q("#mnu_stockout_check").ChangeState(status != 50, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_stockout_edit").ChangeState(status != 50 && status != 52 && status != 53, ElementState.STATE_DISABLED, true);
            }
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            List<int> orderIds = Q("#stockout_order_list").SelectedRowsId(false);
            if (orderIds.Count == 0)
            {
                this.Alert("请选择要打印的生产出库单");
                return;
            }
            // Read once here; the getter closure reuses this value for every call, preview and
            // print alike.
            int sortType = Q("#print_otherout_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> printDataGetter = (PrintTemplate template, List<int> ids, object ext) =>
            {
                // The field mask depends on the chosen template, so it is computed inside the
                // getter on each call.
                int mask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                return (IList)DB.Call("wms.stockout.Process.getPrintData", ids, sortType, mask);
            };
            bool bSlient = true;
            // The plain print button may print straight from saved settings; the more button
            // always opens the settings dialog.
            if (btn.Test("#btn_print_more"))
            {
                bSlient = false;
            }

            if (PrintHelper.Print(this, "生产出库单", "stockout", orderIds, printDataGetter, bSlient, null, 1, true))
            {
                // Logged only when PrintHelper.Print returns true, so a cancelled dialog leaves no
                // log.
                DB.Call("wms.StockLog.addPrintLog", orderIds, "打印生产出库单", 31);
            }
        }
    }
}
