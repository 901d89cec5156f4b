/*
 * Runs a popup window for editing a virtual-warehouse stock allocation strategy. It has a header
 * with rule number, name, range and mode, plus either a per-goods table or a per-warehouse table.
 * OnLoad fills the window from a saved strategy when args.orderId is set, or from source orders
 * passed in args.purchaseOrderIds, and then calls OnRangeChange, which calls OnModeChange to show
 * the panel for the current range and mode. Goods rows come from selection, import, copying or
 * source-order binding, mostly through addSpecList, and each row's purchase_num comes from
 * getPurchaseSpecNum. OnClickSave reads the new, changed and deleted row attributes to split rows
 * into create, update and delete lists, validates them, and closes with IDOK.
 */
using CommonUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Window attribute: the HTML view, caption, popup style flags and the initial 1200 by 800 size
    /// used when this window is opened.
    /// </summary>
    [Htmlayout.Window(View = "setting/strategy/virtual_warehouse_allocation_strategy.html",
       Title = "虚拟仓库存分配策略", Style = Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_BORDER | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 1200, Height = 800)]
    class VirtualWarehouseAllocationStrategyWindow : LorreZo.Control.BaseWindow<VirtualWarehouseAllocationParams>
    {
        // ===================================================================================================================================================================================================
        // 控件
        //====================================================================================================================================================================================================
        Htmlayout.Element goodsTemp;
        /// <summary>
        /// Table body that receives cloned goods rows for single-order or no-order ranges; a local
        /// variable in OnLoad and orderChange shadows this name, while addSpecList and
        /// OnImportGoods always use this field.
        /// </summary>
        Htmlayout.Element goodsList;
        /// <summary>
        /// Template row cloned by OnClickAddWarehouse; it is never inserted itself.
        /// </summary>
        Htmlayout.Element warehouseTemp;
        /// <summary>
        /// Per-warehouse table shown for modes 1 and 2, and the table OnClickSave reads when mode
        /// is not 0.
        /// </summary>
        Htmlayout.Element warehouseList;
        /// <summary>
        /// Paged goods table used only when range is 1 and mode is 0; OnClickSave switches to it in
        /// that case instead of goodsList.
        /// </summary>
        Htmlayout.Element goodsListAllOrder;
        /// <summary>
        /// Lookup keyed by a warehouse id string, loaded once in OnLoad; OnClickSave uses it only
        /// to put a readable warehouse name into the duplicate-brand message.
        /// </summary>
        private IDictionary<string, object> warehouseTransfer;
        /// <summary>
        /// Lookup keyed by a brand id string, loaded once in OnLoad and used only in the brand
        /// validation messages in OnClickSave.
        /// </summary>
        private IDictionary<string, object> brandTransfer;
        /// <summary>
        /// 初始化控件的值
        /// </summary>
        protected override void OnLoad()
        {
            // The element handles are resolved here first because every later handler and
            // addSpecList works on them; OnImportGoods2 calls OnLoad again after a successful
            // import, so they are resolved again then.
            goodsTemp = Q("#goods_list_new > tr");
            goodsList = Q("#goods_list");
            warehouseTemp = Q("#warehouse_list_new >tr");
            warehouseList = Q("#warehouse_list");
            goodsListAllOrder = Q("#allocation_goods_list_all_order_list");
            // Both lookups are cast straight to dictionaries, so the call must return a dictionary
            // keyed by id strings for the save messages to index into.
            warehouseTransfer = (IDictionary<string, object>)DB.Call("setting.strategy.VirtualWarehouse.getVirtualWarehouseTransfer");
            brandTransfer = (IDictionary<string, object>)DB.Call("setting.strategy.VirtualWarehouse.getBrandTransfer");
            //默认不显示图片
            Q("body").SetAttr("nopic", true, true);
            // Restores the checkbox from the config key that OnClickSave writes just before
            // closing, defaulting to unchecked on first use.
            Q("#allocation_for_all_virwarehousee").SetValue(LDB.Cfg.Get("allocation_for_all_virwarehousee", false), true);
            //如果是修改
            if (args.orderId != null)
            {
                // Edit path: the code reads the first returned strategy row directly, so the
                // strategy for args.orderId has to exist.
                IList strategys = (IList)DB.Call("setting.strategy.VirtualWarehouse.getAllocationOrder", args.orderId);
                IList purchaseCodes = (IList)DB.Call("setting.strategy.VirtualWarehouse.getAllocationPurchase", args.orderId);
                IDictionary<string, object> strategy = (IDictionary<string, object>)strategys[0];
                // The order numbers are joined with a trailing space each, for example "P01 P02 ",
                // and shown as one text value.
                string orderNo = string.Empty;
                List<int> purchaseIds = new List<int>();
                List<string> purchaseCodeList = new List<string>();
                if (purchaseCodes.Count > 0)
                {
                    for (int i = 0; i < purchaseCodes.Count; i++)
                    {
                        IDictionary<string, object> purchase = (IDictionary<string, object>)purchaseCodes[i];
                        orderNo += purchase["purchase_no"] + " ";
                        purchaseIds.Add(purchase["purchase_id"].ToInteger());
                        purchaseCodeList.Add(purchase["purchase_no"].ToString());
                        // args.type is overwritten for each linked order, so the src_order_type of
                        // the last row decides which source field is filled below.
                        args.type = purchase["src_order_type"].ToInteger();
                    }
                    //采购单
                    if (args.type == 0)
                    {
                        // Type 0 fills purchase_id, 1 fills other_id, 2 fills transfer_id, and any
                        // other value falls through to product_id.
                        Q("#allocation_configure").Field("purchase_id").SetValue(orderNo, true);
                    }
                    //其它入库单
                    else if (args.type == 1)
                    {
                        Q("#allocation_configure").Field("other_id").SetValue(orderNo, true);
                    }
                    //调拨单
                    else if (args.type == 2)
                    {
                        Q("#allocation_configure").Field("transfer_id").SetValue(orderNo, true);
                    }
                    //生产单
                    else
                    {
                        Q("#allocation_configure").Field("product_id").SetValue(orderNo, true);
                    }
                    // The ids and numbers are stored on args so later save and purchase-count
                    // calls use the orders this strategy is already bound to.
                    args.orderIds = purchaseIds;
                    args.orderNos = purchaseCodeList;
                }
                // Only these header fields are bound from the strategy row; mask is read
                // separately below.
                Q("#allocation_configure").Bind(strategy, "mode", "rule_no", "rule_name", "is_disabled", "range");
                //分配范围为所有单据，分配方式为按照货品分配
                if (strategy["range"].ToInteger() == 1 && strategy["mode"].ToInteger() == 0)
                {
                    // OnModeChange runs before the bind so the matching panel is visible;
                    // OnRangeChange at the end of OnLoad runs it again.
                    OnModeChange();
                    goodsListAllOrder.DbPageBind("setting.strategy.VirtualWarehouse.getAllocationDetailsByGoods2", args.orderId);
                }
                //按仓库分配
                else if (strategy["mode"].ToInteger() != 0)
                {
                    OnModeChange();
                    warehouseList.DbBind("setting.strategy.VirtualWarehouse.getAllocationDetails", args.orderId);
                }
                //按照货品分配
                else
                {
                    // No OnModeChange call here, because the final OnRangeChange call already
                    // applies the mode 0 layout.
                    goodsList.DbBind("setting.strategy.VirtualWarehouse.getAllocationDetailsByGoods", args.orderId);
                }
                //如果被屏蔽，隐藏保存按钮
                if (strategy["mask"].ToInteger() == 1)
                {
                    // A masked strategy (mask equal to 1) stays viewable, but hiding the save
                    // button stops it from being changed from this window.
                    Q("#btn_save").SetStyleAttr("display", "none");
                }

            }
            //新增单据过来的
            else if (args.purchaseOrderIds != null)
            {

                //根据出入库单编号查出所有货品的列表
                IList goodsList = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseDifferentSpec", null, args.purchaseOrderIds, args.type);
                //根据出入库单编号查出相应的列表给策略列表赋初始值
                addSpecList(goodsList);
                // The source-order numbers go into whichever of the four source fields matches
                // args.type; a type outside 0 to 3 fills none of them.
                if (args.type == 0)
                {
                    Q("#src_order_no").SetValue(args.purchaseNos, true);
                }
                else if (args.type == 1)
                {
                    Q("#src_orther_other_no").SetValue(args.purchaseNos, true);
                }
                else if (args.type == 2)
                {
                    Q("#src_transfer_order_no").SetValue(args.purchaseNos, true);
                }
                else if (args.type == 3)
                {
                    Q("#src_product_order_no").SetValue(args.purchaseNos, true);
                }
                // Rule number and rule name both start as the source order numbers, so the user
                // gets a default that passes the empty checks in OnClickSave.
                Q("#rule_no").Field("rule_no").SetValue(args.purchaseNos, true);
                Q("#rule_name").Field("rule_name").SetValue(args.purchaseNos, true);
                Htmlayout.Element element = Q("#goods_list");
                // Only visible, non-deleted data rows are read; the spec ids are collected with
                // duplicates kept and used to ask for source quantities.
                List<Dictionary<string, object>> specRows = element.Fields("tr:not(.header):not([deleted])", "rec_id", "spec_id", "num", "ratio", "priority", "warehouse_id");
                IList specIdList = new ArrayList();
                for (int i = 0; i < specRows.Count; i++)
                {
                    var specRow = specRows[i];
                    specIdList.Add(specRow["spec_id"]);
                }
                //goodsList页面添加数据进行刷新
                args.orderIds = args.purchaseOrderIds;
                args.orderNos = args.purchaseOrderNos;
                // Fetches the quantity of each listed spec on the source orders of args.type, to
                // refresh the purchase_num column.
                IList purchaseSpecDetails = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseSpecNum", args.purchaseOrderIds, specIdList, args.type);
                // Every row is first reset to 0 and then given the matching num; a row whose spec
                // is missing from the orders keeps 0, and if several details share a spec id the
                // last one wins.
                Q("#goods_list").Rows().ForEach(element_item =>
                {
                    element_item.Field("purchase_num").SetValue(0, true);
                    for (int i = 0; i < purchaseSpecDetails.Count; i++)
                    {
                        var purchaseSpecDetail = (IDictionary<string, object>)purchaseSpecDetails[i];
                        // GetData with default 0 means a row without data-spec_id is compared as
                        // spec 0.
                        if (purchaseSpecDetail["spec_id"].ToInteger().Equals(element_item.GetData("spec_id", 0).ToInteger()))
                        {
                            element_item.Field("purchase_num").SetValue(purchaseSpecDetail["num"], true);
                        }
                    }
                });
            }
            // Runs on both paths and also when neither id was passed, so the mode options, order
            // buttons and visible panel always match the bound range and mode.
            OnRangeChange();
        }

        /// <summary>
        /// 添加商品
        /// </summary>
        [Htmlayout.Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // Multiple selection is switched on so the chooser can return several spec ids at once
            // in p.SpecIds.
            GoodsSpecSelectParams p = new GoodsSpecSelectParams();
            p.Multiple = true;           
            //显示商品选择窗口
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, p) == IDOK)
            {
                //add添加数据
                addSpecList(p.SpecIds);
            }
            //刷新操作
            Q("#goods_list").Update();
        }
        /// <summary>
        /// Appends one new goods row per entry in specIdList, taking goods data from getGoodsList
        /// and purchase_num from the bound source orders (args.orderIds and args.type). If the
        /// all-virtual-warehouse checkbox is checked, specs reported as locked get one row per
        /// locked entry, with warehouse_id preset to that entry's order_id; every other spec gets
        /// one plain row. Rows are marked new with data-rec_id 0, so OnClickSave sends them in the
        /// new list.
        /// </summary>
        private void addSpecList(IList specIdList)
        {
            IList specList = (IList)DB.Call("setting.strategy.VirtualWarehouse.getGoodsList", specIdList);
            IList purchaseSpecDetails = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseSpecNum", args.orderIds, specIdList, args.type);

            //为全网虚拟仓分配货品时，其它非全网虚拟仓不允许分配 已出库冻结的货品，查询货品是否被冻结
            IList lockedSpecList = new ArrayList();
            // Locked specs are checked only when the all-virtual-warehouse checkbox is checked;
            // otherwise lockedSpecList stays empty and every spec takes the plain row path.
            if (Q("#allocation_for_all_virwarehousee").GetValue().ToBool())
            {
                lockedSpecList = (IList)DB.Call("setting.strategy.VirtualWarehouse.getLockedVirhouseBySpecId", specIdList);
            }
            // spec is declared outside the loop and reassigned only when a goods entry matches, so
            // each row is bound to the last goods entry whose spec_id equals the current id.
            IDictionary<string, object> spec = new Dictionary<string, object>();
            for (int i = 0; i < specIdList.Count; i++)
            {
                for (int y = 0; y < specList.Count; y++)
                {
                    IDictionary<string, object> s = (IDictionary<string, object>)specList[y];
                    if (s["spec_id"].ToInteger().Equals(specIdList[i].ToInteger()))
                    {
                        spec = s;
                    }
                }
                IDictionary<string, object> purchaseGoods = null;
                // Searches the remaining source details for this spec; the last match found is the
                // one used.
                for (int y = 0; y < purchaseSpecDetails.Count; y++)
                {
                    IDictionary<string, object> p = (IDictionary<string, object>)purchaseSpecDetails[y];
                    if (p["spec_id"].ToInteger().Equals(spec["spec_id"].ToInteger()))
                    {
                        purchaseGoods = p;
                    }
                }
                bool locked = false;
                //如果货品被其它非全网虚拟仓冻结
                if (lockedSpecList != null && lockedSpecList.Count > 0)
                {
                    // Each locked entry for the same spec adds its own row, so a spec locked in
                    // two warehouses produces two rows, one per warehouse.
                    for (int j = 0; j < lockedSpecList.Count; j++)
                    {
                        IDictionary<string, object> lockedGoods = (IDictionary<string, object>)lockedSpecList[j];
                        if (lockedGoods["spec_id"].ToInteger().Equals(specIdList[i].ToInteger()))
                        {
                             locked = true;
                             var lockedItem = goodsTemp.Clone();
                             lockedItem.AppendTo(goodsList, false)
                            .Bind(spec, string.Empty, "setting.strategy.VirtualWarehouse.getGoodsList")
                            .SetAttr("data-spec_id", specIdList[i])
                            .SetAttr("data-rec_id", 0)
                            .SetAttr("new", 1);
                            // The locked entry's order_id is used as the row's warehouse_id, so
                            // the row starts on the warehouse that holds the lock.
                            lockedItem.Field("warehouse_id").SetValue(lockedGoods["order_id"]);
                            //如果入库单或采购单里有沙箱里没有
                            if (purchaseGoods == null)
                            {
                                lockedItem.Field("purchase_num").SetValue(0);
                            }
                            else
                            {
                                // The matched detail is removed, so if the same spec id appears
                                // again later in specIdList that later row finds no match and gets
                                // purchase_num 0.
                                purchaseSpecDetails.Remove(purchaseGoods);
                                lockedItem.Field("purchase_num").SetValue(purchaseGoods["num"]);
                            }
                        }
                    }

                }
                // A spec gets a plain row only when no locked entry matched it, so a locked spec
                // never gets both kinds of row.
                if (!locked)
                {
                    var item = goodsTemp.Clone();
                    item.AppendTo(goodsList, false)
                    .Bind(spec, string.Empty, "setting.strategy.VirtualWarehouse.getGoodsList")
                    .SetAttr("data-spec_id", specIdList[i])
                    .SetAttr("data-rec_id", 0)
                    .SetAttr("new", 1);
                    //如果入库单或采购单里有沙箱里没有
                    if (purchaseGoods == null)
                    {
                        item.Field("purchase_num").SetValue(0);
                    }
                    else
                    {
                        //在入库单或采购单里移除已加载的货品
                        purchaseSpecDetails.Remove(purchaseGoods);
                        item.Field("purchase_num").SetValue(purchaseGoods["num"]);
                    }
                }

            }

        }
        /// <summary>
        /// 点击显示图片
        /// </summary>
        [Htmlayout.Click("#show_pic")]
        void OnClickTarget(Htmlayout.Element e)
        {
            //如果点击状态为空，清空图片
            var t = e.BoolValue;
            // Unchecked sets the nopic attribute on body, checked removes it, mirroring the
            // default set in OnLoad.
            if (!t)
            {
                Q("body").SetAttr("nopic", true, true);
            }
            else
            {
                Q("body").RemoveAttr("nopic");
            } 
        } 

        /// <summary>
        /// 删除策略商品	
        /// </summary>
        [Htmlayout.Click("#btn_del_spec")]
        void OnClickDelSpec()
        {
            // All three delete buttons share delete(); only the table differs.
            delete(goodsList);
        }

        /// <summary>
        /// 删除策略商品	
        /// </summary>
        [Htmlayout.Click("#btn_del_spec2")]
        void OnClickDelSpec2()
        {
            delete(goodsListAllOrder);
        }
        /// <summary>
        /// 删除虚拟仓
        /// </summary>
        [Htmlayout.Click("#btn_del_warehouse")]
        void OnClickDelWarehouse()
        {
            delete(warehouseList);
        }

        /// <summary>
        /// Removes the checked rows of the given table. Rows that were already saved (non-zero
        /// RecId) stay in the table, marked deleted and unchecked, so OnClickSave can send them in
        /// its delete list. Rows that were never saved are destroyed at once. With no row checked
        /// it only shows a message, and declining the confirmation changes nothing.
        /// </summary>
        public void delete(Htmlayout.Element list)
        {
            var root = list;
            // Only the first checked row is needed here, as a quick test that at least one row is
            // selected.
            var item = root.Q("tr:checked");
            if (item == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            root.ForEach(element =>
            {

                // Saved rows are only marked deleted, because OnClickSave builds its delete list
                // from tr[deleted] and needs their rec_id.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false)
                           .SetState(0, Htmlayout.ElementState.STATE_CHECKED, true);
                }
                else
                {
                    // Unsaved rows are tagged first and destroyed after the loop, so the set of
                    // rows being walked does not change while ForEach runs.
                    element.SetAttr("delayDeleted", 1, false);
                }
                // Clearing changed and new keeps a deleted row out of the update and new lists,
                // which select on those attributes.
                element.RemoveAttr("changed", true).RemoveAttr("new", true);
            }, "tr:not(.header):checked");
            // Only direct tr children of the table root are destroyed, covering the rows tagged in
            // the loop above.
            root.A(":root>tr[delayDeleted]").ForEach(o =>
            {
                o.Destroy(false);
            });
            // The script function fix_seq is called on the table after the rows are removed.
            root.Update().Xcall("fix_seq");
        }

        /// <summary>
        /// 添加虚拟仓
        /// </summary>
        [Htmlayout.Click("#btn_add_warehouse")]
        void OnClickAddWarehouse()
        {
            // A new warehouse row is cloned from the template and marked new so OnClickSave puts
            // it in the new list; it is appended to warehouseList.
            var item = warehouseTemp.Clone();
            item.SetAttr("new", 1);
            item.AppendTo(warehouseList, true);
        }

        /// <summary>
        /// 改变分配范围时，改变mode的选项
        /// </summary>
        [Htmlayout.SelectChanged("#range")]
        void OnRangeChange()
        {
            // Range 0 appears to tie the strategy to chosen orders and range 1 to all orders,
            // going by the source-order buttons and the all-order goods table used for range 1.
            var range = this.Field("range").IntegerValue;
            int mode = this.Field("mode").IntegerValue;
            if (range == 0)
            {
                // Mode 2 is not offered for range 0, so a current mode 2 is reset to 0 before that
                // option is hidden.
                if (mode == 2)
                {
                    Q("#mode").SetValue(0);
                }
                // These four calls pass STATE_DISABLED as the second argument, while the range 1
                // branch passes it as the first, so the two ranges put the order-selection buttons
                // in opposite states.
                Q("#btn_select_order").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#btn_select_other_order").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#btn_select_transfer_order").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#btn_select_product_order").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#mode option[value='0']").SetStyleAttr("display", "block");
                Q("#mode option[value='2']").SetStyleAttr("display", "none");
            }
            if (range == 1)
            {
                // For range 1, checkRange is given the current strategy id; any returned row names
                // another strategy that blocks this one.
                IList checkList = (IList)DB.Call("setting.strategy.VirtualWarehouse.checkRange",args.orderId);
                //如果存在分配范围为全部仓库的，并且为开启状态
                if (checkList.Count > 0)
                {
                    var ruleInfo = (IDictionary<string, object>)checkList[0];
                    if (ruleInfo != null)
                    {
                        // On a conflict the range goes back to 0 and the method returns early, so
                        // OnModeChange is not called on this path.
                        Alert("切换失败，存在策略:" + ruleInfo["rule_no"] + "分配范围为所有单据且已开启，不能重复添加");
                        this.Field("range").SetValue(0);
                        return;
                    }
                }
                Q("#mode option[value='0']").SetStyleAttr("display", "block");
                // Range 1 shows both mode options, including mode 2, which is hidden for range 0.
                Q("#mode option[value='2']").SetStyleAttr("display", "block");
                Q("#btn_select_order").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#btn_select_other_order").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#btn_select_transfer_order").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#btn_select_product_order").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
            }
            // Called at the end so the visible panel always follows the range, including a mode
            // that was just reset from 2 to 0.
            OnModeChange();

        }

        /// <summary>
        /// 改变分配模式时，责改变相应的隐藏域
        /// </summary>
        [Htmlayout.SelectChanged("#mode")]
        void OnModeChange()
        {
            // Picks one of four layouts: mode 0 with range 1 shows only the all-orders goods
            // panel; mode 0 shows the goods panel; mode 1 shows the warehouse panel with the brand
            // column hidden; mode 2 shows the warehouse panel with the brand column shown.
            int mode = this.Field("mode").IntegerValue;
            int range = this.Field("range").IntegerValue;
            if (mode==0 && range == 1)
            {
                Q("#allocation").SetStyleAttr("display", "none");
                Q("#allocation_goods").SetStyleAttr("display", "none");
                Q("#allocation_warehouse_list").SetStyleAttr("display", "none");
                Q("#allocation_goods_list").SetStyleAttr("display", "none");
                Q("#warehouse_list td[hf=goods_brand]").SetStyleAttr("display", "none");
                Q("#allocation_goods_list_all_order").SetStyleAttr("display", "block");
                Q("#allocation_goods_all_order").SetStyleAttr("display", "block");
                // Returns early so the plain mode 0 block below does not show the single-order
                // goods panel again.
                return;
            }
            if (mode == 0)
            {
                Q("#allocation").SetStyleAttr("display", "none");
                Q("#allocation_goods").SetStyleAttr("display", "block");
                Q("#allocation_warehouse_list").SetStyleAttr("display", "none");
                Q("#allocation_goods_list").SetStyleAttr("display", "block");
                Q("#allocation_goods_list_all_order").SetStyleAttr("display", "none");
                Q("#allocation_goods_all_order").SetStyleAttr("display", "none");
            }
            if (mode == 1)
            {
                Q("#allocation").SetStyleAttr("display", "block");
                Q("#allocation_goods").SetStyleAttr("display", "none");
                Q("#allocation_warehouse_list").SetStyleAttr("display", "block");
                Q("#allocation_goods_list").SetStyleAttr("display", "none");
                Q("#warehouse_list td[hf=goods_brand]").SetStyleAttr("display", "none");
                Q("#allocation_goods_list_all_order").SetStyleAttr("display", "none");
                Q("#allocation_goods_all_order").SetStyleAttr("display", "none");
            }
            if (mode == 2)
            {
                Q("#allocation").SetStyleAttr("display", "block");
                Q("#allocation_goods").SetStyleAttr("display", "none");
                Q("#allocation_warehouse_list").SetStyleAttr("display", "block");
                Q("#allocation_goods_list").SetStyleAttr("display", "none");
                // Only mode 2 shows the goods_brand cells, which matches OnClickSave reading
                // goods_brand for brand checks only in mode 2.
                Q("#warehouse_list td[hf=goods_brand]").SetStyleAttr("display", "block");
                Q("#allocation_goods_list_all_order").SetStyleAttr("display", "none");
                Q("#allocation_goods_all_order").SetStyleAttr("display", "none");
            }

        }

        /// <summary>
        /// 导入货品
        /// </summary>
        void OnImportGoods(Htmlayout.Element btn, Htmlayout.BehaviorArguments evt)
        {
            // Range 0 import, reached only through OnImportGoods2; a null result means nothing was
            // imported and the method returns.
            RowSet result = Q("[import_code=allocation_goods_import]").importQuery("setting.strategy.VirtualWarehouse.allocationImport");
            if (result == null)
            {
                return;
            }
            //查询出有效的货品
            var specIdList = new List<int>();
            // First pass collects unique spec ids from error-free rows only, so getGoodsList and
            // getPurchaseSpecNum are called once for the whole file.
            foreach (Row row in result)
            {

                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    continue;
                }
                //根据对应的spec_id查询数据，并插入到列表
                if (!specIdList.Contains(row["spec_id"].ToInteger()))
                {
                    specIdList.Add(row["spec_id"].ToInteger());

                }
            }
            //更新策略表的策略货品列表
            var specList = (IList)DB.Call("setting.strategy.VirtualWarehouse.getGoodsList", specIdList);
            //根据配置单据，进行导入
            var purchaseSpecDetails = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseSpecNum", args.orderIds, specIdList, args.type);
            var errorRows = new List<Row>();
            // Second pass adds one row per error-free imported line, so two lines with the same
            // spec give two rows, while lines with error_message are kept for the error list.
            foreach (Row row in result)
            {

                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    errorRows.Add(row);
                    continue;
                }
                var item = goodsTemp.Clone();
                // If a spec id has no goods entry, the row is bound to an empty dictionary.
                IDictionary<string, object> specs = new Dictionary<string, object>();
                for (int i = 0; i < specList.Count; i++)
                {
                    IDictionary<string, object> spec = (IDictionary<string, object>)specList[i];
                    if (spec["spec_id"].ToInteger().Equals(row["spec_id"].ToInteger()))
                    {
                        specs = spec;
                    }

                }
                // Unlike addSpecList, imported rows are appended with true, and warehouse, num,
                // ratio and priority are copied from the import line.
                item.AppendTo(goodsList, true).Bind(specs, string.Empty, "setting.strategy.VirtualWarehouse.getGoodsList")
                        .SetAttr("data-spec_id", row["spec_id"])
                        .SetAttr("data-rec_id", 0)
                        .SetAttr("new", 1);
                // warehouse_id is set on the row's element with that id rather than through Field,
                // as the other imported values are.
                item.Q("#warehouse_id").SetValue(row["warehouse_id"]);
                item.Field("num").SetValue(row["num"]);
                item.Field("ratio").SetValue(row["ratio"]);
                item.Field("priority").SetValue(row["priority"]);
                IDictionary<string, object> purchaseGoods = null;
                for (int i = 0; i < purchaseSpecDetails.Count; i++)
                {
                    IDictionary<string, object> p = (IDictionary<string, object>)purchaseSpecDetails[i];
                    if (p["spec_id"].ToInteger().Equals(row["spec_id"].ToInteger()))
                    {
                        purchaseGoods = p;
                    }
                }
                // Source details are not removed here, so repeated lines of one spec all show the
                // same purchase_num.
                if (purchaseGoods == null)
                {
                    item.Field("purchase_num").SetValue(0);
                }
                else
                {
                    item.Field("purchase_num").SetValue(purchaseGoods["num"]);
                }
               
            }
            // The error window lists each failed line by spec_no with its error_message; the valid
            // lines have already been added.
            if (errorRows.Count > 0)
            {
                ErrorListParams p = new ErrorListParams();
                p.Title = "货品导入失败原因";
                p.Head = new TupleList() { { "spec_no", "商家编码" }, { "error_message", "失败原因" } };
                p.Rows = errorRows;
                ErrorListWindow.Show(this, p);
            }

        }

        /// <summary>
        /// 按订单导入商品表格
        /// </summary>
        /// <param name="btn"></param>
        /// <param name="evt"></param>
        [Htmlayout.Click("[import_code=allocation_goods_import] button")]
        void OnImportGoods2(Htmlayout.Element btn, Htmlayout.BehaviorArguments evt)
        {
            // Header values are read first because range decides the import path and the rule
            // fields are passed to the range 1 import.
            var fieldList = Q("#allocation_configure").Fields(false, "order_id", "mode", "rule_no", "rule_name", "is_disabled", "range");
            if (fieldList["range"].ToInteger() == 0)
            {
                // Range 0 only adds rows to the table; nothing is saved until OnClickSave runs.
                OnImportGoods(btn, evt);
                return;
            }

            // For a saved strategy the user must confirm, because the range 1 import replaces all
            // of the strategy's goods; a new strategy skips the question.
            if (args.orderId != null && args.orderId>0 && !Confirm("导入时会删除之前策略的所有货品，是否继续？"))
            {
                return;
            }
            // The range 1 import takes the strategy id and header fields along with the file, and
            // the success message shows it is saved as part of the import.
            RowSet result = Q("[import_code=allocation_goods_import]").importQuery("setting.strategy.VirtualWarehouse.allocationImport2",args.orderId,fieldList["rule_no"],fieldList["rule_name"],fieldList["is_disabled"]);
            if (result == null)
            {
                return;
            }
            //查询出导入失败的数据
            var errorRows = new List<Row>();
            foreach (Row row in result)
            {
                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    errorRows.Add(row);
                }

            }
            // If any line failed, only the error list is shown and the window is not reloaded.
            if (errorRows.Count > 0)
            {
                ErrorListParams p = new ErrorListParams();
                p.Title = "货品导入失败原因";
                p.Head = new TupleList() { { "spec_no", "商家编码" }, { "error_message", "失败原因" } };
                p.Rows = errorRows;
                ErrorListWindow.Show(this, p);
            }else
            {
                Alert("导入并保存成功！");
                var row =result[0];
                // On success the first result row's order_id becomes the current strategy id, and
                // OnLoad runs again through the edit path to show the saved rows.
                args.orderId = row["order_id"].ToInteger();
                OnLoad();
            }

        }
        /// <summary>
        /// Each of the four buttons calls orderChange with its own source type: 0 purchase, 1 other
        /// inbound, 2 transfer, 3 production.
        /// </summary>
        [Htmlayout.Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
           
            orderChange(0);

        }


        [Htmlayout.Click("#btn_select_other_order")]
        void OnClickSelectOtherOrder()
        {
            orderChange(1);
            
        }

        [Htmlayout.Click("#btn_select_transfer_order")]
        void OnClickSelectTransferOrder()
        {
            orderChange(2);

        }

        [Htmlayout.Click("#btn_select_product_order")]
        void OnClickSelectProductOrder()
        {
            orderChange(3);

        }
        /// <summary>
        /// 复制选中的货品行
        /// </summary>
        [Htmlayout.Command("#copy")]
        void OnClickCopy()
        {
            // The copy works on a checked row of the single-order goods table only.
            Htmlayout.Element clickItem = Q("#goods_list>tr:checked");
            if (clickItem == null)
            {
                Alert("请选择复制的货品");
                return;
            }
            var item = clickItem.Clone();
            // The copy goes right after the original, for example at index 4 when the checked row
            // is at index 3.
            Q("#goods_list").Insert(item, clickItem.Index + 1);
            item.SetAttr("rec_id", 0).SetAttr("new", 1);
            // Warehouse -1 is the value OnClickSave rejects with "请选择虚拟仓", so the user has to pick
            // a warehouse for the copy, which avoids a duplicate spec and warehouse pair.
            item.Field("warehouse_id").SetValue(-1);

        }
        /// <summary>
        /// Binds source orders of one type through the relation-order dialog, adds their goods when
        /// mode is 0, shows the chosen numbers, stores the ids on args, and refreshes purchase_num
        /// for every goods row.
        /// </summary>
        private void orderChange(int orderType)
        {
            // Only one source type may be bound: for example, with a purchase number already
            // shown, choosing type 1, 2 or 3 stops with a message, while choosing type 0 again is
            // allowed.
            if ((Q("#src_order_no").StringValue.Length > 0 && orderType != 0) || (Q("#src_orther_other_no").StringValue.Length > 0 && orderType != 1) || (Q("#src_transfer_order_no").StringValue.Length > 0 && orderType != 2) || 
                (Q("#src_product_order_no").StringValue.Length > 0 && orderType != 3))
            {
                Alert("采购单，其它入库单，调拨单，生产单只能绑定一种");
                return;
            }
            // The dialog gets the current strategy, ids and numbers so it can show what is already
            // bound, and returns its choice in r.
            relationOrderParams r = new relationOrderParams();
            r.type = orderType;
            r.orderId = args.orderId;
            r.orderIds = args.orderIds;
            r.orderNos = args.orderNos;
            if (DoModal<VirtualWarehouseAllocationRelationOrderWindow, relationOrderParams>(null, r) != IDOK)
            {
                return;
            }
            // Goods are added only for mode 0; in modes 1 and 2 only the order binding and display
            // change.
            int mode = this.Field("mode").IntegerValue;
            //如果分配方式为按货品
            if (mode == 0)
            {

                //根据出入库单编号查出所有货品的列表
                IList goodsList = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseDifferentSpec", args.orderIds, r.orderIds, r.type);
                //根据出入库单编号查出相应的列表给策略列表赋初始值
                addSpecList(goodsList);
            }
            //订单号显示
            string purchaseNos = string.Empty;
            // The chosen numbers are joined with no separator before being shown.
            foreach (string code in r.orderNos)
            {
                purchaseNos += code;
            }
            if (orderType == 1)
            {
                Q("#src_orther_other_no").SetValue(purchaseNos, true);
            }
            else if (orderType == 2)
            {
                Q("#src_transfer_order_no").SetValue(purchaseNos, true);
            }
            else if (orderType == 3)
            {
                Q("#src_product_order_no").SetValue(purchaseNos, true);
            }
            else
            {
                Q("#src_order_no").SetValue(purchaseNos, true);
            }
            args.orderIds = r.orderIds;
            args.orderNos = r.orderNos;
            // The type is kept only when at least one order was chosen, so an empty selection
            // leaves the previous type.
            if (r.orderIds.Count > 0)
            {
                args.type = r.type;
            }
            Htmlayout.Element element = Q("#goods_list");
            List<Dictionary<string, object>> specRows = element.Fields("tr:not(.header):not([deleted])", "rec_id", "spec_id", "num", "ratio", "priority", "warehouse_id");
            IList specIdList = new ArrayList();
            for (int i = 0; i < specRows.Count; i++)
            {
                var specRow = specRows[i];

                // Unlike the same step in OnLoad, repeated spec ids are skipped here, so each spec
                // is queried once.
                if (specIdList.Contains(specRow["spec_id"]))
                {
                    continue;
                }
                specIdList.Add(specRow["spec_id"]);
            }
            //goodsList页面添加数据进行刷新
            IList purchaseSpecDetails = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseSpecNum", args.orderIds, specIdList, args.type);
            // Every row is reset to 0 and given the quantity on the newly bound orders, so rows
            // whose spec is not on those orders show 0.
            Q("#goods_list").Rows().ForEach(element_item =>
            {
                element_item.Field("purchase_num").SetValue(0, true);
                for (int i = 0; i < purchaseSpecDetails.Count; i++)
                {
                    var purchaseSpecDetail = (IDictionary<string, object>)purchaseSpecDetails[i];
                    if (purchaseSpecDetail["spec_id"].ToInteger().Equals(element_item.GetData("spec_id", 0).ToInteger()))
                    {
                        element_item.Field("purchase_num").SetValue(purchaseSpecDetail["num"], true);
                    }
                }
            });

        }
        /// <summary>
        /// 保存
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            // Checks run in a fixed order: rule number, rule name, uniqueness of number and name,
            // then source-order count, and the first failure stops the save.
            string ruleNo = Q("#rule_no").Field("rule_no").GetValue().ToString();
            if (String.IsNullOrEmpty(ruleNo))
            {
                Alert("请输入规则编号");
                return;
            }
            // The length check rejects 40 characters or more, so the longest accepted value has 39
            // characters.
            if (ruleNo.Length >= 40)
            {
                Alert("规则编号超限，最大长度为40");
                return;
            }
            string ruleName = Q("#rule_name").Field("rule_name").GetValue().ToString();
            if (String.IsNullOrEmpty(ruleName))
            {
                Alert("请输入规则名称");
                return;
            }
            if (ruleName.Length >=40)
            {
                Alert("规则名称超限，最大长度为40");
                return;
            }
            // The current strategy id is passed along with the number and name; a true result
            // stops the save.
            bool noOrNameExit = (bool)DB.Call("setting.strategy.VirtualWarehouse.checkNoOrNameExist", ruleNo, ruleName, args.orderId);
            if (noOrNameExit)
            {
                Alert("规则编号或规则名称已经存在");
                return;
            }
            // Fifty source orders pass and fifty-one are rejected; a null id list skips this
            // check.
            if (args.orderIds != null && args.orderIds.Count > 50)
            {
                Alert("单据数量最大为50条");
                return;
            }
            var mode = Q("#allocation_configure").Field("mode").GetValue().ToInteger();
            //头部设置
            var configure = Q("#allocation_configure").Fields(false, "order_id", "mode", "rule_no", "rule_name", "is_disabled", "range");
            //品牌在各虚拟仓已分配的比例
            Dictionary<int, decimal> items = new Dictionary<int, decimal>();
            //分配配置的模式
            if (mode == 0)
            {
                //商品
                Htmlayout.Element goodsList = this.goodsList;
                //如果分配范围为所有单据
                if (configure["range"].ToInteger() == 1)
                {
                    // With range 1 the rows come from the paged all-orders table instead.
                    goodsList = this.goodsListAllOrder;
                }
                //查询出数据库已存储的的数量大于 0或者比例大于0的货品信息
                var dbList = goodsList.Fields("tr:not([deleted]):not(.header)", "rec_id", "spec_id", "num", "ratio", "priority", "warehouse_id", "purchase_num");
                var spec_list = new List<Dictionary<string, object>>();
                // A row is kept when num > 0 or ratio > 0. Example: num empty and ratio 0.3 is
                // kept; num 0 and ratio 0 is dropped and never validated or sent.
                foreach (var dbItem in dbList)
                {
                    if (dbItem["num"] == null || dbItem["num"] == string.Empty || dbItem["num"].ToDecimal().CompareTo(new decimal(0)) <= 0)
                    {
                        if (dbItem["ratio"] == null || dbItem["ratio"] == string.Empty || dbItem["ratio"].ToDecimal().CompareTo(new decimal(0)) <= 0)
                        {
                            continue;
                        }
                    }
                    spec_list.Add(dbItem);
                }
                //查询刚新增的
                var newList = goodsList.Fields("tr[new]:not([deleted]):not(.header)", "rec_id", "spec_id", "num", "ratio", "priority", "warehouse_id", "purchase_num");
                var spec_newlist = new List<Dictionary<string, object>>();
                foreach (var newItem in newList)
                {
                    if (newItem["num"] == null || newItem["num"] == string.Empty || newItem["num"].ToDecimal().CompareTo(new decimal(0)) <= 0)
                    {
                        if (newItem["ratio"] == null || newItem["ratio"] == string.Empty || newItem["ratio"].ToDecimal().CompareTo(new decimal(0)) <= 0)
                        {
                            continue;
                        }
                    }
                    spec_newlist.Add(newItem);
                }
                //查询被删除的
                var dbdelList = goodsList.Fields("tr[deleted]:not(.header)", "rec_id", "spec_id", "num", "ratio", "priority", "warehouse_id", "purchase_num");
                //查询修改的
                var dbupdateList = goodsList.Fields("tr[changed]:not([new]):not(.header)", "rec_id", "spec_id", "num", "ratio", "priority", "warehouse_id", "purchase_num");
                var spec_updateList = new List<Dictionary<string, object>>();
                // A changed saved row whose num and ratio are both empty or not above 0 is added
                // to the delete list, so clearing both values removes that row when saving.
                foreach (var updateItem in dbupdateList)
                {
                    if (updateItem["num"] == null || updateItem["num"] == string.Empty || updateItem["num"].ToDecimal().CompareTo(new decimal(0)) <= 0)
                    {
                        if (updateItem["ratio"] == null || updateItem["ratio"] == string.Empty || updateItem["ratio"].ToDecimal().CompareTo(new decimal(0)) <= 0)
                        {
                            dbdelList.Add(updateItem);
                            continue;
                        }
                    }
                    spec_updateList.Add(updateItem);
                }
        
                //检验虚拟仓强制锁定比例
                Dictionary<int, string> spec_params = new Dictionary<int, string>();
                List<int> priorityList = new List<int>();
                List<int> specIds = new List<int>();
                //查询所有要进行的货品，并查询虚拟仓库存变化
                foreach (var specItem in spec_list)
                {
                    if (!specIds.Contains(specItem["spec_id"].ToInteger()))
                    {
                        specIds.Add(specItem["spec_id"].ToInteger());
                    }
                }
                // Source quantities are fetched for the spec ids of all kept rows, to check the
                // summed num per spec below.
                IList purchaseSpecDetails = (IList)DB.Call("setting.strategy.VirtualWarehouse.getPurchaseSpecNum", args.orderIds, specIds, args.type);
                foreach (var item in spec_list)
                {
                    // A missing warehouse or -1, the value set by OnClickCopy, stops the save.
                    if (!item.ContainsKey("warehouse_id") || item["warehouse_id"].ToInteger() == -1)
                    {
                        Alert("请选择虚拟仓");
                        return;
                    }
                    // Priority must be unique across all kept rows of the table, not only within
                    // one spec.
                    if (priorityList.Contains(item["priority"].ToInteger()))
                    {
                        Alert("请保证优先级唯一");
                        return;
                    }

                    priorityList.Add(item["priority"].ToInteger());
                    //排除数量为空，比例不为空；数量不为空，比例为空两种正常情况
                    if ((item["num"].ToDecimal(new decimal(0)) > new decimal(0) && item["ratio"].ToDecimal(new decimal(0)) == new decimal(0) && spec_params.ContainsKey(item["spec_id"].ToInteger()) && spec_params.GetValue(item["spec_id"].ToInteger(), string.Empty).Equals("ratio"))
                        || (item["ratio"].ToDecimal(new decimal(0)) > new decimal(0) && spec_params.ContainsKey(item["spec_id"].ToInteger()) && spec_params.GetValue(item["spec_id"].ToInteger(), string.Empty).Equals("num")))
                    {
                        Alert("相同货品请保证只使用数量或比例锁定,如果两项都填写则按照比例进行锁定");
                        return;
                    }
                    // A row with both values set counts as ratio, as the message above says.
                    if (item["num"].ToDecimal(new decimal(0)) > new decimal(0) && item["ratio"].ToDecimal(new decimal(0)) > new decimal(0))
                    {
                        spec_params[item["spec_id"].ToInteger()] = "ratio";
                    }
                    else if (item["num"].ToDecimal(new decimal(0)) > new decimal(0))
                    {
                        spec_params[item["spec_id"].ToInteger()] = "num";
                    }
                    else if (item["ratio"].ToDecimal(new decimal(0)) > new decimal(0))
                    {
                        spec_params[item["spec_id"].ToInteger()] = "ratio";
                    }

                    decimal specRatio = new decimal(0);
                    decimal specNum = new decimal(0);
                    //原因单据数量
                    decimal purchaseNum = new decimal(0);
                    // For every row, all rows of the same spec are walked again, summing ratio and
                    // num and checking the totals after each addition; the row itself is counted
                    // before the self check below.
                    foreach (var sameSpecItem in spec_list)
                    {
                        if (!sameSpecItem["spec_id"].Equals(item["spec_id"]))
                        {
                            continue;
                        }
                        //相同SKU的货品的比例不能大于1
                        specRatio = specRatio + sameSpecItem["ratio"].ToDecimal(new decimal(0));
                        // Example: ratios 0.6 and 0.5 for one spec reach 1.1 on the second row and
                        // stop the save; 0.6 and 0.4 reach exactly 1 and pass.
                        if (specRatio > new decimal(1))
                        {
                            Alert("相同货品锁定比例和不能大于1");
                            return;
                        }
                        specNum = specNum + sameSpecItem["num"].ToDecimal(new decimal(0));
                        IDictionary<string, object> purchaseGoods = null;
                        for (int i = 0; i < purchaseSpecDetails.Count; i++)
                        {
                            IDictionary<string, object> p = (IDictionary<string, object>)purchaseSpecDetails[i];
                            if (p["spec_id"].ToInteger().Equals(sameSpecItem["spec_id"].ToInteger()))
                            {
                                purchaseGoods = p;
                            }
                        }
                        // A spec missing from the source details counts as 0 source quantity.
                        if (purchaseGoods == null)
                        {
                            purchaseNum = new decimal(0);
                        }
                        else
                        {
                            purchaseNum = purchaseGoods["num"].ToDecimal(new decimal(0));
                        }
                        //相同SKU的数量不能大于单据上的数量
                        if (specNum > purchaseNum && configure["range"].ToInteger()==0)
                        {
                            Alert("相同货品锁定数量和不能大于总数量");
                            return;
                        }

                        // The same dictionary object is the current row, so it is skipped for the
                        // warehouse comparison only.
                        if (ReferenceEquals(sameSpecItem, item))
                        {
                            continue;
                        }
                        //相同SKU，在相同的虚拟仓,报错
                        if (sameSpecItem["warehouse_id"].Equals(item["warehouse_id"]))
                        {
                            Alert("存在货品和虚拟仓完全相同，请合并后再提交");
                            return;
                        }
                    }
                }
                if (args.orderId == null)
                {
                    // A new strategy needs at least one row with num or ratio above 0; an existing
                    // one may be saved with none.
                    if (spec_list.Count == 0)
                    {
                        Alert("所有货品的【锁定数量】或【锁定比例】都为空,不允许保存");
                        return;
                    }
                    // Creating returns the new strategy id, which is stored on args.orderId.
                    args.orderId = (int)DB.Call("setting.strategy.VirtualWarehouse.allocationCreate", configure, spec_list, args.orderIds,args.type);
                }
                else
                {
                    // The update sends new rows, changed rows and the delete list, which holds
                    // deleted rows plus changed rows that were emptied.
                    DB.Call("setting.strategy.VirtualWarehouse.allocationUpdate", configure, spec_newlist, spec_updateList, dbdelList, this.args.orderId, args.orderIds,args.type);
                }

            }
            else
            {
                // Warehouse mode reads all visible rows plus the new, changed and deleted subsets;
                // unlike goods mode there is no num or ratio filter.
                var dbList = warehouseList.Fields("tr:not([deleted]):not(.header)", "rec_id", "goods_brand", "ratio", "priority", "warehouse_id");
                //查询刚新增的
                var newList = warehouseList.Fields("tr[new]:not([deleted]):not(.header)", "rec_id", "goods_brand", "ratio", "priority", "warehouse_id");
                var updateList = warehouseList.Fields("tr[changed]:not([new]):not(.header)", "rec_id", "goods_brand", "ratio", "priority", "warehouse_id");
                //查询被删除的
                var delList = warehouseList.Fields("tr[deleted]:not(.header)", "rec_id", "goods_brand", "ratio", "priority", "warehouse_id");
                //分配策略数据含有品牌数据有效性检测，包括品牌虚拟仓被分配的比例是否小于1
                Dictionary<string, IList<int>> itemWarehouseIds = new Dictionary<string, IList<int>>();
                //虚拟仓设置优先级是否唯一
                List<int> itemPriority = new List<int>();
                foreach (var item in dbList)
                {
                    // Only a missing warehouse_id key is rejected here; the -1 check used for
                    // goods rows is not applied.
                    if (!item.ContainsKey("warehouse_id"))
                    {
                        Alert("请选择虚拟仓");
                        return;
                    }
                    if (itemPriority.Contains(item["priority"].ToInteger()))
                    {
                        Alert("请保证优先级唯一");
                        return;
                    }
                    itemPriority.Add(item["priority"].ToInteger());

                    decimal ratio_sum = new decimal(0);
                    //比例模式下相同虚拟的比例之和不能大于1
                    if (mode == 1)
                    {
                        // ratio_sum adds every row's ratio, including the current row, so it is
                        // the total ratio of the table.
                        foreach (var otherItem in dbList)
                        {
                            ratio_sum = ratio_sum + otherItem["ratio"].ToDecimal(new decimal(0));
                            if (ReferenceEquals(otherItem, item))
                            {
                                continue;
                            }
                            //相同虚拟仓，报错
                            if (otherItem["warehouse_id"].Equals(item["warehouse_id"]))
                            {
                                Alert("相同虚拟仓需合并");
                                return;
                            }
                        }
                        // Example: ratios 0.5 and 0.5 total 1 and pass; 0.5 and 0.6 total 1.1 and
                        // fail.
                        if (ratio_sum > new decimal(1))
                        {
                            Alert("虚拟仓锁定比例和应小于1");
                            return;
                        }
                    }
                    //  根据仓库和商品品牌进行分配,校验品牌在不同的虚拟仓分配的数量是否大于1
                    if (mode == 2)
                    {
                        // In mode 2 each row's goods_brand value is read as a list of brand ids; a
                        // null value skips the brand checks for that row.
                        IList specBrands = (IList)item["goods_brand"];
                        if (specBrands != null)
                        {
                            foreach (Object specBrand in specBrands)
                            {
                                // itemWarehouseIds maps each brand id to the warehouses that
                                // already use it, so one brand may not appear twice in one
                                // warehouse.
                                IList<int> warehouseIds = null;
                                if (itemWarehouseIds.ContainsKey(specBrand.ToString()))
                                {
                                    warehouseIds = itemWarehouseIds[specBrand.ToString()];
                                }
                                else
                                {
                                    warehouseIds = new List<int>();
                                    itemWarehouseIds[specBrand.ToString()] = warehouseIds;
                                }
                                //同一品牌同一虚拟仓，报错
                                if (warehouseIds.Contains(item["warehouse_id"].ToInteger()))
                                {
                                    Alert("虚拟仓" + warehouseTransfer[item["warehouse_id"].ToString()].ToString() + "已设置过品牌" + brandTransfer[specBrand.ToString()].ToString());
                                    return;
                                }
                                //这个品牌占用的虚拟仓为item["warehouse_id"].ToInteger()
                                warehouseIds.Add(item["warehouse_id"].ToInteger());
                                // The row's ratio is added to the brand's running total across
                                // warehouses. Example: brand 7 with 0.4 in one warehouse and 0.7
                                // in another reaches 1.1 and fails.
                                if (item["ratio"].ToDecimal(new decimal(0)) + items.GetValue(specBrand.ToInteger()) > new decimal(1))
                                {
                                    Alert("品牌" + brandTransfer[specBrand.ToString()].ToString() + "在各虚拟仓的锁定比例之和大于1");
                                    return;
                                }
                                items[specBrand.ToInteger()] = item["ratio"].ToDecimal(new decimal(0)) + items.GetValue(specBrand.ToInteger());

                            }
                        }
                    }
                }
                //点击新增进入的保存
                if (args.orderId == null)
                {
                    // A new strategy sends every visible row, and the returned id is stored on
                    // args.orderId.
                    args.orderId = (int)DB.Call("setting.strategy.VirtualWarehouse.allocationCreate", configure, dbList, args.orderIds, args.type);
                }
                else
                {
                    // An existing strategy sends only the new, changed and deleted subsets.
                    DB.Call("setting.strategy.VirtualWarehouse.allocationUpdate", configure, newList, updateList, delList, this.args.orderId, args.orderIds, args.type);
                }
            }
            // The checkbox is saved only after a successful create or update; an early return
            // leaves the stored value unchanged.
            LDB.Cfg.Set("allocation_for_all_virwarehousee", Q("#allocation_for_all_virwarehousee").GetValue());
            EndDialog(IDOK);
        }


        /// <summary>
        /// 取消
        /// </summary>
        [Htmlayout.Click("#btn_cancel")]
        void OnClickCancel()
        {
            // Closes the window with the same IDOK result that a successful save returns.
            EndDialog(IDOK);
        }

    }
}
