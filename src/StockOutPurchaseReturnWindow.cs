/*
 * Drives the purchase-return stock-out bill window, both for picking a purchase return to ship out
 * and for viewing or editing a saved bill. When the window opens with arguments, LoadStockoutOrder
 * fills the header and goods rows from a saved bill and locks the editing controls unless the
 * status is STOCKOUT_TO_OUTPUT. Without arguments, the user picks a return in a modal dialog, and
 * its header and goods rows are copied into the form. Both paths set the shared base fields
 * srcOrderId, warehouseId and srcOrderInfo, which the base class later reads when saving through
 * OrderCreate or OrderUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/stock_out_purchase_return.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768, Title = "采购退货出库开单")]
    class StockOutPurchaseReturnWindow : StockOutEditableWindow
    {
        public StockOutPurchaseReturnWindow()
        {
        }

        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_GOODS_PROP);

            Q("#stockout_sn_list").Xcall("attach", "wms.stockout.Base.getSnDetail");
            // This is set before base.OnLoad runs at the end of this method, so the base load
            // already sees this window's source-order type.
            srcOrderType = 14;
            if (LDB.Cfg.Get("stockout_purchase_return_show_sn", false))
            {
                ShowSnList();
            }

            Q("body").RemoveAttr("no_use_unit", true);
            // Row buttons and unit selectors in the goods list are disabled for every bill,
            // whether it is new or loaded.
            ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#goods_list button,#goods_list widget[field='unit_id']");

            // Non-null args means a saved bill is being opened, so the reset button is hidden and
            // the bill can only be viewed or edited in place.
            if (args != null)
            {
                LoadStockoutOrder(args.StockoutOrderId);
                if (args.IsReadonly)
                {
                    Q("body").SetState(ElementState.STATE_READONLY);
                }
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }

            // The base load runs last, after any saved bill has been bound and the window-specific
            // settings are in place.
            base.OnLoad();
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // The stored value is BoolValue; unlike the transfer screen, the serial list is not
            // toggled here.
            LDB.Cfg["stockout_purchase_return_show_sn"] = e.BoolValue;
        }

        [GotFocus("#goods_list .purchase_return_goods_prop")]
        void OnLoadPurchaseGoodsProp(Element e)
        {
            // The option list is filled lazily on focus, keyed by the element's src attribute,
            // which defaults to 0 when it is missing.
            e.FillDelay(CustomAttrType.PURCHASE_RETURN_GOODS_PROP, e.AttrInt("src", 0));
        }

        protected override void LoadStockoutOrder(int id)
        {
            this.stockoutId = id;
            Element div_order_info = Q("#stockout_order_info");
            Row row = DB.Row("wms.stockout.PurchaseReturn.get", stockoutId);
            div_order_info.Bind(row);

            // srcOrderId and warehouseId must be set here before getDetailByPurchaseOutAdapter and
            // OnChangeWarehouse run below, because both read them.
            this.srcOrderId = row["src_order_id"].ToInteger();
            this.orderStatus = row["status"].ToInteger();
            this.warehouseId = row["warehouse_id"].ToInteger();
            object goodsCountObj = row["goods_count"];
            // The goods count is converted with ToGoodsNum before it is shown, whereas the
            // transfer window sets the raw value.
            Q("#goods_count").SetValue(goodsCountObj.ToGoodsNum());

            if (orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT && orderStatus != OrderStatus.STOCKOUT_OUTPUTED)
            {
                Q("body").SetAttr("no_show_stock");
            }
            Q("#goods_list").DbBind("wms.stockout.Base.getDetail", stockoutId);

            ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#btn_select_order,#warehouse_list");

            // Any status other than STOCKOUT_TO_OUTPUT means the bill is no longer editable, so
            // the header, the command bar, the barcode input and the editable goods cells are
            // locked.
            if (orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT)
            {
                Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED);
                }, "#goods_list td[field='remark'],#goods_list td[field='num2'],#goods_list td[field='num'],#goods_list td[field='actual_weight'],#goods_list widget");
            }

            if (orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT)
            {
                ForEach(e =>
                {
                    e.ChangeState(orderStatus != OrderStatus.STOCKOUT_TO_OUTPUT, ElementState.STATE_DISABLED);
                }, "#btn_sn_delete,#serial_number");
            }

            getDetailByPurchaseOutAdapter();

            //未提交
            if (orderStatus == OrderStatus.STOCKOUT_TO_OUTPUT)
            {
                OnChangeWarehouse();
                var gl = Q("#goods_list").Rows();
                foreach (Element e in gl)
                {
                    // actual_weight stays enabled only when the weight rules are shown, the row's
                    // mask equals BIT_WEIGH exactly, and the mode is neither WEIGH_WEIGHT nor
                    // NOT_WEIGH_ALL_FILL_WEIGHT. For example, a weigh row under WEIGH_WEIGHT is
                    // locked, and tr_disable=1 marks that row.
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
            Reset();
            // Passing 0 to refZone clears the zone selection, because no warehouse is chosen after
            // a reset.
            refZone(0);
        }

        protected override void srcReset()
        {
            Q("#stockout_order_info").Field("weigh_post_cost").SetValue(ModelUtils.ToAmount("0.0"));
            Q("#stockout_order_info").Field("provider_name").SetValue(string.Empty);
        }

        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // orderId first holds the warehouse list value, which is used for the duplicate check,
            // and is later reassigned to the selected return's warehouse.
            int orderId = Q("#warehouse_list").IntegerValue;
            PurchaseReturnSelectParams p = new PurchaseReturnSelectParams();
            p.Status = new int[] { OrderStatus.PURCHASE_RETURN_GOOD };
            p.StockOutStatus = new int[] { OrderStatus.PURCHASE_RETURN_STOCKOUT_NO, OrderStatus.PURCHASE_RETURN_STOCKOUT_PART };
            p.WarehouseType = WarehouseType.ALL;
            // Cancelling the dialog leaves the form unchanged.
            if (this.DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, p) != IDOK) return;
            //选择后载入单据
            if (purchaseOrderStrongControll && !allowSameGoods)
            {
                // Each spec_id may appear only once. HashSet.Add returns false on a repeat, so
                // rows with spec ids 5, 7, 5 throw on the third row, before any form field has
                // changed.
                HashSet<int> spec_ids = new HashSet<int>();
                RowSet rs = DB.Rows("wms.stockout.PurchaseReturn.getDetailByPurReturnAdapter", orderId, p.SinglePurchaseReturn.ReturnId);
                foreach (Row r in rs)
                {
                    int spec_id = r["spec_id"].ToInteger();
                    if (!spec_ids.Add(spec_id))
                    {
                        throw new AlertException("同一货品不允许多行");
                    }
                }
                spec_ids = null;
            }

            Element order_info = Q("#stockout_order_info");
            int select_src_order_id = p.SinglePurchaseReturn.ReturnId;
            string select_src_order_no = p.SinglePurchaseReturn.ReturnNo;
            orderId = p.SinglePurchaseReturn.WarehouseId;
            Q("#edt_order").SetValue(select_src_order_no);
            srcOrderId = select_src_order_id;
            srcVersionId = p.SinglePurchaseReturn.VersionId;
            this.warehouseId = p.SinglePurchaseReturn.WarehouseId;
            order_info.Field("remark").SetValue(p.SinglePurchaseReturn.Remark);
            order_info.Field("warehouse_id").SetValue(orderId).SetState(ElementState.STATE_DISABLED);
            order_info.Field("logistics_id").SetValue(p.SinglePurchaseReturn.LogisticsId);
            order_info.Field("weigh_post_cost").SetValue(p.SinglePurchaseReturn.PostFee.ToAmount());
            order_info.Field("provider_name").SetValue(p.SinglePurchaseReturn.ProviderName).SetAttr("title", "跟进人:" + p.FollowerName);

            // refZone runs with the warehouseId just taken from the selected return.
            OnChangeWarehouse();

            try
            {
                Q("#goods_list").DbBind("wms.stockout.PurchaseReturn.getDetailByPurReturnAdapter"
                    , orderId, select_src_order_id);
            }
            catch (Exception ex)
            {
                // If the bind fails, the form is cleared first and the failure is then shown as an
                // alert carrying the original message.
                Reset();
                throw new AlertException(ex.Message);
            }

            var gl = Q("#goods_list").Rows();
            foreach (Element e in gl)
            {
                if (!showStockActualWeightManageRules ||
                    e.GetData("wms_process_mask", 0).ToInteger() != (int)GoodsProcessMaskBit.BIT_WEIGH ||
                    stockActualWeightManageRules == (int)StockActualWeightManageRuleModes.WEIGH_WEIGHT ||
                    stockActualWeightManageRules == (int)StockActualWeightManageRuleModes.NOT_WEIGH_ALL_FILL_WEIGHT)
                {
                    if (e.Field("actual_weight") != null)
                    {
                        // Rows copied from a new return also get their actual weight set to zero,
                        // in addition to being locked.
                        e.Field("actual_weight").SetValue(ModelUtils.ZeroNum).SetState(ElementState.STATE_DISABLED);
                        e.SetData("tr_disable", 1);
                    }
                }
                changedAuxUnit(e);
            }
            // Every data row is flagged changed="1" because it has just been copied from the
            // source return.
            ForEach(e => { e.SetAttr("changed", "1"); }, "#goods_list>tr:not(.header)");
            // Any serial numbers left from an earlier selection are cleared, and the goods count
            // is recalculated for the new rows.
            Q("#stockout_sn_list").ListViewClear();
            OnUpdateGoodsCount();

            // The source details are cached before refreshAvaliableNum(true), which follows.
            getDetailByPurchaseOutAdapter();
            refreshAvaliableNum(true);
        }

        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
        }

        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            // The server call's result is cast to int and returned as the new bill's id.
            return (int)DB.Call("wms.stockout.PurchaseReturn.create", orderParams, goodsList, createMode);
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            DB.Call("wms.stockout.PurchaseReturn.update", orderParams, goodsList, deleteList, bSubmit);
            // true is returned whenever the update call returns.
            return true;
        }

        protected void getDetailByPurchaseOutAdapter()
        {
            // The result is cached for the current warehouseId and srcOrderId, so it has to be
            // called again after either of them changes.
            this.srcOrderInfo = (IList)DB.Call("wms.stockout.PurchaseReturn.getDetailByPurReturnAdapter", warehouseId, this.srcOrderId);
        }
    }
}
