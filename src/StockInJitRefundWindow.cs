/*
 * Drives a window for creating, viewing and editing JIT refund stock-in orders, where the user
 * picks a refund order, loads its goods, and adjusts quantities by scanning barcodes. Opening an
 * existing order runs LoadStockinOrder, which binds the header and rows and locks the form once
 * the order is past confirmation; opening a new one attaches the detail adapter and waits for
 * OnClickSelectOrder. Scans go through OnClickBarcode, which sends each barcode to ScanBarcode to
 * add quantity, or to RevertScanBarcode to take it off while revert mode is on. Rows carry
 * "changed", "deleted" and "new" attributes that OrderCreate and OrderUpdate read when building
 * the goods list sent to the database calls.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// JIT退货入库|JIT退货入库单
    /// </summary>
    [Window(View = "stock/stock_in/jit/stockin_jit_refund.html", Title = "JIT入库单", Width = 1024, Height = 768)]
    class StockInJitRefundWindow : StockInEditableWindow
    {
        /// <summary>
        /// Closed with IDOK in OnUnload when it has been set.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // The base load runs first, and the source type is set after it so later calls such as
            // the default-position lookup use the JIT refund type.
            base.OnLoad();
            /// 设置来源单据类型
            this.srcOrderType = (int)Enums.EStockInOrderSrcType.JitRefund;

            // 控制是否有图片
            bool picshow = LorreZo.Model.LDB.Cfg.Get("stockin_jitrefund_goodspic_show", false);
            // Without pictures the body gets a nopic attribute, and the #show_pic checkbox is
            // synced to the same setting.
            if (!picshow)
            {
                Q("body").SetAttr("nopic", "true");
            }
            // 显示图片或商品名称
            if (null != Q("#show_pic"))
            {
                Q("#show_pic").ChangeState(picshow,ElementState.STATE_CHECKED);
            }
            // Non-null args mean an existing order is opened; it is loaded by id, can be made
            // fully read-only, and cannot be cleared with the reset button.
            if (args != null)
            {
                this.LoadStockinOrder(args.StockinOrderId);
                if (args.IsReadonly)
                {
                    Q("body").SetState(ElementState.STATE_READONLY);
                }
                // 隐藏清空按钮
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
            else
            {
                // A new order only attaches the detail adapter, so the list stays empty until a
                // refund order is selected.
                Q("#goods_list").Xcall("attach", "wms.stockin.JitRefund.getOrderDetailAdapter");
            }
        }

        // 更新入库单据信息
        protected override void LoadStockinOrder(int orderId)
        {
            // The id, source order, version, status and warehouse are kept in fields that the base
            // class and the submit path use afterwards.
            this.stockinId = orderId;
            Row row = DB.Row("wms.stockin.JitRefund.get", this.stockinId);
            Element orderinfo = Q("#stockin_order_info");
            orderinfo.Bind(row);
            this.srcOrderId = row["src_order_id"].ToInteger();
            this.versionId = row["version_id"].ToInteger();
            this.orderStatus = row["status"].ToInteger();
            this.warehouseId = row["warehouse_id"].ToInteger();
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(row["goods_count"].ToDecimal()));
            // An existing order cannot change its source order, warehouse or reason, so those
            // controls are always disabled here.
            ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#stockin_in,#btn_select_order,#warehouse_list,#stockin_reason");
            Q("#goods_list").DbBind("wms.stockin.JitRefund.getOrderDetailAdapter", this.stockinId);
            // Zone choices and case-unit quantities are refreshed only for confirmed orders, the
            // state in which rows are still edited.
            if (this.orderStatus == OrderStatus.CONFIRMED)
            {
                
                this.refZone(this.warehouseId);

                //计算箱规单位数量
                foreach (Element each in Q("#goods_list").Rows())
                {
                    this.changedAuxUnit(each);
                }
            }
            //  如果已审核则修改窗口为只读不再允许操作 
            if (this.orderStatus >= OrderStatus.WAIT_CHECK || this.orderStatus == StockinOrderStatus.STATUS_CANCEL)
            {
                Q("body .cmdbar").SetStyleAttr("display", "none");
                
                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr [field=position_id]");
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#stockin_order_info,#edt_barcode,#btn_sn_delete,#serial_number");
            }
            // The goods count is refreshed on every path, whether or not the form was locked.
            this.OnUpdateGoodsCount();

        }

        /// <summary>
        ///  是否显示商品图文信息
        /// </summary>
        [Click("#show_pic")]
        protected void OnClickTarget(Element e)
        {
            // Stores the checkbox state under the same config key that OnLoad reads.
            this.OnPicShow("stockin_jitrefund_goodspic_show", e.BoolValue);
        }

        /// <summary>
        /// 选择退货订单
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // The dictionary goes both ways: it passes a "30,40" status filter into the picker and
            // comes back holding "orderId" when an order was chosen.
            Dictionary<string, object> param = new Dictionary<string, object>
            {
                {"status","30,40"}
            };
            if (this.DoModal<JitRefundSelectWindow, Dictionary<string, object>>(null, param) != IDOK)
            {
                return;
            }
            // OK without a chosen order leaves the form as it was.
            if (!param.ContainsKey("orderId"))
            {
                return;
            }
            Row jitrder = DB.Row("sales.jit.JitRefund.getRefundOrderById", param["orderId"]);
            Q("#stockin_order_info").Bind(jitrder,"rec_id");

            Q("#edt_order").SetValue(jitrder["refund_no"]);
            // srcOrderId becomes non-zero here, which OnClickBarcode requires before it accepts
            // any scan.
            this.srcOrderId = param["orderId"].ToInteger();
            this.warehouseId = jitrder["warehouse_id"].ToInteger();
            
            // 加载货品明细
            Element goodslist = Q("#goods_list");
            // Rows are loaded from the refund order's details, and each one gets its case-unit
            // quantity recalculated.
            goodslist.DbBind("wms.stockin.JitRefund.getDetailByJitRefundAdapter", param["orderId"]);
            foreach (Element each in goodslist.Rows())
            {
                this.changedAuxUnit(each);
            }
            // 标记明细为已修改
            goodslist.ForEach(e=>e.SetAttr("changed","1"),":root > tr:not(.header)");

            // 固定仓库
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED);

            // 更新货位下拉
            this.refZone(this.warehouseId);

            // The default position is read from a config key ending in the source type, and
            // applied only when defaults are enabled and the stored id is positive.
            int defPosition = LDB.Cfg.Get("stockin_def_zone_position_" + this.srcOrderType, 0);
            if (defZonePosition && defPosition > 0)
            {
                UseDefeultPosition(defPosition);
            }
            // 更新商品数量
            this.OnUpdateGoodsCount();
        }

        /// <summary>
        /// 是否启用核对实际入库数量
        /// </summary>
        /// <param name="e"></param>
        [Click("#check_goods")]
        private void OnClickCheckGoods(Element e)
        {
            // This flag controls the over-quantity alert in checkStockinNum and the rule in
            // ScanBarcode that rejects goods absent from the source order.
            this.jitRefundCheckGoods = e.BoolValue;
        }
        /// <summary>
        /// Static, so it is shared by every window of this type; it is set while the alert is
        /// showing so that a check run in the meantime does not open a second alert.
        /// </summary>
        private static bool nowAlert = false;
        /// <summary>
        /// 入库数量超出源单据期望数量时则您发声音报警
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="isAlert"></param>
        /// <param name="isUpdate"></param>
        protected override void checkStockinNum(Element tr, bool isAlert, bool isUpdate)
        {
            // An expect_num of zero means no expected quantity, so such rows are never flagged.
            // For example, an expect_num of 10 with num 12 sets is_more, while num 10 clears it.
            decimal num = tr.Field("num").DecimalValue, expect_num = tr.Field("expect_num").DecimalValue;
            if (expect_num == 0 || num <= expect_num)
            {
                tr.RemoveAttr("is_more", isUpdate);
            }
            else
            {
                tr.SetAttr("is_more", isUpdate);

                // The sound and dialog appear only when goods checking is on and the caller asks
                // for an alert; the is_more mark is set either way.
                if (jitRefundCheckGoods && isAlert && !nowAlert)
                {
                    nowAlert = true;
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                    this.Alert("入库数量超出预期数量，请确认", false);
                    nowAlert = false;
                }
            }
        }

        /// <summary>
        /// 重置入库单据
        /// </summary>
        [Click("#btn_reset")]
        private void Reset()
        {
            // Clears the list, the header fields, the serial numbers and the goods count, then
            // enables order selection again so the next order can be picked.
            Q("#goods_list").ListViewClear();
            Q("#stockin_order_info").Field("remark").SetValue(string.Empty);
            //添加Jit退货单的条码清空
            Q("#stockin_order_info").Field("jit_refund_no").SetValue(string.Empty);
            Q("#stockin_flag").SetValue(0);
            if (Q("#stockin_order_info").Exists("[field='stockin_no']"))
            {
                Q("#stockin_order_info").Field("stockin_no").SetValue(string.Empty);                
            }
            if (Exists("#stockin_sn_list"))
            {
                Q("#stockin_sn_list").ListViewClear();
            }

            if (Q("#stockin_order_info").Exists("[field='src_order_no']"))
            {
                Q("#stockin_order_info").Field("src_order_no").SetValue(string.Empty);
            }
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));
            if (Exists("#btn_select_order"))
            {
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED);
            }
            this.refZone(this.warehouseId);

            // Zeroing the ids makes the next save create a new order and makes OnClickBarcode
            // refuse scans until another order is selected.
            this.stockinId = 0;
            this.srcOrderId = 0;
            // Dropping the cached source lines makes ScanBarcode load them again for the next
            // order.
            this.jitRefundInSpecInfo = null;

            Q("#warehouse_list").SetValue(0);
        }

        /// <summary>
        ///提交
        /// </summary>
        [Click("#btn_submit")]
        protected void submit()
        {
            //更新来源单据明细到实际入库单明细
            this.OnBtnSubmit();
            // Reset runs straight after OnBtnSubmit, so the window is cleared for the next order.
            this.Reset();
        }

        protected override void srcReset()
        {
        }

        /// <summary>
        /// 创建入库单
        /// </summary>
        /// <param name="orderParams"></param>
        /// <param name="goodsList"></param>
        /// <param name="createMode"></param>
        /// <returns></returns>
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            // 从入库单明细map获取数据，并且更新到商品列表
            goodsList = Q("#goods_list").Fields("tr[changed]:not([deleted]):not(.header)", "rec_id", "src_order_detail_id", "spec_id", "defect", "expect_num", "num", "num2", "base_unit_id", "volume",
                "unit_id", "unit_ratio", "position_id", "batch_id", "production_date", "validity_days", "expire_date",
                "sn_type", "remark", "box_no","batch_no");
            // The goodsList argument is replaced by changed, not-deleted rows read from the list.
            // An empty box_no takes the row's batch_no, and batch_no is then removed so it is not
            // sent as its own key.
            foreach (Dictionary<string, object> dic in goodsList)
            {
                string batch_no = dic["batch_no"].ToString();
                string box_no = dic["box_no"].ToString();
                if (box_no == null || box_no == string.Empty)
                {
                    dic["box_no"] = batch_no;
                }
                dic.Remove("batch_no");
            }
            // The goods-check flag goes to the database call, and the returned value is cast to
            // the new order's id.
            return (int)DB.Call("wms.stockin.JitRefund.create", orderParams, goodsList, null, null, createMode,string.Empty,this.jitRefundCheckGoods);
        }

        /// <summary>
        /// 修改入库单
        /// </summary>
        /// <param name="orderParams"></param>
        /// <param name="goodsList"></param>
        /// <param name="deleteList"></param>
        /// <param name="bSubmit"></param>
        /// <returns></returns>
        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            // 从入库单明细map获取数据，并且更新到商品列表
            goodsList = Q("#goods_list").Fields("tr[changed]:not([deleted]):not(.header)", "rec_id", "src_order_detail_id", "spec_id", "defect", "expect_num", "num", "num2", "base_unit_id", "volume",
                "unit_id", "unit_ratio", "position_id", "batch_id", "production_date", "validity_days", "expire_date",
                "sn_type", "remark", "box_no","batch_no");
            // The same row collection and box_no fallback as OrderCreate, so new and updated
            // orders send identical detail fields.
            foreach (Dictionary<string, object> dic in goodsList)
            {
                string batch_no = dic["batch_no"].ToString();
                string box_no = dic["box_no"].ToString();
                if (box_no == null || box_no == string.Empty)
                {
                    dic["box_no"] = batch_no;
                }
                dic.Remove("batch_no");
            }
            // Always returns true after the call.
            DB.Call("wms.stockin.JitRefund.update", orderParams, goodsList, deleteList, bSubmit, this.jitRefundCheckGoods);
            return true;
        }

        /// <summary>
        /// 并还原单据产品信息
        /// </summary>
        protected override void OnChangeWarehouse()
        {
        }

        /// <summary>
        /// 插入SN信息
        /// </summary>
        /// <param name="stockinDetailId"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        protected override IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            return (IDictionary<string, object>)DB.Call("wms.stockin.Other.insertSNDetail", stockinDetailId, serialNumber);
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        protected override void OnUnload()
        {
            // Closes the error list window as well, so it does not stay open after this window is
            // gone.
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(IDOK);
            }
        }

        /// <summary>
        /// 扫描条码
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // The warehouse comes from the dropdown at scan time, not from the warehouseId field.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            // 判断是否已经选择订单
            if (this.srcOrderId == 0)
            {
                this.Alert("请选择要入库的单据");
                return;
            }

            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);
            ///暂时修改了堂食JIT退货单切换扫描模式
            if (this.srcOrderType == (int)Enums.EStockInOrderSrcType.JitRefund && !string.IsNullOrEmpty(jitRevertBarcode))
            {
                // Scanning the configured revert barcode only toggles revert mode. In revert mode
                // the next other barcode is reverted once and the mode switches back, so each
                // revert needs the revert barcode scanned first.
                if (barcode == jitRevertBarcode)
                {
                    this.switchScanMode();
                    return;
                }
                else
                {
                    if (isRevertScanMode)
                    {
                        this.RevertScanBarcode(warehouseId, barcode);
                        this.switchScanMode();
                        return;
                    }
                }
            }
            this.ScanBarcode(warehouseId, barcode);
        }

        /// <summary>
        /// 进入扫描撤销模式
        /// </summary>
        protected void switchScanMode()
        {
            // A red command bar and a visible notice mark revert mode; Update redraws the window
            // after the toggle.
            if (isRevertScanMode)
            {
                Q("#scan_cmdbar").SetStyleAttr("background", "white", false);
                Q("#revert_scan_alert").SetStyleAttr("display", "none", false);
            }
            else
            {
                Q("#scan_cmdbar").SetStyleAttr("background", "rgba(255, 61, 61, 0.808)", false);
                Q("#revert_scan_alert").SetStyleAttr("display", "block", false);
            }
            isRevertScanMode = !isRevertScanMode;
            Update();
        }

        /// <summary>
        /// 撤销扫描 将要退货的商品撤销
        /// </summary>
        /// <param name="warehouseId"></param>
        /// <param name="barcode"></param>
        protected void RevertScanBarcode(int warehouseId, string barcode)
        {
            // An empty barcode only plays the failure sound, with no dialog.
            if (barcode == string.Empty)
            {
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // Unknown barcodes and suites are rejected before any row is touched.
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true, false, 0, false);
            if (info == null)
            {
                this.Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            if (info.IsSuite)
            {
                this.Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            //获取执行数量和仓库规格id
            int targetId = info.TargetId;
            int targetNum = info.TargetNum;

            
            List<Element> specTr = FindAll($"#goods_list>tr:not([deleted])[data-spec_id={targetId}]");
            // A goods type that is absent or only marked deleted cannot be reverted.
            if (specTr.Count == 0)
            {
                this.Alert("退货列表中未发现该货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            else if (specTr.Count == 1)
            {
                Element tr = specTr[0];
                Element num = tr.Field("num");
                // With one row, a num greater than targetNum is reduced; otherwise the row is
                // deleted. For example, num 2 with targetNum 5 deletes the row instead of leaving
                // a negative count.
                if (num.DecimalValue > targetNum)
                {
                     num.SetValue(num.DecimalValue-targetNum);
                    // 修改数量触发数量变化事件，改变出库数量并显示红线和发声
                     this.EditNumChange(tr);
                    this.OnUpdateGoodsCount();
                }
                else
                {
                    //执行删除对应明细
                    this.DeleteGoods(tr);
                }
            }
            else
            {
                // With several rows the amount is taken row by row in list order. For example,
                // targetNum 5 over rows of 3 and 4 deletes the first row, leaving 2, then cuts the
                // second row to 2. If every row is smaller, all of them are deleted.
                decimal tmpTargetNum = targetNum.ToDecimal();//可以减掉的数量
                foreach (Element tr in specTr)
                 {
                     Element num = tr.Field("num");
                     if(num.DecimalValue >= tmpTargetNum)
                     {
                         num.SetValue(num.DecimalValue-tmpTargetNum);
                        // 修改数量触发数量变化事件，改变出库数量并显示红线和发声
                        this.EditNumChange(tr);
                        this.OnUpdateGoodsCount();
                        break;
                    }
                    else
                    {
                        tmpTargetNum = tmpTargetNum - num.DecimalValue;
                        // 这条记录的数量不够，可以直接删除
                        this.DeleteGoods(tr);
                    }
                 }
            }
            
           
        }
        /// <summary>
        /// 删除商品列表对应Element
        /// </summary>
        protected void DeleteGoods(Element element)
        {
            // 如果已经审核则不允许删除操作 并销毁Element元素
            if (args != null && this.orderStatus > OrderStatus.CONFIRMED)
            {
                return;
            }
            // Rows already saved or linked to a source detail are kept but marked deleted and
            // unchecked, so the update can report them; rows without those links are destroyed,
            // together with any other rows still marked delayDeleted.
            if (element.RecId() != 0 || element.GetData("src_order_detail_id", 0) != 0)
            {
                element.SetAttr("deleted", string.Empty, false).SetState(0, ElementState.STATE_CHECKED);
            }
            else
            {
                element.SetAttr("delayDeleted", 1, false);
            }
            Element tbody = Q("#goods_list");
            tbody.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(false));
        }

        /// <summary>
        /// 扫描条码
        /// </summary>
        /// <param name="warehouseId"></param>
        /// <param name="barcode"></param>
        protected void ScanBarcode(int warehouseId, string barcode)
        {
            // Empty, unknown and suite barcodes are turned away the same way RevertScanBarcode
            // turns them away.
            if (barcode == string.Empty)
            {
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true, false, 0, false);
            if (info == null)
            {
                this.Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            if (info.IsSuite)
            {
                this.Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            int targetId = info.TargetId;
            int targetNum = info.TargetNum;
            Element spec = null;
            List<Element> specList = FindAll($"#goods_list>tr:not([deleted])[data-spec_id={targetId}]");

            // Row choice: a single active row is used; with several, the first that is still below
            // its expect_num, or else the first; with none, the first deleted row for that goods
            // type is revived.
            if (specList.Count == 1)
            {
                spec = specList[0];
            }
            else if (specList.Count > 1)
            {   // 筛选出未超过预期数量的货品
                spec = specList[0];
                specList = specList.FindAll(e => e.Field("num").DecimalValue < e.Field("expect_num").DecimalValue);
                if (specList != null && specList.Count > 0)
                {
                    spec = specList[0];
                }
            }
            else if (specList.Count == 0)
            {
                specList = FindAll($"#goods_list>tr[deleted][data-spec_id={targetId}]");
                if (specList.Count >= 1)
                {
                    spec = specList[0];
                }
            }

            if (spec == null)
            {
                // With goods checking on and a source order chosen, a goods type absent from the
                // source lines is rejected. The lines are loaded on the first such scan and kept
                // in jitRefundInSpecInfo until Reset.
                if (jitRefundCheckGoods && this.srcOrderId != 0)
                {
                    int cnt = 0;
                    if (jitRefundInSpecInfo == null)
                    {
                        getDetailByJitRefundAdapter();
                    }
                    foreach (var item in jitRefundInSpecInfo)
                    {
                        IDictionary<string, object> jitRefundInSpec = (IDictionary<string, object>)item;
                        int spec_id = (int)jitRefundInSpec["spec_id"];
                        if (spec_id == targetId)
                        {
                            cnt++;
                        }
                    }
                    if (cnt == 0)
                    {
                        this.Alert("禁止添加非源单据的货品");
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                }
                
                // 查找不到，去数据库查找货品信息
                Row specRow = null;

                // No matching row means a new one built from the warehouse's goods data; its
                // quantity is set only when the scan stands for more than one unit.
                specRow = DB.Row("wms.stockin.Base.getStockSpecInfoAdapter", warehouseId, targetId);
                if (targetNum != 1 && specRow != null)
                {
                    specRow["num"] = targetNum;
                }

                if (specRow != null)
                {
                    // The hidden template row is cloned, bound, and marked changed and new, so the
                    // next save sends it.
                    Element tr = Q("#goods_list_temp > tr").Clone();
                    tr.AppendTo(Q("#goods_list")).Bind(specRow, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("changed", "1").SetAttr("new", 1);

                    this.RefreshTr(tr);
                    SelectTableRow(tr);
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("s");
                    }

                    // The default position is applied to this new row only.
                    if (defZonePosition && zoneId > 0)
                    {
                        List<Dictionary<string, object>> posSpecList = new List<Dictionary<string, object>>();
                        posSpecList.Add(tr.Fields(true, "spec_id", "defect"));
                        this.UseSomeDefeultPosition(posSpecList);
                    }
                }
                else
                {
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                }
                this.listViewItemSetChecked(spec);
            }
            else
            {
                // For a revived deleted row the count starts at zero, not at its old value. Goods
                // of the STRONG serial type gain nothing from a scan. For example, an active row
                // with num 3 and targetNum 2 becomes 5; a revived row becomes 2.
                bool existsDeleteFlag = spec.AttrExists("deleted");
                spec.RemoveAttr("deleted");
                int snType = spec.GetData("sn_type", 0);

                Element num = spec.Field("num");

                decimal newValue = 0;
                if (existsDeleteFlag)
                {
                    newValue += 0;
                }
                else
                {
                    newValue += num.DecimalValue;
                }

                if (snType == (int)GoodsSnType.STRONG)
                {
                    newValue += 0;
                }
                else
                {
                    newValue += targetNum;
                }

                num.SetValue(ModelUtils.ToGoodsNum(newValue));

                this.RefreshTr(spec);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("s");
                }
                this.listViewItemSetChecked(spec);
                // The row is checked against expect_num with the alert allowed, and then marked
                // changed so it is saved.
                checkStockinNum(spec, true, true);
                spec.SetAttr("changed", "1").ScrollToView();
            }
            this.OnUpdateGoodsCount();
        }

    }
}
