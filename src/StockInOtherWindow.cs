/*
 * Runs the editable form for an "other" stock-in order, which can start in one of three ways. With
 * no args it starts blank. When args set TransferToStockinFlag, it is prefilled from a stock
 * transfer. Otherwise an existing order is loaded and the form is locked according to its status.
 * Goods rows come from a chosen source order or from a file import, which merges lines that match
 * an existing row. Rows added this way are marked changed=1. Inherited state such as stockinId,
 * srcOrderId, warehouseId and mask is set here and read by the overrides, which pass saving and
 * serial-number work to server procedures.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_in/other/stock_in_other.html", Title = "其它入库单", Style = Style.WS_POPUP, Width = 1024, Height = 768)]
    internal class StockInOtherWindow : StockInEditableWindow
    {
        /// <summary>
        /// Error list opened by OnImportGoods; kept so that OnUnload can close it with EndDialog(1)
        /// when this window unloads.
        /// </summary>
        ErrorListWindow errorWin;

        public StockInOtherWindow()
        {
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            // srcOrderType is also appended to the config key "stockin_def_zone_position_" in
            // OnClickSelectOrder. With 20, the key read is "stockin_def_zone_position_20".
            srcOrderType = 20;

            // Attaches the serial-number detail adapter to the SN list before anything is loaded
            // into the form.
            Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");


            // The SN list is shown at load only when this stored setting is true.
            // OnShowSnListChange writes the same key.
            if (LDB.Cfg.Get("stockin_other_show_sn", false))
            {
                ShowSnList();
            }

            bool showPic = LDB.Cfg.Get("stockin_other_goodspic_show", false);
            // A nopic attribute on body marks the page as having goods pictures turned off. The
            // checkbox below is then synced to the same setting.
            if (!showPic)
            {
                Q("body").SetAttr("nopic", "true");
            }
            if (null != Q("#show_pic"))
            {
                Q("#show_pic").ChangeState(showPic, ElementState.STATE_CHECKED);
            }
            // Non-null args means the window was opened with parameters. In both of its branches
            // the submit-check button is hidden.
            if (args != null)
            {
                Q("#btn_submit_check").SetStyleAttr("display", "none");
                // Transfer branch: the warehouse, reason, remark and goods all come from the
                // transfer carried in args rather than from a saved stock-in order.
                if (args.TransferToStockinFlag)
                {
                    warehouseId = args.WarehouseId;
                    Q("#warehouse_list").SetValue(warehouseId);
                    // Looks for the reason option whose Value equals the fixed transfer reason
                    // text, and selects it through its value attribute. If no option matches, the
                    // reason is left as it is.
                    List<Element> reasonEles = A("#stockin_reason > popup > optgroup > option");
                    foreach (Element reasonEle in reasonEles)
                    {
                        if (reasonEle.Value != null && reasonEle.Value.Equals("调拨转仓入库"))
                        {
                            Q("#stockin_reason").SetValue(reasonEle.Attr("value"));
                            break;
                        }
                    }
                    // Remark is built as "transferNo,stockinNo", for example "T1,S2".
                    Q("[field='remark']").SetValue(args.TransferNo + "," + args.StockinNo);
                    Element goodsList = Q("#goods_list");
                    goodsList.DbBind("wms.stocktransfer.Manage.getOrderDetailAdapter", args.TransferId);
                    // Every non-header row bound from the transfer is flagged changed=1 in one
                    // pass.
                    goodsList.ForEach(e => e.SetAttr("changed", "1"), ":root > tr:not(.header)");
                    // The zone is refreshed for the chosen warehouse before each row's auxiliary
                    // unit is recalculated.
                    refZone(warehouseId);
                    foreach (Element element in goodsList.Rows())
                    {
                        changedAuxUnit(element);
                    }
                    OnUpdateGoodsCount();
                    this.Maximize();
                }
                else
                {
                    // Edit/view branch: loads the saved order by id. For read-only opens it also
                    // locks the body, clears the tab bar view and disables the order menu.
                    LoadStockinOrder(args.StockinOrderId);
                    if (args.IsReadonly)
                    {
                        Q("body").SetState(ElementState.STATE_READONLY);
                        Q(".tabbar").SetAttr("view", string.Empty);
                        Q("#stockin_order_menu").SetState(ElementState.STATE_DISABLED);
                    }
                    Q("#btn_reset").SetStyleAttr("display", "none");
                    // Weight is recalculated once the rows are bound. InitActualWeight then
                    // receives the loaded stockinId and the read-only flag.
                    CalcWeight(null);
                    InitActualWeight(stockinId, args.IsReadonly);

                    this.Maximize();
                }
            }
            else
            {
                // A new blank order gets the other-stockin detail adapter attached to the goods
                // list, instead of the rows being bound from the database.
                Q("#goods_list").Xcall("attach", "wms.stockin.Other.getOrderDetailAdapter");
            }
        }

        /// <summary>
        /// Loads an order into the form and copies its source id, version, status, warehouse and
        /// mask into inherited fields used by later calls. It then binds the detail rows and
        /// adjusts the editable state. The order is fetched once, and its goods_count is shown
        /// before the rows are bound.
        /// </summary>
        protected override void LoadStockinOrder(int orderId)
        {
            stockinId = orderId;
            Row order = DB.Row("wms.stockin.Other.get", stockinId);
            Element info = Q("#stockin_order_info");
            info.Bind(order);
            srcOrderId = order["src_order_id"].ToInteger();
            versionId = order["version_id"].ToInteger();
            orderStatus = order["status"].ToInteger();
            warehouseId = order["warehouse_id"].ToInteger();
            mask = order["mask"].ToInteger();

            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(order["goods_count"].ToDecimal()));
            Q(".edit_not_show").SetStyleAttr("display", "block");
            // On a saved order, the source-order picker, warehouse and reason can no longer be
            // changed.
            ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#stockin_in,#btn_select_order,#warehouse_list,#stockin_reason");
            Q("#goods_list").DbBind("wms.stockin.Other.getOrderDetailAdapter", stockinId);
            // Only status 20 gets its zone, auxiliary units and per-row weight checks refreshed.
            // Deleted, header and filter rows are skipped in the weight check.
            if (orderStatus == 20)
            {
                refZone(warehouseId);
                foreach (Element element in Q("#goods_list").Rows())
                {
                    changedAuxUnit(element);
                }
                ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            }
            // Statuses 10 or 30 and above lock the form: the info block, command bar, barcode
            // input, row widgets, position cells and serial-number controls are disabled or made
            // read-only.
            if (orderStatus >= 30 || orderStatus == 10)
            {
                stockinOrderInfo.SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr [field=position_id]");
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#stockin_order_info,#edt_barcode,#btn_sn_delete,#serial_number");
            }
            // Source-order detail is fetched only when otherInSpecInfo has not been set yet.
            if (otherInSpecInfo == null)
            {
                getDetailByOtherOutAdapter();
            }
            OnUpdateGoodsCount();
        }

        [Htmlayout.Click("#show_pic")]
        protected void OnClickTarget(Element e)
        {
            OnPicShow("stockin_other_goodspic_show", e.BoolValue);
        }

        [Htmlayout.Click("#btn_select_order")]
        void OnClickSelectOrder()
        {



            // The selection dialog is limited to statuses 20 and 60, with Mask set to true.
            StockOtherInSelectParams args = new StockOtherInSelectParams
            {
                Status = new int[] { 20, 60 },
                Mask = true
            };

            // Anything other than IDOK, such as a cancel, leaves the form and all fields
            // unchanged.
            if (this.DoModal<StockOtherInSelectWindow, StockOtherInSelectParams>(null, args) != IDOK)
            {
                return;
            }
            Element info = Q("#stockin_order_info");
            info.Field("src_order_no").SetValue(args.StockOtherInInfo.OtherInOrderNo);
            info.Field("warehouse_id").SetValue(args.StockOtherInInfo.WarehouseId);
            info.Field("logistics_id").SetValue(args.StockOtherInInfo.LogisticsId);
            info.Field("logistics_no").SetValue(args.StockOtherInInfo.LogisticsNo);
            info.Field("remark").SetValue(args.StockOtherInInfo.Remark);
            // The reason is copied from the source order and then disabled, so it cannot differ
            // from the source.
            info.Field("reason_id").SetValue(args.StockOtherInInfo.ReasonId).SetState(ElementState.STATE_DISABLED);
            srcOrderId = args.StockOtherInInfo.OtherInOrderId;
            // The source order's version is kept in srcOrderVersionId, separate from versionId,
            // which belongs to this stock-in order.
            srcOrderVersionId = args.StockOtherInInfo.VersionId;
            info.SetData("src_order_id", args.StockOtherInInfo.OtherInOrderId);
            warehouseId = args.StockOtherInInfo.WarehouseId;
            mask = 0;//清除冲销标记


            Element goodsList = Q("#goods_list");
            // Replaces the goods list with the source order's detail rows. Weight checks then run
            // before the per-row unit pass.
            goodsList.DbBind("wms.stockin.Other.getDetailByOtherOutAdapter", args.StockOtherInInfo.OtherInOrderId);
            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            foreach (Element element in goodsList.Rows())
            {
                changedAuxUnit(element);
                // Rows with nothing expected are marked deleted and unchecked instead of removed.
                // For example, an expect_num of 0 or -1 is marked deleted, while 0.5 stays.
                if (element.Field("expect_num").Value.ToDecimal() <= 0)
                {
                    element.SetAttr("deleted", string.Empty, false)
                       .SetState(0, ElementState.STATE_CHECKED);
                }
            }
            // All rows, including those just marked deleted, are flagged changed=1.
            goodsList.ForEach(e => e.SetAttr("changed", "1"), ":root > tr:not(.header)");

            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED);
            refZone(warehouseId);
            // A default zone position is applied only when defZonePosition is on and the config
            // value for this source type is above 0.
            int defZone = LDB.Cfg.Get("stockin_def_zone_position_" + srcOrderType, 0);
            if (defZonePosition && defZone > 0)
            {
                UseDefeultPosition(defZone);
            }
            OnUpdateGoodsCount();
        }

        [Htmlayout.ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // Stores the inverse of the button's BoolValue under the key that OnLoad reads.
            LDB.Cfg["stockin_other_show_sn"] = !e.BoolValue;
        }

        [Htmlayout.Click("[import_code='stockin_goods'] button")]
        void OnImportGoods(Element btn)
        {
            // Import needs a warehouse chosen in the list; 0 means none is selected.
            int wId = Q("#warehouse_list").IntegerValue;
            if (wId == 0)
            {
                Alert("请选择入库仓库", false, "云仓管理系统");
                return;
            }
            // Import is refused once the form refers to a source order or a saved stock-in order.
            if (srcOrderId > 0 || stockinId > 0)
            {
                Alert("已引用单据，不允许导入货品", false, "云仓管理系统");
                return;
            }
            // A null result from the import query ends the handler with no changes.
            RowSet importRows = Q("[import_code=stockin_goods]").importQuery("wms.stockin.Other.importStockinGoods", warehouseId);

            if (importRows == null)
            {
                return;
            }

            List<Row> error_rows = new List<Row>();
            foreach (Row row in importRows)
            {
                // A row counts as failed when its error_message is not empty. Failed rows are
                // shown in a list with spec_no and the reason.
                if (!row["error_message"].ToString().Equals(string.Empty))
                {
                    error_rows.Add(row);
                }
            }
            if (error_rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList
                        {
                            {"spec_no","商家编码"},
                            {"error_message","失败原因"}
                        },
                    Rows = error_rows
                });

                // If the user declines, nothing is imported. The error list window stays open
                // until OnUnload closes it.
                if (!this.Confirm("导入数据存在错误，是否继续导入正确的部分？", "云仓管理系统"))
                {
                    return;
                }
            }

            Element goodsList = Q("#goods_list");
            Element importItem = Q("#goods_list_temp > tr");
            foreach (Row row in importRows)
            {
                if (!row["error_message"].ToString().Equals(string.Empty))
                {
                    continue;
                }
                int specId = row["spec_id"].ToInteger();
                // Candidate lines are non-deleted rows with the same data-spec_id.
                List<Element> findSameSpeces = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", specId));
                Element sameSpec = null;
                if (findSameSpeces.Count != 0)
                {
                    foreach (Element spec in findSameSpeces)
                    {
                        // When allowSameGoods is off, the first row with the same spec is merged
                        // into, whatever its defect, position, batch or expiry.
                        if (!allowSameGoods)
                        {
                            sameSpec = spec;
                            break;
                        }
                        // Otherwise a row merges only if defect, position id and batch id all
                        // match. The expiry must also match, unless the import row has none.
                        if (spec.Field("defect").BoolValue != row["defect"].ToBool())
                        {
                            continue;
                        }
                        if (spec.GetData("position_id", 0) != row["position_id"].ToInteger())
                        {
                            continue;
                        }
                        if (spec.GetData("batch_id", 0) != row["batch_id"].ToInteger())
                        {
                            continue;
                        }
                        if (row["expire_date"] == null)
                        {
                            sameSpec = spec;
                            break;
                        }
                        // Only the first 10 characters of the imported expire_date are compared
                        // with the field's string value.
                        string rowDate = row["expire_date"].ToString().Substring(0, 10);
                        string specDate = spec.Field("expire_date").StringValue;
                        if (rowDate.Equals(specDate))
                        {
                            sameSpec = spec;
                            break;
                        }
                    }
                }
                if (sameSpec != null)
                {
                    Element num_field = sameSpec.Field("num");
                    // Merging adds the quantities and recomputes the second-unit quantity. For
                    // example, 10 existing + 5 imported with unit_ratio 5 gives num 15 and num2 3.
                    decimal num = num_field.DecimalValue + row["num"].ToDecimal();
                    decimal ratio = sameSpec.Field("unit_ratio").DecimalValue; //换算比，小单位：最小单位
                    num_field.SetValue(ModelUtils.ToGoodsNum(num));
                    sameSpec.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / ratio));
                    continue;
                }
                // An unmatched row is cloned from the template row, bound through the spec info
                // adapter, and marked as a new, changed, non-suite line with rec_id 0.
                Element tr = importItem.Clone();
                tr.AppendTo(goodsList)
                    .Bind(row, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter")
                    .SetAttr("rec_id", 0)
                    .SetAttr("data-is_suite", 0)
                    .SetAttr("changed", "1")
                    .SetAttr("new", "1");
            }
            // Weight checks and the goods count run once, after all import rows have been
            // processed.
            ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            OnUpdateGoodsCount();
        }
        /// <summary>
        /// 提交订单
        /// </summary>
        [Htmlayout.Click("#btn_submit")]
        protected void submit()
        {
            OnBtnSubmit();
        }

        protected override void srcReset()
        {
            // Restores the warehouse list to warehouseId, enables it and the reason, resets the
            // reason to 0, and hides the edit-only section shown by LoadStockinOrder.
            Q("#warehouse_list").SetValue(warehouseId);
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
            Q("#stockin_reason").SetValue(0).SetState(0, ElementState.STATE_DISABLED);
            Q(".edit_not_show").SetStyleAttr("display", "none");
        }

        protected override int OrderCreate(Dictionary<string, Object> orderParams, List<Dictionary<string, Object>> goodsList, int createMode)
        {
            // The goods-pack list is built here and passed with the order and goods. Null and an
            // empty string fill the remaining arguments, and the returned value is cast to int.
            List<Dictionary<string, Object>> goodsPackGoodsList = buildParamGoodsPackParams();
            return (int)DB.Call("wms.stockin.Other.createForPcOrPda", orderParams, goodsList, goodsPackGoodsList, null, createMode, "");
        }

        protected override bool OrderUpdate(Dictionary<string, Object> orderParams, List<Dictionary<string, Object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            // Returns true whenever the call completes; an exception from DB.Call is not caught
            // here.
            DB.Call("wms.stockin.Other.update", orderParams, goodsList, deleteList, bSubmit);
            return true;
        }

        /// <summary>
        /// Changing warehouse refreshes the zones and clears every row's position id and number.
        /// Each row is flagged changed=1 so that a position must be chosen again.
        /// </summary>
        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
            foreach (Element tr in Q("#goods_list").Rows())
            {
                tr.SetData("position_id", 0);
                tr.Field("position_no").SetValue(string.Empty);
                tr.SetAttr("changed", "1");
            }
        }

        protected override IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            return (IDictionary<string, object>)DB.Call("wms.stockin.Other.insertSNDetail", stockinDetailId, serialNumber);
        }

        /// <summary>
        /// Closes the import error list if one was opened, so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
    }
}
