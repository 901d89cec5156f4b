/*
 * Drives the stock-in window for transfer orders, plus two pickers that choose the source
 * document. A source can come from a transfer order, a transfer stock-out order or a transfer
 * logistics order. Each picker runs a modal dialog and, only when it ends with 1, copies the
 * returned parameters into the header and the shared fields (srcOrderId, warehouseId,
 * srcOrderVersionId, stockoutId). It then rebinds the goods grid, locks fields and refreshes
 * weights and counts. An existing order is loaded through LoadStockinOrder, where its status and
 * mode decide what stays editable. OrderCreate and OrderUpdate send the grid, pack data and, on
 * create, the chosen stock-out id to the server.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using System.Collections;
using CommonUtil;


namespace LorreZo.Control
{
    /// <summary>
    /// 调拨单入库单window
    /// </summary>
    [Window(View = "stock/stock_in/transfer/stock_in_transfer.html", Title = "调拨入库单", Width = 1024, Height = 768, Style = Style.WS_CHILD |
                              Style.WS_VISIBLE |
                              Style.WS_MAXIMIZEBOX)]
    class StockInTransferWindow : StockInEditableWindow
    {
        /// <summary>
        /// Id of the stock-out order chosen in the stock-out picker; sent as the last argument of
        /// the create call and zeroed again after submit.
        /// </summary>
        private int stockoutId;

        //调拨单中配置是否允许日期属性不一致才能入库
        bool openAllowNotConsistent = DB.Cfg.Get("stockin_transfer_allow_not_consistent_to_transfer_order", false);

        /// <summary>
        /// Runs base.OnLoad first, then sets srcOrderType before any order is loaded, because
        /// LoadStockinOrder builds a config key from it.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            // With this value the forced zone position key read later is
            // "stockin_def_zone_position_2".
            srcOrderType = 2;
            //加载图片显示
            bool showGoodsPic = LDB.Cfg.Get("stockin_transfer_goodspic_show", false);
            if (!showGoodsPic)
            {
                // The nopic attribute is set on body only when the saved setting turns pictures
                // off; nothing is removed when it is on.
                Q("body").SetAttr("nopic", "true");
            }
            // The checkbox may be absent from the view, so its checked state is synced only when
            // it is found.
            if (null != Q("#show_pic"))
            {
                Q("#show_pic").ChangeState(showGoodsPic, ElementState.STATE_CHECKED);
            }

            // Attaches the server procedure names used by the serial number list and the goods
            // grid, before either list is bound.
            Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");
            if (LDB.Cfg.Get("stockin_transfer_show_sn", false))
            {
                ShowSnPackList();
            }
            Q("#goods_list").Xcall("attach", "wms.stockin.Transfer.getDetail");

            // A non-null args means the window was opened for an existing order: it is loaded,
            // optionally made read-only, reset is hidden and the window maximized.
            if (args != null) //是查看基本信息，查看并编辑 参数
            {
                LoadStockinOrder(args.StockinOrderId);
                if (args.IsReadonly)
                {
                    Q("body").SetState(ElementState.STATE_READONLY);
                }
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
        }

        /// <summary>
        /// 显示图片点击事件
        /// </summary>
        /// <param name="e"></param>
        [Click("#show_pic")]
        void OnClickTarget(Element e)
        {
            OnPicShow("stockin_transfer_goodspic_show", e.BoolValue);
        }

        /// <summary>
        /// Fills the shared fields from the saved order, then locks controls by status and mode,
        /// applies any forced position and finally refreshes weights and the goods count.
        /// </summary>
        protected override void LoadStockinOrder(int id)
        {
            stockinId = id;
            Row row = DB.Row("wms.stockin.Transfer.get", stockinId);
            stockinOrderInfo.Bind(row);
            orderStatus = (int)row["status"];
            srcOrderId = (int)row["src_order_id"];
            versionId = (int)row["version_id"];
            warehouseId = (int)row["warehouse_id"];
            // Read from the same row; when it is 1, every goods row of an order at status 20 is
            // disabled.
            int disabled = (int)row["disabled"];

            // The source is fixed once an order exists, so the order pickers and the warehouse
            // list are disabled for every status.
            ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#btn_select_order,#btn_select_logistics_no,#warehouse_list");
            Q("#goods_list").DbBind("wms.stockin.Transfer.getDetail", stockinId);
            // Only at status 20 are zones loaded for the order's warehouse and the auxiliary units
            // recomputed row by row.
            if (orderStatus == 20) //入库中
            {
                refZone(warehouseId);
                foreach (Element tr in Q("#goods_list").Rows())
                {
                    if (disabled == 1)
                    {
                        tr.SetState(ElementState.STATE_DISABLED);
                    }
                    changedAuxUnit(tr);
                }
            };

			// Status 10 or any status from 30 up locks the header, hides the command bar and
			// disables the barcode box, the grid controls and the serial number and pack inputs.
			if(orderStatus >= 30 || orderStatus == 10){
				//审核后不能编辑
				stockinOrderInfo.SetState(ElementState.STATE_DISABLED);
				Q("body .cmdbar").SetStyleAttr("display", "none");
				Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
				ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");
				ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");
				ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[btn_sel_pos]");
                Q("#btn_sn_delete").SetState(ElementState.STATE_DISABLED);
                Q("#serial_number").SetState(ElementState.STATE_DISABLED);
                Q("#stock_pack").SetState(ElementState.STATE_DISABLED);
			}

            int mode = (int)row["mode"];

            // For mode 2 the date fields are locked; expire_date and the batch button stay
            // editable only when openAllowNotConsistent is on.
            if (mode == 2)
            {
                if (openAllowNotConsistent)
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), "[field='production_date'],[field='validity_days']");
                }
                else
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), ".btn_sel_batch,[field='production_date'],[field='validity_days'],[field='expire_date']");
                }
            }

            // A configured position id above 0 is applied only when defZonePosition is also set;
            // 0, the default, skips it.
            int imperPosition = LDB.Cfg.Get("stockin_def_zone_position_" + srcOrderType, 0);
            if (defZonePosition && imperPosition > 0)
            {
                //如果开启了强制库区库位功能
                UseDefeultPosition(imperPosition);
            }
            bool readonly_ = args == null ? false : args.IsReadonly;

            // Weights keyed by the transfer are loaded only when args is set; the per-row weight
            // check and the two-argument overload run either way.
            if (args != null)
            {
                InitActualWeight(srcOrderId);
            }
            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            InitActualWeight(stockinId, readonly_);
            OnUpdateGoodsCount();
        }

        #region 订单事件

        /// <summary>
        /// 选择调拨出库单事件,出库方代码
        /// </summary>
        [Click("#btn_select_stockout_order")]
        void OnClickSelectStockoutTransferOrder()
        {
            // The dialog writes its result into selectParams, so the fields are read only after
            // DoModal returns 1.
            StockOutTransferOrderSelectParams selectParams = new StockOutTransferOrderSelectParams();
            int rel = this.DoModal<StockoutOrderTransferSelectWindow, StockOutTransferOrderSelectParams>(null, selectParams);
            if (rel != 1)
            {
                return;
            }

            // stockoutId is kept until submit so that OrderCreate can pass it to the server. The
            // other pickers clear it.
            stockoutId = selectParams.stockoutId;
            stockinId = 0;
            srcOrderId = selectParams.TransferId;
            warehouseId = selectParams.ToWarehouseId;

            Element e = Q("#stockin_order_info");
            e.Field("src_order_no").SetValue(selectParams.TransferNo);
            e.Field("remark").SetValue(selectParams.Remark);
            e.Field("logistics_id").SetValue(selectParams.LogisticsId);
            e.Field("warehouse_id").SetValue(selectParams.ToWarehouseId).SetState(ElementState.STATE_DISABLED);

            e.SetData("src_order_id", selectParams.TransferId);

            srcOrderVersionId = selectParams.VersionId;

            // Rows come from the chosen stock-out order, not from the transfer, so the grid holds
            // what was shipped.
            Q("#goods_list").DbBind("wms.stockin.Transfer.getDetailByTransferStockAdapter", stockoutId);
            Q("#goods_list").ForEach(delegate(Element e1)
            {
                // Received quantities num and num2 are copied from expect_num and each row is
                // disabled, so the shipped amounts cannot be edited here.
                e1.Field("num").SetValue(e1.Field("expect_num").GetValue());
                e1.Field("num2").SetValue(e1.Field("expect_num").GetValue());
                e1.SetState(ElementState.STATE_DISABLED);
            }, "tr:not(.header):not(.lv_filter)");

            foreach (Element tr1 in Q("#goods_list").Rows())
            {
                changedAuxUnit(tr1);
            }

            refZone(selectParams.ToWarehouseId);

            // Batch, date and both quantity fields are locked whatever the mode, unlike the other
            // two pickers.
            ForEach(o => o.SetState(ElementState.STATE_DISABLED), ".btn_sel_batch,[field='production_date'],[field='validity_days'],[field='expire_date'],[field='num'],[field='num2']");
            // Every non-header row is flagged changed, as the other pickers also do after binding.
            ForEach(e1 => e1.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");

            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            // stockinId was zeroed above, so the overload is called with 0 and not read-only.
            InitActualWeight(stockinId, false);
            OnUpdateGoodsCount();
        }

        /// <summary>
        /// 选择调拨单事件
        /// </summary>
        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // Restricts the transfer picker to statuses 50, 60, 66 and 70; the other values set
            // which warehouse lists it binds.
            StockTransferSelectParams selectParams = new StockTransferSelectParams()
            {
                Status = new int[] { 50, 60, 66, 70 },
                QueryFrom = 2,
                RightWareType = 1,
                RightAllWareType = 2
            };
            int rel = this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, selectParams);
            if (rel != 1)
            {
                return;
            }

            stockinId = 0;
            stockoutId = 0;
            srcOrderId = selectParams.TransferId;
            warehouseId = selectParams.ToWarehouseId;

            Element e = Q("#stockin_order_info");
            e.Field("src_order_no").SetValue(selectParams.TransferNo);
            // The remark is cut to its first 255 characters before display, so a 300-character
            // remark keeps characters 0 to 254.
            if (selectParams.Remark.Length > 255)
            {
                selectParams.Remark = selectParams.Remark.Substring(0, 255);
            }
            e.Field("remark").SetValue(selectParams.Remark);
            e.Field("logistics_id").SetValue(selectParams.LogisticsId);
            e.Field("warehouse_id").SetValue(selectParams.ToWarehouseId).SetState(ElementState.STATE_DISABLED);

            e.SetData("src_order_id", selectParams.TransferId);

            srcOrderVersionId = selectParams.VersionId;

            // Rows are built from the transfer order itself, keyed by its id.
            Q("#goods_list").DbBind("wms.stockin.Transfer.getDetailByTransferAdapter", selectParams.TransferId);

            foreach (Element tr1 in Q("#goods_list").Rows())
            {
                changedAuxUnit(tr1);
            }

            refZone(selectParams.ToWarehouseId);

            // Same mode 2 locking as in LoadStockinOrder, driven by the mode the picker returned.
            if (selectParams.Mode == 2)
            {
                if (openAllowNotConsistent)
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), "[field='production_date'],[field='validity_days']");
                }
                else
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), ".btn_sel_batch,[field='production_date'],[field='validity_days'],[field='expire_date']");
                }
            }
            ForEach(e1 => e1.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");

            // Actual weights are written into the rows first, then checkGoodsWeight runs on each
            // row that is not deleted and not a header or filter row.
            InitActualWeight(srcOrderId);
            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            OnUpdateGoodsCount();
        }

        /// <summary>
        /// 按调拨单加载商品实际重量
        /// </summary>
        /// <param name="transferId"></param>
        private void InitActualWeight(int transferId)
        {
            IList weightRows = (IList)DB.Call("wms.stockin.Transfer.fetchStockinOrderDetailActualWeight", transferId);
            // A null result leaves both the grid and the cache unchanged.
            if (weightRows == null)
            {
                return;
            }

            // Copies the untyped list into a typed one so the lookups below can use
            // FirstOrDefault.
            List<IDictionary<string, object>> weightList = new List<IDictionary<string, object>>();
            foreach (IDictionary<string, object> item in weightRows)
            {
                weightList.Add(item);
            }

            foreach (Element tr in Q("#goods_list").Rows())
            {
                // Deleted rows and rows with sn_type 1 get no weight.
                if (tr.AttrExists("deleted"))
                {
                    continue;
                }
                if (tr.GetData("sn_type", 0) == 1)
                {
                    continue;
                }

                int srcOrderDetailId = tr.GetData("src_order_detail_id", 0);
                int positionId = tr.GetData("to_position_id", 0);
                int specId = tr.GetData("spec_id", 0);
                bool defect = tr.GetData("defect", 0).ToBool();

                // Matching first uses src_order_detail_id; when none fits it falls back to
                // position, spec and defect together.
                IDictionary<string, object> match = weightList.FirstOrDefault(map => map["src_order_detail_id"].ToInteger() == srcOrderDetailId);
                if (match == null)
                {
                    // Example: a row with detail id 0 and no server row with id 0 takes the first
                    // server row whose to_position_id, spec_id and defect all equal the row's.
                    match = weightList.FirstOrDefault(map => map["to_position_id"].ToInteger() == positionId
                        && map["spec_id"].ToInteger() == specId
                        && map["defect"].ToBool() == defect);
                }
                if (match == null)
                {
                    continue;
                }

                // The cache key is the matched server row's detail id, which in the fallback case
                // can differ from the grid row's own id.
                int detailId = match["src_order_detail_id"].ToInteger();
                decimal actualWeight = match["actual_weight"].ToDecimal(0m);
                tr.Field("actual_weight").SetValue(actualWeight);
                // Keeps one entry per detail id: an existing entry is removed before adding, so
                // the weight written last wins.
                if (transferActualWeightCache.ContainsKey(detailId))
                {
                    transferActualWeightCache.Remove(detailId);
                }
                transferActualWeightCache.Add(detailId, actualWeight);
            }
        }

        /// <summary>
        /// 选择调拨出库单事件,出库方物流单
        /// </summary>
        [Click("#btn_select_logistics_no")]
        void OnClickSelectStockoutOrder()
        {
            // Same status filter as the transfer picker; RightWareType 1 and RightAllWareType 2
            // choose which warehouse lists the dialog fills.
            TransferLogisticsOrderSelectParams selectParams = new TransferLogisticsOrderSelectParams()
            {
                Status = new int[] { 50, 60, 66, 70 },
                RightWareType = 1,
                RightAllWareType = 2
            };
            int rel = this.DoModal<TransferLogisticsOrderSelectWindow, TransferLogisticsOrderSelectParams>(null, selectParams);
            if (rel != 1)
            {
                return;
            }

            stockinId = 0;
            stockoutId = 0;
            srcOrderId = selectParams.TransferId;
            warehouseId = selectParams.ToWarehouseId;

            Element e = Q("#stockin_order_info");
            e.Field("src_order_no").SetValue(selectParams.TransferNo);
            // Only this picker fills logistics_no, and it shows the stock-out remark rather than
            // the transfer remark.
            e.Field("logistics_no").SetValue(selectParams.LogisticsNo);
            e.Field("remark").SetValue(selectParams.StockoutRemark);
            e.Field("logistics_id").SetValue(selectParams.LogisticsId);
            e.Field("warehouse_id").SetValue(selectParams.ToWarehouseId).SetState(ElementState.STATE_DISABLED);

            e.SetData("src_order_id", selectParams.TransferId);

            srcOrderVersionId = selectParams.VersionId;

            // Goods are bound from the transfer order, as in OnClickSelectOrder, not from the
            // stock-out order.
            Q("#goods_list").DbBind("wms.stockin.Transfer.getDetailByTransferAdapter", selectParams.TransferId);

            foreach (Element tr1 in Q("#goods_list").Rows())
            {
                changedAuxUnit(tr1);
            }

            refZone(selectParams.ToWarehouseId);

            if (selectParams.Mode == 2)
            {
                if (openAllowNotConsistent)
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), "[field='production_date'],[field='validity_days']");
                }
                else
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), ".btn_sel_batch,[field='production_date'],[field='validity_days'],[field='expire_date']");
                }
            }
            ForEach(e1 => e1.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");

            // No weight lookup runs here, so actual_weight keeps whatever the binding put in each
            // row.
            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            OnUpdateGoodsCount();
        }

        /// <summary>
        /// 重置
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            this.Reset();
            Q("#warehouse_list").SetValue(string.Empty);
            Q("[field='stockin_no']").SetValue(string.Empty);
            // The weight cache is emptied along with the form so weights from the previous order
            // are not carried into the next one.
            transferActualWeightCache.Clear();
        }

        /// <summary>
        /// 提交
        /// </summary>
        [Click("#btn_submit")]
        protected void submit()
        {
            // After the base submit returns, the form is reset and the stock-out id is zeroed so
            // the next order starts with no source.
            OnBtnSubmit();
            OnClickReset();
            stockoutId = 0;
        }

        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            // Pack data comes from the base builder; the create call takes its arguments by
            // position, with stockoutId last.
            var packList = buildParamGoodsPackParams();
            return (int)DB.Call("wms.stockin.Transfer.createForPcOrPda", orderParams, goodsList, packList, null, createMode, string.Empty, null, stockoutId);
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            var packList = buildParamGoodsPackParams();
            // Returns true whenever DB.Call returns; the server result is not read.
            DB.Call("wms.stockin.Transfer.update", orderParams, goodsList, deleteList, bSubmit, packList);
            return true;
        }
        protected override void srcReset()
        {
            // Only the source order id is cleared; warehouse and version id keep their values.
            srcOrderId = 0;
        }

        protected override void OnChangeWarehouse()
        {
            // Uses the warehouseId field as it stands when the change is handled.
            refZone(warehouseId);
        }

        #endregion

        [Htmlayout.ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // The stored setting is the inverse of the checkbox value at the moment of the event;
            // the base method then updates the serial and pack display.
            LDB.Cfg["stockin_transfer_show_sn"] = !e.BoolValue;
            base.ShowSnPackChange();
        }

        protected override IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            // Serial numbers are inserted through the transfer procedure, and its result is cast
            // to a dictionary for the base caller.
            return
                (IDictionary<string, object>)DB.Call("wms.stockin.Transfer.insertSNDetail"
                    , stockinDetailId
                    , serialNumber);
        }
    }

    /// <summary>
    /// Carries the status and warehouse filters into the logistics picker and brings the chosen
    /// row's fields back; RightWareType and RightAllWareType default to -1, which matches no case
    /// in the dialog.
    /// </summary>
    class TransferLogisticsOrderSelectParams
    {
        public int[] Status;

        public int StockoutId;//用于出库单关联

        public string StockoutNo;//用于出库单关联

        public int TransferId;

        public string TransferNo;

        public int FromWarehouseId;

        public int ToWarehouseId;

        public int LogisticsId;

        public string TransferLogisticsName;

        public string StockoutLogisticsName;

        public string LogisticsNo;

        public string Remark;

        public string StockoutRemark;

        public int VersionId;

        public int Mode;

        public int RightWareType = -1;

        public int RightAllWareType = -1;
    }

    [Window(View = "stock/stock_transfer/stock_transfer_logistics_order_select.html", Title = "选择调拨出库物流单", Width = 960, Height = 640, Style = Style.WS_VISIBLE |
                                                                                                Style.WS_MAXIMIZEBOX)]
    class TransferLogisticsOrderSelectWindow : BaseWindow<TransferLogisticsOrderSelectParams>
    {
        /// <summary>
        /// Warehouse filter lists are bound only when Status is set; with the caller's 1 and 2 the
        /// to list gets the internal warehouses and the from list all warehouses. The search always
        /// runs once.
        /// </summary>
        protected override void OnLoad()
        {
            if (args.Status != null)
            {
                switch (args.RightWareType)
                {
                    case 0:
                        Q("#from_warehouse_list").DbBindSelect("setting.Warehouse.mineInternal");
                        break;
                    case 1:
                        Q("#to_warehouse_list").DbBindSelect("setting.Warehouse.mineInternal");
                        break;
                    case 2:
                        Q("#from_warehouse_list").DbBindSelect("setting.Warehouse.outerMine");
                        break;
                    case 3:
                        Q("#to_warehouse_list").DbBindSelect("setting.Warehouse.outerMine");
                        break;
                }

                switch (args.RightAllWareType)
                {
                    case 1:
                        Q("#to_warehouse_list").DbBindSelect("setting.Warehouse.list");
                        break;
                    case 2:
                        Q("#from_warehouse_list").DbBindSelect("setting.Warehouse.list");
                        break;
                }
            }
            OnClickSearch();

        }

        /// <summary>
        /// Left empty, so nothing runs on unload.
        /// </summary>
        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Filter values come from the .flat_bar inputs; statuses are sent as a comma-joined
            // string such as "50,60,66,70".
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            if (args.Status != null)
            {
                param["status"] = string.Join(",", args.Status);
            }

            param["right_ware_type"] = args.RightWareType;
            param["right_all_ware_type"] = args.RightAllWareType;
            Q("#order_list").DbPageBind("wms.stocktransfer.Manage.queryTransferStockoutOrder", param);
        }

        /// <summary>
        /// 点击查看明细
        /// </summary>
        [ClickTR("#order_list")]
        void OnClickTr()
        {
            // Clicking a row shows that stock-out order's detail lines, keyed by the row's record
            // id.
            Element tr = this.Q("#order_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            Q("#order_detail_list").DbBind("wms.stocktransfer.Manage.getTransferStockoutOrderDetail", tr.RecId());
        }

        /// <summary>
        /// 选择点击事件
        /// </summary>
        [Click("#btn_ok")]
        [DblClickTR("#order_list")]
        void OnSelectedDClick()
        {
            // Copies the checked row into args and ends with 1, the value the caller checks;
            // without a checked row nothing happens.
            Element tr = Q("#order_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // StockoutId is the row's record id, while the transfer and warehouse ids come from
            // the row's data attributes.
            args.StockoutId = tr.RecId();
            args.TransferId = tr.GetData("transfer_id", 0);
            args.TransferNo = tr.Field("transfer_no").StringValue;
            args.ToWarehouseId = tr.GetData("to_warehouse_id", 0);
            args.FromWarehouseId = tr.GetData("from_warehouse_id", 0);
            args.LogisticsId = tr.GetData("stockout_logistics_id", 0);
            args.TransferLogisticsName = tr.Field("transfer_logistics_name").StringValue;
            args.StockoutLogisticsName = tr.Field("stockout_logistics_name").StringValue;
            args.LogisticsNo = tr.GetData("logistics_no", string.Empty);
            args.VersionId = tr.GetData("version_id", 0);
            args.Remark = tr.Field("remark").StringValue;
            args.StockoutRemark = tr.GetData("stockout_remark", string.Empty);
            args.Mode = tr.GetData("mode", 0);
            EndDialog(1);
        }
    }

    [Window(View = "stock/stock_transfer/stockout_order_transfer_select.html", Title = "选择调拨出库单", Width = 960, Height = 640, Style = Style.WS_VISIBLE |
                              Style.WS_CLIPCHILDREN |
                              Style.WS_MAXIMIZEBOX)]
    class StockoutOrderTransferSelectWindow : BaseWindow<StockOutTransferOrderSelectParams>
    {
        /// <summary>
        /// Empty, so the list stays empty until a transfer number is chosen or typed and a search
        /// is run.
        /// </summary>
        protected override void OnLoad()
        {
        }

        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // Opens the transfer picker nested in this dialog; its number fills #edt_order and a
            // search follows at once.
            StockTransferSelectParams selectParams = new StockTransferSelectParams()
            {
                Status = new int[] { 50, 60, 66, 70 },
                QueryFrom = 2,
                RightWareType = 1,
                RightAllWareType = 2
            };
            int rel = this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, selectParams);
            if (rel != 1)
            {
                return;
            }
            Q("#edt_order").SetValue(selectParams.TransferNo);
            OnClickSearch();
        }
        /// <summary>
        /// 点击查看明细
        /// </summary>
        [ClickTR("#stockout_order_list")]
        void OnClickTr()
        {
            // The detail grid is bound from the checked stock-out row's record id.
            Element tr = this.Q("#stockout_order_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            Q("#order_detail_list").DbBind("wms.stocktransfer.Manage.getStockoutDetail", tr.RecId());
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // A search needs a transfer number in #edt_order; an empty box shows an alert and
            // returns.
            if (this.Q("#edt_order").GetValue().ToString() == string.Empty)
            {
                Alert("请选择调拨单", false, "旺店通ERP旗舰版");
                return;
            }
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            Q("#stockout_order_list").DbPageBind("wms.stockout.Transfer.queryStockout", param);

        }

        [Click("#btn_ok")]
        [DblClickTR("#stockout_order_list")]
        void OnClickOK()
        {
            // Exactly one checked row is accepted: zero or more than one shows an alert and keeps
            // the dialog open.
            List<int> selectTrs = Q("#stockout_order_list").SelectedRowsId(false);//判断此次是否选择了

            int nRows = selectTrs.Count;
            if (nRows == 0)
            {
                Alert("请选择调拨出库单", false, "旺店通ERP旗舰版");
                return;
            }
            if (nRows > 1)
            {
                Alert("只能选择一条调拨出库单", false, "旺店通ERP旗舰版");
                return;
            }
            Element tr = Q("#stockout_order_list > tr:checked");
            // Here the stock-out id is read from the stockout_id data attribute rather than from
            // the record id.
            args.stockoutId = tr.GetData("stockout_id", 0);
            args.TransferId = tr.GetData("transfer_id", 0);
            args.TransferNo = tr.Field("src_order_no").StringValue;
            args.ToWarehouseId = tr.GetData("to_warehouse_id", 0);
            args.FromWarehouseId = tr.GetData("from_warehouse_id", 0);
            args.LogisticsId = tr.GetData("logistics_id", 0);
            args.VersionId = tr.GetData("version_id", 0);
            args.Remark = tr.Field("remark").StringValue;
            args.Mode = tr.GetData("mode", 0);
            EndDialog(1);
        }
    }

    /// <summary>
    /// Filled only by StockoutOrderTransferSelectWindow on OK; the stock-in window reads
    /// stockoutId, the transfer, warehouse, logistics, remark and version fields after DoModal
    /// returns 1.
    /// </summary>
    class StockOutTransferOrderSelectParams
    {
        public int stockoutId;

        public string stockoutNo;

        public int[] Status;

        public int QueryFrom;

        public int TransferId;

        public string TransferNo;

        public int FromWarehouseId;

        public int ToWarehouseId;

        public int LogisticsId;

        public string LogisticsName;

        public string Remark;

        public int VersionId;

        public int Mode;

        public int RightWareType = -1;

        public int RightAllWareType = -1;
    }
}
