/*
 * Lists "other" stock-in orders in a paged grid, shows details, logs and notes for the checked row
 * in bottom tabs, and runs batch workflow actions on the selected rows. OnClickSearch turns the
 * filter bar into a paged query. Clicking a row passes its id to BindTab, whose OnBindTab callback
 * loads only the tab that is open. Context-menu items are enabled or disabled from the checked
 * row's status, so each action is offered only in the status it applies to. After editing, adding
 * remarks or closing a dialog, RefreshSelectedStockinOrder re-fetches only the affected rows
 * instead of reloading the whole list.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 其他入库查询界面
    /// </summary>
    [Window(View = "stock/stock_in/other/stock_in_other_query.html", Title = "其它入库单管理", Width = 700, Height = 350 , Style = Style.WS_CAPTION | Style.WS_THICKFRAME)]
    class StockInOtherQueryWindow : StockInQueryEditableWindow
    {
        protected override void OnLoad()
        {
            base.OnLoad();
            // Loads custom property names for this order type into the #specprop area. The empty
            // string argument is passed as it is.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_IN_ORDER, "", "#specprop");
            // Attaches each bottom-tab list to its data method, so these lists are set up before
            // any row is clicked and can later be bound by order id.
            this.BindAttach(new Dictionary<string, string>
            {
                {"#stockin_order_detail_list", "wms.stockin.Base.getDetail"},
                {"#stockin_order_log_list", "wms.StockLog.getInOutLog"},
                {"#note_list", "setting.CommonNote.queryByOrder"}
            });
            // Presetting the status filter is best effort: any exception is swallowed so that the
            // initial search below still runs.
            try
            {
                // When the window is opened with arguments, the list starts filtered to orders
                // waiting for check. Without arguments, the filter bar's own default is kept.
                if (args != null)
                {
                    Q("[qp=status]").SetValue(OrderStatus.WAIT_CHECK);
                }
            }
            catch { }
            // Runs the first query during load, so the grid is filled without a click.
            OnClickSearch();
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects every [qp] input inside .flat_bar into a name/value map that is sent to the
            // paged query.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // A status of -2 is expanded into a comma-joined pair of CONFIRMED and WAIT_CHECK, so
            // this one filter choice returns orders in either status.
            if (param.ContainsKey("status") && param["status"].ToInteger() == -2)
            {
                param["status"] = string.Join(",", new int[] { OrderStatus.CONFIRMED, OrderStatus.WAIT_CHECK });
            }

            Q("#stockin_order_list").DbPageBind("wms.stockin.Other.query", param);

            // A new search empties the note badge and re-attaches the note list, so notes from the
            // previously checked row are no longer shown.
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        [ClickTR("#stockin_order_list")]
        void OnClickStockOrderList()
        {
            // With no checked row, only the note badge is cleared and the tabs are not rebound.
            Element tr = Q("#stockin_order_list>tr:checked");
            if (tr == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }

            // Flag and note count come from row data and default to 0 when absent. A count of 0
            // shows an empty badge rather than "0".
            int flag = tr.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flag);

            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            int order_id = tr.RecId();
            // Hands the order id to the tab binder, which calls OnBindTab with the current tab's
            // name and element.
            this.BindTab("#bottom_tabs", OnBindTab, order_id);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs reuses the row-click handler, so the newly expanded tab is loaded for
            // the checked row.
            OnClickStockOrderList();
        }

        /// <summary>
        /// 当付属信息的tab页被选中时触发
        /// </summary>
        void OnBindTab(string name, Element el, int stockinId)
        {
            // Tab names not listed here load nothing. The log and note queries pass 30 ahead of
            // the order id unchanged, and the purchase info is looked up from the whole window
            // rather than from el.
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
                    break;

                case "purchase_order_info":
                    Q("#purchase_order_info").Bind("wms.stockin.Purchase.getPurchaseInfo", stockinId);
                    break;

                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;

                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
            }
        }

        /// <summary>
        /// 双击查看单据明细
        /// </summary>
        [DblClickTR("#stockin_order_list")]
        void OnDoubleClickList()
        {
            Element tr = Q("#stockin_order_list>tr:checked");
            int orderId = tr.RecId();
            bool isReadonly = false;
            // Status codes are compared numerically: an order at WAIT_CHECK or any higher code
            // opens read-only, and a lower code opens for editing.
            int orderStatus = tr.GetData("status", 0);
            if (orderStatus >= OrderStatus.WAIT_CHECK)
            {
                isReadonly = true;
            }

            //编辑
            StockinOrderParams args = new StockinOrderParams
            {
                StockinOrderId = orderId,
                IsReadonly = isReadonly,
            };
            // Only when the editor returns IDOK is the one edited row refreshed. Cancelling leaves
            // the list untouched.
            if (DoModal<StockInOtherWindow, StockinOrderParams>(null, args) == IDOK)
            {
                List<int> ids = new List<int>();
                ids.Add(orderId);
                RefreshSelectedStockinOrder(ids);
            }
        }

        /// <summary>
        /// 提交
        /// </summary>
        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnSubmit()
        {
            // The server method, confirmation prompt and error-list title are handed to the shared
            // batch helper inherited from the base window.
            BatchProcess("wms.stockin.Other.batchSubmit", "确定提交入库单?", "提交错误");
        }

        /// <summary>
        /// 审核
        /// </summary>
        [Command("#mnu_check")]
        [Click("#btn_check")]
        void OnCheck()
        {
            // Checking goes through BatchProcessCheck rather than BatchProcess, with the same
            // argument pattern.
            BatchProcessCheck("wms.stockin.Other.batchCheck", "确定审核入库单?", "审核错误");
        }

        /// <summary>
        /// 追加备注
        /// </summary>
        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            // Acts on all selected rows, not only the checked one. With none selected, it alerts
            // and stops.
            var rows = Q("#stockin_order_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                this.Alert("请选择退换单");
                return;
            }

            TextInput remarkValue = new TextInput { Title = "请输入追加备注:" };
            // The dialog fills remarkValue, which is read only after the dialog returns IDOK.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remarkValue }) != IDOK)
            {
                return;
            }

            // Input that is only whitespace trims to empty and is ignored, so no blank remark is
            // written.
            var rowValue = remarkValue.Value.Trim();
            if (string.IsNullOrEmpty(rowValue))
            {
                return;
            }

            // The same remark text is added to every selected order in one call, and then only
            // those rows are refreshed.
            DB.Exec("wms.stockin.Other.addRemark", rows, rowValue);
            RefreshSelectedStockinOrder(rows);
        }

        /// <summary>
        /// 返回编辑
        /// </summary>
        [Command("#mnu_edit")]
        void returnEdit()
        {
            BatchProcess("wms.stockin.Other.returnEdit", "确定返回编辑?", "返回编辑错误");
        }

        /// <summary>
        /// 取消入库单
        /// </summary>
        [Command("#mnu_cancel")]
        void cancel()
        {
            BatchProcess("wms.stockin.Other.batchCancel", "确定取消入库单?", "取消出错");
        }

        #region 拆分/质检完成/返回待审核
        /// <summary>
        /// 质检完成
        /// </summary>
        [Command("#mnu_stockin_inspect_check")]
        void OnClickInspectCheck()
        {
            // Reuses the batchCheck method with isCheckInspect set, so confirming inspection
            // shares the check path. The two true values are passed positionally to the helper.
            BatchProcessCheck("wms.stockin.Other.batchCheck", "确认入库单质检完成嘛?", "其他入库单确认质检失败列表", true, true, isCheckInspect: true);
        }

        /// <summary>
        /// 拆分已质检
        /// </summary>
        [Command("#mnu_stockin_split_inspect")]
        void OnStockinSplitInspect()
        {
            // Passes false as the fourth helper argument and then reloads the entire list instead
            // of only the selected rows.
            BatchProcess("wms.stockin.Other.splitInspectOrder", string.Empty, "拆分已质检货品错误列表", false);
            Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// 无需质检
        /// </summary>
        [Command("#mnu_stockin_not_inspect")]
        void OnStockinNotInspect()
        {
            BatchProcess("wms.stockin.Base.notInspect", string.Empty, "标记无需质检错误列表");
        }

        /// <summary>
        /// 返回待审核
        /// </summary>
        [Command("#mnu_stockin_ref_inspect")]
        void OnStockinRefInspect()
        {
            BatchProcess("wms.stockin.Base.refInspect", string.Empty, "撤销质检返回待审核");
        }
        #endregion

        /// <summary>
        /// 批量更正
        /// </summary>
        [Command("#mnu_stockin_correct")]
        void OnCommandStockinCorrect()
        {
            OnCommonStockinCorrect();
        }

        /// <summary>
        /// 初始化右键菜单状态
        /// </summary>
        /// <param name="e"></param>
        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            // With no checked row, the menu item states are left as they were.
            Element tr = Q("#stockin_order_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            // Each item is disabled unless the checked order is in the status where its action
            // applies. For example, an INSPECTED order enables split, no-inspection and undo, but
            // disables confirm-inspection, which needs INSPECTING.
            int status = Q("#stockin_order_list>tr:checked").GetData("status", 0);
            e.ForEach(o =>
            {
                o.ChangeState(status != OrderStatus.INSPECTED, ElementState.STATE_DISABLED);
            }, "#mnu_stockin_split_inspect,#mnu_stockin_not_inspect,#mnu_stockin_inspect");
            e.Q("#mnu_stockin_inspect_check").ChangeState(status != OrderStatus.INSPECTING, ElementState.STATE_DISABLED);
            e.Q("#mnu_stockin_ref_inspect").ChangeState(status != OrderStatus.INSPECTED && status != OrderStatus.INSPECTING, ElementState.STATE_DISABLED);
            e.Q("#mnu_cancel").ChangeState(status != OrderStatus.CONFIRMED, ElementState.STATE_DISABLED);
            e.Q("#mnu_submit").ChangeState(status != OrderStatus.CONFIRMED, ElementState.STATE_DISABLED);
            e.Q("#mnu_edit").ChangeState(status != OrderStatus.WAIT_CHECK, ElementState.STATE_DISABLED);
            e.Q("#mnu_check").ChangeState(status != OrderStatus.WAIT_CHECK, ElementState.STATE_DISABLED);
            e.Q("#mnu_stockin_correct").ChangeState(status != OrderStatus.CHECKED, ElementState.STATE_DISABLED);
        }

        /// <summary>
        /// 打印
        /// </summary>
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            // Printing needs at least one selected row. The selected ids are also passed on to the
            // print log.
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                this.Alert("请选择要打印的其它入库单");
                return;
            }

            // The sort choice is read once here and captured by the data callback that the print
            // helper calls with the order ids.
            int sortType = Q("#print_otherin_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, System.Collections.IList> getPrintData =
                (template, orderIds, ext) =>
                {
                    return (System.Collections.IList)DB.Call("wms.stockin.Base.getPrintData", orderIds, sortType);
                };

            bool DirectPrinting = true;
            // The plain print button prints directly, while #btn_print_more turns direct printing
            // off.
            if (btn.Test("#btn_print_more"))
            {
                DirectPrinting = false;
            }
            // A print log entry is written only when the helper reports success, with WAIT_CHECK
            // passed as its status argument.
            if (PrintHelper.Print(this, "其它入库单", "stockin", ids, getPrintData, DirectPrinting))
            {
                DB.Call("wms.StockLog.addPrintLog", ids, "打印其他入库单", OrderStatus.WAIT_CHECK);
            }
        }

        #region 定义自己的选中行刷新
        /// <summary>
        /// The base refresh runs first. Then these rows are re-fetched by stockin_id through
        /// getBatch and rebound in place, with the list's query method also supplied.
        /// </summary>
        public override void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            base.RefreshSelectedStockinOrder(ids, force);
            this.RebindSelected("#stockin_order_list", "wms.stockin.Other.getBatch", "stockin_id", ids, "wms.stockin.Other.query");
        }
        #endregion

        /// <summary>
        /// 批量生成入库单
        /// </summary>
        [Click("#btn_batch_create_stockin")]
        void OnClickBatchCreate()
        {
            // Opens the picker in multi-select mode with the status filter fixed to the given
            // codes and the mask filter applied.
            StockOtherInSelectParams query = new StockOtherInSelectParams
            {
                Status = new int[] { OrderStatus.CONFIRMED, 60 },
                Multiple = true,
                Mask = true,
            };
            if (DoModal<StockOtherInSelectWindow, StockOtherInSelectParams>(null, query) != IDOK)
            {
                return;
            }

            var qList = query.StockOtherInInfoList;
            List<int> returnIds = new List<int>();
            // Collects the ids of the chosen business orders so that creation runs as one batch
            // call.
            qList.ForEach(o => returnIds.Add(o.OtherInOrderId));
            var result = (System.Collections.IList)DB.Call("wms.stockin.Other.batchCreateByOtherOrder", returnIds);
            // A non-empty result holds failures for each order, shown in an error list keyed by
            // order_id. A null or empty result is reported as finished.
            if (result != null && result.Count > 0)
            {
                var param = new ErrorListParams
                {
                    Title = "批量生成入库单失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "其它入库业务单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = result,
                };
                errorWin = ErrorListWindow.Show(this, param);
            }
            else
            {
                this.Alert("入库单生成完成");
            }

            // Reloads the whole list in both outcomes, so newly created orders appear.
            Q("#stockin_order_list").DbRefresh();
        }
    }
}
