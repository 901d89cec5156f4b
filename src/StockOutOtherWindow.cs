/*
 * Drives the window for creating, viewing and editing an "other" stock-out order, on top of the
 * shared editable stock-out window whose fields (warehouseId, srcOrderId, stockoutId, orderStatus,
 * mask, srcOrderInfo) it fills in. OnLoad either opens an existing order through
 * LoadStockoutOrder, or for a new order takes the warehouse id stored in local config under a key
 * built from the order type. Goods reach the list in three ways: binding a loaded order's details,
 * picking a source other-out order in a modal dialog, or importing rows. On import, valid rows are
 * merged into matching lines or cloned from a row template. OrderCreate and OrderUpdate pass the
 * collected order and goods to server calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

using Htmlayout;

using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    // 层离开方式取决于该层是什么类型, 不一定有EndDialog(). 所以在OnUnload()里做
    [Window(View="stock/stock_out/stock_out_other.html", Title = "其它出库开单", Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockOutOtherWindow : StockOutEditableWindow
    {
        /// <summary>
        /// Dialog listing failed import rows; it is kept here so OnUnload can close it together
        /// with this window.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Attaches the serial-number list to its server query before ShowSnList may display
            // it.
            Q("#stockout_sn_list").Xcall("attach", "wms.stockout.Base.getSnDetail");

            // Set before the config lookup below, because the new-order branch builds its
            // warehouse key from this value.
            srcOrderType = (int)StockoutType.STOCKOUT_TYPE_OTHER;

            if (LDB.Cfg.Get("stockout_other_show_sn", false))
            {
                this.ShowSnList();
            }

            Q("body").RemoveAttr("no_use_unit");

            Q("body").SetAttr("show_sn", true);
            // On this path, LoadStockoutOrder runs first, then the .edit_not_show elements are
            // revealed and the page is optionally made read-only.
            if (args != null) // 查看模式
            {
                LoadStockoutOrder(args.StockoutOrderId);
                this.ForEach(el => {
                    el.SetStyleAttr("display", "block");
                }, ".edit_not_show");
                if (args.IsReadonly)
                {
                    Q("body").SetState(ElementState.STATE_READONLY);
                }
                // Re-read from the warehouse list that LoadStockoutOrder has just bound.
                warehouseId = Q("#warehouse_list").IntegerValue;
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
            else // 新建
            {
                // The key is "stockout_warehouse_" followed by the integer value of srcOrderType.
                // A result of 0 means nothing is stored, so the list and zones are left untouched.
                warehouseId = LDB.Cfg.Get("stockout_warehouse_" + this.srcOrderType, 0);
                if (warehouseId != 0)
                {
                    Q("#warehouse_list").SetValue(warehouseId);
                    refZone(warehouseId);
                }
                
            }
            
            // Attached after the branch, so it applies to new and existing orders alike.
            // base.OnLoad runs last, after every field above is set.
            Q("#goods_list").Xcall("attach", "wms.stockout.OtherQuery.getDetailByOtherOutAdapter");

            base.OnLoad();
        }

        /// <summary>
        /// Closes the import error dialog with result 1 if an import opened one.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // The saved value is the checkbox state at the time of the event.
            LDB.Cfg["stockout_other_show_sn"] = e.BoolValue;
        }

        /// <summary>
        /// Binds the order header, copies the source id, status, warehouse and mask into the shared
        /// fields, binds the goods rows, then locks controls according to the status.
        /// </summary>
        protected override void LoadStockoutOrder(int id)
        {
            this.stockoutId = id;

            Element order_node = Q("#stockout_order_info");
            Row order = DB.Row("wms.stockout.OtherQuery.getAdapter", stockoutId);
            order_node.Bind(order);

            srcOrderId = order["src_order_id"].ToInteger();
            orderStatus = order["status"].ToInteger();
            warehouseId = order["warehouse_id"].ToInteger();

            this.mask = order["mask"].ToInteger();

            // Stock columns stay visible only while the order is created or picked. Any other
            // status sets no_show_stock.
            if(this.orderStatus != (int)StockoutStatus.STOCKOUT_STATUS_CREATED && this.orderStatus != (int)StockoutStatus.STOCKOUT_STATUS_PICKED)
            {
                Q("body").SetAttr("no_show_stock", true);
            }
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(order["goods_count"]));
            Q("#goods_list").DbBind("wms.stockout.Base.getDetail", stockoutId);

            // For a loaded order these controls are disabled whatever its status.
            this.ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#btn_select_order, #warehouse_list, .edit_not_show,#stockout_reason");

            // Any status other than created locks the header, hides the command bar, and disables
            // barcode entry and the per-row quantity, remark and widget cells.
            if (this.orderStatus != (int)StockoutStatus.STOCKOUT_STATUS_CREATED)
            {
                Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                this.ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED);
                }, "#goods_list td[field='remark'],#goods_list td[field='num2'],#goods_list td[field='num'],#goods_list widget");
            }

            this.ForEach(e =>
            {
                // Serial-number delete and entry are enabled only for a created order.
                e.ChangeState(!(this.orderStatus == (int)StockoutStatus.STOCKOUT_STATUS_CREATED), ElementState.STATE_DISABLED);
            }, "#btn_sn_delete,#serial_number");

            // Source details are fetched only when srcOrderInfo is still null, so an earlier
            // result is kept.
            if (srcOrderInfo == null)
            {
                this.getDetailByOtherOutAdapter();
            }
            // Only a created order is still editable, so only then are zones refreshed and each
            // row's weight cell and auxiliary unit adjusted.
            if (this.orderStatus == (int)StockoutStatus.STOCKOUT_STATUS_CREATED)
            {
                this.OnChangeWarehouse();
                foreach (Element tr in Q("#goods_list").Rows())
                {
                    // 关闭称重后还原数据
                    if (!this.showStockActualWeightManageRules || tr.GetData("wms_process_mask", 0).ToInteger() != (int) GoodsSpecMask.TYPE_IS_QUA_AUTOLOSS || this.stockActualWeightManageRules == 0 || this.stockActualWeightManageRules == 2)
                    {
                        // Reached when weighing rules are hidden, when the row lacks the auto-loss
                        // mask, or when the rule setting is 0 or 2. Rows without an actual_weight
                        // cell are skipped.
                        if (tr.Field("actual_weight") != null)
                        {
                            tr.Field("actual_weight").SetState(ElementState.STATE_DISABLED);
                            tr.SetData("tr_disable", 1);
                        }
                    }

                    // Runs for every row, whatever the weight check decided.
                    changedAuxUnit(tr);
                }
            }
        }

        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // The picker only offers source orders that are in the created or confirmed state.
            var p = new StockOtherOutSelectParams
            {
                Status = new int[] {
                    (int)OtherOutStatus.OTHER_OUT_STATUS_CREATED,
                    (int)OtherOutStatus.OTHER_OUT_STATUS_CONFIRMED
                },
                Mask = true
            };
            
            // Any result other than IDOK, such as a cancel, leaves the window as it was.
            if (DoModal<StockOtherOutSelectWindow, StockOtherOutSelectParams>(null, p) != IDOK)
            {
                return;
            }

            StockOtherOutOrderInfo info = p.SingleOtherOutOrderInfo;
            Element order_node = Q("#stockout_order_info");

            order_node.Field("src_order_no").SetValue(info.OtherOutOrderNo);
            order_node.Field("warehouse_id").SetValue(info.WarehouseId);
            order_node.Field("logistics_id").SetValue(info.LogisticsId);
            order_node.Field("logistics_no").SetValue(info.LogisticsNo);
            order_node.Field("remark").SetValue(info.Remark);
            // The reason is copied from the source order and then locked.
            order_node.Field("reason_id").SetValue(info.ReasonId).SetState(ElementState.STATE_DISABLED);

            this.srcOrderId = info.OtherOutOrderId;
            this.srcVersionId = info.VersionId;
            this.warehouseId = info.WarehouseId;
            // The mask is cleared to 0 for a newly picked source.
            this.mask = 0;

            Element goodsList = Q("#goods_list");
            // Rebinding replaces the goods rows with the lines of the picked source order.
            goodsList.DbBind("wms.stockout.OtherQuery.getDetailByOtherOutAdapter", srcOrderId);
            foreach (Element tr in goodsList.Rows())
            {
                // 关闭称重后还原数据
                if (!this.showStockActualWeightManageRules || tr.GetData("wms_process_mask", 0).ToInteger() != (int)GoodsSpecMask.TYPE_IS_QUA_AUTOLOSS || this.stockActualWeightManageRules == 0 || this.stockActualWeightManageRules == 2)
                {
                    if (tr.Field("actual_weight") != null)
                    {
                        // Unlike LoadStockoutOrder, this path also zeroes the actual weight of
                        // each affected row.
                        tr.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                        tr.SetData("tr_disable", 1);
                    }
                }

                changedAuxUnit(tr);
            }

            // Marks every non-header row with changed=1, the same flag that appended import rows
            // receive.
            goodsList.ForEach(e =>
            {
                e.SetAttr("changed", "1");
            }, ":root > tr:not(.header)");

            //出库仓库不可修改
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED);
            // Zones are refreshed for the source's warehouse before the goods count and available
            // quantities are recalculated.
            this.OnChangeWarehouse(); 
            this.OnUpdateGoodsCount();
            // Overwrites srcOrderInfo with the details of the newly picked source.
            getDetailByOtherOutAdapter();
            refreshAvaliableNum(true);
        }

        /// <summary>
        /// Refreshes zones for the current warehouse only; the goods rows stay as they are.
        /// </summary>
        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            this.Reset();
            // After the shared reset, zones are refreshed with warehouse id 0.
            this.refZone(0);
        }

        /// <summary>
        /// Clears the source id, fee, modified and reason fields, restores the warehouse list from
        /// the out_other_warehouse_id config entry, and re-enables the controls that loading or
        /// picking a source disabled.
        /// </summary>
        protected override void srcReset()
        {
            this.srcOrderId = 0;
            Q("#post_fee").SetValue(ModelUtils.ToAmount(0));
            Q("#modified").SetValue(string.Empty);
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("out_other_warehouse_id", 0));
            Q("#stockout_reason").SetValue(0);
            this.ForEach(e =>
            {
                // The first argument sets no state bits and the second clears the disabled bit.
                e.SetState(0, ElementState.STATE_DISABLED);
            }, "#btn_select_order, #warehouse_list, #stockout_reason");
        }

        [Click("[import_code='stockout_goods'] button")]
        void OnImportGoods(Element btn)
        {
            // Import needs a warehouse, because the import query is run against warehouseId.
            if(this.warehouseId == 0)
            {
                Alert("请选择出库仓库", false, "示例ERP旗舰版");
                return;
            }

            // Import is refused once the window holds a picked source or a saved order.
            if(this.srcOrderId > 0 || this.stockoutId > 0)
            {
                Alert("已引用单据，不允许导入货品", false, "示例ERP旗舰版");
                return;
            }
            
            // A null result ends the import with the goods list unchanged.
            RowSet rs = Q("[import_code=stockout_goods]").importQuery("wms.stockout.OtherQuery.importStockoutGoods", this.warehouseId);
            if (rs == null)
            {
                return;
            }

            //导入的错误的
            List<Row> errorList = new List<Row>();
            // Rows with a non-empty error_message are collected for the error dialog; the adding
            // loop below skips the same rows again.
            foreach (Row r in rs)
            {
                if (!r["error_message"].ToString().Equals(string.Empty))
                {
                    errorList.Add(r);
                }
            }
            // Shows the failed rows, keeps the dialog in errorWin, then asks whether to continue.
            // Declining leaves the goods list untouched.
            if (errorList.Count > 0)
            {
                //显示出库单错误原因
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList
                    {
                        { "spec_no", "商家编码" },
                        { "error_message", "失败原因" },
                        { "stock_num", "库存数量" },
                        { "defect_value", "是否残次品" },
                        { "expire_date_value", "有效期" },
                        { "num_value", "出库数量" },
                        { "batch_no", "批次" },
                        { "position_no", "货位编号" },
                        { "remark", "备注" }
                    },
                    RowTemplate = "#stockout_other_spec_error_num_temp",
                    Rows = errorList,
                });

                if (!Confirm("导入数据存在错误，是否继续导入正确的部分？", "示例ERP旗舰版"))
                {
                    return;
                }
            }

            Element goodsTable = Q("#goods_list");
            // New lines are cloned from this template row when an imported row matches no existing
            // line.
            Element tr_temp = Q("#goods_list_temp > tr");

            //导入是增加货品
            foreach (Row row in rs)
            {
                int spec_id = row["spec_id"].ToInteger();
                
                if (!row["error_message"].ToString().Equals(string.Empty))
                {
                    continue;
                }

                //增加的货品是否存在已有条目
                var alltr = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", spec_id));
                // Ends as the first existing line this row can merge into, or null when there is
                // none.
                Element matchedTr = null;
                Element numField;
                decimal oldnum;
                decimal unitRatio;
                if (alltr.Count != 0)
                {
                    // Without allowSameGoods, the first live line of the same spec is taken. With
                    // it, the defect flag, position and batch must all match, and then the expiry
                    // date decides.
                    foreach (Element t in alltr)
                    {
                        //允许添加同款，判断规格相同的货品
                        if (allowSameGoods == true)
                        {
                            //不同条目允许添加相同规格货品，但批次、货位不同
                            if (t.Field("defect").BoolValue != row["defect"].ToBool())
                            {
                                continue;
                            }
                            if (t.GetData("position_id", 0) != row["position_id"].ToInteger())
                            {
                                continue;
                            }
                            if (t.GetData("batch_id", 0) != row["batch_id"].ToInteger())
                            {
                                continue;
                            }
                            //单据中已存在规格相同、残次品相同、批次相同、保质期为空、货位相同的规格，合并到已有规格
                            if (row["expire_date"] == null)
                            {
                                // A null import expiry merges into the line whatever expiry the
                                // line has.
                                matchedTr = t;
                                break;
                            }
                            //单据中已存在规格相同、残次品相同、批次相同、保质期相同、货位相同的规格，合并到已有规格
                            string importExpireDate = row["expire_date"].ToString().Substring(0,10);
                            // Only the first 10 characters of each expiry text are compared, so a
                            // date with a time part matches the same date without one. An empty
                            // existing expiry compares as "" and so never matches.
                            string existingExpireText = t.Field("expire_date").StringValue;
                            string existingExpireDate = "";
                            if (!string.IsNullOrEmpty(existingExpireText))
                            {
                                existingExpireDate = existingExpireText.Substring(0, 10);
                            }
                            if (importExpireDate.Equals(existingExpireDate))
                            {
                                matchedTr = t;
                                break;
                            }
                        }
                        else
                        {
                            //不允许添加同款，则找到1个条目就允许合并
                            matchedTr = t;
                            break;
                        }
                    }
                }
                //将导入的货品合并到已有货品
                if (matchedTr != null)
                {
                    // Merge example: an existing num of 6 plus an imported num of 4 gives 10, and
                    // with unit_ratio 2 num2 becomes 5.
                    numField = matchedTr.Field("num");
                    oldnum = numField.DecimalValue;

                    decimal newnum = oldnum + row["num"].ToDecimal(0);
                    unitRatio = matchedTr.Field("unit_ratio").DecimalValue;
                    numField.SetValue(ModelUtils.ToGoodsNum(newnum));
                    matchedTr.Field("num2").SetValue(ModelUtils.ToGoodsNum(newnum / unitRatio));

                    // A merged row adds no new line.
                    continue;
                }


                // The appended line is bound to the import row through the spec info adapter and
                // flagged as new and changed, non-suite, with rec_id 0.
                Element newTr = tr_temp.Clone();
                newTr.AppendTo(goodsTable,true)
                     .Bind(row, string.Empty, "wms.stockout.Base.getStockSpecInfoAdapter")
                     .SetAttr("rec_id", 0)
                     .SetAttr("data-is_suite", 0)
                     .SetAttr("changed", "1")
                     .SetAttr("new", "1");

                //修改预计商品重量
                if (newTr.Exists("td[field='estimated_total_weight']"))
                {
                    decimal unitWeight = newTr.Field("estimated_goods_weight").DecimalValue;
                    // The total is num times unit weight, rounded to 4 places. For example, 3 ×
                    // 0.12345 gives 0.3704.
                    newTr.Field("estimated_total_weight").SetValue(decimal.Round((newTr.Field("num").Value.ToDecimal(0) * unitWeight).ToDecimal(0),4));
                }

                // 关闭称重后还原数据
                if (!this.showStockActualWeightManageRules || row["wms_process_mask"].ToInteger() != (int)GoodsSpecMask.TYPE_IS_QUA_AUTOLOSS || this.stockActualWeightManageRules == 0 || this.stockActualWeightManageRules == 2)
                {
                    // Same weight rule as the other paths, except that the mask is read from the
                    // import row instead of the row's data.
                    if (newTr.Field("actual_weight") != null)
                    {
                        newTr.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                        newTr.SetData("tr_disable", 1);
                    }
                }
            }

            // The goods count is recalculated once, after all rows have been merged or added.
            this.OnUpdateGoodsCount();
        }

        // 服务器操作封装
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            // Returns the create call's result cast to int.
            return (int)DB.Call("wms.stockout.Other.create", orderParams, goodsList, createMode, null);
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            // Returns true once the update call has returned; the call's result is not used.
            DB.Call("wms.stockout.Other.update", orderParams, goodsList, deleteList, bSubmit);
            return true;
        }

        protected void getDetailByOtherOutAdapter()
        {
            // Queried by srcOrderId, so with no source picked the query receives 0.
            srcOrderInfo = (IList)DB.Call("wms.stockout.OtherQuery.getDetailByOtherOutAdapter", this.srcOrderId);
        }
    }
}
