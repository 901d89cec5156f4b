/*
 * Lists purchase return orders and runs the commands that change them. OnLoad reads custom column
 * headers, attaches the bottom tab lists to server queries, keeps one of two multi-warehouse
 * blocks based on a config flag, applies filters passed in by an opening window, and then runs the
 * first search. Selecting a row fills the flag selector and note counter and binds whichever
 * bottom tab is expanded through OnBindTab. Most status commands go through BatchProcess: it takes
 * the selected ids, asks for confirmation, calls a server procedure, rebinds those rows and shows
 * any failure rows in an ErrorListWindow. That window is kept in errorWin, and OnUnload ends it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using static CommonUtil.ExtensionMethods;  //解决导入的三方类库与Htmlayout冲突问题

namespace LorreZo.Control
{
    [Window(View = "purchase/purchase_return/purchase_return_mgr.html", Title = "采购退货单管理", Width = 900, Height = 600, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    internal class PurchaseReturnMgrWindow : BaseWindow<Dictionary<string, object>>
    {

        /// <summary>
        /// Each error display replaces the window held here, so only the latest error list is ended
        /// in OnUnload.
        /// </summary>
        private ErrorListWindow errorWin;/* * 标记 */
        /// <summary>
        /// Header maps for custom columns, filled in OnLoad before anything binds; the search and
        /// the detail tab pass them so the custom columns get values.
        /// </summary>
        private Dictionary<string, string> purchaseReturnCustHeaders;
        private Dictionary<string, string> purchaseReturnSpecCustHeaders;

        /// <summary>
        /// The steps run in a fixed order: headers first, because the attach and search calls use
        /// them; then the filter values; and the search last, so it includes those filters.
        /// </summary>
        protected override void OnLoad()
        {

            //采购退货单自定义列
            purchaseReturnCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_PROP, "prop", string.Empty, string.Empty, true);
            //采购退货单明细 自定义列
            purchaseReturnSpecCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_GOODS_PROP, "prop", "#return_spec_prop", string.Empty, true);
            // 采购退货单详情
            Q("#purchase_return_detail_list").Xcall("attach2", "purchase.PurchaseReturn.getDetailByReturnID", purchaseReturnSpecCustHeaders);
            // 便签
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            // log
            Q("#purchase_return_log_list").Xcall("attach", "purchase.PurchaseReturn.getLog");
            // 物流信息
            Q("#stockout_logistics_list").Xcall(
                "attach",
                "wms.stockout.PurchaseReturn.getStcokinLogisticInfo"
            );

            // A missing setting reads as false. Exactly one of the two blocks is destroyed, so
            // only the section matching the setting stays in the page.
            bool mulWar = ExtensionMethods.ToBool(DB.Cfg.Get("purchase_return_alloc_multiple_warehouses", false));
            if (mulWar)//开启多仓库
            {
                Q("#is_not_mul_war").Destroy();
            }
            else
            {
                Q("#is_mul_war").Destroy();
            }
            //打开出库成本调整页面传过来的
            if (args != null && args.ContainsKey("status"))
            {
                // Only the presence of status selects this branch. Unlike status, warehouse_id is
                // read without a default, so the opening window is expected to pass it as well.
                Q("[qp=status]").SetValue(args.GetValue("status", string.Empty), true);
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"], true);
            }
            //打开出库单管理-->STC 结算状态未结算，部分结算
            else if (args != null && args.ContainsKey("settle_status"))
            {
                // The settle filter is fixed to "1,2" whatever value was passed; only the presence
                // of the settle_status key matters here.
                Q("[qp=settle_status]").SetValue("1,2", true);
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"], true);
            }
            // Runs after the filter values are set, so the first page already reflects them.
            OnClickSearch();
        }


        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Gathers every element marked with qp inside the filter bar into the query
            // parameters.
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#purchase_return_list").DbPageBind2("purchase.PurchaseReturn.query", purchaseReturnCustHeaders, args);
            // Clears the note counter so it does not keep a count that belongs to a row from the
            // previous result.
            Q("#note_count").SetValue(string.Empty, true);
        }

        /// <summary>
        /// 通过采购退货单号/采购单号查询
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_search_by_purchaseReturnNo,#btn_search_by_purchaseNo")]
        private void OnClickSearchByPurchaseReturnNo(Element e)
        {
            // no_type becomes 1 for return numbers and 2 for purchase numbers. It is sent to the
            // query as import_no_type so the server knows which column the imported numbers match.
            int no_type = 0;
            string id = e.Attr("id");
            string column_name = string.Empty;
            string title = string.Empty;

            if (id == "btn_search_by_purchaseReturnNo")
            { 
                no_type = 1;
                title = "导入采购退货单号";
                column_name = "采购退货单号";
            }
            else if (id == "btn_search_by_purchaseNo")
            {
                no_type = 2;
                title = "导入采购单号";
                column_name = "采购单号";
            }

            var param = new ExcelColumnImportParams()
            {
                Title = title,
                ColumnName = column_name,
                MaxCharCount = 39
            };

            // A result of 1 means the import dialog was confirmed and param.ColumnData holds the
            // imported numbers.
            var code = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (code == 1)
            {
                var args = new Dictionary<string, object>();
                args.Add("import_no_type", no_type);
                // Unlike OnClickSearch, this bind sends no filter bar values and no custom
                // headers, only import_no_type and the imported number list.
                Q("#purchase_return_list").DbPageBind("purchase.PurchaseReturn.query", args, param.ColumnData);
            }
        }


        /// <summary>
        /// 选中的订单改变时
        /// </summary>
        [ClickTR("#purchase_return_list")]
        private void OnSelectedOrder()
        {
            // No checked row means there is nothing to show. The counter is cleared and no tab is
            // bound.
            var tr = Q("#purchase_return_list > tr:checked");
            if (tr == null)
            {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }
            int returnId = tr.RecId();
            //标记
            var flagId = tr.GetData("flag_id", 0);
            // The flag selector follows the row's flag_id; a row without one selects 0.
            Q("#return_flag").SetValue(flagId, true);
            var noteCount = tr.GetData("note_count", 0);
            // A count of 3 shows "3", while 0 shows an empty label rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            // BindTab calls OnBindTab for the currently expanded tab, passing this return id.
            this.BindTab("#bottom_tabs", OnBindTab, returnId);
        }
        /// <summary>
        /// 切换到其他页签时，如果有选中主单据，则对展开的单据详情进行绑定
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Reuses the selection handler so the newly expanded tab is bound for the current row;
            // with no row checked it only clears the note counter.
            OnSelectedOrder();
        }

        /// <summary>
        /// 加载单据详情
        /// </summary>
        /// <param name="name"></param>
        /// <param name="el"></param>
        /// <param name="returnID"></param>
        private void OnBindTab(string name, Element el, int returnID)
        {
            // The case labels are tab names. An unknown tab binds nothing. The detail list uses
            // DbBind2 with the custom headers so custom spec columns are filled.
            switch (name)
            {
                case "purchase_return_detail":
                    el.Q("#purchase_return_detail_list").DbBind2 ("purchase.PurchaseReturn.getDetailByReturnID", purchaseReturnSpecCustHeaders, returnID);
                    break;
                case "purchase_return_log":
                    //log
                    Q("#purchase_return_log_list").DbBind("purchase.PurchaseReturn.getLog", returnID);
                    break;
                case "note_list":
                    //便签列表
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)CommonNoteType.PURCHASE_RETURN, returnID);
                    break;
                case "stockout_logistics":
                    Q("#stockout_logistics_list").DbBind("wms.stockout.PurchaseReturn.getStcokinLogisticInfo", returnID);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 采购退
        /// 退货单双击修改
        /// </summary>
        [DblClickTR("#purchase_return_list")]
        private void OnSelectedDClick()
        {
            // Double-clicking a row opens the return in the edit window.
            var tr = Q("#purchase_return_list > tr:checked");
            if (tr == null)
            {
                Alert("未选中列表！");
                return;
            };
            var status = tr.GetData("status", 0);
            int returnId = tr.RecId();
            //权限检查
            if (status == (int)PurchaseReturnStatus.WAIT_CHECK)
            {
                var idList = new List<int>() { returnId };
                // A non-empty result is a list of failure rows. They are shown, and the editor is
                // not opened.
                var rightList = DB.Call("purchase.PurchaseReturn.batchRightsCheck", idList) as IList;
                if (rightList != null && rightList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "采购退货单权限校验失败",
                        Key = "order_id",
                        Head = new TupleList
                    {
                        { "order_no", "采购退货单编号"},
                        { "error", "错误原因"}
                    },
                        Rows = rightList
                    });
                    return;
                }
            }
            var args = new PurchaseOrderReturnParam { returnId = returnId };
            // A result of 1 means the order was saved. Only that row is re-read and rebound in
            // place, so the list keeps its page and selection.
            var code = DoModal<PurchaseReturnNewWindow, PurchaseOrderReturnParam>(null, args);
            if (code == 1)
            {
                var allFields = DB.Row("purchase.PurchaseReturn.queryOne", returnId);
                tr.Bind(allFields, "return_id", "purchase.PurchaseReturn.query");
            }
        }

        /// <summary>
        /// 采购退货单标记
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The flag dialog's result is ignored; the selector and the menu are refreshed either
            // way, because the dialog can change the flag list.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PURCHASE_RETURN);
            Q("#return_flag").DbRefresh();
            //更改菜单的值
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// 标记
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#return_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChgPurchaseFlag(Element e)
        {

            // Serves both the flag selector and the menu items. For the selector, picking an
            // option marked unuse resets it to 0 and stops. Menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }
            if (!Confirm("确定修改采购退货单标记吗？"))
            {
                return;
            }
            var sel = Q("#purchase_return_list").SelectedRowsId(false);
            if (sel.Count == 0)
            {
                Alert("请选择采购退货单");
                return;
            }
            // Menu items carry the flag in their value attribute, so an item with value 5 sets
            // flag 5; the selector supplies its own integer value.
            int flag_id = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            DB.Exec("purchase.PurchaseReturn.changeFlag", sel, flag_id);
            // Only the changed rows are re-queried, so the user's selection survives.
            RefreshSelectedOrders(sel);
        }
        /// <summary>
        /// 打开采购退单菜单时，需要更改一些内容
        /// </summary>
        /// <param name="e"></param>
        [UpdatePopupUI("#purchase_return_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // Runs before the context menu opens. With no checked row the menu items keep whatever
            // states they had.
            var sel = Q("#purchase_return_list > tr:checked");
            if (sel == null)
            {
                Alert("请选中要操作的行!");
                return;
            }
            //先将所有的菜单设置为不可用，后面在放开需要的功能 
            e.ForEach(it => it.SetState(ElementState.STATE_DISABLED), "#mnu_check,#mnu_uncheck,#mnu_edit,#mnu_resume,#mnu_cancel,#mnu_submit,#mnu_stopwait,#mnu_reserve_stock,#mnu_append_remark");
            var status = sel.GetData("status", 0);
            var stockoutStatus = sel.GetData("stockout_status", 0);
            //已提交
            if (status == (int)PurchaseReturnStatus.WAIT_CHECK)
            {
                e.ForEach(it => it.SetState(0, ElementState.STATE_DISABLED), "#mnu_cancel,#mnu_submit");
            }//已审核
            else if(status == (int)PurchaseReturnStatus.CHECKED)
            {
                e.ForEach(it => it.SetState(0, ElementState.STATE_DISABLED), "#mnu_check,#mnu_edit");
            }
            else if(status == (int)PurchaseReturnStatus.ALREADY_OUT && stockoutStatus == (int)PurchaseReturnStockoutStatus.WAIT_OUT)//待出库
            {
                e.ForEach(it => it.SetState(0, ElementState.STATE_DISABLED), "#mnu_uncheck,#mnu_reserve_stock");
            }
            else if (status == (int)PurchaseReturnStatus.UNCHECK)//已作废
            { 
                e.Q("#mnu_resume").SetState(0, ElementState.STATE_DISABLED);
            }

            // Checked apart from status, so stop-wait can be enabled on top of any branch above.
            if (stockoutStatus == (int)PurchaseReturnStockoutStatus.STOCKIN_ING)
            {
                e.Q("#mnu_stopwait").SetState(0, ElementState.STATE_DISABLED);
            }

            // Append remark is enabled for shipped or finished orders. For ALREADY_OUT this adds
            // to what the branch above enabled.
            if (status == (int)PurchaseReturnStatus.ALREADY_OUT || status == (int)PurchaseReturnStatus.FINISHED)
            {
                e.Q("#mnu_append_remark").SetState(0, ElementState.STATE_DISABLED);
            }

        }
        /// <summary>
        /// 创建采购单
        /// </summary>
        [Command("#mun_create_purchase")]
        void OnClickCreatePurchase()
        {
            // Only visible checked rows count, so rows hidden by the list are not turned into a
            // purchase order.
            var sel = Q("#purchase_return_list").Fields("tr:checked:not([hidden])", "rec_id", "warehouse_id", "provider_id");
            var ids = new List<int>();
            //校验
            if (sel.Count == 0)
            {
                Alert("请选择采购退货单");
                return;
            }
            var warSet = new HashSet<int>();
            // -1 stands for "no provider seen yet": the first row sets it, and any later row with
            // a different provider stops the whole operation.
            int provider_id = -1;
            foreach (var r in sel)
            {
                ids.Add(r["rec_id"].ToInteger());
                var providerId = r["provider_id"].ToInteger();
                if (provider_id == -1)
                {
                    provider_id = providerId;
                }
                else if (provider_id != providerId)
                {
                    Alert("请选择相同供应商的采购退货单!");
                    return;
                }
                var war = r["warehouse_id"].ToInteger();
                if (!warSet.Contains(war))
                {
                    warSet.Add(war);
                }
            }

            // After the loop warehouseId is the last warehouse enumerated. With exactly one
            // warehouse, that is the warehouse of all the selected rows.
            var warehouseId = -1;
            foreach (var war in warSet)
            {
                warehouseId = war;
            }
            //多个收货仓库需选择收货仓库否则报错
            if (warSet.Count > 1)
            {
                var df = new SelectInput { heighTitle = "请选择收货仓库", Title = "收货仓库:", BindSQL = "setting.Warehouse.mine" };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { df }) != IDOK)
                {
                    Alert("未选择仓库");
                    return;
                }
                warehouseId = df.Value;
            }


            //获取选择的退货单商品
            var _sel = DB.Rows("purchase.PurchaseReturn.getDetailByReturnIds", ids);

            //获取商品与数量的关系
            var specInfo = new Dictionary<int, decimal>();
            // Quantities are summed per spec across all selected returns. If spec 10 has 2 in one
            // return and 3 in another, specInfo[10] is 5.
            foreach (var s in _sel)
            {
                int specId = s["spec_id"].ToInteger();
                decimal num = s["num"].ToDecimal(0);
                specInfo[specId] = specInfo.GetValue(specId, 0m) + num;
            }

            var args = new PurchaseOrderParam
            {
                warehouseID = warehouseId,
                providerID = provider_id,
                specInfo = specInfo,
                isFromReturn = true
            };

            // The dialog result is ignored and the return list is not refreshed, because creating
            // a purchase order does not change these rows here.
            DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, args);
        }


        /// <summary>
        /// Each status command below only passes BatchProcess a procedure name, a confirmation text
        /// and an error list title.
        /// </summary>
        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        private void OnClickSumbit()
        {
            BatchProcess("purchase.PurchaseReturn.submit", "确定提交选中的退货单吗？", "退货单提交失败原因");
        }

        [Command("#mnu_check")]
        [Click("#btn_check")]
        private void OnClickReturnCheck()
        {
            BatchProcess("purchase.PurchaseReturn.check", "确定审核选中的退货单吗？", "退货单审核失败原因");
        }

        [Command("#mnu_uncheck")]
        [Click("#btn_uncheck")]
        void OnClickUnCheck()
        {
            BatchProcess("purchase.PurchaseReturn.uncheck", "确定反审核选中的退货单吗？", "退货单反审核失败原因");
        }


        [Command("#mnu_edit")]
        [Click("#btn_edit")]
        private void OnClickEdit()
        {
            BatchProcess("purchase.PurchaseReturn.reEdit", "确定将选中的退货单返回编辑吗？", "退货单返回编辑失败原因");
        }

        [Command("#mnu_cancel")]
        [Click("#btn_cancel_payment")]
        void OnClickCancel()
        {
            BatchProcess("purchase.PurchaseReturn.cancel", "确定取消选中的退货单吗？", "退货单取消失败原因");
        }


        [Command("#mnu_resume")]
        [Click("#btn_resume")]
        void OnClickResume()
        {
            BatchProcess("purchase.PurchaseReturn.resume", "确定恢复选中的退货单吗？", "退货单恢复失败原因");
        }


        [Command("#mnu_push_wms")]
        void OnClickPushWms()
        {
            // The WMS commands also pass a success text, which is shown only when the call returns
            // no failure rows.
            BatchProcess("purchase.PurchaseReturn.pushToWms", "确定推送到WMS吗？", "推送WMS失败的原因", "推送WMS成功!");
        }

        [Command("#mnu_cancel_wms")]
        void OnClicCancelWms()
        {
            BatchProcess("purchase.PurchaseReturn.revertFromWms", "确定从WMS撤回吗？", "撤回失败的原因", "从WMS撤回成功!");
        }

        /// <summary>
        /// 同步单据
        /// 退货单管理菜单项
        /// “查询WMS单据”
        /// 入口函数
        /// 取得选择的行
        /// </summary>
        [Command("#mnu_query_wms")]
        void OnClickQueryWms()
        {
            BatchProcess("purchase.PurchaseReturn.queryFromWms", "确定WMS单据查询吗？", "WMS单据查询失败原因", "WMS单据查询成功");
        }

        /// <summary>
        /// 更新数据 并设置选中行
        /// </summary>
        /// <param name="ids"></param>
        private void RefreshSelectedOrders(List<int> ids)
        {
            // Re-queries the given ids by return_id and rebinds only those rows, keeping their
            // selection.
            this.RebindSelected("#purchase_return_list", "purchase.PurchaseReturn.querySomeOrderInfo", "return_id", ids, "purchase.PurchaseReturn.query");
        }


        /// <summary>
        /// 审核/反审核/提交/审核/取消/反取消
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="tip"></param>
        /// <param name="error"></param>
        /// <param name="success"></param>
        private void BatchProcess(string sql, string tip, string error, string success = null)
        {
            // Every command built on this method acts on the current multi-row selection; nothing
            // is called when it is empty.
            var sel = Q("#purchase_return_list").SelectedRowsId(false);
            if (sel.Count == 0)
            {
                Alert("请选择采购退货单");
                return;
            }
            // An empty tip skips the confirmation and the call runs directly.
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }
            // The procedure returns one row for each failed order, with order_id, order_no and
            // error; null or empty means all of them succeeded.
            var rows = DB.Call(sql, sel) as IList;
            // Rows are refreshed before any errors are shown, so orders that did succeed already
            // show their new state even when others failed.
            RefreshSelectedOrders(sel);
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "采购退货单编号"},
                        { "error", "错误原因"}
                    },
                    Rows = rows
                });
            }
            else if (!string.IsNullOrEmpty(success))
            {
                Alert(success);
            }
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var orderIds = Q("#purchase_return_list").SelectedRowsId(false);
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的采购退货单");
                return;
            }
            // A single failed rights check stops the whole print; no order is printed.
            var rightList = DB.Call("purchase.PurchaseReturn.batchRightsCheck", orderIds) as IList;
            if (rightList != null && rightList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "采购退货单权限校验失败",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "采购退货单编号"},
                        { "error", "错误原因"}
                    },
                    Rows = rightList
                });
                return;
            }

            // Supplies print data to the print helper. The template and extra argument are not
            // used; only the order ids it passes are.
            Func<PrintTemplate, List<int>, object, IList> callback = (template, orderIds_, ext) =>
              {
                  return DB.Call("purchase.PurchaseReturn.getPrintData", orderIds_) as IList;
              };
            //商品信息自定义重构
            Func<IDictionary<string, object>, PrintData, string, PrintData> rePrintFunc = (order, printData, detailPrintName) =>
            {
                if (printData == null)
                {
                    return null;
                }

                var details = printData.Tables.GetValue(detailPrintName, null);//商品details
                IList<IDictionary<string, object>> details_goods = null;
                //对details调整 改造成新的表
                details_goods = new List<IDictionary<string, object>>();
                IDictionary<string, object> goodsInfo = null;
                foreach (var spec in details)
                {
                    if (goodsInfo != null && spec["goods_name"].Equals(goodsInfo["goods_spec_goods_name"]))
                    {
                        // The image comes from the first spec in the group that has one; once set,
                        // later images in the group are ignored.
                        if (goodsInfo.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !spec.GetValue("img_url", string.Empty).Equals(string.Empty))
                        {
                            goodsInfo.Add("goods_img_url", spec.GetValue("img_url", string.Empty));
                        }

                        // Each line is the spec name, an asterisk and the formatted num. The other
                        // columns grow line by line in the same order, so their lines match up.
                        goodsInfo["goods_spec_name_num"] = goodsInfo["goods_spec_name_num"] + "\n" + spec.GetValue("spec_name", string.Empty) + "*" + spec.GetValue("num", 0).ToGoodsNum();
                        goodsInfo["goods_spec_no_num"] = goodsInfo["goods_spec_no_num"] + "\n" + spec.GetValue("spec_no", string.Empty);
                        goodsInfo["goods_spec_code_num"] = goodsInfo["goods_spec_code_num"] + "\n" + spec.GetValue("spec_code", string.Empty);
                        goodsInfo["goods_spec_column_num"] = goodsInfo["goods_spec_column_num"] + "\n" + spec.GetValue("num", 0).ToGoodsNum();
                        goodsInfo["goods_spec_remark"] = goodsInfo["goods_spec_remark"] + "\n" + spec.GetValue("remark", string.Empty);
                    }
                    else if (goodsInfo == null || !spec["goods_name"].Equals(goodsInfo["goods_spec_goods_name"]))
                    {
                        goodsInfo = new OrderedDictionary<string, object>();
                        goodsInfo["goods_spec_goods_name"] = spec["goods_name"];
                        // A new group never has an image yet, so this test reduces to whether the
                        // current spec has one.
                        if (goodsInfo.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !spec.GetValue("img_url", string.Empty).Equals(string.Empty))
                        {
                            goodsInfo.Add("goods_img_url", spec.GetValue("img_url", string.Empty));
                        }
                        goodsInfo["goods_spec_name_num"] = spec.GetValue("spec_name", string.Empty) + "*" + spec.GetValue("num", 0).ToGoodsNum();
                        goodsInfo["goods_spec_no_num"] = spec.GetValue("spec_no", string.Empty);
                        goodsInfo["goods_spec_code_num"] = spec.GetValue("spec_code", string.Empty);
                        goodsInfo["goods_spec_column_num"] = spec.GetValue("num", 0).ToGoodsNum();
                        goodsInfo["goods_spec_remark"] = spec.GetValue("remark", string.Empty);

                        details_goods.Add(goodsInfo);
                    }
                }
                // The extra table is added only when there were detail rows, so templates that
                // reference it get it only then.
                if (details_goods != null && details_goods.Count > 0)
                {
                    printData.Tables.Add("details_goods", details_goods);
                }

                return printData;
            };
            //增量单据打印，点击“打印”，更新打印次数；点击“预览打印”，不更新打印次数
            bool increment = true;
            if (btn.Test("#btn_print_more"))
            {
                increment = false;
            }
            // The print log is written only when the helper reports that printing happened.
            if (PrintHelper.Print(this, "采购退货单", "purchase_return", orderIds, callback, increment, rePrintFunc))
            {
                DB.Call("purchase.PurchaseReturn.setPrintLog", orderIds);
            }
        }

        /// <summary>
        /// 添加便签
        /// </summary>
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            var tr = Q("#purchase_return_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择退货单");
                return;
            }
            var orderID = tr.RecId();
            var arg = new NoteEditParams { Type = (int)CommonNoteType.PURCHASE_RETURN, OrderId = orderID };
            //返回值等于1说明增加了一个便签，需要更新列表中的便签状态
            if (DoModal<NoteEditWindow, NoteEditParams>(null, arg) == IDOK)
            {
                Q($"#purchase_return_list > tr[rec_id={orderID}]").SetData("note_count", arg.NoteCount);
                Q("#note_count").SetValue(arg.NoteCount, true);
                //便签列表需要刷新
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// 修改便签
        /// </summary>
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            var tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择便签");
                return;
            }
            // Editing passes the note's id and current text. After OK only the note list is
            // refreshed, because the number of notes does not change.
            var arg = new NoteEditParams { NoteRecId = tr.RecId(), Message = tr.Field("message").Text };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, arg) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// 打开创建事务的窗口
        /// </summary>
        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            var tr = Q("#purchase_return_list > tr:checked");
            //有且仅能选中一个退货单
            if (tr == null)
            {
                Alert("请选择采购退货单");
                return;
            }
            // The new service case is linked to the return order and to the order's provider as
            // its target object.
            var args = new TaskParams();
            args.orderType = (int)CommonNoteType.PURCHASE_RETURN;
            args.orderID = tr.RecId();
            args.orderNO = tr.Field("return_no").StringValue;
            args.warehouseID = tr.GetData<int>("warehouse_id",0);
            args.objectId = tr.GetData<int>("provider_id", 0);
            args.objectName = tr.Field("provider_name").StringValue;
            args.objectType = (int)CTTargetType.Provider;
            DoModal<NewServiceCaseWindow, TaskParams>(null, args);
        }

        /// <summary>
        /// 打开查看事务的窗口
        /// </summary>
        [Command("#mnu_show_servicecase")]
        void OnCommandLookServiceCase()
        {
            var tr = Q("#purchase_return_list > tr:checked:not([hidden])");
            //有且仅能选中一个采购退货单
            if (tr == null)
            {
                Alert("请选择采购退货单");
                return;
            }

            // A null result means no service case exists for this order, and nothing is opened.
            var r = DB.Call("oa.Task.queryByTradeId", tr.RecId(), (int)CommonNoteType.PURCHASE_RETURN) as IDictionary<string, object>;
            if (r == null)
            {
                Alert("当前采购退货单不存在事务");
                return;
            }
            var args = new TaskParams();
            args.imageUrls = r["image_urls"].ToString();
            args.orderID = r["order_id"].ToInteger();
            args.orderType = (int)CommonNoteType.PURCHASE_RETURN;
            // isNewServiceCase false opens the existing case for viewing instead of creating one.
            args.isNewServiceCase = false;
            DoModal<NewServiceCaseWindow, TaskParams>(null, args);
        }

        /// <summary>
        /// 修改物流
        /// </summary>
        [Click("#btn_chg_logistics")]
        [DblClickTR("#stockout_logistics_list > tr")]
        void OnModifyLogistics()
        {
            var tr = Q("#stockout_logistics_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单物流");
                return;
            }

            //弹填写窗口
            var billNoInput = new TextInput
            {
                Title = "物流单号:",
                Value = tr.Field("logistics_no").Text
            };

            // Option 0, labelled "无", is added in front of the bound logistics companies so a row
            // can be saved without a company.
            var logisticField = new SelectInput 
            { 
                Title = "物流公司:", 
                Value = tr.GetData("logistics_id",0), 
                BindSQL = "setting.Logistics.purchaseList", 
                Options = new List<KeyValuePair<int, string>>() { new KeyValuePair<int, string>(0, "无") }
            };
            var result = DoModal<Heigh2TextInputWindow, InputField[]>(null, new InputField[] 
            {
                billNoInput,
                logisticField
            });

            if (result == 1)
            {
                //取得流水ID 即为 binding stockout_logistics_list.stockout_id 
                var stockoutId = tr.RecId();
                // Saves the chosen company id and tracking number, then refreshes the logistics
                // list to show them.
                DB.Call("wms.stockout.PurchaseReturn.updateLogisticsInfo", stockoutId, logisticField.Value, billNoInput.Value);
                Q("#stockout_logistics_list").DbRefresh();
            }
        }
        /// <summary>
        /// 停止等待
        /// </summary>
        [Command("#mnu_stopwait")]
        void OnStopWait()
        {
            // Built on BatchProcess without a success text, so success is silent and only failures
            // are shown.
            BatchProcess("purchase.PurchaseReturn.stopWait", "确定对选中采购退货单停止等待？", "停止等待失败");
        }

        /// <summary>
        /// 占用库存
        /// </summary>
        [Command("#mnu_reserve_stock")]
        void OnReserveStock()
        {
            // Works on one selected row only, unlike the batch commands.
            var sel = Q("#purchase_return_list").SelectedRow();
            if (sel == null)
            {
                Alert("请选择采购退货单");
                return;
            }
            if (!Confirm("确定对选中采购退货单占用库存？"))
            {
                return;
            }
            var rows = DB.Call("purchase.PurchaseReturn.reserveStock", sel.RecId()) as IList;
            // Failures are shown, but the row is refreshed either way so its stock state is
            // current.
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "库存占用失败",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "采购退货单编号"},
                        { "error", "失败原因"}
                    },
                    Rows = rows
                });
            }
            var idList = new List<int>();
            idList.Add(sel.RecId());
            RefreshSelectedOrders(idList);
        }

        /// <summary>
        /// 解除库存
        /// </summary>
        [Command("#mnu_release_stock")]
        void OnReleaseStock()
        {
            var sel = Q("#purchase_return_list").SelectedRow();
            if (sel == null)
            {
                Alert("请选择采购退货单");
                return;
            }
            if (!Confirm("确定此采购退货单解除库存占用？"))
            {
                return;
            }
            // The call's result is not checked; the row is refreshed to show whatever state the
            // server left.
            DB.Call("purchase.PurchaseReturn.releaseStock", sel.RecId());
            var idList = new List<int>();
            idList.Add(sel.RecId());
            RefreshSelectedOrders(idList);
        }

        /// <summary>
        /// 追加备注
        /// </summary>
        [Command("#mnu_append_remark")]
        void OnAppendRemark()
        {
            var listIds = Q("#purchase_return_list").SelectedRowsId(false);

            // An empty selection raises AlertException instead of calling Alert and returning.
            if (listIds == null || listIds.Count == 0)
            {
                throw new AlertException("请选择单据");
            }

            //填写追加备注
            var appendRemarkInput = new TextInput
            {
                Title = "请输入追加备注:",
            };
            var result = DoModal<TextInputWindow, InputField[]>(null, new InputField[]
            {
                appendRemarkInput
            });
            if (result != 1)
            {
                return;
            }
            // The text is trimmed, so input of only spaces counts as empty and nothing is sent.
            var appendRemark = appendRemarkInput.Value.Trim();

            //追加内容不为空，追加备注。
            if (string.IsNullOrEmpty(appendRemark))
            {
                return;
            }
            // The same remark is appended to every selected order; the procedure returns rows for
            // the orders that failed.
            IList errorList = DB.Call("purchase.PurchaseReturn.appendRemark", listIds, appendRemark) as IList;

            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "追加备注错误列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "采购退货单编号"},
                        { "error", "错误原因"}
                    },
                    Rows = errorList
                });
            }
            // Refreshed even when some orders failed, so the ones that got the remark show it.
            RefreshSelectedOrders(listIds);
        }

    }

}
