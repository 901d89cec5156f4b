/*
 * Edits a JIT stock-out order in one of two modes. With args, it loads an existing stock-out order
 * and its details through the wms JIT queries. Without args, the user picks a JIT sales order in a
 * modal dialog, and the header and goods list are filled from the sales JIT queries. The methods
 * share inherited fields (stockoutId, warehouseId, srcOrderId, orderStatus, srcOrderInfo), so
 * srcOrderId must be set before getDetailByJitOrderAdapter runs. Only status 48 leaves the form
 * editable and reloads zones, while create and update pass straight through to stored DB calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using fastJSON;
using CommonUtil;

namespace LorreZo.Control
{
    //JIT 出库
    [Window(View="stock/stock_out/stock_out_jit.html", Title="JIT出库单", Style=(Style)0x50010000u,Width=1024,Height=768)]
    internal class StockOutJitWindow : StockOutEditableWindow
    {

        public StockOutJitWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            //单据类型
            this.srcOrderType = 9;
            // In both opening modes the goods-list buttons and unit widgets start disabled.
            this.ForEach( e =>
                e.SetState(ElementState.STATE_DISABLED, 0, true),
                "#goods_list button,#goods_list widget[field='unit_id']");

            // LoadStockoutOrder must run first, because it sets the srcOrderId that
            // getDetailByJitOrderAdapter reads.
            if (this.args != null)
            {
                //通过wms出库单界面打开，只显示客服审核成功后的单子
                this.LoadStockoutOrder(args.StockoutOrderId);
                this.getDetailByJitOrderAdapter();
                this.Q("#btn_reset").SetStyleAttr("display","none");
                this.Maximize();
            }
            else
            {
                // With no args the list is only attached to the detail query; rows arrive later
                // through FillStockInfoWithJitOrderId.
                this.Q("#goods_list").Xcall("attach","wms.stockout.JitOrder.getDetail");
            }
            this.Q("body").SetAttr("no_show_stock", true);
            this.Q("body").SetState(ElementState.STATE_READONLY, 0, true);
            // The base load runs last, after srcOrderType and the element states above are set.
            base.OnLoad();
        }

        // 加载出库单
        protected override void LoadStockoutOrder(int id)
        {
            this.stockoutId = id;

            Element orderInfoForm = Q("#stockout_order_info");
            // warehouseId, srcOrderId and orderStatus are kept from this row for later use by
            // OnChangeWarehouse and getDetailByJitOrderAdapter.
            Row info = DB.Row("wms.stockout.JitOrder.getJitStockOutOrderInfo", stockoutId);
            this.warehouseId = info["warehouse_id"].ToInteger();
            orderInfoForm.Bind(info);
            this.srcOrderId = info["src_order_id"].ToInteger();
            this.orderStatus = (int)info["status"];

            object goodsCount = info["goods_count"];
            this.Q("#goods_count").SetValue(Model.ModelUtils.ToGoodsNum(goodsCount),true);

            // Only statuses 48 and 50 keep the stock columns visible here.
            if (this.orderStatus != 48 && this.orderStatus != 50)
            {
                this.Q("body").SetAttr("no_show_stock", true);
            }

            // 商品列表
            Q("#goods_list").DbBind("wms.stockout.JitOrder.getDetail", stockoutId);

            this.ForEach(e =>
                e.SetState(ElementState.STATE_DISABLED, 0, true),
                "#btn_select_order,#warehouse_list");

            //处理状态
            if (this.orderStatus != 48)
            {
                // not editable
                this.Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED, 0, true);
                // hide toolbar
                Q("body .cmdbar").SetStyleAttr("display", "none");

                this.ForEach(e =>
                    e.SetState(ElementState.STATE_DISABLED, 0, true),
                    "#goods_list edit[field='remark'],#goods_list td[field='num2'],#goods_list td[field='num'],#goods_list widget");

                this.ForEach(e =>
                    e.ChangeState(this.orderStatus != 48, ElementState.STATE_DISABLED),
                    "#btn_sn_delete,#serial_number");
            }

            this.Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0,true);
            // Zones are reloaded for the loaded warehouse only while the order is still editable.
            if (this.orderStatus == 48)
            {
                OnChangeWarehouse();
            }
        }

        protected override void OnChangeWarehouse()
        {
            // 根据仓库选择库位
            this.refZone(warehouseId);
        }

        protected override int OrderCreate(Dictionary<string ,object> orderParams, List<Dictionary<string ,object>> goodsList, int createMode)
        {
            // The stored call's result is cast to int and handed back to the base class.
            return (int)DB.Call("wms.stockout.JitOrder.create", orderParams, goodsList, createMode);
        }

        protected override bool OrderUpdate(Dictionary<string ,object> orderParams, List<Dictionary<string ,object>> goodsList, List<int> deleteList, bool bSubmit)
        {
             // The call's result is ignored, so this always returns true and a failure surfaces
             // only if DB.Call throws.
             DB.Call("wms.stockout.JitOrder.update", orderParams, goodsList, deleteList, bSubmit);
            return true;
        }

        protected void getDetailByJitOrderAdapter()
        {
            // The source JIT order's detail rows are cached in srcOrderInfo, keyed by the current
            // srcOrderId.
            this.srcOrderInfo = (IList)DB.Call("sales.jit.JitPo.getDetailByJitOrderAdapter", this.srcOrderId);
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // reset form
            this.srcOrderId = 0;
            // srcOrderId is cleared before the form reset, and zones are then reloaded with
            // warehouse 0.
            this.Reset();
            this.refZone(0);
        }

        protected override void srcReset()
        {
            this.Q("#post_cost").SetValue(Model.ModelUtils.ToAmount(0),true);
        }

        public void OnChangeColor()
        {
            // Serial-number rows turn red whatever the quantities. Other rows turn blue when the
            // available amount is below the expected one, for example 3 against 5 gives blue,
            // while 5 against 5 leaves the colour unchanged. Missing data counts as 0.
            this.ForEach(e =>
            {
               decimal availableNum = e.GetData("avaliable_num", 0M);
               decimal expectNum = e.GetData("expect_num", 0M);
               if (e.GetData("sn_type",0) != 0) //串号商品
                   e.SetStyleAttr("color", "red");
               else if (availableNum.CompareTo(expectNum) < 0) //如果非串号虚拟库存小于发货数量
                   e.SetStyleAttr("color", "blue");
            },
            "#goods_list > tr:not(.header):not([deleted])");
        }

        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // These filters limit the dialog's order list, and the chosen id is read back from the
            // same dictionary.
            param["status"] = "20";
            param["stockout_status"] = "1,2";
            if (this.DoModal<JitOrderSelectWindow, Dictionary<string, object>>(null, param) != IDOK) return;
            if (param["orderId"] == null) return;

            FillStockInfoWithJitOrderId( param["orderId"]);

            // After filling, available numbers are refreshed and zones are reloaded for the new
            // warehouse.
            this.refreshAvaliableNum(true);

            OnChangeWarehouse();
        }

        public void FillStockInfoWithJitOrderId(Object orderId)
        {
            Row info = DB.Row("sales.jit.JitPo.getSalesJitOrderById", orderId);
            Element orderInfoForm = Q("#stockout_order_info");
            // The header is bound from the sales JIT order row, with rec_id and the order-list
            // query passed to Bind.
            orderInfoForm.Bind(info, "rec_id", "sales.jit.JitPo.queryOrderList");

            orderInfoForm.Field("remark").SetValue(info["stockout_remark"],true);
            // srcOrderId and warehouseId switch to the selected order before the goods list and
            // zones are reloaded.
            this.srcOrderId = orderId.ToInteger();
            this.warehouseId = info["warehouse_id"].ToInteger();

            this.Q("#edt_order").SetValue(info["order_no"],true);
            this.Q("#tmp_src_order_id").SetValue(this.srcOrderId,true);

            // 商品列表
            this.Q("#goods_list").DbBind("sales.jit.JitPo.getDetailByJitOrderAdapter", this.srcOrderId);
            //改变样式
            this.OnChangeColor();
            //处理子单位
            foreach (Element tmp in this.Q("#goods_list").Rows())
            {
                // Each newly bound row gets its auxiliary-unit handling before the rows are
                // flagged.
                this.changedAuxUnit(tmp);
            }

            //设置changed
            this.ForEach(e => e.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");

            // Once every row is marked changed, the goods count and quantities are recomputed.
            this.OnUpdateGoodsCount();
            this.OnCopyNum();

            // srcOrderInfo is refreshed last, from the srcOrderId set above.
            this.getDetailByJitOrderAdapter();
        }
    }
}
