/*
 * Drives the transfer stock-out bill window, which has the same load, select and save flow as the
 * purchase-return window plus a few extras. Configuration read in OnLoad turns on two things:
 * quantity-overrun alerts (isCheckNum) and position-level stock checks (showPositionInput).
 * CheckStockoutNum flags rows whose quantity exceeds the expected amount. OrderCheck validates the
 * bill before it is saved and can show a list of problems that the user may override.
 * OnClickPositionSelect fills each row's position reserve amount, and OrderCheck then compares
 * that amount against the quantity. OrderCreate and OrderUpdate pass a pack-number map along with
 * the goods rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/stock_out_transfer.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768, Title = "调拨出库单")]
    class StockOutTransferWindow : StockOutEditableWindow
    {
        /// <summary>
        /// When true, CheckStockoutNum may raise an alert for overrun rows. When false, the rows
        /// are only marked.
        /// </summary>
        bool isCheckNum = false;
        /// <summary>
        /// Enables the position-reserve query and the matching check in OrderCheck for the
        /// transfer, export and prepare-turnover modes.
        /// </summary>
        bool showPositionInput = false;

        public StockOutTransferWindow()
        {
        }

        protected override void OnLoad()
        {
            // Any configuration value that contains the character "2" turns position input on.
            if (DB.Cfg.Get("move_order_strong_reserve_open", string.Empty).Contains("2"))
            {
                showPositionInput = true;
            }
            isCheckNum = DB.Cfg.Get("stockout_transfer_check_num", false);
            srcOrderType = 2;
            Q("#stockout_sn_list").Xcall("attach", "wms.stockout.Base.getSnDetail");
            if (LDB.Cfg.Get("stockout_show_sn", false))
            {
                ShowSnPackList();
            }
            Q("body").SetAttr("show_sn", true);

            ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#goods_list button,#goods_list widget[field='unit_id']");

            // A read-only view also hides stock columns. A new bill instead attaches the detail
            // query to the goods list.
            if (args != null)
            {
                LoadStockoutOrder(args.StockoutOrderId);
                if (args.IsReadonly)
                {
                    Q("body").SetAttr("no_show_stock");
                    Q("body").SetState(ElementState.STATE_READONLY);
                }
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
            else
            {
                Q("#goods_list").Xcall("attach", "wms.stockout.Base.getDetail");
            }
            base.OnLoad();
        }

        /// <summary>
        /// This flag is static and so shared by every window instance. It keeps a second alert from
        /// opening while one is already showing.
        /// </summary>
        static bool nowAlert = false;
        public override void CheckStockoutNum(Element tr, bool isAlert, bool isUpdate)
        {
            // An expect_num of 0 means no expected amount, so such a row is never marked. With num
            // 12 and expect 10 the row gets is_more, while num 10 with expect 10 has the mark
            // removed.
            decimal num = tr.Field("num").DecimalValue;
            decimal expect_num = tr.Field("expect_num").DecimalValue;
            if (expect_num == 0 || num <= expect_num)
            {
                tr.RemoveAttr("is_more", isUpdate);
                return;
            }

            tr.SetAttr("is_more", isUpdate);
            if (isCheckNum && isAlert && !nowAlert)
            {
                // The flag is set around the modal alert so that a re-entrant call during it
                // cannot stack a second dialog. The "f" sound plays only when scan voice is on and
                // audio is available.
                nowAlert = true;
                if (stockinoutScanBarcodeVoice && audio != null) audio.Play("f");
                Alert("出库数量超出预期数量，请确认");
                nowAlert = false;
            }
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // The stored value is BoolValue, as read at the time the state-change event fires.
            LDB.Cfg["stockout_show_sn"] = e.BoolValue;
            ShowSnPackChange();
        }

        protected override void LoadStockoutOrder(int id)
        {
            this.stockoutId = id;
            Element div_order_info = Q("#stockout_order_info");
            Row row = DB.Row("wms.stockout.Transfer.get", stockoutId);
            div_order_info.Bind(row);

            this.srcOrderId = row["src_order_id"].ToInteger();
            this.orderStatus = (int)row["status"];
            this.warehouseId = (int)row["warehouse_id"];
            object goodsCountObj = row["goods_count"];
            // The goods count is shown as stored, without conversion.
            Q("#goods_count").SetValue(goodsCountObj);

            if (orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT && orderStatus != OrderStatus.STOCKOUT_OUTPUTED)
            {
                Q("body").SetAttr("no_show_stock");
            }
            Q("#goods_list").DbBind("wms.stockout.Base.getDetail", stockoutId);

            ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#btn_select_order,#warehouse_list");

            // Unlike the purchase-return window, the pack control and the price cells are also
            // locked here.
            if (orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT)
            {
                Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                Q("#stock_pack").SetState(ElementState.STATE_DISABLED);

                ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED);
                }, "#goods_list td[field='remark'],#goods_list td[field='price'],#goods_list td[field='num2'],#goods_list td[field='num'],#goods_list widget");
            }

            if (orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT)
            {
                Q("#btn_sn_delete").SetState(ElementState.STATE_DISABLED);
                Q("#serial_number").SetState(ElementState.STATE_DISABLED);
            }

            Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);
            // srcOrderInfo is refreshed from the srcOrderId that was just read from the bill.
            getDetailByTransferStockOutAdapter();

            //未提交
            if (orderStatus == OrderStatus.STOCKOUT_TO_OUTPUT)
            {
                OnChangeWarehouse();
                foreach (Element e in Q("#goods_list").Rows())
                {
                    if (!showStockActualWeightManageRules ||
                        e.GetData("wms_process_mask", 0).ToInteger() != (int)GoodsProcessMaskBit.BIT_WEIGH ||
                        stockActualWeightManageRules == (int)StockActualWeightManageRuleModes.WEIGH_WEIGHT ||
                        stockActualWeightManageRules == (int)StockActualWeightManageRuleModes.NOT_WEIGH_ALL_FILL_WEIGHT)
                    {
                        if (e.Field("actual_weight") != null)
                        {
                            e.Field("actual_weight").SetState(ElementState.STATE_DISABLED);
                            e.SetData("tr_disable", 1);
                        }
                    }
                    changedAuxUnit(e);
                }
            }
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            // The serial numbers tied to stockoutId are cleared on the server before the form is
            // reset.
            DB.Call("wms.stockout.Transfer.cleanStockoutDetailSN", stockoutId, true);
            Reset();
            refZone(0);
        }

        [Click("#btn_submit")]
        protected void submit()
        {
            OnBtnSubmit();
        }

        protected override void srcReset()
        {
            Q("#post_fee").SetValue(ModelUtils.ToAmount(0));
        }

        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            StockTransferSelectParams p = new StockTransferSelectParams();
            p.Status = new int[] { OrderStatus.STOCK_TRANSFER_INITED, OrderStatus.STOCK_TRANSFER_TO_INPUT, OrderStatus.STOCK_TRANSFER_INPUTED };
            p.QueryFrom = 1;
            p.RightWareType = 0;
            p.RightAllWareType = 1;
            if (this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, p) != IDOK) return;
            //选择后载入单据

            Element order_info = Q("#stockout_order_info");
            this.warehouseId = p.FromWarehouseId;
            order_info.Field("src_order_no").SetValue(p.TransferNo);
            order_info.Field("mode").SetValue(p.Mode);
            // The remark is cut to its first 255 characters, so a 300-character remark keeps only
            // characters 1 to 255.
            if (p.Remark.Length > 255)
                p.Remark = p.Remark.Substring(0, 255);
            order_info.Field("remark").SetValue(p.Remark);
            order_info.Field("logistics_id").SetValue(p.LogisticsId);
            order_info.Field("warehouse_id").SetValue(p.FromWarehouseId).SetState(ElementState.STATE_DISABLED);
            // The transfer id is kept both on the header element's data and in srcOrderId.
            order_info.SetData("src_order_id", p.TransferId);
            srcOrderId = p.TransferId;
            srcVersionId = p.VersionId;

            Q("#goods_list").DbBind("wms.stockout.Transfer.getDetailByTransferAdapter", p.TransferId);
            foreach (Element e in Q("#goods_list").Rows())
            {
                if (!showStockActualWeightManageRules ||
                    e.GetData("wms_process_mask", 0).ToInteger() != (int)GoodsProcessMaskBit.BIT_WEIGH ||
                    stockActualWeightManageRules == (int)StockActualWeightManageRuleModes.WEIGH_WEIGHT ||
                    stockActualWeightManageRules == (int)StockActualWeightManageRuleModes.NOT_WEIGH_ALL_FILL_WEIGHT)
                {
                    if (e.Field("actual_weight") != null)
                    {
                        e.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                        e.SetData("tr_disable", 1);
                    }
                }
                changedAuxUnit(e);
            }
            // Unlike the purchase-return window, the zone refresh here happens after the goods
            // rows are bound.
            OnChangeWarehouse();
            ForEach(e => { e.SetAttr("changed", "1"); }, "#goods_list>tr:not(.header)");
            OnUpdateGoodsCount();

            getDetailByTransferStockOutAdapter();
            refreshAvaliableNum(true);
        }

        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
        }

        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            // The pack-number map is built fresh on every save and sent as an extra argument.
            // Updates do the same.
            Dictionary<int, Dictionary<string, int>> goodsPackNumMap = buildParamGoodsPackNumMap();
            return (int)DB.Call("wms.stockout.Transfer.create", orderParams, goodsList, createMode, goodsPackNumMap);
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            Dictionary<int, Dictionary<string, int>> goodsPackNumMap = buildParamGoodsPackNumMap();
            DB.Call("wms.stockout.Transfer.update", orderParams, goodsList, deleteList, bSubmit, goodsPackNumMap);
            return true;
        }

        protected void getDetailByTransferStockOutAdapter()
        {
            // Unlike the purchase-return query, this one is keyed only by the transfer id, not by
            // warehouse.
            this.srcOrderInfo = (IList)DB.Call("wms.stockout.Transfer.getDetailByTransferAdapter", srcOrderId);
        }

        protected override bool OrderCheck(bool bSubmit)
        {
            // A missing source bill is accepted only for SPLIT_ASSEMBLY_PRODUCT. A missing
            // warehouse is always rejected.
            if (srcOrderType != (int)OrderType.SPLIT_ASSEMBLY_PRODUCT && srcOrderId == 0)
            {
                Alert("请选择业务单据");
                return false;
            }
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return false;
            }
            List<Row> errorList = new List<Row>();
            int mode = Q("#stockout_order_info").Field("mode").IntegerValue;
            int count = 0;
            ForEach(e =>
            {
                // The quantity checked comes from getSumNum for the row's spec_id and defect
                // value, not from the row's own num cell.
                decimal num = getSumNum(e.GetData("spec_id", 0), e.Field("defect").IntegerValue);
                decimal availableNum = e.Q("td[field='avaliable_num']").DecimalValue;
                int selfAvailableNum = (e.Field("position_available_num").GetValue()).ToInteger();
                if (srcOrderType != (int)OrderType.ASSEMBLY_PRODUCT)
                {
                    // Shortages are collected rather than thrown. For example, availableNum 8
                    // against num 10 adds a row. Only when that check passes is the position
                    // amount tested, so each row produces at most one error.
                    if (availableNum < num)
                    {
                        string[] column = { "spec_no", "goods_name", "error" };
                        string[] data = { e.Q("td[field='spec_no']").StringValue, e.Q("td[field='goods_name']").StringValue, "出库量大于可出库量" };

                        Row row = new Row(column, data);
                        errorList.Add(row);
                    }
                    else if (selfAvailableNum < num)
                    {
                        if (mode == (int)StockoutMode.TRANSFER ||
                            mode == (int)StockoutMode.EXPORT ||
                            mode == (int)StockoutMode.PREPARE_TURNOVER)
                        {
                            if (showPositionInput)
                            {
                                string[] column = { "spec_no", "goods_name", "error" };
                                string[] data = { e.Q("td[field='spec_no']").StringValue, e.Q("td[field='goods_name']").StringValue, "调拨量大于货位库存可用量" };

                                Row row = new Row(column, data);
                                errorList.Add(row);
                            }
                        }
                    }
                }
                // Invalid input and, on submit, a zero or negative quantity stop the check at the
                // first offending row. A draft save allows 0.
                if (e.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                {
                    throw new AlertException("出库货品相关数据录入不是有效数字");
                }
                if (bSubmit && num.CompareTo(0) <= 0)
                {
                    throw new AlertException("出库货品数量不能为0");
                }
                count++;
            }, "#goods_list> tr:not([deleted]):not(.header)");

            // count covers only non-deleted data rows, so a bill with every row deleted is
            // rejected.
            if (count == 0)
            {
                Alert("请选择要出库的单品");
                return false;
            }

            if (errorList.Count > 0)
            {
                ErrorListParams p = new ErrorListParams();
                p.Title = "列表";
                p.Buttons = new TupleList { { "stock_out_edit_btn_continue", "继续" }, { "btn_break", "返回" } };
                // Button clicks in the error list are passed to unblockErrorHandle.
                p.Click = new Action<Window, string>((self, btn) => unblockErrorHandle(self, btn));
                p.Head = new TupleList { { "spec_no", "商家编码" }, { "goods_name", "货品名称" }, { "error", "错误原因" } };
                p.Rows = errorList;
                // The save proceeds only if the error dialog closes with IDOK.
                if (this.DoModal<ErrorListWindow, ErrorListParams>(null, p) == IDOK)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        [Click(".btn_sel_pos")]
        protected override void OnClickPositionSelect(Element e)
        {
            // The base selection always runs first. The reserve amount is fetched only for the
            // three position-checked modes.
            base.OnClickPositionSelect(e);
            if (!showPositionInput) return;
            int mode = Q("#stockout_order_info").Field("mode").IntegerValue;
            if (mode != (int)StockoutMode.TRANSFER &&
                mode != (int)StockoutMode.EXPORT &&
                mode != (int)StockoutMode.PREPARE_TURNOVER)
            {
                return;
            }
            // The button sits in a cell whose parent is the goods row, and each step returns early
            // when no parent is found.
            Element td = e.Parent;
            if (td == null) return;
            Element goodsTr = td.Parent;
            if (goodsTr == null) return;

            int specId = goodsTr.GetData("spec_id", 0);
            int snId = goodsTr.GetData("defect", 0).ToInteger();
            int positionId = goodsTr.GetData("position_id", 0).ToInteger();
            // The reserve amount for this warehouse, spec, defect and position is written into
            // position_available_num, which OrderCheck later compares with the quantity.
            object positionReserveAvaliableNum = LorreZo.Model.DB.Call("wms.StockSpec.queryPositionReserveNum", warehouseId, specId, snId, positionId);
            goodsTr.Field("position_available_num").SetValue(positionReserveAvaliableNum);
        }
    }
}
