/*
 * Edits a purchase-return settlement in one window: the header element holds provider, logistics,
 * amounts and remark, and the goods table holds one row per return detail with quantity, unit
 * ratio, prices and tax. Rows are bound from args on load, rebuilt from return orders picked in a
 * modal selection window, or appended from further picks without duplicates; each new row gets its
 * price editors locked according to calculatePrice and keeps its starting tax price as
 * org_tax_price. Editing quantity, price, total, tax rate or tax price recomputes that row's
 * linked values, then the header totals, which are deferred when the table is large. Saving
 * validates the rows, compares tax prices with their starting values, and passes header and
 * details on with a save-or-submit flag.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/purchase_return.html", Title = "采购退货结算",
        Style = (Style)0x42010000, Width = 540, Height = 320)]
    class PurchaseReturnSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Provider of the rows in the table, where 0 means none is chosen yet. It is set on load
        /// and on selection and cleared by reset, and both adding goods and saving refuse to go on
        /// while it is 0 (saving only when args is also 0).
        /// </summary>
        private int providerId = 0;
        /// <summary>
        /// Holds either -1 or 0, because the only assignments are -1 and a settle quantity already
        /// known to be 0. OnTotalAmountChange uses it to skip every second total-amount event on a
        /// zero-quantity row.
        /// </summary>
        private decimal lastAmount = -1;

        [Bind("#purchase_return_info")]
        Element returnSettleInfo;
        [Bind("#goods_list")]
        Element goodsList;

        /* 0:按最后进价， 1:按税后单价， 2:按零售价， 3:按差价百分比*/
        int calculatePrice;
        /* 含税单价与业务单据的差额检查 */
        bool diffCheck = false;
        /* 含税单价与业务单据的差额率 */
        int diffRate = 0;

        /// <summary>
        /// Thin wrappers, so row and header lookups read the same way as the window-level Field
        /// calls.
        /// </summary>
        Element Field(Element e, string name) { return e.Field(name); }
        Dictionary<string, object> Fields(Element e, bool searchAttr, params string[] fields) { return e.Fields(searchAttr, fields); }

        protected override void OnLoad()
        {
            var cfg = DB.Cfg.GetBatch("fa_settle_price_check", "fa_settle_price_check_diff",
                "fa_settle_price_check_window", "purchase_order_price_calculate_type");

            // These values come from configuration and are read once per window. Defaults apply
            // when an entry is missing: calculatePrice 1, no tax-price check, and a 0% allowed
            // difference.
            this.calculatePrice = cfg.GetValue("purchase_order_price_calculate_type", 1).ToInteger();
            this.diffCheck = cfg.GetValue("fa_settle_price_check", false).ToBool();
            this.diffRate = cfg.GetValue("fa_settle_price_check_diff", 0).ToInteger();

            string checkWindow = cfg.GetValue("fa_settle_price_check_window", string.Empty).ToString();
            // The tax-price difference check stays on only when the window setting text contains
            // the character "2"; an empty setting therefore always turns it off.
            if (!checkWindow.Contains("2"))
            {
                diffCheck = false;
            }

            // With a positive args, both the header and the rows are bound from it. The rows are
            // not passed through FixUnit, so their unit data is kept as bound.
            if (args > 0)
            {
                this.returnSettleInfo.DbBind("finance.settle.PurchaseReturn.get", args);
                this.goodsList.DbBind("finance.settle.PurchaseReturn.getDetailAdapter", args);
                this.goodsList.ForEach(tr =>
                {
                    // The tax price as first bound becomes the baseline that taxDiffCheck later
                    // compares against when saving.
                    tr.SetData("org_tax_price", this.Field(tr, "tax_price").DecimalValue, true);
                    LoadPriceConfig(tr);
                }, "tr:not(.header)");
                this.providerId = returnSettleInfo.GetData("provider_id", 0);

                // The "selected" attribute on body is set whenever rows are present and removed
                // only by reset. On load the reset button is also hidden, so the provider chosen
                // here cannot be cleared.
                this.Q("body").SetAttr("selected", string.Empty, true);
                this.Q("#btn_reset").SetStyleAttr("display", "none", true);
            }
            this.Maximize();
        }

        [Click("#btn_select")]
        private void OnClickSelect()
        {
            // Multiple returns may be picked here with no provider filter, so provider consistency
            // is checked after the dialog closes.
            var param = new PurchaseReturnSelectParams
            {
                Multiple = true,
                Settleable = true,
            };
            if (this.DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, param, null) != IDOK)
            {
                return;
            }
            if (param.PurchaseReturnList.Count == 0)
            {
                return;
            }
            // Provider, name and logistics are taken from the first picked order before the loop
            // runs. When a later order has another provider, the loop stops with an alert before
            // the remark is written and before the rows are rebound.
            this.providerId = param.PurchaseReturnList[0].ProviderId;
            this.Field("provider_name").Value = param.PurchaseReturnList[0].ProviderName;
            this.Field("logistics_id").Value = param.PurchaseReturnList[0].LogisticsId;

            var idList = new List<int>();
            var remarkList = new List<string>();
            foreach (var returnInfo in param.PurchaseReturnList)
            {
                if (returnInfo.ProviderId != this.providerId)
                {
                    Alert("供货商不一致,请选择同一供货商的采购退货单");
                    return;
                }
                idList.Add(returnInfo.ReturnId);
                if (!string.IsNullOrEmpty(returnInfo.Remark))
                {
                    remarkList.Add(returnInfo.Remark);
                }
            }
            // Remarks are joined in the order they were picked, and empty ones are skipped, e.g.
            // "A", "" and "B" give "A - B".
            this.Field("remark").Value = string.Join(" - ", remarkList);
            // This replaces the whole table with the details of the picked orders. Each row is
            // then normalised by FixUnit, which also records its baseline tax price, before the
            // header totals are summed.
            goodsList.DbBind("finance.settle.PurchaseReturn.getDetailByReturnAdapter", idList);
            goodsList.ForEach(tr =>
            {
                FixUnit(tr);
                LoadPriceConfig(tr);
            }, "tr:not(.header)");
            RefreshSettleOrder();
            this.Q("body").SetAttr("selected", string.Empty, true);
        }

        [Click("#btn_add_goods")]
        private void OnClickAdd()
        {
            // Extra orders are filtered to the current provider, so a provider must already be set
            // by load or by a selection.
            if (this.providerId == 0)
            {
                Alert("未知供应商");
                return;
            }
            var param = new PurchaseReturnSelectParams
            {
                Multiple = true,
                Settleable = true,
                ProviderId = this.providerId
            };
            if (this.DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, param, null) != IDOK)
            {
                return;
            }
            if (param.PurchaseReturnList.Count == 0)
            {
                return;
            }
            var existingRemarks = this.Field("remark").StringValue;
            var idList = new List<int>();
            foreach (var returnOrder in param.PurchaseReturnList)
            {
                idList.Add(returnOrder.ReturnId);
                var remark = returnOrder.Remark;
                // A remark is appended only when the text already in the field does not contain
                // it, so a remark that is a substring of an existing one is skipped. For example,
                // existing "AB" plus a new "A" stays "AB", while a new "C" gives "AB - C".
                if (!string.IsNullOrEmpty(remark) && !existingRemarks.Contains(remark))
                {
                    if (!string.IsNullOrEmpty(existingRemarks))
                    {
                        existingRemarks += " - ";
                    }
                    existingRemarks += remark;
                }
            }
            this.Field("remark").Value = existingRemarks;

            var detailRows = DB.Rows("finance.settle.PurchaseReturn.getDetailByReturnAdapter", idList);
            var templateTr = Q("#goods_list_temp > tr");
            Element lastTr = null;
            foreach (var detailRow in detailRows)
            {
                var returnId = detailRow["return_id"].ToInteger();
                var specId = detailRow["spec_id"].ToInteger();
                var defect = detailRow["defect"].ToInteger();
                var batchId = detailRow["batch_id"].ToInteger();
                var expireDate = detailRow["expire_date"].ToString();
                // A detail row counts as a duplicate when return, spec, defect, batch and expiry
                // date all match. Matching rows are left untouched, so their edited quantities and
                // prices survive the addition.
                var tr = this.goodsList.Q(string.Format("tr[data-return_id={0}][data-spec_id={1}][data-defect={2}][data-batch_id={3}][data-expire_date='{4}']",
                    returnId, specId, defect, batchId, expireDate));
                if (tr == null)
                {
                    // New rows are cloned from the hidden template row and appended before they
                    // are bound, so FixUnit and LoadPriceConfig act on an element that is already
                    // in the table.
                    tr = templateTr.Clone();
                    this.goodsList.Append(tr, true);
                    tr.Bind(detailRow, "rec_id", "finance.settle.PurchaseReturn.getDetailByReturnAdapter");
                    FixUnit(tr);
                    LoadPriceConfig(tr);
                    lastTr = tr;
                }
            }
            // Only the last newly added row is checked and scrolled into view. When every picked
            // detail was already present, the selection stays as it was.
            if (lastTr != null)
            {
                goodsList.UnselectAll();
                lastTr.ScrollToView(false, false).SetState(ElementState.STATE_CHECKED, 0, true);
            }
            RefreshSettleOrder();
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            if (this.goodsList.NoneSelectedRow())
            {
                Alert("请选择要删除的货品");
                return;
            }

            if (!Confirm("确定删除所选的行吗?"))
            {
                return;
            }
            // Every checked row is destroyed, and then the header totals are recomputed or flagged
            // for later without marking any row.
            this.goodsList.FindAll("tr:checked").ForEach(tr =>
            {
                tr.Destroy(true, true);
            });
            TryRefresh();
        }

        [EditValueChanged("[field=settle_num]")]
        private void OnInvoiceNumChange(Element td)
        {
            var tr = td.SelectParent("tr");
            var invoiceNum = td.DecimalValue;
            // A quantity change keeps both unit prices and rescales both amounts, e.g. price 10,
            // tax price 11.3 and quantity 4 give 40 and 45.2.
            this.Field(tr, "total_amount").Value = (Field(tr, "price").DecimalValue * invoiceNum).ToAmount(); ;
            this.Field(tr, "tax_amount").Value = (Field(tr, "tax_price").DecimalValue * invoiceNum).ToAmount(); ;
            TryRefresh(tr);
        }

        /// <summary>
        /// Checks the row against the quantity still open for settlement. When quantity times unit
        /// ratio differs from expect_num, the row falls back to the base unit: ratio 1, no
        /// auxiliary unit, unit_id 0, quantity equal to expect_num, and price taken from
        /// expect_price. For example, quantity 3 at ratio 12 against 40 expected becomes quantity
        /// 40 at ratio 1.
        /// </summary>
        private void FixUnit(Element tr)
        {
            var settleNum = this.Field(tr, "settle_num").DecimalValue;
            var unitRatio = this.Field(tr, "unit_ratio").DecimalValue;
            var expectNum = this.Field(tr, "expect_num").DecimalValue;
            var price = this.Field(tr, "price").DecimalValue;
            var taxRate = this.Field(tr, "tax_rate").DecimalValue;
            var taxPrice = this.Field(tr, "tax_price").DecimalValue;
            if(settleNum * unitRatio != expectNum)
            {
                this.Field(tr, "unit_ratio").SetValue(1M);
                this.Field(tr, "aux_unit_name").SetValue("无");
                tr.SetData("unit_id", 0);
                settleNum = expectNum;
                this.Field(tr, "expect_num2").SetValue(settleNum.ToGoodsTrimNum());
                this.Field(tr, "settle_num").SetValue(settleNum.ToGoodsNum());
                price = this.Field(tr, "expect_price").DecimalValue;
                // The tax rate is used as a fraction, so price 10 at rate 0.13 gives a tax price
                // of 11.3.
                taxPrice = price * (1 + taxRate);
                this.Field(tr, "expect_price2").SetValue(price.ToAmount());
                this.Field(tr, "price").SetValue(price.ToAmount());
                this.Field(tr, "tax_price").SetValue(taxPrice.ToAmount(), true);
            }
            
            var totalAmount = (price * settleNum).ToAmount();
            this.Field(tr, "total_amount").SetValue(totalAmount);
            var taxAmount = (taxPrice * settleNum).ToAmount();
            this.Field(tr, "tax_amount").SetValue(taxAmount);
            tr.Update(true);
            // The baseline is recorded after any fallback, so the diff check compares against the
            // tax price this method produced.
            tr.SetData("org_tax_price", this.Field(tr, "tax_price").DecimalValue, true);
        }

        [Event("#purchase_return_info[changed] [dyn_calc]", 1u, 65540u)]
        private void OnClickCalcData()
        {
            RefreshSettleOrder();
            returnSettleInfo.RemoveAttr("changed");
        }

        [EditValueChanged("[field=price]")]
        private void OnPriceChange(Element td)
        {
            var tr = td.SelectParent("tr");
            var price = td.DecimalValue;
            var settleNum = this.Field(tr, "settle_num").DecimalValue;
            var taxRate = this.Field(tr, "tax_rate").DecimalValue;
            var taxPrice = (price * (1 + taxRate)).ToAmount().ToDecimal(0);
            this.Field(tr, "tax_price").Value = taxPrice;
            this.Field(tr, "total_amount").Value = (price * settleNum).ToAmount();
            this.Field(tr, "tax_amount").Value = (taxPrice * settleNum).ToAmount();
            TryRefresh(tr);
            tr.RemoveAttr("invalid", true);
        }

        [EditValueChanged("[field=total_amount]")]
        private void OnTotalAmountChange(Element td)
        {
            var tr = td.SelectParent("tr");
            var settleNum = this.Field(tr, "settle_num").DecimalValue;
            // Matches only while lastAmount is 0 after a zero-quantity alert. That event is
            // swallowed and lastAmount returns to -1, so zero-quantity events alternate between
            // showing the alert and being ignored.
            if(settleNum == lastAmount)
            {
                lastAmount = -1;
                return;
            }
            

            // Returning here also guards the division below against a zero quantity.
            if (settleNum == 0)
            {
                lastAmount = settleNum;
                Alert("结算数量不能为0");
                return;
            }
            var taxRate = this.Field(tr, "tax_rate").DecimalValue;
            var totalAmount = td.DecimalValue;
            var price = (totalAmount / settleNum).ToAmount().ToDecimal(0);
            this.Field(tr, "price").Value = price;
            var taxPrice = (price * (1 + taxRate)).ToAmount().ToDecimal(0);
            this.Field(tr, "tax_price").Value = taxPrice;
            this.Field(tr, "tax_amount").Value = (taxPrice * settleNum).ToAmount();
            TryRefresh(tr);
            tr.RemoveAttr("invalid", true);
        }

        [EditValueChanged("[field=tax_rate]")]
        private void OnTaxRateChange(Element td)
        {
            var tr = td.SelectParent("tr");
            var settleNum = this.Field(tr, "settle_num").DecimalValue;
            var taxRate = td.DecimalValue;
            // When calculatePrice is 1, the price stays fixed and the tax price and tax amount
            // follow the new rate, while total_amount is unchanged. In every other mode the tax
            // price stays fixed and the price and total follow, while tax_amount is unchanged and
            // the row's "invalid" mark is kept.
            if (calculatePrice == 1) /*按税后单价计算*/
            {
                var price = this.Field(tr, "price").DecimalValue;
                var taxPrice = (price * (1 + taxRate)).ToAmount().ToDecimal(0);
                this.Field(tr, "tax_price").Value = taxPrice;
                this.Field(tr, "tax_amount").Value = (taxPrice * settleNum).ToAmount();
                tr.RemoveAttr("invalid", true);
            }
            else
            {
                var taxPrice = this.Field(tr, "tax_price").DecimalValue;
                // For example, a tax price of 113 at rate 0.13 gives a price of 100.
                var price = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal(0);
                this.Field(tr, "price").Value = price;
                this.Field(tr, "total_amount").Value = (price * settleNum).ToAmount(); ;
            }
            TryRefresh(tr);
        }

        [EditValueChanged("[field=tax_price]")]
        private void OnTaxPriceChange(Element td)
        {
            var tr = td.SelectParent("tr");
            var taxPrice = td.DecimalValue;
            var settleNum = this.Field(tr, "settle_num").DecimalValue;
            var taxRate = this.Field(tr, "tax_rate").DecimalValue;
            var price = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal(0);
            this.Field(tr, "price").Value = price;
            this.Field(tr, "total_amount").Value = (price * settleNum).ToAmount();
            this.Field(tr, "tax_amount").Value = (taxPrice * settleNum).ToAmount();
            TryRefresh(tr);
            tr.RemoveAttr("invalid", true);
        }
        /// <summary>
        /// Sums every row's total and tax amounts into the header. An empty table gives 0 for both.
        /// </summary>
        private void RefreshSettleOrder()
        {
            var goodsAmount = 0.0M;
            var taxAmount = 0.0M;
            foreach (var tr in goodsList.Rows())
            {
                goodsAmount += this.Field(tr, "total_amount").DecimalValue;
                taxAmount += this.Field(tr, "tax_amount").DecimalValue;
            }
            this.Field(returnSettleInfo, "goods_amount").Value = goodsAmount.ToAmount();
            this.Field(returnSettleInfo, "tax_amount").Value = taxAmount.ToAmount();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears the header and the table and sets providerId back to 0. With args also 0,
            // saving then refuses until orders are selected again.
            this.Field(returnSettleInfo, "provider_name").SetValue(string.Empty, true);
            this.Field(returnSettleInfo, "logistics_id").SetValue(0, true);
            this.Field(returnSettleInfo, "logistics_no_list").SetValue(string.Empty, true);
            this.Field(returnSettleInfo, "goods_amount").SetValue(0, true);
            this.Field(returnSettleInfo, "tax_amount").SetValue(0, true);
            this.Field(returnSettleInfo, "post_fee").SetValue(0, true);
            this.Field(returnSettleInfo, "remark").SetValue(string.Empty, true);
            this.providerId = 0;
            goodsList.ListViewClear();
            Q("body").RemoveAttr("selected", true);
        }

        /// <summary>
        /// With fewer than 100 child elements in the table, the header is recomputed at once.
        /// Otherwise the header is only flagged "changed", and the recomputation is left to
        /// OnClickCalcData. A passed row is flagged "changed" in either case.
        /// </summary>
        private void TryRefresh(Element tr = null)
        {
            if (goodsList.ChildrenCount < 100)
            {
                RefreshSettleOrder();
            }
            else
            {
                returnSettleInfo.SetAttr("changed", string.Empty, true);
            }
            if (tr != null)
            {
                tr.SetAttr("changed", string.Empty, true);
            }
        }

        /// <summary>
        /// submit is passed through unchanged, 0 from the save button and 1 from the submit button.
        /// The checks run in order: an order is chosen, the zero-total confirmation, the per-row
        /// quantity limits, the tax-price difference confirmation, and finally that the table is
        /// not empty.
        /// </summary>
        private void SaveSettleOrder(int submit = 0)
        {
            if (this.args == 0 && this.providerId == 0)
            {
                Alert("请选择采购退货单");
                return;
            }

            var goodsAomunt = this.Field(returnSettleInfo, "goods_amount").DecimalValue;
            if (goodsAomunt == 0 && !Confirm("货品总额为0,是否继续操作？"))
            {
                return;
            }
            var headers = this.Fields(returnSettleInfo, false, "logistics_id", "goods_amount", "tax_amount", "post_fee",
                                            "invoice_type", "logistics_no_list", "remark");
            // provider_id comes from the window field, not from the header element, so it reflects
            // the last selection or load.
            headers["provider_id"] = this.providerId;
            var details = new List<Dictionary<string, object>>();

            bool diffCheckResult = true;
            foreach (var tr in goodsList.Rows())
            {
                var settleNum = this.Field(tr, "settle_num").DecimalValue;
                // The first row with a zero or negative quantity, or one above expect_num2, stops
                // the save. That row alone is checked and scrolled into view, so the user lands on
                // it.
                if (settleNum <= 0)
                {
                    Alert("结算数量不能为0");
                    goodsList.UnselectAll();
                    tr.ScrollToView(false, false).SetState(ElementState.STATE_CHECKED, 0, true);
                    return;
                }
                var expectNum = this.Field(tr, "expect_num2").DecimalValue;
                if (settleNum > expectNum)
                {
                    Alert("结算数量不能超过可结算数量");
                    goodsList.UnselectAll();
                    tr.ScrollToView(false, false).SetState(ElementState.STATE_CHECKED, 0, true);
                    return;
                }
                // taxDiffCheck is still called after the first failure because each call marks its
                // own row "invalid". This way every row over the limit is highlighted before the
                // single confirmation, not only the first one.
                if (diffCheckResult)
                {
                    diffCheckResult = this.taxDiffCheck(tr);
                }
                else
                {
                    this.taxDiffCheck(tr);
                }
                var detail = this.Fields(tr, true, "return_id", "spec_id", "defect", "base_unit_id", "unit_id",
                                            "unit_ratio", "settle_num", "price", "tax_rate", "tax_price", "total_amount",
                                            "tax_amount", "remark", "batch_id", "expire_date");
                details.Add(detail);
            }

            // 含税单价与业务单据的差额
            if (!diffCheckResult && !Confirm("税后单价与业务单差额大于" + diffRate + "%（已标红），是否继续？"))
            {
                return;
            }

            if (details.Count == 0)
            {
                Alert("结算单无货品");
                return;
            }
            // The window closes with 1 only after this call returns, so an exception leaves the
            // dialog open.
            DB.Call("finance.settle.PurchaseReturn.save", args, headers, details, submit);
            EndDialog(1);
        }

        /// <summary>
        /// Returns false and marks the row "invalid" when the current tax price moves more than
        /// diffRate percent from org_tax_price, or when the baseline is 0 and the price has
        /// changed. For example, a baseline of 10 and a price of 11.5 give a ratio of 0.15, which
        /// becomes 15; with diffRate 10 the row is marked. With the check disabled, or with equal
        /// prices, it always returns true.
        /// </summary>
        private bool taxDiffCheck(Element tr)
        {
            if (!this.diffCheck)
            {
                return true;
            }
            var org_tax_price = tr.GetData("org_tax_price", "0").ToDecimal(0);
            var tax_price = this.Field(tr, "tax_price").DecimalValue;
            if (org_tax_price == tax_price)
            {
                return true;
            }
            if (org_tax_price == 0)
            {
                tr.SetAttr("invalid", string.Empty, true);
                return false;
            }
            var diff_abs = Math.Abs(tax_price - org_tax_price);
            var diff_percent = (diff_abs / org_tax_price).ToAmount().ToDecimal(0) * 100;
            if (diff_percent > this.diffRate)
            {
                tr.SetAttr("invalid", string.Empty, true);
                return false;
            }
            else
            {
                return true;
            }
        }

        [MouseClick("#opt_provider,#opt_last_price,#opt_last_second_price,#opt_low_price,#opt_planned_cost,#opt_avg_cost")]
        private void OnClickPrice(Element e)
        {
            var specIds = new List<int>();
            // With per-warehouse costing on, the warehouse of the first data row is sent for every
            // spec. Otherwise 0 is sent.
            bool useMultipleWarehouse = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
            var warehouseId = 0;
            if (useMultipleWarehouse)
            {
                var firstTr = Q("#goods_list").FindFirst("tr:not([deleted]):not(.header):not(.tfoot)");
                if (firstTr != null)
                {
                    warehouseId = firstTr.GetData("warehouse_id", 0);
                }
            }

            // Spec ids are collected in table order, skipping deleted, header and footer rows. A
            // table with no such rows ends the method before any lookup.
            Q("#goods_list").ForEach(element =>
            {
                if (element.Parent.Test("tfoot"))return;
                specIds.Add(element.GetData("spec_id", 0));
            }, "tr:not([deleted]):not(.header):not(.tfoot)");

            if (specIds.Count <= 0) return;
            var attr = e.Attr("id");
            int type = 0;
            // Each price option id maps to a type code from 1 to 6 in the order listed in the
            // attribute. Any other id falls back to 1.
            switch (attr)
            {
                case "opt_provider":
                    type = 1;
                    break;
                case "opt_last_price":
                    type = 2;
                    break;
                case "opt_last_second_price":
                    type = 3;
                    break;
                case "opt_low_price":
                    type = 4;
                    break;
                case "opt_planned_cost":
                    type = 5;
                    break;
                case "opt_avg_cost":
                    type = 6;
                    break;
                default:
                    type = 1;
                    break;
            }
            var priceMap = DB.Row("finance.settle.Purchase.getPriceBySpec", specIds, type, providerId, warehouseId);
            int count = 0;
            // This pass repeats the row selector without the footer filter, so the counter stops
            // it after as many rows as ids were collected.
            Q("#goods_list").ForEach(element =>
            {
                if (count == specIds.Count)
                {
                    return;
                }
                var retio = this.Field(element, "unit_ratio").DecimalValue;
                var specId = element.GetData("spec_id", 0).ToString();
                // The looked-up price is per base unit and is scaled by the row's unit ratio, e.g.
                // ratio 12 at 2 gives 24. OnPriceChange then rebuilds the tax price and amounts
                // exactly as a manual edit would.
                var price = retio * priceMap[specId].ToDecimal(0);
                this.Field(element, "price").SetValue(price.ToAmount(), true);
                this.OnPriceChange(this.Field(element, "price"));
                count++;
            }, "tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// Only one of the two price editors is locked: in mode 1 the tax price is derived from the
        /// price, in mode 2 the price is derived from the tax price, and any other mode leaves both
        /// editable.
        /// </summary>
        private void LoadPriceConfig(Element tr)
        {
            switch (this.calculatePrice)
            {
                case 1:
                    this.Field(tr, "tax_price").SetAttr("class", "readonly", true)
                        .SetState(ElementState.STATE_DISABLED, 0, true);
                    break;
                case 2:
                    this.Field(tr, "price").SetAttr("class", "readonly", true)
                        .SetState(ElementState.STATE_DISABLED, 0, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// UID of the last apply-able editor in the goods table to lose focus. It is the source
        /// that the apply-to-all and apply-to-selected buttons copy from.
        /// </summary>
        uint lastChangeUid = 0;

        [LostFocus("#goods_list .appl")]
        private void OnApplyElementLostFocus(Element e)
        {
            // Only one editor carries the "appl" mark at a time: the previous one loses it before
            // the newly blurred editor gains it. A stale UID that no longer resolves is simply
            // skipped.
            var lastElement = Element.ElementByUID(this.Hwnd(true), this.lastChangeUid);
            if (lastElement != null)
            {
                lastElement.RemoveAttr("appl");
            }
            this.lastChangeUid = e.UID;
            e.SetAttr("appl", string.Empty);
        }

        [Click("#btn_apply_to_all")]
        private void OnClickApplyToAll()
        {
            var target = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (target == null) return;
            var changeAttr = target.Attr("field").ToString();
            // The remembered value is parsed as a decimal for numeric fields; a remark is applied
            // as its text.
            var val = target.Value.ToDecimal(0);
            goodsList.Rows().ForEach(element =>
            {
                RefreshRow(element, changeAttr, val);
            });
        }

        [MouseClick("#btn_apply_to_selected")]
        private void OnClickApplyToSelected()
        {
            // Same as apply-to-all, but limited to the rows currently selected.
            var target = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (target == null) return;
            var changeAttr = target.Attr("field").ToString();
            var val = target.Value.ToDecimal(0);
            goodsList.SelectedRows().ForEach(element =>
            {
                RefreshRow(element, changeAttr, val);
            });
        }
        /// <summary>
        /// Quantity, price and tax rate are written into the row and then passed to the same
        /// handler a manual edit would fire, so the dependent values and totals follow. A remark
        /// copies the source editor's text, and any other field name leaves the row unchanged.
        /// </summary>
        private void RefreshRow(Element tr, string changeAttr, decimal val)
        {
            switch (changeAttr)
            {
                case "settle_num":
                    this.Field(tr, changeAttr).SetValue(val, true);
                    OnInvoiceNumChange(Field(tr, changeAttr));
                    break;
                case "price":
                    this.Field(tr, changeAttr).SetValue(val, true);
                    OnPriceChange(Field(tr, changeAttr));
                    break;
                case "tax_rate":
                    this.Field(tr, changeAttr).SetValue(val, true);
                    OnTaxRateChange(Field(tr, changeAttr));
                    break;
                case "remark":
                    this.Field(tr, changeAttr).SetValue(Element.ElementByUID(Hwnd(true), lastChangeUid).StringValue, true);
                    break;
                default:
                    break;
            }
        }
    }
}
