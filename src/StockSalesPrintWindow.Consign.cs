/*
 * Menu and button handlers of the advanced shipping window that act on the outbound orders
 * selected in tradeList. Most of them check the selection, optionally confirm or collect input
 * through a modal, call a named backend procedure through DB, then refresh the list and show any
 * returned failure rows in an ErrorListWindow stored in errorWin. Several error lists carry a
 * force button whose handler re-runs the same procedure on the rows ticked inside that list and
 * passes the new failures back to the same display method, so force retries can repeat until
 * nothing fails. The forceRevertPwdOpen and doRevert fields carry state between GetForceRevertPwd
 * and the revert retry.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    // 高级发货窗口
    partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        // 批量转波次
        [Htmlayout.Command("#mnu_wait_consign_to_man"), Htmlayout.Click("#mnu_wait_consign_to_man")]
        void OnWaitConsignToMan(Element e)
        {
            // The handler goes on only when getWarehouseId(true) returns true; otherwise it
            // returns without touching the selection.
            if (!getWarehouseId(true))
                return;
            // 获取选中的订单ID
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定将所选单据转待处理?"))
                return;
            // The procedure returns the orders it could not move as rows with order_id, order_no
            // and error, so an empty list means every selected order succeeded. The list is
            // refreshed before the failures are shown, so orders that did move already show their
            // new state.
            IList result = (IList)DB.Call("wms.stockout.Sales.toWaitMan", order_ids);
            tradeList.DbRefresh();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){Title="转待处理失败列表", Key="order_id", Head = { {"order_no", "出库单"}, {"error", "错误原因"}}, Rows = result});
            }
        }

        // 人工选择货区
        [Htmlayout.Command("#mnu_choose_zone_manual"), Htmlayout.Click("#mnu_choose_zone_manual")]
        void OnChooseZoneManual(Element e)
        {
            if (!getWarehouseId(true))
                return;
            // The ids sent to the backend come from SelectedRowsId, while the warehouse check
            // below reads the checked, visible rows of the same list.
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // 判断选中的单据是否同仓库，否则提示
            var warehouseIds = new List<int>();
            // Collects the distinct warehouse_id values of the checked rows; a row without that
            // data counts as warehouse 0. For example, rows from warehouses 3, 3 and 5 give [3,
            // 5], which fails the single-warehouse check.
            tradeList.ForEach((Element element) => {
                var wid = element.GetData<int>("warehouse_id", 0);
                if(!warehouseIds.Contains(wid))
                    warehouseIds.Add(wid);
            }, ":root > tr:checked:not([hidden])");
            if (warehouseIds.Count > 1)
            {
                Alert("所选单据不是同一仓库");
                return;
            }
            var zoneIds = new List<int>();
            // In mode 2 the user picks an ordered list of zones from the sequence window, which
            // returns several ids; any other mode picks a single zone. Both paths end in the same
            // list, so the backend call below always gets a list of zone ids.
            if(positionAllocationMode==2)
            {
                chooseZoneSequenceParams param = new chooseZoneSequenceParams()
                {
                    WarehouseId = warehouseIds[0],
                    Type = 1
                };
                // Cancelling either zone dialog leaves the handler before any backend call, so
                // nothing changes.
                if (this.DoModal<chooseZoneSequenceWindow, chooseZoneSequenceParams>(null, param) != IDOK)
                    return ;
                zoneIds = param.ZoneIds;
            }
            else
            {
                ZoneSelectParams param = new ZoneSelectParams()
                {
                    WarehouseId = warehouseIds[0]
                };
                if (this.DoModal<ZoneSelectWindow, ZoneSelectParams>(null, param) != IDOK)
                    return ;
                var zoneId = param.ZoneId;
                zoneIds.Add(zoneId);
            }
            // The selected order ids and the chosen zone list go together to the backend, which
            // returns the orders it could not update.
            var result = (IList)DB.Call("wms.stockout.Sales.chooseZoneManual", order_ids, zoneIds);
            tradeList.DbRefresh();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){Title="人工设置货区失败列表", Key="order_id", Head = { {"order_no", "出库单"}, {"error", "错误原因"}}, Rows = result});
            }
        }

        // 系统选择货区
        [Htmlayout.Command("#mnu_choose_zone_system"), Htmlayout.Click("#mnu_choose_zone_system")]
        void OnChooseZoneSystem(Element e)
        {
            if (!getWarehouseId(true))
                return;
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定对所选出库单重新进行系统选择货区吗?"))
            {
                return;
            }

            // The system picks the zones itself, so only the order ids are sent; failures come
            // back in the same order_no/error row shape as the other batch calls.
            IList result = (IList)DB.Call("wms.stockout.Sales.chooseZoneSystem", order_ids);
            tradeList.DbRefresh();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){Title="系统选择货区失败列表", Key="order_id", Head = { {"order_no", "出库单"}, {"error", "错误原因"}}, Rows = result});
            }
        }

        /// <summary>
        /// Clears the block on the given outbound orders; force is passed straight to the backend.
        /// When failures come back, an error list opens with a force-unblock button wired to
        /// unblockErrorHandle, so a forced retry can open the list again with whatever still fails.
        /// A null or empty result hides any open error list instead.
        /// </summary>
        void MakeStockoutOrderUnblock(List<int> ids, string error, bool force)
        {
            IList Rows = (IList) DB.Call("wms.stockout.Sales.clearBlock", ids, force);
            if (Rows != null && Rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){
                    Title=error,
                    Buttons = { {"btn_force_unblock", "强制取消拦截"} },
                    Key="order_id",
                    Head = { {"order_no", "出库单编号"}, {"error", "错误原因"}},
                    Click = new Action<Window, string>((self, btn) => unblockErrorHandle(self, btn)),
                   Rows = Rows
                });
            }
            else
            {
                HideErrorList();
            }
        }
        void unblockErrorHandle(Window self, string btnId)
        {
            // Only the force-unblock button is handled; any other button id falls through and does
            // nothing.
            switch (btnId)
            {
                case "btn_force_unblock":
                    // Only the rows the user ticked inside the error list are taken,
                    // not the main order list.
                    var ids = self.Q("#error_list").SelectedRowsId();
                    if (ids.Count == 0)
                    {
                        self.Alert("请选择订单");
                        return;
                    }
                    // The confirmation is asked by this window, not by the error list window that
                    // holds the ticked rows.
                    if(!Confirm("确定强制取消拦截？"))
                    {
                        return;
                    }
                    // Runs with force set to true, and then only the retried ids are refreshed in
                    // the main list, not the whole list.
                    MakeStockoutOrderUnblock(ids, "取消拦截错误列表", true);
                    RefreshSelectedTrades(ids, true);
                    break;
            }
        }

        /// <summary>
        /// One handler serves both the normal and the forced checkout menu items; it tells them
        /// apart by the id of the element that fired.
        /// </summary>
        [Htmlayout.Command("#mnu_checkout,#mnu_force_checkout"), Htmlayout.Click("#mnu_checkout,#mnu_force_checkout")]
        void OnChgStockoutCheckOut(Element e)
        {
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            var isForceCheckout = e.Attr("id") == "mnu_force_checkout";
            var pwd = new TextInput(){Title="强制签出密码:", Password=true};
            string pwdstr = string.Empty;
            // The password is asked only for the forced item. If that dialog is cancelled, pwdstr
            // stays empty and the checkout still goes on after the confirmation, with an empty
            // password.
            if (isForceCheckout && DoModal<TextInputWindow, InputField[]>(null, new InputField[]{pwd}) == IDOK)
            {
                pwdstr = pwd.Value;
            }
            if (!Confirm("确定签出订单吗？"))
                return;

            RowSet Rows = DB.Rows("wms.stockout.Sales.checkout", order_ids, pwdstr);
            // Only the selected rows are refreshed after checkout, not the whole list.
            RefreshSelectedTrades(order_ids, true);
            if (Rows.Count > 0)
            {
                // The forced-checkout title is used only when a password was actually entered; a
                // forced attempt with an empty password gets the ordinary failure title.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){
                    Title=isForceCheckout && !string.IsNullOrEmpty(pwdstr) ? "强制签出错误列表" : "签出失败原因",
                    Key="order_id",
                    Head = { {"order_no", "出库单号"}, {"error", "错误原因"}},
                   Rows = Rows
                });
            }
        }

        [Htmlayout.Command("#mnu_checkin"), Htmlayout.Click("#mnu_checkin")]
        void OnChgStockoutCheckIn(Element e)
        {
            // Check-in reuses the shared BatchProcess flow, given the procedure name, the
            // confirmation text and the error list title.
            BatchProcess("wms.stockout.Sales.checkin", "确定签入订单吗？", "订单签入失败原因");
        }

        [Htmlayout.Command("#mnu_batch_weighing"), Htmlayout.Click("#mnu_batch_weighing")]
        void OnBatchWeighing()
        {
            if (!getWarehouseId(true))
                return;
            var printFlag = true;
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择要批量称重的订单!");
                return;
            }
            // Sets printFlag to false when any checked, visible row has a logistics_print_status
            // of 0. The return inside the lambda only ends that callback for the current row, so
            // the scan goes on, but once the flag is false it stays false.
            tradeList.ForEach((element) =>
            {
                var print_status = element.GetData<int>("logistics_print_status", 0);
                if (print_status == 0)
                {
                    printFlag = false;
                    return;
                }

            }, ":root > tr:checked:not([hidden])");
            if ((!printFlag) && !Confirm("尚有未打印的物流单，是否继续操作？"))
            {
                return;
            }
            var weighParam = new DecimalInput() { Title = "重量(kg)" };
            // Packaging option -1 means leave the packaging unchanged and 0 means no packaging;
            // the other options are filled in from the goods.Goods.allPackage binding. The field
            // starts at -1, so leaving it untouched changes nothing.
            var inputPack = new SelectInput()
                    {
                        Title = "包装:",
                        BindSQL = "goods.Goods.allPackage",
                        Options = new List<KeyValuePair<int, string>>() { new KeyValuePair<int, string>(-1, "不做修改"),
                            new KeyValuePair<int, string>(0, "无包装") },
                        Value = -1
                    };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { weighParam, inputPack }) != IDOK)
            {
                return;
            }

            // The loading indicator is sized by the number of orders, and the finally block clears
            // it even if the backend call throws.
            onLoading(order_ids.Count);
            IList Rows = null;
            using (DB.Protect(false, 180 * 1000))
            {
                try
                {
                    // The last argument is the force flag: false on this first pass, true when the
                    // error list's force button retries.
                    Rows = (IList)DB.Call("wms.stockout.Sales.batchWeighing", order_ids, weighParam.Value, inputPack.Value, false);
                }
                finally
                {
                    unLoading();
                }
            }
            // Weight and packaging are passed on so that a forced retry from the error list reuses
            // exactly the values entered here.
            ShowWeighingErrorList(Rows, order_ids, weighParam.Value, inputPack.Value);
        }


        /// <summary>
        /// Bound only as a command, not as a click, unlike most handlers in this window.
        /// </summary>
        [Htmlayout.Command("#mnu_update_post_cost")]
        void OnUpdatePostCose()
        {
            var order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择单据!");
                return;
            }
            // Exactly one order is allowed, because the backend call below takes a single order
            // id, order_ids[0], with the new postage.
            if(order_ids.Count>1)
            {
                Alert("不支持批量更新!");
                return;
            }
            // The input starts at 0.1 and the entered value is sent unchanged.
            var postcost = new DecimalInput() { Title = "称重预估邮资:", Value = 0.1m };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { postcost }) != IDOK)
            {
                return;
            }

            DB.Call("wms.stockout.Sales.updatePostCost", order_ids[0], postcost.Value);
            Alert("更新成功!");
            RefreshSelectedTrades(order_ids, true);

        }

        /// <summary>
        /// Shared by the first weighing pass and every forced retry. A null or empty result means
        /// nothing failed, so any open error list is hidden; in both branches the weighed ids are
        /// refreshed in the main list.
        /// </summary>
        void ShowWeighingErrorList(IList rows, List<int> ids, decimal weight, int packageId)
        {
            if (rows == null || rows.Count == 0)
            {
                HideErrorList();
                RefreshSelectedTrades(ids, true);
                return;
            }

            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title="销售出库单批量称重",
                Key="order_id",
                Head={ {"order_no", "出库单信息"}, {"error", "错误原因"}},
                Buttons = { {"btn_force_weighing", "强制称重"} },
                Click = new Action<Window, string>((self, btn) => ErrorListConfirmHandle(self, btn, weight, packageId)),
                Rows = rows
            });
            RefreshSelectedTrades(ids, true);
        }

        void ErrorListConfirmHandle(Window self, string btnId, decimal weight, int packageId)
        {
            switch (btnId)
            {
                case "btn_force_weighing":
                    // Only the rows ticked inside the error list are retried; their new failures
                    // go back into ShowWeighingErrorList, which replaces the error list with a
                    // shorter one or hides it.
                    var ids = self.Q("#error_list").SelectedRowsId();
                    if (ids.Count == 0)
                    {
                        self.Alert("选择订单");
                        return;
                    }
                    IList Rows = null;
                    // Unlike the first pass, no loading indicator is shown around this retry.
                    using (DB.Protect(false, 180 * 1000))
                    {
                        Rows = (IList) DB.Call("wms.stockout.Sales.batchWeighing", ids, weight, packageId, true);
                    }
                    ShowWeighingErrorList(Rows, ids, weight, packageId);
                    break;
            }
        }

        [Htmlayout.Command("#mnu_direct_consign"), Htmlayout.Click("#mnu_direct_consign")]
        void OnDirectConsign()
        {
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择要发货的订单!");
                return;
            }
            if (!Confirm("确定直接出库吗？"))
                return;

            // The same DirectConsign path is used for the first attempt; forced retries go through
            // ConsignErrorListCallback instead.
            DirectConsign(order_ids);
        }

        [Htmlayout.Click("#btn_clear_template_mix")]
        void OnClearTemplateCacheMix()
        {
            // 清除现用的模板
            templates.Clear();
            // The local template cache and the print context are cleared first, so that the next
            // print does not reuse templates that the server cache clear below would make stale.
            printContext.Clear();

            // 清除数据库中缓存的模板
            DB.Call("setting.PrintTemplate.clearPrintTemplateCache");
            // Reloads the PrintSetting caches after the server-side cache has been cleared, so the
            // reload reads fresh templates.
            PrintSetting.reloadCaches();

            Alert("模板缓存清除成功!");
        }

         // 同波次订单通用查询
        [Htmlayout.Command("#mnu_query_cur_picklist"), Htmlayout.Click("#mnu_query_cur_picklist")]
        void OnQueryCurPicklist()
        {
            if (!getWarehouseId(true))
                return;

            // Only the first checked row is used, even when several are checked.
            Element tr = tradeList.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单");
                return;
            }
            string picklist_no = tr.Field("picklist_no").StringValue;
            if (string.IsNullOrEmpty(picklist_no))
            {
                Alert("该出库单没设置波次");
                return;
            }
            // The stockout number is read before the list is rebound, because rebinding replaces
            // the row elements and this value is the only way to find the same order again.
            string stockout_no = tr.Field("stockout_no").StringValue;

            Dictionary<string, object> query = new Dictionary<string, object>();
            query.Add("picklist_no", picklist_no);
            query.Add("status", 0);
            // The sales_print_is_query flag is set in LDB.Cfg right before the bind; the two other
            // same-group queries below set it the same way.
            LDB.Cfg["sales_print_is_query"] = 1;
            // The query holds only the picklist number and status 0, so it replaces whatever
            // filters were on the list.
            tradeList.DbPageBind("wms.stockout.Sales.query", query);

            // After rebinding, the first row with the remembered stockout number is scrolled into
            // view and checked again. If that order is not among the loaded rows, nothing ends up
            // checked.
            foreach (var row in tradeList.Rows())
            {
                if (row.Field("stockout_no").StringValue == stockout_no)
                {
                    row.ScrollToView();
                    row.SetState(ElementState.STATE_CHECKED);
                    break;
                }
            }
        }

        // 同批次订单通用查询
        [Htmlayout.Command("#mnu_query_cur_batch"), Htmlayout.Click("#mnu_query_cur_batch")]
        void OnQueryCurBatcho()
        {
            if (!getWarehouseId(true))
                return;

            Element tr = tradeList.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单");
                return;
            }
            string batch_no = tr.Field("batch_no").StringValue;
            if (string.IsNullOrEmpty(batch_no))
            {
                Alert("该出库单没设置批次");
                return;
            }
            string stockout_no = tr.Field("stockout_no").StringValue;

            Dictionary<string, object> query = new Dictionary<string, object>();
            query.Add("batch_no", batch_no);
            query.Add("status", 0);
            LDB.Cfg["sales_print_is_query"] = 1;
            // Same flow as the picklist query, but the list is filtered only by the batch number
            // and status 0.
            tradeList.DbPageBind("wms.stockout.Sales.query", query);

            foreach (var row in tradeList.Rows())
            {
                if (row.Field("stockout_no").StringValue == stockout_no)
                {
                    row.ScrollToView();
                    row.SetState(ElementState.STATE_CHECKED);
                    break;
                }
            }
        }

        // 相同货品订单通用查询
        [Htmlayout.Command("#mnu_query_cur_group_count"), Htmlayout.Click("#mnu_query_cur_group_count")]
        void OnQueryCurGroupCount()
        {
            if (!getWarehouseId(true))
                return;

            Element tr = tradeList.SelectedRow();
            if (tr == null)
            {
                Alert("请选择出库单！");
                return;
            }
            // An empty md5_str marks an order without the goods fingerprint that this query
            // matches on, and the query is refused.
            var md5String = tr.GetData("md5_str", string.Empty);
            if (string.IsNullOrEmpty(md5String))
            {
                Alert("老订单不支持相同货品订单查询");
                return;
            }
            string stockout_no = tr.Field("stockout_no").StringValue;

            // Unlike the picklist and batch queries, this one starts from the current filter bar
            // fields marked qp and adds md5_str to them, so the existing filters still apply.
            var query = this.ToQueryParam(".flat_bar", "[qp]");
            query["md5_str"] = md5String;
            LDB.Cfg["sales_print_is_query"] = 1;
            tradeList.DbPageBind("wms.stockout.Sales.query", query);
            foreach (var row in tradeList.Rows())
            {
                var idField = row.Field("stockout_no");
                // Rows without a stockout_no field are skipped, so the string compare below never
                // runs on a missing field.
                if (idField == null)
                    continue;
                if (idField.StringValue == stockout_no)
                {
                    row.ScrollToView();
                    row.SetState(ElementState.STATE_CHECKED);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the consign procedure with an empty password and a third argument of true, under
        /// DB.Protect with messagePumpDelayExecTime. The finally block clears the loading indicator
        /// even if the call throws, and the result goes to ShowConsignErrorList.
        /// </summary>
        void DirectConsign(List<int> orders)
        {
            onLoading(orders.Count);
            RowSet Rows;
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                try
                {
                    Rows = DB.Rows("wms.stockout.Sales.consign", orders, string.Empty, true);
                }
                finally
                {
                    unLoading();
                }
            }
            ShowConsignErrorList(Rows, orders);
        }

        /// <summary>
        /// Shared by the first consign attempt and every forced retry. When nothing fails, the
        /// whole list is refreshed and any error list is hidden.
        /// </summary>
        void ShowConsignErrorList(RowSet rows, List<int> ids)
        {
            if (rows.Count == 0)
            {
                tradeList.DbRefresh();
                HideErrorList();
                return;
            }
            var errorRows = rows.ToList();
            var successCount = ids.Count - rows.Count;
            // Large batches reload the whole list. Smaller ones just remove the rows of orders
            // that succeeded, for example 40 ids with 3 failures removes 37 rows and keeps the 3
            // failed rows on screen.
            if (successCount > 100 || ids.Count > 100)
            {
                tradeList.DbRefresh();//数量超过100时候，订单列表刷新一遍。性能考虑，下面的算法比较耗时
            }
            else
            {
                var err_ids = new HashSet<int>();
                if (rows != null && rows.Count != 0)
                {
                    foreach (Row r in rows)
                    {
                        var errorRow = (IDictionary<string, object>)r;
                        // Each failure row must carry an int order_id; these ids are kept out of
                        // the removal loop below.
                        int order_id = (int)errorRow["order_id"];
                        err_ids.Add(order_id);
                    }
                }
                foreach (var id in ids)
                {
                    if (err_ids.Contains(id))
                    {
                        continue;
                    }
                    // List rows are looked up by a rec_id attribute equal to the order id, so the
                    // row of every succeeded order is destroyed when it is present.
                    var tr = tradeList.Q(string.Format("tr[rec_id={0}]", id));
                    if (tr != null)
                    {
                        tr.Destroy();
                    }
                }
            }

            if (errorRows.Count > 0)
            {
                CommonUtil.TupleList btns = new CommonUtil.TupleList() { { "btn_force_check", "强制出库" } };
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){
                    Title="直接出库失败列表",
                    Key = "order_id",
                    Head = { {"order_name", "波次序号"}, {"order_no", "物流单"}, {"error", "错误信息"}},
                    Rows = errorRows,
                    RowTemplate = "#consign_error_temp",
                    Buttons = btns,
                    Click = ConsignErrorListCallback,
                    Params = new object[] { this }
                });
            }
        }
        /// <summary>
        /// Handles the force-consign button of the consign error list, working on the rows ticked
        /// inside that list.
        /// </summary>
        void ConsignErrorListCallback(Element cb, Window self, string btnId)
        {
            switch (btnId)
            {
                case "btn_force_check":
                    var ids = self.Q("#error_list").SelectedRowsId();
                    if (ids.Count == 0)
                    {
                        self.Alert("选择订单");
                        return;
                    }
                    var pwd = new TextInput(){Title="请输入强制发货的密码:", Password=true};
                    // The password dialog opens over the error list window, self, and cancelling
                    // it ends the handler with nothing retried.
                    if (DoModal<TextInputWindow, InputField[]>(self, null, new InputField[] { pwd }) == IDOK)
                    {
                        var forcePwd = pwd.Value;
                        RowSet Rows;
                        using (DB.Protect(true, messagePumpDelayExecTime))
                        {
                            // The forced call sends the ticked ids and the entered password,
                            // without the third argument used by DirectConsign; the new failures
                            // rebuild the error list through ShowConsignErrorList.
                            Rows = DB.Rows("wms.stockout.Sales.consign", ids, forcePwd);
                        }
                        ShowConsignErrorList(Rows, ids);
                    }
                    break;
            }
        }

        // 预同步物流
        [Htmlayout.Command("#mnu_pre_sync_logistic"), Htmlayout.Click("#mnu_pre_sync_logistic")]
        void OnCommandPreSyncLogistic(Element e)
        {
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择预同步物流的出库订单");
                return;
            }
            // The backend returns only failure rows. The order list is not refreshed here, either
            // on success or on failure.
            RowSet result = DB.Rows("wms.stockout.Sales.logisticsSync", order_ids);
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){
                    Title="预同步物流失败原因",
                    Key="order_id",
                    Head = { {"order_no", "出库单"}, {"error", "错误原因"}},
                   Rows = result
                });
            }
            else
            {
                Alert("预同步物流成功");
            }
        }

        // 预同步物流（线下）
        [Htmlayout.Command("#mnu_pre_sync_logistic_offline"), Htmlayout.Click("#mnu_pre_sync_logistic_offline")]
        void OnCommandPreSyncLogisticiOffline(Element e)
        {
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择线下预同步物流的出库订单");
                return;
            }
            // At most 500 orders per request; one more than that is refused before any dialog
            // opens.
            if (order_ids.Count > 500)
            {
                Alert("一次批量操作的上限为500单");
                return;
            }

            // 是否提示
            var logisticsSyncOfflineAlert = DB.Cfg.Get("logistics_sync_offline_alert", string.Empty);
            // The warning dialog is skipped only when the setting equals no_alert; an empty or any
            // other value shows it, and closing it without OK aborts the sync.
            if (logisticsSyncOfflineAlert == string.Empty || !logisticsSyncOfflineAlert.Equals("no_alert"))
            {
                if (this.DoModal<SalesLogisticsSyncOfflineAlertWindow, object>(null, new object()) != IDOK)
                    return;
            }

            // Failures are shown in the dedicated offline sync window rather than the shared error
            // list, and the handler returns whatever that window's result is.
            var result = (IList<object>)DB.Call("sales.LogisticsSync.logisticsSyncForOffline", order_ids);
            if (result.Count > 0)
            {
                if (this.DoModal<SalesLogisticsSyncOfflineWindow, IList<object>>(null, result) == IDOK)
                {
                    return ;
                }
            }
            else
            {
                Alert("线下预同步物流成功");
            }
        }


        // 重新物流同步
        [Htmlayout.Command("#mnu_sync_logistic_again"), Htmlayout.Click("#mnu_sync_logistic_again")]
        void mnuSyncLogisticAgain(Element e)
        {
            List<int> order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择重新物流同步的出库订单");
                return;
            }
            // Same 500-order cap as the offline sync, checked before the backend call.
            if (order_ids.Count > 500)
            {
                Alert("一次批量操作的上限为500单");
                return;
            }
            var result = (IList<object>)DB.Call("wms.stockout.Sales.logisticsSyncAgain", order_ids);
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){
                    Title="重新同步物流失败原因",
                    Key="order_id",
                    Head = { {"order_no", "出库单"}, {"error", "错误原因"}},
                   Rows = result
                });
            }
            else
            {
                Alert("重新同步物流成功");
            }
        }

        // 批量驳回
        [Htmlayout.Click("#btn_revert"), Htmlayout.Command("#mnu_revert")]
        void OnRevertCheck()
        {
            var order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择要驳回的出库单");
                return;
            }

            var param = new RejectedCheckParams()
            {
                Type = OPER_REASON_TYPE.SALES_REVERT,
                AllowZero = true
            };
            // The reason, target type and reserve-release choice are read from the dialog
            // parameters only after it closes with OK.
            if(DoModal<RejectedCheckWindow, RejectedCheckParams>(null, param) != IDOK)
            {
                return;
            }
            // The first revert passes a null password; only the force button of its error list
            // supplies one.
            MakeStockoutOrderRevert(order_ids, param.ReasonID, null, param.RevertToType, param.IsReleaseReserve);
        }

        // 回收子母单号
        [Htmlayout.Click("#mun_recyle_waybill"), Htmlayout.Command("#mun_recyle_waybill")]
        void OnRecyleSubParentWaybill()
        {
            var order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择要回收的出库单");
                return;
            }

            if (!Confirm("回收子母单，将回收该出库单上的所有子母物流单；回收同原始单号子母单，将回收所有相同原始单号上的所有子母物流单。确认回收？"))
                return;

            // One backend call recycles the waybills of all selected orders and returns the orders
            // that failed.
            RowSet Rows = DB.Rows("wms.stockout.Sales.recycleSubParentWaybill", order_ids);
            if (Rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "回收单号错误信息",
                    Key = "order_id",
                    Head = { { "order_no", "出库单" }, { "error", "错误原因" } },
                    Rows = Rows
                });
                // When any order fails, the handler returns here without refreshing the list; the
                // refresh below runs only after a full success.
                return;
            }
            else
            {
                Alert("回收成功");
            }
            tradeList.DbRefresh();
        }


        /// <summary>
        /// The whole revert, including the list update and the error list setup, runs inside
        /// DB.Protect with messagePumpDelayExecTime. The row-removal logic and the 100-order
        /// threshold work the same way as in ShowConsignErrorList.
        /// </summary>
        void MakeStockoutOrderRevert(List<int> orders, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                var Rows = DB.Rows("wms.stockout.Sales.revertToCheck", orders, reasonId, forcePwd, revertToType, isReleaseReserve);
                if (Rows.Count == 0)
                {
                    tradeList.DbRefresh();
                    HideErrorList();
                    return;
                }
                var errorRows = Rows.ToList();
                var successCount = orders.Count - Rows.Count;
                if (successCount > 100 || orders.Count > 100)
                {
                    tradeList.DbRefresh();//数量超过100时候，订单列表刷新一遍。性能考虑，下面的算法比较耗时
                }
                else
                {
                    var err_ids = new HashSet<int>();
                    if (Rows != null && Rows.Count != 0)
                    {
                        foreach (Row r in Rows)
                        {
                            var errorRow = (IDictionary<string, object>)r;
                            int order_id = (int)errorRow["order_id"];
                            err_ids.Add(order_id);
                        }
                    }

                    foreach (var id in orders)
                    {
                        if (err_ids.Contains(id))
                        {
                            continue;
                        }

                        var tr = tradeList.Q(string.Format("tr[rec_id={0}]", id));
                        if (tr != null)
                        {
                            tr.Destroy();
                        }
                    }
                }
                if (errorRows.Count > 0)
                {
                    CommonUtil.TupleList btns = new CommonUtil.TupleList() { { "btn_force_revert", "强制驳回" } };
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "出库单驳回失败列表",
                        Key = "order_id",
                        Head = { { "order_no", "出库单" }, { "error", "错误原因" } },
                        Rows = errorRows,
                        Buttons = btns,
                        Click = new Action<Window, string>((self, btn) => {
                            var ids = self.Q("#error_list").SelectedRowsId();
                            if (ids.Count == 0)
                            {
                                self.Alert("选择要驳回的订单");
                                return;
                            }

                            var pwd = GetForceRevertPwd();
                            // doRevert is set by GetForceRevertPwd, so it must be read after that
                            // call; when it is false the forced revert is skipped and the error
                            // list stays as it is.
                            if (doRevert)
                            {
                                MakeStockoutOrderRevert(ids, reasonId, pwd, revertToType, isReleaseReserve);
                            }
                        })
                    });
                }
            }
        }

        /// <summary>
        /// Returns the password for a forced revert and sets the doRevert field to say whether to
        /// go ahead. The password setting is read from the backend once and then kept in
        /// forceRevertPwdOpen for later calls.
        /// </summary>
        protected string GetForceRevertPwd()
        {
            if (!forceRevertPwdOpen.HasValue)
            {
                forceRevertPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_revert_pwd");
            }
            // When no revert password is configured, the value 1 is returned and the revert always
            // goes ahead without asking the user.
            if (!forceRevertPwdOpen.Value)
            {
                doRevert = true;
                return "1";
            }
            else
            {
                var pwd = new TextInput(){Title="请输入强制驳回密码:", Password=true};
                // Cancelling the password dialog sets doRevert to false and returns an empty
                // string.
                var isConfirm = DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwd }) == IDOK;
                doRevert = isConfirm;
                return isConfirm ? pwd.Value : string.Empty;
            }
        }

        // 一键转重排队
        [Htmlayout.Command("#mnu_move_to_queue"), Htmlayout.Click("#mnu_move_to_queue")]
        void OnMoveToQueue()
        {
            var order_ids = tradeList.SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择要转移的出库单");
                return;
            }

            if (!Confirm("确定将所选出库单转重新排队吗?"))
            {
                return;
            }
            // The list is refreshed before any failures are shown, the same pattern as the other
            // batch transfers.
            var result = (IList)DB.Call("wms.stockout.Sales.moveToQueue", order_ids);
            tradeList.DbRefresh();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams(){Title="转移失败列表", Key="order_id", Head = { {"order_no", "出库单"}, {"error", "错误原因"}}, Rows = result});
            }
        }
    }
}
