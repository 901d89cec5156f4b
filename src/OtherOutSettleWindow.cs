/*
 * Three windows handle settlements of other-outbound stock orders. The manager window shows a
 * paged, filtered list of settlements. It runs batch submit, check, revert and cancel calls on the
 * selected rows, prints them, and fills detail and log tabs for the checked row. The edit window
 * is opened modally with a settlement id, or 0 for a new settlement. It either loads that
 * settlement or takes a source outbound order from a picker, keeps line and order totals in step
 * with price edits, then validates and saves or submits. The manager refreshes its list only when
 * the edit window returns IDOK.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;


namespace LorreZo.Control
{
    [Window(View = "finance/settle/other_out_mgr.html", Title = "其它出库", Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Width = 540, Height = 320)]
    class OtherOutSettleMgrWindow : BaseWindow<object> {

        /// <summary>
        /// Holds the last failure list window opened by DoBatchExecute so OnUnload can close it;
        /// each batch with failures replaces the reference, and it stays null until one does.
        /// </summary>
        private ErrorListWindow errorWin;

        public OtherOutSettleMgrWindow() { }

        protected override void OnLoad()
        {
            // The query names here are the same ones OnBindTab passes to DbBind, so a rename has
            // to be made in both places.
            this.BindAttach(new Dictionary<string, string> { { "#settle_order_detail_list", "finance.settle.OtherOut.getDetail" },
                                                        { "#settle_order_log_list", "finance.settle.OtherOut.getLog" }});
            // Fills the list once on open, using whatever values the filter bar starts with.
            OnSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            Q("#settle_order_list").DbPageBind("finance.settle.OtherOut.query", param);
        }

        [Click("#btn_new"), Command("#mnu_new")]
        private void OnClickNew()
        {
            // Passing 0 as args opens the edit window in new mode, because its OnLoad loads data
            // only when args is greater than 0.
            if (DoModal<OtherOutSettleWindow, int>(null, 0) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }


        [UpdatePopupUI("#order_context_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // When no row is checked, the menu items keep their previous states.
            Element te = Q("#settle_order_list>tr:checked");
            if (te != null)
            {
                // Example: status 10 enables modify, submit and cancel and disables check and
                // revert; status 20 does the reverse; the default 0 disables all five.
                int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
                e.Q("#mnu_modify").ChangeState(status != 10, ElementState.STATE_DISABLED);
                e.Q("#mnu_submit").ChangeState(status != 10, ElementState.STATE_DISABLED);
                e.Q("#mnu_cancel").ChangeState(status != 10, ElementState.STATE_DISABLED);
                e.Q("#mnu_check").ChangeState(status != 20, ElementState.STATE_DISABLED);
                e.Q("#mnu_revert").ChangeState(status != 20, ElementState.STATE_DISABLED);
            }
        }

        [Command("#mnu_modify"), DblClickTR("#settle_order_list")]
        private void OnClickModify()
        {
            Element te = Q("#settle_order_list").SelectedRow();
            if (te == null)
            {
                Alert("请选择结算单");
                return;
            }
            // Status 10 is the state the alert calls '编辑中'; only such settlements can be edited,
            // whether from the menu or by double-clicking a row.
            if (te.GetData("status", 0) != 10)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }
            // The row's settle_id becomes the edit window's args, which switches it into edit
            // mode.
            if (DoModal<OtherOutSettleWindow, int>(null, te.GetData("settle_id", 0)) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit"), Command("#mnu_submit")]
        private void OnClickSubmit()
        {
            // Submit, check, revert and cancel differ only in API name and confirmation text; all
            // run through DoBatchExecute.
            DoBatchExecute("finance.settle.OtherOut.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check"), Command("#mnu_check")]
        private void OnClickCheck()
        {
            DoBatchExecute("finance.settle.OtherOut.check", "确定审核所选结算单吗?");
        }

        [Command("#mnu_revert")]
        private void OnClickRevert()
        {
            DoBatchExecute("finance.settle.OtherOut.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        private void OnClickCancel()
        {
            DoBatchExecute("finance.settle.OtherOut.cancel", "确定取消所选结算单吗?");
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            DoModal<ExportOtherOutSettleWindow, int>(null, 0);
        }

        /// <summary>
        /// Sends every selected id in one call. The result is read as a list of failed rows, shown
        /// with order_no and error columns and keyed by order_id. Declining the confirmation does
        /// nothing.
        /// </summary>
        private void DoBatchExecute(string apiName, string tip)
        {
            List<int> ids = Q("#settle_order_list").SelectedRowsId(false);
            string htmlStr = Q("#settle_order_list").Html;
            if (ids.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }
            if (!Confirm(tip))
            {
                return;
            }
            // The error window opens only when the returned list is non-empty.
            var failRows = DB.Call(apiName, ids) as IList;
            if (failRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "结算单号" }, { "error", "错误原因" } },
                    Rows = failRows
                });
            }
            // Refreshes even when some rows failed, so status changes on the other ids still show
            // up.
            Q("#settle_order_list").DbRefresh();
        }

        [Expanded("#bottom_tabs"), ClickTR("#settle_order_list")]
        private void OnSelectOrder()
        {
            // Fires on tab expansion and on row clicks; without a checked row nothing is loaded.
            Element el = Q("#settle_order_list > tr:checked");
            if (el == null)
            {
                return;
            }
            // The checked row's settle_id is handed to BindTab together with OnBindTab, which
            // receives it as settleOrderId.
            this.BindTab("#bottom_tabs", OnBindTab, el.GetData("settle_id", 0));
        }

        private void OnBindTab(string name, Element el, int settleOrderId)
        {
            // Tab names other than these two are ignored.
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.OtherOut.getDetail", settleOrderId);
                    break;
                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.OtherOut.getLog", settleOrderId);
                    break;
            }
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            List<int> ids = Q("#settle_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要打印的出库业务结算单");
                return;
            }
            // The callback ignores its template and ext arguments and fetches print data by the
            // order ids alone.
            Func<PrintTemplate, List<int>, object, IList> func = (template, orderIds, ext) =>
            {
                var ret = DB.Call("finance.settle.OtherOut.getPrintData", orderIds) as IList;
                return ret;
            };
            // The main button prints automatically; the '#btn_print_more' button turns that off.
            bool autoPrint = true;
            //右边按钮，不要自动打印
            if (btn.Test("#btn_print_more"))
            {
                autoPrint = false;
            }
            bool printed = PrintHelper.Print(this, "其它出库业务结算单", "otherout_settle", ids, func, autoPrint);
            if (printed)
            {
                // The print log is written only when Print returns true.
                DB.Call("finance.settle.OtherOut.setPrintLog", ids);
            }
        }
    }

    [Window(View = "finance/settle/export_other_settle.html", Title = "其它出库结算明细", Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1124, Height = 600)]
    class ExportOtherOutSettleWindow : BaseWindow<int>
    {

        public ExportOtherOutSettleWindow() { }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            Q("#settle_detail_list").DbPageBind("finance.settle.OtherOut.queryExport", param);
        }
    }

    [Window(View = "finance/settle/other_out.html", Title = "其它出库业务结算", Style = Style.WS_VISIBLE | Style.WS_SYSMENU, Width = 540, Height = 320)]
    class OtherOutSettleWindow : BaseWindow<int>
    {

        /// <summary>
        /// Id of the source outbound order. It is set when a settlement loads or an order is
        /// picked, and reset clears it; SaveSettleOrder refuses to save while it is 0.
        /// </summary>
        private int otherOutId = 0;
        [Bind("#other_order_info")]
        private Element otherSettleInfo;
        [Bind("#goods_list")]
        private Element goodsList;

        public OtherOutSettleWindow() { }

        protected override void OnLoad()
        {
            // In edit mode the header is loaded first, because other_id is read from the data it
            // binds. RefreshSettleOrder(false) keeps the stored line totals and only sums them.
            // The reset button is hidden, so the source order cannot be cleared while editing.
            if (args > 0)
            {
                otherSettleInfo.DbBind("finance.settle.OtherOut.get", args);
                otherOutId = otherSettleInfo.GetData("other_id", 0);
                goodsList.DbBind("finance.settle.OtherOut.getDetailByEdit", args);
                RefreshSettleOrder(false);
                Init();
                Q("#btn_reset").SetStyleAttr("display", "none");
            }
            this.Maximize();
        }

        /// <summary>
        /// Drops the class attribute from the price field on each line whose avg_cost is not empty.
        /// It then marks body with a 'selected' attribute, which OnclickReset removes.
        /// </summary>
        private void Init() {
            ForEach((e) =>
            {
                if (e.Field("avg_cost").StringValue != String.Empty) {
                    e.Field("price").RemoveAttr("class", true);
                }
            }, "#goods_list > tr:not(.header)");
            Q("body").SetAttr("selected", String.Empty, true);
        }

        [Click("#btn_select")]
        private void OnClickSelect()
        {
            // The picker is limited to status 65, and the chosen order is read back from the same
            // param object after IDOK.
            StockOtherOutSelectParams param = new StockOtherOutSelectParams
            {
                Status = new int[] { 65 }
            };
            if (DoModal<StockOtherOutSelectWindow, StockOtherOutSelectParams>(null, param) != IDOK)
            {
                return;
            }
            StockOtherOutOrderInfo orderInfo = param.SingleOtherOutOrderInfo;
            otherOutId = orderInfo.OtherOutOrderId;
            otherSettleInfo.SetData("other_id", otherOutId);
            otherSettleInfo.Field("other_out_no").SetValue(orderInfo.OtherOutOrderNo);
            otherSettleInfo.Field("warehouse_id").SetValue(orderInfo.WarehouseId);
            otherSettleInfo.Field("logistics_id").SetValue(orderInfo.LogisticsId);
            otherSettleInfo.Field("logistics_no_list").SetValue(orderInfo.LogisticsNo);
            otherSettleInfo.Field("remark").SetValue(orderInfo.Remark);

            //初始化邮费
            var postFeeResult = DB.Call("finance.settle.OtherOut.getPostFee", otherOutId);
            // The post fee from the server is formatted with ToAmount before it is shown.
            otherSettleInfo.Field("post_fee").SetValue(ModelUtils.ToAmount(postFeeResult));

            goodsList.DbBind("finance.settle.OtherOut.getDetailBySettle", otherOutId);
            // Freshly loaded lines get total_price recomputed before the sum: for example, price
            // 2.50 times settle_num 4 gives 10.00.
            RefreshSettleOrder(true);
            Init();
        }

        [Click("#btn_reset")]
        private void OnclickReset()
        {
            otherSettleInfo.Field("other_out_no").SetValue(String.Empty);
            otherSettleInfo.Field("logistics_id").SetValue(String.Empty);
            otherSettleInfo.Field("logistics_no_list").SetValue(String.Empty);
            otherSettleInfo.Field("warehouse_id").SetValue(0);
            otherSettleInfo.Field("post_fee").SetValue(ModelUtils.ToAmount(0));
            otherSettleInfo.Field("total_cost").SetValue(ModelUtils.ToAmount(0));
            otherSettleInfo.Field("remark").SetValue(String.Empty);
            goodsList.ListViewClear();
            // Setting this back to 0 blocks saving until a new order is picked.
            otherOutId = 0;
            Q("body").RemoveAttr("selected", true);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Passes submit flag 0 to save only; OnClickSubmit passes 1, and both go through the
            // same validation.
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }

        /// <summary>
        /// Checks run in this order: a source order must be chosen, post fee is confirmed, lines
        /// are collected, then emptiness and price are checked. Nothing is sent until all of them
        /// pass.
        /// </summary>
        private void SaveSettleOrder(int submit)
        {
            if (otherOutId == 0)
            {
                Alert("请选择其他出库业务单");
                return;
            }

            var orderKV = otherSettleInfo.Fields(true, "other_id", "logistics_id", "logistics_no_list", "warehouse_id", "total_cost", "post_fee", "remark");
            // Example: with logistics_id 3 and post_fee 0 the user is asked whether to go on,
            // because the message says no payable bill will be created; declining returns without
            // saving.
            if (orderKV.GetValue("logistics_id", 0).ToDecimal() != 0 && orderKV.GetValue("post_fee", 0).ToDecimal() == 0 && !Confirm("邮费为0，选择物流公司不会创建对应的应付账单,是否继续？"))
            {
                return;
            }
            var detailKVs = new List<Dictionary<string, object>>();
            bool hasCheckCost = false;
            foreach (var e in goodsList.Rows())
            {
                var detailKV = e.Fields(true, "spec_id", "defect", "settle_num", "price", "remark");
                // The first line with an empty price stops the save at once.
                if (detailKV["price"].ToString() == String.Empty) {
                    Alert("单价不允许为空");
                    return;
                }
                // A price of 0 is flagged only when avg_cost is also empty; a zero-price line that
                // has avg_cost passes.
                if (!hasCheckCost && e.Field("price").DecimalValue == 0 && e.Field("avg_cost").StringValue == String.Empty) {
                    hasCheckCost = true;
                }
                detailKVs.Add(detailKV);
            }
            if (detailKVs.Count == 0)
            {
                Alert("无结算货品");
                return;
            }
            if (hasCheckCost) {
                Alert("录入单价必须大于0（货品未录入成本将按单价自动录入）");
                return;
            }
            // args is 0 for a new settlement and the loaded id when editing; the dialog then
            // closes with result 1.
            DB.Call("finance.settle.OtherOut.save", args, orderKV, detailKVs, submit);
            EndDialog(1);
        }

        [LostFocus("[field='price']")]
        private void OnChangePrice(Element e)
        {
            // Recomputes the line total when a price field loses focus. Example: price 1.20 times
            // settle_num 5 gives total_price 6.00.
            Element tr = e.SelectParent("tr", 0);
            decimal price = e.DecimalValue;
            decimal settleNum = tr.Field("settle_num").DecimalValue;
            tr.Field("total_price").SetValue(ModelUtils.ToAmount(price * settleNum));
            TryRefresh(tr);
        }

        private void TryRefresh(Element tr)
        {
            // With at most 100 children the order total is recalculated at once. Larger lists only
            // get a 'changed' mark, and OnClickCalcData recalculates later.
            if (goodsList.ChildrenCount <= 100)
            {
                RefreshSettleOrder(false);
            }
            else
            {
                otherSettleInfo.SetAttr("changed", String.Empty);
            }
        }

        /// <summary>
        /// Matches dyn_calc elements in the header only while the header carries 'changed'.
        /// Removing the mark after recalculating stops the work from repeating.
        /// </summary>
        [Event("#other_order_info[changed] [dyn_calc]", 1u, 65540u)]
        private void OnClickCalcData()
        {
            RefreshSettleOrder(false);
            otherSettleInfo.RemoveAttr("changed");
        }

        /// <summary>
        /// Sums total_price over the non-header rows into total_cost; with refreshAll set, each
        /// line's total_price is first rebuilt from price times settle_num.
        /// </summary>
        private void RefreshSettleOrder(bool refreshAll)
        {
            decimal totalCost = 0;
            ForEach((e) =>
            {
                if (refreshAll)
                {
                    e.Field("total_price").Value = ModelUtils.ToAmount(e.Field("price").DecimalValue * e.Field("settle_num").DecimalValue);
                }
                totalCost += e.Field("total_price").DecimalValue;
            }, "#goods_list >tr:not(.header)");
            otherSettleInfo.Field("total_cost").SetValue(totalCost);
        }
    }
}
