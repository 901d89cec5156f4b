/*
 * Drives a child window for managing JIT purchase orders (POs) and the pick orders created from
 * them. The PO list, the pick list and their bottom tabs are filled by named server queries
 * through DB.Call, DbBind and DbPageBind. Checking a PO row narrows the pick list to that PO's
 * po_no, and checking a pick row binds the pick tabs for that order. Menu commands and buttons act
 * on the checked rows, call a server procedure, then reload either the whole list or one row
 * through RefreshOrderTrById. Several batch actions show their per-order failures in an
 * ErrorListWindow kept in errorWin, which OnUnload ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Linq;
using System.Drawing.Imaging;

namespace LorreZo.Control
{
    /// <summary>
    /// Registers the window as a visible child that clips its children, lays it out from the JIT
    /// pick HTML view, and gives it a 1024 by 768 size.
    /// </summary>
    [WindowAttribute(Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, View = "sales/jit/jit_po_query.html", Title = "Jit拣货单管理", Width = 1024, Height = 768)]
    internal class JitPoQueryWindow : CommonPrintAbstractWindow
    {
        /// <summary>
        /// Reference to the most recent error list opened by this window. Each new error list
        /// replaces it, and OnUnload ends the one it holds.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// Bound to the #pick_list element. The handlers use this field and this.Q("#pick_list") to
        /// reach the same grid.
        /// </summary>
        [Bind("#pick_list")]
        private Element pickList;
        
        protected override void OnLoad()
        {
            // Pairs each list selector with the server query that fills it, covering the PO tabs,
            // the pick list and the pick tabs.
            this.BindAttach(new Dictionary<string, string>()
            {
                {"#un_pick_list","sales.jit.JitPo.getUnPickNumList"},
                { "#po_log_list", "sales.jit.JitPo.getPoLog" },
                { "#raw_pick_list", "sales.jit.JitPo.getRawOrderList" },
                { "#pick_list", "sales.jit.JitPo.queryOrderList" },
                { "#pick_detail_list", "sales.jit.JitPo.getOrderDetailList" },
                { "#pick_log_list", "sales.jit.JitPo.getOrderLog" },
                { "#lack_stock_list", "sales.jit.JitPo.getJitOrderStockLackSpec" }
            });
            // Fills the invalid-goods badge before the first PO search, so the count is current
            // when the window opens.
            this.RefreshInvalidGoodsNum();
            // Reuses the search handler so #po_list loads with the filter bar's initial values.
            this.OnClickPoSearch();
        }

        protected override void OnUnload()
        {
            // Only the error list held in errorWin is ended, with IDOK, when the page unloads.
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        #region PO事件
        /// <summary>
        /// Runs before the pick-list context menu appears. It enables or disables each item from
        /// the checked row's status and stockout_status.
        /// </summary>
        [UpdatePopupUI("#menu_pick_list")]
        private void OnInitPopupMenu(Element e)
        {
            Element row = this.Q("#pick_list >tr:checked");
            // If no row is checked, nothing is changed and each item keeps its previous state.
            if (row != null)
            {
                // Missing data attributes default to 0. Every status-gated item below needs status
                // 10 or higher, so a row without a status disables them all.
                int status = row.GetData("status", 0);
                int stockoutStatus = row.GetData("stockout_status", 0);
                // Reject-to-check is enabled only for status 20 combined with stockout_status 0 or
                // 1.
                e.ForEach(el => el.ChangeState(status != 20 || (stockoutStatus != 1 && stockoutStatus != 0), ElementState.STATE_DISABLED, true), "#mnu_reject_to_check");
                // Check, force check, merge, split and the warehouse items need status exactly 10,
                // which the alerts elsewhere call pending check.
                e.ForEach(el => el.ChangeState(status != 10, ElementState.STATE_DISABLED, true), "#mnu_pick_check,#mnu_pick_force_check,#mnu_pick_merge,#mnu_pick_split,#mnu_warehouse,#mnu_refresh_warehouse");
                // Example: status 20 with stockout_status 2 enables a new stockout, while
                // stockout_status 3 disables it.
                e.ForEach(el => el.ChangeState((status < 20) || (stockoutStatus != 1 && stockoutStatus != 2), ElementState.STATE_DISABLED, true), "#mnu_stockout_new");
                // Getting a delivery number is enabled for status 20 to 30 inclusive.
                e.ForEach(el => el.ChangeState((status < 20 || status > 30), ElementState.STATE_DISABLED, true), "#mnu_delivery_get");
                // Order relation and new delivery accept a wider range, status 10 to 30 inclusive.
                e.ForEach(el => el.ChangeState((status < 10 || status > 30), ElementState.STATE_DISABLED, true), "#mnu_order_relation");
                e.ForEach(el => el.ChangeState((status < 10 || status > 30), ElementState.STATE_DISABLED, true), "#mnu_delivery_new");
                e.ForEach(el => el.ChangeState((status < 20 || status > 30), ElementState.STATE_DISABLED, true), "#mnu_goods_push");
                // Delivery confirm needs status 20 to 30 and stockout_status 2 or 3. For example,
                // status 30 with stockout_status 1 stays disabled.
                e.ForEach(el => el.ChangeState((status < 20 || status > 30 || (stockoutStatus != 2 && stockoutStatus != 3)), ElementState.STATE_DISABLED, true), "#mnu_delivery_conform");
            }
        }

        /// <summary>
        /// Also fires when the shop selector changes, so switching shop reloads the PO list.
        /// </summary>
        [Click("#po_show #btn_search"), SelectChanged("#vip_shop_sel")]
        private void OnClickPoSearch()
        {
            // Collects every element with a qp attribute in the PO filter bar into the query
            // parameters.
            Dictionary<string, object> cond = this.ToQueryParam("#po_show>.flat_bar", "[qp]");
            Element query_pick_list_el = this.Q("#po_list");
            query_pick_list_el.DbBind("sales.jit.JitPo.queryPoList", cond);
        }
        [Click("#pick_show #btn_search")]
        private void OnClickPickSearch()
        {
            Dictionary<string, object> cond = this.ToQueryParam("#pick_show>.flat_bar", "[qp]");
            // If a PO row is checked, the pick search is limited to its po_no. Otherwise only the
            // filter bar and the shop apply.
            Element poListRow = this.Q("#po_list > tr:checked");
            if (poListRow != null)
            {
                string poNoList = poListRow.GetData("po_no", string.Empty);
                cond.Add("po_no_list", poNoList);
            }
            // Dictionary.Add throws on a duplicate key, so the pick filter bar must not already
            // yield po_no_list or shop_id.
            cond.Add("shop_id",this.QP("shop_id").Value);
            Element query_pick_list_el = this.Q("#pick_list");
            // The pick list is paged. Afterwards the detail and log lists are attached again to
            // their queries.
            query_pick_list_el.DbPageBind("sales.jit.JitPo.queryOrderList", cond);
            this.Q("#pick_detail_list").Xcall("attach", "sales.jit.JitPo.getOrderDetailList");
            this.Q("#pick_log_list").Xcall("attach", "sales.jit.JitPo.getOrderLog");
        }

        #region po视图中打印拣货单
         /// <summary>
         /// Sends the checked pick orders to the WMS through BatchProcess, with no force flag or
         /// password. Failures appear in an error list.
         /// </summary>
         [Command("#mnu_push_wms")]
        private void OnClickPushWms()
        {
            this.BatchProcess("sales.jit.JitPo.pushToWms", false, string.Empty, "确定推送到WMS吗？", "推送WMS失败的原因 :");
        }

        /// <summary>
        /// Reverts the checked pick orders from the WMS through the same batch runner, with its own
        /// confirmation and error title.
        /// </summary>
        [Command("#mnu_cancel_wms")]
        private void OnClickCancelWms()
        {
            this.BatchProcess("sales.jit.JitPo.revertFromWms", false, string.Empty, "确定从WMS撤回吗？", "从WMS撤回失败原因 :");
        }

        #endregion

       
        /// <summary>
        /// Runs when a PO row is clicked. It binds the PO tabs and reloads the pick list for that
        /// PO only.
        /// </summary>
        [ClickTR("#po_list")]
        private void OnClickPoList()
        {
            Element row = this.Q("#po_list > tr:checked");
            if (row == null)
            {
                return;
            }
            string poNo = row.GetData("po_no", string.Empty);
            int poId = row.RecId();

            // Passes the PO number and id to BindTab. OnBindPoTab then uses whichever one a tab
            // needs.
            this.BindTab("#po_bottom_tabs", this.OnBindPoTab, poNo, poId);
            // Unlike OnClickPickSearch, shop_id is not added here. The pick list is filtered by
            // the pick filter bar and this PO.
            Dictionary<string, object> cond = this.ToQueryParam("#pick_show>.flat_bar", "[qp]");
            cond.Add("po_no_list", poNo);
            Element query_pick_list_el = this.Q("#pick_list");
            query_pick_list_el.DbPageBind("sales.jit.JitPo.queryOrderList", cond);
        }


        #region po底部的tab绑定事件


        /// <summary>
        /// BindTab callback for the PO tabs. The log tab queries by PO id, the un-picked tab
        /// queries by PO number, and any other tab name binds nothing.
        /// </summary>
        private void OnBindPoTab(string name, Element el, string poNo, int poId)
        {
            switch (name)
            {
                case "po_log":
                    Q("#po_log_list").DbBind("sales.jit.JitPo.getPoLog", poId);
                    break;
                case "un_pick":
                    Q("#un_pick_list").DbBind("sales.jit.JitPo.getUnPickNumList", poNo);
                    break;
            }
        }
               
        /// <summary>
        /// BindTab callback for the pick tabs. It receives the order id and the source tids in the
        /// order they were passed to BindTab.
        /// </summary>
        private void OnBindPickTab(string name, Element el, int orderId, string srcTid)
        {
            switch (name)
            {
                case "pick_detail":
                    // The detail list and the stock-shortage list are paged by order id, while the
                    // raw order list is keyed by the src_tids string.
                    Q("#pick_detail_list").DbPageBind("sales.jit.JitPo.getOrderDetailList", orderId);
                    break;
                case "pick_log":
                    Q("#pick_log_list").DbBind("sales.jit.JitPo.getOrderLog", orderId);
                    break;
                case "raw_pick":
                    Q("#raw_pick_list").DbBind("sales.jit.JitPo.getRawOrderList", srcTid);
                    break;
                case "lack_stock":
                    Q("#lack_stock_list").DbPageBind("sales.jit.JitPo.getJitOrderStockLackSpec", orderId);
                    break;
            }
        }
        #endregion PO事件

        #region 拣货单事件
        /// <summary>
        /// Binds the PO tabs again when their strip is expanded, using the checked PO row. With no
        /// row checked it does nothing.
        /// </summary>
        [Expanded("#po_bottom_tabs")]
        private void OnSwitchPoBottomTabs()
        {
            Element row = this.Q("#po_list > tr:checked");
            if (row == null)
            {
                return;
            }
            string poNo = row.GetData("po_no", string.Empty);
            int poId = row.RecId();

            this.BindTab("#po_bottom_tabs", this.OnBindPoTab, poNo, poId);
        }
        /// <summary>
        /// Delegates to the pick-row click handler, so expanding the pick tabs reloads them for the
        /// checked pick.
        /// </summary>
        [Expanded("#pick_bottom_tabs")]
        private void OnSwitchPickBottomTabs()
        {
            this.OnClickPickList();
        }

        [ClickTR("#pick_list")]
        private void OnClickPickList()
        {
            Element row = this.Q("#pick_list > tr:checked");
            if (row == null)
            {
                return;
            }
            string srcOrderId = row.GetData("src_tids", string.Empty);
            int orderId = row.RecId();

            // A pick row with an empty src_tids leaves the pick tabs unbound for that row.
            if (!string.IsNullOrEmpty(srcOrderId))
            {
                this.BindTab("#pick_bottom_tabs", this.OnBindPickTab, orderId, srcOrderId);
            }
        }

        [Click("#btn_invalid_goods")]
        private void OnQueryInvalidGoods()
        {
            // The badge count and the pick list are both reloaded when the modal returns, whatever
            // its result.
            this.DoModal<JitPickInvalidGoodsWindow, object>();
            this.RefreshInvalidGoodsNum();
            this.Q("#pick_list").DbRefresh();
        }
        protected void RefreshInvalidGoodsNum()
        {
            int invalidGoodsCount = (int)DB.Call("sales.jit.JitPo.getInvalidGoodsCount");
            // Zero shows an empty badge, 1 to 999 shows the exact number, and 1000 or more shows
            // the capped text. For example, 42 shows "42" and 1500 shows 999 with a plus sign.
            this.Q("#invalid_goods_num").SetValue(invalidGoodsCount > 0 ? invalidGoodsCount >= 1000 ? "999﹢" : invalidGoodsCount.ToString() : string.Empty,true);
        }

        #region 拣货单菜单
        [Command("#mnu_combinate_po")]
        private void OnClickPoMerge()
        {
            // Takes the ids of all selected PO rows. Only 2 to 15 are accepted, so 1 or 16 rows
            // are refused before any server call.
            List<int> recIdList = this.Q("#po_list").SelectedRowsId(false);
            if (recIdList.Count < 2)
            {
                Alert("请至少选择两个PO进行合并！", false);
                return;
            }
            if (recIdList.Count > 15)
            {
                Alert("选择的PO过多！目前只支持最多15个PO的组合", false);
                return;
            }
            DB.Call("sales.jit.JitPo.mergePo", recIdList);
            this.Q("#po_list").DbRefresh();
        }

        [Click("#btn_po_download")]
        private void PoDownLoad()
        {
            // The shop comes from the qp shop_id filter. A value of 0 means no shop is chosen and
            // stops the download.
            int shopId = this.Q("[qp=shop_id]").IntegerValue;
            if (shopId == 0)
            {
                Alert("请在左边选择框中选择相应的店铺！", false);
                return;
            }
            // The PO number is typed into a single-field modal. Cancelling returns without calling
            // the server.
            TextInput _po_no = new TextInput() { Title = "请输入PO编号" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { _po_no }) != IDOK)
            {
                return;
            }
            // The returned row is not used. Success is announced once the call returns.
            DB.Row("sales.jit.JitPo.downloadPo", shopId ,_po_no.Value);
            Alert("下载成功!", false);
            this.Q("#po_list").DbRefresh();
        }

        [Command("#mnu_create_pick")]
        private void PickCreate()
        {
            Element poListRow = this.Q("#po_list > tr:checked");
            if (poListRow == null)
            {
                Alert("选择Po单", false);
                return;
            }
            // The PO row must carry a non-zero shop_id and record id before the creation dialog
            // opens.
            int shopId = poListRow.GetData("shop_id", 0);
            if (shopId == 0)
            {
                Alert("Po单店铺为空", false);
                return;
            }
            int poId = poListRow.RecId();
            if (poId == 0)
            {
                Alert("po单不存在", false);
                return;
            }
            // A multi-select filled from the warehouse query, so its value is an array of
            // warehouse ids.
            MultipleSelectInput _warehouse = new MultipleSelectInput()
            { 
                Title = "唯品会送货仓库:" ,
                BindSQL = "sales.jit.JitWarehouse.getWarehouseColumnList"
            };
            // Type 0 means all kinds. Types 1, 2 and 3 select pick, replenishment and pre-transfer
            // orders, as their labels say.
            SelectInput _order_type = new SelectInput()
            {
                Title = "拣货单类型",
                Options = new List<KeyValuePair<int, string>>() 
                { 
                    new KeyValuePair<int, string>(0,"全部"),
                    new KeyValuePair<int, string>(1,"拣货单"),
                    new KeyValuePair<int, string>(2,"补货单"),
                    new KeyValuePair<int, string>(3,"预调拨单"),
                }
            };
            if (this.DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { _warehouse, _order_type }) != IDOK)
            {
                return;
            }

            int[] warehouse = _warehouse.Value;
            int type = _order_type.Value;
            int pickCount = 0;
            // The creation call runs inside a DB.Protect scope, which the using block disposes
            // even if the call throws.
            using (DB.Protect(true, 300000))
            {
                pickCount = DB.Call("sales.jit.JitPo.createPick", poId, warehouse, type).ToInteger();
            }    
            // Zero created orders gives a "nothing new" message instead of a count. The list is
            // reloaded in both cases.
            if (pickCount == 0)
            {
                this.Alert("没有新的拣货单");
            }
            else
            {
                this.Alert("成功创建" + pickCount + "条拣货单");
            }
            this.Q("#pick_list").DbRefresh();
        }

        [Command("#mnu_chg_warehouse li")]
        private void ChangeWarehouse(Element e)
        {
            // status and wrongMsg are captured by the callback. It records the message and returns
            // true at the first checked row whose status is not 10.
            bool status = true;
            string wrongMsg = string.Empty;
            this.ForEach(
                (element) =>
                {
                    int pickStatus = element.GetData("status", 0);
                    if (pickStatus != 10)
                    {
                        status = false;
                        wrongMsg = "只能在拣货单状态为待审核时修改发货仓库";
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }, "#pick_list>tr:checked:not(.header)");
            if (!status)
            {
                Alert(wrongMsg);
                return;
            }
            Element pick_list_el = this.Q("#pick_list");
            List<int> recIdList = pick_list_el.SelectedRowsId(false);
            // If any selected pick is linked to another, the user must confirm, because the prompt
            // says changing the warehouse removes the link.
            if ((bool)DB.Call("sales.jit.JitPo.existRelationOrder", recIdList))
            {
                if (!Confirm("该拣货单已存在关联关系，修改仓库会取消关联，确定要修改仓库吗？")) return;
            }
            // A clicked li carries the warehouse id in its value attribute. Any other element uses
            // its integer value. For example, value="7" gives 7 and a missing attribute gives 0.
            int warehouseId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Call("sales.jit.JitPo.changeWarehouse", warehouseId, recIdList);
            pick_list_el.DbRefresh();
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            Element pick_list_el = this.Q("#pick_list");
            List<int> recIdList = pick_list_el.SelectedRowsId(false);

            if (recIdList.Count == 0)
            {
                Alert("请选择要打印的拣货单！");
                return;
            }

            Element count = this.Q("#print_count");
            // More than 10 copies are refused before printing starts.
            int printCount = count.IntegerValue;
            if (printCount > 10)
            {
                Alert("打印份数不能大于10");
                return;
            }

            // Print data is fetched for the order ids that PrintHelper passes in. The template and
            // extra arguments are ignored.
            Func<PrintTemplate, List<int>, object, IList> printDataFunc = (template, orderIds, ext) =>
            {
                return (IList)DB.Call("sales.jit.JitPo.getPrintData", orderIds);
            };

            // #btn_print keeps quick printing on, and #btn_print_more turns it off.
            bool isQuick = true;
            if (btn.Test("#btn_print_more"))
            {
                isQuick = false;
            }
            PrintHelper.Print(this, "JIT拣货单", "sales_jit", recIdList, printDataFunc, isQuick, copies: printCount);
        }

        [Click("#btn_print_bar")]
        private void OnClickPrintTradeAll()
        {
            Element pick_list_el = this.Q("#pick_list");
            List<int> selOrderIdList = pick_list_el.SelectedRowsId(false);
            Element pick_detail_list_el = this.Q("#pick_detail_list");
            List<int> detailRowIds = pick_detail_list_el.SelectedRowsId(false);
            if (selOrderIdList.Count == 0)
            {
                Alert("尚未有待打印的数据！",false);
                return;
            }
            // Checked detail rows only apply to a single pick. With two or more picks and any
            // detail rows checked, printing is refused.
            if(selOrderIdList.Count>1 && detailRowIds.Count>0)
            {
                Alert("不支持同时多选PO单和拣货单明细！", false);
                return;
            }
            Element selectedEpList = this.Q("#selected_pick_detail_list");
            // Loads every detail line of the selected picks into the #selected_pick_detail_list
            // staging list.
            selectedEpList.DbBind("sales.jit.JitPo.getSelectedOrderDetailList", selOrderIdList);
            
            // With one pick and some detail rows checked, staging rows whose rec_id is not among
            // the checked ids are destroyed. For example, checked ids {5,8} keep only rows 5 and
            // 8.
            if (selOrderIdList.Count == 1 && detailRowIds.Count>0)
            {
                // Rows to drop are collected first and destroyed after ForEach has finished
                // walking the list.
                List<Element> dels = new List<Element>();
                selectedEpList.ForEach((e) =>
                {
                    if (!detailRowIds.Contains(e.RecId()))
                    {
                        dels.Add(e);
                    }
                }, "tr:not(.header)");
                if (dels.Count > 0)
                {
                    dels.ForEach(el => el.Destroy());
                }
            }
            // Passes the staging rows and the quantity column name num to the base print routine.
            // The staging list is then cleared, so the next print starts empty.
            OnParentClickPrintTradeAll(this.Q("#selected_pick_detail_list"), "num");
            this.Q("#selected_pick_detail_list").Clear();
        }

        /// <summary>
        /// Builds a one-row print record from a staging row, copying each field as a string. The
        /// platform spec number and suite name are renamed with a jit_ prefix.
        /// </summary>
        public override IList getPrintData(Element tempChild, string barcode)
        {
            var printData = new List<Dictionary<string, object>>();
            var row = new Dictionary<string, object>();
            // A null or empty barcode falls back to the row's own barcode field. Otherwise the
            // passed barcode is used.
            if (string.IsNullOrEmpty(barcode))
            {
                row.Add("barcode", tempChild.Field("barcode").StringValue);
            }
            else
            {

                row.Add("barcode", barcode);
            }
            row.Add("jit_plat_spec_no", tempChild.Field("plat_spec_no").StringValue);
            row.Add("jit_plat_suite_name", tempChild.Field("suite_name").StringValue);
            row.Add("spec_no", tempChild.Field("spec_no").StringValue);
            row.Add("spec_name", tempChild.Field("spec_name").StringValue);
            row.Add("spec_code", tempChild.Field("spec_code").StringValue);
            row.Add("goods_name", tempChild.Field("goods_name").StringValue);
            row.Add("goods_no", tempChild.Field("goods_no").StringValue);
            row.Add("num", tempChild.Field("num").StringValue);
            row.Add("prop1", tempChild.Field("prop1").StringValue);
            row.Add("prop2", tempChild.Field("prop2").StringValue);
            row.Add("prop3", tempChild.Field("prop3").StringValue);
            row.Add("prop4", tempChild.Field("prop4").StringValue);
            row.Add("prop5", tempChild.Field("prop5").StringValue);
            row.Add("prop6", tempChild.Field("prop6").StringValue);
            row.Add("prop_goods1", tempChild.Field("prop_goods1").StringValue);
            row.Add("prop_goods2", tempChild.Field("prop_goods2").StringValue);
            row.Add("prop_goods3", tempChild.Field("prop_goods3").StringValue);
            row.Add("prop_goods4", tempChild.Field("prop_goods4").StringValue);
            row.Add("prop_goods5", tempChild.Field("prop_goods5").StringValue);
            row.Add("prop_goods6", tempChild.Field("prop_goods6").StringValue);
            printData.Add(row);
            return printData;
        }
            #endregion 拣货单菜单


        #region 拣货单详情菜单
        [Command("#mnu_split")]
        private void OnSplitPick()
        {
            // Hidden rows are skipped, and the first visible checked row is used.
            Element row = this.Q("#pick_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("请选择要拆分的订单");
                return;
            }
            // goods_count is read as a decimal with 0 as the fallback. A value of 1 or less, or an
            // unreadable value, refuses the split.
            decimal goodsCount = row.Field("goods_count").Value.ToDecimal(0);
            if (goodsCount <= 1)
            {
                Alert("订单中的货品数量小于2,不可拆分",false);
                return;
            }
            int orderId = row.RecId();
            // checkSplit runs before the dialog opens. If it throws, the dialog is never shown.
            DB.Call("sales.jit.JitPo.checkSplit", orderId);
            // The list is reloaded only when the split dialog returns IDOK.
            if (this.DoModal<PickSplitWindow,int>(null, orderId) == IDOK)
            {
                pickList.DbRefresh();
            }
        }

        [Command("#mnu_stock_split")]
        private void OnClickSplitStockLack()
        {
            Element row = this.Q("#pick_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("请选择要拆分的订单");
                return;
            }
            decimal goodsCount = row.Field("goods_count").Value.ToDecimal(0);
            if (goodsCount <= 1)
            {
                Alert("订单中的货品数量小于2,不可拆分", false);
                return;
            }
            int orderId = row.RecId();
            List<int> recIdList = new List<int>();
            recIdList.Add(orderId);
            // The server takes a list even for one order. Each returned row is a failure reason
            // shown in an error list, and the pick list is reloaded either way.
            IList result = (IList)DB.Call("sales.jit.JitPo.stockLackSplit", recIdList);
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "拆分库存不足失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "平台拣货单号" },
                        { "error", "错误原因" }
                    },
                    Rows = result
                });
            }
            pickList.DbRefresh();
        }

        [Command("#mnu_pick_merge")]
        private void OnClickPickMerge()
        {
            Element pick_list_el = this.Q("#pick_list");
            List<int> recIdList = pick_list_el.SelectedRowsId(false);
            if (recIdList.Count < 2)
            {
                Alert("请至少选择两个单子进行合并！", false);
                return;
            }
            // The first checked row is the baseline that every checked row must match.
            Element row = this.Q("#pick_list>tr:checked:not(.header)");
            string baseJitWarehouse = row.GetData("receive_warehouse_id", string.Empty);
            // The fallback value matches the one used for each row below (empty). A row with no
            // warehouse_id is therefore equal to a baseline that also lacks one.
            string baseWarehouse = row.GetData("warehouse_id", string.Empty);
            int baseShopId = row.GetData("shop_id", 0);
            // po_no_list defaults to "none" on both sides, so two rows without it count as the
            // same PO.
            string basePoNo = row.GetData("po_no_list", "none");
            string wrongMsg = string.Empty;
            bool status = true;
            // Each row is checked in this order: status, PO, shop, delivery warehouse, receiving
            // warehouse. The first mismatch records its message and returns true.
            this.ForEach(
                (element) =>
                {
                    int pickStatus = element.GetData("status", 0);
                    if (pickStatus != 10)
                    {
                        status = false;
                        wrongMsg = "合并失败，拣货单状态必须为待审核状态！";
                        return true;
                    }
                    string poNo = element.GetData("po_no_list", "none");
                    if (poNo != basePoNo)
                    {
                        status = false;
                        wrongMsg = "合并失败，PO不同不能合并！";
                        return true;
                    }
                    int shopId = element.GetData("shop_id", 0);
                    if (shopId != baseShopId)
                    {
                        status = false;
                        wrongMsg = "合并失败，店铺不同不能合并！";
                        return true;
                    }
                    string jitWarehouse = element.GetData("receive_warehouse_id", string.Empty);
                    if (jitWarehouse != baseJitWarehouse)
                    {
                        status = false;
                        wrongMsg = "送货仓库不同，不能合并!";
                        return true;
                    }
                    string warehouse = element.GetData("warehouse_id", string.Empty);
                    if (warehouse != baseWarehouse)
                    {
                        status = false;
                        wrongMsg = "收货仓库不同，不能合并!";
                        return true;
                    }
                    return false;
                }, "#pick_list>tr:checked:not(.header)");
            if (!status)
            {
                Alert(wrongMsg);
                return;
            }
            if (!Confirm("确认合并？"))
            {
                return;
            }
            // The server returns the id of the merged order that remains. The other merged rows
            // are destroyed in the grid instead of reloading the list, and the remaining row is
            // fetched again. For example, merging 12, 15 and 20 with 20 returned destroys rows 12
            // and 15.
            int maxOrderId = DB.Call("sales.jit.JitPo.mergeJitOrders", recIdList).ToInteger();
            foreach (int id in recIdList)
            {
                if (id == maxOrderId)
                {
                    continue;
                }
                Element el = pick_list_el.Q(string.Format("[rec_id={0}]", id));
                el.Destroy();
            }
            RefreshOrderTrById(maxOrderId);
            
        }

        [Command("#mnu_delivery_get")]
        private void MnuDeliveryGet()
        {
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }
            
            // Status below 20 means the pick is not yet checked, as the alert says.
            if (row.GetData("status", 0) < 20)
            {
                Alert("拣货单未审核！");
                return;
            }
            string mainOrderNo = row.Field("main_order_no").StringValue;
            string stockinNo = row.Field("jit_stockin_no").StringValue;
            // Confirmation is asked only when both main_order_no and jit_stockin_no are set.
            // Declining aborts the request.
            if (!string.IsNullOrEmpty(mainOrderNo) && !string.IsNullOrEmpty(stockinNo) && !Confirm("当前拣货单已关联到其他拣货单，是否取消关联重新获取唯品会入库单号"))
            {
                return;
            }
            int recId = row.RecId();
            DB.Call("sales.jit.JitPo.getVipDeliveryNo", recId);
            Alert("获取成功");
            // Only this row is fetched again, and its tabs are bound again.
            RefreshOrderTrById(recId);
        }

        [Command("#mnu_delivery_new")]
        private void OnCreateDelivery()
        {
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }
            // The row is refreshed only if the delivery dialog returns IDOK.
            if (this.DoModal<JitDeliveryEditWindow,int>(null, row.RecId()) == IDOK)
            {
                RefreshOrderTrById(row.RecId());
            }
        }

        [Command("#mnu_pick_cancel")]
        private void MnuPickCancel()
        {
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }
            // Only picks with status 10 or lower can be cancelled. The status check comes before
            // the confirmation.
            if (row.GetData("status", 0) > 10)
            {
                Alert("拣货单状态不正确！");
                return;
            }
            int recId = row.RecId();
            if (!Confirm("确认取消?(取消之后不可恢复,请谨慎操作!)")) return;
            DB.Call("sales.jit.JitPo.cancelPickOrder", recId);
            Alert("取消成功!");
            this.Q("#pick_list").DbRefresh();

        }
       
        [Command("#mnu_order_relation")]
        private void MunOrderRelation()
        {
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }
            int status = row.GetData("status", 0);
            int warehouseId = row.GetData("warehouse_id", 0);
            // A warehouse_id of 0 means no receiving warehouse is set, so linking is refused.
            if (warehouseId == 0)
            {
                Alert("请先选择收货仓库");
                return;
            }
            int warehouseType = row.GetData("warehouse_type", 0);
            // warehouse_type 1 needs a checked pick, status 20 or above. Other types allow only
            // status 10 or 20.
            if (warehouseType == 1 && status < 20)
            {
                Alert("拣货单未审核！");
                return;
            }
            if (warehouseType != 1 && status != 10 && status != 20)
            {
                Alert("拣货单状态不正确！");
                return;
            }
            // An existing stockin number needs confirmation, because the prompt says linking voids
            // it.
            if (!row.Field("jit_stockin_no").StringValue.Equals(string.Empty) && !Confirm("当前拣货单已有唯品会入库单号，是否继续关联?(当前入库单号将作废)"))
            {
                return;
            }
            int recId = row.RecId();
            Dictionary<string, object> param = new Dictionary<string, object>();
            // The candidate filter follows the status rule. Type 1 lists picks at 20 or 30, other
            // types at 10, 20 or 30. Candidates must share the warehouses, be unlinked
            // (relation_main_id 0) and exclude this row.
            string statusList = warehouseType == 1 ? "20,30" : "10,20,30";
            param.Add("status", statusList);
            param.Add("warehouse_id", warehouseId);
            param.Add("relation_main_id", 0);
            param.Add("receive_warehouse_id", (row.GetData("receive_warehouse_id", 0)).ToInteger());
            param.Add("exclude_rec_id", row.RecId());
            // The selection window writes its choice back into param as orderId and jitStockinNo.
            // Those keys are read only after IDOK.
            if (this.DoModal<JitOrderSelectWindow,Dictionary<string,object>>(null, param) == IDOK)
            {
                int orderId = param["orderId"].ToInteger();
                string jitStockinNo = param["jitStockinNo"].ToString();
                // If the chosen main pick has a stockin number and its POs do not cover this row's
                // POs, the user must confirm.
                if (!string.IsNullOrEmpty(jitStockinNo))
                {
                    string relaOrderPo = row.Field("po_no_list").StringValue;
                    if (!isSamePo(orderId,relaOrderPo) && !Confirm("主拣货单已有唯品会入库单号，是否继续关联?(主拣货单将重新获取入库单号)"))
                    {
                        return;
                    }
                }
                DB.Call("sales.jit.JitPo.relationOrderNo", recId, orderId);
                Alert("关联成功!");
                RefreshOrderTrById(row.RecId());
            }

        }

        /// <summary>
        /// Returns true only when every comma-separated PO in relaOrderPo appears in the list
        /// returned for the main order. For example, "A,B" against [A,B,C] is true and against [A]
        /// is false. IList.Contains matches items by equality, so the returned items must be
        /// strings.
        /// </summary>
        private bool isSamePo(int mainOrderId, string relaOrderPo)
        {
            IList queryResult = (IList)DB.Call("sales.jit.JitPo.queryMainAndRelaOrderPoLst", mainOrderId);
            string[] poArr = relaOrderPo.Split(',');
            foreach (string po in poArr)
            {
                if (!queryResult.Contains(po))
                {
                    return false;
                }
            }
            return true;
        }

        [Command("#mnu_goods_push")]
        private void NnuGoodsUpdate()
        {
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }
            
            // Goods info can be pushed only for checked picks, status 20 or above.
            if (row.GetData("status", 0) < 20)
            {
                Alert("拣货单未审核！");
                return;
            }
            int recId = row.RecId();
            DB.Call("sales.jit.JitPo.pushGoodsInfo", recId);
        }

        [Command("#mnu_delivery_conform")]
        private void NnuDeliveryConfirm()
        {
            List<int> recIdList = pickList.SelectedRowsId(false);
            // More than one selected pick goes to the batch path.
            if (recIdList.Count > 1)
            {
                this.BatchNnuDeliveryConfirm();
                return;
            }
            // Goods info is pushed first through NnuGoodsUpdate, which runs its own checked-row
            // and status checks.
            this.NnuGoodsUpdate();
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }  
                   
            if (row.GetData("status", 0) < 20)
            {
                Alert("拣货单状态不正确！");
                return;
            }
            int recId=row.RecId();
            // If some goods are not yet out, the user must accept a forced confirm. The prompt
            // says this splits the unpicked goods into a new pending pick.
            bool isAllConfirm=(bool)DB.Call("sales.jit.JitPo.checkIsAllConfirm", recId);
            bool forceConfirm = false;
            if (!isAllConfirm)
            {
                if (!Confirm("拣货单中存在未出库的货品，是否确认出仓？(会将未拣货的货品拆分生成新的未审核拣货单，该操作不可逆!!!)")) return;
                forceConfirm = true;
            }
            DB.Call("sales.jit.JitPo.confirmVipStockIn", recId,forceConfirm);
            this.Q("#pick_list").DbRefresh();
        }

        private void BatchNnuDeliveryConfirm()
        {
            List<int> recIdList = pickList.SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                Alert("请选中拣货单！");
                return;
            }
            // The server maps pick ids, as string keys, to comma-separated id lists. Key 0 lists
            // the selected main picks, and a main's key lists its sub picks. For example,
            // {"0":"3,7","3":"4,5"} gives mains 3 and 7, with 4 and 5 under 3.
            IDictionary<string, object> relationInfo = (IDictionary<string, object>)DB.Call("sales.jit.JitPo.getPickOrderRelationship", recIdList);
            if (relationInfo.Count == 0)
            {
                Alert("数据异常!");
                return;
            }
            Dictionary<int, List<int>> relationDict = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<string, object> kv in relationInfo)
            {
                // int.Parse throws on an empty or non-numeric piece, so each value must be a list
                // of numbers.
                List<int> values = kv.Value.ToString().Split(',').Select(int.Parse).ToList();
                relationDict[int.Parse(kv.Key)] = values;
            }
            if (!relationDict.ContainsKey(0))
            {
                Alert("选中的拣货单均为子拣货单，请操作对应的主拣货单出仓");
                return;
            }
            List<int> mainIds = relationDict[0];
            IList rows = new List<Row>();
            // Each main pick is pushed, checked and confirmed in turn. Exceptions are caught per
            // main, so the remaining mains still run.
            mainIds.ForEach(delegate(int recId)
            {
                try
                {
                    DB.Call("sales.jit.JitPo.pushGoodsInfo", recId);
                    bool isAllConfirm = (bool)DB.Call("sales.jit.JitPo.checkIsAllConfirm", recId);
                    if (!isAllConfirm)
                    {
                        // Unconfirmed goods fail this main without forcing, unlike the single
                        // confirm path.
                        throw new Exception("已上传货品，但拣货单中存在未出库的货品!");
                    }
                    DB.Call("sales.jit.JitPo.confirmVipStockIn", recId, false);
                    // On success, the main's sub picks are removed from recIdList, so they get no
                    // error row.
                    if (relationDict.ContainsKey(recId))
                    {
                        List<int> subIdList = relationDict[recId];
                        recIdList.RemoveAll(x => subIdList.Contains(x));
                    }
                }
                catch (Exception e)
                {
                    // Error rows take the order number from the grid row with the same rec_id.
                    string orderNo = pickList.Q(string.Format("tr[rec_id={0}]", recId)).GetData("order_no", string.Empty);
                    rows.Add(new Row(new string[] { "order_id", "order_no", "error" }, new object[] { recId, orderNo, e.Message }));
                    // Each sub pick of a failed main gets its own error row naming the main's
                    // number. It is then removed from recIdList, so it is not reported again.
                    if (relationDict.ContainsKey(recId))
                    {
                        List<int> subIdList = relationDict[recId];
                        string message = string.Format("主拣货单{0}出仓失败", orderNo);
                        subIdList.ForEach(delegate(int subId)
                        {
                            string subOrderNo = pickList.Q(string.Format("tr[rec_id={0}]", subId)).GetData("order_no", string.Empty);
                            rows.Add(new Row(new string[] { "order_id", "order_no", "error" }, new object[] { subId, subOrderNo, message }));
                        });
                        recIdList.RemoveAll(x => subIdList.Contains(x));
                    }
                }
                // The main is removed in every case. recIdList ends up holding only selected picks
                // that no processed main covered.
                recIdList.RemoveAll(x => x == recId);

            });
            // Leftover picks are reported as needing their main pick confirmed. For example,
            // selecting 3, 4 and 9, where main 3 has subs 4 and 5, leaves only 9 to report.
            recIdList.ForEach(delegate(int recId)
            {
                string orderNo = pickList.Q(string.Format("tr[rec_id={0}]", recId)).GetData("order_no", string.Empty);
                rows.Add(new Row(new string[] { "order_id", "order_no", "error" }, new object[] { recId, orderNo, "请操作主拣货单出仓！" }));
            });
            // All failures appear in one error list, and the pick list is then reloaded.
            if (rows != null && rows.Count>0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "jit拣货单确认出仓错误",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "拣货单号" },
                        { "error", "错误原因" }
                    },
                    Rows = rows
                });
            }
            this.pickList.DbRefresh();
        }
        
        /// <summary>
        /// 拣货单归档
        /// </summary>
        [Command("#mnu_file")]
        private void OnClickfile()
        {
            Element el = this.Q("#pick_list");
            List<int> recIdList = el.SelectedRowsId(false);
            if (recIdList.Count < 1)
            {
                Alert("请选择需要归档的拣货单！", false);
                return;
            }

            // Archiving runs inside a DB.Protect scope. The returned list holds the picks that
            // failed and is shown before the list reloads.
            using (DB.Protect(true, 300000))
            {
                IList failedOrders = (IList)DB.Call("sales.jit.HisJitPo.batchJitOrderFile", recIdList);
                if (failedOrders != null && failedOrders.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "jit拣货单归档错误",
                        Key = "order_id",
                        Head = new CommonUtil.TupleList
                        {
                            { "order_no", "拣货单号" },
                            { "error", "错误原因" }
                        },
                        Rows = failedOrders
                    });
                }
            }
            this.Q("#pick_list").DbRefresh();
        }

        #endregion

        /// <summary>
        /// 刷新指定id的拣货单行
        /// </summary>
        private void RefreshOrderTrById(int id)
        {
            // If the row is not in the current grid page, nothing is refreshed.
            Element row = this.Q(string.Format("#pick_list > tr[rec_id={0}]", id));
            if (row == null)
            {
                return;
            }
            // Fetches one order again and binds only its row, matched by rec_id, against the pick
            // list query.
            Row map = DB.Row("sales.jit.JitPo.getSalesJitOrderById", id);
             row.Bind(map,"rec_id", "sales.jit.JitPo.queryOrderList"  );
             // Unlike OnClickPickList, the tabs are unbound first and then bound even when
             // src_tids is empty.
             this.UnbindTab("#pick_bottom_tabs");
             this.BindTab("#pick_bottom_tabs", this.OnBindPickTab, row.RecId(), row.GetData("src_tids", string.Empty));
        }

        #endregion

        #region 审核,驳回拣货单，强制审核
        [Click("#btn_check"), Command("#mnu_pick_check")]
        private void OnOrderCheck()
        {
            // Plain check, with no force flag and an empty password.
            this.BatchProcess("sales.jit.JitPo.batchCheck", false, string.Empty ,"确定审核选择的拣货单？", "拣货单审核失败原因:");          
        }

        [Click("#mnu_pick_force_check"), Command("#mnu_pick_force_check")]
        private void OnOrderForceCheck()
        {
            // The password is typed into a masked input. It is passed with the force flag set, and
            // cancelling the modal stops the check.
            TextInput _force_pwd = new TextInput() { Title = "请输入强制审核的密码:", Password = true };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { _force_pwd }) != IDOK)
            {
                return;
            }
            string forcePwd = _force_pwd.Value;
            this.BatchProcess("sales.jit.JitPo.batchCheck", true, forcePwd, "确定审核选择的拣货单？", "拣货单审核失败原因:");
        }
         [Command("#mnu_reject_to_check")]
        private void RejectToCheck()
        {
            Element row = this.Q("#pick_list > tr:checked");

            if (row == null)
            {
                return;
            }

            // Only picks with status 20 can be rejected back to pending check, and only the single
            // checked row is used.
            if (row.GetData("status", 0) != 20)
            {
                Alert("拣货单需为已审核状态！", false);
                return;
            }
            int recId = row.RecId();
            DB.Call("sales.jit.JitPo.rejectToCheck", recId);
            Alert("驳回成功", false);
            this.Q("#pick_list").DbRefresh();
        }
        /// <summary>
        /// Shared runner for batch actions. It takes the selected pick ids, optionally confirms,
        /// calls the query, reloads the list and shows any returned rows as errors. It returns true
        /// only when no error rows come back.
        /// </summary>
        private bool BatchProcess(string sql, bool isForce, string forcePwd, string tip, string error)
        {
            Element el = this.Q("#pick_list");
            List<int> recIdList = el.SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                Alert("请选择拣货单！");
                return false;
            }

            // An empty tip skips the confirmation, as the trade-refresh command does.
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip)) return false;
            IList result;
            // Only query names containing batchCheck receive the password and force flag. All
            // others receive just the ids.
            if (sql.Contains("batchCheck"))
            {
                result = (IList)DB.Call(sql, recIdList,forcePwd,isForce);
            }
            else
            {
                result = (IList)DB.Call(sql, recIdList);
            }

            // The list is reloaded before the error list opens, so it already shows the picks that
            // succeeded.
            this.Q("#pick_list").DbRefresh();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "平台拣货单号" },
                        { "error", "错误原因" }
                    },
                    Rows = result
                });
                return false;
            }
            return true;
        }

        [Click("#btn_revert"), Command("#mnu_pick_revert")]
        private void OnClickPickBackStatus()
        {
            this.BatchProcess("sales.jit.JitPo.batchRevert", false, string.Empty ,"确定驳回所选拣货单？", "拣货单驳回失败原因:");         
        }
        #endregion

        [Click("#btn_download"),Command("#mnu_download_pick")]
        private void PickDownLoad()
        {
            // A PO must be checked first, because the download is scoped to that PO's id.
            Element poListRow = this.Q("#po_list > tr:checked");
            if (poListRow == null)
            {
                Alert("请选择PO单",false);
                return;
            }
            TextInput _order_tid = new TextInput() { Title = "请输入平台拣货单号" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { _order_tid }) != IDOK)
            {
                return;
            }
            int poId = poListRow.RecId();
            // The returned count is how many picks were updated. A count of 0 shows a not-found
            // message naming the typed number.
            int pickCount=DB.Call("sales.jit.JitPo.downLoadJitPicks", poId, _order_tid.Value).ToInteger();
            if (pickCount == 0)
            {
                Alert("该PO下无" + _order_tid.Value + "历史拣货单!", false);
            }
            else
            {
                Alert("下载成功!更新拣货单" + pickCount + "个", false);
            }
            this.Q("#pick_list").DbRefresh();
        }

        [Command("#mnu_stockout_new")]
        private void OnClickStockoutNew()
        {
            Element row = this.Q("#pick_list > tr:checked");
            if (row == null)
            {
                return;
            }
            if (row.GetData("status", 0) < 20)
            {
                Alert("拣货单未审核！");
                return;
            }
            // After the main window reopens the stockout page, the instance from MakeWindow is
            // cast and filled with this pick's id. The cast throws if another type comes back.
            Window.FromName("MainWindow").Xcall("ReOpen", "StockOutJitWindow");
            StockOutJitWindow window = (StockOutJitWindow)Window.MakeWindow(IntPtr.Zero, "StockOutJitWindow", null, null, false);
            window.FillStockInfoWithJitOrderId(row.RecId());
        }

        [Click("#btn_raw_order_query")]
        private void OnClickRawOrderQuery()
        {
            // The pick list is reloaded after the raw order dialog closes, whatever its result.
            this.DoModal<RawJitOrderWindow, object>();
            this.pickList.DbRefresh();
        }

        [Command("#mnu_refresh_un_pick")]
        private void OnClickRefreshUnPick()
        {
            Element el = this.Q("#po_list");
            List<int> recIdList = el.SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                this.Alert("请选择PO单！");
                return;
            }
            // Refreshes the un-picked lines of the selected POs, then reloads the PO list.
            DB.Call("sales.jit.JitPo.refreshPoUnpickList", recIdList);
            el.DbRefresh();
            this.Alert("更新成功！");
        }

        [Command("#mnu_verify_trades")]
        private void OnClickRefreshTrades()
        {
            // Runs without a confirmation. Success is announced only when no error rows are
            // returned.
            if (this.BatchProcess("sales.jit.JitPo.batchRefreshTradesByOrderId", false, string.Empty ,string.Empty, "异常列表"))
            {
                Alert("手动获取成功", false);
            }
        }

        [Command("#mnu_refresh_virtual_order")]
        private void OnClickRefreshVirtualOrder()
        {
            Element el = this.Q("#pick_list");
            List<int> recIdList = el.SelectedRowsId(false);
            // Failed refreshes appear in an error list. The pick list is not reloaded here.
            IList result = (IList)DB.Call("sales.jit.JitPo.refreshVirtualOrder", recIdList);
            if (result != null && result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "虚拟仓订单刷新",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "拣货单号" },
                        { "error", "错误原因" }
                    },
                    Rows = result
                });
            }
        }

        [Command("#mnu_refresh_warehouse")]
        private void OnClickRefreshWarehouse()
        {
            Element el = this.Q("#pick_list");
            List<int> recIdList = el.SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                Alert("请选择拣货单！");
                return;
            }
            // Linked picks need confirmation, because the prompt says refreshing the warehouse
            // removes the link.
            if ((bool)DB.Call("sales.jit.JitPo.existRelationOrder", recIdList))
            {
                if (!Confirm("该拣货单已关联其他拣货单，修改仓库会取消关联，确定要修改仓库吗？")) return;
            }
            IList result = (IList)DB.Call("sales.jit.JitPo.refreshWarehouse", recIdList);
            if (result != null && result.Count > 0)
            {
                // This error list uses id and no as its key and number columns, instead of
                // order_id and order_no.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "仓库刷新",
                    Key = "id",
                    Head = new TupleList
                    {
                        { "no", "拣货单号" },
                        { "error", "错误原因" }
                    },
                    Rows = result
                });
            }
        }

        [Click("#btn_detail_export")]
        private void OnClickExportDetail()
        {
            // Opens the detail export dialog with false as its argument.
            this.DoModal<JitPoDetailWindow,bool>(null, false);
        }
        [MouseClick("#btn_search_by_jit_stockin_no")]
        private void OnClickBatchSearch(Element e)
        {
            string type = e.Attr("id");
            int importNoType = 0;
            string typeName = string.Empty;
            // Only the stockin-number button is wired to this handler. It sets import type 1 and
            // uses the stockin-number caption, while any other id would leave type 0 and an empty
            // caption.
            if("btn_search_by_jit_stockin_no".Equals(type))
            {
                importNoType = 1;
                typeName = "唯品会入库单号";
            }
            // Each imported value may have at most 39 characters, and an import at most 1000 rows.
            var param = new ExcelColumnImportParams()
            {
                Title = "导入" + typeName,
                ColumnName = typeName,
                MaxCharCount = 39,
                MaxRowCount = 1000
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // The search uses only the import type and the imported column, not the filter bar
                // or the checked PO.
                Dictionary<string, object> cond=new Dictionary<string,object>();
                cond.Add("import_no_type", importNoType);
                Element query_pick_list_el = this.Q("#pick_list");
                query_pick_list_el.DbPageBind("sales.jit.JitPo.queryOrderList", cond, param.ColumnData);
                this.Q("#pick_detail_list").Xcall("attach", "sales.jit.JitPo.getOrderDetailList");
            }           
        }
        #endregion
    }
}
