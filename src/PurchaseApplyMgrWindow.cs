/*
 * Manages purchase applications: a search binds the list, picking a row loads the bottom tabs for
 * that application, and menu, button and double-click handlers act on the checked or selected
 * rows. Single-row actions open modal windows and refresh when they return IDOK. Bulk status
 * changes go through BatchProcess, which confirms, calls the server with the selected ids,
 * refreshes and shows any per-row errors. The errorWin field keeps the latest error window so
 * OnUnload can close it. The popup menu is rebuilt from the checked row's status each time it
 * opens.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using EH = LorreZo.Control.ElementExtension;

namespace LorreZo.Control
{
    [Window(
        View = "purchase/purchase_apply/purchase_apply_mgr.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Title = "采购申请单管理",
        Width = 900,
        Height = 600)]
    class PurchaseApplyMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Replaced each time BatchProcess or OnClickAddRemark shows errors, so only the latest
        /// error window is tracked; it stays null until the first one.
        /// </summary>
        ErrorListWindow errorWin;
        public PurchaseApplyMgrWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // A missing setting counts as false, and then body gets show_mode set to un_confirm.
            bool purchase_apply_num_confrim = DB.Cfg.Get("purchase_apply_num_confrim", false);
            if (!purchase_apply_num_confrim)
            {
                Q("body").SetAttr("show_mode", "un_confirm");
            }

            Q("#purchase_apply_detail_list").Xcall("attach", "purchase.PurchaseApply.getDetail");
            Q("#purchase_apply_log_list").Xcall("attach", "purchase.PurchaseApply.getLog");
            // The list is loaded once on open with the toolbar's current filters.
            OnClickSearch();

        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            // The export dialog's result is ignored and nothing is refreshed afterwards.
            DoModal<ExportPurchaseApplyDetailWindow, int>();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Filters come from the [qp] elements inside .flat_bar and are passed with the query
            // name to DbPageBind.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#purchase_apply_list").DbPageBind("purchase.PurchaseApply.query", queryParam);
        }

        [ClickTR("#purchase_apply_list")]
        void OnSelectedOrder()
        {
            // No checked row leaves the tabs as they are, without an alert, since this also runs
            // on every tab switch.
            Element ele = Q("#purchase_apply_list > tr:checked");
            if (ele == null)
            {
                return;
            }
            int purchase_id = ele.RecId();
            int warehouseID = ele.GetData("warehouse_id", 0);
            // The application id and its warehouse id are passed on to OnBindTab as its last two
            // parameters.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int>(OnBindTab), purchase_id, warehouseID);
        }

        [Command("#mnu_purchase_apply_edit,#mnu_purchase_apply_confirm")]
        [DblClickTR("#purchase_apply_list")]
        [Click("#btn_confirm,#btn_edit")]
        void OnDClickApplyList()
        {
            // Edit, confirm and a double-click all open the same PurchaseApplyWindow for the
            // checked row; the list and detail refresh only if it returns IDOK.
            Element ele = Q("#purchase_apply_list > tr:checked");
            if (ele == null)
            {
                Alert("请选中申请单!");
                return;
            }

            int purchaseApplyID = ele.RecId();
            PurchaseApplyParams purchaseApplyParam = new PurchaseApplyParams
            {
                ApplyId = purchaseApplyID
            };
            if (DoModal<PurchaseApplyWindow, PurchaseApplyParams>(null, purchaseApplyParam) == IDOK)
            {
                RefreshSelectedOrders();
            }
        }

        /// <summary>
        /// 驳回
        /// </summary>
        [Click("#btn_back")]
        [Command("#mnu_purchase_apply_back")]
        void OnClickBackStatus()
        {
            BatchProcess("purchase.PurchaseApply.reCheck", "确定驳回选中的申请单？", "申请单驳回失败原因：");
        }

        /// <summary>
        /// 提交
        /// </summary>
        [Click("#btn_submit")]
        [Command("#mnu_purchase_apply_submit")]
        void OnClickSubmit()
        {
            BatchProcess("purchase.PurchaseApply.submit", "确定提交选中的申请单？", "申请单提交失败原因：");
        }

        /// <summary>
        /// 取消
        /// </summary>
        [Click("#btn_purchase_apply_cancel")]
        [Command("#mnu_purchase_apply_cancel")]
        void OnClickCancel()
        {
            BatchProcess("purchase.PurchaseApply.cancel", "确定取消选中的申请单？", "申请单取消失败原因：");
        }

        [Click("#btn_relation_virtual_warehouse")]
        void OnClickRelationVirtualWarehouse()
        {

                // Selected ids, not just the checked row, are used here. The server call returns
                // the system warehouse id, which is unboxed as int and passed with the ids to the
                // relation dialog.
                List<int> orderIDArr = Q("#purchase_apply_list").SelectedRowsId(false);
                if (orderIDArr.Count == 0)
                {
                    Alert("请选择申请单！");
                    return;
                }
                int sysWarehouseID = (int)DB.Call("purchase.PurchaseApply.relationVirtualWarehouse", orderIDArr);
                virtualWarehouseRelationOrder param = new virtualWarehouseRelationOrder();
                param.sysWarehouseId = sysWarehouseID;
                param.orderIdList = orderIDArr;
                if (DoModal<VirtualWarehouseRelationCommonOrder, virtualWarehouseRelationOrder>(null, param) == IDOK)
                {
                    RefreshSelectedOrders();
                }

        }

        [Command("#mnu_purchase_apply_stop")]
        void OnClickStop()
        {
            // Stop is reachable only from the menu, and OnInitPopupMenu enables it only for status
            // 25.
            BatchProcess("purchase.PurchaseApply.stop", "确定将选中的申请单标记为引用完成？", "申请单停止引用失败原因：");
        }

        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            Element ele = Q("#purchase_apply_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择采购申请单");
                return;
            }
            TaskParams tp = new TaskParams();
            // The fixed orderType 16 and objectType 5 are passed with the row's id, number and
            // warehouse to the new service case window; its result changes nothing here.
            tp.orderType = 16;
            tp.orderID = ele.RecId();
            tp.orderNO = ele.Field("purchase_apply_no").StringValue;
            tp.warehouseID = ele.GetData("warehouse_id", 0);
            tp.objectType = 5;
            if (DoModal<NewServiceCaseWindow, TaskParams>(null, tp) != IDOK)
            {
                return;
            }
        }

        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            List<int> orderIDArr = Q("#purchase_apply_list").SelectedRowsId(false);
            if (orderIDArr.Count == 0)
            {
                Alert("请选择采购申请单");
                return;
            }
            // The entered text is read back from this same TextInput object after the dialog
            // closes.
            TextInput inp = new TextInput
            {
                Title = "请输入追加备注:"
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inp }) != IDOK)
            {
                return;
            }
            string val = inp.Value.Trim();
            // Cancel, or text that is blank after trimming, ends here without a server call.
            if (string.IsNullOrEmpty(val))
            {
                return;
            }
            IList errorList = (IList)DB.Call("purchase.PurchaseApply.addRemark", orderIDArr, val);
            // A null or empty result shows no error window; the lists refresh either way.
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "追加备注错误列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","采购申请编号"},
                        {"error","错误原因" }
                    },
                    Rows = errorList
                });
            }
            RefreshSelectedOrders();
            return;
        }

        /// <summary>
        /// 拆分按主供应商
        /// </summary>
        [Command("#mnu_purchase_apply_split_by_provider")]
        void OnClickSplitByMasterProvider()
        {
            Element ele = Q("#purchase_apply_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择订单");
                return;
            }
            int status = ele.GetData("status", 0);
            // Only statuses 23 (awaiting reference) and 25 (partially referenced), as labeled in
            // OnInitPopupMenu, can be split.
            if (status != 23 && status != 25)
            {
                Alert("采购申请单状态不是待引用或部分引用");
                return;
            }
            ApplySpliteParams param = new ApplySpliteParams();
            param.recId = ele.RecId();
            param.warehouseId = ele.GetData("warehouse_id", 0);
            param.remark = ele.Field("remark").StringValue;
            if (DoModal<PurchaseApplySplitByProviderWindow, ApplySpliteParams>(null, param) == IDOK)
            {
                // Only the list is refreshed after a split, not the detail tab.
                Q("#purchase_apply_list").DbRefresh();
            }
        }

        /// <summary>
        /// 拆分按选择供应商
        /// </summary>
        [Command("#mnu_purchase_apply_split_by_provider_select")]
        void OnClickSplitBySelectProvider()
        {
            Element ele = Q("#purchase_apply_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择订单");
                return;
            }
            int status = ele.GetData("status", 0);
            if (status != 23 && status != 25)
            {
                Alert("采购申请单状态不是待引用或部分引用");
                return;
            }
            ApplySpliteParams param = new ApplySpliteParams();
            param.recId = ele.RecId();
            param.warehouseId = ele.GetData("warehouse_id", 0);
            param.remark = ele.Field("remark").StringValue;
            // This is the only difference from the master-provider split above: isMasterProvider
            // is set to false before the same split window opens.
            param.isMasterProvider = false;
            if (DoModal<PurchaseApplySplitByProviderWindow, ApplySpliteParams>(null, param) == IDOK)
            {
                Q("#purchase_apply_list").DbRefresh();
            }
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Rebinding through OnSelectedOrder binds the newly expanded tab for the checked row.
            OnSelectedOrder();
        }

        void OnBindTab(string name, Element el, int purchaseID, int warehouseID)
        {
            // Tab names not listed here bind nothing. The log list is looked up from the whole
            // window, while the detail and stock lists are found inside the tab element.
            switch (name)
            {
                case "purchase_apply_detail":
                    el.Q("#purchase_apply_detail_list").DbBind("purchase.PurchaseApply.getDetail", purchaseID, false);
                    break;
                case "purchase_apply_log":
                    Q("#purchase_apply_log_list").DbBind("purchase.PurchaseApply.getLog", purchaseID);
                    break;
                case "purchase_apply_stockdetail":
                    el.Q("#purchase_apply_stockdetail_list").DbBind("wms.StockSpec.getSpecStockByPurchaseApply", purchaseID, warehouseID);
                    break;
            }
        }

        [UpdatePopupUI("#purchase_apply_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Without a checked row the menu keeps its previous item states and the user gets an
            // alert.
            Element ele = Q("#purchase_apply_list > tr:checked");
            if (ele == null)
            {
                Alert("请选中要操作的行!");
                return;
            }
            // All six status actions are disabled first, then the status case re-enables the
            // allowed ones; statuses 5 and 30 and any unlisted value leave all six disabled.
            // Example: status 20 re-enables confirm, back and cancel.
            e.ForEach(el => { el.SetState(ElementState.STATE_DISABLED, 0, true); return; },
                   "#mnu_purchase_apply_submit," +
                   "#mnu_purchase_apply_edit," +
                   "#mnu_purchase_apply_back," +
                   "#mnu_purchase_apply_cancel," +
                   "#mnu_purchase_apply_confirm,"+
                   "#mnu_purchase_apply_stop"
                   );
            int status = ele.GetData("status", 0);
            switch (status)
            {
                case 5://草稿
                    break;
                case 10://待审核
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); return; }, "#mnu_purchase_apply_submit,#mnu_purchase_apply_edit,#mnu_purchase_apply_cancel");
                    break;
                case 20://审核通过
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); return; }, "#mnu_purchase_apply_confirm,#mnu_purchase_apply_back,#mnu_purchase_apply_cancel");
                    break;
                case 23: //待引用
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); return; }, "#mnu_purchase_apply_back");
                    break;
                case 25: //部分引用
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); return; }, "#mnu_purchase_apply_stop");
                    break;
                case 30: //引用完成
                    break;
            }
        }

        void RefreshSelectedOrders()
        {
            // Only the list and the detail tab are refreshed; the log and stock tabs keep their
            // data until rebound.
            Q("#purchase_apply_list").DbRefresh();
            Q("#purchase_apply_detail_list").DbRefresh();
        }

        void BatchProcess(string sql, string tip, string error)
        {
            List<int> orderIDArr = Q("#purchase_apply_list").SelectedRowsId(false);
            if (orderIDArr.Count == 0)
            {
                Alert("请选择申请单！");
                return;
            }
            // An empty tip skips the confirmation and runs straight away.
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList errorList = (IList)DB.Call(sql, orderIDArr);
            // Refreshing before the error window opens lets the list show the rows that succeeded
            // while failures are listed by order number.
            RefreshSelectedOrders();
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","采购申请单编号"},
                        {"error","错误原因" }
                    },
                    Rows = errorList
                });
            }
        }

        void HideErrorList()
        {
            if (errorWin != null)
            {
                // Hides the window but keeps the reference, so OnUnload still ends it.
                errorWin.Hide();
            }
        }

    }
}
