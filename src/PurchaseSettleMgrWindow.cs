/*
 * Lists purchase settlement orders and runs their lifecycle actions. Loading binds a paged query
 * from the filter bar, hides controls that config turns off, and registers the three bottom-tab
 * lists. Menu and button handlers call finance.settle.Purchase procedures with the selected ids,
 * then refresh the whole list or only the affected rows. Clicking a row binds the detail, invoice
 * and log tabs for it. Invoice rows are edited in place and marked with edit, changed and deleted
 * attributes, and the save handler sends all of those marks in one call.
 * ExportPurchaseSettleWindow is a separate paged detail list with its own search.
 */
using CommonUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购结算单管理列表
    /// </summary>
    [Window(View = "finance/settle/purchase_mgr.html"
        , Title = "采购结算"
        , Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME
        , Width = 540
        , Height = 320)]
    class PurchaseSettleMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the failed-order window that DoBatchExecute opens; OnUnload ends it with IDOK so
        /// it does not stay open after this window. Each failing batch overwrites the field, so
        /// only the latest window is tracked.
        /// </summary>
        ErrorListWindow errorWin;

        /// <summary>
        /// Registers the tab lists, hides controls for features switched off in config, then runs
        /// the first search with the filter bar's initial values.
        /// </summary>
        protected override void OnLoad()
        {
            // Maps each bottom-tab list to its data procedure; OnBindTab binds these same
            // procedure names with the selected settle id.
            this.BindAttach(new Dictionary<string, string>
            {
                {"#settle_order_detail_list", "finance.settle.Purchase.getDetail"},
                {"#settle_invoice_list", "finance.settle.Purchase.getPuchaseInvoice"},
                {"#settle_order_log_list", "finance.settle.Purchase.getLog"}
            });

            #region 是否开启多仓库业务
            // Both config lookups default to false, so a missing setting hides the related
            // control.
            bool multiple = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
            if (multiple == false)
            {
                // With multi-warehouse costing off, the warehouse filter is hidden and every query
                // pins warehouse_id to "0".
                Q("#warehouse_list").SetStyleAttr("display", "none");
            }
            #endregion

            #region 是否需要根据入库单号查询采购结算单
            bool PurchaseSettleStockinCanBeSearched = DB.Cfg.Get("fa_purchase_settle_stockin_no_search", false);
            if (PurchaseSettleStockinCanBeSearched == false)
            {
                // The stockin-number search button appears only when
                // fa_purchase_settle_stockin_no_search is true.
                Q("#btn_search_by_stockin_no_list").SetStyleAttr("display", "none");
            }
            #endregion
            OnSearch();
        }

        protected override void OnUnload() 
        {
            if (errorWin != null) errorWin.EndDialog(IDOK);
        }

        #region 查看 查询
        /// <summary>
        /// Gathers every [qp] input under .flat_bar into the query parameters and binds the settle
        /// order list page by page through finance.settle.Purchase.query.
        /// </summary>
        [Click("#btn_search")]
        private void OnSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            #region 是否开启多仓库业务
            bool multiple = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
            if (multiple == false) 
            {
                // With multi-warehouse off, the query is fixed to warehouse 0 whatever the filter
                // bar holds.
                queryParam.Add("warehouse_id", "0");
            }
            #endregion

            Q("#settle_order_list").DbPageBind("finance.settle.Purchase.query", queryParam);
        }
        #endregion

        #region 新建
        [Click("#btn_new"), Command("#mnu_new")]
        private void OnClickNew()
        {
            // A new order is opened with id 0, and the list reloads only when the editor returns
            // IDOK.
            if (DoModal<PurchaseSettleWindow, int>(null, 0) == IDOK)
                Q("#settle_order_list").DbRefresh();
        }
        #endregion

        #region 根据入库单号查询采购结算基础数据
        [MouseClick("#btn_search_by_stockin_no_list")]
        private void OnClickSearchByStockinNoList(Element e)
        {
            // Asks for a column of stockin numbers through ExcelColumnImportWindow, checks the
            // values, then runs the same paged query as OnSearch with the numbers added as
            // purchase_stockin_no_list.
            string columnName = "入库单号";

            ExcelColumnImportParams p = new ExcelColumnImportParams();
            p.Title = "导入入库单号";
            p.ColumnName = columnName;
            if(DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                // At most 100 values are accepted; for example, 101 imported numbers give an alert
                // and no query runs.
                if (p.ColumnData.Length > 100)
                {
                    Alert("查询数量不能大于100");
                    return;
                }
                foreach(var cellData in p.ColumnData)
                {
                    // Any single value over 40 characters drops the whole import, because, as the
                    // alert says, it usually means several numbers were joined by the wrong
                    // separator.
                    if(cellData.Length > 40)
                    {
                        Alert(columnName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }

                // The filter bar values still apply, so the stockin list narrows the normal search
                // instead of replacing it.
                Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");

                queryParam.Add("purchase_stockin_no_list", p.ColumnData);

                #region 是否开启多仓库业务
                bool multiple = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
                if (multiple == false)
                {
                    queryParam.Add("warehouse_id", "0");
                }
                #endregion

                Q("#settle_order_list").DbPageBind("finance.settle.Purchase.query", queryParam);
            }
        }
        #endregion

        #region 右键菜单
        [UpdatePopupUI("#order_context_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // Without a checked row the menu items keep their previous states.
            Element tr = Q("#settle_order_list>tr:checked");
            if (tr == null) return;
            int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
            // Modify, submit and cancel are enabled only for WAIT_AUDIT orders; check and revert
            // are enabled only for AUDITED ones.
            e.Q("#mnu_modify").ChangeState(status != ORDER_STATUS.WAIT_AUDIT,
                ElementState.STATE_DISABLED);
            e.Q("#mnu_submit").ChangeState(status != ORDER_STATUS.WAIT_AUDIT,
                ElementState.STATE_DISABLED);
            e.Q("#mnu_cancel").ChangeState(status != ORDER_STATUS.WAIT_AUDIT,
                ElementState.STATE_DISABLED);
            e.Q("#mnu_check").ChangeState(status != ORDER_STATUS.AUDITED,
                ElementState.STATE_DISABLED);
            e.Q("#mnu_revert").ChangeState(status != ORDER_STATUS.AUDITED,
                ElementState.STATE_DISABLED);
        }
        #endregion

        #region 导出明细
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // Opens the export detail window modally; its result is not used.
            DoModal<ExportPurchaseSettleWindow, int>(null, 0);
        }
        #endregion

        #region 追加备注
        [Command("#mnu_remark")]
        private void OnAppendRemark()
        {
            // The remark is appended to every selected order in one call.
            List<int> tradeIds = Q("#settle_order_list").SelectedRowsId(false);
            if (tradeIds.Count < 1)
            {
                Alert("请选择结算单");
                return;
            }
            TextInput inputParam = new TextInput() { Title = "请输入追加备注:", Password = false, Trim = true, MaxLength = 255 };
            // Cancelling the input dialog changes nothing.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]{inputParam}) != IDOK) return;
            string remark = inputParam.Value;
            // An empty remark skips the call and the refresh.
            if(!string.Empty.Equals(remark))
            {
                DB.Call("finance.settle.Purchase.appendRemark", tradeIds, remark);
                Q("#settle_order_list").DbRefresh();
            }
        }
        #endregion

        #region 打开
        [Command("#mnu_modify"), DblClickTR("#settle_order_list")]
        private void OnClickModify()
        {
            // Runs from the menu or from a double-click on a row; only orders in WAIT_AUDIT status
            // can be opened for editing.
            Element tr = Q("#settle_order_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择结算单");
                return;
            }
            if (tr.GetData("status", 0) != ORDER_STATUS.WAIT_AUDIT)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }
            if (this.DoModal<PurchaseSettleWindow, int>(null, tr.RecId()) == IDOK)
            {
                // After a successful edit only this row is fetched again and rebound, not the
                // whole page.
                List<int> ids = new List<int> { tr.RecId() };
                this.RefreshSelectedSettleOrder(ids);
            }
        }

        /// <summary>
        /// Fetches the given ids through finance.settle.Purchase.batchQuery, matched on settle_id,
        /// and rebinds those rows of the list. The full query name and force are passed to
        /// RebindSelected unchanged.
        /// </summary>
        public void RefreshSelectedSettleOrder(List<int> ids, bool force = true)
        {
            this.RebindSelected("#settle_order_list", "finance.settle.Purchase.batchQuery", "settle_id", ids, "finance.settle.Purchase.query", force);
        }
        #endregion

        #region 递交&审核
        [Click("#btn_submit"), Command("#mnu_submit")]
        private void OnClickSubmit()
        {
            // Submit and check both run checkSave first, so any zero-total order must be confirmed
            // before the batch call.
            if (checkSave() == false)
            {
                return;
            }
            DoBatchExecute("finance.settle.Purchase.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check"), Command("#mnu_check")]
        private void OnClickCheck()
        {
            if (checkSave() == false)
            {
                return;
            }
            DoBatchExecute("finance.settle.Purchase.check", "确定审核所选结算单吗?");
        }

        /// <summary>
        /// Returns false if the checked-row query returns null or the user declines one of the
        /// zero-total confirmations.
        /// </summary>
        private bool checkSave()
        {
            List<Element> elements = A("#settle_order_list tr:checked");
            if (null == elements)
            {
                Alert("请选中要处理的值");
                return false;
            }
            // Each checked row whose tax_goods_amount is 0 asks for confirmation, naming its
            // settle_no. The first refusal stops the loop, so for example declining on the second
            // of three rows submits nothing.
            foreach (var element in elements)
            {
                decimal tax_goods_amount = element.Field("tax_goods_amount").DecimalValue;
                string tax_goods_amount_settle_no = element.Field("settle_no").StringValue;
                if (tax_goods_amount == 0 && !Confirm("结算单:" + tax_goods_amount_settle_no + ",货品总额为0,是否继续操作？"))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region 驳回&取消
        [Command("#mnu_revert")]
        private void OnClickRevert()
        {
            // Revert and cancel skip the zero-total check and only ask for the batch confirmation.
            DoBatchExecute("finance.settle.Purchase.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        private void OnClickCancel()
        {
            DoBatchExecute("finance.settle.Purchase.cancel", "确定取消所选结算单吗?");
        }
        #endregion

        #region 合并
        [Command("#mnu_merge")]
        private void OnClickMerge()
        {
            List<int> recIds = Q("#settle_order_list").SelectedRowsId(false);
            // Merging needs at least two selected orders; the procedure's return value is not
            // read, and the whole list is reloaded afterwards.
            if (recIds.Count < 2)
            {
                Alert("请至少选择2个结算单");
                return;
            }
            DB.Call("finance.settle.Purchase.merge", recIds);
            Q("#settle_order_list").DbRefresh();
        }
        #endregion

        #region 批量请求
        /// <summary>
        /// Shared by submit, check, revert and cancel: requires a selection, asks to confirm tip,
        /// calls apiName with all selected ids, shows any reported failures, then rebinds those
        /// rows.
        /// </summary>
        private void DoBatchExecute(string apiName, string tip)
        {
            List<int> recIds = Q("#settle_order_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }
            if (!Confirm(tip))
            {
                return;
            }

            // The call is expected to return a list of failed rows; each one supplies order_no and
            // error for the error window, which is keyed on order_id.
            IList invalidList = (IList)DB.Call(apiName, recIds);

            if (invalidList.Count != 0)
            {
                // The error window is owned by this window and kept in errorWin so OnUnload can
                // end it.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new TupleList {
                        {"order_no", "结算单号"},
                        {"error", "错误原因"},
                    },
                    Rows = invalidList
                });
            }
            // All selected ids are rebound whether or not any of them failed, so both successes
            // and failures show their current status.
            this.RefreshSelectedSettleOrder(recIds);
        }
        #endregion

        #region 选择单据
        [ClickTR("#settle_order_list"), Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            // Runs on a row click or when the bottom tabs expand; nothing happens if no row is
            // checked.
            Element settleOrder = Q("#settle_order_list > tr:checked");
            if (settleOrder == null)
                return;

            // BindTab calls OnBindTab with the checked order's record id.
            this.BindTab("#bottom_tabs", OnBindTab, settleOrder.RecId());

            int flag = settleOrder.GetData("flag_id", 0);
            // Copies the order's flag_id into the flag selector, using 0 when the row has none.
            Q("#purchase_settle_flag").SetValue(flag);
        }

        private void OnBindTab(string name, Element el, int settleOrderId)
        {
            // A tab name other than these three binds nothing.
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.Purchase.getDetail", settleOrderId);
                    break;
                case "settle_invoice":
                    el.Q("#settle_invoice_list").DbBind("finance.settle.Purchase.getPuchaseInvoice", settleOrderId);
                    break;
                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.Purchase.getLog", settleOrderId);
                    break;
            }
        }
        #endregion

        #region 打印
        [Click("#btn_print"), MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {

            List<int> orderIds = Q("#settle_order_list").SelectedRowsId(false);
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的采购结算单");
                return;
            }

            // The sort type is read once, when the print is started, and every data request reuses
            // it.
            int sortType = Q("#print_purchase_settle_type").IntegerValue;
            // The template and ext arguments are ignored; the ids that PrintHelper passes in go to
            // getPrintData together with the sort type.
            Func<PrintTemplate, List<int>, object, IList> dataFunc = (PrintTemplate template, List<int> orderIds2, object ext) =>
            { 
                return (IList)DB.Call("finance.settle.Purchase.getPrintData", orderIds2, sortType);
            };

            bool preview = true;
            // The #btn_print_more button prints without preview, while #btn_print shows a preview
            // first.
            if (btn.Test("#btn_print_more"))
            {
                preview = false;
            }

            // The print log is written for every selected id, but only when PrintHelper.Print
            // returns true.
            if (PrintHelper.Print(this, "采购结算单"
                , "purchase_settle"
                , orderIds
                , dataFunc
                , preview
                ))
            {
                DB.Call("finance.settle.Purchase.setPrintLog", orderIds);
            }
        }
        #endregion

        #region 设置标记
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag editor returns IDOK, the flag selector and the context submenu both
            // reload, so new or renamed flags appear in each.
            if (this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PURCHASE_SETTLE) == IDOK)
            {
                Q("#purchase_settle_flag").DbRefresh();
                Q("#mnu_chg_flag").Xcall("refresh", CommonFlag.REFRESH_ALL);
            }
        }

        [SelectChanged("#purchase_settle_flag"), Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e)
        {
            // When an option marked unuse is picked in the dropdown, the selector resets to 0 and
            // nothing is saved; menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }

            List<int> ids = Q("#settle_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }

            if(!Confirm("确认修改采购结算单标记吗？"))
            {
                return;
            }

            // A menu item supplies its value attribute, defaulting to 0; the dropdown supplies its
            // own value. The same flag is applied to every selected order.
            object flag = e.TagName == "li" ? e.AttrInt("value", 0) : e.Value;
            DB.Call("finance.settle.Purchase.changeFlag", ids, flag);
            Q("#settle_order_list").DbRefresh();
        }
        #endregion

        #region 发票操作
        #region 新建
        [Click("#btn_add_invoice")]
        private void OnClickAddSpec()
        {
            // Clones the template row, marks it edit and changed so the save handler includes it,
            // appends it to the invoice list and enables its widgets. A new row has no positive
            // record id until it is saved.
            Q("#settle_invoice_list_temp > tr").
                Clone().
                SetAttr("edit", string.Empty).
                SetAttr("changed", string.Empty).
                AppendTo(Q("#settle_invoice_list")).
                ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED), "td > widget");
        }
        #endregion

        #region 修改
        [ClickTR("#settle_invoice_list"), Click("#btn_chg_invoice")]
        private void OnChgPuchaseInvoice()
        {
            // Runs on a row click or from the modify button.
            Element tr = Q("#settle_invoice_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的发票!");
                return;
            }
            // Enables both widgets and edit boxes of the checked row; the changed mark makes the
            // save handler send it.
            tr.SetAttr("edit", string.Empty).
                ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED), "td > widget,td > edit");
            tr.SetAttr("changed", string.Empty);
        }
        #endregion

        #region 保存
        [Click("#btn_save_invoice")]
        private void OnSavePuchaseInvoice()
        {
            // Only rows marked changed are validated; a failure stops the save before anything is
            // collected.
            if (!Validate("#settle_invoice_list > tr[changed]"))
            {
                return;
            }

            Element e_invoice_list = Q("#settle_invoice_list");
            Element e_settle_order_checked = Q("#settle_order_list > tr:checked");
            if (e_settle_order_checked == null)
            {
                Alert("请选择采购结算单");
                return;
            }
            // Every invoice change is saved against the settle order that is checked at save time.
            int settle_order_checked_recid = Q("#settle_order_list > tr:checked").RecId();

            List<Dictionary<string, object>> specParams = new List<Dictionary<string, object>>();

            // First pass: rows marked deleted are sent with only rec_id, invoice_no and deleted=1.
            e_invoice_list.ForEach(element =>
            {
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    {"rec_id", element.RecId()},
                    {"invoice_no", element.Field("invoice_no").StringValue},
                    {"deleted", 1}
                };
                specParams.Add(row);
            }, "tr[deleted]");

            // Second pass: changed rows that are not deleted send their [field] inputs, excluding
            // not_update and not_insert fields, plus rec_id and deleted=0. A new row sends its own
            // record id, whatever RecId() returns for it.
            e_invoice_list.ForEach(element =>
            {
                Dictionary<string, object> row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                row["rec_id"] = element.RecId();
                row["deleted"] = 0;
                //发票金额为空时置0，开票日期为零值时置空
                string invoice_amount = element.Field("invoice_amount").StringValue;
                string invoice_time = element.Field("invoice_time").StringValue;
                if (invoice_amount == String.Empty)
                {
                    row["invoice_amount"] = 0;
                }
                if (invoice_time == "0000-00-00 00:00:00")
                {
                    row["invoice_time"] = null;
                }
                specParams.Add(row);
            }, "tr:not([deleted])[changed]");

            // If the call throws, the invoice selection is cleared and the exception is rethrown.
            // The success alert and the reloads are then skipped, and the edited rows stay on the
            // page.
            try
            {
                DB.Call("finance.settle.Purchase.savePurchaseInvoiceOrder", settle_order_checked_recid, specParams);
            }
            catch (Exception ex)
            {
                Q("#settle_invoice_list").UnselectAll();
                throw ex;
            }

            Alert("保存成功");
            // After a successful save both the invoice list and the settle order list are
            // reloaded.
            Q("#settle_invoice_list").DbRefresh();
            Q("#settle_order_list").DbRefresh();
        }
        #endregion

        #region 删除
        [Click("#btn_del_invoice")]
        private void OnDelPuchaseInvoice()
        {
            Element e_invoice_list = Q("#settle_invoice_list");

            List<int> e_spec_list_del = e_invoice_list.SelectedRowsId(false);
            if (e_spec_list_del.Count == 0)
            {
                Alert("请先选择发票");
                return;
            }

            if (!Confirm("确定删除所选发票吗？"))
            {
                return;
            }

            List<Element> deletingList = new List<Element>();
            // A saved invoice (RecId above 0) is only marked deleted and unchecked, so it is
            // removed on the server at the next save. Unsaved rows are collected here and
            // destroyed after the walk.
            e_invoice_list.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(e => e.Destroy());
            // Calls fix_seq on the list once the unsaved rows are gone.
            e_invoice_list.Xcall("fix_seq");
        }
        #endregion
        #endregion

        #region 设置入库单号
        [Command("#mnu_modify_stockin")]
        private void OnClickModifyStockinNo()
        {
            List<int> selecteIds = Q("#settle_order_list").SelectedRowsId(false);
            // Exactly one order must be selected.
            if (selecteIds.Count != 1)
            {
                Alert("请选择一条采购结算记录");
                return;
            }
            int selectId = selecteIds[0];
            
            
            // Loads the stockin numbers already linked to the order, which become the preselected
            // values.
            IList defaultSelectList = (IList)DB.Call("finance.settle.Purchase.getDefaultStockinNoList", selectId);
            int[] defaultedList = new int[defaultSelectList.Count];
            int i = 0;
            foreach(var selectItem in defaultSelectList)
            {
                int index = CommonUtil.ExtensionMethods.ToInteger(selectItem);
                // Array.SetValue takes the value first and the index second, so this stores the
                // converted value at position i; for example defaults [12, 15] give {12, 15}.
                defaultedList.SetValue(index, i);
                i++;
            }
            
            // The choices are bound through getStockinNoList for this order, with the current
            // links preselected.
            MultipleSelectInput input = new MultipleSelectInput
            {
                Title = "入库单号:",
                BindSQL = "finance.settle.Purchase.getStockinNoList",
                BindArgs = new object[] { selectId },
                Value = defaultedList
            };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK) return;
            int[] stockinList = input.Value;
            if (!Confirm("确认选中的入库单号?")) return;
            // A null selection stops the update with an alert after confirmation; otherwise the
            // chosen ids replace the order's links and the list reloads.
            if (stockinList == null)
            {
                Alert("选择的入库单号为空");
                return;
            }
            DB.Call("finance.settle.Purchase.modifyStockinNos", selectId, stockinList);
            Q("#settle_order_list").DbRefresh();
        }
        #endregion
    }
    #region 采购结算明细
    /// <summary>
    /// 采购结算明细
    /// </summary>
    [
        Window(View = "finance/settle/export_purchase_settle.html"
        , Title = "采购结算明细"
        , Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX
        , Width = 1124
        , Height = 600)
    ]
    class ExportPurchaseSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Loads the first page as soon as the window opens; its int argument is not read here.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }


        #region 查询
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Uses the same .flat_bar/[qp] collection as the manager window, but queries
            // finance.settle.Purchase.queryExport into #settle_detail_list.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_detail_list").DbPageBind("finance.settle.Purchase.queryExport", queryParam);
        }
        #endregion

    }
    #endregion
}
