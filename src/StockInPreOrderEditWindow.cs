/*
 * Drives a window that creates or edits a stock-in pre-order, made of a header form bound to
 * #stockin_pre_order_info and a goods table #spec_list. OnLoad reads preOrderId from args. A
 * nonzero id loads the header and detail rows and keeps the business order id, status, version and
 * provider in fields that OrderSave sends back later. Rows come from picking a source business
 * order, which rebinds the whole table, or from adding single specs and suites. Deleted rows that
 * were saved before are only flagged, and CalcGoodsTotal recomputes the totals after each change.
 * Saving sends rows marked changed and not deleted, plus the rec ids of deleted rows.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using fastJSON;
using System.Collections;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    ///<summary>
    ///修改入库预约单
    ///</summary>
    ///<date>2015-08-28 17:50:11</date>
    [Window(View = "purchase/stock_in_pre/stockin_pre_order_edit.html", Title = "修改入库预约单", Style = Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class StockInPreOrderEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Zero means a new order: OnLoad then only retitles the window, and OrderSave calls create
        /// instead of update.
        /// </summary>
        protected int preOrderId = 0;
        protected int busiOrderId = 0;
        /// <summary>
        /// Holds the pre-order's own status field. OnLoad locks the form with it, and OnClickDelete
        /// uses it to decide whether rows may be removed.
        /// </summary>
        protected int busiOrderStatus = 0;
        /// <summary>
        /// Passed back unchanged with the header on save. It stays 0 for a new order.
        /// </summary>
        protected int versionId = 0;
        /// <summary>
        /// Only read or sent when the business order type is 1. For other types it keeps whatever
        /// value it had before.
        /// </summary>
        protected int providerId = 0;
        /// <summary>
        /// UID of the last edited cell. OnApply looks this element up and copies its value across
        /// rows, so it must refer to an element that still exists in this window.
        /// </summary>
        private uint lastChangeUid = 0;    //用于批量修改

        protected override void OnLoad()
        {
            // The stored setting defaults to false. In that case pictures are hidden through the
            // nopic attribute on body, and OnClickTarget flips both the attribute and the setting
            // later.
            var isShowPic = LDB.Cfg.Get("stockin_pre_order_goodspic_show", false);
            if (!isShowPic)
            {
                Q("body").SetAttr("nopic", "true");
            }

            if (null != Q("#show_pic"))   //不是看不看的问题，防止去掉了这个元素状态后，后续任何赋值一致产生异常而无法正常继续运行。
            {
                Q("#show_pic").ChangeState(isShowPic, ElementState.STATE_CHECKED, true);
            }

            // The caller must pass preOrderId as a boxed int. A missing key or a value of another
            // type throws here.
            preOrderId = (int)args["preOrderId"];

            if (preOrderId != 0)
            {
                Q("#stockin_pre_order_info").DbBind("purchase.StockInPreOrder.get", preOrderId);
                // These values are read from the data that DbBind just attached, so the bind must
                // come first.
                busiOrderId = Q("#stockin_pre_order_info").GetData("busi_order_id", 0).ToInteger();
                busiOrderStatus = Q("#stockin_pre_order_info").GetData("status", 0).ToInteger();
                versionId = Q("#stockin_pre_order_info").GetData("version_id", 0).ToInteger();

                var busiOrderType = Q("#stockin_pre_order_info").GetData("busi_order_type", 0).ToInteger();
                if (busiOrderType == 1) //采购入库需要使用供应商id
                {
                    providerId = Q("#stockin_pre_order_info").GetData("provider_id", 0).ToInteger();
                }

                Q("#spec_list").DbBind("purchase.StockInPreOrder.getPreOrderDetail", preOrderId);

                // Any status other than 20 locks the form. It disables the header and the table
                // inputs, makes the cells read-only, and hides the command and tab bars.
                if (busiOrderStatus != 20)   //只有"未确认状态"才可编辑
                {
                    Q("#stockin_pre_order_info").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("body .cmdbar").SetStyleAttr("display", "none");
                    Q("body .tabbar").SetStyleAttr("display", "none");
                    ForEach(o => { o.SetState(ElementState.STATE_DISABLED, 0, true); }, "#spec_list widget,#spec_list input,#spec_list edit");
                    ForEach(o => { o.SetState(ElementState.STATE_READONLY, 0, true); }, "#spec_list >tr[edit]>td");
                }

                // For an existing order the source type and source order can never be changed,
                // whatever its status.
                Q("#btn_select_busi_order").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#busi_order_type").SetState(ElementState.STATE_DISABLED, 0, true);

                CalcGoodsTotal();
            }
            else
            {
                SetTitle("新建入库预约单");
            }
        }

        [Click("#btn_select_busi_order")]
        void OnClickNewBrand()
        {
            // Zero means no type was chosen. Types 1 to 3 have their own branches, and any other
            // nonzero value falls through to the goods-process branch.
            var busiOrderType = Q("#busi_order_type").IntegerValue;
            if (busiOrderType == 0)
            {
                Alert("请选择业务单据类型");
                return;
            }

            if (busiOrderType == 1)  //采购单
            {
                // Only checked purchase orders whose stock-in is undone or partly done can be
                // picked.
                var selParams = new PurchaseOrderSelectParams() { WarehouseType = 1, Status = new int[] { (int)PurchaseStatus.STATUS_CHECK }, StockinStatus = new int[] { (int)StockInStatus.STATUS_UNDONE, (int)StockInStatus.STATUS_PART_DONE, (int)StockInStatus.STATUS_EXPRESS_PART_NEED_IN }, OrderType = PurchaseOrderType.SELECTED_ORDER_TYPE };
                var dret = this.DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, selParams);
                if (dret != IDOK)
                {
                    return;
                }

                var warehouseId = selParams.SinglePurchaseOrder.WarehouseId;
                var purchaseId = selParams.SinglePurchaseOrder.PurchaseId;
                // The purchase id serves both as the business order id and as a bind argument.
                busiOrderId = selParams.SinglePurchaseOrder.PurchaseId;
                providerId = selParams.SinglePurchaseOrder.ProviderId;

                Q("#busi_order_no").SetValue(selParams.SinglePurchaseOrder.PurchaseNo);
                Q("#stockin_pre_order_info").Field("warehouse_id").SetValue(warehouseId);

                var ownerSpecList = Q("#spec_list");
                // Rebinding replaces every row in the table. Each new row is then marked changed,
                // because OrderSave only collects rows that carry that attribute.
                ownerSpecList.DbBind("purchase.StockInPreOrder.getDetailByPurchaseAdapter", warehouseId, purchaseId);
                ownerSpecList.ForEach(e =>
                {
                    e.SetAttr("changed", "1");
                }, ":root > tr:not(.header)");
            }
            else if (busiOrderType == 2)  //调拨单
            {
                var selParams = new StockTransferSelectParams() { Status = new int[] { (int)TransferStatus.STATUS_CHECK, (int)TransferStatus.STATUS_TRANSFER_IN_DELIVERED, (int)TransferStatus.STATUS_TRANSFER_IN_FORBIDDEN, (int)TransferStatus.STATUS_DONE }, QueryFrom = 2, RightWareType = WarehouseType.WH_TYPE_STOCK, RightAllWareType = WarehouseType.WH_TYPE_RETURN};
                var dret = this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, selParams);
                if (dret != IDOK)
                {
                    return;
                }

                var warehouseId = selParams.ToWarehouseId;
                busiOrderId = selParams.TransferId;
                Q("#busi_order_no").SetValue(selParams.TransferNo);
                Q("#stockin_pre_order_info").Field("warehouse_id").SetValue(warehouseId);
                Q("#spec_list").DbBind("purchase.StockInPreOrder.getDetailByTransferAdapter", selParams.TransferId);
                ForEach(e => { e.SetAttr("changed", "1"); }, "#spec_list>tr:not(.header)");
            }
            else if (busiOrderType == 3)  //其他入库单
            {
                var selParams = new StockOtherInSelectParams() { Status = new int[] { (int)StockOtherInStatus.STATUS_CHECKED, (int)StockOtherInStatus.STATUS_DONE }, Mask = true };
                var dret = this.DoModal<StockOtherInSelectWindow, StockOtherInSelectParams>(null, selParams);
                if (dret != IDOK)
                {
                    return;
                }

                busiOrderId = selParams.StockOtherInInfo.OtherInOrderId;
                Q("#busi_order_no").SetValue(selParams.StockOtherInInfo.OtherInOrderNo);
                Q("#stockin_pre_order_info").Field("warehouse_id").SetValue(selParams.StockOtherInInfo.WarehouseId);
                Q("#spec_list").DbBind("purchase.StockInPreOrder.getDetailByOtherInAdapter", busiOrderId);
                ForEach(e => { e.SetAttr("changed", "1"); }, "#spec_list>tr:not(.header)");
            }
            else  //货品组装单
            {
                var selParams = new GoodsProcessSelectParams() { status = new int[] { (int)GoodsProcessStatus.STATUS_CHECK, (int)GoodsProcessStatus.STATUS_START, (int)GoodsProcessStatus.STATUS_VERIFYING, (int)GoodsProcessStatus.STATUS_DONE }, inOutType = (int)GoodsInOutType.GOODS_IN_TYPE};

                var dret = this.DoModal<GoodsProcessSelectWindow, GoodsProcessSelectParams>(null, selParams);
                if (dret != IDOK)
                {
                    return;
                }

                // The picker can return IDOK without an order. In that case the form and the table
                // stay as they were.
                if (selParams.orderInfo == null) return;
                var orderInfo = selParams.orderInfo;
                busiOrderId = orderInfo.processId;
                Q("#busi_order_no").SetValue(orderInfo.processNo);
                Q("#stockin_pre_order_info").Field("warehouse_id").SetValue(orderInfo.warehouseId);
                Q("#spec_list").DbBind("purchase.StockInPreOrder.getDetailByProcessInAdapter", busiOrderId, orderInfo.goodsType);
                ForEach(e => { e.SetAttr("changed", "1"); }, "#spec_list>tr:not(.header)");
            }

            CalcGoodsTotal();
        }

        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // Specs can only be added once a source business order is set, because OrderSave needs
            // busiOrderId.
            if (busiOrderId == 0)
            {
                Alert("请选择业务单");
                return;
            }

            var warehouseId = Q("#sel_warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            var param = new GoodsSpecSelectParams() { Multiple = true, WithNumber = true };
            var dret = this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param);
            if (dret != IDOK)
            {
                return;
            }

            var specIds = param.SpecIds;
            var numArr = param.Numbers;
            // specIds and numArr come back from the picker as parallel lists.
            addSpecsToSpecList(warehouseId, specIds, numArr);
            CalcGoodsTotal(); //计算合计项
        }

        //添加指定货品到货品列表
        void addSpecsToSpecList(int warehouseId, List<int> specIds, List<decimal> numArr)
        {
            // numArr is indexed in step with specIds, so it must be at least as long.
            for (int i = 0; i < specIds.Count; i++)
            {
                var specId = specIds[i];
                decimal num = numArr[i];

                var tr = Q("#spec_list_temp > tr").Clone();
                // Clones the template row and appends it to the table. It binds spec info for this
                // warehouse, and rec_id 0 marks the row as unsaved, so a later delete destroys it
                // instead of flagging it.
                tr.AppendTo(Q("#spec_list")).Bind("purchase.StockInPreOrder.querySpecInfoAdapter", warehouseId, specId).SetAttr("data-spec_id", specId).SetAttr("rec_id", 0).Field("num").SetValue(ModelUtils.ToGoodsNum(num));
                // aux_num is num divided by unit_ratio, which defaults to 1. For example, num 12
                // with ratio 6 gives 2. A ratio of 0 throws a divide-by-zero error.
                tr.Field("aux_num").SetValue(ModelUtils.ToGoodsNum(tr.Field("num").DecimalValue / tr.GetData("unit_ratio", "1").ToDecimal()));
            }
        }

        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        void OnClickAddSuite()
        {
            if (busiOrderId == 0)
            {
                Alert("请选择业务单");
                return;
            }

            var warehouseId = Q("#sel_warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            var selParams = new GoodsSuiteSelectParams();
            int dret = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, selParams);
            // Picking a single suite always counts as one suite.
            if (dret != IDOK) return;

            var suiteInfoList = new List<GoodsSuiteBriefInfo>();
            var numberList = new List<decimal>();

            suiteInfoList.Add(selParams.SuiteInfo);
            numberList.Add(1);

            AddSuite(suiteInfoList, numberList, warehouseId);// 根据套装id查找套装详细
            CalcGoodsTotal(); //计算合计项
        }

        //批量选择套装
        [MouseClick("#btn_add_suite_multiple")]
        void OnClickAddSuiteMult()
        {
            if (busiOrderId == 0)
            {
                Alert("请选择业务单");
                return;
            }

            var warehouseId = Q("#sel_warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            var selParams = new GoodsSuiteSelectParams() { Multiple = true, ShowSelectedSuite = true, WithNumber = true };
            var dret = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, selParams);
            if (dret != IDOK) return;

            var suiteInfoList = selParams.SuiteInfoList;
            var numberList = selParams.Numbers;

            AddSuite(suiteInfoList, numberList, warehouseId);
            CalcGoodsTotal(); //计算合计项
        }


        void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList, int warehouseId)
        {
            // suiteInfoList and numberList are parallel: numberList[j] is the count for suite j.
            int suiteSize = suiteInfoList.Count;

            for (int j = 0; j < suiteSize; j++)
            {
                var suiteId = suiteInfoList[j].SuiteId;

                List<int> specIds = new List<int>();
                List<decimal> numArr = new List<decimal>();
                List<bool> checkNegativeArr = new List<bool>();
                if (suiteId > 0)
                {
                    var rows = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (Row row in rows)
                    {
                        specIds.Add((int)row["spec_id"]);
                        // Each component quantity is multiplied by the suite count. A component of
                        // 2 units with 3 suites adds 6.
                        numArr.Add(row["num"].ToDecimal() * numberList[j]);
                        checkNegativeArr.Add(false);
                    }

                    addSpecsToSpecList(warehouseId, specIds, numArr);
                }
                else
                {
                    // A suite id of 0 or less is reported only when exactly one suite was chosen.
                    // In a batch such entries are skipped without a message.
                    if (suiteSize == 1)
                    {
                        Alert("请选择组合装");
                        return;
                    }
                }
            }
        }

        //从列表删除行
        [DblClickTR("#spec_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            //只有"未确认状态"才能删除行
            Element ownerSpecList = Q("#spec_list");

            // Rows can only be deleted when the status is STATUS_NEW or STATUS_CHECK. Otherwise
            // the method returns with no message.
            if ((args != null) && (busiOrderStatus != (int)StockInPreOrderStatus.STATUS_NEW && busiOrderStatus != (int)StockInPreOrderStatus.STATUS_CHECK))
            {
                return;
            }

            if (ownerSpecList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?")) return;
            // Rows with a rec id or a source detail id are kept but flagged deleted and unchecked,
            // so OrderSave can still collect their rec ids. Other rows are only marked
            // delayDeleted here.
            ownerSpecList.ForEach(delegate (Element element)
            {
                if (element.RecId() != 0 || element.GetData("src_order_detail_id", 0) != 0)   //已保存过的才添加 deleted 属性 
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED, true);
                else
                    element.SetAttr("delayDeleted", 1);
            }, "tr:not(.header):checked");

            // Unsaved rows are destroyed only after the checked-row loop has finished.
            Q("#spec_list").A(":root>tr[delayDeleted]").ForEach(o => { o.Destroy(false, false); });

            // Refreshes the table and calls the view's fix_seq script, then recomputes totals
            // without the removed rows.
            ownerSpecList.Update(true).Xcall("fix_seq");

            CalcGoodsTotal();
        }

        [EditValueChanged("#spec_list > tr[edit] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            // The UID is stored before the validity check, so the apply buttons use this cell even
            // when its value is invalid.
            lastChangeUid = e.UID;
            var owner = e.SelectParent("tr");
            var field = e.Attr("field");
            // A cell marked invalid gets its focus back, and neither the paired field nor the
            // totals are updated.
            if (owner.Exists($@"td[field={field}][invalid]"))
            {
                e.SetState(ElementState.STATE_FOCUS, 0, true);    //恢复焦点
                return;
            }
            switch (field)
            {
                case "num":
                    owner.Field("aux_num").SetValue(ModelUtils.ToGoodsTrimNum(owner.Field("num").DecimalValue / owner.GetData("unit_ratio", "1").ToDecimal()));
                    CalcGoodsTotal();
                    break;
                case "aux_num":
                    // num is aux_num multiplied by unit_ratio. For example, 3 with ratio 6 gives
                    // 18.
                    owner.Field("num").SetValue(ModelUtils.ToGoodsNum(owner.Field("aux_num").DecimalValue * owner.GetData("unit_ratio", "1").ToDecimal()));
                    CalcGoodsTotal();
                    break;
                default:
                    break;
            }
        }

        //单元格edit编辑其属性field=remark 的备注
        [EditValueChanged("#spec_list > tr > td > edit[field='remark']")]
        private void OnRemarkEdit(Element e)
        {
            // Remark edits also become the source for the apply-to-rows buttons.
            lastChangeUid = e.UID;
        }

        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Covers every row that is not deleted, whether checked or not.
            string selector = "#spec_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            string selector = "#spec_list>tr:checked:not(.header)";

            // Q returns null when no row is checked.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        void OnApply(string selector)
        {
            // Returns null when nothing has been edited yet or the cell has been destroyed. In
            // that case nothing is applied.
            Element element = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (element == null)
                return;

            var field = element.Attr("field");

            var val = element.Value;
            // Writes the same value into the matching field of each selected row and marks those
            // rows changed so that saving includes them.
            ForEach(e => { e.SetValue(val); }, $@"{selector} [field={field}]");
            ForEach(e => { e.SetAttr("changed", "1"); }, $@"{selector}");

            if (field == "num")
            {
                // The paired quantity is recomputed per row from that row's own unit_ratio, so the
                // rows can end up with different values.
                ForEach(e => { e.Field("aux_num").SetValue(ModelUtils.ToGoodsTrimNum(e.Field("num").DecimalValue / e.GetData("unit_ratio", "1").ToDecimal())); }, selector);
            }
            else if (field == "aux_num")
            {
                ForEach(e => { e.Field("num").SetValue(ModelUtils.ToGoodsNum(e.Field("aux_num").DecimalValue * e.GetData("unit_ratio", "1").ToDecimal())); }, selector);
            }
            else if (field == "batch_no")
            {
                // A batch or expiry date is stored as row data as well as the shown value, so that
                // data is copied from the source row too.
                var batchId = element.SelectParent("tr").GetData("batch_id", 0);
                ForEach(e => { e.SetData("batch_id", batchId); }, selector);
            }
            else if (field == "expire_date")
            {
                var expireDate = element.SelectParent("tr").GetData("expire_date", "");
                ForEach(e => { e.SetData("expire_date", expireDate); }, selector);
            }

            if (field == "num" || field == "aux_num")
            {
                CalcGoodsTotal(); //计算合计项
            }
        }

        [Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            // The setting is stored so the next OnLoad starts in the same picture mode.
            bool show_pic = Q("#show_pic").BoolValue;
            Q("body").SetAttr("nopic", show_pic ? null : "true");
            LDB.Cfg["stockin_pre_order_goodspic_show"] = show_pic;
        }

        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // The button sits inside a cell, so its parent is the cell and its grandparent is the
            // row.
            Element parent = e.Parent;
            if (parent == null)
            {
                return;
            }

            Element owner = parent.Parent;
            if (owner == null)
            {
                return;
            }

            int warehouseId = Q("#sel_warehouse_list").IntegerValue;
            var specNo = owner.Field("spec_no").StringValue;

            StockBatchSelectParams param = new StockBatchSelectParams { WarehouseId = warehouseId, OtherBatch = false, SpecNo = specNo };
            int res = this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param);
            if (res == IDOK)
            {
                parent.Q("[field='batch_no']").SetValue(param.BatchNO);
                owner.SetData("batch_id", param.BatchId).SetAttr("changed", "1");
                // Points the apply-to-rows buttons at this row's batch_no cell, so the picked
                // batch, including its id, can be spread to other rows.
                lastChangeUid = owner.Field("batch_no").UID;
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag list is reloaded after the flag editor closes, whatever result it returns.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKIN_PRE_ORDER);
            Q("#pre_flag").DbRefresh();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            //验证form表单所有必填项是否填写
            if (!Validate(null, true))
            {
                return;
            }

            //累计合计操作执行时可能产生异常，使用此方法解析填写的条形码，存在异常  
            if (!this.OnCheckDecimal())
            {
                return;
            }

            // The dialog closes with IDOK only when OrderSave returns true.
            if (this.OrderSave(false)) //直接页面上填写条码保存的时候添加false
            {
                Alert("保存成功！");
                EndDialog(IDOK);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Each failed check shows an alert and returns false. It returns true once the create or
        /// update call has finished, and errors from that call propagate to the caller.
        /// </summary>
        bool OrderSave(bool isSubmit)
        {
            if (busiOrderId == 0)
            {
                Alert("请选择业务单");
                return false;
            }

            var warehouseId = Q("#sel_warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return false;
            }

            if (!Q("#stockin_pre_order_info").Field("deliver_time").DateValue.HasValue)
            {
                Alert("请选择送货时间");
                return false;
            }

            // Collects the header fields, leaving out any marked not_update or not_insert.
            var data = Q("#stockin_pre_order_info").Inputs("[field]:not([not_update]):not([not_insert])");

            data["busi_order_id"] = busiOrderId;
            data["version_id"] = versionId;

            var busi_order_type = Q("#busi_order_type").IntegerValue;
            if (busi_order_type == 1)   //采购单
            {
                data["provider_id"] = providerId;
            }

            // The header must provide a remark field. More than 255 characters stops the save.
            var remark = data["remark"].ToString();
            if (remark.Length > 255)
            {
                Alert("备注超长，请修改备注");
                return false;
            }

            // Only rows marked changed are sent, so rows that were loaded but never edited are
            // left out of specList.
            List<Dictionary<string, object>> specList = Q("#spec_list").Fields("tr[changed]:not([deleted]):not(.header)", "rec_id", new string[] { "spec_id", "num", "aux_num", "base_unit_id", "unit_id", "unit_ratio", "batch_id", "expire_date", "remark" });

            if (specList.Count == 0)
            {
                Alert("请添加预约入库明细");
                return false;
            }

            var specDeleteList = new List<int>(); //待删除明细id列表
            ForEach(element =>
            {
                var rec_id = element.RecId();
                // Deleted rows without a rec id were never stored, so they have nothing to remove
                // on the server.
                if (rec_id == 0) return;
                specDeleteList.Add(rec_id);
            }
          , "#spec_list >tr[deleted]");

            // A new order goes to create. An existing order is updated and sent the ids of deleted
            // rows as well.
            if (preOrderId == 0) //新建操作
            {
                DB.Call("purchase.StockInPreOrder.create", data, specList);
            }
            else //修改操作
            {
                data["pre_order_id"] = preOrderId;
                DB.Call("purchase.StockInPreOrder.update", data, specList, specDeleteList);
            }

            return true;
        }

        /// <summary>
        /// Nothing is summed if any quantity cell is invalid or no rows remain. For example, rows
        /// with num 5 and 7 give a goods count of 12.
        /// </summary>
        void CalcGoodsTotal()
        {
            if (!OnCheckDecimal())
            {
                return;
            }

            decimal goodsCount = 0;
            decimal goodsCount2 = 0;

            ForEach(delegate (Element element)
            {
                goodsCount += element.Field("num").DecimalValue;
                goodsCount2 += element.Field("aux_num").DecimalValue;

            },
            "#spec_list > tr:not([deleted]):not(.header)");

            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
            Q("#goods_aux_count").SetValue(ModelUtils.ToGoodsNum(goodsCount2));
        }

        //顺便计算货品明细条码数量个门数
        bool OnCheckDecimal()
        {
            var specList = Q("#spec_list");

            var count = 0;
            // The first row with an invalid num or aux_num cell throws AlertException, which ends
            // the calling action. Rows are only counted when they are not deleted.
            specList.ForEach(delegate (Element element)
            {
                if (element.Exists($@"td[field='num'][invalid],td[field='aux_num'][invalid]"))
                {
                    throw new AlertException("入库货品相关数据录入不是有效数字");
                }

                count++;
            },
            "tr:not([deleted]):not(.header)");

            // An empty table shows an alert and returns false, so neither the totals nor the save
            // go ahead.
            if (count == 0)
            {
                Alert("请选择要入库的单品");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the non-empty batch numbers and resets batch_id to 0 on rows with a blank
        /// batch. The database call returns batch_no and batch_id pairs, and each row whose batch
        /// text matches gets that id. Deleted rows are included too.
        /// </summary>
        public void batchCheck()
        {
            var batchNoList = new List<string>();
            Q("#spec_list").ForEach(e =>
            {
                var batchNo = e.Field("batch_no").StringValue;
                if (string.IsNullOrWhiteSpace(batchNo))
                {
                    e.SetData("batch_id", 0);
                    return;
                }
                batchNoList.Add(batchNo);
            }, "tr:not(.header)");
            var batchNoInfo = DB.Call("wms.stockin.Base.batchNoCheckAndCreate", batchNoList) as IList;
            foreach (IDictionary<string, object> item in batchNoInfo)
            {
                var sysBatchNo = item["batch_no"].ToString();
                var sysBatchId = item["batch_id"].ToInteger();

                Q("#spec_list").ForEach(e =>
                {
                    var batchNo = e.Field("batch_no").StringValue;
                    if (batchNo.Equals(sysBatchNo))
                    {
                        e.SetData("batch_id", sysBatchId);
                    }
                }, "tr:not(.header)");
            }
        }
    }
}
