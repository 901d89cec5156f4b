/*
 * Edits a stock-in order that takes in goods coming back from a sales return, building on
 * StockInEditableWindow through the overridden LoadStockinOrder, OrderCreate, OrderUpdate,
 * srcReset, OnChangeWarehouse and insertSnDetail, and through shared fields such as stockinId,
 * srcOrderId, warehouseId and orderStatus. An existing order arrives through args and is loaded by
 * id. A new order starts empty and is filled by picking a return order in OnClickSelectOrder,
 * which sets the warehouse and then rebinds the goods list for it. Order data is read and written
 * through the wms.stockin.Refund calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using Microsoft.Win32;
using LorreZo.Service;
using CommonUtil;
using System.Dynamic;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LorreZo
{
    namespace Control
    {
        [Window(View = "stock/stock_in/sales_refund/stock_in_refund.html", Title = "退货入库单", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 1024, Height = 768)]
        class SaleReturnStockInWindow : StockInEditableWindow
        {
            /// <summary>
            /// Read once in OnLoad from DB.Cfg. It decides which of the two detail queries
            /// OnClickSelectOrder uses to bind the goods list.
            /// </summary>
            bool manageBatchExpireDate;
            protected override void OnLoad()
            {
                base.OnLoad();
                // Set after base.OnLoad, so it overrides anything the base load assigned.
                srcOrderType = 12;

                // Picture display is kept in LDB.Cfg under the same key that OnClickTarget passes
                // to OnPicShow. When it is off, the body is tagged nopic.
                bool show_pic = LDB.Cfg.Get("stockin_salereturn_goodspic_show", false);
                manageBatchExpireDate = DB.Cfg.Get("smart_stockin_manage_batch_expire_date", false);
                if (!show_pic)
                    Q("body").SetAttr("nopic", "true");

                if (Q("#show_pic") != null)
                    Q("#show_pic").ChangeState(show_pic, ElementState.STATE_CHECKED);

                //序列号详情
                Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");

                //是否显示序列号列表
                if (LDB.Cfg.Get("stockin_salesreturn_show_sn", false)) ShowSnList();
                // A non-null args means an existing order is opened by its id. Read-only callers
                // also get the whole body set read-only, and the reset button is hidden either
                // way.
                if (args != null)  // 加载已有入库单
                {
                    LoadStockinOrder(args.StockinOrderId);
                    if (args.IsReadonly)
                    {
                        Q("body").SetState(ElementState.STATE_READONLY);
                    }

                    Q("#btn_reset").SetStyleAttr("display", "none");

                    this.Maximize();
                }
                else
                {
                    // For a new order, the goods list only gets its detail query attached. The
                    // warehouse picker starts on the value stored under
                    // stockin_warehouse_salesreturn, or 0 when none was stored; OnClickSelectOrder
                    // and OnChangeWarehouse keep that value up to date.
                    Q("#goods_list").Xcall("attach", "wms.stockin.Refund.getDetail");
                    Q("#warehouse_list").SetValue(LDB.Cfg.Get("stockin_warehouse_salesreturn", 0));
                }
            }

            [Click("#show_pic")]
            private void OnClickTarget(Element e)
            {
                OnPicShow("stockin_salereturn_goodspic_show", e.BoolValue);
            }


            /// <summary>
            /// Loads the header fields and goods rows of an existing order, then decides what stays
            /// editable. Status 20 is the only editable status: it loads zones for the stored
            /// warehouse and runs changedAuxUnit on each row. Every other status disables the
            /// header, the serial number controls, the barcode box and the editable goods cells,
            /// and hides the command bar. The select-order button is disabled in every case, so a
            /// loaded order keeps its source return order.
            /// </summary>
            protected override void LoadStockinOrder(int id)
            {
                stockinId = id;
                Row row = DB.Row("wms.stockin.Refund.get", stockinId);
                stockinOrderInfo.Bind(row);

                orderStatus = row["status"].ToInteger();
                srcOrderId = row["src_order_id"].ToInteger();
                versionId = row["version_id"].ToInteger();

                warehouseId = row["warehouse_id"].ToInteger();
                decimal goods_count = row["goods_count"].ToDecimal(0);
                Q("#goods_count").SetValue(goods_count);

                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#btn_select_order");

                Q("#goods_list").DbBind("wms.stockin.Refund.getDetail", stockinId);

                if (orderStatus == 20)
                {
                    refZone(warehouseId);
                    foreach (Element goodsRow in Q("#goods_list").Rows())
                    {
                        changedAuxUnit(goodsRow);
                    }
                }

                if (orderStatus != 20) // 非待审核状态都是只读
                {
                    ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#stockin_order_info,#btn_sn_delete,#serial_number");
                    Q("body .cmdbar").SetStyleAttr("display", "none");

                    Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                    ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#goods_list td[field='remark'],#goods_list td[field='num2']," +
                        "#goods_list td[field='num'],#goods_list widget");
                }
            }

            [ButtonStateChanged("#chk_show_sn")]
            void OnShowSnListChange(Element e)
            {
                LDB.Cfg["stockin_salesreturn_show_sn"] = !e.BoolValue;
            }

            //注意检查orderStatus是否为20时才适用
            bool checkStockinOrderExist(int srcOrderId)
            {
                bool exist = (bool)DB.Call("wms.stockin.Refund.orderExist", srcOrderId);    //存在 返回true
                if (exist && !Confirm("所选退换单已存在待审核或编辑中的入库单 是否继续?")) return false;

                return true;
            }

            [Click("#btn_select_order")]
            void OnClickSelectOrder()  // 选择退换单
            {
                TradeRefundSelectParams p = new TradeRefundSelectParams();
                p.Status = new[] { 30, 80 };  // 收货中和已拒绝
                p.StockinStatus = new[] { 1, 2 };  // 未生成入库单和已拒绝入库
                p.Type = new[] { 2, 3 };  // 退货 换货
                p.NotAllowWms = true;  // 货品全部关联
                if (DoModal<TradeRefundSelectWindow, TradeRefundSelectParams>(null, p) != IDOK) return;

                // 告警提示是否存在退换单关联待审核或编辑中入库单
                if (!checkStockinOrderExist(p.RefundId)) return;
                // stockinId goes back to 0, dropping any earlier order id held by the form.
                stockinId = 0;
                srcOrderId = p.RefundId;
                srcOrderVersionId = p.VersionId;

                // A return with no warehouse (0 or less) leaves the current warehouse in place.
                // Otherwise that warehouse becomes the selected one and the stored default for
                // later new orders.
                if (p.WarehouseId > 0)
                {
                    warehouseId = p.WarehouseId;
                    stockinOrderInfo.Field("warehouse_id").SetValue(warehouseId);
                    LDB.Cfg["stockin_warehouse_salesreturn"] = warehouseId;
                }

                stockinOrderInfo.Field("logistics_id").SetValue(p.LogisticsId);
                stockinOrderInfo.Field("logistics_no").SetValue(p.LogisticsNo);
                stockinOrderInfo.Field("remark").SetValue(p.Remark);
                Q("#edt_order").SetValue(p.RefundNo);

                // The detail query takes warehouseId, so it runs only after the warehouse is
                // settled above. With batch and expiry management on, the Adapter2 variant is
                // used.
                if (!manageBatchExpireDate)
                    Q("#goods_list").DbBind("wms.stockin.Refund.getDetailBySalsRefundAdapter", warehouseId, srcOrderId);
                else
                    Q("#goods_list").DbBind("wms.stockin.Refund.getDetailBySalsRefundAdapter2", warehouseId, srcOrderId);

                // Each bound row gets changedAuxUnit, and then zones load for the warehouse, as
                // LoadStockinOrder does for editable orders.
                foreach (Element goodsRow in Q("#goods_list").Rows())
                {
                    changedAuxUnit(goodsRow);
                }
                refZone(warehouseId);
                stockinOrderInfo.Field("warehouse_id").SetState(0, ElementState.STATE_DISABLED);  // 允许修改入库仓库

                //由于绑定后已自动计算好成本价 把货品列表改为已修改状态 以免保存时重新计算
                ForEach(o => o.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");
            }

            /// <summary>
            /// Returns whatever integer the create call gives back, cast without checks.
            /// </summary>
            protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
            {
                return (int)DB.Call("wms.stockin.Refund.create", orderParams, goodsList, createMode);
            }

            /// <summary>
            /// Always returns true once the update call returns.
            /// </summary>
            protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
            {
                DB.Call("wms.stockin.Refund.update", orderParams, goodsList, deleteList, bSubmit);
                return true;
            }
            protected override void srcReset()
            {
                stockinOrderInfo.Field("warehouse_id").SetState(0, ElementState.STATE_DISABLED);  //能修改入库仓库
            }
            /// <summary>
            /// Uses the current warehouseId. Positions picked earlier are wiped from every row, the
            /// zone list is reloaded, and the warehouse is remembered as the default for new
            /// orders.
            /// </summary>
            protected override void OnChangeWarehouse()
            {
                LDB.Cfg["stockin_warehouse_salesreturn"] = warehouseId;
                foreach (var item in Q("#goods_list").Rows())  // 清空货位
                {
                    item.SetData("position_id", 0);
                    item.Field("position_no").SetValue(string.Empty);
                }

                refZone(warehouseId);
            }

            /// <summary>
            /// Stores one serial number against a stock-in detail row and returns the server result
            /// cast to a dictionary.
            /// </summary>
            protected override IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
            {
                return (IDictionary<string, object>)DB.Call("wms.stockin.Refund.insertSNDetail", stockinDetailId, serialNumber);
            }
        }
    }
}
