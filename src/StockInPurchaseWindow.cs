/*
 * Drives the purchase stock-in order window. It either opens a saved order by id or lets the user
 * pick a purchase order, whose detail rows then fill the goods list. OnLoad reads config switches
 * first: whether pictures show, whether post fee is tied to a logistics record, and which
 * warehouses get over-quantity checks. LoadStockinOrder and OnClickSelectOrder fill the shared
 * fields srcOrderId, warehouseId, stockinId and purchaseLogisticsId, and OrderCreate and
 * OrderUpdate send them to the database. The date and validity handlers keep production date,
 * expire date and validity days in step within each row. OnApplyNew copies the last edited cell to
 * other rows and re-runs those handlers.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using System.Linq;
using System.Windows.Forms;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds the window to its HTML view with a fixed 1024x768 overlapped frame; existing orders
    /// are maximized later in OnLoad.
    /// </summary>
    [WindowAttribute(View = "stock/stock_in/purchase/stock_in_purchase.html", Title = "采购入库单", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    internal class StockInPurchaseWindow : StockInEditableWindow
    {
        /// <summary>
        /// Set from config in OnLoad; isCheckNumWithWarehouse combines it with
        /// checkNumWarehouseList to decide whether an over-expected quantity raises an alert.
        /// </summary>
        private bool isCheckNum = false;
        /// <summary>
        /// Filled in OnLoad from a comma-separated config string; empty pieces are skipped, so
        /// "3,,7" gives [3, 7] and an empty string gives an empty list, which counts as every
        /// warehouse.
        /// </summary>
        private List<int> checkNumWarehouseList = new List<int>();//需要检查入库数量的仓库
        /// <summary>
        /// When true, the logistics selector and number are disabled and logistics come only from
        /// the #btn_logistics dialog; when false, that button and the post fee label are hidden.
        /// </summary>
        private bool isAssociatePostFee = false;

        /// <summary>
        /// Sent as purchase_logistics_id by both OrderCreate and OrderUpdate; taken from a loaded
        /// order or the logistics dialog, and set to 0 by srcReset and by a new order pick when
        /// post fee is associated.
        /// </summary>
        public int purchaseLogisticsId = 0;

        #region window events

        /// <summary>
        /// The config reads and control setup come before the args branch, because LoadStockinOrder
        /// and the check helpers depend on stockinOrderInfo and the check settings set here.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad(); // DO NOT REMOVE!

            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_GOODS_PROP, string.Empty, "#prop", string.Empty, true);
            loadMixedCodeCheck(10);
            // Cached here because LoadStockinOrder, OnImportGoods and OnClickSelectOrder bind into
            // or read fields through this element.
            stockinOrderInfo = Q("#stockin_order_info");

            isAssociatePostFee = DB.Cfg.Get("stockin_purchase_associate_post_fee", false);

            if (isAssociatePostFee)
            {
                Q("#logistics_list").SetState(ElementState.STATE_DISABLED);
                Q("#div_logistics_no").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#btn_logistics").SetStyleAttr("display", "none");
                Q("#post_fee_label").SetStyleAttr("display", "none");
            }

            // The picture switch is read from LDB.Cfg, while the other settings here come from
            // DB.Cfg; OnClickTarget writes the same key back through OnPicShow.
            bool isCheckGoodsPic = LDB.Cfg.Get("stockin_purchase_goodspic_show", false);

            isCheckNum = DB.Cfg.Get("stockin_purchase_check_num", false);
            string wareIdList = DB.Cfg.Get("stockin_purchase_check_num_warehouse_id", string.Empty);
            // Split on an empty string yields one empty piece, which the loop below skips; each
            // non-empty piece must parse as an integer or int.Parse throws and the rest of OnLoad
            // does not run.
            string[] wareList = wareIdList.Split(',');
            // Cleared first so a repeated OnLoad does not append the same warehouse ids twice.
            this.checkNumWarehouseList.Clear();
            foreach (string warehouse in wareList)
            {
                if (string.IsNullOrEmpty(warehouse))
                {
                    continue;
                }
                this.checkNumWarehouseList.Add(int.Parse(warehouse));
            }
            // The body nopic attribute hides goods pictures when the setting is off.
            if (!isCheckGoodsPic)
            {
                Q("body").SetAttr("nopic", "true");
            }
            // The checkbox may be missing from the view, so it is only synced when present.
            if (Q("#show_pic") != null)
            {
                Q("#show_pic").ChangeState(isCheckGoodsPic, ElementState.STATE_CHECKED);
            }

            bool getShowSn = LDB.Cfg.Get("stockin_purchase_show_sn", false);

            if (getShowSn)
            {
                ShowSnPackList();
            }

            Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");

            // 10 marks purchase as the source type; OnClickSelectOrder uses it to build the key
            // stockin_def_zone_position_10 for the default position.
            srcOrderType = 10;
            Q("#goods_list").Xcall("attach", "wms.stockin.Purchase.getDetailByPurchaseAdapterOfNew");
            // A non-null args means an existing order is opened; a new order skips this block and
            // waits for OnClickSelectOrder.
            if (args != null)
            {
                Q("#btn_submit_check").SetStyleAttr("display", "none");
                LoadStockinOrder(args.StockinOrderId);
                if (args.IsReadonly)
                {
                    Q("body").SetState(ElementState.STATE_READONLY);
                    Q(".tabbar").SetAttr("view", string.Empty);
                    Q("#stockin_order_menu").SetState(ElementState.STATE_DISABLED);
                    Q("#stock_pack").SetState(ElementState.STATE_DISABLED);
                }
                Q("#btn_reset").SetStyleAttr("display", "none");
                // Weights, totals and actual weight are recomputed after the goods list is bound,
                // so they match the loaded rows.
                CalcWeight(null);
                RefreshTotal();
                InitActualWeight(stockinId, args.IsReadonly);
                this.Maximize();
            }
        }

        [Click("#show_pic")]
        void OnClickTarget(Element e)
        {
            // Passes the checkbox state and its config key to OnPicShow, which stores it under the
            // key OnLoad reads.
            OnPicShow("stockin_purchase_goodspic_show", e.BoolValue);
        }

        //采购货品属性选择列表弹出前
        [GotFocus("#goods_list .purchase_goods_prop")]
        void OnLoadPurchaseGoodsProp(Element e)
        {
            // Fills the property list lazily when the cell gains focus, using the cell's src
            // attribute (0 when absent) as the extra argument.
            e.FillDelay(CustomAttrType.PURCHASE_GOODS_PROP, e.AttrInt("src", 0));
        }
        #endregion

        #region Impl StockIn Events

        /// <summary>
        /// Loads the header, binds it into stockinOrderInfo, copies the ids and status into shared
        /// fields, locks the source order and warehouse pickers, and then binds details. Status 20
        /// stays editable. Status 10 or 30 and above turns the form read-only.
        /// </summary>
        protected override void LoadStockinOrder(int id)
        {
            this.stockinId = id;
            IDictionary<string, object> stockinOrder = (IDictionary<string, object>)DB.Call("wms.stockin.Purchase.get", stockinId);
            stockinOrderInfo.Bind(stockinOrder, string.Empty, "wms.stockin.Purchase.get", (string[])null);

            // These casts unbox directly and need the result values to be boxed ints; version_id
            // goes through ToInteger instead.
            purchaseLogisticsId = (int)stockinOrder["purchase_logistics_id"];
            orderStatus = (int)stockinOrder["status"];
            srcOrderId = (int)stockinOrder["src_order_id"];
            versionId = stockinOrder["version_id"].ToInteger();
            warehouseId = (int)stockinOrder["warehouse_id"];

            object goodsCount = stockinOrder["goods_count"];
            Q("#goods_count").SetValue(goodsCount, true);
            Q("#post_fee").SetValue(ModelUtils.ToAmount(stockinOrder["post_fee"].ToDecimal(0)));
            // The source order and warehouse cannot change on a saved order, so both pickers are
            // disabled.
            ForEach(o =>
            {
                o.SetState(ElementState.STATE_DISABLED);
            }, "#btn_select_order,#warehouse_list");

            Q("#goods_list").DbBind("wms.stockin.Purchase.getDetail", stockinId);
            // For status 20 the warehouse field is re-enabled, but its options are narrowed to
            // warehouses linked to the source purchase order.
            if (orderStatus == 20)
            {
                refZone(warehouseId);

                stockinOrderInfo.Field("warehouse_id").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);

                RowSet warehouselist = DB.Rows("purchase.PurchaseOrder.queryWarehouseList", this.srcOrderId);
                List<int> warehouseList = new List<int>();
                foreach (Row row in warehouselist)
                {
                    warehouseList.Add(row["warehouse_id"].ToInteger());
                }

                // Shows only the options whose value is in warehouseList; with list [2, 5], the
                // option with value 3 is hidden and 5 is shown.
                stockinOrderInfo.Field("warehouse_id").ForEach(element =>
                {
                    int optionWarehouseId = element.AttrInt("value", 0);
                    if (warehouseList.IndexOf(optionWarehouseId) < 0)
                    {
                        element.SetStyleAttr("display", "none");
                    }
                    else
                    {
                        element.SetStyleAttr("display", "block");
                    }
                }, "option[value]");

                foreach (Element row in Q("#goods_list").Rows())
                {
                    changedAuxUnit(row);
                }

                // Re-checks every live row without alerting but with isUpdate true, so is_more
                // marks over-expected rows right after load.
                ForEach(o => checkStockinNum(o, false, true), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
                ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            }

            // Statuses 10 and 30 and above lock header, barcode, goods cells and SN controls;
            // status 20 leaves them editable, and statuses 21 to 29 reach neither branch.
            if (this.orderStatus >= 30 || this.orderStatus == 10)
            {
                this.stockinOrderInfo.SetState(ElementState.STATE_DISABLED);//不允许编辑基本信息
                this.Q("body .cmdbar").SetStyleAttr("display", "none");

                this.Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");
                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list >tr .btn_sel_pos");
                Q("#btn_sn_delete").SetState(ElementState.STATE_DISABLED);
                Q("#btn_serial").SetState(ElementState.STATE_DISABLED);
                Q("#serial_number").SetState(ElementState.STATE_DISABLED);
                Q("#btn_multi_sn").SetState(ElementState.STATE_DISABLED);
            }
        }

        //显示SN列表状态改变
        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // Stores the negation of the checkbox's BoolValue at event time, then lets
            // ShowSnPackChange update the list.
            LDB.Cfg["stockin_purchase_show_sn"] = !e.BoolValue;
            ShowSnPackChange();
        }

        [Click("[import_code='stockin_goods'] button")]
        void OnImportGoods(Element btn)
        {
            // The order must be saved before import so stockinId refers to a stored order; a
            // failed save or import stops here with nothing reloaded.
            if (!OrderSave(false, false)) return;
            bool result = Q("[import_code=stockin_goods]").DirectImport("wms.stockin.Base.importStockinGoods", stockinId);
            if (!result) return;
            // Re-reads header and details after the import, then re-runs count, quantity, weight
            // and total updates in the same order used after load.
            IDictionary<string, object> stockinOrder = (IDictionary<string, object>)DB.Call("wms.stockin.Purchase.get", stockinId);
            stockinOrderInfo.Bind(stockinOrder, string.Empty, "wms.stockin.Purchase.get", (string[])null);
            Q("#goods_list").DbBind("wms.stockin.Purchase.getDetail", stockinId);
            OnUpdateGoodsCount();
            ForEach(o => checkStockinNum(o, false, true), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            RefreshTotal();
            CalcWeight(null);
        }

        //选择采购单
        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // The dialog only offers orders with status 40 and stock-in status 0, 1 or 5; the
            // chosen order comes back in SinglePurchaseOrder.
            PurchaseOrderSelectParams _params = new PurchaseOrderSelectParams();
            _params.WarehouseType = 1;
            _params.Status = new int[] { 40 };
            _params.StockinStatus = new int[] { 0, 1, 5 };
            _params.OrderType = PurchaseOrderType.SELECTED_ORDER_TYPE;
            int result = DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, _params);
            // Any result other than 1 leaves the current form untouched.
            if (result != 1) return;

            // 如果关联物流到详细, 那么每次重新选择采购单, 重置、清空选择的物流与物流单号。
            if (isAssociatePostFee)
            {
                purchaseLogisticsId = 0;
            }

            // 验证同一采购单中不允许多行相同规格
            if (purchaseOrderStrongControll && !allowSameGoods)
            {
                HashSet<int> specSet = new HashSet<int>();
                RowSet rows = DB.Rows("wms.stockin.Purchase.getDetailByPurchaseAdapterOfNew", _params.SinglePurchaseOrder.WarehouseId, new List<int> { _params.SinglePurchaseOrder.PurchaseId });
                foreach (Row row in rows)
                {
                    int specId = row["spec_id"].ToInteger();
                    if (!specSet.Add(specId))
                    {
                        throw new AlertException("同一货品不允许多行");
                    }
                }
                specSet = null;
            }

            // Resetting stockinId to 0 makes the next save create a new order instead of updating
            // the previous one.
            stockinId = 0;
            srcOrderId = _params.SinglePurchaseOrder.PurchaseId;

            warehouseId = _params.SinglePurchaseOrder.WarehouseId;

            stockinOrderInfo.Field("warehouse_id").SetValue(warehouseId);
            stockinOrderInfo.Field("provider_name").SetValue(_params.SinglePurchaseOrder.ProviderName).SetAttr("title", "跟进人:" + _params.FollowerName);
            // With post fee associated, logistics and post fee start empty and are filled later by
            // onSelectLogistics; otherwise the purchase order's own logistics id is used.
            if (isAssociatePostFee)
            {
                stockinOrderInfo.Field("logistics_id").SetValue(0);
                stockinOrderInfo.Field("post_fee").SetValue(ModelUtils.ToAmount(0m));

            }
            else
            {
                stockinOrderInfo.Field("logistics_id").SetValue(_params.SinglePurchaseOrder.LogisticsId);
            }
            stockinOrderInfo.Field("logistics_no").SetValue(string.Empty);
            stockinOrderInfo.Field("remark").SetValue(_params.SinglePurchaseOrder.Remark);
            Q("#src_order_no").SetValue(_params.SinglePurchaseOrder.PurchaseNo);

            Element goodsListElement = Q("#goods_list");
            // Binds the purchase order details for the chosen warehouse and marks each loaded row
            // changed=1, the same flag the apply handlers set on edited rows.
            goodsListElement.DbBind("wms.stockin.Purchase.getDetailByPurchaseAdapterOfNew", warehouseId, new List<int> { srcOrderId });
            goodsListElement.ForEach(o => o.SetAttr("changed", "1"), ":root > tr:not(.header):not(.lv_filter)");

            // Refreshes zones for the new warehouseId before weights are checked.
            OnChangeWarehouse();

            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");

            //rebuild the warehouse list of select order warehouse
            RowSet warehouselist = DB.Rows("purchase.PurchaseOrder.queryWarehouseList", this.srcOrderId);
            List<int> warehouseList = new List<int>();
            foreach (Row row in warehouselist)
            {
                warehouseList.Add(row["warehouse_id"].ToInteger());
            }

            foreach (Element row in goodsListElement.Rows())
            {
                changedAuxUnit(row);
            }

            stockinOrderInfo.Field("warehouse_id").ForEach(element =>
            {
                int id = element.AttrInt("value", 0);
                if (warehouseList.IndexOf(id) < 0)
                {
                    element.SetStyleAttr("display", "none");
                }
                else
                {
                    element.SetStyleAttr("display", "block");
                }
            }, "option[value]");
            // Reads the default position stored for this source type; it is only applied when
            // defZonePosition is on and the id is positive.
            int defPosId = LDB.Cfg.Get("stockin_def_zone_position_" + this.srcOrderType, 0);
            if (this.defZonePosition && defPosId > 0)
            {
                this.UseDefeultPosition(defPosId);
            }
            RefreshTotal();
        }

        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
        }

        /// <summary>
        /// Refuses to create while any element carries the invalid attribute; otherwise adds
        /// purchase_logistics_id and the SN pack rows and returns the new order id from the
        /// database.
        /// </summary>
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            if (Exists("[invalid]"))
            {
                throw new AlertException("数据不合法，请检查！");
            }

            orderParams["purchase_logistics_id"] = purchaseLogisticsId;
            List<Dictionary<string, object>> snList = buildParamGoodsPackParams();

            int id = (int)DB.Call("wms.stockin.Purchase.create", orderParams, goodsList, snList, null, createMode, string.Empty, null);
            return id;
        }

        /// <summary>
        /// Sends the same logistics id and SN list as OrderCreate but without the invalid check; it
        /// returns true, and a failed call surfaces only as an exception from DB.Call.
        /// </summary>
        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            orderParams["purchase_logistics_id"] = purchaseLogisticsId;
            List<Dictionary<string, object>> snList = buildParamGoodsPackParams();
            DB.Call("wms.stockin.Purchase.update", orderParams, goodsList, deleteList, bSubmit, snList);
            return true;
        }

        // 重置基本信息中的数据
        protected override void srcReset()
        {
            purchaseLogisticsId = 0;
            Q("#stockin_order_info").Field("warehouse_id").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            Q("#warehouse_list").SetValue(0);
            ForEach(o =>
            {
                o.SetStyleAttr("display", "none");
            }, "[field='warehouse_id'] option");
            Q("#stockin_order_info").Field("provider_name").SetValue(string.Empty);
        }

        protected override IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            return (IDictionary<string, object>)DB.Call("wms.stockin.Purchase.insertSNDetail", stockinDetailId, serialNumber);
        }

        /*
         * isAlert: 在入库数量大于预期数量时是否弹出提醒对话框
         * isUpdate: 弹出提醒后是否改变相应tr的is_more属性，修改对应界面样式。影响事件中的逻辑流向
         */
        protected override void checkStockinNum(Element tr, bool isAlert, bool isUpdate)
        {
            if (tr == null)
            {
                return;
            }

            decimal stockinNum = tr.Field("num").DecimalValue;
            decimal expectNum = tr.Field("expect_num").DecimalValue;

            if (expectNum == 0 || stockinNum <= expectNum)
            {
                tr.RemoveAttr("is_more", isUpdate);
                return;
            }

            tr.SetAttr("is_more", isUpdate);
            // nowAlert is static, so one open alert blocks further alerts from every instance of
            // this window until Alert returns.
            if (this.isCheckNumWithWarehouse(this.warehouseId) && isAlert && !nowAlert)
            {
                nowAlert = true;
                // A sound plays before the dialog only when barcode scan voice is enabled and an
                // audio player exists.
                if (stockinoutScanBarcodeVoice && audio != null)
                    audio.Play("f");
                Alert("入库数量超出预期数量，请确认");
                nowAlert = false;
            }

        }

        [Click("#btn_apply_all")]
        protected void OnApplyAllNew()
        {
            // Targets every row that is not deleted, a header or the filter row.
            string selector = "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)";
            OnApplyNew(selector);
            RefreshTotalNew();
        }

        [MouseClick("#btn_apply_selected")]
        protected void OnApplySelectedNew()
        {
            string selector = "#goods_list>tr:checked:not(.header):not(.lv_filter)";
            // Q returns null when no row is checked, so the user is asked to select rows first.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApplyNew(selector);
            RefreshTotalNew();
        }

        // 统一处理相同幂等包含[应用到所有行]和[应用到选中行]的操作
        protected void OnApplyNew(string selector)
        {
            // The source value is the element last recorded in lastChangeUid; when it no longer
            // exists or has no field attribute, nothing is applied.
            Element el = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (el == null) return;
            string line = el.Attr("field");
            if (line == null) return;
            // Quantity and weight are copied only to rows with data-sn_type=0; the selector
            // becomes, for example,
            // "#goods_list>tr:checked:not(.header):not(.lv_filter)[data-sn_type=0]".
            if (line == "num" || line == "num2" || line == "actual_weight")
            {
                selector += "[data-sn_type=0]";
            }
            ForEach(o => o.SetValue(el.Value), string.Format("{0} [field={1}]", selector, line));
            ForEach(o => o.SetAttr("changed", "1"), selector);
            // Weight checks run over all live rows, not only the targeted ones.
            if (line == "actual_weight")
            {
                ForEach(o => this.checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            }
            // A position is copied together with its position_id data; the cell turns pink when
            // the copied value is empty and flag is set, and transparent otherwise.
            if (line == "position_no")
            {
                int positionID = el.SelectParent("tr", 0).GetData("position_id", 0);
                ForEach(o => o.SetData("position_id", positionID), selector);
                ForEach(o => o.SetAttr("changed", "1"), selector);
                if (el.GetValue().Equals(string.Empty) && flag)
                {
                    ForEach(o => o.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5"), selector);//粉色
                }
                else
                {
                    ForEach(o => o.Q("#position_no").SetStyleAttr("background-color", "transparent"), selector);
                }
            }

            // The batch id travels with the batch number so the copied text and its id stay
            // matched.
            if (line == "batch_no")
            {
                int batchId = el.SelectParent("tr", 0).GetData("batch_id", 0);
                ForEach(e => e.SetData("batch_id", batchId), selector);
            }

            // Re-runs the field's own change handler on each target row so dependent values are
            // recomputed. For example, copying a production date recomputes each row's expire date
            // or validity days.
            RowChangeNotify proc = null;
            switch (line)
            {
                case "num":
                    proc = EditNumChange;
                    break;
                case "num2":
                    proc = EditAuxNumChange;
                    break;
                case "validity_days":
                    proc = this.OnEditValidityDaysChange;
                    break;
                case "production_date":
                    proc = this.OnProductDaysChange;
                    break;
                case "expire_date":
                    proc = this.OnExpireDaysChange;
                    break;
            }
            if (proc != null)
            {
                ForEach(element =>
                {
                    proc.Invoke(element);
                }, selector);

                // Only quantity fields change the goods count, so the count refresh is limited to
                // them.
                if (line.Equals("num") || line.Equals("num2"))
                {
                    OnUpdateGoodsCount();
                }
            }
        }

        /// <summary>
        /// Treats the last row of the list as a totals row. Num and num2 are summed over the
        /// non-deleted rows before it. With rows of num 2 and 5 and then the totals row, the totals
        /// row shows 7 and its other cells are cleared. A deleted last row is skipped, so no totals
        /// are written.
        /// </summary>
        protected void RefreshTotalNew()
        {
            decimal totalNum = 0m;
            decimal totalNum2 = 0m;
            int rowNo = 0;
            Element goodsListElement = Q("#goods_list");
            foreach (var row in goodsListElement.Rows())
            {
                rowNo++;
                if (row.AttrExists("deleted")) continue;
                if (rowNo == goodsListElement.RowCount())
                {
                    row.Field("num").Value = ModelUtils.ToGoodsNum(totalNum);
                    // The aux total is rounded to two decimals before being formatted.
                    row.Field("num2").Value = ModelUtils.ToGoodsTrimNum(Math.Round(totalNum2, 2));
                    row.Child(0).Child(0).SetValue(string.Empty);
                    if (null != row.Field("img_url"))
                        row.Field("img_url").Parent.Clear();
                    row.Field("unit_id").RemoveAttr("type").RemoveAttr("delay_fill").Clear();
                    row.Field("volume").RemoveAttr("class").SetValue(string.Empty);
                    row.Field("defect").RemoveAttr("type");
                    row.Field("validity_days").RemoveAttr("class");
                    row.Field("validity_type").RemoveAttr("type").RemoveAttr("delay_fill").Clear();
                    row.Field("position_no").Parent.Child(1).Clear().RemoveAttr("type");
                    row.Field("batch_no").Parent.Child(1).Clear().RemoveAttr("type");
                    if (null != row.Field("production_date"))
                        row.Field("production_date").Parent.Clear();
                    if (null != row.Field("expire_date"))
                        row.Field("expire_date").Parent.Clear();
                    if (null != row.Field("remark"))
                        row.Field("remark").Parent.Clear();
                    row.Field("num").SetStyleAttr("text-align", "right");
                    row.Field("num2").SetStyleAttr("text-align", "right");
                }
                else
                {
                    totalNum += row.Field("num").DecimalValue;
                    totalNum2 += row.Field("num2").DecimalValue;
                }
            }
        }

        /// <summary>
        /// Flags a row by comparing now plus a threshold in days against the expire date, checking
        /// red, then blue, then yellow, otherwise green. The threshold is validity × ratio / 100 +
        /// days, with validity × 30 when counted in months. For 100 validity days, ratio 10 and 5
        /// days, it is 15, and an expire date under 15 days away counts. The check stops at once on
        /// "0000-00-00".
        /// </summary>
        protected void OnEditCheckYellowRedChange(Element e)
        {
            Element row = e.SelectParent("tr", 0);
            string production_date_str = row.Q("[field='expire_date']").StringValue;
            if (production_date_str == "0000-00-00") return;
            // Here the validity type comes from the row's data, while the date handlers read the
            // validity_type widget.
            int validityType = row.GetData("validity_type", 0);//保质期类型  0-天,1-月
            DateTime expire_date = DateTime.Parse(production_date_str);
            int valid_days = row.Q("td[field='validity_days']").IntegerValue;
            IDictionary<string, object> cfgs = DB.Cfg.GetBatch("stock_expire_query_yellow_ratio", "stock_expire_query_yellow_days"
                , "stock_expire_query_blue_ratio", "stock_expire_query_blue_days"
                , "stock_expire_query_red_ratio", "stock_expire_query_red_days");
            int yellow_ratio = cfgs.GetValue("stock_expire_query_yellow_ratio", 0).ToInteger();
            int yellow_days = cfgs.GetValue("stock_expire_query_yellow_days", 0).ToInteger();
            int blue_ratio = cfgs.GetValue("stock_expire_query_blue_ratio", 0).ToInteger();
            int blue_days = cfgs.GetValue("stock_expire_query_blue_days", 0).ToInteger();
            int red_ratio = cfgs.GetValue("stock_expire_query_red_ratio", 0).ToInteger();
            int red_days = cfgs.GetValue("stock_expire_query_red_days", 0).ToInteger();
            int yellowWarning, blueWarning, redWarning;
            if (validityType == 0)
            {
                // Math.Round uses round-half-to-even by default, so a threshold of 2.5 days
                // becomes 2; DateTime.Compare returns 1 when the threshold date is later than the
                // expire date.
                yellowWarning = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(valid_days * 1.0 * yellow_ratio / 100 + yellow_days))), expire_date);
                blueWarning = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(valid_days * 1.0 * blue_ratio / 100 + blue_days))), expire_date);
                redWarning = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(valid_days * 1.0 * red_ratio / 100 + red_days))), expire_date);
                if (redWarning == 1)//红标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "pink");
                    row.Q("[field='check_yellow_red']").SetValue("红标");
                }
                else if (blueWarning == 1)//蓝标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightblue");
                    row.Q("[field='check_yellow_red']").SetValue("蓝标");
                }
                else if (yellowWarning == 1)//黄标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "yellow");
                    row.Q("[field='check_yellow_red']").SetValue("黄标");
                }
                else//绿标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightgreen");
                    row.Q("[field='check_yellow_red']").SetValue("绿标");
                }
            }
            else
            {
                yellowWarning = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(valid_days * 30.0 * yellow_ratio / 100 + yellow_days))), expire_date);
                blueWarning = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(valid_days * 30.0 * blue_ratio / 100 + blue_days))), expire_date);
                redWarning = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(valid_days * 30.0 * red_ratio / 100 + red_days))), expire_date);
                if (redWarning == 1)//红标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "pink");
                    row.Q("[field='check_yellow_red']").SetValue("红标");
                }
                else if (blueWarning == 1)//蓝标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightblue");
                    row.Q("[field='check_yellow_red']").SetValue("蓝标");
                }
                else if (yellowWarning == 1)//黄标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "yellow");
                    row.Q("[field='check_yellow_red']").SetValue("黄标");
                }
                else//绿标
                {
                    row.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightgreen");
                    row.Q("[field='check_yellow_red']").SetValue("绿标");
                }
            }
        }

        /// <summary>
        /// Records itself as the last change, so apply-to-rows copies the production date. What it
        /// derives depends on dateType: with 0 it recomputes the expire date, with 2 it recomputes
        /// validity days, and in every case where it gets that far it ends by recoloring the
        /// shelf-life flag.
        /// </summary>
        [SelectChanged("[field='production_date']")]
        protected void OnProductDaysChange(Element e)
        {
            this.lastChangeUid = e.UID;
            Element row = e.SelectParent("tr", 0);
            DateTime production_date;
            // An unparsable production date ends the handler without recalculation or recoloring.
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out production_date)) return;
            int validityType = row.Q("widget[field='validity_type']").IntegerValue;//保质期类型  0-天,1-月
            if (dateType == 0)//有效期
            {
                int valid_days = row.Q("td[field='validity_days']").IntegerValue;
                // Zero validity with expireProductionDateType 0 leaves the expire date alone and
                // only recolors.
                if (valid_days == 0 && expireProductionDateType == 0)
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime expire_days = new DateTime();
                if (validityType == 0)
                {
                    // By days, production day D with 30 validity days gives expire D+30, or D+31
                    // when expireProductionDateType is 1; by months AddMonths is used and the
                    // result is passed through ToLocalTime.
                    expire_days = production_date.Add(TimeSpan.FromDays(valid_days));
                    if (expireProductionDateType == 1)
                    {
                        expire_days = expire_days.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expire_days = production_date.AddMonths(valid_days);
                    expire_days = TimeZone.CurrentTimeZone.ToLocalTime(expire_days);
                }
                row.Q("[field='expire_date']").SetValue(expire_days, true);
            }
            else if (dateType == 2)//生产日期
            {
                string expire_date_str = row.Q("[field='expire_date']").StringValue;
                if (expire_date_str == "0000-00-00") return;
                int valid_days = 0;
                if (validityType == 0)
                {
                    // Validity counts both ends: a 30-day gap gives 31, or 30 when
                    // expireProductionDateType is 1 (29 + 1); a negative gap gives 0.
                    valid_days = DateTime.Parse(expire_date_str).Subtract(production_date).Days;
                    if (expireProductionDateType == 1)
                    {
                        valid_days--;
                    }
                    valid_days = valid_days < 0 ? 0 : valid_days + 1;
                }
                else
                {
                    // Month-based validity cannot be derived from two dates, so the user is told
                    // to switch to days and nothing is written.
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                row.Q("td[field='validity_days']").SetValue(valid_days);
            }
            OnEditCheckYellowRedChange(e);
        }

        /// <summary>
        /// Mirrors OnProductDaysChange from the expire side: dateType 1 derives the production
        /// date, and dateType 2 derives validity days.
        /// </summary>
        [SelectChanged("[field='expire_date']")]
        protected void OnExpireDaysChange(Element e)
        {
            this.lastChangeUid = e.UID;
            Element row = e.SelectParent("tr", 0);
            int validityType = row.Q("widget[field='validity_type']").IntegerValue;
            DateTime expire_date;
            if (!DateTime.TryParse(e.Field("expire_date").StringValue, out expire_date)) return;
            if (dateType == 1)//生产日期
            {
                int valid_days = row.Q("td[field='validity_days']").IntegerValue;
                if (valid_days == 0 && expireProductionDateType == 0)
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime production_days = new DateTime();
                if (validityType == 0)
                {
                    // Expire day E with 30 validity days gives production E-30, or E-31 when
                    // expireProductionDateType is 1; by months the validity is subtracted with
                    // AddMonths.
                    production_days = expire_date.Subtract(TimeSpan.FromDays(valid_days));
                    if (expireProductionDateType == 1)
                    {
                        production_days = production_days.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    production_days = expire_date.AddMonths(-valid_days);
                    production_days = TimeZone.CurrentTimeZone.ToLocalTime(production_days);
                }
                row.Q("[field='production_date']").SetValue(production_days, true);
            }
            else if (dateType == 2)//有效期
            {
                string production_date_str = row.Q("[field='production_date']").StringValue;
                // Without a production date no validity can be derived, so only the flag color is
                // refreshed.
                if (production_date_str == "0000-00-00")
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                int validdays = 0;
                if (validityType == 0)
                {
                    validdays = expire_date.Subtract(DateTime.Parse(production_date_str)).Days;
                    if (expireProductionDateType == 1)
                    {
                        validdays--;
                    }
                }
                else
                {
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                // Same counting as in OnProductDaysChange: a gap of 30 gives 31, or 30 when
                // expireProductionDateType is 1, and a negative result is stored as 0.
                row.Q("td[field='validity_days']").SetValue(validdays < 0 ? 0 : validdays + 1);
            }
            OnEditCheckYellowRedChange(e);
        }

        /// <summary>
        /// Recomputes the date that depends on validity: dateType 0 derives the expire date from
        /// production, and dateType 1 derives the production date from expire.
        /// </summary>
        [EditValueChanged("[field='validity_days']")]
        protected void OnEditValidityDaysChange(Element e)
        {
            Element row = e.SelectParent("tr", 0);
            int validityType = row.Q("widget[field='validity_type']").IntegerValue;
            int validityDays = e.Field("validity_days").IntegerValue;
            if (validityDays == 0 && expireProductionDateType == 0)
            {
                OnEditCheckYellowRedChange(e);
                return;
            }
            // Values above 30000 are rejected with an alert before any date arithmetic, which
            // keeps DateTime additions in range.
            if (validityDays > 30000)
            {
                Alert("保质期太长，请调整！");
                return;
            }
            if (dateType == 0)//有效期
            {
                string production_date_str = row.Q("[field='production_date']").StringValue;
                if (production_date_str == "0000-00-00")
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }

                DateTime expire_date = new DateTime();
                if (validityType == 0)
                {
                    expire_date = DateTime.Parse(production_date_str).Add(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)
                    {
                        expire_date = expire_date.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expire_date = DateTime.Parse(production_date_str).AddMonths(validityDays);
                    expire_date = TimeZone.CurrentTimeZone.ToLocalTime(expire_date);
                }
                row.Q("[field='expire_date']").SetValue(expire_date, true);
            }
            else if (dateType == 1)//生产日期
            {
                string expire_date_str = row.Q("[field='expire_date']").StringValue;
                // Without an expire date the handler returns here, without recoloring.
                if (expire_date_str == "0000-00-00") return;

                DateTime production_date = new DateTime();
                if (validityType == 0)
                {
                    production_date = DateTime.Parse(expire_date_str).Subtract(TimeSpan.FromDays(validityDays));
                    if (expireProductionDateType == 1)
                    {
                        production_date = production_date.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    production_date = DateTime.Parse(expire_date_str).AddMonths(-validityDays);
                    production_date = TimeZone.CurrentTimeZone.ToLocalTime(production_date);
                }
                row.Q("[field='production_date']").SetValue(production_date, true);
            }
            OnEditCheckYellowRedChange(e);
        }



        /// <summary>
        /// Needs a chosen purchase order. It passes the order's pay type (0 when null) and expected
        /// arrival text to the logistics dialog, and on result 1 copies the chosen logistics,
        /// number, post fee and purchaseLogisticsId back into the form.
        /// </summary>
        [Click("#btn_logistics")]
        public void onSelectLogistics()
        {
            if (srcOrderId == 0)
            {
                Alert("请先选择采购单");
                return;
            }
            IDictionary<string, object> purchaseInfo = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.getPurchaseOrderInfo", srcOrderId);
            // When the purchase info call returns null, no dialog opens and the form is left as it
            // was.
            if (purchaseInfo != null)
            {
                string expectedarriveTime = purchaseInfo["expect_arrive_time"] == null ? string.Empty : purchaseInfo["expect_arrive_time"].ToString();
                int postfeePayType = purchaseInfo["postfee_pay_type"] == null ? 0 : purchaseInfo["postfee_pay_type"].ToInteger(); // 默认不填为0
                StockInLogisticsParams param
                    = new StockInLogisticsParams
                    {
                        purchaseId = srcOrderId,
                        postfeePayType = postfeePayType,
                        expectArriveTime = expectedarriveTime
                    };
                int result = DoModal<StockinOrderLogisticsWindow, StockInLogisticsParams>(null, param);
                if (result == 1)
                {
                    Q("#logistics_list").SetValue(param.logisticsId);
                    Q("[field='logistics_no']").SetValue(param.logisticsNo);
                    Q("#post_fee").SetValue(param.postFee);
                    purchaseLogisticsId = param.purchaseLogisticsId;
                }
            }
        }

        /// <summary>
        /// Warehouse 0 depends only on isCheckNum. Otherwise the warehouse must also be in the
        /// list, or the list must be empty. With isCheckNum on and list [3, 7], warehouse 5 gives
        /// false and 7 gives true.
        /// </summary>
        public bool isCheckNumWithWarehouse(int warehouseId)
        {
            if (warehouseId == 0)
            {
                return this.isCheckNum;
            }
            return this.isCheckNum && (this.checkNumWarehouseList.Count == 0 || this.checkNumWarehouseList.Contains(warehouseId));
        }

        #endregion

        /// <summary>
        /// Static guard used by checkStockinNum so a second over-quantity alert cannot open while
        /// one is showing.
        /// </summary>
        static bool nowAlert = false;
    }
}
