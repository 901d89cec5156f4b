/*
 * Edits a stock-in order whose source is a sales repair order, on top of the shared editable
 * stock-in window. OnLoad reads configuration flags and then fills the form in one of two ways: it
 * loads an existing stock-in order by id, or it seeds a new one from a repair order. The user can
 * also pick a repair order later through a modal. srcOrderId, stockinId, warehouseId and
 * stockinOrderInfo are shared by all these paths. fillOrderParams later reads them when
 * OrderCreate or OrderUpdate saves through wms.stockin.Repair.save, and that save can be followed
 * by an automatic check.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System;
    using System.Collections.Generic;
    using CommonUtil;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(View = "stock/stock_in/repair/stock_in_repair.html", Title = "保修入库单", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class StockInRepairWindow : StockInEditableWindow
    {
        protected override void OnLoad()
        {
            // The base load runs first, so every field assigned below overrides or adds to what it
            // set up.
            base.OnLoad();
            srcOrderType = OrderTypeConst.SALES_REPAIR;
            // Must be assigned before LoadStockinOrder, fillOrderParams or srcReset touch
            // stockinOrderInfo.
            stockinOrderInfo = Q("#stockin_order_info");
            // The picture setting defaults to false, so goods pictures stay hidden until the
            // show_pic button stores true under this key.
            bool chk = LDB.Cfg.Get("stockin_repair_goodspic_show", false);
            if (!chk)
            {
                Q("body").SetAttr("nopic", "true");
            }
            dateType = DB.Cfg.Get("stockin_date_type", 0);
            serialLimit = DB.Cfg.Get("stock_enter_serial_limit", false);
            serialLimitBegin = DB.Cfg.Get("stock_enter_serial_limit_begin", 0);
            serialLimitEnd = DB.Cfg.Get("stock_enter_serial_limit_end", 0);
            stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", false);

            Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");
            // The serial-number list opens only when the stockin_repair_show_sn setting is true;
            // OnShowSnListChange writes that setting.
            if (LDB.Cfg.Get("stockin_repair_show_sn", false))
            {
                ShowSnList();
            }

            Q("body").SetAttr("show_sn", string.Empty);
            Q("body").RemoveAttr("show_provider");
            if (args != null)
            {
                // An existing stock-in id takes precedence over TransferId; when both are 0 the
                // form keeps its base defaults.
                if (args.StockinOrderId != 0)
                {
                    LoadStockinOrder(args.StockinOrderId);
                }
                //返修单生成
                else if (args.TransferId != 0)
                {
                    LoadRepairAndGoods(args.TransferId);
                }
                // Read-only mode applies after either load path, locking the whole body.
                if (args.IsReadonly)
                {
                    Q("body").SetState(ElementState.STATE_READONLY, default(ElementState));
                }
                // Runs after loading, so the current session user replaces any repairer value the
                // load placed in #repairer_id.
                Q("#repairer_id").SetValue(Session.UID());
                // Flags every non-header goods row with changed=1, the same marking
                // OnClickSelectOrder applies after binding repair goods.
                ForEach(o =>
                {
                    o.SetAttr("changed", "1");
                }, "#goods_list>tr:not(.header)");
            }
            audio = ControlUtils.LoadStdWave(this, "sf", false);
        }

        [Click("#show_pic")]
        void OnClickTarget(Element e)
        {
            this.OnPicShow("stockin_repair_goodspic_show", e.BoolValue);
        }

        /// <summary>
        /// Loads the stock-in header first and then the linked repair order, because the repair
        /// lookup needs src_order_id from the first row.
        /// </summary>
        protected override void LoadStockinOrder(int id)
        {
            stockinId = id;
            Row row = DB.Row("wms.stockin.RepairQ.get", stockinId);
            stockinOrderInfo.Bind(row);
            // Both casts expect the row to hold int values for status and src_order_id.
            orderStatus = (int)row["status"];
            srcOrderId = (int)row["src_order_id"];
            object count = row["goods_count"];
            Q("#goods_count").SetValue(count);

            Row repairRow = DB.Row("aftersales.repair.TradeRepairQ.get", srcOrderId);
            stockinOrderInfo.Field("repairer_id").SetValue(repairRow["repairer_id"]);
            stockinOrderInfo.Field("src_order_no").SetValue(repairRow["repair_no"]);
            // The warehouse of a saved order can't be changed here.
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED);
            Q("#goods_list").DbBind("wms.stockin.RepairQ.listDetail", stockinId);
            //已提交和已取消状态不可编辑
            if (orderStatus >= StockinOrderStatus.STATUS_WAIT_CHECK || orderStatus == StockinOrderStatus.STATUS_CANCEL)
            {
                Q("#stockin_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr [field=position_id]");
                Q("#btn_sn_delete").SetState(ElementState.STATE_DISABLED);
                Q("#serial_number").SetState(ElementState.STATE_DISABLED);
            }
            // Recounts goods after the detail list has been bound and any locking applied.
            OnUpdateGoodsCount();
        }

        /// <summary>
        /// Seeds a new stock-in from a repair order; it sets srcOrderId and the header fields but
        /// leaves stockinId untouched.
        /// </summary>
        void LoadRepairAndGoods(int repairId)
        {
            srcOrderId = repairId;
            Row row = DB.Row("aftersales.repair.TradeRepairQ.get", repairId);
            Q("#tmp_src_order_id").SetValue(repairId);
            Q("[field=src_order_no]").SetValue(row["repair_no"]);
            Q("#repairer_id").SetValue(row["repairer_id"]);
            Q("#warehouse_list").SetValue(row["rcv_warehouse_id"]);
            Q("#logistics_list").SetValue(row["from_logistics_id"]);
            Q("[field=logistics_no]").SetValue(row["from_logistics_no"]);

            Q("#goods_list").DbBind("wms.stockin.RepairQ.getRepairGoods", repairId);
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // Stores the negation of the checkbox's BoolValue under the same key OnLoad reads to
            // decide on ShowSnList.
            LDB.Cfg["stockin_repair_show_sn"] = !e.BoolValue;
        }

        /// <summary>
        /// The orderParams argument is not used; the header comes from fillOrderParams instead.
        /// Example: with createMode equal to CREATE_BY_SUBMIT, submit is true, and if
        /// sales_repair_stockin_auto_check is on, checkOne runs on the new id. A non-empty error
        /// string is only alerted, and the id is still returned.
        /// </summary>
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            Dictionary<string, object> req = fillOrderParams();
            req.Add("submit", createMode == OrderOperator.CREATE_BY_SUBMIT);
            req.Add("stockin_goods_list", goodsList);
            int id = (int)DB.Call("wms.stockin.Repair.save", req);
            if (DB.Cfg.Get("sales_repair_stockin_auto_check", false) && CommonUtil.ExtensionMethods.ToBool(req["submit"]))
            {
                string err = (string)DB.Call("wms.stockin.Repair.checkOne", id, false);
                if (!err.Equals(string.Empty))
                {
                    this.Alert(err);
                }
            }

            return id;
        }

        /// <summary>
        /// repair_id and stockin_id come from the shared fields, so stockin_id is 0 right after
        /// OnClickSelectOrder; the other values are read live from the header form.
        /// </summary>
        Dictionary<string, object> fillOrderParams()
        {
             return new Dictionary<string, object>()
		    {
			    {"repair_id", this.srcOrderId},
			    {"repairer_id", stockinOrderInfo.Field("repairer_id").IntegerValue},
                {"stockin_id", this.stockinId},
                {"warehouse_id", stockinOrderInfo.Field("warehouse_id").IntegerValue},
                {"logistics_id",stockinOrderInfo.Field("logistics_id").IntegerValue},
                {"logistics_no", stockinOrderInfo.Field("logistics_no").StringValue},
                {"flag_id", stockinOrderInfo.Field("flag_id").IntegerValue},
                {"remark",stockinOrderInfo.Field("remark").StringValue}
		    };
        }

        /// <summary>
        /// Deleted detail ids are appended to the caller's goodsList as delete entries. For
        /// example, deleteList [5, 7] adds {rec_id 5, delete 1} and {rec_id 7, delete 1}, so one
        /// save call carries both edits and deletions. The method returns true once the save and
        /// optional check return.
        /// </summary>
        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            Dictionary<string, object> req = fillOrderParams();
            req.Add("submit", bSubmit);
            
            if (deleteList != null && deleteList.Count > 0)
            {
                foreach (var i in deleteList)
                {
                    goodsList.Add(new Dictionary<string, object>() { { "rec_id", i }, { "delete", 1 } });
                }
            }
            req.Add("stockin_goods_list", goodsList);
            int id = (int)DB.Call("wms.stockin.Repair.save", req);
            if (DB.Cfg.Get("sales_repair_stockin_auto_check", false) && CommonUtil.ExtensionMethods.ToBool(req["submit"]))
            {
                string err = (string)DB.Call("wms.stockin.Repair.checkOne", id, false);
                if (!err.Equals(string.Empty))
                {
                    this.Alert(err);
                }
            }
            return true;
        }

        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            RepairSelectParams param = new RepairSelectParams
            {
                repairStatus = new int[] { 30, 35 }
            };
            // Cancelling the picker leaves the current form and state unchanged.
            if (DoModal<RepairSelectWindow, RepairSelectParams>(null, param) != IDOK)
            {
                return;
            }
            // Resets stockinId so the next save sends stockin_id 0 for the newly chosen repair
            // order.
            stockinId = 0;
            srcOrderId = param.repairId;
            warehouseId = param.rcvWarehouseId;

            // Takes the repair order's receiving warehouse and locks the field; srcReset removes
            // that lock.
            stockinOrderInfo.Field("warehouse_id").SetValue(warehouseId).SetState(ElementState.STATE_DISABLED);
            stockinOrderInfo.Field("logistics_id").SetValue(param.fromLogisticsId);
            stockinOrderInfo.Field("logistics_no").SetValue(param.fromLogisticsNo);
            Q("[field=src_order_no]").SetValue(param.repairNo);
            Q("#tmp_src_order_id").SetValue(srcOrderId);

            Q("#goods_list").DbBind("wms.stockin.RepairQ.getRepairGoods", srcOrderId);
            ForEach(o =>
            {
                o.SetAttr("changed", "1");
            }, "#goods_list>tr:not(.header)");
        }

        /// <summary>
        /// Clears each row's position id and position number before reloading zones for the new
        /// warehouseId.
        /// </summary>
        protected override void OnChangeWarehouse()
        {
            foreach (Element e in Q("#goods_list").Rows())
            {
                e.SetData("position_id", 0, true);
                e.Field("position_no").SetValue(string.Empty);
            }
            refZone(warehouseId);
        }

        protected override void srcReset()
        {
           // Removes STATE_DISABLED from the warehouse field, undoing the lock set when a repair
           // order is chosen.
           stockinOrderInfo.Field("warehouse_id").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
        }

        protected override System.Collections.Generic.IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            return (IDictionary<string, object>)DB.Call("wms.stockin.Repair.insertSNDetail", stockinDetailId, serialNumber);
        }
    }
}
