/*
 * Drives the production stock-out window, which opens an existing order or builds a new one from a
 * picked production order, on top of the shared editable stock-out window. Picking a source stores
 * its id and warehouse, binds the goods rows for that warehouse and source, colors short rows blue
 * and marks the rows changed. OnChangeWarehouse repeats that binding whenever a source is set.
 * Quantity edits re-color the row against its available amount before the shared edit and count
 * handlers run. Orders are saved through create and update server calls.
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
    [Window(View="stock/stock_out/stock_out_process.html", Title = "生产出库单", Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockOutProcessWindow : StockOutEditableWindow
    {
        protected override void OnLoad()
        {
            Q("#stockout_sn_list").Xcall("attach", "wms.stockout.Base.getSnDetail");
            if (LDB.Cfg.Get("stockout_show_sn", false))
            {
                this.ShowSnList();
            }

            srcOrderType = 5;
            Q("body").SetAttr("show_sn", true);
            // Row buttons and unit pickers in the goods list are disabled up front, for new and
            // existing orders alike.
            this.ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#goods_list button,#goods_list widget[field='unit_id']");

            if (args != null)
            {
                this.LoadStockoutOrder(args.StockoutOrderId);
                if (args.IsReadonly)
                {
                    Q("body").SetAttr("no_show_stock", true);
                    Q("body").SetState(ElementState.STATE_READONLY);
                }
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
            else
            {
                // Only a new order attaches the goods list to the detail query; a loaded order
                // binds it in LoadStockoutOrder.
                Q("#goods_list").Xcall("attach", "wms.stockout.Base.getDetail");
            }
            
            base.OnLoad();
        }
        
        /// <summary>
        /// Binds the header, copies the source, warehouse and status, binds the goods rows, then
        /// locks controls according to the status.
        /// </summary>
        protected override void LoadStockoutOrder(int id)
        {
            this.stockoutId = id;

            Element order_node = Q("#stockout_order_info");
            Row order = DB.Row("wms.stockout.Process.queryOne", this.stockoutId);
            order_node.Bind(order);

            this.srcOrderId = order["src_order_id"].ToInteger();
            this.warehouseId = order["warehouse_id"].ToInteger();

            // The status is cast directly, unlike the ToInteger conversions used for the other
            // fields.
            this.orderStatus = (int)order["status"];
            var goodsCount = order["goods_count"];
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
            if(this.orderStatus != (int)StockoutStatus.STOCKOUT_STATUS_CREATED && this.orderStatus != (int)StockoutStatus.STOCKOUT_STATUS_PICKED)
            {
                Q("body").SetAttr("no_show_stock", true);
            }
            Q("#goods_list").DbBind("wms.stockout.Base.getDetail", this.stockoutId);

            this.ForEach(e =>
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "#btn_select_order,#warehouse_list");

            if (this.orderStatus != (int)StockoutStatus.STOCKOUT_STATUS_CREATED)
            {
                Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                this.ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED);
                }, "#goods_list td[field='remark'],#goods_list td[field='num2'],#goods_list td[field='num'],#goods_list widget");

                this.ForEach(e =>
                {
                    // This toggle runs only inside the non-created branch, where the condition is
                    // always true, so the serial-number controls end up disabled.
                    e.ChangeState(!(this.orderStatus == (int)StockoutStatus.STOCKOUT_STATUS_CREATED), ElementState.STATE_DISABLED);
                }, "#btn_sn_delete,#serial_number");
            }

            // Source details are fetched only when srcOrderInfo is still null.
            if (srcOrderInfo == null)
            {
                this.getDetailByProcessAdapter();
            }
            
            //加工开单只能按单号开单
            Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);
        }

        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            return (int)DB.Call("wms.stockout.Process.create", orderParams, goodsList, createMode);
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            DB.Call("wms.stockout.Process.update", orderParams, goodsList, deleteList, bSubmit);
            return true;
        }

        /// <summary>
        /// Refreshes srcOrderInfo for the current warehouse and source, then recomputes the
        /// auxiliary units of every row.
        /// </summary>
        protected void getDetailByProcessAdapter()
        {
            srcOrderInfo = (IList)DB.Call("wms.stockout.Process.getDetailByProcessAdapter", this.warehouseId, this.srcOrderId);
            
            foreach (Element tr in Q("#goods_list").Rows())
            {
                changedAuxUnit(tr);
            }
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseListChanged(Element e)
        {
            // warehouseId is updated first because OnChangeWarehouse reads it.
            this.warehouseId = e.IntegerValue;
            this.OnChangeWarehouse();
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            // The source id is cleared here, before Reset, because srcReset in this window does
            // not clear it.
            this.srcOrderId = 0;
            this.Reset();
            this.refZone(0);
        }

        protected override void srcReset()
        {
            // Resets the post cost and re-enables the warehouse list.
            Q("#post_cost").SetValue(ModelUtils.ToAmount(0));
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
        }

        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // The picker is limited to these process statuses and to inOutType 2.
            var p = new GoodsProcessSelectParams
            {
                status = new int[]
                {
                    40,45,50
                }
                ,
                inOutType = 2
            };

            if (DoModal<GoodsProcessSelectWindow, GoodsProcessSelectParams>(null, p) != IDOK)
            {
                return;
            }

            // An IDOK result without a chosen order also leaves the window unchanged.
            if (p.orderInfo == null)
            {
                return;
            }
            GoodsProcessInfo info = p.orderInfo;

            Element orderNode = Q("#stockout_order_info");
            this.srcOrderId = info.processId;
            Q("#edt_order").SetValue(info.processNo);

            Q("#tmp_src_order_id").SetValue(this.srcOrderId);
            orderNode.Field("remark").SetValue(info.remark);
            this.srcVersionId = info.versionId;
            warehouseId = info.warehouseId;

            // The warehouse stays editable only for an adjust-type process that has no warehouse;
            // in every other case the disabled attribute is set.
            if (info.processType == (int)ProcessType.GOODSPROCESS_ADJUST && warehouseId == 0)
            {
                orderNode.Field("warehouse_id").RemoveAttr("disabled");
            }
            else
            {
                orderNode.Field("warehouse_id").SetAttr("disabled", string.Empty);
            }
            orderNode.Field("warehouse_id").SetValue(warehouseId);
            // With srcOrderId already set, this call rebinds the rows, and the lines below bind
            // them once more.
            OnChangeWarehouse();

            Q("#goods_list").DbBind("wms.stockout.Process.getDetailByProcessAdapter", warehouseId, this.srcOrderId);
            this.OnChangeColor();
            foreach (Element tr in Q("#goods_list").Rows())
            {
                changedAuxUnit(tr);
            }

            this.ForEach(e =>
            {
                e.SetAttr("changed", "1");
            }, "#goods_list>tr:not(.header)");

            this.OnUpdateGoodsCount();
            getDetailByProcessAdapter();

            refreshAvaliableNum(true);
        }

        public void OnChangeColor()
        {
            this.ForEach(e =>
            {
                // A live row turns blue when its available_num data is below expect_num, for
                // example 3 available against 5 expected. Rows are never set back to another color
                // here.
                decimal avaliableNum = e.GetData("avaliable_num", (decimal)0);
                decimal expect = e.GetData("expect_num", (decimal)0);
                if (avaliableNum.CompareTo(expect)<0)
                {
                    e.SetStyleAttr("color", "blue");
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
        }
        protected override void OnChangeWarehouse()
        {
            // With a source picked, rows are rebound for the current warehouse. Without one, only
            // auxiliary units and zones are refreshed.
            if (this.srcOrderId != 0)
            {
                Q("#goods_list").DbBind("wms.stockout.Process.getDetailByProcessAdapter", warehouseId, this.srcOrderId);
                this.OnChangeColor();
                this.ForEach(e =>
                {
                    e.SetAttr("changed", "1");
                }, "#goods_list>tr:not(.header)");

                this.OnUpdateGoodsCount(); 
                getDetailByProcessAdapter();
            }
            foreach (Element tr in Q("#goods_list").Rows())
            {
                changedAuxUnit(tr);
            }
            refZone(warehouseId);
        }

        [EditValueChanged("[field=num]")]
        void OnSelectNumChange(Element e)
        {
            string numText = e.StringValue;
            // An empty field returns early, so the row is not re-colored and the shared handlers
            // do not run.
            if (string.IsNullOrEmpty(numText))
            {
                return;
            }
            decimal input = e.DecimalValue;
            
            Element tr = e.SelectParent("tr");
            decimal thisnum = tr.Q("[field=num]").DecimalValue;

            decimal avaliableNum = tr.Q("[field=avaliable_num]").DecimalValue;
            // For example, num 8 with 5 available turns the row blue, while num 5 turns it black.
            if (avaliableNum < thisnum)
            {
                tr.SetStyleAttr("color", "blue");
            }
            else
            {
                tr.SetStyleAttr("color", "black");
            }
            // Runs after the color update and before the goods count refresh.
            OnEditNumChange(e);
            OnUpdateGoodsCount();
        }
    }
}
