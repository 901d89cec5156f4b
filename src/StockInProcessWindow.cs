/*
 * Drives the window for a production stock-in order, which is filled either by loading a saved
 * order or by pulling detail rows from a selected production process order. OnLoad sets up the
 * picture and serial-number display from config, attaches the detail adapters and, when args are
 * passed, loads an existing order through LoadStockinOrder. LoadStockinOrder binds the header and
 * detail rows and locks editing according to the order status. OnClickSelectOrder fills the form
 * from the chosen process order and flags every row as changed. The overrides send create, update
 * and serial-number inserts to the wms.stockin.Process database calls, and create also passes the
 * goods type captured during selection.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/process/stock_in_process.html", Title = "生产入库单",
     Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_TABSTOP,
    Width = 1024, Height = 768)]
    class StockInProcessWindow : StockInEditableWindow
    {
        /// <summary>
        /// Goods type of the selected process order, passed to the create call. It keeps its
        /// default 0 when an existing order is loaded instead of selected.
        /// </summary>
        int isProduct;
        protected override void OnLoad()
        {
            base.OnLoad();
            // Cached before LoadStockinOrder runs, because LoadStockinOrder binds the header
            // through this element.
            stockinOrderInfo = this["#stockin_order_info"];
            // Pictures default to hidden: without the config flag the body gets a nopic attribute,
            // and the checkbox, if the view has one, is set to match.
            bool goodspic = LDB.Cfg.Get("stockin_process_goodspic_show", false);
            if (!goodspic)
            {
                this["body"].SetAttr("nopic", "true");
            }
            if (null != this["#show_pic"])
            {
                this["#show_pic"].ChangeState(goodspic, ElementState.STATE_CHECKED, true);
            }
            this["#stockin_sn_list"].Xcall("attach", "wms.stockin.Base.getSNDetail");
            // Source order type for this window, set on the shared base field before any order is
            // loaded or saved.
            srcOrderType = 5;

            if (LDB.Cfg.Get("stockin_process_show_sn", false))
                ShowSnPackList();
            this["#goods_list"].Xcall("attach", "wms.stockin.Process.getDetailAdapter");

            // Args mean an existing order is being opened, so its data is loaded, the reset button
            // is hidden and the window is maximized. The read-only flag additionally freezes the
            // whole body.
            if( args != null )
            {
                LoadStockinOrder(args.StockinOrderId);
                if( args.IsReadonly == true )
                    this["body"].SetState(ElementState.STATE_READONLY);
                this["#btn_reset"].SetStyleAttr("display", "none");
                this.Maximize();
            }
            // Read after any load so it picks up the warehouse bound from the order.
            warehouseId = this["#warehouse_list"].IntegerValue;
        }

        [Click("#show_pic")]
        void OnClickTarget(Element e)
        {
            OnPicShow("stockin_process_goodspic_show", e.BoolValue);
        }

        protected override void LoadStockinOrder(int id)
        {
            // The casts on status and src_order_id assume the row holds integer values. Selecting
            // another order and changing the warehouse are always disabled for a loaded order.
            stockinId = id;
            Row info = DB.Row("wms.stockin.Process.get", stockinId);
            stockinOrderInfo.Bind(info);
            orderStatus = (Int32)info["status"];
            srcOrderId = (Int32)info["src_order_id"];
            ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#btn_select_order,#warehouse_list");
            this["#goods_list"].DbBind("wms.stockin.Process.getDetailAdapter", stockinId);
            
            // 审核状态下，不能编辑单据数据
            if (orderStatus >= 30 || orderStatus == 10)
            {
                this["#stockin_order_info"].SetState(ElementState.STATE_DISABLED);
                this["body .cmdbar"].SetStyleAttr("display", "none");

                this["#edt_barcode"].SetState(ElementState.STATE_DISABLED);

                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");

                // table的列不要编辑
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");

                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr [field=position_id]");

                this["#btn_sn_delete"].SetState(ElementState.STATE_DISABLED);
                this["#serial_number"].SetState(ElementState.STATE_DISABLED);
                this["#stock_pack"].SetState(ElementState.STATE_DISABLED);
            }
            //编辑状态
            if (orderStatus == 20)
            {
                // Recomputes each row's auxiliary unit so editable rows show it after binding.
                foreach (Element ele in this["#goods_list"].Rows())
                {
                    this.changedAuxUnit(ele);
                }
            }
            OnUpdateGoodsCount();
        }

        [ButtonStateChanged("#chk_show_sn")]
        void OnShowSnListChange(Element e)
        {
            // Stores the negation of the checkbox value, then refreshes the serial-number and pack
            // display.
            LDB.Cfg["stockin_process_show_sn"] = !e.BoolValue;
            this.ShowSnPackChange();
        }

        //调取计划生产单
        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // Only process orders with one of these four statuses, and of the stock-in direction,
            // are offered. A cancelled dialog or an empty selection leaves the form untouched.
            GoodsProcessSelectParams p = new GoodsProcessSelectParams();
            // 已经审核的订单可以生产入库
            p.status = new int[] { 40, 45, 50, 60 };
            p.inOutType = 1; // 入库
            if (DoModal<GoodsProcessSelectWindow, GoodsProcessSelectParams>(null, p) != IDOK)
                return;

            if (p.orderInfo == null)
                return;

            GoodsProcessInfo info = p.orderInfo;

            // Source ids and warehouse are kept on base fields for saving and for srcReset.
            srcOrderId = info.processId;
            srcOrderVersionId = info.versionId;
            warehouseId = info.warehouseId;
            this["#edt_order"].SetValue(info.processNo);

            isProduct = info.goodsType;         //货品类型

            this["#stockin_goods_type"].SetValue(isProduct);

            // Rows are rebound from the process order's detail, filtered by its goods type. This
            // is a different query from the adapter used for saved orders.
            this["#goods_list"].DbBind("wms.stockin.Process.getDetail", info.processId, info.goodsType);

            this["[field=remark]"].SetValue(info.remark);

            foreach (Element ele in this["#goods_list"].Rows())
            {
                this.changedAuxUnit(ele);
            }

            // The warehouse is fixed to the process order's warehouse and disabled so it cannot
            // diverge from the source.
            stockinOrderInfo.Field("warehouse_id").SetValue(warehouseId).SetState(0, ElementState.STATE_DISABLED);
            // 明细行都要添加需要更新标志
            ForEach(o => { o.SetAttr("changed", "1"); }, "#goods_list>tr:not(.header)");
            OnUpdateGoodsCount();
        }


        /// <summary>
        /// On a warehouse change, the zone choices are reloaded for the current warehouseId.
        /// </summary>
        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
        }


        #region 实现父类抽象方法
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            List<Dictionary<string, object>> paramGoodsPackParams = buildParamGoodsPackParams();
            // The pack list is rebuilt on every call and sent with isProduct. The returned value
            // is cast to int as the new order id.
            return (int)DB.Call("wms.stockin.Process.create", orderParams, goodsList, createMode, this.isProduct, paramGoodsPackParams);
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            List<Dictionary<string, object>> paramGoodsPackParams = buildParamGoodsPackParams();
            // Returns true once the call comes back; the result of the call is not inspected.
            DB.Call("wms.stockin.Process.update", orderParams, goodsList, deleteList, bSubmit, paramGoodsPackParams);
            return true;
        }
        
        protected override void srcReset()
        {
            // On reset, the warehouse field is re-filled from warehouseId and stays disabled.
            stockinOrderInfo.Field("warehouse_id").SetValue(warehouseId).SetState(0, ElementState.STATE_DISABLED);
        }

        protected override IDictionary<string, Object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            // The returned dictionary is cast directly from the call result.
            return (IDictionary<string, Object>)DB.Call("wms.stockin.Process.insertSNDetail", stockinDetailId, serialNumber);
        }
        #endregion
    }
}
