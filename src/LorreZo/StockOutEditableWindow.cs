using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo
{
    /// <summary>
    /// Subclasses supply the database side through OrderCreate, OrderUpdate, srcReset,
    /// OnChangeWarehouse and LoadStockoutOrder. This class handles the row editing, validation and
    /// save flow that calls them.
    /// </summary>
    abstract class StockOutEditableWindow : BaseWindow<StockoutOrderParams>
    {
        /// <summary>
        /// Id of the source business order. Zero means there is none: OrderSave then sends mask 1,
        /// and OrderCheck accepts it only when srcOrderType is 21.
        /// </summary>
        protected int srcOrderId;
        protected int srcVersionId;
        /// <summary>
        /// Source order type, compared with literal values in several places. 9 skips the
        /// available-stock checks, 21 and 5 relax the source-line check when no source order is
        /// set, and 2 changes serial handling. It is also the suffix of the remembered warehouse
        /// setting.
        /// </summary>
        protected int srcOrderType;
        /// <summary>
        /// Id of the order being edited. Zero means it has not been created, so OrderSave calls
        /// OrderCreate and CreateProcess stores the returned id; any other value makes OrderSave
        /// call OrderUpdate.
        /// </summary>
        protected int stockoutId;
        /// <summary>
        /// UID of the last cell the user edited or filled from a picker. OnApply looks it up to
        /// know which field and value to copy to other rows.
        /// </summary>
        protected uint lastChangeUid;
        /// <summary>
        /// Status of the loaded order. OnClickDelete refuses to remove rows from a saved order
        /// whose status is 50 or more.
        /// </summary>
        protected int orderStatus;
        /// <summary>
        /// Loaded in OnLoad and closed in OnUnload. "f" is played on failures and "s" on successful
        /// scans, and only when stockinoutScanBarcodeVoice is on.
        /// </summary>
        protected CommonUtil.WaveOut audio;
        protected Boolean stockinoutScanBarcodeVoice;
        /// <summary>
        /// When false, a spec and defect may occupy only one row: added specs merge into the
        /// existing row and OnMenuCopyGoods refuses. When true, scanning has to choose among
        /// duplicate rows.
        /// </summary>
        protected Boolean allowSameGoods;
        /// <summary>
        /// Together with stockActualWeightManageRules and a row's wms_process_mask, this decides
        /// whether actual_weight stays editable on newly added rows.
        /// </summary>
        protected Boolean showStockActualWeightManageRules;
        protected int stockActualWeightManageRules;
        protected Boolean purchaseOrderStrongControll;
        /// <summary>
        /// Each item is read as an IDictionary with an int spec_id. AddSpec and ScanBarcode count
        /// the matching items to decide whether a spec belongs to the source order, and they alert
        /// when the list is null while mask is 0.
        /// </summary>
        protected IList srcOrderInfo;//源单据明细
        protected int warehouseId;
        protected int zoneId;
        /// <summary>
        /// When zero, specs added by AddSpec or ScanBarcode must appear in srcOrderInfo; any other
        /// value skips that check. Reset sets it back to zero.
        /// </summary>
        protected int mask;
        ErrorListWindow errorWin;
        /// <summary>
        /// When true, CheckStockoutNum still marks over-expected rows with is_more but does not
        /// alert.
        /// </summary>
        private Boolean isCheckNum;
        /// <summary>
        /// When true, picking a position also fetches position_available_num, and OrderCheck
        /// compares that value with the summed quantity.
        /// </summary>
        protected Boolean ema;
        /// <summary>
        /// Spec id and defect flag of the item being scanned. ScanBarcode sets both right before
        /// calling CheckStockoutNum, which matches them against noShowList and records them there
        /// when the user chooses to continue.
        /// </summary>
        public int specId;
        public int defect;

        /// <summary>
        /// Caches, per spec_id, the unit weight and unit volume read from the first row of that
        /// spec seen by a quantity edit. Later rows of the same spec reuse the cached values
        /// instead of their own data. Both maps are filled together and kept for the window's
        /// lifetime.
        /// </summary>
        private Dictionary<int, decimal> weightMap = new Dictionary<int, decimal>();
        private Dictionary<int, decimal> volumeMap = new Dictionary<int, decimal>();
        /// <summary>
        /// Spec and defect pairs for which the user already pressed continue in the over-available
        /// prompt. CheckStockoutNum returns early for them. OnClickDelete removes the entries of
        /// deleted rows, and Reset clears the list.
        /// </summary>
        private List<Dictionary<string, object>> noShowList = new List<Dictionary<string, object>>();

        //创建单据
        protected abstract int OrderCreate(Dictionary<string, object> orderParams,
                                            List<Dictionary<string, object>> goodsList,
                                            int createMode);

       

        //修改单据
        protected abstract Boolean OrderUpdate(Dictionary<string, object> orderParams,
                                                List<Dictionary<string, object>> goodsList,
                                                List<int> deleteList,
                                                Boolean bSubmit);

        //重置源单据
        protected abstract void srcReset();

        /// <summary>
        /// Called by OnSelecWarehouse after warehouseId has been updated and the old rows have been
        /// marked or destroyed.
        /// </summary>
        protected abstract void OnChangeWarehouse();

        /// <summary>
        /// Reloads the given order into the window. It is called after a plain save and after
        /// imports, so rows pick up their database rec_ids.
        /// </summary>
        protected abstract void LoadStockoutOrder(int stockoutId);

        // after the Window is loaded 
        protected override void OnLoad()
        {
            // Reads every setting once per window. The flags are consulted on every later edit and
            // scan, so a change to a setting shows only in windows opened afterwards.
            audio = ControlUtils.LoadStdWave(this, "sfn", true);
            stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", false);
            allowSameGoods = DB.Cfg.Get("stockout_same_goods", false);
            showStockActualWeightManageRules = DB.Cfg.Get("show_stock_actual_weight_manage_rules", false);
            stockActualWeightManageRules = DB.Cfg.Get("stock_actual_weight_manage_rules", 0);
            purchaseOrderStrongControll = DB.Cfg.Get("purchase_order_new_strong_controll", false);
            isCheckNum = DB.Cfg.Get("goods_product_stockout_order_production_num", false);
            // The setting is compared as text: ema turns on when the decimal form of srcOrderType
            // occurs anywhere in it. The test uses whatever srcOrderType holds when OnLoad runs.
            string moveOrderStrongReserveOpen = DB.Cfg.Get("move_order_strong_reserve_open", string.Empty).ToString();
            if (moveOrderStrongReserveOpen.Contains(srcOrderType.ToString()))
            {
                ema = true;
            }
        }

        /// <summary>
        /// Ends the error dialog with result 1 and drops the reference, so a second call does
        /// nothing.
        /// </summary>
        void CloseErrorList()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        // when the Window is going to be closed
        protected override void OnUnload()
        {
            // Closes the error list before releasing the audio player; the audio object is skipped
            // when it was never loaded.
            CloseErrorList();

            if (audio != null)
            {
                audio.Close();
            }
        }

        [Click("#btn_add_reason_type")]
        void OnClickAddReasonType()
        {
            // After the reason types dialog closes, the reason dropdown reloads from the database
            // so newly added types can be chosen.
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.INCOMING_CALL);
            Q("#stockout_reason").DbRefresh();
        }

        //auxunit绑定数据
        [GotFocus("#goods_list [field='unit_id']"), UpdatePopupUI("#goods_list [field='unit_id']")]
        protected void OnLoadAuxUnit(Element e)
        {
            //辅助单位里要能查看到对应的货品主单位
            int baseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            // A missing base_unit_id gives 0, which is passed on as is.
            e.FillDelay(baseUnitId);
        }

        //采购退货假单的货品属性
        [GotFocus("#goods_list .purchase_return_goods_prop")]
        void OnLoadPurchaseGoodsProp(Element e)
        {
            //货品属性
            int src = e.AttrInt("src");
            // The src attribute of the cell selects which value set is loaded for the
            // purchase-return goods property popup.
            e.FillDelay(CustomAttrType.PURCHASE_RETURN_GOODS_PROP, src);
        }

        //设置listview的选中项
        protected void listViewItemSetChecked(Element tr)
        {
            // Makes tr the only checked row of its table. A null row, or a row with no parent
            // table, is ignored. Unlike SelectTableRow it does not scroll.
            if (tr != null)
            {
                Element table = tr.SelectParent("table");
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED);
                }
            }
        }

        /// <summary>
        /// Every editable row field that loses focus, position and batch cells that are clicked,
        /// and remark edits all record their UID, so OnApply copies whichever of these the user
        /// touched last.
        /// </summary>
        [LostFocus("#goods_list > tr [field]"), Click("#goods_list [field='position_no'],#goods_list [field='batch_no']"), EditValueChanged("#goods_list>tr edit[field='remark']")]
        protected void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            // Derives num from the auxiliary quantity. For example, num2 3 with unit_ratio 12
            // gives num 36, which then drives weight, volume and the average weight. An invalid
            // num2 cell stops everything, including the goods total.
            Element tr = e.SelectParent("tr");
            if (tr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            // A ratio of 0 means no conversion, so num2 is taken as the base quantity.
            if (unitRatio == 0)
            {
                unitRatio = 1;
            }
            decimal auxNum = tr.Field("num2").DecimalValue;
            decimal num = auxNum * unitRatio;
            // Fields are rewritten and the over-expected check is run only when the formatted
            // result differs from the current num text. Re-entering the same value changes nothing
            // but the total.
            if (!ModelUtils.ToGoodsNum(num).Equals(tr.Field("num").StringValue))
            {
                tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
                CheckStockoutNum(tr, true, false);

                //计算预计出库总重量
                if (tr.Exists("td[field='weight']"))
                {
                    // The first row of a spec fills both caches. For example, unit weight 0.25 and
                    // num 36 give weight 9.0000.
                    int specId = tr.GetData("spec_id", 0);
                    if (!weightMap.ContainsKey(specId))
                    {
                        decimal weight = tr.GetData("weight_unit", 0.0M);
                        decimal volume = tr.GetData("volume_unit", 0.0M);
                        weightMap.Add(specId, weight);
                        volumeMap.Add(specId, volume);
                    }
                    decimal weightUnit = weightMap[tr.GetData("spec_id", 0)];
                    decimal volumeUnit = volumeMap[tr.GetData("spec_id", 0)];

                    tr.Field("weight").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * weightUnit), 4));
                    tr.Field("volume").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * volumeUnit), 4));
                }
                if (tr.Exists("td[field='estimated_total_weight']"))
                {
                    decimal estimatedGoodsWeight = tr.Field("estimated_goods_weight").DecimalValue;
                    tr.Field("estimated_total_weight").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * estimatedGoodsWeight), 4));
                }
                //计算实际平均重量 实际平均重量=出库实际总重量/数量
                if (tr.Exists("td[field='actual_average_weight']"))
                {
                    decimal actualWeight = tr.Field("actual_weight").DecimalValue;
                    // Division by a num of 0 throws, and the average weight is then shown as zero
                    // instead. For example, actual weight 12.5 with num 4 gives 3.1250.
                    try
                    {
                        tr.Field("actual_average_weight").SetValue(decimal.Round(actualWeight / (tr.Field("num").Value).ToDecimal(0), 4));
                    }
                    catch (DivideByZeroException e1)
                    {
                        tr.Field("actual_average_weight").SetValue(ModelUtils.ZeroNum);
                    }
                }
            }
            // Runs even when num did not change, so every row is recoloured against its current
            // available stock.
            OnUpdateGoodsCount();
        }

        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            EditNumChange(e);
            OnUpdateGoodsCount();
        }

        /// <summary>
        /// Shared by the num edit handler, OnCopyNum and the apply commands. It recomputes weight,
        /// volume, num2 and the weight totals from the row's num, and it leaves the goods total to
        /// the caller.
        /// </summary>
        protected void EditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            decimal num = tr.Field("num").DecimalValue;
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
            {
                unitRatio = 1;
            }
            //由数量得到重量
            if (tr.Exists("td[field='weight']"))
            {
                int specId = tr.GetData("spec_id", 0);
                if (!weightMap.ContainsKey(specId))
                {
                    decimal weight = tr.GetData("weight_unit", 0.0M);
                    decimal volume = tr.GetData("volume_unit", 0.0M);
                    weightMap.Add(specId, weight);
                    volumeMap.Add(specId, volume);
                }
                decimal weightUnit = weightMap[tr.GetData("spec_id", 0)];
                decimal volumeUnit = volumeMap[tr.GetData("spec_id", 0)];

                tr.Field("weight").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * weightUnit), 4));
                tr.Field("volume").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * volumeUnit), 4));
            }

            // When the body has no no_use_unit attribute, num2 is rewritten as num / ratio. For
            // example, num 36 and ratio 12 give "3". With no_use_unit present, num2 keeps its own
            // text and only the over-expected check runs. When the text already matches, neither
            // branch runs, so the check is skipped.
            if (!Q("body").AttrExists("no_use_unit") && !tr.Field("num2").StringValue.Equals(ModelUtils.ToGoodsTrimNum(num / unitRatio)))
            {
                tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / unitRatio));
                CheckStockoutNum(tr, true, false);
            }
            else
            {
                if (!tr.Field("num2").StringValue.Equals(ModelUtils.ToGoodsTrimNum(num / unitRatio)))
                {
                    CheckStockoutNum(tr, true, false);
                }
            }

            //重新计算估计出库重量
            if (tr.Exists("td[field='estimated_total_weight']"))
            {
                // Estimated total equals num times the row's estimated_goods_weight cell, rounded
                // to four places.
                decimal estimatedGoodsWeight = tr.Field("estimated_goods_weight").DecimalValue;
                tr.Field("estimated_total_weight").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * estimatedGoodsWeight), 4));
            }
            //计算实际平均重量 实际平均重量=出库实际总重量/数量
            if (tr.Exists("td[field='actual_average_weight']"))
            {
                decimal actualWeight = tr.Field("actual_weight").DecimalValue;
                try
                {
                    tr.Field("actual_average_weight").SetValue(decimal.Round(actualWeight / (tr.Field("num").Value).ToDecimal(0), 4));
                }
                catch (DivideByZeroException e1)
                {
                    tr.Field("actual_average_weight").SetValue(ModelUtils.ZeroNum);
                }
            }
        }

        [EditValueChanged("[field='actual_weight']")]
        protected void OnEditTotalWeightChange(Element e)
        {
            // Recomputes only the average when the total actual weight is edited. Here any
            // exception, not just division by zero, resets it to zero.
            Element tr = e.SelectParent("tr");
            //计算实际平均重量 实际平均重量=出库实际总重量/数量
            if (tr.Exists("td[field='actual_average_weight']"))
            {
                decimal actualWeight = tr.Field("actual_weight").DecimalValue;
                try
                {
                    tr.Field("actual_average_weight").SetValue(decimal.Round(actualWeight / (tr.Field("num").Value).ToDecimal(0), 4));
                }
                catch (Exception e1)
                {
                    tr.Field("actual_average_weight").SetValue(ModelUtils.ZeroNum);
                }
            }

        }

        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Fetches the base ratio of the newly chosen unit and keeps num fixed while num2 is
            // recomputed. For example, num 24 and a new ratio 6 give num2 4. The ratio is then
            // stored in unit_ratio for later conversions.
            object ratio = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);

            decimal num = tr.Field("num").DecimalValue;
            decimal auxNum = num / ratio.ToDecimal(0);

            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(auxNum));
            tr.Field("unit_ratio").SetValue(ratio);
        }

        //复制数量
        [Click("#btn_copy_num")]
        protected void OnCopyNum()
        {
            // Fills every live, non-header row with its expected quantity. The goods total is
            // recomputed once after the loop instead of per row.
            ForEach(delegate(Element element)
            {
                // Rows with sn_type 1 are left alone; their quantity is built up one serial at a
                // time in OnScanSerial.
                if (!element.GetData("sn_type", 0).Equals(1))
                {
                    decimal expectNum = element.Field("expect_num").DecimalValue;
                    // A negative expected quantity is copied as 0.
                    if (expectNum < 0)
                    {
                        expectNum = 0;
                    }
                    element.Field("num").SetValue(ModelUtils.ToGoodsNum(expectNum));
                    EditNumChange(element); 
                    // Marking the row changed makes OrderSave include it in the goods list.
                    element.SetAttr("changed", 1);

                    // 出库完重量 预计出库总重量=预计出库数量*重量
                    if (element.Exists("td[field='estimated_total_weight']"))
                    {
                        decimal estimatedGoodsWeight = element.Field("estimated_goods_weight").DecimalValue;
                        element.Field("estimated_total_weight").SetValue(decimal.Round(Convert.ToDecimal((element.Field("num").Value).ToDecimal(0) * estimatedGoodsWeight), 4));
                    }
                    // 实际平均重量=出库实际总重量/数量
                    if (element.Exists("td[field='actual_average_weight']"))
                    {
                        decimal actualWeight = element.Field("actual_weight").DecimalValue;
                        try
                        {
                            element.Field("actual_average_weight").SetValue(decimal.Round(actualWeight / (element.Field("num").Value).ToDecimal(0), 4));
                        }
                        catch (DivideByZeroException e)
                        {
                            element.Field("actual_average_weight").SetValue(ModelUtils.ZeroNum);
                        }
                    }
                }
            }, "#goods_list>tr:not([deleted]):not(.header)");
            OnUpdateGoodsCount();
        }

        //复制行
        [Command("#menu_copy_goods")]
        protected void OnMenuCopyGoods(Element e)
        {
            // Duplicating a row is refused when a spec may occupy only one row, or when no row is
            // checked.
            if (!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }

            Element selectedRow = Q("#goods_list>tr:checked");
            if (selectedRow == null)
            {
                Alert("请选择复制的货品");
                return;
            }
            // The clone goes right after the source row. Defect and unit are then set explicitly
            // from the source row.
            Element row = selectedRow.Clone();
            Q("#goods_list").Insert(row, selectedRow.Index + 1);

            row.Field("defect").SetValue(selectedRow.Field("defect").BoolValue);
            // A rec_id of 0 makes the copy a new detail on save. Its quantities start at zero, so
            // the copy adds nothing until edited.
            row.SetAttr("rec_id", 0).SetAttr("changed", 1);
            row.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
            row.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
            row.Field("unit_id").SetValue(selectedRow.Field("unit_id").IntegerValue);//复制行中的单位和被复制行的单位相同

            //复制的行中的实际重量重置
            if (row.Field("actual_average_weight") != null)
            {
                row.Field("actual_average_weight").SetValue(ModelUtils.ToGoodsNum(0));
            }
            if (row.Field("actual_weight") != null)
            {
                row.Field("actual_weight").SetValue(ModelUtils.ToGoodsNum(0));
            }
            if (row.Field("estimated_total_weight") != null)
            {
                row.Field("estimated_total_weight").SetValue(ModelUtils.ToGoodsNum(0));
            }
            //复制的行中实际重量禁用的情况下，保证重量为0
            if (row.GetData("tr_disable", 0) == 1)
            {
                if (row.Field("actual_weight") != null)
                {
                    row.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                }
            }
        }

        //选择货位
        [Click(".btn_sel_pos")]
        protected virtual void OnClickPositionSelect(Element e)
        {
            // The button sits in a td inside the row, so its parent and grandparent are the cell
            // and the row; either missing ends the handler.
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element tr = td.Parent;
            if (tr == null)
            {
                return;
            }
            int specId = tr.GetData("spec_id", 0);
            int defect = tr.GetData("defect", 0);
            PositionSelectParams parms = new PositionSelectParams();
            parms.WarehouseId = warehouseId;
            parms.ZoneId = zoneId;
            parms.SpecId = specId;
            parms.Defect = defect;
            // The position picker is filtered by the current warehouse, zone, spec and defect, and
            // it writes its result back into parms. Cancelling leaves the row unchanged.
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, parms) != IDOK)
            {
                return;
            }
            td.Q("[field='position_no']").SetValue(parms.PositionNO);
            tr.SetData("position_id", parms.PositionId).SetAttr("changed", 1);
            // Recording the position cell's UID lets OnApply copy this position to other rows.
            lastChangeUid = tr.Field("position_no").UID;
            tr.SetData("zone_type", parms.ZoneType);
            // Without a warehouse no stock query is made. Otherwise available and stock numbers
            // are re-read for the chosen zone type, and zeros are shown when no row comes back.
            if (warehouseId != 0)
            {
                //获取可销售库存
                Row rs = DB.Row("wms.StockSpec.queryAvailableNumHasReserveNum", warehouseId, specId, defect, srcOrderId, srcOrderType, parms.ZoneType);
                string avaliableNum = ModelUtils.ZeroNum, stockNum = ModelUtils.ZeroNum;
                if (rs != null)
                {
                    avaliableNum = ModelUtils.ToGoodsNum(rs["num"]);
                    stockNum = ModelUtils.ToGoodsNum(rs["stock_num"]);
                }
                tr.Q("td[field='avaliable_num']").SetValue(avaliableNum);
                tr.Q("td[field='stock_num']").SetValue(stockNum);
                CheckStockAvalable(tr);
            }
            // Position reserve is fetched only when a real position was picked and ema is on.
            if (parms.PositionId != 0 && ema)
            {
                //货位可用库存
                object rsPosition = DB.Call("wms.StockSpec.queryPositionReserveNum", warehouseId, specId, defect, parms.PositionId);
                tr.Field("position_available_num").SetValue(rsPosition);
            }
        }

        //选择批次
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element tr = td.Parent;
            if (tr == null)
            {
                return;
            }
            StockBatchSelectParams parms = new StockBatchSelectParams();
            // The batch picker takes the warehouse from the dropdown, not the warehouseId field.
            parms.WarehouseId = Q("#warehouse_list").IntegerValue;
            parms.OtherBatch = false;
            parms.SpecNo = tr.Field("spec_no").StringValue;
            parms.Defect = tr.Field("defect").BoolValue;
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, parms) != IDOK)
            {
                return;
            }
            td.Q("[field='batch_no']").SetValue(parms.BatchNO);
            tr.SetData("batch_id", parms.BatchId).SetAttr("changed", 1);
            lastChangeUid = tr.Field("batch_no").UID;
            // A batch tied to a position also sets the row's position. The position cell then
            // becomes the last change, so a later apply copies the position and not the batch.
            if (parms.PositionId != 0 && parms.PositionNo != null)
            {
                tr.Field("position_no").SetValue(parms.PositionNo);
                tr.SetData("position_id", parms.PositionId);
                lastChangeUid = tr.Field("position_no").UID;
            }
        }

        //查询序列号
        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            // Lists the serials recorded under the checked row, filtered by the typed serial
            // number. Rows without a rec_id have no stored serials, so nothing is queried for
            // them.
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要查询的货品");
                return;
            }
            int recId = tr.RecId();
            if (recId == 0)
            {
                return;
            }
            string serialNo = Q("#edt_serial_number").StringValue.Trim();
            Q("#stockout_sn_list").DbPageBind("wms.stockout.Base.getSnDetail", recId, serialNo);
        }

        //删除序列号
        [Click("#btn_sn_delete")]
        protected void OnClickSnDelete()
        {
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择对应货品");
                return;
            }
            // Removes the checked serials of the checked goods row from the database and takes one
            // unit off num for each removed serial.
            List<int> snIds = Q("#stockout_sn_list").SelectedRowsId();
            if (snIds.Count <= 0)
            {
                Alert("请选择要删除的序列号编码");
                return;
            }
            bool invalidFlag = false;
            decimal weight = 0;
            // Adds up the weight data of the checked serial rows, and stops if any of them has an
            // invalid num or num2 cell.
            ForEach(delegate(Element element)
            {
                if (element.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                {
                    invalidFlag = true;
                }
                weight += element.GetData("weight", 0.0M);
            }, "#stockout_sn_list>tr:checked");
            if (invalidFlag)
            {
                return;
            }
            if (!Confirm("确定删除所选序列号吗?"))
            {
                return;
            }
            //减去删除的序列号的重量
            if (tr.Field("actual_weight") != null)
            {
                decimal actualWeight = tr.Field("actual_weight").DecimalValue;
                tr.Field("actual_weight").SetValue(decimal.Round(actualWeight - weight, 4));
            }
            DB.Call("wms.stockout.Base.deleteSnDetail", snIds, stockoutId);
            // For example, num 5 with two serials removed becomes 3, and with unit_ratio 2 num2
            // becomes 1.5.
            decimal num = tr.Field("num").DecimalValue - snIds.Count;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
            {
                unitRatio = 1;
            }
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / unitRatio));
            tr.SetAttr("changed", 1);
            // The serial list is re-queried first, then OnEditNumChange recomputes the row's
            // weights and the goods total from the new num.
            OnSerialQuery();
            OnEditNumChange(tr.Field("num"));
            // For source type 21 the order is saved at once, without closing the window.
            if (srcOrderType == 21)
            {
                OrderSave(false, false);
            }
        }

        //刷新货品总数
        protected virtual void OnUpdateGoodsCount()
        {
            // Totals num over live rows, skipping rows whose num cell is invalid. Each row is also
            // recoloured on the way, even rows excluded from the total.
            decimal goodsCount = 0;
            ForEach(delegate(Element element)
            {
                CheckStockAvalable(element);
                if (!element.Exists("td[field='num'][invalid]"))
                {
                    goodsCount += element.Field("num").DecimalValue;
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }

        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            Element table = tr.SelectParent("table");
            table.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED);
            tr.ScrollToView();
        }

        //绑定序列号的值
        [ClickTR("#goods_list")]
        protected void selectGoodsListChange()
        {
            // Shows the serials of the clicked goods row. Unsaved rows with rec_id 0, and windows
            // without a serial list, are skipped.
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null || !tr.IsValid())
            {
                return;
            }
            var recId = tr.RecId();
            if (recId == 0)
            {
                return;
            }
            if (this.Exists("#stockout_sn_list"))
            {
                Q("#stockout_sn_list").DbPageBind("wms.stockout.Base.getSnDetail", recId, string.Empty);
            }
        }

        //选择出库单标记
        [Click("#btn_flag")]
        protected void OnClickFlag()
        {
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKOUT);
            Q("#stockout_flag").DbRefresh();
        }

        //可销售库存中的残次按钮选项变化时，可销售里的数量变化
        [ButtonStateChanged("[field='defect']")]
        protected void ChangeAvaliableNum(Element e)
        {
            // Reacts when a row's defect toggle flips: it stores the flag as 0 or 1, shades the
            // cell red for defective goods, and re-reads stock for the new defect state.
            Element tr = e.SelectParent("tr");
            bool isDefect = e.BoolValue;
            int specId = tr.GetData("spec_id", 0);

            // The local warehouseId is read from the dropdown and hides the field of the same
            // name. The position query further down uses this.warehouseId explicitly.
            int warehouseId = this.Q("#warehouse_list").IntegerValue;
            if (warehouseId <= 0 || specId <= 0)
                return;
            tr.SetData("defect", isDefect ? 1 : 0);
            e.SelectParent("td").SetStyleAttr("background", isDefect ? "#ff0000" : "inherit");
            int zoneType = tr.GetData("zone_type", 0);
            //获取可销售库存
            Row rs = DB.Row("wms.StockSpec.queryAvailableNumHasReserveNum", warehouseId, specId, isDefect, srcOrderId, srcOrderType, zoneType);
            string avaliableNum = ModelUtils.ZeroNum, stockNum = ModelUtils.ZeroNum, remainingTotalWeight = "0.0000";
            if (rs != null)
            {
                avaliableNum = ModelUtils.ToGoodsNum(rs["num"]);
                stockNum = ModelUtils.ToGoodsNum(rs["stock_num"]);
                remainingTotalWeight = rs["remaining_total_weight"].ToString();
            }
            tr.Q("td[field='avaliable_num']").SetValue(avaliableNum);
            tr.Q("td[field='stock_num']").SetValue(stockNum);
            if (tr.Field("remaining_total_weight") != null)
            {
                tr.Q("td[field='remaining_total_weight']").SetValue(remainingTotalWeight);
            }

            // Position reserve is re-read only for rows that already have a position and when ema
            // is on.
            int positionId = CommonUtil.ExtensionMethods.ToInteger(tr.GetData("position_id", 0));
            if (positionId != 0 && ema)
            {
                //获取可销售库存
                object rsPosition = DB.Call("wms.StockSpec.queryPositionReserveNum", this.warehouseId, specId, isDefect, positionId);
                tr.Field("position_available_num").SetValue(rsPosition);
            }
            CheckStockAvalable(tr);
        }

        protected void Reset()
        {
            // Clears noShowList before srcReset so that confirmations from the previous order do
            // not carry over. The goods list is cleared at both ends of the reset.
            Q("#goods_list").ListViewClear();
            updateShowList(2);
            srcReset();
            ForEach(delegate(Element o)
            {
                o.SetValue(0, true);
            }, "#stockout_flag,#stockout_custom_type");
            Q("#logistics_list").SetValue(0, true);
            Q("#warehouse_list").SetValue(0, true);
            Q("#stockout_order_info").Field("logistics_no").SetValue(string.Empty, true);
            Q("#stockout_order_info").Field("remark").SetValue(string.Empty, true);
            Q("#edt_order").SetValue(string.Empty, true);
            Q("#stockout_sn_list").ListViewClear();
            Q("#goods_count").SetValue(ModelUtils.ZeroNum, true);
            Q("#btn_select_order").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            Q("#goods_list").ListViewClear();
            if (Q("#stockout_order_info").Exists("[field='stockout_no']"))
            {
                Q("#stockout_order_info").Field("stockout_no").SetValue(string.Empty, true);
            }
            // The id fields are cleared last, so the next save creates a new order. The weight and
            // volume caches are kept.
            this.stockoutId = 0;
            this.srcOrderInfo = null;
            this.warehouseId = 0;
            this.mask = 0;
        }

        protected virtual Boolean OrderCheck(Boolean bSubmit)
        {
            // Requires a source order unless the type is 21, and requires a warehouse. Each live
            // row is then checked, and rows that exceed stock are collected for one prompt.
            if (srcOrderType != 21 && srcOrderId == 0)
            {
                Alert("请选择业务单据");
                return false;
            }
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return false;
            }

            //把不能出库的显示出来
            List<Row> errorList = new List<Row>();

            int count = 0;
            ForEach(delegate(Element e)
            {
                //单据提交的时候 判断下可销售数量
                decimal sumNum = getSumNum(e.GetData("spec_id", 0), e.Field("defect").IntegerValue);
                decimal avaliableNum = e.Q("td[field='avaliable_num']").DecimalValue;
                if (srcOrderType != 9 && avaliableNum < sumNum)
                {
                    string[] values = { "spec_no", "goods_name", "error" };
                    String[] vStrs = { e.Q("td[field='spec_no']").StringValue, e.Q("td[field='goods_name']").StringValue, "出库量大于可出库量" };
                    Row row = new Row(values, vStrs);
                    errorList.Add(row);
                }

                if (ema)
                {
                    //单据提交的时候 判断下货位可用库存
                    decimal positionAvaliableNum = e.Q("td[field='position_available_num']").DecimalValue;
                    int postionId = CommonUtil.ExtensionMethods.ToInteger(e.GetData("position_id", 0));
                    if (positionAvaliableNum < sumNum && postionId != 0)
                    {
                        string[] values = { "spec_no", "goods_name", "error" };
                        String[] vStrs = { e.Q("td[field='spec_no']").StringValue, e.Q("td[field='goods_name']").StringValue, "出库量大于货位库存可用量" };
                        Row row = new Row(values, vStrs);
                        errorList.Add(row);
                    }
                }

                // Invalid numbers abort the whole check with an AlertException raised from inside
                // the loop.
                if (e.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                {
                    throw new AlertException("出库货品相关数据录入不是有效数字");
                }
                // Zero quantities are rejected only on submit; a plain save accepts them.
                if (bSubmit && sumNum.CompareTo(0) <= 0)
                {
                    throw new AlertException("出库货品数量不能为0");
                }
                ++count;
            }, "#goods_list> tr:not([deleted]):not(.header)");

            // Any row passing the selector counts, so an empty list means nothing to stock out.
            if (count == 0)
            {
                Alert(("请选择要出库的单品"));
                return false;
            }

            if (errorList.Count > 0)
            {
                ErrorListParams windowParams = new ErrorListParams();
                windowParams.Title = "列表";
                windowParams.Buttons = new TupleList(){
                                {"stock_out_edit_btn_continue", "继续"}, 
                                {"btn_break", "返回"}};
                windowParams.Click = unblockErrorHandle;//关闭窗体回调处理
                windowParams.Head = new TupleList(){
                                {"spec_no", "商家编码"}, 
                                {"goods_name", "货品名称"}, 
                                {"error", "错误原因"}};
                windowParams.Rows = errorList;

                // The continue button ends the dialog with 1 (see unblockErrorHandle) and lets the
                // save proceed; any other result cancels it.
                int result = DoModal<ErrorListWindow, ErrorListParams>(null, windowParams);
                if (result == 1)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        public void unblockErrorHandle(Window self, string btnId)
        {
            // Ends the error dialog with 1 for the continue button and with 7 for anything else.
            // OrderCheck and CheckStockoutNum read these codes.
            if (btnId.Equals("stock_out_edit_btn_continue"))
            {
                self.EndDialog(1);
            }
            else
            {
                self.EndDialog(7);
            }

        }

        //显示前几个不选择显示的列表
        void updateShowList(int updateType)
        {
            // Type 1 runs for the checked rows before they are marked deleted and drops each row's
            // first matching noShowList entry. Type 2 empties the list. Other values do nothing.
            string paramId = "#goods_list>tr:checked:not(.header)";
            switch (updateType)
            {
                case 1:     //删除时需要将之前的从隐藏列表清除
                    ForEach(delegate(Element element)
                    {
                        int specId1 = element.GetData("spec_id", 0);
                        int defect1 = element.GetData("defect", 0);
                        int j = 0;
                        for (; j < noShowList.Count; j++)
                        {
                            Dictionary<String, Object> map = noShowList[j];
                            if (map["spec_id"].Equals(specId1) && map["defect"].Equals(defect1))
                            {
                                break;
                            }
                        }
                        if (j < noShowList.Count)
                            noShowList.RemoveAt(j);
                    }, paramId);
                    break;
                case 2:     //重置时清空
                    noShowList.Clear();
                    break;
            }
        }

        //获取货品在页面中的总数量
        public decimal getSumNum(int specId, int defect)
        {
            // Sums num over the live rows whose data-spec_id equals specId and whose defect field
            // equals defect. For example, rows of spec 7 with defect 0 holding 3 and 4 give 7,
            // while a defect-1 row of spec 7 is excluded.
            decimal sumNum = 0;
            ForEach(delegate(Element element)
            {
                if (element.Field("defect").IntegerValue == defect)
                {
                    sumNum += element.Field("num").DecimalValue;
                }
            }, "#goods_list > tr:not([deleted])[data-spec_id=" + specId + "]");
            return sumNum;
        }

        [Click("#btn_save")]
        protected void OnBtnSave()
        {
            // A save runs the check without the zero-quantity rule and then saves with bEndDialog
            // true.
            if (!OrderCheck(false))
            {
                return;
            }

            OrderSave(false, true);
        }

        [Click("#btn_submit")]
        protected void OnBtnSubmit()
        {
            // A submit requires non-zero quantities and then resets the window after saving.
            if (!OrderCheck(true))
            {
                return;
            }
            OrderSave(true, true);

        }

        [Click("#btn_submit_check")]
        protected void OnBtnSaveAndCheck()
        {
            // Creation with check is allowed only for an order that has not been created yet.
            // OrderSaveAndCheck returns false when stockoutId is set, and that case is reported
            // here.
            if (!OrderCheck(true))
            {
                return;
            }
            if (!OrderSaveAndCheck(true))
            {
                Alert("已生成入库单，不能操作提交并审核");
            }
        }

        protected bool OrderSave(Boolean bSubmit, Boolean bEndDialog = false)
        {
            // Fields marked not_update or not_insert are left out. The id fields held by the
            // window are then added over the form values.
            Dictionary<string, object> orderParams = Q("#stockout_order_info").Inputs("[field]:not([not_update]):not([not_insert])");
            orderParams["src_order_id"] = srcOrderId;
            orderParams["src_order_type"] = srcOrderType;
            orderParams["stockout_id"] = stockoutId;
            orderParams["version_id"] = Q("#stockout_order_info").GetData("version_id", 0);
            orderParams["flag_id"] = this.Q("#stockout_flag").IntegerValue;
            // With no source order, mask 1 goes with the order parameters.
            if (srcOrderId == 0)
            {
                orderParams["mask"] = 1;
            }
            // Only rows marked changed are sent, keyed by rec_id, with the listed fields. Rows
            // that were never edited are left as stored.
            List<Dictionary<string, object>> goodsList = Q("#goods_list").Fields("tr[changed]:not([deleted]):not(.header)", "rec_id", new String[] {
                        "src_order_detail_id", "spec_id", "defect", "sn_type", "expect_num",
                        "num", "num2", "base_unit_id", "unit_id", "unit_ratio",
                        "position_id", "expire_date",
                         "batch_id", "expire_date", "remark","prop1","prop2","actual_weight"});
            List<int> deleteGoodsList = new List<int>();
            // Deleted rows that never reached the database have no rec_id and are dropped
            // silently.
            ForEach(delegate(Element element)
            {
                int recId = element.RecId();
                if (recId == 0)
                {
                    return;
                }
                deleteGoodsList.Add(recId);
            }, "#goods_list >tr[deleted]");
            // Create mode is 1 for submit and 0 for a plain save. CreateProcess stores the new id,
            // so the next save updates.
            if (stockoutId == 0)
            {
                CreateProcess(OrderCreate, orderParams, goodsList, bSubmit ? 1 : 0);
            }
            else
            {
                UpdateProcess(OrderUpdate, orderParams, goodsList, deleteGoodsList, bSubmit);
            }
            if (bEndDialog)
            {
                Alert(bSubmit ? "提交成功" : "保存成功");
            }
            // Only a window opened with arguments is closed after a user-triggered save.
            if (args != null && bEndDialog)
            {
                this.EndDialog(1);
            }
            // After submit the form is cleared for a new order. A plain save reloads the order so
            // rows get their rec_ids.
            if (bSubmit)
            {
                Reset();
                stockoutId = 0;//确保出库单都是根据每次具体的出库单实时加载单据
            }
            else
            {
                LoadStockoutOrder(stockoutId);
            }

            return true;
        }

        protected bool OrderSaveAndCheck(Boolean bEndDialog = false)
        {
            Dictionary<string, object> orderParams = this.Q("#stockout_order_info").Inputs("[field]:not([not_update]):not([not_insert])");
            orderParams["src_order_id"] = srcOrderId;
            orderParams["src_order_type"] = srcOrderType;
            orderParams["stockout_id"] = stockoutId;
            orderParams["version_id"] = Q("#stockout_order_info").GetData("version_id", 0);
            orderParams["flag_id"] = this.Q("#stockout_flag").IntegerValue;

            // The parameters are built before this check, but an existing order returns false
            // without saving.
            if (stockoutId != 0)
            {
                return false;
            }
            if (srcOrderId == 0)
            {
                orderParams["mask"] = 1;
            }
            List<Dictionary<string, object>> goodsList = Q("#goods_list").Fields("tr[changed]:not([deleted]):not(.header)", "rec_id", new String[] {
                        "src_order_detail_id", "spec_id", "defect", "sn_type", "expect_num",
                        "num", "num2", "base_unit_id", "unit_id", "unit_ratio",
                        "position_id", "expire_date",
                         "batch_id", "expire_date", "remark","prop1","prop2","actual_weight"});
            List<int> deleteGoodsList = new List<int>();
            ForEach(delegate(Element element)
            {
                int recId = element.RecId();
                if (recId == 0)
                {
                    return;
                }
                deleteGoodsList.Add(recId);
            }, "#goods_list >tr[deleted]");

            // Create mode 2 is used only for this create-with-check path. The window then always
            // resets.
            CreateProcess(OrderCreate, orderParams, goodsList, 2);
            Alert("提交并审核成功");
            if (args != null && bEndDialog)
            {
                this.EndDialog(1);
            }
            Reset();
            stockoutId = 0;//确保出库单都是根据每次具体的出库单实时加载单据
            return true;

        }


        //刷新货区列表
        protected void refZone(int warehouseId)
        {
            // Rebuilds the zone choices for the given warehouse in both the popup and the context
            // menu, keeping each list's first fixedrows static entries. Either element missing
            // ends it. zoneId is reset to 0.
            Element zonePopup = Q("#zone_popup");
            Element zoneMnu = Q("#zone_mnu");
            if (zonePopup == null || zoneMnu == null)
            {
                return;
            }
            zoneId = 0;
            // fixedrows counts down as entries are visited, so only entries after the first
            // fixedrows are destroyed.
            int fixedrows = zonePopup.AttrInt("fixedrows", 0);
            zonePopup.A("option").ForEach(delegate(Element element)
            {
                if (fixedrows > 0)
                {
                    //固定行数
                    --fixedrows;
                    return;
                }
                element.Destroy();
            });
            int fixedrowsMnu = zoneMnu.AttrInt("fixedrows", 0);
            zoneMnu.A("li").ForEach(delegate(Element element)
            {
                if (fixedrowsMnu > 0)
                {
                    //固定行数
                    --fixedrowsMnu;
                    return;
                }
                element.Destroy();
            });
            // With warehouse 0 the lists keep only their fixed entries.
            if (warehouseId == 0)
            {
                return;
            }
            RowSet rows = DB.Rows("setting.WarehousePosition.getZoneList", warehouseId);
            foreach (Row row in rows)
            {
                {
                    // Popup options also carry zone_type, which OnClickUseDefaultPosition reads.
                    // Menu items carry only zone_id.
                    Element option = new Element("option").SetData("zone_id", (int)row["zone_id"]).SetText("使用 " + row["zone_no"] + " 的默认货位");
                    option.SetAttr("zone_type", CommonUtil.ExtensionMethods.ToInteger(row["type"]));
                    zonePopup.Append(option);
                }
                {
                    Element li = new Element("li").SetData("zone_id", (int)row["zone_id"]).SetText("使用 " + row["zone_no"] + " 的默认货位");
                    zoneMnu.Append(li);
                }
            }
        }

        //清空
        [MouseClick("#btn_clear_position")]
        private void OnClickNoShelveUp()
        {
            // Clears position id, position text, zone type and colour on every row after
            // confirmation.
            if (!Confirm("确定清除所有出库货位吗?"))
            {
                return;
            }
            foreach (Element tr in Q("#goods_list").Rows())
            {
                tr.SetData("position_id", 0)
                    .Field("position_no").SetValue(string.Empty);

                tr.SetData("zone_type", 0);

                tr.Q(".position_no").SetStyleAttr("background-color", "transparent");
                // Setting changed to an empty string leaves the attribute in place, so these rows
                // still match the tr[changed] selector in OrderSave.
                tr.SetAttr("changed", string.Empty);
            }
        }
        //清除色彩
        [MouseClick("#btn_clear_color")]
        private void OnClickClearColorFlag()
        {
            // Removes only the colour marks from all rows; positions are kept.
            if (!Confirm("确定清空所有货位的颜色标记？"))
            {
                return;
            }
            foreach (Element tr in Q("#goods_list").Rows())
            {
                tr.Q(".position_no").SetStyleAttr("background-color", "transparent");
            }
        }
        [Command("#mnu_clear_position")]
        private void OnClickMnuNoShelveUp()
        {
            // Same as clearing all positions but limited to the checked rows, and zone_type is
            // left as it was.
            if (!Confirm("确定清除所选出库货位吗？"))
            {
                return;
            }
            ForEach(delegate(Element element)
            {
                element.SetData("position_id", 0)
                    .Field("position_no").SetValue(string.Empty);

                element.Q(".position_no").SetStyleAttr("background-color", "transparent");
                element.SetAttr("changed", string.Empty);
            }, "#goods_list > tr:checked:not(.header)");
        }

        //清除色彩
        [Command("#mnu_clear_color")]
        private void OnClickMnuClearColorFlag()
        {
            if (!Confirm("确定清除所选货位的颜色标记？"))
            {
                return;
            }
            ForEach(delegate(Element element)
            {
                element.Q(".position_no").SetStyleAttr("background-color", "transparent");
            }, "#goods_list > tr:checked:not(.header)");
        }

        //应用全部
        [Click("#btn_apply_all")]
        protected void OnApplyAll()
        {
            // Copies the last edited cell to every live row.
            String selector = "#goods_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        //应用选择
        [MouseClick("#btn_apply_selected")]
        protected void OnApplySelected()
        {
            String selector = "#goods_list>tr:checked:not(.header)";
            // Copies the last edited cell to the checked rows only, after at least one row is
            // checked.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        //应用全部或选择
        void OnApply(string selector)
        {
            // Looks up the last edited cell by its UID. Nothing happens if that element is gone or
            // has no field attribute.
            Element el = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }
            // Actual weight and defect are never copied.
            if (field == "actual_weight")
            {
                return;
            }
            if (field == "defect")
            {
                return;
            }
            // Quantities are copied only to rows with data-sn_type 0, so serial-managed rows keep
            // their counts.
            if (field.Equals("num") || field.Equals("num2"))
            {
                selector += "[data-sn_type=0]";
            }
            ForEach(delegate(Element o)
            {
                // Every matching field in the target rows, including the source row, receives the
                // source value.
                o.SetValue(el.Value, true);

            }, string.Format("{0} [field={1}]", selector, field));

            ForEach(delegate(Element o)
            {
                o.SetAttr("changed", 1, true);

            }, selector);
            // The source row's zone_type is copied with a position and decides which zone group is
            // refreshed at the end.
            int zoneType = el.SelectParent("tr").GetData("zone_type", 0);
            //如果应用的是货位
            if (field == "position_no")
            {
                // The position text alone is not enough: position_id and zone_type travel with it.
                // When ema is on, each row's position reserve is re-read for its own spec and
                // defect.
                int positionId = el.SelectParent("tr").GetData("position_id", 0);
                ForEach(delegate(Element e)
                {
                    e.SetData("position_id", positionId);
                    e.SetData("zone_type", zoneType);
                    if (positionId != 0 && ema)
                    {
                        //并且计算货位可用库存
                        object rsPosition = DB.Call("wms.StockSpec.queryPositionReserveNum", warehouseId, e.GetData("spec_id", 0), e.GetData("defect", 0), positionId);
                        e.Field("position_available_num").SetValue(rsPosition);
                    }

                }, selector);
            }
            //如果应用的是批次
            if (field == "batch_no")
            {
                // A copied batch text also needs the batch_id behind it.
                int batchId = el.SelectParent("tr").GetData("batch_id", 0);
                ForEach(delegate(Element e)
                {
                    e.SetData("batch_id", batchId);
                }, selector);
            }

            // Quantity fields need their derived values recomputed in each target row; other
            // fields need nothing more.
            RowChangeNotify proc = null;
            switch (field)
            {
                case "num":
                    proc = OnEditNumChange;
                    break;
                case "num2":
                    proc = OnEditAuxNumChange;
                    break;
                default:
                    break;
            }

            if (proc != null)
            {
                ForEach(delegate(Element e)
                {
                    proc(e);
                }, selector);
            }

            // Zone type 5 refreshes stock only for rows in that zone group; any other type
            // refreshes the rest.
            if (zoneType.Equals(5))
            {
                refreshAvaliableNum(true);
            }
            else
            {
                refreshAvaliableNum(false);
            }
        }
        //一键添加单品后弹出列表提示异常的货品信息
        void showErrorList(List<Row> errorList)
        {
            // Shows the collected errors in a list with a single return button. An empty list
            // shows nothing, and the failure sound plays only when voice is on.
            if (errorList.Count > 0)
            {
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }

                ErrorListParams windowParams = new ErrorListParams();
                windowParams.Title = "错误列表";
                windowParams.Buttons = new TupleList(){
                                            {"btn_break", "返回"}};
                windowParams.Click = unblockErrorHandle;
                windowParams.Head = new TupleList(){
                                        {"goods_info", "货品信息"},
                                        {"error_info", "错误原因"}};
                windowParams.Rows = errorList;
                this.DoModal<ErrorListWindow, ErrorListParams>(null, windowParams);
            }

        }

        /// <summary>
        /// 显示序列号列表
        /// </summary>
        protected void ShowSnList()
        {
            // When #bottom_tabs reports true, sets it to false and shows the serial section.
            if (Q("#bottom_tabs").BoolValue)
            {
                Q("#bottom_tabs").SetValue(false);
                Q("#div_sn").SetStyleAttr("display", "block");
            }
        }

        /// <summary>
        /// 生成每个货品对应的箱码数组
        /// </summary>
        public Dictionary<int, Dictionary<string, int>> buildParamGoodsPackNumMap()
        {
            // Maps each spec_id to its pack numbers and their quantities. For example, packs P1
            // with 10 and P2 with 5 of spec 7 give {7: {P1: 10, P2: 5}}.
            Dictionary<int, Dictionary<string, int>> goodsPackNumMap = new Dictionary<int, Dictionary<string, int>>();
            Q("#stock_pack_list").Rows().ForEach(delegate(Element tr)
            {
                int specId = tr.GetData("spec_id", 0);
                string packNo = tr.Field("pack_no").StringValue;
                int num = tr.Field("num").IntegerValue;
                Dictionary<string, int> tempMap = goodsPackNumMap.GetValue(specId);
                if (tempMap == null)
                {
                    Dictionary<string, int> packMap = new Dictionary<string, int>();
                    packMap.Add(packNo, num);
                    goodsPackNumMap.Add(specId, packMap);
                }
                else
                {
                    // Dictionary.Add throws if the same pack number appears twice for one spec.
                    tempMap.Add(packNo, num);
                }
            });
            return goodsPackNumMap;
        }

        /// <summary>
        /// 显示序列号或箱码列表
        /// </summary>
        protected void ShowSnPackList()
        {
            // Like ShowSnList, but it also shows the pack section and raises the tab area to 40
            // percent height.
            if (Q("#bottom_tabs").BoolValue)
            {
                Q("#bottom_tabs").SetValue(false);
                Q("#bottom_tabs").SetStyleAttr("height", "40%");
                Q("#div_sn").SetStyleAttr("display", "block");
                Q("#div_pack").SetStyleAttr("display", "block");

            }
        }

        protected void ShowSnPackChange()
        {
            // Toggles on the #bottom_tabs value: true hides both sections and shrinks the area to
            // 13 percent, false shows them at 40 percent.
            if (Q("#bottom_tabs").BoolValue)
            {
                Q("#div_sn").SetStyleAttr("display", "none");
                Q("#div_pack").SetStyleAttr("display", "none");
                Q("#bottom_tabs").SetStyleAttr("height", "13%");
            }
            else
            {
                Q("#div_sn").SetStyleAttr("display", "block");
                Q("#div_pack").SetStyleAttr("display", "block");
                Q("#bottom_tabs").SetStyleAttr("height", "40%");
            }
        }

        [Click("#btn_add_stock_pack")]
        void btnAddStockPack()
        {
            // Adds a whole pack to the selected goods row after a warehouse and a row are chosen.
            // The picker lists packs in status 2 for that warehouse and spec number.
            int warehouseId = this.Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }
            var tr = Q("#goods_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择货品");
                return;
            }
            StockPackSelectParams parms = new StockPackSelectParams();
            parms.Status = 2; //已入库
            parms.WarehouseId = warehouseId;
            parms.SpecNo = tr.Field("spec_no").StringValue;

            if (DoModal<StockPackSelectWindow, StockPackSelectParams>(null, parms) != IDOK)
            {
                return;
            }

            string packNo = parms.packNo;
            // A pack already in the live pack list is refused.
            List<Element> packNoTr = A(string.Format("#stock_pack_list > tr:not([deleted])[data-pack_no={0}]", packNo));
            if (packNoTr.Count > 0)
            {
                Alert("该箱码已存在");
                return;
            }

            int specId = parms.specId;
            // The chosen pack must hold the same spec as the selected row.
            if (specId != ExtensionMethods.ToInteger(tr.GetData("spec_id", 0)))
            {
                Alert("请选择对应货品");
                return;
            }
            // The pack quantity is added to the row's num and may not exceed expect_num. For
            // example, 8 already plus a pack of 5 against 12 expected is refused.
            decimal num = parms.num + (tr.Field("num").Value).ToDecimal(0);
            decimal expectNum = (tr.Field("expect_num").Value).ToDecimal(0);
            if (num > expectNum)
            {
                Alert("该货品数量已经大于预期数量");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }

            //将箱码数据添加到序列号中
            Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).Bind("wms.GoodsPack.getPackByPackId", parms.packId);
            // The pack row is appended before num changes. OnEditNumChange then updates derived
            // values and totals.
            tr.Field("num").SetValue(num);
            OnEditNumChange(tr.Field("num"));

            tr.SetAttr("changed", 1);
        }
        [DblClickTR("#stock_pack_list"), Click("#btn_del_stock_pack")]
        void OnClickStockPackDelete()
        {
            // Removes the checked pack rows after confirmation and takes each pack's quantity back
            // off a goods row of the same spec.
            Element element = Q("#stock_pack_list");
            List<int> packIds = element.SelectedRowsId();
            if (packIds.Count == 0)
            {
                Alert("请选择箱码");
                return;
            }

            if (!Confirm("确定删除所选箱码吗？"))
            {
                return;
            }
            List<Element> selectedTrList = element.FindAll("tr:checked");
            selectedTrList.ForEach(delegate(Element selectedTr)
            {
                decimal packGoodsNum = selectedTr.Attr("data-num").ToDecimal(0);
                decimal specId = selectedTr.Attr("data-spec_id").ToDecimal(0);
                // The spec id is parsed as a decimal, so a value such as 15 formats back as "15"
                // in the selector.
                List<Element> selectedRowsList = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", specId));
                foreach (Element tr in selectedRowsList)
                {
                    decimal oldNum = (tr.Field("num").Value).ToDecimal(0);
                    // Only the first row holding at least the pack quantity is reduced. For
                    // example, with a pack of 6 and rows of 4 and 10, the second row becomes 4. If
                    // no row qualifies, the pack row is still destroyed and quantities stay as
                    // they were.
                    if (oldNum >= packGoodsNum)
                    {
                        tr.Field("num").SetValue(oldNum - packGoodsNum);
                        OnEditNumChange(tr.Field("num"));
                        tr.SetAttr("changed", 1);
                        break;
                    }
                }
                selectedTr.Destroy();
            });
        }
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Tabs bind lazily on expand, and only for a window opened with arguments carrying a
            // positive order id.
            if (args != null)
            {
                int stockinOrderId = args.StockoutOrderId;
                if (stockinOrderId > 0)
                {
                    this.BindTab("#bottom_tabs", OnBindTab, stockinOrderId);
                }
            }
        }

        void OnBindTab(String name, Element el, int stockinId)
        {
            // Only the pack tab is bound; it lists the packs stored for the order.
            switch (name)
            {
                case "stock_pack_list":
                    el.Q("#stock_pack_list").DbBind("wms.GoodsPack.getPackByStockoutId", stockinId);
                    break;
            }
        }
        //添加组合装
        [Click("#btn_add_suite"), MouseClick("#btn_add_suite_single")]
        void OnClickAddSuite()
        {
            // Adds one unit of the single chosen suite, once a warehouse is selected.
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            GoodsSuiteSelectParams goodsSuiteSelectParams = new GoodsSuiteSelectParams();
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteSelectParams) == IDOK)
            {
                List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
                List<decimal> numberList = new List<decimal>();
                suiteInfoList.Add(goodsSuiteSelectParams.SuiteInfo);
                numberList.Add(1);
                AddSuite(suiteInfoList, numberList);
            }
        }
        [MouseClick("#btn_add_suite_multiple")]
        void OnClickAddSuiteMult()
        {
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            // The picker returns several suites with a count for each; the two lists are matched
            // by index.
            GoodsSuiteSelectParams goodsSuiteSelectParams = new GoodsSuiteSelectParams();
            goodsSuiteSelectParams.Multiple = true;
            goodsSuiteSelectParams.ShowSelectedSuite = true;
            goodsSuiteSelectParams.WithNumber = true;
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteSelectParams) != IDOK)
            {
                return;
            }

            List<GoodsSuiteBriefInfo> suiteInfoList = goodsSuiteSelectParams.SuiteInfoList;
            List<decimal> numberList = goodsSuiteSelectParams.Numbers;

            AddSuite(suiteInfoList, numberList);
        }

        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
        {
            // 错误提示
            List<Row> errorList = new List<Row>();
            // 存储SpecIdList
            Dictionary<int, GoodsSpecBriefInfo> map = new Dictionary<int, GoodsSpecBriefInfo>();
            // 循环组合装依次加入单品及数量
            int suiteCount = suiteInfoList.Count;
            // Each suite's components are expanded into spec lines and added through AddSpec in
            // turn, and their errors are collected for one final list.
            for (int i = 0; i < suiteCount; i++)
            {
                int suiteId = suiteInfoList[i].SuiteId;
                String suiteName = suiteInfoList[i].SuiteName;
                List<int> specIdList = new List<int>();
                List<decimal> numArr = new List<decimal>();
                List<bool> defectList = new List<bool>();
                if (suiteId > 0)
                {
                    RowSet rs = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);

                    foreach (Row row in rs)
                    {
                        int specId = row["spec_id"].ToInteger();
                        specIdList.Add(specId);
                        // Component quantity is multiplied by the suite count. For example, 2 per
                        // suite times 3 suites adds 6. Components are always added as
                        // non-defective.
                        numArr.Add(row["num"].ToDecimal(0) * numberList[i]);
                        defectList.Add(false);
                        // The spec info map is shared by all suites, so a spec already seen in an
                        // earlier suite keeps its first names.
                        if (!map.ContainsKey(specId))
                        {
                            GoodsSpecBriefInfo goodsSpec = new GoodsSpecBriefInfo();
                            goodsSpec.SpecId = specId;
                            goodsSpec.GoodsName = row["goods_name"].ToString();
                            goodsSpec.SpecName = row["spec_name"].ToString();
                            map.Add(specId, goodsSpec);
                        }
                    }
                    List<Row> rows = AddSpec(specIdList, defectList, numArr, map);
                    if (rows.Count > 0)
                    {
                        rows.ForEach(delegate(Row o)
                        {
                            String[] s = (String[])o.Values;
                            // Each error row's first value is prefixed with the suite name. This
                            // writes into the row's own value array.
                            s[0] = "组合装名称：" + suiteName + "," + s[0];
                            errorList.Add(o);
                        });
                    }
                }
                else
                {
                    // An invalid suite id alerts only when it is the only selection; in a multiple
                    // selection it is skipped.
                    if (suiteCount == 1)
                    {
                        Alert("请选择组合装");
                        return;
                    }
                }
            }
            showErrorList(errorList);
        }

        [MouseClick("#btn_add_spec")]
        protected virtual void OnClickAddSpec()
        {
            // Adds the specs picked in a multi-select dialog with per-spec quantities and defect
            // flags, then shows any errors.
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            StockSpecSelectParams parms = new StockSpecSelectParams();
            parms.Multiple = true;
            parms.WarehouseId = this.warehouseId;
            parms.WithNumber = true;//右键菜单中添加货品时，选择规格界面显示数量input输入框
            if (DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, parms) != IDOK)
            {
                return;
            }
            List<int> specIds = parms.SpecIds;
            List<decimal> numArr = parms.Numbers;
            List<bool> defects = parms.Defects; //是否残次
            Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap = new Dictionary<int, GoodsSpecBriefInfo>();
            // Builds the id-to-name map that AddSpec uses for error messages. The first detail of
            // each spec wins.
            parms.Details.ForEach(delegate(Dictionary<string, object> o)
            {
                int specId = o["spec_id"].ToInteger();
                if (!goodsSpecMap.ContainsKey(specId))
                {
                    GoodsSpecBriefInfo goodsSpec = new GoodsSpecBriefInfo();
                    goodsSpec.SpecId = specId;
                    goodsSpec.GoodsName = o["goods_name"].ToString();
                    goodsSpec.SpecName = o["spec_name"].ToString();
                    goodsSpecMap.Add(specId, goodsSpec);
                }
            });
            List<Row> rows = AddSpec(specIds, defects, numArr, goodsSpecMap);
            showErrorList(rows);
        }

        /// <summary>
        /// Adds each spec with its quantity and defect, merging into an existing row unless
        /// allowSameGoods is set. It returns the rows that could not be added. The lists are read
        /// by index, so all three must be of the same length.
        /// </summary>
        private List<Row> AddSpec(List<int> specIds, List<bool> defects, List<decimal> numArr, Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap)
        {
            //模板行
            Element tplTr = Q("#goods_list_temp >tr");
            Element selTr = null;
            //错误提示
            List<Row> errorList = new List<Row>();
            string goodsInfo = string.Empty;

            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i];
                int defect = 0;
                if (defects[i])
                {
                    defect = 1;
                }
                GoodsSpecBriefInfo goodsSpecInfo = goodsSpecMap[specId];
                goodsInfo = "货品名称:" + goodsSpecInfo.GoodsName + ",规格名称：" + goodsSpecInfo.SpecName;
                //是否存在
                Element tr = null;
                // Without duplicates allowed, the existing row is found by spec and defect,
                // including a row marked deleted.
                if (!allowSameGoods)
                {
                    tr = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-defect={1}]", specId, defect));
                }
                if (tr == null)
                {
                    // Source-line membership is checked unless the type is 21 with no source
                    // order, or mask is non-zero. A null srcOrderInfo ends the whole method and
                    // returns only the errors collected so far.
                    if (srcOrderType != 21 || srcOrderId != 0)
                    {
                        //遍历订单明细判断该货品是否属于异常货品
                        if (mask == 0)
                        {
                            if (srcOrderInfo == null)
                            {
                                Alert("业务单据信息不能为空");
                                return errorList;
                            }
                            int orderDetail = 0;
                            foreach (object o in srcOrderInfo)
                            {
                                IDictionary<string, object> map = (IDictionary<string, object>)o;
                                int id = (int)map["spec_id"];
                                if (id == specId)
                                {
                                    orderDetail++;
                                }

                            }
                            if (orderDetail == 0 && srcOrderId != 0)
                            {
                                RecordError(errorList, goodsInfo, "添加货品为非源单据的货品或该货品无需出库");
                                continue;
                            }
                        }

                    }
                    //获取货品信息
                    Row rs = DB.Row("wms.stockout.Base.getStockSpecInfoAdapterHasReserveNum", warehouseId, specId, defect, srcOrderId, srcOrderType);

                    // No stock row for this warehouse records an error and moves to the next spec.
                    if (rs != null)
                    {
                        // New rows are cloned from the hidden template, bound to the stock query
                        // result, and marked both changed and new.
                        tr = tplTr.Clone().AppendTo(Q("#goods_list")).Bind(rs, string.Empty, "wms.stockout.Base.getStockSpecInfoAdapterHasReserveNum").SetAttr("changed", 1).SetAttr("new", 1);
                        // 重量管理规则非强制单时实际重量直接清零禁止修改
                        if (!showStockActualWeightManageRules
                            || ExtensionMethods.ToInteger(rs["wms_process_mask"]) != 1024
                            || stockActualWeightManageRules == 0
                            || stockActualWeightManageRules == 2)
                        {
                            //实际重量默认为0,此时不能编辑
                            if (tr.Field("actual_weight") != null)
                            {
                                // Actual weight stays editable only when the rule display is on,
                                // the stock row's wms_process_mask is 1024, and the rule is
                                // neither 0 nor 2. Otherwise it is zeroed, disabled and flagged
                                // with tr_disable, which OnMenuCopyGoods honours.
                                tr.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                                tr.SetData("tr_disable", 1);
                            }
                        }
                        // Serial-managed rows start at zero and grow as serials are scanned.
                        if (ExtensionMethods.ToInteger(rs["sn_type"]) == 1)
                        {
                            tr.Field("num").SetValue(ModelUtils.ZeroNum);
                        }
                        else
                        {
                            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                        }
                        // RefreshTr sets num2 from the new num and recolours the row.
                        RefreshTr(tr);
                        selTr = tr;
                        SelectTableRow(tr);

                        //出库完重量 重新计算预计出库总重量
                        if (tr.Exists("td[field='estimated_total_weight']"))
                        {
                            // Here the estimated weight per unit comes from row data, not from a
                            // cell.
                            decimal estimatedGoodsWeight = tr.GetData("estimated_goods_weight", 0.0M);
                            tr.Field("estimated_total_weight").SetValue(decimal.Round(Convert.ToDecimal((tr.Field("num").Value).ToDecimal(0) * estimatedGoodsWeight), 4));

                        }
                        if (tr.Exists("td[field='actual_average_weight']"))
                        {
                            decimal actualWeight = tr.Field("actual_weight").DecimalValue;
                            try
                            {
                                tr.Field("actual_average_weight").SetValue(decimal.Round(actualWeight / (tr.Field("num").Value).ToDecimal(0), 4));
                            }
                            catch (DivideByZeroException e)
                            {
                                tr.Field("actual_average_weight").SetValue(ModelUtils.ZeroNum);
                            }
                        }
                    }
                    //新记录  不是该仓库货品
                    else
                    {
                        RecordError(errorList, goodsInfo, "不是该仓库货品");
                        continue;
                    }
                }
                else
                {
                    // Reusing a row revives it if it was deleted. New num is the old num plus the
                    // added quantity; for example 3 plus 2 gives 5. A revived row starts from 0,
                    // so it gets 2, and a serial-managed row stays at 0.
                    bool isDeleted = tr.AttrExists("deleted");
                    tr.RemoveAttr("deleted");
                    int sn_type = tr.GetData("sn_type", 0);
                    Element field = tr.Field("num");
                    decimal newNum = 0;
                    if (isDeleted || sn_type == 1)
                    {
                        newNum += 0;
                    }
                    else
                    {
                        newNum += field.DecimalValue;
                    }
                    if (sn_type == 1)
                    {
                        newNum += 0;
                    }
                    else
                    {
                        newNum += numArr[i];
                    }
                    field.SetValue(ModelUtils.ToGoodsNum(newNum));
                    RefreshTr(tr);
                    selTr = tr;
                    SelectTableRow(tr);
                    tr.SetAttr("changed", 1).ScrollToView();
                }
            }
            // Only the last row touched gets the full quantity recompute and the goods total; the
            // other rows got RefreshTr.
            if (selTr != null)
            {
                listViewItemSetChecked(selTr);
                OnEditNumChange(selTr.Field("num"));
            }
            return errorList;
        }

        private void RecordError(List<Row> errorList, string goodsInfo, string errorMsg)
        {
            string[] values = { "goods_info", "error_info" };
            String[] vStrs = { goodsInfo, errorMsg };
            Row row = new Row(values, vStrs);
            errorList.Add(row);
        }

        //刷新tr。设置数量时 辅助单位转换
        protected void RefreshTr(Element tr)
        {
            // Rows with an invalid quantity are left untouched.
            if (tr.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
            {
                return;
            }
            string unitName = tr.Field("base_unit_name").StringValue;

            // A base unit named "无" locks the unit selector and forces ratio 1.00, so num2 equals
            // num.
            if (unitName == "无")
            {
                tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                tr.Field("unit_ratio").SetValue("1.00");
            }
            decimal num = tr.Field("num").DecimalValue;
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio.Equals(0))
            {
                unitRatio = 1;
            }
            // For example, num 36 with ratio 12 gives num2 3.
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / unitRatio));
            CheckStockAvalable(tr);
        }

        [Click("#btn_add_goods")]
        protected void OnClickAddGoods()
        {
            // The add goods button opens the same spec picker as the context menu.
            OnClickAddSpec();
        }
        /// <summary>
        /// 扫描箱码
        /// </summary>
        [Click("#btn_pack_barcode")]
        private void OnClickPackBarcode()
        {
            // Takes the warehouse from the dropdown rather than the warehouseId field.
            int warehouseId = this.Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            //扫描箱码后会自动往出库清单里添加对应货品
            Element element = Q("#edt_pack_barcode");
            string packNo = element.StringValue.Trim();
            if (string.IsNullOrEmpty(packNo))
            {
                Alert("箱码不能为空");
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // The input is cleared before the lookup, so every outcome needs a fresh scan.
            element.SetValue(string.Empty);
            Row row = DB.Row("wms.GoodsPack.scan", warehouseId, packNo);
            if (row == null)
            {
                Alert("箱码不存在");
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }
            int status = row["status"].ToInteger();
            // Only packs with status 2 can be added.
            if (status != 2)
            {
                Alert("箱码不是已入库状态");
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // The pack number must also resolve to goods in this warehouse, otherwise nothing is
            // added.
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, packNo, true, false, warehouseId);
            if (info == null )
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            //箱码已经扫描了，就不需要再扫描；由于没有显示已扫描的箱码清单，所以如果已扫描的箱码，还可以扫描，所以加多这个检验
            object packNo1 = row["pack_no"];
            List<Element> packNoTr = A(string.Format("#stock_pack_list > tr:not([deleted])[data-pack_no={0}]", packNo1));
            if (packNoTr.Count > 0)
            {
                Alert("该箱码已存在");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            //添加单据中对应的货品数量增加箱码中对应的数量
            object specId = row["spec_id"];
            List<Element> GoodsListTr = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", specId));
            // A pack can only raise a row that is already in the list; it never creates one.
            if (GoodsListTr.Count == 0)//出库单中没有对应的货品
            {
                Alert("该货品不存在");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (GoodsListTr.Count != 0)//出库单中有对应的货品
            {
                Element tr = GoodsListTr[0];
                // The first live row of the spec receives the pack quantity, capped by expect_num.
                // For example, 4 plus a pack of 10 against 12 expected is refused.
                decimal num = (tr.Field("num").Value).ToDecimal(0) + row["num"].ToDecimal(0);
                decimal expectNum = (tr.Field("expect_num").Value).ToDecimal(0);
                if (num > expectNum)
                {
                    Alert("该货品数量已经大于预期数量");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }

                tr.Field("num").SetValue(num);
                //将箱码数据添加到序列号中
                Q("#stock_pack_list_temp > tr").Clone().AppendTo(Q("#stock_pack_list")).Bind("wms.GoodsPack.getPackByPackId", row["pack_id"]);

                OnEditNumChange(tr.Field("num"));

                tr.SetAttr("changed", 1);
            }
        }
        /// <summary>
        /// 扫描货品条码
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            // Scanning requires a warehouse and passes it to ScanBarcode.
            this.ScanBarcode(warehouseId);
        }

        /// <summary>
        /// Warns, before one scanned unit is added, when that unit would take the spec past
        /// avaliableNum. Returns false only when the user chooses return; type 9 always passes. It
        /// reads the specId and defect fields, not the row, to consult noShowList.
        /// </summary>
        public Boolean CheckStockoutNum(Element tr, String goodsName, decimal avaliableNum)
        {
            //转储出库单的出库数量不需要小于可销售数量
            if (srcOrderType == 9)
            {
                return true;
            }

            List<Row> errorList = new List<Row>();
            String[] values = { "goods_name", "error" };
            String[] vStrs = { goodsName.ToString(), "出库量大于可出库量" };
            Row row = new Row(values, vStrs);

            // A pair the user already continued past is not prompted again.
            for (int i = 0; i < noShowList.Count; i++)
            {
                Dictionary<String, Object> map = noShowList[i];
                if (map["spec_id"].Equals(specId) && map["defect"].Equals(defect))
                {
                    return true;
                }
            }
            // With no row yet, adding one unit needs at least 1 available.
            if (tr == null)
            {
                if (avaliableNum < 1)
                {
                    errorList.Add(row);
                }
            }
            else
            {
                decimal sumNum = getSumNum(tr.GetData("spec_id", 0), tr.Field("defect").IntegerValue);
                // For an existing row, the whole current sum plus one unit is compared. For
                // example, a sum of 4 against 5 available passes, and a sum of 5 fails because 6
                // exceeds 5.
                decimal numAfterAdd = sumNum.ToDecimal(0) + 1;
                if (avaliableNum < numAfterAdd)
                {
                    errorList.Add(row);
                }
            }

            if (errorList.Count > 0)
            {
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }

                ErrorListParams windowParams = new ErrorListParams();
                windowParams.Title = "列表";
                windowParams.Buttons = new TupleList(){
                                                {"btn_break", "返回"},
                                                {"stock_out_edit_btn_continue", "继续"},
                                                };
                windowParams.Click = unblockErrorHandle;//关闭窗口回调函数
                windowParams.Head = new TupleList(){
                                        {"goods_name", "货品名称"},
                                        {"error", "错误原因"}};
                windowParams.Rows = errorList;

                int result = DoModal<ErrorListWindow, ErrorListParams>(null, windowParams);
                // Result 7 comes from the return button in unblockErrorHandle.
                if (result == 7)
                {
                    return false;
                }
                // Continuing records the pair so later scans of the same spec and defect skip this
                // prompt.
                noShowList.Add(new Dictionary<String, Object> { 
                { "spec_id" , specId},
                { "defect" , defect}
                });
            }
            // A null row simply returns true from CheckStockAvalable.
            CheckStockAvalable(tr);
            return true;
        }

        //当预出库数量大于可销售库存 框变红
        public Boolean CheckStockAvalable(Element tr)
        {
            //增加判空操作，不然有时候一键添加任意货品明细时 扫描可销售库存为0的货品会闪退
            if (tr == null)
            {
                // Null is treated as within stock.
                return true;
            }

            // Red marks a row whose spec and defect total across all live rows exceeds this row's
            // available number. For example, 7 summed against 6 available turns red; otherwise the
            // row turns white.
            decimal sumNum = getSumNum(tr.GetData("spec_id", 0), tr.Field("defect").IntegerValue);
            decimal avaliableNum = (tr.Field("avaliable_num").Value).ToDecimal(0);
            if (sumNum > avaliableNum)
            {
                tr.SetStyleAttr("background", "red");
                return false;
            }
            else
            {
                tr.SetStyleAttr("background", "white");
                return true;
            }
        }

        /// <summary>
        /// Marks a row whose num exceeds expect_num and alerts once. An expected quantity of 0
        /// means no limit, so the mark is removed. For example, num 13 against 12 expected is
        /// marked.
        /// </summary>
        public virtual void CheckStockoutNum(Element tr, Boolean isAlert, Boolean isUpdate)
        {

            decimal num = tr.Field("num").DecimalValue;
            decimal expectNum = tr.Field("expect_num").DecimalValue;
            if (expectNum == 0 || num <= expectNum)
            {
                tr.RemoveAttr("is_more", isUpdate);
                return;
            }
            tr.SetAttr("is_more", isUpdate);

            //是否质检单检验
            if (!isCheckNum && isAlert && !nowAlert)
            {
                // nowAlert is raised while the modal alert is open, so calls made before it closes
                // do not stack further alerts.
                nowAlert = true;

                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                Alert("出库数量超出预期数量，请确认");
                nowAlert = false;
            }
        }

        /// <summary>
        /// Static, so the guard is shared by every instance of every subclass in the process.
        /// </summary>
        static Boolean nowAlert = false;

        protected void ScanBarcode(int warehouseId)
        {

            // Looks up a scanned barcode and either creates a row for the spec or adds the
            // barcode's unit count to an existing row, with sounds when voice is on. The input is
            // cleared first, so each scan starts empty.
            String barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);

            if (barcode == string.Empty)
            {
                //声音提示不能为空;
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // Barcodes that match nothing, or that match a suite, are refused.
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true, false, 0, false);
            if (info == null)
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            if (info.IsSuite)
            {
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // TargetNum is the unit count the barcode stands for, and it is what gets added to an
            // existing row.
            int id = info.TargetId;
            int targetNum = info.TargetNum;

            // 在页面的列表中寻找
            Element tr = null;
            // Without duplicates allowed, the first row of the spec of any defect is used, even a
            // deleted one. With duplicates, a single live row is used, several live rows need
            // exactly one of them checked, and with none live the first deleted row is revived.
            if (!allowSameGoods)
            {
                tr = Q(String.Format("#goods_list > tr[data-spec_id={0}]", id));
            }
            else
            {
                List<Element> sameTr = FindAll(String.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", id));
                if (sameTr.Count == 1)
                {
                    tr = sameTr[0];
                }
                else if (sameTr.Count > 1)
                {
                    //若存在多行货品选中状态的货品，处理被选中的那行货品数量
                    sameTr = sameTr.FindAll((e) =>
                        {

                            return (e.GetState(ElementState.STATE_CHECKED));
                        });
                    if (sameTr.Count == 0)
                    {
                        Alert("该货品在页面中存在多条，请选中要添加数量的行");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;

                    }
                    else if (sameTr.Count > 1)
                    {
                        //存在多个已选中
                        Alert("请不要同时选中多行货品");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;

                    }
                    tr = sameTr[0];
                }
                else if (sameTr.Count == 0)
                {
                    //不存在未删除的货品。看看有没有被删除了的相同货品
                    sameTr = FindAll(String.Format("#goods_list>tr[deleted][data-spec_id={0}]", id));
                    if (sameTr.Count >= 1)
                    {
                        tr = sameTr[0];
                    }
                }
            }

            //不是已添加的货品
            if (tr == null)
            {
                // The source-line check is skipped when the type is 21 or 5 with no source order,
                // or when mask is non-zero.
                if ((srcOrderType != 21 && srcOrderType != 5) || srcOrderId != 0)
                {
                    //遍历订单明细判断该货品是否属于异常货品
                    if (mask == 0)
                    {
                        if (srcOrderInfo == null)
                        {
                            Alert("业务单据信息不能为空");
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                        int orderDetail = 0;
                        foreach (object item in srcOrderInfo)
                        {
                            IDictionary<string, object> map = (IDictionary<string, object>)item;
                            int id1 = (int)map["spec_id"];
                            if (id1 == id)
                            {
                                orderDetail++;
                            }
                        }
                        if (orderDetail == 0 && srcOrderId != 0)
                        {
                            Alert("添加货品为非源单据的货品或该货品无需出库");
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                    }
                }


                // A new row is always fetched as non-defective. A barcode counting more than one
                // unit overrides the row's num before binding.
                Row row = DB.Row("wms.stockout.Base.getStockSpecInfoAdapterHasReserveNum", warehouseId, id, 0, srcOrderId, srcOrderType);

                if (row != null)
                {
                    if (targetNum != 1)
                    {
                        row["num"] = targetNum;
                    }

                    // The fields must be set before CheckStockoutNum, which reads them instead of
                    // the row.
                    specId = id;
                    defect = CommonUtil.ExtensionMethods.ToInteger(row["defect"]);
                    if (!this.CheckStockoutNum(tr, row["goods_name"].ToString(), row["avaliable_num"].ToDecimal(0)))
                    {
                        return;
                    }

                    // The new row is built like in AddSpec, including the actual weight lock rule.
                    Element element = Q("#goods_list_temp > tr").Clone();
                    element.AppendTo(Q("#goods_list")).Bind(row, string.Empty, "wms.stockout.Base.getStockSpecInfoAdapterHasReserveNum").SetAttr("changed", 1).SetAttr("new", 1);
                    // 重量管理规则非强制单时实际重量直接清零禁止修改
                    if (!showStockActualWeightManageRules
                            || ExtensionMethods.ToInteger(row["wms_process_mask"]) != 1024
                                || stockActualWeightManageRules == 0
                                || stockActualWeightManageRules == 2)
                    {
                        //实际重量默认为0,此时不能编辑
                        if (element.Field("actual_weight") != null)
                        {
                            element.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                            element.SetData("tr_disable", 1);
                        }
                    }
                    RefreshTr(element);

                    SelectTableRow(element);

                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("s");
                    }

                    // Recomputes weights and totals for the new row.
                    OnEditNumChange(element.Field("num"));
                }
                else
                {
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                }
                listViewItemSetChecked(tr);

            }
            //以前 添加过的货品
            else
            {
                // An existing row is revived, checked for stock, and raised by TargetNum. For
                // example, 3 plus a barcode of 2 units gives 5. A deleted row restarts from 0, and
                // a serial-managed row stays at 0.
                bool isDeleted = tr.AttrExists("deleted");
                tr.RemoveAttr("deleted");
                specId = id;
                defect = tr.Field("defect").IntegerValue;
                if (!this.CheckStockoutNum(tr, tr.Field("goods_name").StringValue, tr.Field("avaliable_num").DecimalValue))
                {
                    return;
                }

                int sn_type = tr.GetData("sn_type", 0);
                Element field = tr.Field("num");
                decimal tempNum = 0;
                if (isDeleted || sn_type == 1)
                {
                    tempNum += 0;
                }
                else
                {
                    tempNum += field.DecimalValue;
                }
                if (sn_type == 1)
                {
                    tempNum += 0;
                }
                else
                {
                    tempNum += targetNum;
                }
                field.SetValue(ModelUtils.ToGoodsNum(tempNum));

                RefreshTr(tr);

                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("s");
                }
                listViewItemSetChecked(tr);
                tr.SetAttr("changed", 1).ScrollToView();
                // Runs the over-expected check after the row's num has been raised.
                this.CheckStockoutNum(tr, true, false);
                OnEditNumChange(tr.Field("num"));
            }
        }

        /**
         * 删除单品
         */
        [DblClickTR("#goods_list"), Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Deleting is blocked silently for a saved order with status 50 or more.
            if (this.stockoutId > 0 && orderStatus >= 50)
            {
                return;
            }

            Element goodsList = Q("#goods_list");
            if (goodsList.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            //判断是否 去掉隐藏列表的标识
            updateShowList(1);
            // Rows backed by a rec_id or a source line are kept and marked deleted, so OrderSave
            // can send their ids and a later add can revive them. The earlier updateShowList call
            // must run first because it selects checked rows, and this loop clears the checked
            // state.
            goodsList.ForEach(delegate(Element element)
            {
                //删除从数据库查出来的货品数据
                if (element.RecId() != 0 || element.GetData("src_order_detail_id", 0) != 0)
                {
                    element.SetAttr("deleted", string.Empty, false)
                       .SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1, false);
                }
            }, "tr:not(.header):checked");

            // Rows that exist only on screen are destroyed outright.
            Q("#goods_list").A(":root>tr[bDeleted]").ForEach(delegate(Element e)
            {
                e.Destroy(false, false);
            });
            OnUpdateGoodsCount();
            // The update is followed by the list's fix_seq script call, and the serial list is
            // emptied because the checked row is gone.
            goodsList.Update().Xcall("fix_seq");
            Q("#stockout_sn_list").ListViewClear();
        }

        /// <summary>
        /// 录入序列号
        /// </summary>
        [Click("#btn_serial")]
        private void OnScanSerial()
        {
            // Records one scanned serial against a goods row, adds one unit to it, and adds the
            // serial's weight. A warehouse and a non-empty serial are required.
            if (warehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            Element element = Q("#serial_number");
            String barcode = element.StringValue.Trim();
            element.SetValue(string.Empty);
            if (barcode == string.Empty)
            {
                Alert("序列号编码不能为空");
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }

            bool saveOrder = false;
            // Any live row without a rec_id forces a save first, because serial details are stored
            // under a saved detail id.
            Q("#goods_list").ForEach(delegate(Element goodsTr)
            {
                if (goodsTr.RecId() <= 0)
                {
                    saveOrder = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header)");
            if (saveOrder)
            {
                if (!OrderSave(false, false))
                {
                    return;
                }
            }

            int id = 0;
            Element targetTr = null;

            // An unknown serial is accepted only for source type 2. It is then created for the
            // selected row, when that row has sn_type 2.
            IDictionary<string, object> sn = (IDictionary<string, object>)DB.Call("wms.stockout.Base.getSN", barcode);
            if (sn == null)
            {
                //货品没有添加sn的时候 手动添加sn
                if (srcOrderType == 2)
                {
                    targetTr = Q("#goods_list").SelectedRow();
                    if (targetTr == null)
                    {
                        Alert("请选择货品");
                        return;
                    }
                    if (targetTr.GetData("sn_type", 0) == 2)
                    {
                        int specId = targetTr.GetData("spec_id", 0);
                        Dictionary<string, object> param = new Dictionary<string, object>()
                            {
                                {"sn" , barcode },
                                {"sn_type" , 2},
                                {"spec_id" , specId },
                                {"defect" , targetTr.Q("[field='defect']").BoolValue},
                                {"warehouse_id" , warehouseId}
                            };
                        id = (int)DB.Call("wms.stockout.Base.insertSn", param);
                    }
                }
                else
                {
                    Alert("序列号不存在");
                    return;
                }

            }
            else
            {
                int specId = sn["spec_id"].ToInteger();
                // A known serial finds its row by spec through chooseTr, which may revive a
                // deleted row.
                targetTr = chooseTr(specId);
            }

            if (targetTr == null)
            {
                Alert("无对应货品");
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }

            int snType = targetTr.GetData("sn_type", 0);
            // Type 2 accepts any serial-managed row and reuses an existing serial's rec_id for
            // sn_type 2. Other types accept only sn_type 1.
            if (this.srcOrderType == 2)
            {
                if (snType == 0)
                {
                    Alert("所选货品没有启用序列号管理");
                    element.SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (snType == 2 && sn != null)
                {
                    id = sn["rec_id"].ToInteger();
                }
            }
            else
            {
                if (snType != 1)
                {
                    Alert("所选货品没有启用序列号管理");
                    element.SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }

            // The row must already be saved; its rec_id becomes the stockout_detail_id.
            int detailId = targetTr.RecId();
            if (detailId <= 0)
            {
                Alert("货品不存在");
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }
            int specId1 = targetTr.GetData("spec_id", 0);
            // For sn_type 1 the serial id comes from the stock-out scan lookup. A database error,
            // or no matching serial, stops here.
            if (snType == 1)
            {
                StockGoodsBriefInfo snInfo;
                try
                {
                    snInfo = StockGoodsFacade.stockoutScanNo(this, warehouseId, barcode, null, false, false);
                }
                catch (DbException e)
                {
                    Alert(e.ToString());
                    return;
                }
                if (snInfo == null || snInfo.SnId == 0)
                {
                    Alert("未找到满足条件的序列号");
                    return;
                }
                id = snInfo.SnId;
            }
            //累加序列号的重量
            if (targetTr.Field("actual_weight") != null)
            {
                // A serial not found in the lookup contributes no weight.
                decimal actualWeight = targetTr.Field("actual_weight").DecimalValue;
                decimal snActualWeight = sn == null ? 0 : sn["weight"].ToDecimal(0);
                targetTr.Field("actual_weight").SetValue(decimal.Round(Convert.ToDecimal((actualWeight + snActualWeight).ToDecimal(0)), 4));
            }
            try
            {
                Dictionary<String, Object> param = new Dictionary<String, Object>()
                {
                    {"sn_id" , id },
                    {"stockout_id" , this.stockoutId },
                    {"spec_id" , specId1 },
                    {"stockout_detail_id" , detailId},
                    {"warehouse_id" , warehouseId },
                    {"sn_no" , barcode},
                    {"sn_type" , snType},
                    {"src_order_type" , srcOrderType}
                };
                // A database error here shows the exception and leaves the quantity unchanged.
                DB.Call("wms.stockout.Base.insertSnDetail", param);
            }
            catch (DbException e)
            {
                ShowException(e);
                element.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // The serial list is rebound for the target row before the count goes up.
            Q("#stockout_sn_list").DbPageBind("wms.stockout.Base.getSnDetail", detailId, string.Empty);
            decimal num = (targetTr.Field("num").DecimalValue);
            // Each serial adds exactly one unit. num2 follows as num / ratio, with a ratio of 0
            // treated as 1.
            num += new decimal(1);
            targetTr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            decimal unitRatio = targetTr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
            {
                unitRatio = 1;
            }
            targetTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / unitRatio));
            targetTr.SetAttr("changed", 1);
            OnEditNumChange(targetTr.Field("num"));
            listViewItemSetChecked(targetTr);
            if (this.srcOrderType == 21)
            {
                //保存单据，重新获取最新的添加的序列号
                OrderSave(false, false);
            }
        }

        /// <summary>
        /// Finds the row a serial belongs to by spec. When the row is ambiguous it alerts, plays
        /// the failure sound and returns null. Without duplicates allowed, the first row of the
        /// spec is returned even if it is deleted.
        /// </summary>
        private Element chooseTr(int id)
        {
            Element result = null;
            if (!allowSameGoods)
            {
                result = Q(String.Format("#goods_list > tr[data-spec_id={0}]", id));
            }
            else
            {

                List<Element> sameTrs = FindAll(String.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", id));
                if (sameTrs.Count == 1)
                {
                    result = sameTrs[0];
                }
                else if (sameTrs.Count > 1)
                {
                    sameTrs = sameTrs.FindAll((o) =>
                    {
                        return (o.GetState(ElementState.STATE_CHECKED));
                    });
                    if (sameTrs.Count == 0)
                    {
                        Alert("该货品在页面中存在多条，请选中要添加数量的行");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return result;

                    }
                    else if (sameTrs.Count > 1)
                    {
                        //存在多个已选中
                        Alert("请不要同时选中多行货品");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return result;

                    }
                    result = sameTrs[0];
                }
                else if (sameTrs.Count == 0)
                {
                    sameTrs = FindAll(String.Format("#goods_list>tr[deleted][data-spec_id={0}]", id));
                    if (sameTrs.Count >= 1)
                    {
                        result = sameTrs[0];
                        // Unlike ScanBarcode, this lookup revives a deleted row right away.
                        result.RemoveAttr("deleted");
                    }

                }

            }
            return result;
        }

        [SelectChanged("#warehouse_list")]
        private void OnSelecWarehouse(Element e)
        {
            // A warehouse change is refused while the serial list has more than one child.
            if (Q("#stockout_sn_list").ChildrenCount > 1)
            {
                Alert("更换仓库,请先删除已经录入的序列号");
                return;
            }
            warehouseId = e.IntegerValue;
            // For every type except 5, saved rows are marked deleted and unsaved rows are flagged
            // for destruction, since their stock belonged to the old warehouse. Type 5 keeps its
            // rows as they are.
            if (this.srcOrderType != 5)
            {
                //更换仓库的时候保留data-rec_id，因为明细行的数据库表记录的出库明细id和修改仓库没有关系
                ForEach(delegate(Element element)
                {
                    if (element.RecId() != 0)
                    {
                        element.SetAttr("deleted", string.Empty)
                           .SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1);
                    }
                }, "#goods_list>tr:not(.header)");
            }
            // Flagged rows are destroyed before the subclass reloads rows for the new warehouse.
            Q("#goods_list").A(":root>tr[bDeleted]").ForEach(delegate(Element o)
            {
                o.Destroy(true);
            });

            OnChangeWarehouse();
            // The choice is remembered per source type in the local settings store, and the total
            // is recomputed afterwards.
            LDB.Cfg["stockout_warehouse_" + srcOrderType] = e.Value;
            OnUpdateGoodsCount();
        }

        /** 使用默认货位 **/
        [MouseClick("#zone_popup > option[data-zone_id]")]
        private void OnClickUseDefaultPosition(Element btn)
        {
            // Applies a zone's default positions to every row after confirmation. zoneId and
            // zone_type come from the popup option that refZone built.
            int zoneId = btn.GetData("zone_id", 0);
            if (zoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }
            if (!Confirm("确定将所有出库货位都设置成默认货位吗?"))
            {
                return;
            }
            this.zoneId = zoneId;
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            // Every row's position is cleared first, so rows without a default end up empty. Each
            // row's spec and defect is collected for the query.
            foreach (Element tr in Q("#goods_list").Rows())
            {
                Dictionary<string, object> data = tr.Fields(true, "spec_id", "defect");
                specList.Add(data);
                tr.SetData("position_id", 0).SetAttr("changed", string.Empty);
                tr.Field("position_no").SetValue(string.Empty);
            }
            //获取到默认货位数据后先清空再将数值赋给每一行的数据
            int zoneType = btn.AttrInt("zone_type");
            RowSet r = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach (Row row in r)
            {
                int specId = (int)row["spec_id"];
                bool defect = CommonUtil.ExtensionMethods.ToBool(row["defect"]);
                int positionId = (int)row["position_id"];
                string positionNO = (string)row["position_no"];
                // Each default result goes to every row with the same spec and defect, together
                // with the zone type.
                Q("#goods_list").ForEach(delegate(Element tr)
                {
                    if (tr.Field("defect").BoolValue == defect)
                    {
                        tr.SetData("position_id", positionId);
                        tr.Field("position_no").SetValue(positionNO);
                        tr.SetData("zone_type", zoneType);
                        tr.SetAttr("changed", string.Empty);
                    }
                }, string.Format("[data-spec_id={0}]", specId));

            }
            //检查数值
            foreach (Element tr in Q("#goods_list").Rows())
            {
                string positionNO = tr.Field("position_no").StringValue;
                // Rows left without a position are shaded pink and lose their zone type; the
                // others are cleared of colour.
                if (string.IsNullOrEmpty(positionNO))
                {
                    tr.Q(".position_no").SetStyleAttr("background-color", "#FFB5C5");
                    tr.SetData("zone_type", 0);
                }
                else
                {
                    tr.Q(".position_no").SetStyleAttr("background-color", "transparent");
                }
            }
            // Stock is re-read for the zone group matching the chosen zone type.
            if (zoneType.Equals(5))
            {
                refreshAvaliableNum(true);
            }
            else
            {
                refreshAvaliableNum(false);
            }

        }

        [Command("#zone_mnu>li[data-zone_id]")]
        private void OnUseDefaultPositionMnu(Element e)
        {
            // Menu version for the checked rows only. It needs a checked row, leaves zone_type
            // unchanged, and always refreshes the zone type 5 group.
            int zoneId = e.GetData("zone_id", 0);
            if (zoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }
            if (!Confirm("确定将所选择的出库货位都设置成默认货位吗?"))
            {
                return;
            }
            this.zoneId = zoneId;
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            Element curTr = Q("#goods_list > tr:checked");
            if (curTr == null)
            {
                Alert("请选择货品!");
                return;
            }
            ForEach(delegate(Element element)
            {
                Dictionary<string, object> data = element.Fields(true, "spec_id", "defect");
                specList.Add(data);
                element.SetData("position_id", 0).SetAttr("changed", string.Empty);
                element.Field("position_no").SetValue(string.Empty);
            }, "#goods_list > tr:checked:not(.header)");
            RowSet r = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach (Row row in r)
            {
                int specId = (int)row["spec_id"];
                bool defect = CommonUtil.ExtensionMethods.ToBool(row["defect"]);
                int positionId = (int)row["position_id"];
                string positionNO = (string)row["position_no"];
                Q("#goods_list").ForEach(delegate(Element tr)
                {
                    if (tr.Field("defect").BoolValue == defect)
                    {
                        tr.SetData("position_id", positionId);
                        tr.Field("position_no").SetValue(positionNO);
                        tr.SetAttr("changed", string.Empty);
                    }
                }, string.Format("[data-spec_id={0}]", specId));

            }
            foreach (Element tr in Q("#goods_list").Rows())
            {
                string positionNO = tr.Field("position_no").StringValue;
                if (string.IsNullOrEmpty(positionNO))
                {
                    tr.Q(".position_no").SetStyleAttr("background-color", "#FFB5C5");
                }
                else
                {
                    tr.Q(".position_no").SetStyleAttr("background-color", "transparent");
                }
            }
            refreshAvaliableNum(true);
        }

        [Click("[import_code='stockout_sn'] button")]
        void OnImportSN(Element btn)
        {
            // Serials are imported against a saved order, so the order is checked and saved first.
            if (!OrderCheck(false))
            {
                return;
            }

            //如果单据还没保存，先保存单据，再点击导入序列号
            if (!OrderSave(false, false))
            {
                return;
            }
            // After the import the order is reloaded and the total recomputed; source type 21 is
            // saved once more.
            object result = Q("[import_code=stockout_sn]").Import(stockoutId);
            LoadStockoutOrder(this.stockoutId);
            OnUpdateGoodsCount();

            if (this.srcOrderType == 21)
            {
                //保存单据，重新获取最新的添加的序列号
                OrderSave(false, false);
            }

            // A dictionary result is shown through ShowException.
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
            }
        }

        //批量导入货品
        [Click("[import_code='stockout_goods'] button")]
        void OnImportGoods(Element btn)
        {
            // Goods are imported into a saved order; a failed save or import stops the handler
            // before the reload.
            if (!OrderSave(false, false)) { return; }
            bool result = Q("[import_code=stockout_goods]").DirectImport("wms.stockout.Base.importStockoutGoods", stockoutId);
            if (!result) { return; }

            LoadStockoutOrder(this.stockoutId);
            refreshAvaliableNum(true);

        }

        /// <summary>
        /// Runs the given create delegate and keeps its return value as stockoutId, which switches
        /// later saves to updates.
        /// </summary>
        protected void CreateProcess(Func<Dictionary<string, object>, List<Dictionary<string, object>>, int, int> handler,
                                    Dictionary<string, object> orderParams,
                                    List<Dictionary<string, object>> goodsList, int createMode)
        {
            //创建出库单处理后将返回的stockoutId值传给原来定义好的stockoutId
            stockoutId = handler(orderParams, goodsList, createMode);
        }

        /// <summary>
        /// Runs the update delegate and discards its result.
        /// </summary>
        protected void UpdateProcess(Func<Dictionary<string, object>, List<Dictionary<string, object>>, List<int>, Boolean, Boolean> handler,
                                    Dictionary<string, object> orderParams,
                                    List<Dictionary<string, object>> goodsList,
                                    List<int> deleteList, Boolean bSubmit)
        {
            handler(orderParams, goodsList, deleteList, bSubmit);
        }

        /// <summary>
        /// Recolours the row and locks the unit selector with ratio 1.00 when the base unit is "无".
        /// Unlike RefreshTr, num2 is not recomputed.
        /// </summary>
        protected void changedAuxUnit(Element e)
        {
            CheckStockAvalable(e);
            string unitName = e.Field("base_unit_name").StringValue;
            if (unitName == "无")
            {
                e.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                e.Field("unit_ratio").SetValue("1.00");
            }
        }

        //一次性刷新所有货品的可销售数量
        //参数true表示货区类型为质检;false表示货区类型不为质检
        public void refreshAvaliableNum(Boolean isInspectZone = true)
        {
            // Refreshes avaliable_num only for live rows in one zone group: zone type 5 when
            // isInspectZone is true, every other zone type otherwise. Rows of the other group keep
            // their values.
            List<Dictionary<string, object>> specListForInspectZone = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> specListForNomalZone = new List<Dictionary<string, object>>();
            ForEach(delegate(Element e)
            {
                int zoneType = e.GetData("zone_type", 0);
                if (isInspectZone)
                {
                    //对质检货区的货品刷新
                    if (zoneType == 5)
                    {
                        decimal specId = e.GetData("spec_id", (decimal)0);
                        decimal defect = e.GetData("defect", (decimal)0);

                        Dictionary<string, object> data = new Dictionary<string, object>()
                    { { "spec_id" ,specId } , {"defect" , defect}};

                        if (!specListForInspectZone.Contains(data))
                        {
                            specListForInspectZone.Add(data);
                        }
                    }
                }
                else
                {
                    if (zoneType != 5)
                    {
                        decimal specId = e.GetData("spec_id", (decimal)0);
                        decimal defect = e.GetData("defect", (decimal)0);

                        Dictionary<string, object> data = new Dictionary<string, object>()
                    { { "spec_id" ,specId } , {"defect" , defect}};

                        if (!specListForNomalZone.Contains(data))
                        {
                            specListForNomalZone.Add(data);
                        }
                    }
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
            IList avaliableNumListForInspect = new List<IDictionary<string, object>>();
            IList avaliableNumListForNormal = new List<IDictionary<string, object>>();
            // Each group is queried once in a single batch, and only when it has rows.
            if (specListForInspectZone.Count > 0)
            {
                avaliableNumListForInspect = (IList)DB.Call("wms.StockSpec.queryAvailableNumHasReserveNumList", warehouseId, specListForInspectZone, srcOrderId, srcOrderType, true);
            }
            if (specListForNomalZone.Count > 0)
            {
                avaliableNumListForNormal = (IList)DB.Call("wms.StockSpec.queryAvailableNumHasReserveNumList", warehouseId, specListForNomalZone, srcOrderId, srcOrderType, false);
            }
            // Each row in the chosen group is reset to 0 and then set from the result entry whose
            // spec and defect match. A row with no matching entry shows 0.
            ForEach(delegate(Element e)
            {
                int zoneType = e.GetData("zone_type", 0);
                if (isInspectZone)
                {
                    if (zoneType == 5)
                    {
                        //还原可销售库存
                        e.Q("[field='avaliable_num']").SetValue(0);
                        decimal specId = e.GetData("spec_id", (decimal)0);
                        decimal defect = e.GetData("defect", (decimal)0);
                        for (int i = 0; i < avaliableNumListForInspect.Count; i++)
                        {
                            IDictionary<string, object> map = (IDictionary<string, object>)avaliableNumListForInspect[i];
                            int specId1 = map["spec_id"].ToInteger();
                            int defect1 = (map["defect"]).ToBool() ? 1 : 0;
                            if (specId == specId1 && defect == defect1)
                            {
                                e.Q("[field='avaliable_num']").SetValue(ModelUtils.ToGoodsNum((map["num"]).ToDecimal(0)));
                            }
                        }
                    }
                }
                else
                {
                    if (zoneType != 5)
                    {
                        //还原可销售库存
                        e.Q("[field='avaliable_num']").SetValue(0);
                        decimal specId = e.GetData("spec_id", (decimal)0);
                        decimal defect = e.GetData("defect", (decimal)0);
                        for (int i = 0; i < avaliableNumListForNormal.Count; i++)
                        {
                            IDictionary<string, object> map = (IDictionary<string, object>)avaliableNumListForNormal[i];
                            int specId1 = map["spec_id"].ToInteger();
                            int defect1 = (map["defect"]).ToBool() ? 1 : 0;
                            if (specId == specId1 && defect == defect1)
                            {
                                e.Q("[field='avaliable_num']").SetValue(ModelUtils.ToGoodsNum((map["num"]).ToDecimal(0)));
                            }
                        }
                    }
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
        }

        /// <summary>
        /// Signature shared by OnEditNumChange and OnEditAuxNumChange, so OnApply can re-run either
        /// one over the target rows.
        /// </summary>
        private delegate void RowChangeNotify(Element el);
    }
}
