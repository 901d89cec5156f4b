/*
 * Runs the stock move order window: the user picks a warehouse, fills a goods grid with source and
 * target positions, quantities and batches, then saves or approves the order through the
 * wms.MoveOrder database calls. Rows enter the grid from the multi-select spec picker, from
 * barcode scans or by copying a row, and each edit marks its row with a changed attribute.
 * SaveOrder later sends only changed, undeleted rows, plus the record ids of rows marked deleted.
 * The UID of the last edited cell is kept so the apply buttons can copy its value to all rows or
 * to the checked rows. moveorderId decides whether saving creates or updates, and a failed
 * reservation can be retried with a password.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The window argument is an order id: a value above 0 opens that order for editing or viewing,
    /// and 0 starts a new order.
    /// </summary>
    [Window(View = "stock/move/stock_move.html", Title = "移位开单", Width = 1200, Height = 640, Style = Style.WS_CAPTION | Style.WS_THICKFRAME)]
    class StockMoveWindow : BaseWindow<int>
    {

        /// <summary>
        /// UID of the grid cell the user last edited or filled from a picker. OnApply looks it up
        /// to find the value and field name it copies to other rows.
        /// </summary>
        uint lastChangeUid;
        /// <summary>
        /// Id of the saved order, or 0 while nothing has been created yet. SaveOrder calls create
        /// when it is 0 and update otherwise, and reset sets it back to 0.
        /// </summary>
        int moveorderId;
        /// <summary>
        /// Currently selected warehouse. Adding goods, scanning and saving all refuse to run while
        /// it is 0.
        /// </summary>
        int warehouseId;
        WaveOut audio;
        /// <summary>
        /// Zone chosen in the zone selector. The batch position picker uses it, and the default and
        /// existing position menus require it to be above 0.
        /// </summary>
        int zoneId;
        /// <summary>
        /// Error list window from the last failed save. Its button callback closes it after a
        /// successful forced retry.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Set by GetForceRevertPwd. The retry callbacks read it right after the prompt to learn
        /// whether the user confirmed.
        /// </summary>
        bool doRevert = false;




        /// <summary>
        /// Applies the stored picture setting, attaches the detail adapter to the grid, and then
        /// loads either an existing order or a blank one for the first warehouse.
        /// </summary>
        protected override void OnLoad()
        {

            // The setting defaults to false, so the first run hides goods pictures. OnShowPic
            // writes the value back.
            bool showPic = LDB.Cfg.Get("stock_move_goodspic_show", false);
            if (!showPic)
            {
                var t = Q("body");
                t.SetAttr("nopic", "true", true);
            }


            if (Q("#show_pic") != null)
            {
                Q("#show_pic").ChangeState(showPic, ElementState.STATE_CHECKED, true);
            }

            Q("#goods_list").Xcall("attach", "wms.MoveOrder.getDetailAdapter");

            // Edit mode. The order header is bound first, because the status read below comes from
            // that bound data.
            if (this.args > 0)
            {
                moveorderId = this.args;
                SetTitle("编辑移位单");

                Element el = Q("#stockmove_order_info");


                el.DbBind("wms.MoveOrder.get", moveorderId);

                // OnWarehouseChange clears the goods list, so it has to run before LoadMoveOrder
                // fills the list. Swapping the two calls would leave the grid empty.
                this.OnWarehouseChange(Q("#warehouse_list"));
                LoadMoveOrder(moveorderId);

                int status = el.GetData("status", 0);
                // Any status other than ACTIVE opens the order read-only: the toolbar, the header
                // and every grid row are disabled.
                if (status != OrderStatus.ACTIVE)
                {

                    SetTitle("查看移位单");
                    this.Q("body").SetAttr("show_mode", "show_view", true);


                    ForEach((it) =>
                    {
                        it.SetState(ElementState.STATE_DISABLED, 0, true);
                    }, ".flat_bar,#stockmove_order_info,#last_div,#goods_list>tr");

                }



                // Reset would start a new order, so it is hidden whenever an existing order is
                // opened.
                Q("#btn_reset").SetStyleAttr("display", "none", true);


                this.Maximize();
            }
            else
            {
                // Runs the same zone loading for the default warehouse so positions can be queried
                // before the user changes anything.
                OnWarehouseChange(Q("#warehouse_list"));   //默认选中第一个仓库.查询仓位的时候需要仓库参数
            }

            audio = ControlUtils.LoadStdWave(this, "sf");
        }

        /// <summary>
        /// Releases the wave player created in OnLoad. It may be null if loading the sounds failed.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }



        }
        /// <summary>
        /// Reloads the zone list for the chosen warehouse and takes its first value as zoneId. It
        /// clears the grid, because positions and stock in the grid belong to the previous
        /// warehouse.
        /// </summary>
        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange(Element e)
        {
            warehouseId = Q("#warehouse_list").IntegerValue;
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);


            zoneId = Q("[qp=zone_id]").IntegerValue;

            var g = Q("#goods_list");
            g.ListViewClear();


        }

        /// <summary>
        /// Toggles the nopic attribute on the body, which hides or shows pictures. The choice is
        /// saved to the config that OnLoad reads next time.
        /// </summary>
        [ButtonStateChanged("#show_pic")]
        void OnShowPic(Element e)
        {
            if (e.BoolValue)
            {
                var t = Q("body");
                t.RemoveAttr("nopic", true);
            }
            else
            {

                var t = Q("body");
                t.SetAttr("nopic", string.Empty, true);
            }


            LDB.Cfg["stock_move_goodspic_show"] = e.BoolValue;
        }

        /// <summary>
        /// Opens the multi-select spec picker with quantities and merges the result into the grid:
        /// new specs get a fresh row, and specs already listed get the quantity added.
        /// </summary>
        [Click("#btn_add_goods")]
        void OnClickAddSpec()
        {
            if (this.warehouseId == 0)
            {
                Alert("请选择仓库", false);
                return;
            }


            StockSpecSelectParams ps = new StockSpecSelectParams();

            ps.Multiple = true;
            ps.WarehouseId = this.warehouseId;
            ps.WithNumber = true;
            // The picker fills ps.SpecIds and ps.Numbers as parallel lists, so index i in one
            // matches index i in the other in the loop below.
            if (DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, ps) != IDOK)
            {
                return;
            }


            var el = Q("#goods_list");
            Element template = Q("#goods_list_temp > tr");

            Element last = null;



            List<int> specIds = ps.SpecIds;
            List<decimal> adjustNums = ps.Numbers;

            // Each spec is looked up by its data-spec_id in every row, including rows marked
            // deleted. A deleted row for the same spec is therefore revived instead of duplicated.
            for (int i = 0; i < specIds.Count; i++)
            {
                int specid = specIds[i];


                Element exists = el.Q(string.Format("tr[data-spec_id={0}]", specid));
                if (exists == null)
                {


                    // Fetches the spec's row data for this warehouse, shaped like the detail
                    // adapter so Bind can fill the cloned template.
                    Row spec_ = DB.Row("wms.MoveOrder.getSpecForNewOrderAdapter", ps.WarehouseId, specIds[i]);


                    Element tr = template.Clone();

                    // rec_id 0 marks the row as not yet stored, which lets delete destroy it
                    // outright and lets save treat it as a new detail.
                    tr.AppendTo(el, true)
                        .Bind(spec_, string.Empty, "wms.MoveOrder.getDetailAdapter")
                        .SetAttr("changed", "1", true)
                        .SetData("rec_id", "0", true);



                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(
                        adjustNums[i]), true);
                    // num is in base units and num2 in the chosen unit. For example, 24 picked
                    // with a unit_ratio of 12 gives num2 = 2.
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(adjustNums[i] / tr.Field("unit_ratio").DecimalValue), true);
                    string base_unit_name = tr.Field("base_unit_name").StringValue;
                    // A spec whose base unit name is that literal gets no unit choice: the unit
                    // selector is disabled and the ratio is pinned to 1, so num2 equals num.
                    if (base_unit_name == "无")
                    {
                        tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0, true);
                        tr.Field("unit_ratio").SetValue("1.00", true);


                    }

                    last = tr;

                    SelectTableRow(tr);
                }
                else
                {
                    // Removing the deleted mark restores the row, and it is marked changed so
                    // the added quantity is saved.
                    exists.RemoveAttr("deleted", true);
                    exists.SetAttr("changed", "1", true);

                    var numEl = exists.Field("num");
                    // Adds the picked quantity to the existing row. For example, a row at 10 plus
                    // 5 picked becomes 15, and num2 becomes 15 / unit_ratio.
                    var newNum = numEl.DecimalValue + adjustNums[i];

                    decimal unit_ratio = exists.Field("unit_ratio").DecimalValue;
                    numEl.SetValue(ModelUtils.ToGoodsNum(newNum), true);
                    exists.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNum / unit_ratio), true);


                    last = exists;


                    SelectTableRow(exists);

                }
            }



            // SelectTableRow ran for each row in the loop. This final pass leaves only the last
            // touched row checked and scrolled into view.
            if (last != null)
            {
                el.UnselectAll();
                last.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
            }
        }





        /// <summary>
        /// Handles one barcode scan: it finds the spec and either adds 1 to its undeleted row or
        /// appends a new row with quantity one more than the template's. The optional voice plays f
        /// on any failure and s on success.
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {

            if (this.warehouseId == 0)
            {
                Alert("请选择仓库", false);
                this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }


            // The edit box is cleared before the lookup, so the next scan starts empty even when
            // this one fails.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty, true);
            if (string.IsNullOrEmpty(barcode))
            {
                if (Q("#use_alert_voice").BoolValue && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // Bundle goods are rejected below, so only single specs reach the grid.
            GoodsBriefInfo spec = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true, false, 0, false);
            if (spec == null)
            {
                Alert("没找到该条码对应的货品", false);

                this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);

                if (Q("#use_alert_voice").BoolValue && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            if (spec.IsSuite)
            {
                Alert("暂不支持组合装", false);
                this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);

                if (Q("#use_alert_voice").BoolValue && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            int specId = spec.TargetId;
            //4.判断该规格有没有在明细中
            Element existEl = Q(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", specId));
            if (existEl == null)
            {
                //6.没有,则添加
                Row spec_ = DB.Row("wms.MoveOrder.getSpecForNewOrderAdapter", warehouseId, specId);
                // A null row means the spec has nothing in this warehouse, so nothing is added.
                if (spec_ == null)
                {
                    Alert("该仓库无此货品", false);
                    return;
                }
                var el = Q("#goods_list");
                Element template = Q("#goods_list_temp > tr");

                Element tr = template.Clone();

                tr.AppendTo(el, true)
                    .Bind(spec_, string.Empty, "wms.MoveOrder.getDetailAdapter")
                    .SetAttr("rec_id", 0, true)
                    .SetAttr("data-spec_id", specId, true)                  
                    .SetAttr("changed", "1", true);


                int base_unit_id = tr.GetData("base_unit_id", 0);
                // When there is no base unit id, the unit selector is locked and the ratio pinned
                // to 1, the same treatment the spec picker gives specs with that unit name.
                if (base_unit_id == 0)
                {
                    tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0, true);
                    tr.Field("unit_ratio").SetValue("1.00", true);
                }
                decimal newNum = tr.Field("num").DecimalValue + 1;
                decimal unit_ratio = tr.Field("unit_ratio").DecimalValue;
                tr.Field("num2").SetValue(ModelUtils.ToGoodsNum(newNum / unit_ratio), true);
                tr.Field("num").SetValue(newNum, true);
                //9.光标移至最后一行
                tr.ScrollToView(false, false);

                SelectTableRow(tr);
            }
            else
            {
                //5.有的话,数量在原来基础上加1    
                Element numEl = existEl.Field("num");
                // Each further scan of the same barcode adds 1. For example, three scans after the
                // row exists raise num by 3, and num2 follows as num / unit_ratio.
                decimal new_num = numEl.DecimalValue + 1;
                numEl.SetValue(ModelUtils.ToGoodsNum(new_num), true);
                decimal unit_ratio = existEl.Field("unit_ratio").DecimalValue;
                existEl.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(new_num / unit_ratio), true);
                existEl.ScrollToView(false, false);


                SelectTableRow(existEl);
                existEl.SetAttr("changed", "1", true);
            }
            if (Q("#use_alert_voice").BoolValue && audio != null)
            {
                audio.Play("s");
            }
        }



        /// <summary>
        /// Opens the position picker for one row and writes the chosen position into whichever
        /// cell, source or target, holds the clicked button.
        /// </summary>
        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            //找td,如果td没有则返回
            Element td = e.SelectParent("td");
            // Any click outside a cell inside a row is ignored.
            if (td == null)
            {
                return;
            }
            //找tr,如果tr没有则返回
            Element tr = td.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            int specId = tr.GetData("spec_id", 0);

            //弹出货位选择窗口
            PositionSelectParams ps = new PositionSelectParams();

            ps.WarehouseId = warehouseId;
            ps.SpecId = specId;
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, ps) != IDOK)
            {
                return;
            }
            //将选择的仓位与输入框绑定,写入对应的data属性
            Element targetEl = td.Q("[field]");

            var field = targetEl.Attr("field");
            // The field attribute of the cell's input decides the side. Only the source side
            // refreshes the stock figure, because getStockNum queries by from_position_id.
            if (field == "from_position_no")
            {
                tr.SetData("from_position_id", ps.PositionId, true);


                // Recording the field's UID lets the apply buttons copy this position to other
                // rows.
                this.lastChangeUid = tr.Field("from_position_no").UID;
                getStockNum(tr);
            }
            else
            {
                tr.SetData("to_position_id", ps.PositionId, true);


                this.lastChangeUid = tr.Field("to_position_no").UID;

            }





            targetEl.SetValue(ps.PositionNO, true);

            tr.SetAttr("changed", "1", true);





        }

        /// <summary>
        /// Toggling the defect flag paints the cell red when it is on, and refreshes stock, because
        /// the flag is one of the stock query's arguments.
        /// </summary>
        [ButtonStateChanged("[field='defect']")]
        protected void onclickDefect(Element e)
        {

            Element td = e.SelectParent("td");
            if (td == null)
            {
                return;
            }
            //找tr,如果tr没有则返回
            Element tr = td.SelectParent("tr");
            if (tr == null)
            {
                return;
            }


            tr.SetAttr("changed", "1", true);


            bool isDefect = e.BoolValue;
            td.SetStyleAttr("background", isDefect ? "#ff0000" : "none", true);


            getStockNum(tr);
        }


        /// <summary>
        /// Fills the row's stock_num from the stock held at its source position for its spec, split
        /// by the defect flag. A null result shows as 0, so an unset position or an empty slot
        /// reads 0.
        /// </summary>
        protected void getStockNum(Element tr)
        {

            object stockNum = DB.Call("wms.StockSpec.getPositionStock", warehouseId,
                tr.GetData("from_position_id", 0),
                tr.GetData("spec_id", 0),
                tr.Field("defect").BoolValue);

            if (stockNum == null)
            {
                stockNum = 0;
            }
            tr.Field("stock_num").SetValue(ModelUtils.ToGoodsNum(stockNum), true);

        }




        /// <summary>
        /// Sets num to the shown stock figure on every undeleted row, then recomputes num2 through
        /// OnEditNumChange. The first pass marks all non-header rows changed.
        /// </summary>
        [Click("#btn_copy_stock_num")]
        protected void OnCopyNum()
        {

            this.ForEach((o) =>
            {
                o.SetAttr("changed", "1", true);
            }, "#goods_list>tr:not(.header)");




            var tb = Q("#goods_list");
            foreach (var tr in tb.Rows())
            {
                if (tr.AttrExists("deleted"))
                {
                    continue;
                }



                var stockNum = tr.Field("stock_num").DecimalValue;

                tr.Field("num").SetValue(stockNum, true);

                OnEditNumChange(tr);


            }
        }

        /// <summary>
        /// Opens the batch picker for one row, passing its spec and defect flag, and stores the
        /// chosen batch id, number and expiry date.
        /// </summary>
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            //找tr,如果tr没有则返回
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }

            int specId = tr.GetData("spec_id", 0);
            string specNo = tr.Field("spec_no").StringValue;
            bool defect = tr.Field("defect").BoolValue;
            //弹出批次选择窗口
            StockBatchSelectParams ps = new StockBatchSelectParams();

            ps.WarehouseId = warehouseId;
            ps.SpecId = specId;
            ps.OtherBatch = false;
            ps.SpecNo = specNo;
            ps.Defect = defect;
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, ps) != IDOK)
            {
                return;
            }

            tr.SetData("batch_id", ps.BatchId, true);
            tr.Field("batch_no").SetValue(ps.BatchNO, true);
            tr.Field("expire_date").SetValue(ps.ExpireDate, true);



            // If the chosen batch comes with a position, it becomes the row's source position. The
            // id is stored before getStockNum runs, because that call reads the id, not the text.
            if (ps.PositionId != 0 && ps.PositionNo != null)
            {
                tr.SetData("from_position_id", ps.PositionId, true);
                this.lastChangeUid = tr.Field("from_position_no").UID;

                getStockNum(tr);

                tr.Field("from_position_no").SetValue(ps.PositionNo, true);
            }

            tr.SetAttr("changed", "1", true);


        }

        //批量修改确定
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            string selector = "#goods_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        /// <summary>
        /// Same as apply-all but limited to the checked rows. It refuses to run when no row is
        /// checked.
        /// </summary>
        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            string selector = "#goods_list>tr:checked:not(.header)";


            if (Q(selector) == null)
            {
                Alert("请先选中行！", false);
                return;
            }


            OnApply(selector);



        }

        /// <summary>
        /// Copies the value of the last edited cell into the same field of every row matching the
        /// selector and marks those rows changed. For position fields it also copies the hidden
        /// position id, because save reads ids rather than the shown numbers.
        /// </summary>
        void OnApply(string selector)
        {

            // Returns quietly when the recorded cell no longer exists, for example after its row
            // was destroyed, or when it has no field name.
            Element el = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }

            string fld = el.Attr("field");
            if (fld == null)
            {
                return;
            }


            this.ForEach((o) =>
            {
                o.SetValue(el.Value, true);
            },
            string.Format("{0} [field={1}]", selector, fld));

            this.ForEach((o) =>
            {
                o.SetAttr("changed", "1", true);
            }, selector);

            if (fld == "from_position_no")
            {
                // The id is read from the row that owns the source cell. Each target row then gets
                // the same id and a refreshed stock figure.
                int positionID = el.SelectParent("tr").GetData("from_position_id", 0);
                ForEach((o) =>
                {
                    o.SetData("from_position_id", positionID, true);
                }, selector);


                ForEach((element) =>
                {
                    getStockNum(element);
                }, selector);

                ForEach((o) =>
                {
                    o.SetAttr("changed", "1", true);
                }, selector);

                



            }
            if (fld == "to_position_no")
            {
                int positionID = el.SelectParent("tr").GetData("to_position_id", 0);
                ForEach((o) =>
                {
                    o.SetData("to_position_id", positionID, true);
                }, selector);

                ForEach((o) =>
                {
                    o.SetAttr("changed", "1", true);
                }, selector);
            }



          

            RowChangeNotify notify = null;

            // Picks a per-row follow-up. For num and num2 this reruns the conversion handler, so
            // the paired quantity matches the copied value in every row.
            switch (fld)
            {

                case "num":
                    notify = OnEditNumChange;
                    break;
                case "num2":
                    notify = OnEditAuxNumChange;
                    break;
                case "from_position_no":
                    notify = OnClickPositionSelect;
                    break;
                case "to_position_no":
                    notify = OnClickPositionSelect;
                    break;
            }
            if (notify != null)
            {
                ForEach((element) =>
                {
                    notify(element);
                }, selector);
            }
        }

        /// <summary>
        /// Clears all checks in the enclosing table and then checks and scrolls to this row,
        /// leaving exactly one selected row.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            var table = tr.SelectParent("table");

            table.UnselectAll();

            tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
        }


        /// <summary>
        /// Every grid field that loses focus becomes the source for the apply buttons.
        /// </summary>
        [LostFocus("#goods_list > tr [field]")]
        protected void OnLostFocus(Element el)
        {
            this.lastChangeUid = (el.UID);

        }

        /// <summary>
        /// Rows that were saved before (record id not 0) are only marked deleted, so SaveOrder can
        /// send their ids for removal. Unsaved rows are flagged and destroyed in a second pass over
        /// the table.
        /// </summary>
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {


            Element tb = Q("#goods_list");
            Element seled = tb.Q("tr:checked");
            if (seled == null)
            {
                Alert("请选择要删除的记录", false);
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }


            tb.ForEach((element) =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("delayDeleted", 1);
                }
            }, "tr:not(.header):checked");

            tb.A(":root > tr[delayDeleted]").ForEach((o) =>
            {
                o.Destroy();
            });

            // Renumbers the sequence column after rows were removed.
            tb.Update(true).Xcall("fix_seq");
        }

        /// <summary>
        /// Fills the unit dropdown lazily with the units that belong to the row's base unit, when
        /// the field gets focus or its popup opens.
        /// </summary>
        [GotFocus("#goods_list [delay_fill]")]
        [UpdatePopupUI("#goods_list [delay_fill]")]
        protected void OnLoadAuxUnit(Element e)
        {
            int base_unit_id = e.SelectParent("tr").GetData("base_unit_id", 0);

            e.FillDelay(base_unit_id);
        }

        /// <summary>
        /// Asks the database for the chosen unit's ratio to the base unit and recomputes num2 from
        /// the unchanged num. For example, num 24 with ratio 12 gives num2 2. The new ratio is then
        /// stored in unit_ratio.
        /// </summary>
        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element tr = e.SelectParent("tr");
            object ratio = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);


            decimal baseNum = tr.Field("num").DecimalValue;
            decimal auxNum = baseNum / ratio.ToDecimal();
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(auxNum), true);


            tr.Field("unit_ratio").SetValue(ratio, true);
        }

        /// <summary>
        /// Only records the edited date cell as the source for the apply buttons.
        /// </summary>
        [EditValueChanged("[field='expire_date']")]
        [SelectChanged("[field='expire_date']")]
        protected void OnEditExpireDateChange(Element e)
        {
            this.lastChangeUid = (e.UID);
        }


        /// <summary>
        /// Recomputes num2 as num / unit_ratio when the base quantity is edited. It does nothing
        /// while the num cell is marked invalid.
        /// </summary>
        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");



            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            decimal baseNum = tr.Field("num").DecimalValue;
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(baseNum / tr.Field("unit_ratio").DecimalValue), true);

            this.lastChangeUid = (e.UID);




        }

        /// <summary>
        /// Recomputes num as num2 × unit_ratio. A zero ratio is treated as 1, so for example num2 3
        /// with ratio 6 gives num 18, and with ratio 0 it gives 3.
        /// </summary>
        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");

            if (tr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }

            decimal ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }

            decimal auxNum = tr.Field("num2").DecimalValue;

            decimal baseNum = auxNum * ratio;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(baseNum), true);


            this.lastChangeUid = (e.UID);
        }
        /// <summary>
        /// Saves without approving. An opened order closes the dialog, while a new order stays open
        /// with its details reloaded from the server and the warehouse locked.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (SaveOrder(false))
            {
                Alert("保存成功", false);
            }
            else
            {
                return;
            }
            if (this.args != 0)
            {
                EndDialog(IDOK);
            }
            else
            {
                LoadMoveOrder(moveorderId);
            }
        }

        /// <summary>
        /// Saves and approves. A new order then resets the window for the next order instead of
        /// reloading.
        /// </summary>
        [Click("#btn_check")]
        void OnClickCheck()
        {

            if (SaveOrder(true))
            {
                Alert("审核成功", false);
            }
            else
            {
                return;
            }
            if (this.args != 0)
            {
                EndDialog(IDOK);
            }
            else
            {
                OnClickReset();
            }
        }

        /// <summary>
        /// Starts a fresh order: it unlocks the warehouse, empties the grid and zeroes moveorderId,
        /// so the next save calls create.
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#goods_list").ListViewClear();
            moveorderId = 0;
        }

        /// <summary>
        /// Reloads the grid from the stored details of the given order. The warehouse is locked
        /// because an order's details belong to one warehouse.
        /// </summary>
        protected void LoadMoveOrder(int moveorderId)
        {

            Q("#goods_list").DbBind("wms.MoveOrder.getDetailAdapter", moveorderId);
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, 0, true);
        }

        /// <summary>
        /// Validates the grid, collects the changed rows and the deleted record ids, and calls
        /// create or update. It returns true only when the database reports no reservation errors.
        /// When errors come back, it shows them with a forced-reservation button and returns false,
        /// and the retry happens later from that button.
        /// </summary>
        bool SaveOrder(bool check)
        {
            //是否选择仓库
            if (warehouseId == 0)
            {
                Alert("请指定仓库", false);
                return false;
            }

            //是否有明细
            Element tb = Q("#goods_list");



            // Any num cell marked invalid by the editor blocks the save.
            if (tb.Exists("td[field='num'][invalid]"))
            {
                Alert("货品相关数据录入不是有效数字", false);
                return false;
            }


            Element orderInfoEl = Q("#stockmove_order_info");

            Dictionary<string, object> orderInfo = orderInfoEl.Fields(false,
                "warehouse_id", "type", "flag_id", "remark");

            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            List<int> deletedDetailIds = new List<int>();
            foreach (Element tr in Q("#goods_list").Rows())
            {
                // Unchanged rows are not sent at all. A row both changed and deleted contributes
                // only its record id.
                if (tr.AttrExists("changed") && !tr.AttrExists("deleted"))
                {
                    //获取基本字段
                    var d = tr.Fields(true, "rec_id", "from_position_id", "to_position_id", "spec_id", "defect", "num", "batch_id", "expire_date");
                    // A row whose source and target position ids are equal blocks the whole save.
                    if (d["from_position_id"].Equals(d["to_position_id"]))
                    {
                        Alert("源货位和目标货位不能相同,货品:" + tr.Field("goods_name").StringValue, false);
                        return false;
                    }
                    detailList.Add(d);
                }
                else if (tr.AttrExists("deleted"))
                {
                    deletedDetailIds.Add(tr.RecId());
                }
            }
            try
            {
                if (moveorderId == 0)
                {


                    // The create call returns a dictionary holding errorList and moveOrderId. A
                    // non-empty errorList means the reservation failed, and the order id is not
                    // read.
                    IDictionary<string, object> ret = (IDictionary<string, object>)DB.Call("wms.MoveOrder.create", orderInfo, detailList, check);
                    List<Object> errorList = (List<Object>)ret["errorList"];

                    if (errorList.Count > 0)
                    {
                        TupleList buttons = new TupleList();
                        buttons.Add("btn_force_revert", "强制占用");

                        this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = ("移位单强制占用失败列表"),
                            Key = ("order_id"),
                            Head = new TupleList()
                                {
                                {"position_no" ,"货位"},
                                {"spec_no" ,"商家编码"},
                         
                                },
                            Rows = errorList,
                            Buttons = buttons,

                            Click = new Action<Window, string>((self, btn) =>
                            {

                                // The prompt sets doRevert, so it must run before the check below.
                                // Cancelling leaves everything as it was.
                                var forceRevertPwd = GetForceRevertPwd();

                                if (doRevert)
                                {



                                    //调用接口
                                    try
                                    {
                                        // Repeats the same create with the password added, reusing
                                        // the header and rows captured when the save started.
                                        ret = (IDictionary<string, object>)DB.Call("wms.MoveOrder.create", orderInfo, detailList,
                                            check, forceRevertPwd);
                                    }
                                    catch (DbException ex)
                                    {
                                        ShowException(ex);
                                        return;
                                    }


                                    // After a forced create succeeds, the window is reset and, for
                                    // an opened order, the dialog is closed. The success alert
                                    // from the save button is not shown in this path.
                                    moveorderId = ret["moveOrderId"].ToInteger();


                                    errorWin.EndDialog(IDOK);
                                    OnClickReset();
                                    if (this.args != 0)
                                    {
                                        EndDialog(IDOK);
                                    }
                                }



                            })



                        });
                        return false;
                    }

                    this.moveorderId = ret["moveOrderId"].ToInteger();



                }
                else
                {
                    // Update identifies the order through rec_id inside the header fields.
                    orderInfo["rec_id"] = moveorderId;


                    // Update returns only the list of reservation errors. An empty list means the
                    // order was stored.
                    List<object> errorList =
                      (List<object>)DB.Call("wms.MoveOrder.update", orderInfo, detailList,
                      deletedDetailIds, check);
                    if (errorList.Count > 0)
                    {
                        TupleList buttons = new TupleList();
                        buttons.Add("btn_force_revert", "强制占用");

                        this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = ("移位单强制占用失败列表"),
                            Key = ("order_id"),
                            Head = new TupleList()
                                {
                                {"position_no" ,"货位"},
                                {"spec_no" ,"商家编码"},
                         
                                },
                            Rows = errorList,
                            Buttons = buttons,

                            Click = new Action<Window, string>((self, btn) =>
                            {

                                // Same prompt and retry as the create path. Here the retry's own
                                // error list is checked, and if it still has entries the error
                                // window stays open.
                                var forceRevertPwd = GetForceRevertPwd();
                                if (doRevert)
                                {


                                    //调用接口
                                    List<object> retryErrors;
                                    try
                                    {
                                        retryErrors = (List<object>)DB.Call("wms.MoveOrder.update", orderInfo, detailList,
                                         deletedDetailIds, check, forceRevertPwd);
                                    }
                                    catch (DbException ex)
                                    {
                                        ShowException(ex);
                                        return;
                                    }
                                    if (retryErrors.Count > 0)
                                    {
                                        Alert("强制占用失败", false);
                                        return;
                                    }



                                    errorWin.EndDialog(IDOK);
                                    OnClickReset();
                                    if (this.args != 0)
                                    {
                                        EndDialog(IDOK);
                                    }
                                }



                            })



                        });
                        return false;
                    }

                }
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return false;
            }


            return true;
        }

      

        /// <summary>
        /// Asks for the forced-reservation password in a masked input. OK sets doRevert and returns
        /// the text, while cancel clears doRevert and returns an empty string.
        /// </summary>
        protected string GetForceRevertPwd()
        {
            TextInput ti = new TextInput()
            {
                Title = ("请输入强制占用密码:"),
                Password = true
            };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ti }) == IDOK)
            {
                doRevert = true;
                return ti.Value;
            }
            else
            {
                doRevert = false;
                return string.Empty;
            }

        }

        /// <summary>
        /// Opens the flag editor for move orders and then refreshes the flag selector so new or
        /// renamed flags appear.
        /// </summary>
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.MOVE_ORDER);

            Q("#stockmove_flag").DbRefresh();

        }

        /// <summary>
        /// Inserts a copy of the checked row right below it with quantity 0 and rec_id 0, so it
        /// saves as a new detail. It keeps the copied unit and positions.
        /// </summary>
        [Command("#mnu_copy")]
        protected void OnCopyAddSpec()
        {


            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                this.Alert("请选择复制的货品", false);
                return;
            }

            Element trNew = tr.Clone();

            Q("#goods_list").Insert(trNew, tr.Index + 1, true);



            trNew.SetAttr("rec_id", 0, true).SetAttr("changed", 1, true);

            trNew.Field("num").SetValue(ModelUtils.ToGoodsNum(0), true);
            trNew.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0), true);
            trNew.Field("unit_id").SetValue(tr.Field("unit_id").IntegerValue, true);



            SelectTableRow(trNew);

        }


        /// <summary>
        /// Imports detail lines into the order. The order is saved first because the import needs
        /// move_id, and the grid is reloaded before and after so it shows the stored rows.
        /// </summary>
        [Click("[import_code=move_goods] button")]
        void OnImportData(Element btn)
        {
            //明细导入要保证order_id存在
            //1.先保存
            if (!SaveOrder(false))
            {
                return;
            }
            LoadMoveOrder(moveorderId);
            Dictionary<string, object> extData = new Dictionary<string, object>();

            extData["move_id"] = moveorderId;
            extData["warehouse_id"] = warehouseId;
            object ret = Q("[import_code=move_goods]").Import(extData);
            // The import returns a dictionary when it fails and otherwise a count. A count of 0
            // means nothing was imported, so no reload is needed.
            if (ret is Dictionary<string, object>)
            {
                ShowException(ret);
                return;
            }


            if ((int)ret == 0)
            {
                return;
            }
            //11.重新载入明细列表
            LoadMoveOrder(moveorderId);



        }


        /// <summary>
        /// Picks one position, limited to the current zone, and writes it as source or target,
        /// depending on which menu item fired, into every checked row.
        /// </summary>
        [Command("#mnu_batch_select_from_position,#mnu_batch_select_to_position")]
        protected void OnBatchClickPositionSelect(Element e)
        {

            var ids = Q("#goods_list").SelectedRowsId(false);

            if (ids.Count == 0)
            {
                Alert("请选择要上架的货品", false);
                return;
            }



            string act = e.Attr("id");
            //弹出货位选择窗口
            PositionSelectParams ps = new PositionSelectParams();

            ps.WarehouseId = warehouseId;
            ps.ZoneId = zoneId;

            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, ps) != IDOK)
            {
                return;
            }


            ForEach((element) =>
            {
                if (act == "mnu_batch_select_from_position")
                {
                    element.SetData("from_position_id", ps.PositionId, true);
                    element.Field("from_position_no").SetValue(ps.PositionNO, true);
                }
                else
                {
                    element.SetData("to_position_id", ps.PositionId, true);
                    element.Field("to_position_no").SetValue(ps.PositionNO, true);
                }

                element.SetAttr("changed", "1", true);
            }, "#goods_list>tr:checked:not(.header)");




        }


   

        /// <summary>
        /// Fills source or target positions of the checked rows from either the spec's default
        /// position or a position that already holds it, within the current zone. The menu item id
        /// selects both the query and the side.
        /// </summary>
        [Command("#mnu_to_default_from_position, #mnu_to_default_to_position, #mnu_to_exist_from_position, #mnu_to_exist_to_position")]
        void OnToDefaultPosition(Element e)
        {


            var ids = Q("#goods_list").SelectedRowsId(false);

            if (ids.Count == 0)
            {
                Alert("请选择要上架的货品", false);
                return;
            }


            string act = e.Attr("id");
            if (this.zoneId <= 0)
            {
                this.Alert("请选择货区", false);
                return;
            }

            ForEach((element) =>
            {

                var spec_id = element.GetData("spec_id", 0);
                // The defect flag is passed as 1 or 0, so defective and normal stock can resolve
                // to different positions.
                var defect = element.Field("defect").BoolValue ? 1 : 0;

                Row pos = null;
                if (act == "mnu_to_default_from_position" || act == "mnu_to_default_to_position")
                {
                    pos = DB.Row("wms.StockShelve.toDefaultPosition", warehouseId, zoneId, spec_id, defect);
                }
                else
                {
                    pos = DB.Row("wms.StockShelve.toExistPosition", warehouseId, zoneId, spec_id, defect);
                }

                // When no position is found, that side is cleared rather than left at its old
                // value, and the row is still marked changed.
                if (pos == null)
                {

                    if (act == "mnu_to_default_from_position" || act == "mnu_to_exist_from_position")
                    {
                        element.SetData("from_position_id", 0, true);
                        element.Field("from_position_no").SetValue(string.Empty, true);
                    }
                    else
                    {
                        element.SetData("to_position_id", 0, true);
                        element.Field("to_position_no").SetValue(string.Empty, true);
                    }


                }
                else
                {
                    if (act == "mnu_to_default_from_position" || act == "mnu_to_exist_from_position")
                    {
                        element.SetData("from_position_id", pos.GetValue("position_id", 0), true);
                        element.Field("from_position_no").SetValue(pos.GetValue("position_no", string.Empty), true);
                    }
                    else
                    {
                        element.SetData("to_position_id", pos.GetValue("position_id", 0), true);
                        element.Field("to_position_no").SetValue(pos.GetValue("position_no", string.Empty), true);
                    }
                }
                element.SetAttr("changed", "1", true);
            }, "#goods_list>tr:checked:not(.header)");






        }

        /// <summary>
        /// Keeps zoneId in step with the zone selector for the position menus.
        /// </summary>
        [SelectChanged("[qp=zone_id]")]
        void OnZoneChange(Element e)
        {

            this.zoneId = e.IntegerValue;
        }

        /// <summary>
        /// Rounds num2 on every undeleted row and recomputes num as num2 × unit_ratio. The button's
        /// int_type selects the rounding: 0 rounds up, 1 down and 2 half up, so 2.5 becomes 3, 2 or
        /// 3. Values between 0 and 1 always become 1, and values at or below 0 become 0. For
        /// example, num2 2.4 with type 2 and ratio 12 gives num2 2 and num 24.
        /// </summary>
        [MouseClick("[data-int_type]")]
        void OnClickNum2Int(Element e)
        {


            int type = e.GetData("int_type", 0);




            ForEach((element) =>
            {

                decimal auxNum = element.Field("num2").DecimalValue;

                if (auxNum < 1 && auxNum > 0)
                {
                    auxNum = 1;
                }
                else if (auxNum <= 0)
                {
                    auxNum = 0;
                }
                else
                {
                    switch (type)
                    {
                        case 0:
                            auxNum = Math.Ceiling(auxNum);
                            break;
                        case 1:
                            auxNum = Math.Floor(auxNum);
                            break;
                        case 2:
                            auxNum = Math.Floor(auxNum + 0.5m);
                            break;
                    }

                }

                element.Field("num2").SetValue(auxNum, true);
                // The empty value still creates the attribute, which is all SaveOrder checks for
                // when picking changed rows.
                element.SetAttr("changed", string.Empty, true);
                element.Field("num").SetValue(
                    ModelUtils.ToGoodsNum(element.Field("num2").DecimalValue *
                        element.Field("unit_ratio").DecimalValue)
                    , true);

            }, "#goods_list>tr:not([deleted]):not(.header)");

        }

        /// <summary>
        /// Signature shared by the per-row handlers that OnApply reruns on each target row.
        /// </summary>
        protected delegate void RowChangeNotify(Element el);
    }

}
