/*
 * Builds a processing order for finished goods from a single ordinary purchase order, or edits an
 * existing one whose id arrives in args. OnLoad chooses create or edit mode, binds the header and
 * rows, and locks everything unless the stored status is 10. Referencing a purchase order goes
 * through a modal selector and two queries, then AddProcessExt clones template rows and prices
 * them through CalcRowTotal. Cell edits route to CalcRowTotal with a mode number, and
 * CalcGoodsTotal keeps #goods_count equal to the sum of row quantities. lastChangeUid, shared by
 * the edit and focus handlers, tells OnApply which cell to copy across rows. Save, submit and
 * check each run OnCheckInputs, then ProcessExtSave with 0, 1 or 2, then close or reset.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Htmlayout;
using LorreZo.Model;
using System.Numerics;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购生产开单添加
    /// </summary>
    [Window(View = "goods/bom_process/process_ext_new.html", Title = "采购生产开单", Width = 1224, Height = 768, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP)]
    internal class ProcessExtNewWindow : BaseWindow<int>
    {
        #region 常量与成员
        /// <summary>
        /// 采购加工类型 1采购加工 2：补货加工
        /// </summary>
        private int type = LDB.Cfg.Get("product_process_type", 1);
        /// <summary>
        /// UID of the most recently edited or blurred list cell, set by OnValueChanged,
        /// onLostDiscountFocus, OnLostFocus and OnClickProductSelect; OnApply turns it back into an
        /// element and does nothing if no element has that UID any more.
        /// </summary>
        private uint lastChangeUid;

        /// <summary>
        /// 使用的采购单id集合
        /// </summary>
        List<int> usePurchaseIds;
        /// <summary>
        /// Id of the purchase order most recently referenced; it is set only after AddProcessExt
        /// has added its rows, and the same id is appended to usePurchaseIds.
        /// </summary>
        private int lastLoadPurchaseId = 0;


        /// <summary>
        /// Copied from args in OnLoad; 0 makes ProcessExtSave call create and any other value makes
        /// it call update. OnClickReset sets it back to 0.
        /// </summary>
        private int processExtId = 0;
        /// <summary>
        /// Status of the loaded order; 10 is the only value that leaves rows editable in OnLoad and
        /// lets OnDeleteProduct act on an existing order.
        /// </summary>
        private int status = 0;

        //提交或审核：0(保存已入库),1(通知生产员),2(开单并审核)
        private int subOrCheck = 0;
        #endregion

        #region 页面初始化
        public ProcessExtNewWindow()
        {
        }

        protected override void OnLoad()
        {
            #region 页面初始化
            // Created here rather than at the declaration, so OnClickBtnAddProcessExt depends on
            // OnLoad having run first.
            usePurchaseIds = new List<int>();

            // Purchase number, producer and remark are read-only because they are filled only by
            // binding a referenced or loaded order. The goods count is disabled because
            // CalcGoodsTotal computes it.
            Q("#purchase_no").SetState(ElementState.STATE_READONLY, 0, true);
            Q("[field=producer_id]").SetState(ElementState.STATE_READONLY, 0, true);
            Q("#remark").SetState(ElementState.STATE_READONLY, 0, true);
            Q("#goods_count").SetState(ElementState.STATE_DISABLED, 0, true);

            // args is 0 for a new order and otherwise the id of the stored order to edit.
            processExtId = this.args;

            if (this.args == 0)
            {
                Q("#product_list").Xcall("attach", "process.ext.ProcessExt.getProcessInfo");
            }
            else
            {
                // In edit mode, deleting, resetting and referencing another purchase order are
                // hidden, so the row set comes only from the stored order.
                Q("#product_delete").SetStyleAttr("display", "none");
                Q("#product_list").DbBind("process.ext.ProcessExt.getProcessInfo", args);
                Q("#btn_reset").SetStyleAttr("display", "none");
                Q("#btn_add_purchase_ext").SetStyleAttr("display", "none");

                // Header fields for the stored order; its status field decides below whether the
                // window stays editable.
                var process = DB.Row("process.ext.ProcessExt.queryPurchaseSome", args);
                Q("#process_info").Bind(process);

                // 设置采购单备注
                string remark = Q("#remark").StringValue;
                // The remark is read back after Bind so the title attribute, shown as a tooltip,
                // matches the bound text.
                Q("#remark").SetAttr("title", remark);
                status = process["status"].ToInteger();
                // Any status other than 10 freezes the order: row widgets, producer selector,
                // command bar and data rows are all affected.
                if (status != 10)
                {
                    // 已提交
                    Q("#product_list").ForEach(e =>
                    {
                        e.SetState(0, ElementState.STATE_DISABLED);
                    }, ":root > tr > td > widget");

                    Q("[field=producer_id]").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q(".cmdbar").SetStyleAttr("display", "none");

                    // 禁用采购编辑及删除权限
                    ForEach((element) => element.SetState(ElementState.STATE_DISABLED, 0, true), "#product_list > tr:not(.header)");
                }
            }
            #endregion
        }
        #endregion

        #region 同款引用
        /// <summary>
        /// 生产从成品采购单中引用
        /// </summary>
        [Click("#btn_add_purchase_ext")]
        void OnClickBtnAddProcessExt()
        {
            // 检查已有成品行
            int index = Q("#product_list").ChildrenCount - 1;
            // ChildrenCount includes the header row, so index counts data rows. For example,
            // header plus 2 rows gives 3 - 1 = 2, which is rejected. Only one purchase order can
            // be referenced per processing order.
            if (index > 0)
            {
                Alert("已引用采购单，请勿重复引用采购单");
                return;
            }

            // 是否允许引用不可以预订的采购单
            bool quotePurchaseType = DB.Cfg.Get("process_ext_quote_purchase").ToBool();
            // With the config flag on, purchase statuses 30, 35 and 40 are offered; with it off,
            // only 40. Only stock-in status 0 is offered in both cases. Single selection is why
            // SinglePurchaseOrder is read afterwards.
            var purchaseOrderSelectParams = new PurchaseOrderSelectParams
            {
                Multiple = false, //是否允许多选
                //quote_purchase=0 加工开单是否允许引用可以预订之前的的采购单，0：不允许，1：允许
                Status = quotePurchaseType ? new[] { 30, 35, 40 } : new[] { 40 },
                StockinStatus = new[] { 0 }
            };

            // Cancelling the selector leaves the window untouched.
            if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, purchaseOrderSelectParams) != IDOK)
                return;

            // 非预留情况检查当前采购单已存在
            var order = DB.Row("process.ext.ProcessExt.queryOneOrderInfo", purchaseOrderSelectParams.SinglePurchaseOrder.PurchaseId);
            // Only order_type 0 is accepted, and the check runs before anything is bound to the
            // header.
            if (order["order_type"].ToInteger() != 0)
            {
                Alert("请引用普通采购单");
                return;
            }

            // Binds the header only when the list holds just its header row. If the list had no
            // children at all, index is -1 and the header is not bound.
            if (index == 0)
            {
                Q("#process_info").Bind(order);
            }
            Q("#remark").SetAttr("title", order.GetValue("remark", string.Empty));

            // Each detail row is copied into a plain dictionary with converted numeric types,
            // which is the shape AddProcessExt reads.
            var detailList = DB.Rows("purchase.PurchaseOrder.queryOrderDetail", purchaseOrderSelectParams.SinglePurchaseOrder.PurchaseId);
            var goodList = new List<Dictionary<string, object>>();
            foreach (var row in detailList)
            {
                goodList.Add(new Dictionary<string, object>
                {
                    { "spec_id", row["spec_id"].ToInteger() },
                    { "num", row["num"].ToDecimal() },
                    { "price", row["price"].ToDecimal() },
                    { "discount", row["discount"].ToDecimal() },
                    { "amount", row["amount"].ToDecimal() },
                    { "dis_price", row["dis_price"].ToDecimal() },
                    { "tax_rate", row["tax_rate"].ToDecimal() },
                    { "tax_price", row["tax_price"].ToDecimal() },
                    { "tax_amount", row["tax_amount"].ToDecimal() },
                });
            }

            // 无权限单品不能引用
            if (goodList.Count == 1 && goodList[0]["spec_id"].ToInteger() == 0 && goodList[0]["num"].ToDecimal() == 0)
            {
                // This runs before AddProcessExt, so a rejected order adds no rows and is not
                // recorded in usePurchaseIds.
                Alert("该采购单包含无采购权限的单品，不可引用");
                return;
            }

            int oldProducerId = Q("[field=producer_id]").IntegerValue;

            AddProcessExt(goodList, purchaseOrderSelectParams.SinglePurchaseOrder.PurchaseId);

            lastLoadPurchaseId = purchaseOrderSelectParams.SinglePurchaseOrder.PurchaseId;
            usePurchaseIds.Add(lastLoadPurchaseId);
        }
        #endregion

        #region 填充成品列表
        /// <summary>
        /// 填充成品信息
        /// key string类型，与td[field]对应
        /// -------- 特殊处理 ---------
        /// spec_id 商品规格ID
        /// num  下单数量
        /// price 单价
        /// discount 折扣
        /// amount 实际金额
        /// tax_rate 税率
        /// tax_price 含税单价
        /// tax_amount 含税金额
        /// 此处单独处理
        /// </summary>
        /// <param name="arg"></param>
        void AddProcessExt(List<Dictionary<string, object>> arg, int purchaseId)
        {
            // Each item either creates a new row or adds its quantity to an existing non-deleted
            // row with the same data-spec_id. Only the first matching row is used.
            foreach (var item in arg)
            {
                int specId = item["spec_id"].ToInteger();
                var trs = A($"#product_list > tr:not([deleted])[data-spec_id={specId}]");
                Element tr = null;
                foreach (var t in trs)
                {
                    tr = t;
                    break;
                }
                if (tr == null)
                {
                    // A fresh row is cloned from the hidden template; it is only appended further
                    // down, so a skipped item leaves the list unchanged.
                    tr = Q("#product_template > tr").Clone();

                    // 函数返回及类型转化
                    var adapterRow = DB.Row("process.ext.ProcessExt.queryPurchaseOrderAdapter", purchaseId, specId);
                    // Quantity from the adapter query for this purchase order and spec. With
                    // over-application disallowed, items whose quantity is 0 or less are skipped.
                    int num = adapterRow["num"].ToInteger();
                    bool isOver = DB.Cfg.Get("process_ext_allow_over_apply", true).ToBool();
                    if (!isOver)
                    {
                        if (num <= 0)
                        {
                            continue;
                        }
                    }

                    // Default processing plan for the spec. When it returns a dictionary, its
                    // rec_id and name are put on the row.
                    var productProcess = (DB.Call("process.ext.ProcessExt.getProductProcess", specId) as IDictionary<string, object>);

                    if (!isOver)
                    {
                        // The two branches differ only in the quantity. When over-application is
                        // disallowed, the adapter row's num stays. Otherwise the purchase detail
                        // num replaces it. rec_id 0 marks the row as new for the save.
                        tr.AppendTo(Q("#product_list"), true).Bind(adapterRow, string.Empty, "process.ext.ProcessExt.queryPurchaseOrderAdapter", attrs: null)
                           .SetData("spec_id", specId, true).SetAttr("rec_id", 0);
                    }
                    else
                    {
                        tr.AppendTo(Q("#product_list"), true).Bind(adapterRow, string.Empty, "process.ext.ProcessExt.queryPurchaseOrderAdapter", attrs: null)
                          .SetData("spec_id", specId, true).SetAttr("rec_id", 0)
                          .Field("num").SetValue(item["num"].ToDecimal(), true);
                    }

                    if (productProcess != null)
                    {
                        tr.SetData("product_id", productProcess["rec_id"].ToInteger(), true)
                            .Field("product_name").SetValue(productProcess["product_name"], true);
                    }

                    // 设置商品图片
                    ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", ""), false);

                    // Each price key is optional and is formatted through ToAmount before display.
                    if (item.ContainsKey("price"))
                    {
                        tr.Field("price").SetValue(ModelUtils.ToAmount(item["price"].ToDecimal()), true);
                    }
                    if (item.ContainsKey("discount"))
                    {
                        // A discount of 0 or less is replaced by 1 in the caller's dictionary
                        // itself, so dis_price then equals price.
                        if (item["discount"].ToDecimal() <= 0)
                        {
                            item["discount"] = 1;
                        }
                        tr.Field("discount").SetValue(ModelUtils.ToAmount(item["discount"].ToDecimal()), true);
                    }
                    if (item.ContainsKey("amount"))
                    {
                        tr.Field("amount").SetValue(ModelUtils.ToAmount(item["amount"].ToDecimal()), true);
                    }
                    if (item.ContainsKey("dis_price"))
                    {
                        tr.Field("dis_price").SetValue(ModelUtils.ToAmount(item["dis_price"].ToDecimal()), true);
                    }
                    if (item.ContainsKey("tax_rate"))
                    {
                        tr.Field("tax_rate").SetValue(ModelUtils.ToAmount(item["tax_rate"].ToDecimal()), true);
                    }
                    if (item.ContainsKey("tax_price"))
                    {
                        tr.Field("tax_price").SetValue(ModelUtils.ToAmount(item["tax_price"].ToDecimal()), true);
                    }
                    if (item.ContainsKey("tax_amount"))
                    {
                        tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(item["tax_amount"].ToDecimal()), true);
                    }

                    // Mode 1 recomputes dis_price, tax_price, amount and tax_amount, overwriting
                    // the copied values. For example, price 10, discount 0.9, num 5 and tax 0.13
                    // give 9, 10.17, 45 and 50.85.
                    CalcRowTotal(tr, 1);
                    //选中当前行
                    this.listViewItemSetChecked(tr);
                }
                else
                {
                    tr.SelectParent("tr").SetAttr("changed", string.Empty);
                    var num = tr.Field("num");
                    // Quantities are added: 3 already in the row plus 2 from the order gives 5.
                    // Mode 4 then rescales the amount and the processing total.
                    num.SetValue(ModelUtils.ToGoodsNum(num.Value.ToDecimal() + item["num"].ToDecimal()), true);
                    CalcRowTotal(tr, 4);
                    //选中当前行
                    this.listViewItemSetChecked(tr);
                }
            }
            // Mode -1 only sums quantities, because every touched row was already recalculated
            // above.
            CalcGoodsTotal(-1);
        }

        #endregion

        #region 选择加工方案
        /// <summary>
        /// 选择成品加工方案
        /// </summary>
        /// <param name="e"></param>
        [Click(".btn_sel_product")]
        protected void OnClickProductSelect(Element e)
        {
            // The button sits in a td inside a tr; if either parent is missing, nothing happens.
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element tr = td.Parent;
            if (tr == null)
            {
                return;
            }
            // The order id and the row's status are passed to the plan selector.
            var productSelectParams = new ProductProcessSelectParams
            {
                processExtId = args,
                status = tr.GetData("status", 0)
            };
            if (DoModal<ProductProcessQueryWindow, ProductProcessSelectParams>(null, productSelectParams) == IDOK)
            {
                // On OK, the row gets the plan name, product_id and estimate_list as JSON, and is
                // flagged changed. ProcessExtSave later sends estimate_list as tmp_field.
                td.Q("[field='product_name']").SetValue(productSelectParams.ProductName, true);
                tr.SetData("product_id", productSelectParams.ProductId, true).SetAttr("changed", "1");
                tr.SetAttr("estimate_list", JSON.Stringify(productSelectParams.estimateList)).SetAttr("changed", "1");
                // Pointing lastChangeUid at the product_name cell lets apply-all copy this plan,
                // including product_id, to other rows.
                lastChangeUid = tr.Field("product_name").UID;
            }
        }
        #endregion

        #region 加工数量及价格分摊处理
        /// <summary>
        /// 选中tr
        /// </summary>
        /// <param name="tr"></param>
        void listViewItemSetChecked(Element tr)
        {
            // A null row is ignored. All rows are unchecked first, so exactly one row is checked
            // for apply-selected and delete.
            if (tr != null)
            {
                var table = tr.SelectParent("table");
                if (table != null)
                {
                    // 先清除全部选中
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED, 0, true);
                }
            }
        }
        /// <summary>
        /// 计算商品总数及金额总计
        /// </summary>
        private void CalcGoodsTotal(int type = 1)
        {
            // Any type other than -1 is passed to CalcRowTotal for every non-deleted data row
            // before summing. For example, rows with num 2 and 3.5 give 5.5, formatted by
            // ToGoodsNum.
            decimal goodsCount = 0;
            ForEach((element) =>
            {
                if (type != -1)
                {
                    CalcRowTotal(element, type);
                }
                goodsCount += element.Field("num").Value.ToDecimal();
            }, "#product_list > tr:not([deleted]):not(.header)");

            //设置生产数量、总成本
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount), true);
        }

        /// <summary>
        /// 获取指定成品的数量
        /// </summary>
        /// <returns></returns>
        private decimal getSumNum(int specId)
        {
            // Sums num over non-deleted rows tagged with this spec id; returns 0 when no row
            // matches.
            decimal num = 0;
            ForEach((element) =>
            {
                num += element.Field("num").DecimalValue;
            }, "#product_list > tr:not([deleted])[data-spec_id=" + specId + "]");

            return num;
        }
        /// <summary>
        /// 值改变 - 查询行数据
        /// </summary>
        [EditValueChanged("#product_list > tr[edit] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            lastChangeUid = e.UID;
            Element tr = e.SelectParent("tr");
            string field = e.Attr("field");
            // If the edited cell is marked invalid, focus goes back to it and no totals change.
            if (tr.Exists(string.Format("td[field={0}][invalid]", field)))
            {
                e.SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // num recalculates every row because the goods count changes too; the other fields
            // recalculate only this row. Discount is handled on lost focus instead.
            switch (field)
            {
                case "num":
                    CalcGoodsTotal(4);
                    break;
                case "price":
                    CalcRowTotal(tr, 1);
                    break;
                case "dis_price":
                    CalcRowTotal(tr, 2);
                    break;
                case "tax_rate":
                    CalcRowTotal(tr, 3);
                    break;
                case "single_process_price":
                    CalcRowTotal(tr, 5);
                    break;
                case "all_process_price":
                    CalcRowTotal(tr, 6);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 计算行金额
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="type"></param>
        private void CalcRowTotal(Element tr, int type)
        {
            // All inputs are read before the switch. Each mode treats one field as the input,
            // derives the rest, and rounds each result through ToAmount before it is reused.
            decimal num = tr.Field("num").Value.ToDecimal();
            decimal price = tr.Field("price").Value.ToDecimal();
            decimal discount = tr.Field("discount").Value.ToDecimal();
            decimal disPrice = tr.Field("dis_price").DecimalValue;
            decimal amount = tr.Field("amount").DecimalValue;
            decimal taxRate = tr.Field("tax_rate").Value.ToDecimal();
            decimal taxPrice = tr.Field("tax_price").Value.ToDecimal();
            decimal taxAmount = tr.Field("tax_amount").Value.ToDecimal();

            decimal singleProcessPrice = tr.Field("single_process_price").Value.ToDecimal();
            decimal allProcessPrice = tr.Field("all_process_price").Value.ToDecimal();

            // Modes: 1 price, 2 discounted price, 3 tax rate, 4 quantity, 5 unit processing fee, 6
            // total processing fee. Any other value changes nothing.
            switch (type)
            {
                case 1:
                    //优惠价 = 单价*折扣
                    disPrice = (price * discount).ToAmount().ToDecimal();
                    tr.Field("dis_price").SetValue(disPrice, true);
                    //价税合计 = 优惠价*(1+税率)
                    taxPrice = (disPrice * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_price").SetValue(taxPrice, true);
                    //应付金额 = 优惠价*采购量
                    amount = (disPrice * num).ToAmount().ToDecimal();
                    tr.Field("amount").SetValue(amount, true);
                    //含税金额 = 应付金额*(1+税率)
                    taxAmount = (amount * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_amount").SetValue(taxAmount, true);
                    break;
                case 2:
                    //单价 = 优惠价/折扣
                    if (discount <= 0)
                    {
                        Alert("折扣必须大于0");
                        return;
                    }
                    price = (disPrice / discount).ToAmount().ToDecimal();
                    tr.Field("price").SetValue(price, true);
                    //应付金额 = 优惠价*数量
                    amount = (disPrice * num).ToAmount().ToDecimal();
                    tr.Field("amount").SetValue(amount, true);
                    //价税合计 = 优惠价*(1+税率)
                    taxPrice = (disPrice * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_price").SetValue(taxPrice, true);
                    //含税金额 = 应付金额*(1+税率)
                    taxAmount = (amount * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_amount").SetValue(taxAmount, true);
                    break;
                case 3:
                    //价税合计 = 优惠价*(1+税率)
                    taxPrice = (disPrice * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_price").SetValue(taxPrice, true);
                    //含税金额 = 应付金额*(1+税率)
                    taxAmount = (amount * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_amount").SetValue(taxAmount, true);
                    break;
                case 4:
                    // A quantity of 0 or less stops before anything is written. For example,
                    // dis_price 9 with num 4 gives amount 36, and a unit fee of 2.5 gives a
                    // processing total of 10.
                    if (num <= 0)
                    {
                        Alert("生产数量必须大于0");
                        return;
                    }
                    //采购金额 = 单价*加工数量
                    amount = (disPrice * num).ToAmount().ToDecimal();
                    tr.Field("amount").SetValue(amount, true);
                    //总加工费=单件加工费*数量
                    allProcessPrice = (singleProcessPrice * num).ToAmount().ToDecimal();
                    tr.Field("all_process_price").SetValue(allProcessPrice, true);

                    //含税金额 = 应付金额*(1+税率)
                    taxAmount = (amount * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_amount").SetValue(taxAmount, true);
                    break;
                case 5:
                    //总加工费=单件加工费*数量
                    allProcessPrice = (singleProcessPrice * num).ToAmount().ToDecimal();
                    tr.Field("all_process_price").SetValue(allProcessPrice, true);
                    //含税金额 = 应付金额*(1+税率)
                    taxAmount = (amount * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_amount").SetValue(taxAmount, true);
                    break;
                case 6:
                    // The guard is needed because the quantity is a divisor here. For example, a
                    // total of 12 with num 4 gives a unit fee of 3.
                    if (num <= 0)
                    {
                        Alert("生产数量必须大于0");
                        return;
                    }
                    //单件加工费=总加工费/数量
                    singleProcessPrice = (allProcessPrice / num).ToAmount().ToDecimal();
                    tr.Field("single_process_price").SetValue(singleProcessPrice, true);
                    //含税金额 = 应付金额*(1+税率)
                    taxAmount = (amount * (1 + taxRate)).ToAmount().ToDecimal();
                    tr.Field("tax_amount").SetValue(taxAmount, true);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 值改变 - 折扣
        /// </summary>
        [LostFocus("#product_list > tr[edit] > td[field='discount']")]
        private void onLostDiscountFocus(Element e)
        {
            // The discount is recalculated on blur rather than on each edit, so typing partial
            // values does not trigger the zero check.
            lastChangeUid = e.UID;
            Element tr = e.SelectParent("tr");
            string field = "discount";
            if (tr.Exists(string.Format("td[field={0}][invalid]", field)))
            {
                e.SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            decimal discount = e.DecimalValue;
            // Only exactly 0 is replaced by 1; any other value feeds mode 1 as entered.
            if (discount == 0)
            {
                Alert("折扣列需要>0");
                e.Value = 1.ToAmount();
            }
            CalcRowTotal(tr, 1);
        }
        #endregion

        #region 按钮事件 
        /// <summary>
        /// 失去焦点赋值lastChangeUid
        /// </summary>
        [LostFocus("#product_list > tr [field]")]
        protected void OnLostFocus(Element el)
        {
            // Any field cell that loses focus becomes the apply source, even if its value was not
            // changed.
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// 应用到全部
        /// </summary>
        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // Targets every non-deleted data row.
            string selector = "#product_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }
        /// <summary>
        /// 应用到选中行
        /// </summary>
        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = "#product_list>tr:checked:not(.header)";
            // Q returns null when no data row is checked, so the user is asked to check one first.
            if (this.Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }
        /// <summary>
        /// 获取当前时间戳
        /// </summary>
        /// <returns></returns>
        private long getCurTime()
        {
            // Milliseconds from 1970-01-01, converted with the current time zone's ToLocalTime, up
            // to the current local time.
            DateTime startTime = DateTime.Now;
            DateTime startTimeStmp = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return Convert.ToInt64((startTime - startTimeStmp).TotalMilliseconds);
        }
        /// <summary>
        /// 快捷添加应用 - 应用快捷添加
        /// </summary>
        /// <param name="selector"></param>
        void OnApply(string selector)
        {
            // Resolves the last touched cell; if it no longer exists, nothing is applied.
            var lastChangeEle = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (lastChangeEle == null)
                return;
            string field = lastChangeEle.Attr("field");
            var table = Q("#product_list");
            // Copying only the displayed name would not change the plan, so product_id data is
            // copied to every target row as well.
            if (field == "product_name")
            {
                int product_id = lastChangeEle.SelectParent("tr").GetData("product_id", 0);
                ForEach((e) =>
                {
                    e.SetData("product_id", product_id, true);
                }, selector);
            }
            // The source cell's value is written into the same field of every target row.
            var value = lastChangeEle.Value;
            table.ForEach((e) =>
            {
                e.SetValue(value, true);
            }, string.Format("{0} [field={1}]", selector, field));

            // Clears the changed flag and recalculates with the same field-to-mode mapping as
            // OnValueChanged. For num, every row is recalculated once per target row.
            table.ForEach((e) =>
            {
                //去掉修改标记
                e.SetAttr("changed", string.Empty);
                switch (field)
                {
                    case "num":
                        CalcGoodsTotal(4);
                        break;
                    case "price":
                        CalcRowTotal(e, 1);
                        break;
                    case "dis_price":
                        CalcRowTotal(e, 2);
                        break;
                    case "tax_rate":
                        CalcRowTotal(e, 3);
                        break;
                    case "single_process_price":
                        CalcRowTotal(e, 5);
                        break;
                    case "all_process_price":
                        CalcRowTotal(e, 6);
                        break;
                    default:
                        break;
                }
            }, selector);
        }

        /// <summary>
        /// 加工员选择，设置缓存
        /// </summary>
        [SelectChanged("[field=producer_id]")]
        void OnClickProducer()
        {
            // Stores the chosen producer in local config under process_producer_id each time the
            // selection changes.
            object producerValue = Q("[field=producer_id]").GetValue();
            LDB.Cfg.Set("process_producer_id", producerValue);
        }

        [Click("#product_delete")]
        [Command("#product_delete")]
        private void OnDeleteProduct(Element e)
        {
            // When editing an order whose status is not 10, delete does nothing; new orders can
            // always delete.
            if (args != 0 && status.ToInteger() != 10)
            {
                return;
            }

            var elements = new List<Element>();
            // Only checked rows are deleted; with none checked, nothing happens.
            elements = A("#product_list > tr:checked");

            if (elements.Count == 0)
            {
                return;
            }

            elements.ForEach((el) =>
            {
                // Rows are destroyed outright, then the list is updated and its fix_seq script is
                // called.
                el.Destroy(false, true);
            });
            Q("#product_list").Update(true).Xcall("fix_seq");
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            // OnCheckInputs returns true when a check fails, which stops the save.
            if (OnCheckInputs())
            {
                return;
            }
            subOrCheck = 0;
            if (ProcessExtSave(subOrCheck))
            {
                Alert("保存成功！");
            }
            else
            {
                return;
            }

            // When editing, the dialog closes with 1; when creating, the form is reset for the
            // next order.
            if (args != 0)
            {
                EndDialog(1);
            }
            else
            {
                OnClickReset();
            }
        }
        /// <summary>
        /// 通知（递交）
        /// </summary>
        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // Same flow as save, but passes 1 to ProcessExtSave.
            if (OnCheckInputs())
            {
                return;
            }
            subOrCheck = 1;
            if (ProcessExtSave(subOrCheck))
            {
                Alert("递交成功！");
            }
            else
            {
                return;
            }

            if (args != 0)
            {
                EndDialog(1);
            }
            else
            {
                OnClickReset();
            }
        }

        /// <summary>
        /// 保存审核
        /// </summary>
        [Click("#btn_check")]
        void OnClickCheck()
        {
            // Same flow as save, but passes 2 to ProcessExtSave.
            if (OnCheckInputs())
            {
                return;
            }
            subOrCheck = 2;
            if (ProcessExtSave(subOrCheck))
            {
                Alert("递交并审核成功！");
            }
            else
            {
                return;
            }

            if (this.args != 0)
            {
                this.EndDialog(1);
            }
            else
            {
                OnClickReset();
            }
        }
        /// <summary>
        /// 数据保存
        /// </summary>
        private bool ProcessExtSave(int subOrCheck)
        {
            // 生产加工单主表及子表数据
            var table = Q("#product_list");
            // One dictionary per non-deleted data row goes to the server. The producer and
            // purchase number from the header are stamped onto every row before its fields are
            // read.
            var changeList = new List<Dictionary<string, object>>();
            var deleteList = new List<int>();
            table.ForEach((element) =>
            {
                if (processExtId == 0)
                {
                    element.SetData("rec_id", processExtId);
                }
                element.SetData("producer_id", Q("[field=producer_id]").IntegerValue, true);
                element.SetData("purchase_no", Q("[field=purchase_no]").StringValue, true);
                // Collects the listed row fields into the dictionary sent to the server.
                var fields = element.Fields(true,
                    "spec_id", "spec_no", "num", "estimate_arrive_date", "product_id",
                    "price", "discount", "dis_price", "amount", "tax_rate", "tax_price",
                    "tax_amount", "single_process_price", "all_process_price",
                    "dis_price", "amount", "tax_rate", "tax_price", "tax_amount",
                    "single_process_price", "all_process_price",
                    "priority", "tracker_id", "purchaser_id", "editor_id", "designer_id",
                    "remark", "purchase_no", "producer_id", "unit_id");

                // priority is read again with the other Fields flag, and that value replaces the
                // one collected above.
                var ext = element.Fields(false, "priority");
                // rec_id comes from the row's RecId, which is 0 for rows added by AddProcessExt.
                fields["rec_id"] = element.RecId();
                fields["priority"] = ext["priority"];
                string estimate_list = element.Attr("estimate_list");
                // An empty JSON array is sent as null tmp_field, the same as a row with no
                // estimate list.
                if ("[]" == estimate_list)
                {
                    estimate_list = null;
                }
                fields["tmp_field"] = estimate_list;
                changeList.Add(fields);
            }, @"tr:not([deleted]):not(.header)");
            // Collects the RecId of each row carrying the deleted attribute.
            table.ForEach((element) =>
            {
                deleteList.Add(element.RecId());
            }, @"tr[deleted]");

            try
            {
                // Chooses create or update by processExtId, passing the save mode and the
                // processing type from config.
                if (processExtId == 0)
                {
                    DB.Call("process.ext.ProcessExt.create", changeList, subOrCheck, type);
                }
                else
                {
                    DB.Call("process.ext.ProcessExt.update", changeList, subOrCheck, type);
                }
                return true;
            }
            catch (DbException ex)
            {
                // Only DbException is shown here and turns into false; other exceptions propagate
                // to the caller.
                ShowException(ex);
            }
            return false;
        }

        /// <summary>
        /// 检查输入
        /// </summary>
        /// <returns></returns>
        bool OnCheckInputs()
        {
            //基本信息部分
            if (Q("[field=producer_id]").IntegerValue <= 0)
            {
                Alert("请选择生产员！");
                return true;
            }

            if (!Validate())
            {
                return true;
            }

            if (null == Q("#product_list> tr:not(.header):not([deleted])"))
            {
                Alert("请添加成品");
                return true;
            }

            //采购列表部分
            decimal countNum = Q("#goods_count").DecimalValue;
            if (countNum <= 0)
            {
                Alert("成品数量不能为0");
                return true;
            }
            Element form = Q("#product_list");
            
            var errorList = new List<Row>();           
            form.ForEach((element) =>
            {                                                                        
                // A row whose processing total is below its unit fee is listed as an error. For
                // example, unit fee 5 with total 3 adds its spec_no.
                decimal allProcessPrice = element.Q("td[field='all_process_price']").DecimalValue;
                decimal singleProcessPrice = element.Q("td[field='single_process_price']").DecimalValue;               
                if (allProcessPrice < singleProcessPrice)
                {
                    string[] keysArr = new[] {
                        "spec_no",
                        "error"
                    };
                    object[] valuesArr = new object[] {
                        element.Q("td[field='spec_no']").StringValue,
                        "单件加工费大于总加工费"
                    };
                    Row item;
                    item = new Row(keysArr, valuesArr);
                    errorList.Add(item);
                }
            }, "tr:not([deleted]):not(.header)");
                        
            // The error list lets the user go back or continue. Only the continue button yields
            // IDOK, which lets the save proceed despite the errors.
            if (errorList.Count > 0)
            {
                var errorListParam = new ErrorListParams
                {
                    Title = "列表",
                    Buttons = new TupleList() {
                                    { "btn_break", "返回" },
                                    { "process_new_btn_continue", "继续" },
                    },
                    Click = new Action<Window, string>((self, btn) => unblockErrorHandle(self, btn)),
                    Head = new TupleList() {
                                    { "spec_no", "商家编码" },
                                    { "error", "错误原因" }
                    },
                    Rows = errorList
                };
                if (DoModal<ErrorListWindow, ErrorListParams>(null, errorListParam) != IDOK)
                {
                    return true;
                }                            
            }
                       
            return false;
        }
        /// <summary>
        /// 禁用警告处理
        /// </summary>
        /// <param name="self"></param>
        /// <param name="btnId"></param>
        void unblockErrorHandle(Window self, string btnId)
        {
            // Continue ends with 1, the Win32 IDOK value; any other button ends with 7, which
            // OnCheckInputs treats as stop.
            if (btnId.Equals("process_new_btn_continue"))
            {
                self.EndDialog(1);
            }
            else
            {
                self.EndDialog(7);
            }
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // In edit mode only the rows are cleared. For a new order, the header fields, goods
            // count and processExtId are cleared too, and referencing is enabled again.
            if (this.args != 0)
            {
                Q("#product_list").ListViewClear();
            }
            else
            {
                Q("[field=purchase_no]").SetValue(string.Empty, true);
                Q("[field=producer_id]").SetValue("0", true);
                Q("[field=remark]").SetValue(string.Empty, true);
                Q("[field=goods_count]").SetValue("0", true);
                Q("#product_list").ListViewClear();
                processExtId = 0;
                Q("#btn_add_purchase_ext").RemoveAttr("disabled", true);

            }
        }
        #endregion
    }
}
