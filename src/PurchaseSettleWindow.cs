/*
 * Drives the purchase settlement dialog. It loads a stored settlement or builds a new one from
 * chosen purchase orders. It keeps each goods row's price, discount, tax and total fields
 * consistent as any one of them is edited, spreads postage and other fees across rows, and saves
 * everything in one DB.Call. Most edit handlers recompute their row and then call TryRefresh,
 * which rebuilds the header totals and the last list row's sums either at once or, for large
 * lists, later through a changed marker. Settings read in OnLoad (calculatePrice, lockType,
 * diffCheck, diffRate, isMulWarehouseCost) steer which fields are derived from which.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Dialog whose int argument is the settlement id to edit; when it is not positive, an empty
    /// settlement opens and is filled by choosing purchase orders.
    /// </summary>
    [Htmlayout.Window(View = "finance/settle/purchase.html", Title = "采购结算", Width = 1000, Height = 618, Style = Htmlayout.Style.WS_DLGFRAME)]
    class PurchaseSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// POST_FEE and DISCOUNT are passed as the type argument of the share methods: POST_FEE
        /// selects the post_fee header field and the share_post_fee row field, and any other value
        /// selects other_total and share_other.
        /// </summary>
        private int POST_FEE = 1;
        private int DISCOUNT = 2;
        /// <summary>
        /// Set from purchase_order_price_lock_type in OnLoad; disPriceChange uses it to decide
        /// whether a new discounted price rewrites the discount (1) or the unit price (any other
        /// value).
        /// </summary>
        private int lockType = 1; //1折扣锁定、2单价锁定

        /// <summary>
        /// Provider of the selected purchase orders. It is set when orders are chosen or a stored
        /// settlement is loaded, reset to 0 by the reset button, and must be non-zero for
        /// OnAddGoods and for saving a new settlement.
        /// </summary>
        private int providerId = 0;
        /// <summary>
        /// When true, the warehouse list is shown and OnClickSelect asks for, or picks, a
        /// settlement warehouse; otherwise warehouse_id stays 0.
        /// </summary>
        private bool isMulWarehouseCost = false;
        /// <summary>
        /// Error window opened by the price import; kept so OnUnload can close it together with
        /// this dialog.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Header form holding the settlement-wide fields: provider, fees, invoice, payment and the
        /// computed totals.
        /// </summary>
        [Htmlayout.Bind("#purchase_order_info")]
        private Htmlayout.Element purchaseSettleInfo;

        /// <summary>
        /// Goods table. Data rows carry spec_id and purchase_id as element data, and
        /// RefreshSettleOrder writes the column sums into the last row.
        /// </summary>
        [Htmlayout.Bind("#goods_list")]
        private Htmlayout.Element goodsList;

        /// <summary>
        /// UID of the last .appl cell that lost focus; the apply-to-all and apply-to-selected
        /// buttons look it up to replay its field and value on other rows.
        /// </summary>
        private UInt32 lastChangeUid = 0;

        /// <summary>
        /// Price calculation mode from purchase_order_price_calculate_type. 1 disables tax_price
        /// and derives after-tax values from the pre-tax discounted price. Other values make the
        /// tax rate and total tax handlers keep tax_price and recompute the pre-tax side. 2
        /// disables dis_price.
        /// </summary>
        private int calculatePrice;
        /// <summary>
        /// diffCheck turns on the comparison of each row's tax_price with the org_tax_price saved
        /// when the row was loaded; diffRate is the allowed difference in percent.
        /// </summary>
        private bool diffCheck = false;
        private int diffRate = 0;
        protected override void OnLoad()
        {
            Q("#goods_list").Xcall("attach", "finance.settle.Purchase.getDetailByPurchaseAdapter");

            // 邮费类型
            int postType = LDB.Cfg.Get("account_settle_purchase_share_type", 0);
            // The stored share type chooses which option's text labels the share button and
            // becomes its select_type. That option is hidden so the dropdown only lists the other
            // types; OnClickShareBy keeps this in step later.
            Q("#btn_share").SetText(Q($"option[btn_share_type={postType}]").GetText(), true).SetAttr("select_type", postType, true);
            Q($"option[btn_share_type={postType}]").SetStyleAttr("display", "none", true);

            // 其他费用类型
            int otherType = LDB.Cfg.Get("account_settle_purchase_share_discount_type", 0);
            // Same setup for the other-fee share button, driven by its own saved type.
            Q("#btn_share_discount").SetText(Q($"option[btn_share_discount_type={otherType}]").GetText(), true).SetAttr("select_type", otherType, true);
            Q($"option[btn_share_discount_type={otherType}]").SetStyleAttr("display", "none", true);

            // All settlement price settings are fetched in one batch; each GetValue supplies the
            // default used when a setting is absent.
            var cfgDict = DB.Cfg.GetBatch("fa_settle_price_check", "fa_settle_price_check_diff", "fa_settle_price_check_window", "purchase_order_price_calculate_type", "purchase_order_price_lock_type", "fa_calculate_cost_by_multiple_warehouse");
            calculatePrice = cfgDict.GetValue("purchase_order_price_calculate_type", 1).ToInteger();
            this.lockType = cfgDict.GetValue("purchase_order_price_lock_type", 1).ToInteger();
            isMulWarehouseCost = cfgDict.GetValue("fa_calculate_cost_by_multiple_warehouse", false).ToBool();
            diffCheck = cfgDict.GetValue("fa_settle_price_check", false).ToBool();
            diffRate = cfgDict.GetValue("fa_settle_price_check_diff", 0).ToInteger();
            string configStr = cfgDict.GetValue("fa_settle_price_check_window", string.Empty).ToString();
            // The price difference check stays on only when the window setting contains the
            // character 1, even if fa_settle_price_check is enabled.
            if (!configStr.Contains("1"))
            {
                diffCheck = false;
            }

            // 编辑结算单
            if (args > 0)
            {
                // In edit mode the share switches are set from the stored settlement, so the
                // checks further down disable the share type buttons to match.
                var retMap = DB.Call("finance.settle.Purchase.get", args) as IDictionary<string, object>;
                bool isSharePostFee = retMap["is_share_post_fee"].ToBool();
                this.Field("is_share_post_fee").Value = isSharePostFee;
                bool isShareOhter = retMap["is_share_other"].ToBool();
                this.Field("is_share_other").Value = isShareOhter;

                // Header and rows are bound from the stored settlement. Rows go through
                // LoadPriceConfig but not FixUnit, so stored units and prices stay as saved.
                this.purchaseSettleInfo.DbBind("finance.settle.Purchase.get", args);
                this.goodsList.DbBind("finance.settle.Purchase.getDetailAdapter", args);
                // 保存原始的税后价格用于判断差异
                goodsList.ForEach(tr =>
                {
                    // org_tax_price is the baseline that taxDiffCheck compares tax_price against
                    // when saving.
                    tr.SetData("org_tax_price", tr.Field("tax_price").DecimalValue);
                    LoadPriceConfig(tr);
                }, "tr:not(.header)");
                // providerId is read from the bound header data so that OnAddGoods and
                // SaveSettleOrder can use it in edit mode.
                this.providerId = this.purchaseSettleInfo.GetData("provider_id", 0);

                Q("body").SetAttr("selected");
                // 隐藏重置按钮
                Q("#btn_reset").SetStyleAttr("display", "none", true);
            }

            // Each share type button starts disabled when its switch is off; the
            // ButtonStateChanged handlers toggle it afterwards.
            bool isSharedPostFeed = this.Field("is_share_post_fee").BoolValue;
            if (!isSharedPostFeed)
            {
                // 邮费分摊类型不可用
                Q("#btn_share_type").SetState(Htmlayout.ElementState.STATE_DISABLED, 0U, true);
            }

            bool isSharedDiscount = this.Field("is_share_other").BoolValue;
            if (!isSharedDiscount)
            {
                // 其他费用分摊类型不可用
                Q("#btn_share_discount_type").SetState(Htmlayout.ElementState.STATE_DISABLED, 0U, true);
            }
            if (!isMulWarehouseCost)
            {
                // Without multi-warehouse costing there is no warehouse choice, which matches the
                // warehouse_id of 0 that OnClickSelect sets.
                Q("#warehouse_list").SetStyleAttr("display", "none", true);
            }
            // Run once at load so the invoice number field's read-only state matches the initial
            // invoice type.
            this.OnInvoiceTypeChange(this.Field("invoice_type"));/*发票号是否可填*/
            this.Maximize();
        }

        [Htmlayout.Click("#btn_select")]
        private void OnClickSelect()
        {
            // Opens the purchase order picker for several settleable orders; the chosen orders
            // come back in param.PurchaseOrderList.
            PurchaseOrderSelectParams param = new PurchaseOrderSelectParams()
            {
                Multiple = true,
                Settleable = true,
                OrderType = PurchaseOrderType.SELECTED_ORDER_TYPE
            };

            if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, param) != IDOK)
            {
                return;
            }
            // A cancelled picker or an empty selection leaves the current settlement untouched.
            if (param.PurchaseOrderList.Count == 0)
            {
                return;
            }

            // Provider, prepaid balance and logistics are taken from the first chosen order only.
            this.providerId = param.PurchaseOrderList[0].ProviderId;
            this.Field("prepaid_amount").Value = DB.Call("finance.settle.Purchase.getPrepaidByProviderId", this.providerId);
            this.Field("provider_name").Value = param.PurchaseOrderList[0].ProviderName;
            this.Field("logistics_id").Value = param.PurchaseOrderList[0].LogisticsId;

            List<int> purchaseIdList = new List<int>();
            decimal sumDiscountTotal = 0;
            // Other fees of all chosen orders are summed into other_total, replacing any earlier
            // value, and post_fee is fetched for the unsettled part of these orders.
            param.PurchaseOrderList.ForEach(purchase =>
            {
                purchaseIdList.Add(purchase.PurchaseId);
                sumDiscountTotal += purchase.OtherFee;
            });
            this.Field("post_fee").Value = DB.Call("finance.settle.Purchase.getUnSettledPostFee", purchaseIdList);
            this.Field("other_total").Value = sumDiscountTotal;
            List<int> purchaseIds = new List<int>();
            List<string> remarks = new List<string>();
            // Non-empty order remarks are joined with " - ", so remarks A and B give "A - B";
            // empty remarks are left out.
            foreach (var item in param.PurchaseOrderList)
            {
                purchaseIds.Add(item.PurchaseId);
                if (!string.IsNullOrEmpty(item.Remark))
                {
                    remarks.Add(item.Remark);
                }
            }
            this.Field("remark").Value = string.Join(" - ", remarks);
            int warehouseId = 0;
            // With multi-warehouse costing, the warehouses still unsettled for these orders decide
            // warehouse_id. Several of them prompt a choice, and cancelling falls back to the
            // first; a single one is used directly.
            if (isMulWarehouseCost)
            {
                var warehouseObj = DB.Call("finance.settle.Purchase.getUnSettledWarehouse", purchaseIds) as List<object>;
                // 这里还要判断下是否大于1个仓库，大于1个仓库（要弹框选择仓库）
                if (warehouseObj.Count > 1)
                {
                    var selectInput = new SelectInput { Title = "结算仓库", Hori = true, BindSQL = "setting.Warehouse.getWarehouseList", BindArgs = new object[] { warehouseObj } };
                    var ret = DoModal<TextInputWindow, InputField[]>(null, new InputField[] { selectInput });
                    if (ret == IDOK)
                    {
                        warehouseId = selectInput.Value;
                    }
                    else
                    {
                        warehouseId = warehouseObj[0].ToInteger();
                    }
                }
                else
                {
                    // The list is indexed directly, so the call is expected to return at least one
                    // warehouse.
                    warehouseId = warehouseObj[0].ToInteger();
                }
            }
            this.Field("warehouse_id").SetValue(warehouseId);


            // Rebinding replaces all rows with the details of the chosen orders for that
            // warehouse. Rows without spec_id are skipped; the others go through FixUnit, which
            // normalises units and prices, and LoadPriceConfig, which locks the price field chosen
            // by calculatePrice.
            this.goodsList.DbBind("finance.settle.Purchase.getDetailByPurchaseAdapter", warehouseId, purchaseIds);
            this.goodsList.ForEach(tr =>
            {
                if (tr.GetData("spec_id", 0) == 0) return;
                FixUnit(tr);
                LoadPriceConfig(tr);
            }, "tr:not(.header)");
            // Totals are refreshed first so that the tax sum read next reflects the new rows.
            this.RefreshSettleOrder();

            // 是否有税金
            decimal sumTax = Q("[field=tax_amount]").GetValue().ToDecimal(0);
            // 获取配置的默认发票类型
            int confInvoiceType = DB.Cfg.Get("fa_auto_settle_default_invoice_type", 0);
            int selectType = (int)Q("[field=invoice_type]").GetValue();
            // The configured default invoice type is filled in only when the goods carry tax and
            // no invoice type is selected yet; a tax sum of 0 leaves the field as it is.
            if (sumTax.CompareTo(0) > 0 && selectType == 0)
            {
                Q("[field=invoice_type]").SetValue(confInvoiceType);
            }
            Q("body").SetAttr("selected");
        }

        [Htmlayout.Click("#btn_add_goods")]
        private void OnAddGoods()
        {
            // Extra orders can only be added once a provider is known, and the picker is then
            // limited to that provider.
            if (providerId == 0)
            {
                Alert("未知供应商");
                return;
            }

            PurchaseOrderSelectParams param = new PurchaseOrderSelectParams()
            {
                Multiple = true,
                Settleable = true,
                ProviderId = providerId
            };

            if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, param) != IDOK)
            {
                return;
            }
            if (param.PurchaseOrderList.Count == 0)
            {
                return;
            }

            decimal sumOtherFee = 0;
            string remark = this.Field("remark").StringValue;
            List<int> purchaseIds = new List<int>();
            // Remarks are appended only when non-empty and not already contained in the current
            // remark text. Other fees are added onto the existing other_total rather than
            // replacing it.
            foreach (var item in param.PurchaseOrderList)
            {
                sumOtherFee += item.OtherFee;
                purchaseIds.Add(item.PurchaseId);
                string tempRemark = item.Remark;
                if (!string.IsNullOrEmpty(tempRemark) && !remark.Contains(tempRemark))
                {
                    if (!string.IsNullOrEmpty(remark))
                    {
                        remark += " - ";
                    }
                    remark = remark + tempRemark;
                }
            }

            this.Field("other_total").Value = this.Field("other_total").DecimalValue + sumOtherFee;
            this.Field("remark").Value = remark;

            #region 结算商品列表, 可能已经有添加过的货品
            // Detail rows are fetched for the current warehouse. A row is only added when no
            // existing row matches on purchase, spec, batch and expiry date, so an order that is
            // already present adds nothing twice.
            int warehouseId = this.Field("warehouse_id").IntegerValue; ;

            var rows = DB.Rows("finance.settle.Purchase.getDetailByPurchaseAdapter", warehouseId, purchaseIds);
            Htmlayout.Element tempRow = Q("#goods_list_temp > tr");
            Htmlayout.Element lastAdjustRow = null;
            foreach (var row in rows)
            {
                int purchaseId = (int)row["purchase_id"];
                int specId = (int)row["spec_id"];
                int batchId = (int)row["batch_id"];
                string expireDate = (string)row["expire_date"];
                Htmlayout.Element tr = goodsList.Q($"tr[data-purchase_id={purchaseId}][data-spec_id={specId}][data-batch_id={batchId}][data-expire_date='{expireDate}']");
                if (tr == null)
                {
                    // New rows are cloned from the #goods_list_temp template row and inserted at
                    // the current row count. They are then bound to the fetched data and
                    // normalised by FixUnit and LoadPriceConfig.
                    tr = tempRow.Clone();
                    this.goodsList.Insert(tr, this.goodsList.RowCount());
                    tr.Bind(row, "rec_id", "finance.settle.Purchase.getDetailByPurchaseAdapter");
                    FixUnit(tr);
                    LoadPriceConfig(tr);
                    lastAdjustRow = tr;
                }
            }
            // The selection moves to the last newly added row and scrolls it into view.
            if (lastAdjustRow != null)
            {
                this.goodsList.UnselectAll();
                lastAdjustRow.ScrollToView().SetState(Htmlayout.ElementState.STATE_CHECKED, 0U, true);
            }
            #endregion

            // 重算邮费
            this.Field("post_fee").Value = DB.Call("finance.settle.Purchase.getUnSettledPostFee", GetPurchaseIds());
            // 重新计算结算单
            RefreshSettleOrder();
        }

        /// <summary>
        /// Returns true as soon as a goods row that is neither a header nor marked deleted belongs
        /// to a purchase order other than purchaseId. Rows with purchase_id 0 are ignored, and once
        /// isMulti is set the remaining rows are skipped.
        /// </summary>
        private bool CheckSettlePurchaseId(int purchaseId)
        {
            bool isMulti = false;
            this.ForEach(e =>
            {
                if (isMulti) return;
                int currentPurchaseId = e.GetData("purchase_id", 0);
                if (currentPurchaseId > 0 && currentPurchaseId != purchaseId)
                {
                    isMulti = true;
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
            return isMulti;
        }

        [Htmlayout.Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Checked rows are destroyed. Remark and post_fee are then fetched again for the
            // purchase orders still present; if none remain, they become empty and 0.
            if (goodsList.NoneSelectedRow())
            {
                Alert("请选择要删除的货品");
                return;
            }
            if (!Confirm("确定删除所选的行吗?"))
            {
                return;
            }
            goodsList.FindAll("tr:checked").ForEach(tr =>
            {
                tr.Destroy();
            });

            //获取现存采购单备注
            List<int> ids = GetPurchaseIds();
            string remark = string.Empty;
            decimal post_fee = 0;
            if (ids.Count() > 0)
            {
                remark = DB.Call("finance.settle.Purchase.getPurchaseRemrak", ids).ToString();
                post_fee = DB.Call("finance.settle.Purchase.getUnSettledPostFee", ids).ToDecimal();
            }
            this.Field("remark").Value = remark;
            this.Field("post_fee").Value = post_fee;
            // Null is passed because TryRefresh decides only from the list size and never reads
            // its argument.
            TryRefresh(null);
        }

        /// <summary>
        /// 得到当前的采购单单号
        /// </summary>
        /// <returns></returns>
        private List<int> GetPurchaseIds()
        {
            // 获取当前的采购单
            var purchaseIds = new List<int>();
            // Collects distinct positive purchase_id values in row order; rows without a purchase
            // id are skipped.
            goodsList.ForEach(element =>
            {
                int purchaseId = element.GetData("purchase_id", 0);
                if (purchaseId > 0 && purchaseIds.IndexOf(purchaseId) == -1)
                {
                    purchaseIds.Add(purchaseId);
                }
            }, "tr:not(.header)");
            return purchaseIds;
        }

        /// <summary>
        /// 更正单位换算不一的bug
        /// </summary>
        /// <param name="tr"></param>
        private void FixUnit(Htmlayout.Element tr)
        {
            // 处理单位不统一的bug
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            // Units are consistent when invoice_num times unit_ratio equals expect_num. For
            // example, 2 cases with ratio 12 and expect_num 24 keep their units, while expect_num
            // 20 fails the test.
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            decimal expectNum = tr.Field("expect_num").DecimalValue;
            decimal expectNormalNum = tr.Field("expect_normal_num").DecimalValue; // 需忽略单位问题

            // 数量不一致说明商品的数量单位错误
            if (invoiceNum * unitRatio != expectNum)
            {
                // On a mismatch the row falls back to the base unit: ratio 1 and unit_id 0. The
                // invoice, settle and shown expected quantities become expect_num, the
                // normal-goods quantities come from expect_normal_num, and price is reset to
                // expect_price.
                tr.Field("unit_ratio").SetValue(1m, false);
                tr.Field("aux_unit_name").SetValue("无", false);
                tr.SetData("unit_id", 0, false);

                invoiceNum = expectNum;
                tr.Field("expect_num2").SetValue(invoiceNum.ToGoodsTrimNum(), false);
                tr.Field("invoice_num").SetValue(invoiceNum.ToGoodsNum(), false);
                tr.Field("settle_num").SetValue(invoiceNum.ToGoodsNum(), false);
                tr.Field("expect_normal_num2").SetValue(expectNormalNum.ToGoodsTrimNum(), false);
                tr.Field("settle_normal_num").SetValue(expectNormalNum.ToGoodsNum(), false);

                decimal expect_price = tr.Field("expect_price").DecimalValue;
                tr.Field("expect_price2").SetValue(expect_price.ToAmount(), false);
                tr.Field("price").SetValue(expect_price.ToAmount(), false);
            }
            // In both cases the derived prices are rebuilt from discount, price and tax_rate. For
            // example, discount 0.9, price 10 and tax_rate 0.13 give dis_price 9, per-unit tax
            // 1.17 and tax_price 10.17. With 20 invoiced units that makes total_amount 180, total
            // tax 23.4 and tax_total_amount 203.4.
            decimal discountPrice = (tr.Field("discount").DecimalValue * tr.Field("price").DecimalValue).ToAmount().ToDecimal(0);// 税前折扣价格
            tr.Field("dis_price").SetValue(discountPrice, false);
            decimal tax = discountPrice * tr.Field("tax_rate").DecimalValue;// 单件税
            tr.Field("tax_amount").SetValue(tax.ToAmount(), false);
            string taxPrice = (discountPrice + tax).ToAmount();// 税后折扣价
            tr.Field("tax_price").SetValue(taxPrice, false);
            string sumTax = (tax * invoiceNum).ToAmount();
            tr.Field("total_tax_amount").SetValue(sumTax, false);
            string sumAmount = (discountPrice * invoiceNum).ToAmount();
            tr.Field("total_amount").SetValue(sumAmount, false);
            tr.Field("tax_total_amount").SetValue(sumAmount.ToDecimal(0) + sumTax.ToDecimal(0), false);
            // After the redraw, the computed tax_price is stored as org_tax_price, the baseline
            // taxDiffCheck uses for rows added from purchase orders.
            tr.Update(true);

            // 数据库中保存有采购价格，显示的时候要判断可不可编辑
            tr.SetData("org_tax_price", taxPrice, true);
        }

        /// <summary>
        /// Fires for dyn_calc elements inside the header while it carries the changed attribute
        /// that TryRefresh sets on large lists; it recalculates the totals and clears the marker.
        /// </summary>
        [Htmlayout.Event("#purchase_order_info[changed] [dyn_calc]", 1u, 65540u)]
        private void OnClickCalcData()
        {
            this.RefreshSettleOrder();
            this.purchaseSettleInfo.RemoveAttr("changed");
        }

        private void CalTotalCost()
        {
            // Total cost is the after-tax goods amount plus other fees plus postage, e.g. 1000 +
            // 50 + 20 = 1070.
            this.purchaseSettleInfo.Field("total_cost").Value = (purchaseSettleInfo.Field("tax_goods_amount").DecimalValue +
                purchaseSettleInfo.Field("other_total").DecimalValue + purchaseSettleInfo.Field("post_fee").DecimalValue).ToAmount();
        }

        [Htmlayout.EditValueChanged("[field=invoice_num]")]
        private void OnInvoiceNumChange(Htmlayout.Element td)
        {
            // A new invoice quantity keeps the unit prices and only rescales the totals:
            // total_amount from dis_price, tax_total_amount from tax_price, and total tax as their
            // difference. With dis_price 9, tax_price 10.17 and 10 units this gives 90, 101.7 and
            // 11.7.
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = td.DecimalValue;

            //总额
            string totalAmount = (tr.Field("dis_price").DecimalValue * invoiceNum).ToAmount();
            tr.Field("total_amount").Value = totalAmount;
            //税后总额
            string taxTotalAmount = (tr.Field("tax_price").DecimalValue * invoiceNum).ToAmount();
            tr.Field("tax_total_amount").Value = taxTotalAmount;
            //总税额
            tr.Field("total_tax_amount").Value = (taxTotalAmount.ToDecimal() - totalAmount.ToDecimal()).ToAmount();
            TryRefresh(tr);
        }

        [Htmlayout.EditValueChanged("[field=settle_num]")]
        private void OnSettleNumChange(Htmlayout.Element td)
        {
            // A settle quantity edit changes no price fields, only the totals.
            Htmlayout.Element tr = td.SelectParent("tr");
            TryRefresh(tr);
        }

        [Htmlayout.EditValueChanged("[field=price]")]
        private void OnPriceChange(Htmlayout.Element td)
        {
            // A new list price flows forward: dis_price is discount times price, tax is dis_price
            // times tax_rate, and both totals use the invoice quantity. For example, price 20,
            // discount 0.5, rate 0.1 and 4 units give dis_price 10, tax 1, tax_price 11, total tax
            // 4, total 40 and after-tax total 44.
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            decimal price = td.DecimalValue;

            //税前折扣价
            decimal disPrice = (tr.Field("discount").DecimalValue * price).ToAmount().ToDecimal();
            tr.Field("dis_price").Value = disPrice;
            //单件税额
            decimal tax = (disPrice * tr.Field("tax_rate").DecimalValue).ToAmount().ToDecimal();
            //单件税后价 
            tr.Field("tax_price").Value = (disPrice + tax).ToAmount();
            //税额
            tr.Field("tax_amount").Value = tax;

            //总税额
            string totalTax = (tax * invoiceNum).ToAmount();
            tr.Field("total_tax_amount").Value = totalTax;
            //总额
            string totalAmount = (disPrice * invoiceNum).ToAmount();
            tr.Field("total_amount").Value = totalAmount;
            //税后总额
            tr.Field("tax_total_amount").Value = totalTax.ToDecimal() + totalAmount.ToDecimal();


            this.TryRefresh(tr);
            // Removing invalid clears the mark a failed price difference check left, now that the
            // row's prices have been recalculated.
            tr.RemoveAttr("invalid");
        }

        [Htmlayout.EditValueChanged("[field=tax_rate]")]
        private void OnPriceRateChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            decimal taxRate = td.DecimalValue;

            #region 其他数值计算
            decimal tax = 0;
            // Mode 1 keeps dis_price and lets tax_price follow. Any other mode keeps tax_price and
            // backs out the pre-tax price as tax_price / (1 + rate): 113 at 0.13 gives 100 with
            // tax 13. disPriceChange then adjusts discount or price to match.
            if (calculatePrice == 1)
            {
                //税前折扣价
                decimal disPrice = tr.Field("dis_price").DecimalValue;
                tax = (disPrice * taxRate).ToAmount().ToDecimal();
                //税后折扣价
                tr.Field("tax_price").Value = (disPrice + tax).ToAmount();
                tr.RemoveAttr("invalid");
            }
            else
            {
                // 以税后重新计算其他金额指标
                decimal taxPrice = tr.Field("tax_price").DecimalValue;
                decimal disPriceByTax = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal();
                tax = (taxPrice - disPriceByTax).ToAmount().ToDecimal();
                decimal discount = tr.Field("discount").DecimalValue;
                decimal price = tr.Field("price").DecimalValue;
                disPriceChange(tr, price, discount, disPriceByTax);
                tr.Field("dis_price").Value = disPriceByTax;
                string taxTotalAmount = (disPriceByTax * invoiceNum).ToAmount();
                tr.Field("total_amount").Value = taxTotalAmount;
            }
            #endregion

            //税额
            tr.Field("tax_amount").Value = tax.ToAmount();
            //总税额
            string totalTax = (tax * invoiceNum).ToAmount();
            tr.Field("total_tax_amount").Value = totalTax;
            //税后总额
            if (calculatePrice == 1)
            {
                tr.Field("tax_total_amount").Value = (tr.Field("total_amount").DecimalValue + totalTax.ToDecimal()).ToAmount();
            }
            else
            {
                tr.Field("tax_total_amount").Value = (tr.Field("tax_price").DecimalValue * invoiceNum).ToAmount();
            }
            this.TryRefresh(tr);
        }

        [Htmlayout.EditValueChanged("[field=tax_price]")]
        private void OnTaxPriceChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            // Each handler that works back from a per-unit or total value refuses a zero invoice
            // quantity and leaves the rest of the row unchanged.
            if (invoiceNum == 0)
            {
                Alert("发票数量不能为0");
                return;
            }
            // tax_price is treated as fixed. The pre-tax price is tax_price / (1 + tax_rate),
            // rounded, and the tax is the rounded remainder. For example, 113 at rate 0.13 gives
            // dis_price 100 and tax 13, and 5 units give totals of 500, 565 and 65.
            decimal taxPrice = td.DecimalValue;
            decimal taxRate = tr.Field("tax_rate").DecimalValue;
            //税前折扣价
            decimal disPrice = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal();
            decimal discount = tr.Field("discount").DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            disPriceChange(tr, price, discount, disPrice);
            //税额
            decimal tax = (taxPrice - disPrice).ToAmount().ToDecimal();
            tr.Field("tax_amount").SetValue(tax, true);
            //税前折扣价
            tr.Field("dis_price").Value = disPrice;
            //总额
            decimal total_amount = (disPrice * invoiceNum).ToAmount().ToDecimal();
            tr.Field("total_amount").SetValue(total_amount, true);
            //税后总额
            decimal tax_total_amount = (taxPrice * invoiceNum).ToAmount().ToDecimal();
            tr.Field("tax_total_amount").SetValue(tax_total_amount, true);
            //总税额
            tr.Field("total_tax_amount").Value = (tax * invoiceNum).ToAmount();
            TryRefresh(tr);
            tr.RemoveAttr("invalid");
        }

        //总税额
        [Htmlayout.EditValueChanged("[field=total_tax_amount]")]
        private void OnTotalTaxAmountChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            if (invoiceNum == 0)
            {
                Alert("发票数量不能为0");
                return;
            }
            // Per-unit tax is the total tax spread over the invoice quantity, e.g. 26 over 2 units
            // gives 13.
            decimal sumTax = td.DecimalValue;
            //税额
            decimal tax = (sumTax / invoiceNum).ToAmount().ToDecimal();
            // Mode 1 keeps the pre-tax price and re-derives the tax rate as tax / dis_price, e.g.
            // 13 / 100 = 0.13, which needs a non-zero dis_price. Other modes keep tax_price and
            // set the pre-tax price to tax_price minus tax.
            if (calculatePrice == 1)
            {
                //税前折扣价
                decimal disPrice = tr.Field("dis_price").DecimalValue;
                if (disPrice == 0)
                {
                    Alert("税前折扣价不能为0");
                    return;
                }
                //税率
                tr.Field("tax_rate").Value = (tax / disPrice).ToAmount().ToDecimal();
                //单件税后价
                tr.Field("tax_price").Value = (disPrice + tax).ToAmount();
                //税后总额
                tr.Field("tax_total_amount").Value = (tr.Field("total_amount").DecimalValue + sumTax).ToAmount();
                tr.RemoveAttr("invalid");
            }
            else
            {
                // 以税后重新计算其他金额指标
                decimal taxPrice = tr.Field("tax_price").DecimalValue;
                decimal disPrice = (taxPrice - tax).ToAmount().ToDecimal();
                decimal discount = tr.Field("discount").DecimalValue;
                decimal price = tr.Field("price").DecimalValue;
                disPriceChange(tr, price, discount, disPrice);
                decimal totalAmount = (disPrice * invoiceNum).ToAmount().ToDecimal();
                tr.Field("total_amount").Value = totalAmount;
                tr.Field("tax_total_amount").Value = (taxPrice * invoiceNum).ToAmount();
            }
            tr.Field("tax_amount").Value = tax;
            TryRefresh(tr);
        }

        //总税后额
        [Htmlayout.EditValueChanged("[field=tax_total_amount]")]
        private void OnTaxTotalAmountChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            if (invoiceNum == 0)
            {
                Alert("发票数量不能为0");
                return;
            }
            // Works back from the after-tax total. tax_price is that total over the invoice
            // quantity, the pre-tax price is split off with the current rate, and total_amount is
            // the after-tax total minus the rounded total tax. For example, 226 over 2 units at
            // 0.13 gives 113, 100, tax 13, total tax 26 and total_amount 200.
            decimal taxTotalAmount = td.DecimalValue;

            //单件税后价
            decimal taxPrice = (taxTotalAmount / invoiceNum).ToAmount().ToDecimal();
            decimal taxRate = tr.Field("tax_rate").DecimalValue;
            decimal disPrice = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal();
            decimal discount = tr.Field("discount").DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            disPriceChange(tr, price, discount, disPrice);
            decimal taxAmount = (taxPrice - disPrice).ToAmount().ToDecimal(); //单件税额
            decimal tax_total_amount = (taxAmount * invoiceNum).ToAmount().ToDecimal();// 总税额
            tr.Field("dis_price").Value = disPrice; //单件税前折扣价
            tr.Field("tax_price").Value = taxPrice.ToAmount(); //单件含税价
            tr.Field("tax_amount").Value = taxAmount.ToAmount(); //单件税额
            tr.Field("total_tax_amount").Value = tax_total_amount;   //总税额
            tr.Field("total_amount").Value = (taxTotalAmount - tax_total_amount).ToAmount();// 总额
            TryRefresh(tr);
            tr.RemoveAttr("invalid");
        }

        [Htmlayout.EditValueChanged("[field=total_amount]")]
        private void OnTotalAmountChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;
            if (invoiceNum == 0)
            {
                Alert("发票数量不能为0");
                return;
            }
            // Works back from the pre-tax total: dis_price is that total over the invoice
            // quantity, then tax, tax_price and total tax follow from the current rate. For
            // example, 200 over 2 units at 0.13 gives 100, 13, 113 and 26.
            decimal totalAmount = td.DecimalValue;
            //单个税前 = 根据总额/发票数量
            decimal disPrice = (totalAmount / invoiceNum).ToAmount().ToDecimal();

            decimal price = tr.Field("price").DecimalValue;
            decimal discount = tr.Field("discount").DecimalValue;
            disPriceChange(tr, price, discount, disPrice);
            tr.Field("dis_price").Value = disPrice;

            //单个税 = 单个税前 * 税率
            decimal tax = (disPrice * tr.Field("tax_rate").DecimalValue).ToAmount().ToDecimal();
            tr.Field("tax_amount").Value = tax;

            //单个税后 = 单个税前 + 单个税
            decimal taxPrice = (disPrice + tax).ToAmount().ToDecimal();
            tr.Field("tax_price").Value = taxPrice;

            //总税额 = 单个税 * 发票数量
            decimal sumTax = (tax * invoiceNum).ToAmount().ToDecimal();
            tr.Field("total_tax_amount").Value = sumTax;

            //税后总额
            if (calculatePrice == 1)//金额
            {
                tr.Field("tax_total_amount").Value = (totalAmount + sumTax).ToAmount();
            }
            else
            {
                tr.Field("tax_total_amount").Value = (taxPrice * invoiceNum).ToAmount();
            }

            TryRefresh(tr);
            tr.RemoveAttr("invalid");
        }

        [Htmlayout.EditValueChanged("[field=discount]")]
        private void OnDiscountChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            // A discount edit recomputes forward from price just as a price edit does; e.g. price
            // 20 and discount 0.8 give dis_price 16.
            decimal discount = td.DecimalValue;//行折扣 

            //税前折扣价
            decimal disPrice = (tr.Field("price").DecimalValue * discount).ToAmount().ToDecimal();
            tr.Field("dis_price").Value = disPrice;
            //单件税额
            decimal tax = (disPrice * tr.Field("tax_rate").DecimalValue).ToAmount().ToDecimal();
            tr.Field("tax_amount").Value = tax;
            //单件税后价 
            tr.Field("tax_price").Value = (disPrice + tax).ToAmount();
            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;

            //总税额
            decimal sumTax = (tax * invoiceNum).ToAmount().ToDecimal();
            tr.Field("total_tax_amount").Value = sumTax;

            //税前折扣价总合  
            decimal sumTotal = (disPrice * invoiceNum).ToAmount().ToDecimal();
            tr.Field("total_amount").Value = sumTotal;
            tr.Field("tax_total_amount").Value = (sumTotal + sumTax);

            TryRefresh(tr);
            tr.RemoveAttr("invalid");
        }

        [Htmlayout.EditValueChanged("[field=dis_price]")]
        private void OnDisPriceChange(Htmlayout.Element td)
        {
            Htmlayout.Element tr = td.SelectParent("tr");
            // An edited discounted price is first pushed back into discount or price by
            // disPriceChange, according to lockType; tax and totals then follow from it.
            decimal disPrice = td.DecimalValue;
            decimal discount = tr.Field("discount").DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            disPriceChange(tr, price, discount, disPrice);

            //单件税额
            decimal tax = (disPrice * tr.Field("tax_rate").DecimalValue).ToAmount().ToDecimal();
            tr.Field("tax_amount").Value = tax;
            //单件税后价 
            tr.Field("tax_price").Value = (disPrice + tax).ToAmount();

            decimal invoiceNum = tr.Field("invoice_num").DecimalValue;

            //总税额
            decimal sumTax = (tax * invoiceNum).ToAmount().ToDecimal();
            tr.Field("total_tax_amount").Value = sumTax;

            //税前折扣价总合  
            decimal sumTotal = (disPrice * invoiceNum).ToAmount().ToDecimal();
            tr.Field("total_amount").Value = sumTotal;

            tr.Field("tax_total_amount").Value = (sumTotal + sumTax).ToAmount();

            TryRefresh(tr);
            tr.RemoveAttr("invalid");
        }

        /// <summary>
        /// Keeps price times discount equal to disPrice. With lockType 1 and a non-zero price the
        /// discount is recomputed, e.g. 8 / 10 = 0.8. Otherwise the price is recomputed from the
        /// discount, e.g. 8 / 0.8 = 10, after a zero discount is first set to 1 so the division is
        /// defined.
        /// </summary>
        private void disPriceChange(Htmlayout.Element tr, decimal price, decimal discount, decimal disPrice)
        {
            // 价格为0
            if (disPrice == 0)
            {
                // A zero discounted price zeros a field instead of dividing: the discount under
                // lockType 1, the price otherwise.
                if (this.lockType == 1)
                {
                    tr.Field("discount").Value = 0.ToAmount();
                }
                else
                {
                    tr.Field("price").Value = 0.ToAmount();
                }
                return;
            }
            // A zero price cannot be divided by, so that case also takes the price-recomputing
            // branch.
            if (this.lockType == 1 && price != 0)
            {
                discount = (disPrice / price).ToAmount().ToDecimal(0);
                tr.Field("discount").Value = discount;
            }
            else
            {
                if (discount == 0)
                {
                    discount = 1;
                    tr.Field("discount").Value = discount.ToAmount();
                }
                price = (disPrice / discount).ToAmount().ToDecimal(0);
                tr.Field("price").Value = price;
            }
        }

        [Htmlayout.LostFocus("#goods_list .appl")]
        private void OnApplyElementLostFocus(Htmlayout.Element e)
        {
            // Only one cell carries the appl attribute at a time. The remembered cell, found by
            // UID through the window handle, loses it before the cell that just lost focus is
            // marked and remembered.
            Htmlayout.Element lastEle = Htmlayout.Element.ElementByUID(this.Hwnd(), lastChangeUid);
            if (lastEle != null)
            {
                lastEle.RemoveAttr("appl");
            }
            lastChangeUid = e.UID;
            e.SetAttr("appl");
        }

        [Htmlayout.Click("#btn_apply_to_all")]
        private void OnClickApplyToAll()
        {
            // Replays the remembered cell's field and numeric value on every list row through
            // RefreshRow; nothing happens if no cell was remembered or it no longer exists.
            Htmlayout.Element lastEle = Htmlayout.Element.ElementByUID(this.Hwnd(), lastChangeUid);
            if (lastEle == null) return;
            string changeAttr = lastEle.Attr("field").ToString();
            decimal val = lastEle.Value.ToDecimal(0);
            //判断变动属性是GridView那一列
            this.goodsList.Rows().ForEach(element => { RefreshRow(element, changeAttr, val); });
        }

        [Htmlayout.MouseClick("#btn_apply_to_selected")]
        private void OnClickApplyToSelected()
        {
            // Same as apply to all, but limited to the selected rows.
            Htmlayout.Element lastEle = Htmlayout.Element.ElementByUID(this.Hwnd(), lastChangeUid);
            if (lastEle == null) return;
            string changeAttr = lastEle.Attr("field").ToString();
            decimal val = lastEle.Value.ToDecimal(0);
            //判断变动属性是GridView那一列
            this.goodsList.SelectedRows().ForEach(element => { RefreshRow(element, changeAttr, val); });
        }

        /// <summary>
        /// Sets the field on the row and then calls the handler that an edit of that field would
        /// trigger, so dependent values and totals are recomputed; other fields, such as remark,
        /// are ignored.
        /// </summary>
        private void RefreshRow(Htmlayout.Element tr, string changeAttr, decimal val)
        {
            switch (changeAttr)
            {
                case "invoice_num":
                    tr.Field(changeAttr).SetValue(val);
                    OnInvoiceNumChange(tr.Field(changeAttr));
                    break;
                case "settle_num":
                    tr.Field(changeAttr).SetValue(val);
                    OnSettleNumChange(tr.Field(changeAttr));
                    break;
                case "price":
                    tr.Field(changeAttr).SetValue(val);
                    OnPriceChange(tr.Field(changeAttr));
                    break;
                case "tax_rate":
                    tr.Field(changeAttr).SetValue(val);
                    OnPriceRateChange(tr.Field(changeAttr));
                    break;
                case "tax_price":
                    tr.Field(changeAttr).SetValue(val);
                    OnTaxPriceChange(tr.Field(changeAttr));
                    break;
                case "total_tax_amount":
                    tr.Field(changeAttr).SetValue(val);
                    OnTotalTaxAmountChange(tr.Field(changeAttr));
                    break;
                case "tax_total_amount":
                    tr.Field(changeAttr).SetValue(val);
                    OnTaxTotalAmountChange(tr.Field(changeAttr));
                    break;
                case "total_amount":
                    tr.Field(changeAttr).SetValue(val);
                    OnTotalAmountChange(tr.Field(changeAttr));
                    break;
                case "discount":
                    tr.Field(changeAttr).SetValue(val);
                    OnDiscountChange(tr.Field(changeAttr));
                    break;
                case "dis_price":
                    tr.Field(changeAttr).SetValue(val);
                    OnDisPriceChange(tr.Field(changeAttr));
                    break;
                default:
                    break;
            }
        }

        // 邮费开关
        [Htmlayout.ButtonStateChanged("[field=is_share_post_fee]")]
        private void OnSharePostFeeChange(Htmlayout.Element e)
        {
            // Turning postage sharing on only enables the share type button. Turning it off
            // disables the button and, after confirmation, zeros share_post_fee on each row up to
            // the first one without spec_id. Declining the confirmation keeps the existing shares
            // while the button stays disabled.
            if (e.BoolValue)
            {
                Q("#btn_share_type").SetState(0U, Htmlayout.ElementState.STATE_DISABLED, true);
            }
            else
            {
                // 邮费分摊类型不可用
                Q("#btn_share_type").SetState(Htmlayout.ElementState.STATE_DISABLED, 0U, true);

                if (!Confirm("确定清除所有的邮费分摊吗?"))
                {
                    return;
                }

                foreach (var tr in goodsList.Rows())
                {
                    if (tr.GetData("spec_id", 0) == 0)
                    {
                        break;
                    }
                    tr.Field("share_post_fee").SetValue(0, true);
                }
            }
        }

        //其他费用开关
        [Htmlayout.ButtonStateChanged("[field=is_share_other]")]
        private void OnShareDiscountChange(Htmlayout.Element e)
        {
            // Same behaviour for other-fee sharing and the share_other column.
            if (e.BoolValue)
            {
                Q("#btn_share_discount_type").SetState(0U, Htmlayout.ElementState.STATE_DISABLED, true);
            }
            else
            {
                // 其他费用分摊类型不可用
                Q("#btn_share_discount_type").SetState(Htmlayout.ElementState.STATE_DISABLED, 0U, true);

                if (!Confirm("确定清除所有的其他费用分摊吗?"))
                {
                    return;
                }

                foreach (var tr in goodsList.Rows())
                {
                    if (tr.GetData("spec_id", 0) == 0)
                    {
                        break;
                    }
                    tr.Field("share_other").SetValue(0, true);
                }
            }
        }

        /// <summary>
        /// 选择了某个具体的发票类型
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.SelectChanged("[field=invoice_type]")]
        private void OnInvoiceTypeChange(Htmlayout.Element e)
        {
            // Any non-zero invoice type makes the invoice number editable; type 0 makes it
            // read-only.
            if (e.IntegerValue != 0)
            {
                Q("#edt_invoice_no").SetState(0U, Htmlayout.ElementState.STATE_READONLY, true);
            }
            else
            {
                Q("#edt_invoice_no").SetState(Htmlayout.ElementState.STATE_READONLY, 0U, true);
            }
        }

        [Htmlayout.EditValueChanged("[field='post_fee']")]
        private void ChangedPostFee()
        {
            // A postage edit only changes the total cost, not the goods totals.
            CalTotalCost();
        }

        [Htmlayout.Click("#btn_share")]
        private void OnClickShare()
        {
            // select_type picks the basis for sharing postage: 0 by amount, 1 by quantity, 3 by
            // weight, and any other value by volume.
            int typeValue = this.Q("#btn_share").Attr("select_type").ToInteger();
            if (typeValue == 0)
            {
                OnClickShareByAmountAndType(POST_FEE);
            }
            else if (typeValue == 1)
            {
                OnClickShareByNumAndType(POST_FEE);
            }
            else if (typeValue == 3)
            {
                OnClickShareByWeightAndType(POST_FEE);
            }
            else
            {
                OnClickShareByVolumeAndType(POST_FEE);
            }
        }

        [Htmlayout.MouseClick("[btn_share_type]")]
        private void OnClickShareBy(Htmlayout.Element e)
        {
            // Choosing a share type shows all options again and saves the choice to local config
            // for the next load. It then relabels the main button, hides the chosen option and
            // runs the share at once.
            int typeValue = e.Attr("btn_share_type").ToInteger();
            this.A("[btn_share_type]").ForEach(o => { o.SetStyleAttr("display", "block", true); });
            LDB.Cfg.Set("account_settle_purchase_share_type", typeValue);
            Q("#btn_share").SetText(Q($"[btn_share_type={typeValue}]").GetText(), true).SetAttr("select_type", typeValue, true);
            Q($"[btn_share_type={typeValue}]").SetStyleAttr("display", "none ", true);
            this.OnClickShare();
        }

        [Htmlayout.LostFocus("[field='other_total']")]
        private void ChangedDiscount()
        {
            // After total cost is recomputed, a negative other fee larger in size than the
            // after-tax goods amount, e.g. -120 against 100, only raises a warning here;
            // SaveSettleOrder refuses the same case.
            CalTotalCost();
            decimal amount = purchaseSettleInfo.Field("tax_goods_amount").DecimalValue;
            decimal otherFee = purchaseSettleInfo.Field("other_total").DecimalValue;
            if (otherFee < 0 && otherFee + amount < 0)
            {
                Alert("其他费用金额不能大于税后金额");
            }
        }

        [Htmlayout.Click("#btn_share_discount")]
        private void OnClickShareDiscount()
        {
            // Other fees can be shared by amount (0), by quantity (1), or by volume for any other
            // select_type.
            int typeValue = this.Q("#btn_share_discount").Attr("select_type").ToInteger();
            if (typeValue == 0)
            {
                OnClickShareByAmountAndType(DISCOUNT);
            }
            else if (typeValue == 1)
            {
                OnClickShareByNumAndType(DISCOUNT);
            }
            else
            {
                OnClickShareByVolumeAndType(DISCOUNT);
            }
        }

        [Htmlayout.MouseClick("[btn_share_discount_type]")]
        private void OnClickShareDiscountBy(Htmlayout.Element e)
        {
            // Mirrors OnClickShareBy for the other-fee button and its own saved setting.
            int typeValue = e.Attr("btn_share_discount_type").ToInteger();
            this.A("[btn_share_discount_type]").ForEach(o => { o.SetStyleAttr("display", "block", true); });
            LDB.Cfg.Set("account_settle_purchase_share_discount_type", typeValue);
            Q("#btn_share_discount").SetText(Q($"[btn_share_discount_type={typeValue}]").GetText(), true).SetAttr("select_type", typeValue, true);
            Q($"[btn_share_discount_type={typeValue}]").SetStyleAttr("display", "none ", true);
            this.OnClickShareDiscount();
        }

        private void OnClickShareByAmountAndType(int type)
        {
            decimal totalAmount = 0;
            // Rows are read up to the first one without spec_id, which ends the data rows; each
            // row's share weight is its tax_total_amount.
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                totalAmount += tr.Field("tax_total_amount").DecimalValue;
            }
            // Sharing stops when the basis total is not positive, since it is the divisor for
            // every share.
            if (totalAmount <= 0)
            {
                Alert("金额为0不可分摊");
                return;
            }
            string shareCode = string.Empty;
            decimal activeValue;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按金额分摊邮费吗?"))
                {
                    return;
                }
                activeValue = purchaseSettleInfo.Field("post_fee").DecimalValue;
                shareCode = "share_post_fee";

            }
            else
            {
                if (!Confirm("确定按金额分摊其他费用吗?"))
                {
                    return;
                }
                activeValue = purchaseSettleInfo.Field("other_total").DecimalValue;
                shareCode = "share_other";
            }
            decimal remainfee = activeValue;
            Htmlayout.Element lastRow = null;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                // Each share is the row's part of the total applied to the fee and then rounded,
                // e.g. a fee of 10 over rows of 100 and 300 gives 2.5 and 7.5.
                string fee = (tr.Field("tax_total_amount").DecimalValue * activeValue / totalAmount).ToAmount();
                decimal shareFee = fee.ToDecimal();
                remainfee -= shareFee;
                lastRow = tr;
                tr.Field(shareCode).Value = shareFee;
            }
            // Whatever rounding leaves over goes onto the last data row so that the shares add up
            // to the fee. For example, rounded shares adding up to 9.99 out of 10 leave 0.01 for
            // it.
            if (lastRow != null && remainfee != 0)
            {
                lastRow.Field(shareCode).Value = (lastRow.Field(shareCode).DecimalValue + remainfee).ToAmount();
            }
        }

        private void OnClickShareByNumAndType(int type)
        {
            decimal totalNum = 0;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                // Quantity is counted in base units as invoice_num times unit_ratio. For example,
                // 2 cases of 12 and 6 single items weigh 24 and 6, so a fee of 15 splits into 12
                // and 3.
                decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
                decimal num = tr.Field("invoice_num").DecimalValue;
                totalNum += num * unitRatio;
            }
            if (totalNum <= 0)
            {
                Alert("数量为0不可分摊");
                return;
            }

            decimal activeValue;
            string shareCode = string.Empty;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按数量分摊邮费吗?"))
                {
                    return;
                }
                activeValue = purchaseSettleInfo.Field("post_fee").DecimalValue;
                shareCode = "share_post_fee";
            }
            else
            {
                if (!Confirm("确定按数量分摊其他费用吗?"))
                {
                    return;
                }
                activeValue = purchaseSettleInfo.Field("other_total").DecimalValue;
                shareCode = "share_other";
            }
            decimal remainfee = activeValue;
            Htmlayout.Element lastRow = null;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
                decimal num = tr.Field("invoice_num").DecimalValue;
                string fee = (num * unitRatio * activeValue / totalNum).ToAmount();
                decimal shareFee = fee.ToDecimal();
                remainfee -= shareFee;
                lastRow = tr;
                tr.Field(shareCode).Value = shareFee;
            }
            if (lastRow != null && remainfee != 0)
            {
                lastRow.Field(shareCode).Value = (lastRow.Field(shareCode).DecimalValue + remainfee).ToAmount();
            }
        }

        private void OnClickShareByVolumeAndType(int type)
        {
            decimal totalVolume = 0;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                // Each row's volume is scaled to the settled part of the expected quantity, volume
                // / expect_num2 * settle_num; volume 10 for 5 expected units with 3 settled counts
                // as 6.
                decimal tempVolume = tr.Field("volume").DecimalValue;
                decimal tempExpectNum = tr.Field("expect_num2").DecimalValue;
                decimal tempSattleNum = tr.Field("settle_num").DecimalValue;
                totalVolume += tempVolume / tempExpectNum * tempSattleNum;
            }
            if (totalVolume <= 0)
            {
                Alert("体积为0不可分摊");
                return;
            }

            string shareCode = string.Empty;
            decimal fee;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按体积分摊邮费吗?"))
                {
                    return;
                }
                fee = purchaseSettleInfo.Field("post_fee").DecimalValue;
                shareCode = "share_post_fee";
            }
            else
            {
                if (!Confirm("确定按体积分摊其他费用吗?"))
                {
                    return;
                }
                fee = purchaseSettleInfo.Field("other_total").DecimalValue;
                shareCode = "share_other";
            }
            decimal remainfee = fee;
            Htmlayout.Element lastRow = null;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                decimal volume = tr.Field("volume").DecimalValue;
                decimal expectNum = tr.Field("expect_num2").DecimalValue;
                decimal sattleNum = tr.Field("settle_num").DecimalValue;
                // Same proportional split and last-row rounding correction as the amount share,
                // using the scaled volume as weight.
                string postFee = (volume / expectNum * sattleNum * fee / totalVolume).ToAmount();
                decimal shareFee = postFee.ToDecimal();
                remainfee -= shareFee;
                lastRow = tr;
                tr.Field(shareCode).Value = shareFee;
            }
            if (lastRow != null && remainfee != 0)
            {
                lastRow.Field(shareCode).Value = (lastRow.Field(shareCode).DecimalValue + remainfee).ToAmount();
            }
        }

        private void OnClickShareByWeightAndType(int type)
        {
            decimal totalWeight = 0;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                // Weight is scaled like volume, by settle_num over expect_num2, and shared with
                // the same last-row correction.
                decimal tempWeight = tr.Field("weight").DecimalValue;
                decimal tempExpectNum = tr.Field("expect_num2").DecimalValue;
                decimal tempSattleNum = tr.Field("settle_num").DecimalValue;
                totalWeight += tempWeight / tempExpectNum * tempSattleNum;
            }
            if (totalWeight <= 0)
            {
                Alert("重量为0不可分摊");
                return;
            }

            string shareCode = string.Empty;
            decimal fee;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按重量分摊邮费吗?"))
                {
                    return;
                }
                fee = purchaseSettleInfo.Field("post_fee").DecimalValue;
                shareCode = "share_post_fee";
            }
            else
            {
                if (!Confirm("确定按重量分摊其他费用吗?"))
                {
                    return;
                }
                fee = purchaseSettleInfo.Field("other_total").DecimalValue;
                shareCode = "share_other";
            }
            decimal remainfee = fee;
            Htmlayout.Element lastRow = null;
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    break;
                }
                decimal weight = tr.Field("weight").DecimalValue;
                decimal num = tr.Field("expect_num2").DecimalValue;
                decimal sattleNum = tr.Field("settle_num").DecimalValue;
                string postFee = (weight / num * sattleNum * fee / totalWeight).ToAmount();
                decimal shareFee = postFee.ToDecimal();
                remainfee -= shareFee;
                lastRow = tr;
                tr.Field(shareCode).Value = shareFee;
            }
            if (lastRow != null && remainfee != 0)
            {
                lastRow.Field(shareCode).Value = (lastRow.Field(shareCode).DecimalValue + remainfee).ToAmount();
            }
        }

        private void RefreshSettleOrder()
        {
            decimal sum_tax = 0;
            decimal sum_total = 0;
            decimal sum_tax_total = 0;
            decimal settle_num = 0;
            decimal invoice_num = 0;
            decimal exceptNum = 0;
            int i = 0;
            // The last row of the list is not added in; it receives the column sums of all rows
            // before it.
            foreach (var tr in goodsList.Rows())
            {
                i++;
                if (i == goodsList.RowCount()) // 同时会处理没有行的情况
                {
                    tr.Field("settle_num").Value = settle_num.ToGoodsNum();
                    tr.Field("invoice_num").Value = invoice_num.ToGoodsNum();
                    tr.Field("total_amount").Value = sum_total.ToAmount();
                    tr.Field("tax_total_amount").Value = sum_tax_total.ToAmount();
                    tr.Field("expect_num2").Value = exceptNum.ToGoodsTrimNum();
                    break;
                }

                sum_tax += tr.Field("total_tax_amount").DecimalValue;
                sum_total += tr.Field("total_amount").DecimalValue;
                sum_tax_total += tr.Field("tax_total_amount").DecimalValue;
                settle_num += tr.Field("settle_num").DecimalValue;
                invoice_num += tr.Field("invoice_num").DecimalValue;
                exceptNum += tr.Field("expect_num2").DecimalValue;
            }
            // The header takes the pre-tax, after-tax and tax sums, and total cost is rebuilt from
            // them.
            this.purchaseSettleInfo.Field("goods_amount").Value = sum_total.ToAmount();
            this.purchaseSettleInfo.Field("tax_goods_amount").Value = sum_tax_total.ToAmount();
            this.purchaseSettleInfo.Field("tax_amount").Value = sum_tax.ToAmount();
            this.CalTotalCost();
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            // saveType is 0 for save, 1 for submit, 2 for check and 3 for check and pay.
            // SaveSettleOrder passes it to the save call and applies the payment checks only for
            // 3.
            this.SaveSettleOrder(0);
        }

        [Htmlayout.Click("#btn_submit")]
        private void OnClickSubmit()
        {
            this.SaveSettleOrder(1);
        }

        [Htmlayout.Click("#btn_check")]
        private void OnClickCheck()
        {
            SaveSettleOrder(2);
        }

        [Htmlayout.Click("#btn_check_pay")]
        private void OnClickCheckPay()
        {
            SaveSettleOrder(3);
        }

        [Htmlayout.Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears the header fields, provider and all goods rows, and removes the selected mark
            // from body, returning to a new settlement; the button is hidden in edit mode.
            this.purchaseSettleInfo.Field("provider_name").SetValue(string.Empty);
            this.purchaseSettleInfo.Field("logistics_id").SetValue(0);
            this.purchaseSettleInfo.Field("logistics_no_list").SetValue(string.Empty);
            this.purchaseSettleInfo.Field("warehouse_id").SetValue(0);
            this.purchaseSettleInfo.Field("invoice_type").SetValue(0);
            this.purchaseSettleInfo.Field("invoice_no").SetValue(string.Empty);
            this.purchaseSettleInfo.Field("goods_amount").SetValue(0);
            this.purchaseSettleInfo.Field("tax_amount").SetValue(0);
            this.purchaseSettleInfo.Field("tax_goods_amount").SetValue(0);
            this.purchaseSettleInfo.Field("post_fee").SetValue(0);
            this.purchaseSettleInfo.Field("other_total").SetValue(0);
            this.purchaseSettleInfo.Field("total_cost").SetValue(0);
            this.purchaseSettleInfo.Field("pay_amount").SetValue(0);
            this.purchaseSettleInfo.Field("use_amount").SetValue(0);
            this.purchaseSettleInfo.Field("remark").SetValue(string.Empty);
            this.providerId = 0;
            this.goodsList.ListViewClear();
            Q("body").RemoveAttr("selected");
        }

        /// <summary>
        /// Recomputes the totals at once while the list has fewer than 100 child elements. Larger
        /// lists only get the changed mark on the header, and the totals are recalculated later by
        /// OnClickCalcData or by SaveSettleOrder when it finds the mark. The row argument is not
        /// read.
        /// </summary>
        private void TryRefresh(Htmlayout.Element tr)
        {
            // 如果超过100行
            if (goodsList.ChildrenCount < 100)
            {
                RefreshSettleOrder();
            }
            else
            {
                purchaseSettleInfo.SetAttr("changed");
            }
        }

        private void SaveSettleOrder(int saveType)
        {
            // A new settlement needs chosen orders; editing a stored one (args non-zero) skips
            // this check.
            if (args == 0 && this.providerId == 0)
            {
                Alert("请选择采购单");
                return;
            }

            decimal sumTax = purchaseSettleInfo.Field("tax_amount").DecimalValue;
            // Any tax on the settlement requires an invoice type.
            if (sumTax != 0 && purchaseSettleInfo.Field("invoice_type").IntegerValue == 0)
            {
                Alert("请选择发票类型");
                return;
            }

            // A recalculation left pending by TryRefresh runs first so that the checks below see
            // current totals.
            if (purchaseSettleInfo.AttrExists("changed"))
            {
                this.OnClickCalcData();
            }

            decimal goodsAmount = purchaseSettleInfo.Field("goods_amount").DecimalValue;
            if (goodsAmount == 0)
            {
                if (!Confirm("货品总额为0,是否继续操作？"))
                {
                    return;
                }
            }

            decimal taxGoodsAmount = purchaseSettleInfo.Field("tax_goods_amount").DecimalValue;
            decimal otherFee = purchaseSettleInfo.Field("other_total").DecimalValue;
            // For example, after-tax goods of 100 with an other fee of -120 are refused.
            if (otherFee < 0 && otherFee + taxGoodsAmount < 0)
            {
                Alert("其他费用金额不能大于税后金额");
                return;
            }

            // The header values go into two maps: settlement fields, and the account, receipt and
            // payment fields that are passed separately to the save call.
            Dictionary<string, object> settle = purchaseSettleInfo.Fields(
                false,
                "logistics_id",
                "goods_amount",
                "tax_amount",
                "invoice_type",
                "invoice_no",
                "post_fee",
                "other_total",
                "warehouse_id",
                "logistics_no_list",
                "remark");

            Dictionary<string, object> receipt = purchaseSettleInfo.Fields(
                false,
                "account_id",
                "receipt_id",
                "pay_amount",
                "use_amount");
            // Only check-and-pay validates payments. The prepaid amount used may not exceed the
            // available prepaid balance, and prepaid used plus payment may not exceed total cost,
            // so 300 + 800 against 1000 is refused.
            if (saveType == 3)
            {
                if (receipt["use_amount"].ToDecimal(0).CompareTo(purchaseSettleInfo.Field("prepaid_amount").DecimalValue) > 0)
                {
                    Alert("使用预付款大于可用预付款");
                    return;
                }
                if ((receipt["use_amount"].ToDecimal(0) + receipt["pay_amount"].ToDecimal(0)).CompareTo(purchaseSettleInfo.Field("total_cost").DecimalValue) > 0)
                {
                    Alert("付款金额大于应付金额");
                    return;
                }
            }
            settle["provider_id"] = this.providerId; // 供应商ID

            // 获取邮费开关
            bool isSharePostFee = Q("[field='is_share_post_fee']").BoolValue;
            settle["is_share_post_fee"] = isSharePostFee;
            // 获取其他费用开关
            bool isSharedDiscount = Q("[field='is_share_other']").BoolValue;
            settle["is_share_other"] = isSharedDiscount;

            List<Dictionary<string, object>> settleDetails = new List<Dictionary<string, object>>();
            bool isTaxNormal = true;
            // Unlike the share methods, this loop skips rows without spec_id and continues
            // scanning.
            foreach (var tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0)
                {
                    continue;
                }

                // Any failed row check stops the save, and the quantity checks also select the
                // offending row and scroll to it.
                if (tr.Field("discount").DecimalValue <= 0)
                {
                    Alert(tr.Field("spec_no").StringValue + "折扣需要大于0");
                    return;
                }

                decimal settleNum = tr.Field("settle_num").DecimalValue;
                if (settleNum <= 0)
                {
                    Alert("结算数量不能为0");
                    this.goodsList.UnselectAll();
                    tr.ScrollToView().SetState(Htmlayout.ElementState.STATE_CHECKED, 0U, true);
                    return;
                }

                decimal expectNum = tr.Field("expect_num2").DecimalValue;
                if (settleNum > expectNum)
                {
                    Alert("结算数量不能超过可结算数量");
                    this.goodsList.UnselectAll();
                    tr.ScrollToView().SetState(Htmlayout.ElementState.STATE_CHECKED, 0U, true);
                    return;
                }

                decimal expectNormalNum = tr.Field("expect_normal_num2").DecimalValue;
                decimal settleNormalNum = tr.Field("settle_normal_num").DecimalValue;
                if (settleNormalNum > expectNormalNum)
                {
                    Alert("结算数量[非残品]不能超过可结算数量[非残品]");
                    this.goodsList.UnselectAll();
                    tr.ScrollToView().SetState(Htmlayout.ElementState.STATE_CHECKED, 0U, true);
                    return;
                }
                if (settleNormalNum > settleNum)
                {
                    Alert("结算数量[非残品]不可超过结算数量");
                    this.goodsList.UnselectAll();
                    tr.ScrollToView().SetState(Htmlayout.ElementState.STATE_CHECKED, 0U, true);
                    return;
                }
                // The defective part, settle_num minus settle_normal_num, may not exceed
                // expect_num2 minus expect_normal_num2. For example, 10 expected with 8 normal
                // allows 2 defective, so settling 9 with 6 normal (3 defective) is refused.
                if (expectNum - expectNormalNum < settleNum - settleNormalNum)
                {
                    Alert("结算数量[残品]不可超过预期残品数量");
                    this.goodsList.UnselectAll();
                    tr.ScrollToView().SetState(Htmlayout.ElementState.STATE_CHECKED, 0U, true);
                    return;
                }

                // taxDiffCheck still runs on every row after the first failure so that each
                // offending row gets marked invalid, while isTaxNormal stays false.
                if (isTaxNormal)
                {
                    isTaxNormal = taxDiffCheck(tr);
                }
                else
                {
                    taxDiffCheck(tr);
                }

                Dictionary<string, object> item = tr.Fields(
                    true,
                    "purchase_id",
                    "spec_id",
                    "base_unit_id",
                    "unit_id",
                    "unit_ratio",
                    "settle_num",
                    "settle_normal_num",
                    "invoice_num",
                    "stockin_price",
                    "price",
                    "discount",
                    "tax_rate",
                    "tax_price",
                    "total_tax_amount",
                    "total_amount",
                    "share_post_fee",
                    "share_other",
                    "remark",
                    "batch_id",
                    "expire_date");
                settleDetails.Add(item);
            }
            // Price differences only ask for confirmation and do not stop the save.
            if (!isTaxNormal)
            {
                if (!Confirm("含税单价与业务单差额大于" + diffRate + "%（已标红），是否继续？"))
                {
                    return;
                }
            }

            if (settleDetails.Count == 0)
            {
                Alert("结算单无货品");
                return;
            }

            // The settlement id from args, both header maps, the row list and saveType go to one
            // save call, after which the dialog closes with IDOK.
            DB.Call("finance.settle.Purchase.save", args, settle, settleDetails, receipt, saveType);
            this.EndDialog(IDOK);
        }

        /// <summary>
        /// Passes when the check is off or tax_price equals the stored baseline. A baseline of 0
        /// fails outright instead of being divided by. Otherwise the relative difference is rounded
        /// with ToAmount and then turned into a percent: baseline 100 and tax_price 110 give 10,
        /// which fails a diffRate of 5 and marks the row invalid.
        /// </summary>
        private bool taxDiffCheck(Htmlayout.Element tr)
        {
            if (!diffCheck)
            {
                return true;
            }
            decimal orgTaxPrice = tr.GetData("org_tax_price", "0").ToDecimal(0);
            decimal taxPrice = tr.Field("tax_price").DecimalValue;
            if (orgTaxPrice == taxPrice)
            {
                return true;
            }
            if (orgTaxPrice == 0)
            {
                tr.SetAttr("invalid");
                return false;
            }
            decimal sub = Math.Abs(taxPrice - orgTaxPrice);
            decimal rate = (sub / orgTaxPrice).ToAmount().ToDecimal(0) * 100;
            if (rate > diffRate)
            {
                tr.SetAttr("invalid");
                return false;
            }
            return true;
        }

        [Htmlayout.MouseClick("#opt_provider,#opt_last_price,#opt_last_second_price,#opt_low_price,#opt_planned_cost,#opt_avg_cost")]
        private void OnClickPrice(Htmlayout.Element e)
        {
            List<int> specIds = new List<int>();
            int warehouseId = Q("#purchase_order_info").Field("warehouse_id").IntegerValue;
            // Spec ids are gathered in list order from rows that are not deleted, not headers and
            // not inside tfoot.
            Q("#goods_list").ForEach(element =>
            {
                if (element.Parent.Test("tfoot"))
                {
                    return;
                }
                specIds.Add(element.GetData("spec_id", 0));
            }, "tr:not([deleted]):not(.header):not(.tfoot)");
            if (specIds.Count <= 0)
            {
                return;
            }
            string id = e.Attr("id");
            int mode = 0;
            // The clicked option's id picks the price source mode sent to the lookup: provider 1,
            // last price 2, second-to-last 3, lowest 4, planned cost 5, average cost 6, and 1 for
            // any other id.
            switch (id)
            {
                case "opt_provider":
                    mode = 1;
                    break;
                case "opt_last_price":
                    // 最近一次
                    mode = 2;
                    break;
                case "opt_last_second_price":
                    // 倒数第2次采购
                    mode = 3;
                    break;
                case "opt_low_price":
                    // 当前最低
                    mode = 4;
                    break;
                case "opt_planned_cost":
                    // 计划成本
                    mode = 5;
                    break;
                case "opt_avg_cost":
                    // 批次加权均价
                    mode = 6;
                    break;
                default:
                    // 当前供应商
                    mode = 1;
                    break;
            }
            // The lookup returns one row keyed by spec id as text. Each price is multiplied by the
            // row's unit_ratio, so 5 with ratio 12 becomes 60, and is applied through
            // OnPriceChange.
            IDictionary<string, object> priceMap = DB.Row("finance.settle.Purchase.getPriceBySpec", specIds, mode, providerId, warehouseId);
            int count = 0;
            Q("#goods_list").ForEach(element =>
            {
                // Rows are updated until as many rows as gathered spec ids have been handled.
                if (count == specIds.Count)
                {
                    return;
                }
                decimal unitRatio = element.Field("unit_ratio").DecimalValue;
                decimal price = unitRatio * priceMap[element.GetData("spec_id", 0).ToString()].ToDecimal(0);
                element.Field("price").SetValue(price.ToAmount(), true);
                this.OnPriceChange(element.Field("price"));
                count++;
            }, "tr:not([deleted]):not(.header)");
        }

        [Htmlayout.Click("[import_code=purchase_goods_price] button")]
        private void OnImportGoodsPirce(Htmlayout.Element btn, Htmlayout.BehaviorArguments evt)
        {
            // Rows without an error message are applied to every goods row with the same spec_id
            // through OnPriceChange. The others are listed in an error window, which is shown
            // instead of the completion message.
            RowSet rows = Q("[import_code=purchase_goods_price]").importQuery("finance.settle.Purchase.purchaseGoodsPrice", false);
            if (rows == null)
            {
                return;
            }
            List<int> specIdList = new List<int>();
            List<Row> successList = new List<Row>();
            List<Dictionary<string, object>> errorMaps = new List<Dictionary<string, object>>();
            foreach (var row in rows)
            {
                string errorMessage = row["error_message"].ToString();
                if (string.IsNullOrEmpty(errorMessage))
                {
                    successList.Add(row);
                    specIdList.Add((row["spec_id"]).ToInteger());
                }
                else
                {
                    Dictionary<string, object> errorInfo = new Dictionary<string, object>();
                    errorInfo.Add("spec_id", (row["spec_id"]).ToInteger());
                    errorInfo.Add("spec_no", row["spec_no"].ToString());
                    errorInfo.Add("error", errorMessage);
                    errorMaps.Add(errorInfo);
                }
            }
            foreach (var row in successList)
            {
                foreach (var tr in Q("#goods_list").Rows())
                {
                    if (tr.GetData("spec_id", 0).ToString().Equals(row["spec_id"].ToString()))
                    {
                        tr.Field("price").SetValue(row["price"].ToDecimal(0).ToAmount(), true);
                        OnPriceChange(tr.Field("price"));
                    }
                }
            }
            if (errorMaps.Count > 0)
            {
                // The window is kept in errorWin so that OnUnload can close it.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() { Title = "导入失败货品", Head = new TupleList() { { "spec_no", "商家编码" }, { "error", "错误原因" } }, Rows = errorMaps });
            }
            else
            {
                Alert("导入完成");
            }
        }

        protected override void OnUnload()
        {
            // Closes the import error window, if one was opened, together with this dialog.
            if (errorWin != null)
            {
                errorWin.EndDialog(IDCANCEL);
            }
        }

        private void LoadPriceConfig(Htmlayout.Element tr)
        {
            // Mode 1 disables tax_price and gives it the readonly class, mode 2 does the same to
            // dis_price, and any other value leaves both editable; callers run this for each row
            // after binding.
            switch (calculatePrice)
            {
                case 1:
                    tr.Field("tax_price").SetAttr("class", "readonly", true).SetState(Htmlayout.ElementState.STATE_DISABLED, 0U, true);
                    break;
                case 2:
                    tr.Field("dis_price").SetAttr("class", "readonly", true).SetState(Htmlayout.ElementState.STATE_DISABLED, 0U, true);
                    break;
                default:
                    break;
            }
        }
    }
}
