/*
 * Implements an outer stock-in order window: a header form and a goods table that can be filled by
 * hand, by barcode, from suites, from an import file, or copied from a chosen source order
 * (transfer, purchase or sales refund). The window's fields hold state that many handlers share:
 * the saved order id, the current warehouse, the source order id and type, and the UID of the last
 * edited cell. Each row keeps two linked quantities, num and num2, converted through unit_ratio,
 * and CalcGoodsTotal sums num into the total. Saving runs checkOrder and then realSaveOrder, which
 * resolves batch numbers before it creates or updates the order. Serial-number actions need rows
 * that already have a record id, so they save the order first when a row is still new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using System.Collections;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds this window class to its HTML view and initial window size; OnLoad reads the order id
    /// and the isOpen flag from the StockOuterInParam args.
    /// </summary>
    [WindowAttribute(View = "stock/stock_outer/stock_outer_in.html", Title = "入库调整开单",
        Width = 1200, Height = 640, Style = Style.WS_THICKFRAME)]

    public class StockOuterInWindow : BaseWindow<StockOuterInParam>
    {
        /// <summary>
        /// 使用定义型别解决C#的不能传函数问题
        /// </summary>
        /// <param name="el"></param>
        protected delegate void RowChangeNotify(Element el);

        /// <summary>
        /// Error list window opened by a failed goods import; OnUnload closes it if it is still
        /// set.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Sound player loaded in OnLoad, with clip "s" played on success and "f" on failure; every
        /// Play call is guarded because this can be null.
        /// </summary>
        WaveOut audio;

        /// <summary>
        /// Record id of the order in the window; 0 means it is not saved yet, so realSaveOrder
        /// calls create rather than update. OnReset sets it back to 0.
        /// </summary>
        int stockInId;
        /// <summary>
        /// Warehouse the goods go into; 0 blocks adding goods, barcode entry and saving. It is set
        /// from the dropdown, from a chosen source order or a picker, and by OnReset.
        /// </summary>
        int warehouseId;
        /// <summary>
        /// UID of the goods-table field the user last left or edited; OnApply copies that field's
        /// value to other rows.
        /// </summary>
        uint lastChangeUid;
        /// <summary>
        /// Id of the source order chosen in OnClickSelectOrder or loaded with an existing order;
        /// checkOrder refuses to save when the type is non-zero and this is 0.
        /// </summary>
        int srcOrderId;
        /// <summary>
        /// Source order type: 0 means a plain adjustment with free goods entry, any other value
        /// means the rows come from a source order and AddSpec refuses new specs.
        /// </summary>
        int srcOrderType;

        /// <summary>
        /// When false, the copy-row menu command refuses to duplicate a goods line.
        /// </summary>
        protected Boolean allowSameGoods;
        /// <summary>
        /// Enables the serial length check in OnScanSerial; the begin and end fields give the
        /// inclusive allowed length range.
        /// </summary>
        protected Boolean serialLimit;
        protected int serialLimitBegin;
        protected int serialLimitEnd;

        /// <summary>
        /// Reads config, wires the list adapters, then takes one of two paths: show an existing
        /// order (args.isOpen false) or build a new order from a transfer (args.isOpen true). With
        /// no args or orderId 0 it leaves an empty new order form.
        /// </summary>
        protected override void OnLoad()
        {
            // Reads all four settings in one call; if cfg is null the flags stay false and the
            // limits stay 0.
            var cfg = DB.Cfg.GetBatch(new[]{"stockin_same_goods" ,"stock_enter_serial_limit" , "stock_enter_serial_limit_begin", "stock_enter_serial_limit_end" });
            if (cfg != null)
            {
                allowSameGoods = cfg.GetValue("stockin_same_goods", false).ToBool();
                serialLimit = cfg.GetValue("stock_enter_serial_limit",false).ToBool();
                serialLimitBegin = cfg.GetValue("stock_enter_serial_limit_begin", 0).ToInteger();
                serialLimitEnd = cfg.GetValue("stock_enter_serial_limit_end", 0).ToInteger();
            }

            // Loads the standard wave set; the result may be null, which later Play calls check.
            audio = ControlUtils.LoadStdWave(this, "sf");
            // Attaches the serial list to its detail adapter so later DbPageBind calls can page
            // it.
            Q("#outer_stockin_sn_list").Xcall("attach", "wms.outer.OuterIn.getSNDetail");
            // A locally saved preference decides whether the serial panel is shown on open.
            if (LDB.Cfg.Get("outer_stockin_show_sn", false))
            {
                ShowSnList();
            }

            // Attaches the goods table to the detail adapter that DbBind later uses for saved
            // orders.
            Q("#goods_list").Xcall("attach", "wms.outer.OuterIn.getDetailAdapter");

            // The picture column is hidden by a "nopic" attribute on body; OnShowPic toggles it
            // and saves the choice locally.
            bool pic_show = LDB.Cfg.Get("stockouterin_goodspic_show", false);
            if (!pic_show)
            {
                Q("body").SetAttr("nopic", "true", true);
            }
            // The checkbox may not be in the view, so it is synced only when found.
            if(null != Q("#show_pic")){
                Q("#show_pic").ChangeState(pic_show, ElementState.STATE_CHECKED, true);
            }
           	
            //批量操作样式
            Q(".div_not_show").SetStyleAttr("display", "block", true);
            //更新初始仓库ID
            warehouseId = Q("#warehouse_list").IntegerValue;
            // A new order starts with stock-in type 0, which needs no source order, so the
            // select-order button starts disabled.
            Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);

            // Viewing an existing order: the edit-only controls are disabled and the header and
            // rows are loaded from the database.
            if (args != null && !args.isOpen && args.orderId > 0)
            {
                ForEach(it => {
                    it.SetStyleAttr("display", "block", true).SetState(ElementState.STATE_DISABLED);
                }, ".edit_not_show");
                Q("#btn_reset").SetStyleAttr("display", "none", true);

                // Loads the header row once so that status and source order values can be read
                // after binding.
                Row row = DB.Row("wms.outer.OuterIn.get", args.orderId);
                Q("#stock_outer_in_info").Bind(row);
                Q("#goods_list").DbBind("wms.outer.OuterIn.getDetailAdapter", args.orderId);
                // Status drives the lock-down below: above 20 everything is disabled, 20 keeps
                // serial tools and may reload the rows, and any other value disables the serial
                // controls.
                int outerInStatus = row["status"].ToInteger();
                srcOrderId = row["src_order_id"].ToInteger();
                srcOrderType = row["src_order_type"].ToInteger();

                // Re-read after the bind, because binding the header sets the warehouse dropdown
                // to the saved warehouse.
                warehouseId = Q("#warehouse_list").IntegerValue;
                // Holding the order id makes later saves update this order instead of creating a
                // new one.
                stockInId = args.orderId;

                //如果是审核完成 则单据全部不可更改
                if (outerInStatus > 20)
                {
                    // Also hides the batch-operation area, which was shown earlier in OnLoad.
                    Q(".div_not_show").SetStyleAttr("display", "none", true);
                    //所有的控件全部禁用
                    ForEach(it => it.SetState(ElementState.STATE_DISABLED), "edit,widget,tr,btn,.btn_dd");
                }

                //如果是已经审核( 列表已经存在) ,则优化自动从入库单引用并生成的单据，给辅助单位设置不可点，单位比为1
                if (outerInStatus == 20)
                {
                    // May rebind the rows from a different adapter and save them again before the
                    // unit fix below runs.
                    isReloadGoodsList();

                    // Rows whose base_unit_name is the literal "无" get a locked unit and a fixed
                    // ratio of 1.00, the same rule as changedAuxUnit.
                    var gqls = Q("#goods_list").Rows();
                    foreach (Element eachTr in gqls)
                    {
                        string auxiliaryUnitName = eachTr.Field("base_unit_name").StringValue;
                        if (auxiliaryUnitName == "无")
                        {
                            eachTr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                            eachTr.Field("unit_ratio").SetValue("1.00");
                        }
                    }
                }
                else 
                {
                    // Serial scanning, import and deletion are available only at status 20.
                    ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#outer_stockin_sn_list,#edt_barcode,#btn_sn_delete,#serial_number,#btn_multi_sn,#btn_import_sn");
                }
                // Goods can never be added to an order opened this way, whatever its status.
                ForEach(el => el.SetState(ElementState.STATE_DISABLED), "#btn_add_goods");
                

                //默认窗口最大化
                this.Maximize();
                //计算货品总数
                this.CalcGoodsTotal();
            }
            else if (args != null && args.isOpen && args.orderId > 0)
            {
                // Opened from a transfer: the reason, remark and warehouse are pre-filled and the
                // transfer's specs are copied in as rows.
                this.Maximize();

                // The master order info supplies transfer_no, stockin_no and transfer_id, which
                // are used below.
                IDictionary orderInfo = (IDictionary)DB.Call("wms.stocktransfer.Manage.getMasterOrderInfo", args.orderId);
                // Searches the reason options for one whose value text matches the literal and
                // selects it by its value attribute; if none matches, the reason stays unchanged.
                List<Element> optionList = A("#outer_in_reason > popup > optgroup > option");
                foreach (Element el in optionList)
                {
                    if (null != el.Value && el.Value.Equals("调拨转仓入库"))
                    {
                        Q("#outer_in_reason").SetValue(el.Attr("value"));
                        break;
                    }
                }
                // The remark is built as "transfer_no,stockin_no" from the master order info.
                Q("[field='remark']").SetValue(orderInfo["transfer_no"] + "," + orderInfo["stockin_no"]);

                var serchParams = new SelectWarehouseParams { isOuter = true };

                // Only when no default warehouse is set does the user have to pick one; cancelling
                // the picker leaves the form without rows.
                if (warehouseId == 0)
                {
                    // After IDOK the picker has written WarehouseId into serchParams, which is
                    // read back below.
                    if (this.DoModal<OuterWarehouseWindow, SelectWarehouseParams>(null, serchParams) != IDOK)
                    {
                        //弹出选择框,获取仓库id关联的调入仓库
                        return;
                    }
                    else
                    {
                        warehouseId = serchParams.WarehouseId;
                        Q("#warehouse_list").SetValue(warehouseId);
                    }
                }

                // Rows are copied only when the master order names a non-zero transfer.
                if (null != orderInfo["transfer_id"] && orderInfo["transfer_id"].ToInteger() != 0)
                {
                    otherAddSpec(orderInfo["transfer_id"].ToInteger());
                    this.CalcGoodsTotal();
                }
            }
        }

        /// <summary>
        /// Switching the type resets the whole form; the user is asked first only when the table
        /// holds more than one child element.
        /// </summary>
        [SelectChanged("#stock_in_type")]
        void OnStockinTypeChange(Element e)
        {
            
            int stockInType = e.IntegerValue;

            // If the user declines, the dropdown goes back to srcOrderType, the type that was in
            // effect before this change.
            if (Q("#goods_list").ChildrenCount > 1 && !Confirm("更改入库类型后，需要重置界面，是否继续？"))
            {
                //设置回原来的选中状态
                Q("#stock_in_type").SetValue(srcOrderType);
                return;
            }

            // OnReset clears srcOrderType to 0, which is why the new type is stored again at the
            // end.
            OnReset();

            // Non-zero types take goods from a source order, so select-order is enabled and the
            // manual add, import and suite buttons are disabled; type 0 does the reverse.
            if (stockInType > 0) 
            {
                Q("#btn_select_order").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                Q("#btn_import_goods").SetState(ElementState.STATE_DISABLED);
                ForEach(el => el.SetState(ElementState.STATE_DISABLED), "#btn_add_goods,#btn_add_suite,#btn_add_suite_single,#btn_add_suite_multiple");
            }else
            {
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);
                Q("#btn_import_goods").SetState(ElementState.STATE_NONE,ElementState.STATE_DISABLED);
                ForEach(el => el.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED), "#btn_add_goods,#edt_barcode,#btn_add_suite,#btn_add_suite_single,#btn_add_suite_multiple");
            }
            // Recording the accepted type lets a later declined change restore it.
            srcOrderType = stockInType;
        }

        /**
         * 修改辅助单位
         */
        void changedAuxUnit(Element e)
        {
            // For example, a row with base_unit_name "无" and a unit_ratio of 12 ends with the unit
            // dropdown disabled and a unit_ratio of "1.00".
            string auxiliaryUnitName = e.Field("base_unit_name").StringValue;
            if (auxiliaryUnitName == "无")
            {
                e.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                e.Field("unit_ratio").SetValue("1.00");
            }
        }

        /// <summary>
        /// Opens the picker that matches the dropdown's type, fills the header from the chosen
        /// order and rebuilds the goods table from that order's details.
        /// </summary>
        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            //查询出对应的类型
            srcOrderType = Q("#stock_in_type").IntegerValue;
            // Type 0 only shows a message and does not return, so it matches no branch below and
            // just recalculates totals and marks rows.
            if (srcOrderType == 0)
            {
                Alert("调整入库无需选择原单据");
            }
            if (srcOrderType == 2)
            {//调拨入库
                // The picker is limited to transfers in the listed statuses and warehouse type;
                // the table is cleared only after the user confirms a choice.
                var searchParams = new StockTransferSelectParams
                {
                    Status = new[] { 50, 60, 66, 70 },
                    RightWareType = 3
                };
                if (this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, searchParams) != IDOK)
                {
                    return;
                }
                Q("#goods_list").ListViewClear();

                srcOrderId = searchParams.TransferId;

                Element w = Q("#stock_outer_in_info");
                w.Field("src_order_id").SetValue(srcOrderId);
                w.Field("src_order_no").SetValue(searchParams.TransferNo);

                // The remark field is cut to its first 255 characters before it is written into
                // the header.
                if (searchParams.Remark.Length > 255)
                {
                    searchParams.Remark = searchParams.Remark.Substring(0, 255);
                }
                w.Field("remark").SetValue(searchParams.Remark);
                warehouseId = searchParams.ToWarehouseId;
                // The target warehouse of the transfer becomes the stock-in warehouse and is
                // locked.
                w.Field("warehouse_id").SetValue(searchParams.ToWarehouseId).SetState(ElementState.STATE_DISABLED);
                Q("#goods_list").DbBind("wms.stockin.Transfer.getDetailByTransferAdapter", searchParams.TransferId);
            }
            else if (srcOrderType == 10)
            {//采购入库
                // Only purchase orders with status 40 and stock-in status 0, 1 or 5 are offered.
                var searchParams = new PurchaseOrderSelectParams
                {
                    Status = new int[] { 40 },
                    StockinStatus = new int[] { 0, 1, 5 },
                    WarehouseType = 2
                };
                if (this.DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, searchParams) != IDOK)
                {
                    return;
                }
                Q("#goods_list").ListViewClear();

                Element w = Q("#stock_outer_in_info");
                srcOrderId = searchParams.SinglePurchaseOrder.PurchaseId;
                warehouseId = searchParams.SinglePurchaseOrder.WarehouseId;
                w.Field("src_order_id").SetValue(srcOrderId);
                w.Field("src_order_no").SetValue(searchParams.SinglePurchaseOrder.PurchaseNo);
                w.Field("warehouse_id").SetValue(warehouseId).SetState(ElementState.STATE_DISABLED);
                w.Field("remark").SetValue(searchParams.SinglePurchaseOrder.Remark);

                // Rows are built by hand from the purchase detail instead of through an adapter
                // bind.
                RowSet yqlDetails = DB.Rows("purchase.PurchaseOrder.queryOrderDetail", srcOrderId);
                foreach (Row row in yqlDetails)
                {
                    // Lines with nothing left to receive (lack_num of 0 or less) are skipped; the
                    // rest expect exactly their lack_num.
                    decimal lackNum = row["lack_num"].ToDecimal(0);
                    if (lackNum.CompareTo(0) <= 0)
                    {
                        continue;
                    }
                    Element tr = Q("#goods_list_temp > tr").Clone();
                    // Only the listed columns are bound from the row; ids needed for saving go
                    // into data attributes below.
                    tr.AppendTo(Q("#goods_list")).Bind(row, new[] { "img_url", "spec_no", "goods_name", "goods_no", "spec_name", "spec_code", "barcode",
                        "base_unit_name", "unit_id", "unit_ratio", "remark", "batch_no", "expire_date" });
                    tr.SetData("spec_id", row["spec_id"]);
                    tr.SetData("base_unit_id", row["base_unit_id"]);
                    tr.SetData("batch_id", row["batch_id"]);

                    // sn_type is kept as row data for the numeric checks elsewhere, while the
                    // visible cell gets a text label.
                    int snType = row["sn_type"].ToInteger();
                    tr.SetData("sn_type", snType);

                    // Received quantities start at zero; the user enters them or copies them from
                    // expect_num with OnCopyNum.
                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(0m));
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0m));
                    tr.Field("expect_num").SetValue(ModelUtils.ToGoodsNum(lackNum));
                    tr.Field("defect").SetValue(0);

                    //启用序列号的类型
                    if (snType == 1)
                    {
                        tr.Field("sn_type").SetValue("强序列号");

                    }
                    else if (snType == 2)
                    {
                        tr.Field("sn_type").SetValue("弱序列号");
                    }
                    else 
                    {
                        tr.Field("sn_type").SetValue("未启用");
                    }
                }
            }
            else if (srcOrderType == 12) 
            {
                //销售退入
                var searchParams = new TradeRefundSelectParams
                {
                    Status = new[] { 30, 80 },
                    StockinStatus = new[] { 1, 2 },
                    Type = new [] { 2, 3 },
                    NotAllowWms = true
                };

                // Only refunds with the listed status, stock-in status and types are offered, and
                // NotAllowWms is passed to the picker.
                if (this.DoModal<TradeRefundSelectWindow, TradeRefundSelectParams>(null, searchParams) != IDOK)
                {
                    return;
                }
                //退换单校验是否该单据已经存在入库单
                if (!checkStockinOrderExist(searchParams.RefundId))
                {
                    return;
                }
                Q("#goods_list").ListViewClear();

                Element w = Q("#stock_outer_in_info");
                srcOrderId = searchParams.RefundId;
                this.warehouseId = searchParams.WarehouseId;

                w.Field("src_order_id").SetValue(srcOrderId);
                w.Field("src_order_no").SetValue(searchParams.RefundNo);
                w.Field("warehouse_id").SetValue(warehouseId).SetState(ElementState.STATE_DISABLED);
                w.Field("remark").SetValue(searchParams.Remark);

                // The refund detail adapter takes both the warehouse and the refund id.
                Q("#goods_list").DbBind("wms.stockin.Refund.getDetailBySalsRefundAdapter", warehouseId, srcOrderId);

                //设置辅助单位为数量的货品的辅助单位为不可更改，单位比为1
                var rows = Q("#goods_list").Rows();
                foreach (Element item in rows)
                {
                    changedAuxUnit(item);
                }

            }


            //重新计算货品数量
            CalcGoodsTotal();
            // Runs the auxiliary-unit rule on every row whichever branch filled the table.
            foreach (Element item in Q("#goods_list").Rows())
            {
                changedAuxUnit(item);
            }
            
            // Every row is flagged changed so that the save sends it, even though the user has not
            // edited it.
            ForEach(e => e.SetAttr("changed", "1", true), "#goods_list>tr:not(.header)");
        }

        /// <summary>
        /// Frees the sound player and closes an open import error window when the window closes.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
                audio.Close();
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange(Element e)
        {
            // Keeps the shared warehouse id in step with the dropdown; AddSpec and saving read the
            // field, not the control.
            warehouseId = Q("#warehouse_list").IntegerValue;
        }

        [ButtonStateChanged("#show_pic")]
        void OnShowPic(Element e)
        {
            // The body's "nopic" attribute is removed to show pictures and set to hide them, and
            // the choice is saved for OnLoad.
            if (e.BoolValue)
                Q("body").RemoveAttr("nopic", true);
            else
                Q("body").SetAttr("nopic", String.Empty, true);
            LDB.Cfg["stockouterin_goodspic_show"] = e.BoolValue;
        }

        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        void OnClickAddSuite()
        {
            // A warehouse is required because AddSpec looks up spec stock info per warehouse.
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            // A single suite is added with a count of 1.
            var searchParams = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, searchParams) == IDOK)
            {
                List<GoodsSuiteBriefInfo> suiteInfos = new List<GoodsSuiteBriefInfo>();
                List<decimal> numbers = new List<decimal>();
                suiteInfos.Add(searchParams.SuiteInfo);
                numbers.Add(1);
                AddSuite(suiteInfos, numbers);
            }
        }

        [MouseClick("#btn_add_suite_multiple")]
        void OnClickAddSuiteMult()
        {
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            // The multi-select picker returns parallel lists of suites and counts, which are
            // passed to AddSuite unchanged.
            var searchParams = new GoodsSuiteSelectParams
            {
                Multiple = true,
                ShowSelectedSuite = true,
                WithNumber = true
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, searchParams) != IDOK)
            {
                return;
            }
            List<GoodsSuiteBriefInfo> suiteInfoList = searchParams.SuiteInfoList;
            List<decimal> numArr = searchParams.Numbers;
            AddSuite(suiteInfoList, numArr);
        }

        /// <summary>
        /// Expands each chosen suite into its component specs and passes them to AddSpec,
        /// multiplying each component quantity by the suite count. For example, a suite with 2 of
        /// spec A, added 3 times, adds 6 of spec A.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
        {
            int len = suiteInfoList.Count;
            for (int i = 0; i < len; i++)
            {
                var suiteId = suiteInfoList[i].SuiteId;
                List<int> specIds = new List<int>();
                List<decimal> numbers = new List<decimal>();
                List<Boolean> defects = new List<Boolean>();

                // A suite id of 0 or less is an empty choice; with a single entry the user is told
                // to pick one, while in a list it is skipped.
                if (suiteId > 0)
                {
                    RowSet rs = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (Row row in rs)
                    {
                        // The component rows must supply an int spec_id because of the direct
                        // cast.
                        specIds.Add((int)row["spec_id"]);
                        numbers.Add(row["num"].ToDecimal(0) * numberList[i]);
                        defects.Add(false);
                    }
                    AddSpec(specIds, numbers);
                }
                else if (len == 1)
                {
                    Alert("请选择组合装");
                    break;
                }
            }
        }

        [Click("#btn_add_goods")]
        void OnClickAddSpec() 
        {
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            var searchParams = new GoodsSpecSelectParams
            {
                Multiple = true,
                WithNumber = true,
                WarehouseSearch = true,
                WarehouseId = warehouseId
            };
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, searchParams) != IDOK)
            {
                return;
            }
            AddSpec(searchParams.SpecIds, searchParams.Numbers);

            CalcGoodsTotal();

        }

        /// <summary>
        /// Adds quantities to the goods table. A spec that already has a row (matched by
        /// data-spec_id) is merged into that row; a missing spec gets a new row only when
        /// srcOrderType is 0. specIds and numArr are parallel lists.
        /// </summary>
        private void AddSpec(List<int> specIds, List<decimal> numArr)
        {
            Element goodsListView = Q("#goods_list");
            Element copyTrTemp = Q("#goods_list_temp > tr");
            Element lastTr = null;

            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i];
                // Only the first row with this spec is found, so duplicated lines made by the copy
                // command receive merged quantities on the first of them.
                Element addedTr = goodsListView.Q(string.Format("tr[data-spec_id={0}]", specId));

                if (addedTr == null)
                {
                    // Orders built from a source order are limited to its lines; each missing spec
                    // shows its own alert.
                    if (this.srcOrderType != 0)
                    {
                        Alert("引用的单据不允许额外添加货品");
                    }
                    else
                    {
                        Row row;
                        // Spec info comes per warehouse, which is why callers check that
                        // warehouseId is non-zero first.
                        row = DB.Row("wms.outer.OuterIn.getStockSpecInfoAdapter", warehouseId, specIds[i]);

                        Element newTr = copyTrTemp.Clone();
                        // rec_id 0 marks the row as new for the save; changed=1 makes it part of
                        // the save.
                        newTr.AppendTo(goodsListView).Bind(row, string.Empty, "wms.outer.OuterIn.getStockSpecInfoAdapter")
                            .SetAttr("changed", "1", true)
                            .SetAttr("rec_id", 0, true);
                        // Strong-serial specs (sn_type 1) start at zero because their quantity
                        // grows only as serial numbers are scanned or generated.
                        if (row["sn_type"].ToInteger() == 1)
                        {
                            newTr.Field("num").SetValue(ModelUtils.ZeroNum);
                        }
                        else 
                        {
                            newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                        }
                        
                        RefreshTr(newTr);

                        lastTr = newTr;
                        SelectTableRow(newTr);
                    }

                }
                else
                {
                    // A row that was soft-deleted is revived, and its old quantity is dropped
                    // rather than added to.
                    bool hasDeleted = addedTr.AttrExists("deleted");
                    addedTr.RemoveAttr("deleted", true);
                    int snType = addedTr.GetData("sn_type", 0);
                    Element fieldNum = addedTr.Field("num");
                    decimal newNumber = 0;
                    // For example, a live row with num 5 and an added 2 ends at 7, while a deleted
                    // row with num 5 and an added 2 ends at 2; for sn_type 1 rows neither part is
                    // added.
                    if (hasDeleted || snType == 1)
                    {
                        newNumber += 0;
                    }
                    else 
                    {
                        newNumber += fieldNum.DecimalValue;
                    }
                    if (snType == 1)
                    {
                        newNumber += 0;
                    }
                    else 
                    {
                        newNumber += numArr[i];
                    }
                    
                    fieldNum.SetValue(ModelUtils.ToGoodsNum(newNumber));

                    RefreshTr(addedTr);
                    lastTr = addedTr;
                    SelectTableRow(addedTr);
                }
            }

            // After the loop only the last touched row stays checked and scrolled into view.
            if (lastTr != null)
            {
                goodsListView.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
        }

        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // Reads the barcode box, clears it, resolves the barcode to one spec and adds 1 of it,
            // with sounds for success and failure.
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            string barcode = Q("#edt_barcode").StringValue;
            barcode = barcode.Trim();
            Q("#edt_barcode").SetValue(String.Empty);
            // After trimming, an empty entry does nothing, and the box has already been cleared.
            if (barcode == String.Empty)
            {
                return;
            }
            // The facade call receives this window and two flags; a null result means no goods
            // matched.
            GoodsBriefInfo goods = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true, false);
            if (goods == null)
            {
                if (audio != null)
                    audio.Play("f");

                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }

            // Suites are refused here; they must be added with the suite buttons.
            if (goods.IsSuite)
            {
                if (audio != null)
                    audio.Play("f");

                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            List<int> specIds = new List<int> { goods.TargetId };
            AddSpec(specIds, new List<decimal> { 1 });
            if (audio != null)
                audio.Play("s");

            CalcGoodsTotal();
        }

        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Applies to every live row that is not deleted.
            string selector = "#goods_list>tr:not([deleted]):not(.header)";
            OnApply(selector); 
        }

        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            string selector = "#goods_list>tr:checked:not(.header)";

            // Q returns null when no data row is checked.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the last edited field (found by lastChangeUid) into the same field
        /// of every row that matches the selector, then reruns the quantity conversion for num or
        /// num2.
        /// </summary>
        void OnApply(string selector)
        {
            // If that element is gone, for example after the table was rebound, nothing happens.
            Element el = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null)
                return;
            
            string f = el.Attr("field");
            if (f == null)
                return;

            // Quantities are copied only to sn_type 0 rows, because serial-managed quantities
            // follow their serial counts.
            if ("num" == f || "num2" == f)
            {
                selector += "[data-sn_type=0]";
            }

            // The selector ends up like "#goods_list>tr:checked:not(.header)[data-sn_type=0]
            // [field=num]".
            ForEach(o => o.SetValue(el.Value), selector + " [field=" + f + "]");
            ForEach(o => o.SetAttr("changed", "1", true), selector);

            // Only num and num2 have a linked value to recalculate; other fields such as remark or
            // batch_no are copied as they are.
            RowChangeNotify proc = null;
            switch (f)
            {
                case "num":
                    proc = OnEditNumChange;
                    break;
                case "num2":
                    proc = OnEditAuxNumChange;
                    break;
            }

            if (proc != null)
                ForEach(element => proc(element), selector);
        }

        /// <summary>
        /// Leaves this row as the only checked row of its table and scrolls it into view; a null
        /// row is ignored.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
                return;
            Element tw = tr.SelectParent("table");
            tw.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED);
            tr.ScrollToView(false, false);
        }

        [Click("#btn_copy_num")]
        protected void OnCopyNum()
        {
            // All rows are flagged changed, deleted ones included, before the copy.
            ForEach(o => o.SetAttr("changed", "1", true), "#goods_list>tr:not(.header)");
            foreach (Element item in this.Q("#goods_list").Rows())
            {
                if (item.AttrExists("deleted"))
                    continue;
                // Strong-serial rows keep their num; every other live row gets num set to its
                // expect_num.
                if (item.GetData("sn_type", 0) != 1)
                {
                    decimal sugNum = item.Field("expect_num").DecimalValue;
                    item.Field("num").SetValue(sugNum);
                }
            }
            this.CalcGoodsTotal();
        }

        [LostFocus("#goods_list > tr [field]")]
        protected void OnLostFocus(Element el) 
        {
            // Recorded on focus loss so that the apply buttons know which field to spread.
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// Rows that are already saved (non-zero rec id) are only marked deleted so the save can
        /// send their ids for removal; new rows are removed from the table.
        /// </summary>
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element goodsListView = Q("#goods_list");
            Element selection = goodsListView.Q("tr:checked");
            if (selection == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
                return;

            goodsListView.ForEach(element =>
            {
                if (element.RecId() != 0)
                    element.SetAttr("deleted", String.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                else
                    element.SetAttr("delayDeleted", 1);
            }, "tr:not(.header):checked");

            // New rows are flagged first and destroyed afterwards, outside the loop that walks the
            // checked rows.
            goodsListView.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy());

            // The table is refreshed and its script renumbers the sequence column after the
            // removals.
            goodsListView.Update(true).Xcall("fix_seq");

            this.CalcGoodsTotal();
        }

        [GotFocus("#goods_list [delay_fill]")]
        [UpdatePopupUI("#goods_list [delay_fill]")]
        protected void OnLoadAuxUnit(Element e)
        {
            // The unit dropdown is filled only on focus or popup, using the row's base unit id.
            int unitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            e.FillDelay(unitId);
        }

        /// <summary>
        /// Recomputes num2 from num and the ratio of the newly chosen unit, and stores that ratio.
        /// For example, num 24 with a ratio of 12 gives num2 2.
        /// </summary>
        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element tr = e.SelectParent("tr");
            var baseRatio = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);
            decimal qty = tr.Field("num").DecimalValue;
            decimal preNum = (qty / baseRatio.ToDecimal(0));
            
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(preNum));
            tr.Field("unit_ratio").SetValue(baseRatio);
        }

        [EditValueChanged("#goods_list edit[field='remark']")]
        [SelectChanged("[field='expire_date']")]
        protected void OnEditExpireDateChange(Element e)
        {
            lastChangeUid = e.UID;
        }

        /// <summary>
        /// Converts num into num2 with the row's unit_ratio, treating a ratio of 0 as 1, then
        /// updates the total. For example, num 30 with a ratio of 12 gives num2 2.5.
        /// </summary>
        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Rows whose num cell is marked invalid are not converted, so bad input does not
            // spread.
            if (tr.Exists("td[field='num'][invalid]"))
                return;
            decimal qty = tr.Field("num").DecimalValue;
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
                unitRatio = 1;
            tr.Field("num2").SetValue(qty / unitRatio);
            // Also records the field for OnApply; AddSpec, the serial handlers and OnApply call
            // this method directly to keep num2 in step.
            lastChangeUid = e.UID;
            CalcGoodsTotal();
        }

        /// <summary>
        /// The reverse of the num handler: num is set to num2 times unit_ratio, with a ratio of 0
        /// treated as 1. For example, num2 2 with a ratio of 12 gives num 24.
        /// </summary>
        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr.Exists("td[field='num2'][invalid]"))
                return;

            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
                unitRatio = 1;

            decimal auxQty = tr.Field("num2").DecimalValue;
            decimal qty = auxQty * unitRatio;

            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(qty));
            lastChangeUid = e.UID;
            CalcGoodsTotal();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // After the save the order is reloaded from the database so new rows get their record
            // ids; a window opened for an existing order then closes.
            if (!SaveOrder(false))
                return;
            Alert("保存成功");
            LoadStockOtherinOrder();

            if (args != null && args.orderId > 0)
            {
                EndDialog(1);
            }
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // Submitting saves with hasShip 1 and then resets the form for a new order instead of
            // reloading it.
            if (!SaveOrder(true))
                return;
            Alert("提交成功");
            OnReset();

            if (args != null && args.orderId > 0)
            {
                EndDialog(1);
            }
        }

        /// <summary>
        /// Validation runs first; realSaveOrder returns true in this code, so a false result here
        /// comes only from checkOrder.
        /// </summary>
        bool SaveOrder(bool submit)
        {
            if (!checkOrder())
            {
                return false;
            }
            return realSaveOrder(submit);
        }

        [Click("#btn_reset")]
        protected void OnReset()
        {
            stockInId = 0;
            ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED), "div.tool >div:not(.tool),btn:not(#btn_reset)");
            // The default comes from local config with 0 as the fallback, so warehouseId can end
            // up 0 and block adding goods until the user picks one.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("stock_outer_in_warehouse_id", 0));
            warehouseId = Q("#warehouse_list").IntegerValue;
            Q("#warehouse_list").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            Q("#outer_in_reason").SetValue(0);
            Q("#logistics_list").SetValue(0);
            // The ".temp" filter keeps the hidden row template that AddSpec and the source-order
            // paths clone.
            Q("table:not(.temp)").ListViewClear();

            Q("#stock_outer_in_info").Field("src_order_no").SetValue(String.Empty);
            Q("#stock_outer_in_info").Field("src_order_id").SetValue(0);
            Q("#stock_outer_in_info").Field("outer_in_no").SetValue(String.Empty);
            Q("#stock_outer_in_info").Field("creator_name").SetValue(String.Empty);
            Q("#stock_outer_in_info").Field("logistics_no").SetValue(String.Empty);
            Q("#stock_outer_in_info").Field("remark").SetValue(String.Empty);
            Q("#stock_outer_in_info").Field("version_id").SetValue(0);
            Q("#stock_outer_in_info").Field("flag_id").SetValue(0);

            srcOrderId = 0;
            srcOrderType = 0;
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));

        }

        [Click("#btn_add_reason_type")]
        void OnClickAddReasonType()
        {
            // After the reason dialog closes, the dropdown is refreshed so new reasons appear.
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.OUTER_IN);
            Q("#outer_in_reason").DbRefresh();
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OUTER_IN);
            Q("#stock_outer_flag").DbRefresh();
        }

        protected void LoadStockOtherinOrder()
        {
            // Rebinds the header and rows by stockInId and then locks the warehouse and
            // source-order choice, because a saved order keeps them.
            Q("#stock_outer_in_info").DbBind("wms.outer.OuterIn.get", stockInId);
            Q("#goods_list").DbBind("wms.outer.OuterIn.getDetailAdapter", stockInId);

            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED);
            Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);
            return;
        }

        void CalcGoodsTotal()
        {
            // While any live row has an invalid num the old total is left unchanged.
            if (!OnCheckDecimal())
                return;
            decimal goodsCount = 0;

            // Only rows that are not deleted count; for example, rows of 3, 4 and a deleted 5 give
            // a total of 7.
            ForEach(element => goodsCount += element.Field("num").DecimalValue,
                "#goods_list > tr:not([deleted]):not(.header)");

            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));

        }

        /// <summary>
        /// Returns false if any live row has a num cell marked invalid; the callback returns true
        /// on the first such row.
        /// </summary>
        bool OnCheckDecimal()
        {
            Element goodsListView = Q("#goods_list");
            bool result = true;
            goodsListView.ForEach(element =>
            {
                if (element.Exists("td[field='num'][invalid]"))
                {
                    result = false;
                    return true;
                }
                return false;
            }, "tr:not([deleted]):not(.header)");
            return result;
        }

        [Click("[import_code=outer_in] button")]
        void OnImportData(Element btn)
        {
            // The order is saved first so that a stockInId exists for the server-side import.
            if (!SaveOrder(false))
                return;
            try
            {
                // A null result means the import returned no rows, and the finally block still
                // rebinds.
                var rows = Q("[import_code=outer_in]").importQuery("wms.outer.OuterIn.importGoods", warehouseId, stockInId);
                if (rows == null)
                    return;

                List<Row> errorList = new List<Row>();
                var importRows = new List<Dictionary<string, object>>();
                foreach (Row row in rows)
                {
                    Dictionary<string, object> record = new Dictionary<string, object>();

                    int snType = row["sn_type"].ToInteger();
                    record["spec_no"] = row["spec_no"].ToString();
                    record["spec_id"] = row["spec_id"].ToInteger();
                    record["defect"] = row["defect"].ToBool();
                    record["sn_type"] = snType;
                    // Strong-serial rows are imported with zero quantities, because serials set
                    // their counts later.
                    if (snType == 1)
                    {
                        record["num"] = 0m;
                        record["num2"] = 0m;
                    }
                    else 
                    {
                        record["num"] = row["num"].ToDecimal(0); ;
                        record["num2"] = row["num2"].ToDecimal(0);
                    }
                    
                    if (row["remark"] != null)
                        record["remark"] = row["remark"].ToString();
                    else
                        record["remark"] =String.Empty;
                    record["unit_id"] = row["unit_id"].ToInteger();
                    record["base_unit_id"] = row["base_unit_id"].ToInteger();
                    record["unit_ratio"] = row["unit_ratio"].ToDecimal(0);
                    record["batch_id"] = row["batch_id"].ToInteger();
                    record["expire_date"]= row["expire_date"];
                    importRows.Add(record);
                    // A row counts as failed when its error_message text is non-empty.
                    if (!row["error_message"].ToString().Equals(String.Empty))
                        errorList.Add(row);
                }
                // A single failing row stops the whole import: nothing is saved and the errors are
                // listed by spec_no.
                if (errorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "货品导入失败原因",
                        Head = new TupleList { 
                            { "spec_no", "商家编码" },  
                            {"error_message", "失败原因"}
                        },
                        Rows = errorList
                    });
                    return;
                }
                // Only a file without errors reaches the save; the finally block then reloads the
                // rows either way.
                DB.Call("wms.outer.OuterIn.saveCorrectGoods", stockInId, importRows);
            }
            finally
            {
                Q("#goods_list").DbBind("wms.outer.OuterIn.getDetailAdapter", stockInId);
                CalcGoodsTotal();
            }
        }

        [ButtonStateChanged("widget[field='defect']")]
        protected void ChangeAvaliableNum(Element e)
        {
            // A defective item's cell gets a red background, and unchecking clears it.
            bool defect = e.BoolValue;
            e.SelectParent("td").SetStyleAttr("background", defect ? "#ff0000" : "none", true);
        }

        [Command("#mnu_copy")]
        protected void OnCopyAddSpec()
        {
            // Duplicating a line is allowed only when the setting permits the same goods on
            // several lines.
            if (!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择复制的货品");
                return;
            }

            // The copy goes right below the source row as a new unsaved line with zero quantities
            // and the same unit.
            Element newTr = tr.Clone();
            Q("#goods_list").Insert(newTr, tr.Index + 1);
            newTr.SetAttr("rec_id", 0, true).SetAttr("changed", 1, true);
            newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
            newTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
            newTr.Field("unit_id").SetValue(tr.Field("unit_id").IntegerValue);

            SelectTableRow(newTr);
            // Runs the num handler so num2 and the total follow the zeroed quantity.
            OnEditNumChange(newTr.Field("num"));
        }

        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // The button's parent is the batch cell, and that cell's parent is taken as the row;
            // either being null stops the handler.
            Element btn_span = e.Parent;
            if (btn_span == null)
                return;
            Element tr = btn_span.Parent;
            if (tr == null)
                return;

            int warehouse_id = Q("#warehouse_list").IntegerValue;//仓库ID
            string spec_no = tr.Field("spec_no").StringValue;
            bool defect = tr.Field("defect").BoolValue;

            // The batch picker is filtered by warehouse, spec_no and the row's defect flag.
            var searchParams = new StockBatchSelectParams { WarehouseId = warehouse_id, OtherBatch = false, SpecNo = spec_no, Defect = defect };
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, searchParams) == IDOK)
            {
                btn_span.Q("[field='batch_no']").SetValue(searchParams.BatchNO);
                // The expiry date is overwritten only when the picker returned a non-empty date.
                if (searchParams.ExpireDate != null && !String.Empty.Equals(searchParams.ExpireDate))
                {
                    tr.Field("expire_date").SetValue(searchParams.ExpireDate);
                }
                tr.SetData("batch_id", searchParams.BatchId).SetAttr("changed", "1", true);
                // Recording the batch field lets the apply buttons copy this batch to other rows.
                lastChangeUid = tr.Field("batch_no").UID;
            }
        }

        /// <summary>
        /// 入库单 批次带出
        /// </summary>
        public void batchCheck()
        {
            // Collects the non-blank batch numbers typed into rows; a row with a blank batch
            // number gets batch_id 0.
            List<string> batchNoList = new List<string>();
            Q("#goods_list").ForEach(e => {
                string batchNoStr = e.Field("batch_no").StringValue;
                if (String.IsNullOrWhiteSpace(batchNoStr))
                {
                    e.SetData("batch_id", 0);
                    return;
                }
                batchNoList.Add(batchNoStr);

            }, "tr:not(.header)");

            // The server checks or creates each batch number and returns batch_no and batch_id
            // pairs; every row whose text matches gets that id. For example, two rows typed "B1"
            // both get the id returned for "B1".
            IList batchs = (IList)DB.Call("wms.stockin.Base.batchNoCheckAndCreate", batchNoList);
            foreach (IDictionary<string, object> info in batchs)
            {
                string goodsBatchNo = info["batch_no"].ToString();//货品中的批次号
                int batchId = info["batch_id"].ToInteger();//检查返回的批次ID
                Q("#goods_list").ForEach(e => {
                    string e_batchNoStr = e.Field("batch_no").StringValue;//货品批次号
                    if (e_batchNoStr.Equals(goodsBatchNo))
                    {
                        e.SetData("batch_id", batchId);
                    }

                }, "tr:not(.header)");
            }
        }

        bool checkStockinOrderExist(int srcOrderId)
        {
            // The cast expects the procedure to return a bool.
            bool orderExist = (bool)DB.Call("wms.stockin.Refund.orderExist", srcOrderId);
            // An existing pending order only triggers a confirmation; the user may still go on.
            if (orderExist && !Confirm("所选退换单已存在待审核或编辑中的入库单 是否继续?"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the transfer's spec lines into new rows, keeping ids, defect and sn_type as row
        /// data, and flags every row changed so that the save sends them.
        /// </summary>
        void otherAddSpec(int transferId)
        {
            Element goodsListView = Q("#goods_list");
            RowSet rs = DB.Rows("wms.stocktransfer.Manage.getSpecInfo", transferId);

            foreach (Row row in rs)
            {
                Element newTr = Q("#goods_list_temp > tr").Clone();
                newTr.AppendTo(Q("#goods_list")).Bind(row, new[] { "img_url", "spec_no", "goods_name", "goods_no", "spec_name", "spec_code", "barcode", "defect", "expect_num"
                    ,"base_unit_name", "unit_id", "unit_ratio", "remark", "batch_no", "expire_date" });
                newTr.SetData("spec_id", row["spec_id"]);
                newTr.SetData("base_unit_id", row["base_unit_id"]);
                newTr.SetData("batch_id", row["batch_id"]);
                newTr.SetData("defect", row["defect"]);
                newTr.SetData("sn_type", row["sn_type"]);

                int snType = row["sn_type"].ToInteger();
                 // Strong-serial rows get zero quantities; other rows keep the num bound from the
                 // template.
                 if (snType == 1)
                    {
                        newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(0m));
                        newTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0m));
                        newTr.Field("sn_type").SetValue("强序列号");
                    }
                    else if (snType == 2)
                    {
                        newTr.Field("sn_type").SetValue("弱序列号");
                    }
                    else 
                    {
                        newTr.Field("sn_type").SetValue("未启用");
                    }
            }
            // ":root" limits the flag to direct rows of this table.
            goodsListView.ForEach(e => e.SetAttr("changed", "1", true), ":root > tr:not(.header)");

            //设置辅助单位为数量的货品的辅助单位为不可更改，单位比为1
            foreach (Element item in Q("#goods_list").Rows())
            {
                changedAuxUnit(item);
            }
        }

        /// <summary>
        /// 扫描序列号
        /// </summary>
        [Click("#btn_serial")]
        protected void OnScanSerial()
        {
            // Adds one scanned serial number to a goods row: the order is saved if needed, the row
            // is picked, the serial is inserted through the database and the row's num goes up by
            // 1.
            int warehouse = Q("#warehouse_list").IntegerValue;
            if (warehouse <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            Element serialCode = Q("#serial_number");
            string snText = serialCode.StringValue.Trim();
            if (string.IsNullOrEmpty(snText))
            {
                Alert("序列号编码不能为空");
                serialCode.SetState(ElementState.STATE_FOCUS);
                return;
            }

            // The length range is inclusive; for example, with limits 10 and 12, a 9-character
            // serial is refused and a 12-character one is accepted.
            if (serialLimit)
            {
                if (snText.Length < serialLimitBegin || snText.Length > serialLimitEnd)
                {
                    Alert("序列号长度不满足系统设置区间范围");
                    serialCode.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }

            // The box is cleared only once the serial has passed the checks, so a rejected entry
            // can be fixed in place.
            serialCode.SetValue(string.Empty);

            bool saveOrder = false;
            Q("#goods_list").ForEach(element =>
            {
                // Footer rows are skipped; any live row without a record id means the order must
                // be saved before serials can be attached.
                if (element.Parent.Test("tfoot"))
                    return;

                if (element.RecId() <= 0)
                {
                    saveOrder = true;
                    return;
                }
                

            }, "tr:not([deleted]):not(.header)");
            if (saveOrder)
            {
                if (!Confirm("需要先保存入库单才可扫描，是否立即保存？"))
                {
                    serialCode.SetState(ElementState.STATE_FOCUS);
                    return;
                }
                saveOrderForSn(false);
            }

            Element tr =null;
            // A known serial names its spec; an unknown serial, or one with spec_id 0, goes to the
            // row the user has selected.
            IDictionary<string, object> detail = (IDictionary<string, object>)DB.Call("wms.outer.OuterIn.getSN", snText);
            if (detail == null)
            {//序列号库中不存在唯一编号
                tr = Q("#goods_list>tr:checked");
                
            }else 
            {
                int specId = detail["spec_id"].ToInteger();
                if (specId != 0) 
                {
                    // With one live row for the spec it is used; with several, exactly one must be
                    // checked.
                    List<Element> goodssibings = FindAll(string.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", specId));
                    if (goodssibings.Count == 1)
                    {
                        tr = goodssibings[0];
                    }
                    else if (goodssibings.Count > 1)
                    {
                        goodssibings = goodssibings.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                        if (goodssibings.Count == 0)
                        {
                            Alert("该货品在页面中存在多条，请选中要添加数量的行");
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                            if (audio != null)
                                audio.Play("f");

                            return;
                        }
                        else if (goodssibings.Count > 1)
                        {
                            Alert("请不要同时选中多行货品");
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                            if (audio != null)
                                audio.Play("f");

                            return;
                        }
                        tr = goodssibings[0];
                    }
                    else if (goodssibings.Count == 0)//查询出已删除的货品
                    {
                        // If only a deleted row exists for the spec, the first such row is revived
                        // and used.
                        goodssibings = FindAll(string.Format("#goods_list>tr[deleted][data-spec_id={0}]", specId));
                        if (goodssibings.Count >= 1)
                        {
                            tr = goodssibings[0];
                            tr.RemoveAttr("deleted", true);
                        }
                    }
                }
                else 
                {//spec系列号库 序列号列表中存在 并且没有保存到的tr中,tr为页面点击选中的tr
                    List<Element> trs = Q("#goods_list").SelectedRows();
                    if (trs.Count == 1)
                    {
                        tr = trs[0];
                    }
                    if (trs.Count > 1)
                    {
                        Alert("请不要同时选中多行货品");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        if (audio != null)
                            audio.Play("f");

                        return;
                    }
                }   
            }
            if (null == tr)
            {
                Alert("请选择对应货品");
                serialCode.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // Invalid quantity rows are skipped without a message.
            if (tr.Exists("td[field='num'][invalid]"))
            {//该行数量有问题 不允许新增
                return;
            }

            // The row must already be saved, because the serial detail is keyed by its record id.
            int recId = tr.RecId();
            if (recId <= 0)
            {
                Alert("货品不存在");
                serialCode.SetState(ElementState.STATE_FOCUS);
                return;
            }

            //插入sn表，判断序列号是否超过预计数量(数据库 exists 10 rows)
            try
            {
                // The database call may refuse the serial, and its exception is shown; num is
                // raised only after the insert succeeds.
                DB.Call("wms.outer.OuterIn.insertSNDetail", recId, snText);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                serialCode.SetState(ElementState.STATE_FOCUS);
                return;
            }

            Element snList = Q("#outer_stockin_sn_list");
            snList.DbPageBind("wms.outer.OuterIn.getSNDetail", recId, string.Empty);

            //成功后要将入库数量+1
            decimal num = tr.Field("num").DecimalValue + 1;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / tr.Field("unit_ratio").DecimalValue));
            SelectTableRow(tr);
            OnEditNumChange(tr.Field("num"));
        }

        [Click("[import_code='outer_stockin_sn'] button")]
        protected void OnImportSn(Element btn)
        {
            // Validates, saves, then imports serials against stockInId and reloads the order so
            // the row quantities match the server; a dictionary result is treated as an error to
            // show.
            if (!checkOrder())
                return;

            saveOrderForSn(false);
            object result = Q("[import_code=outer_stockin_sn]").Import(stockInId);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
            }
            LoadStockOtherinOrder();
            Q("#outer_stockin_sn_list").ListViewClear();
            CalcGoodsTotal();
        }

        [Click("#btn_multi_sn")]
        protected void OnClickMultiSn()
        {
            // Generates createNum serials on the server for the checked strong-serial row and
            // raises its num by the same amount.
            int warehouse = Q("#warehouse_list").IntegerValue;
            if (warehouse <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }

           Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择对应货品");
                return;
            }
            if(tr.GetData("sn_type", 0) != 1)
            {
                Alert("所选货品没有启用强序列号管理");
                return;
            }
            
            // The count must be between 1 and 99; 100 or more is refused.
            int createNum = Q("#edt_sn_num").IntegerValue;
            if (createNum < 1)
            {
                Alert("生成数量不能小于1");
                return;
            }
            if (createNum >= 100)
            {
                Alert("不建议序列号生成数量大于100,请手动修改!");
                return;
            }
            int recId = tr.RecId();
            if (stockInId <= 0 || recId <=0)
            {
                if (!Confirm("需要先保存入库单才可扫描，是否立即保存？"))
                {
                    return;
                }
                saveOrderForSn(false);
                //只能根据索引来重新查询tr,因为id会被保存为0
                int index = tr.Index;
                ForEach(element =>
                {
                    if (element.Index == index)
                    {
                        tr = element;
                    }

                }, "#goods_list > tr");
                recId = tr.RecId();
            }

            Element snList = Q("#outer_stockin_sn_list");
            // The batch insert runs through a paged bind of the serial list.
            snList.DbPageBind("wms.outer.OuterIn.insertSNDetailBatch",recId,createNum);

            //成功后要将入库数量设置
            decimal num = tr.Field("num").DecimalValue + createNum;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / tr.Field("unit_ratio").DecimalValue));
            SelectTableRow(tr);
            OnEditNumChange(tr.Field("num"));
            this.OnSerialQuery();
        }

        [Click("#btn_sn_delete")]
        void OnClickSnDelete()
        {
            // Deletes the serial numbers selected in the serial list and lowers the checked row's
            // num by their count.
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择对应货品");
                return;
            }

            List<int> delIds = Q("#outer_stockin_sn_list").SelectedRowsId(false);
            if (delIds.Count <= 0)
            {
                Alert("请选择要删除的序列号编码");
                return;
            }
            bool invalidFlag = false;
            ForEach(
                element =>
                {
                    if (element.Exists("td[field='num'][invalid]"))
                    {
                        invalidFlag = true;
                    }
                },
                "#goods_list>tr:checked");
            // A row with an invalid quantity stops the deletion before the confirmation.
            if (invalidFlag)
                return;

            if (!Confirm("确定删除所选序列号吗?"))
                return;

            DB.Call("wms.outer.OuterIn.deleteSNDetail", delIds);
            // For example, num 8 with 3 serials deleted becomes 5.
            decimal num = tr.Field("num").DecimalValue - delIds.Count;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
            tr.Field("num2").SetValue((num / tr.Field("unit_ratio").DecimalValue));
            OnSerialQuery();
            OnEditNumChange(tr.Field("num"));
        }

        /// <summary>
        /// 序列号查询
        /// </summary>
        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            // Lists the serials of the checked row, filtered by the trimmed text in the search
            // box.
            Element editTr = Q("#goods_list>tr:checked");
            if (editTr == null)
            {
                Alert("请选择要查询的货品");
                return;
            }

            int rec_id = editTr.RecId();

            string serial_number = Q("#edt_serial_number").StringValue;
            serial_number = serial_number.Trim();
            Q("#outer_stockin_sn_list").DbPageBind("wms.outer.OuterIn.getSNDetail", rec_id, serial_number);
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // Stores the inverse of the checkbox's checked state under the key that OnLoad reads.
            LDB.Cfg["outer_stockin_show_sn"] = !e.BoolValue;
        }

        protected void ShowSnList()
        {
            // The panel is shown only when the checkbox reads as checked, and the box is then
            // unchecked.
            bool isShowSn = Q("#chk_show_sn").BoolValue;
            //如果配置为 不显示 ,复选框默认无选中
            if (isShowSn) 
            {
                Q("#chk_show_sn").SetValue(false);
                Q("#div_sn").SetStyleAttr("display", "block", true);
 
            }
        }

        /// <summary>
        /// Applies the "无" unit rule and recomputes num2 from num, treating a ratio of 0 as 1; rows
        /// with an invalid num or num2 are left unchanged.
        /// </summary>
        protected void RefreshTr(Element tr)
        {
            if (tr.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                return;
            string auxiliaryUnitName = tr.Field("base_unit_name").StringValue;

            if (auxiliaryUnitName == "无")
            {
                tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                tr.Field("unit_ratio").SetValue("1.00");
            }

            decimal num = tr.Field("num").DecimalValue;

            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            if (unitRatio.Equals(0))
                unitRatio = 1;
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(num / unitRatio));
        }

        /// <summary>
        /// Builds the header values and row records from the form and creates or updates the order,
        /// passing 1 as hasShip when submitting.
        /// </summary>
        bool realSaveOrder(bool submit)
        {
            // Runs first so that each row's batch_id data matches its typed batch number before
            // the row fields are read.
            batchCheck();
            Element orderInfo = Q("#stock_outer_in_info");
            // The first argument is false here and true for the rows; only the listed header
            // fields are sent.
            Dictionary<string, object> orderValue = orderInfo.Fields(false, "warehouse_id", "reason_id", "flag_id", "logistics_id", "version_id",
                "logistics_no", "remark", "src_order_type", "src_order_id", "src_order_no");

            var rows = new List<Dictionary<string, object>>();
            var delRecIds = new List<int>();

            foreach (Element each in Q("#goods_list").Rows())
            {
                if (!each.AttrExists("deleted"))
                {
                    bool defect = each.Field("defect").BoolValue;
                    var record = each.Fields(true, "rec_id", "spec_id", "defect", "num", "num2", "base_unit_id", "unit_id",
                            "unit_ratio", "remark", "batch_id", "expire_date","sn_type", "expect_num");
                    // The defect flag is written back from the checkbox only for orders without a
                    // source order.
                    if (orderValue["src_order_type"].ToInteger() == 0)
                    {
                        record["defect"] = defect;
                    }
                    rows.Add(record);

                } else 
                {
                    // Rows that are marked deleted are sent by record id for removal; new rows
                    // were already destroyed, so they never reach this point.
                    delRecIds.Add(each.RecId());
                }
            }

            int hasShip = submit ? 1 : 0;
            // On create the server returns the new id, which is kept so that later saves update
            // this order.
            if (stockInId == 0)
            {
                stockInId = (int)DB.Call("wms.outer.OuterIn.create", orderValue, rows, hasShip);
            }
            else
            {
                orderValue["rec_id"] = stockInId;
                DB.Call("wms.outer.OuterIn.update", orderValue, rows, delRecIds, hasShip);
            }
            return true;
        }

        private void saveOrderForSn(bool submit)
        {
            // Always saves as a draft whatever the argument, then shows a message and reloads so
            // the rows get record ids for serial work.
            realSaveOrder(false);
            Alert(submit  ? "提交成功" : "保存成功");
            LoadStockOtherinOrder();
        }

        private void isReloadGoodsList()
        {
            // When the server reports exported serials, the header and rows are rebound from the
            // new detail adapter and saved again.
            bool isExportSn = DB.Call("wms.outer.OuterIn.isExportSn",stockInId).ToBool();
            if (isExportSn)
            {
                Q("#stock_outer_in_info").DbBind("wms.outer.OuterIn.get", stockInId);
                Q("#goods_list").DbBind("wms.outer.OuterIn.getNewDetailAdapter", stockInId);
                realSaveOrder(false);
            }
        }

        bool checkOrder()
        {
            if (warehouseId == 0) 
            {
                Alert("请指定仓库");
                return false;
            }
            // The type is read again from the dropdown, so a type changed without picking a source
            // order fails here.
            srcOrderType = Q("#stock_in_type").IntegerValue;
            if (srcOrderType != 0 && srcOrderId == 0)
            {
                Alert("请选择原始单");
                return false;
            }

            Element goodsListView = Q("#goods_list");
            // Any invalid num cell, even on a deleted row, blocks the save.
            if (goodsListView.Exists("td[field='num'][invalid]"))
            {
                Alert("入库货品相关数据录入不是有效数字");
                return false;
            }
            return true;
        }

        [ClickTR("#goods_list")]
        protected void selectGoodsListChange() 
        {
            // Clicking a row shows that row's serial numbers, using its record id with no search
            // filter.
            Element editTr = Q("#goods_list > tr:checked");
            if (editTr == null)
            {
                return;
            }

            int recId = editTr.RecId();

            Q("#outer_stockin_sn_list").DbPageBind("wms.outer.OuterIn.getSNDetail", recId, string.Empty);
            
        }

    } // end class
} // end namespace
