/*
 * Settlement window for a stock transfer order. A positive args value loads an existing
 * settlement; otherwise the user picks a transfer order through the selection dialog.
 * transferSettleInfo holds the header and goodsList the item rows. Each row's total_cost is
 * cost_price × in_num, the header total_cost is the sum of the rows, and #total_cost shows header
 * total + post_cost + other_fee. The post fee or other fee can be apportioned over the rows by
 * amount, quantity or volume. Any rounding remainder goes to the last row. Save and submit gather
 * the header fields and rows, call finance.settle.Transfer.save and close the dialog.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds the class to its HTML view with a default 540x320 size; the window is maximized at the
    /// end of OnLoad.
    /// </summary>
    [Window(View = "finance/settle/transfer.html", Title = "调拨结算", Style = (Style)0x42010000, Width = 540, Height = 320)]
    class StockTransferSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Zero means no transfer order is chosen, and saving is refused then. It is set from
        /// loaded data or from the selection dialog, and cleared by reset.
        /// </summary>
        private int transferOrderId;

        [Bind("#transfer_order_info")]
        private Element transferSettleInfo;

        [Bind("#goods_list")]
        private Element goodsList;

        /// <summary>
        /// Type codes passed to the share methods. Any value other than POST_FEE takes the
        /// other-fee branch.
        /// </summary>
        private int POST_FEE = 1;
        private int DISCOUNT = 2;

        protected override void OnLoad()
        {
            // Editing an existing settlement: the header must be bound first, because the detail
            // query needs the from_warehouse_id read from the header data. The reset button is
            // hidden in this mode.
            if (args > 0)
            {
                transferSettleInfo.DbBind("finance.settle.Transfer.get", args);
                int fromWarehouseId = transferSettleInfo.GetData("from_warehouse_id", 0);
                goodsList.DbBind("finance.settle.Transfer.getDetail", args, fromWarehouseId);
                transferOrderId = transferSettleInfo.GetData("transfer_order_id", 0);
                Init();
                CalTotalCost();
                this.Q("#btn_reset").SetStyleAttr("display", "none", true);
            }
            // The last share type is restored from local config (default 0). The button takes that
            // option's text and select_type, and the matching option is hidden so the menu lists
            // only the alternatives.
            int shareType = LDB.Cfg.Get("account_settle_transfer_share_type", 0);
            this.Q("#btn_share").SetText(this.Q(string.Format("option[btn_share_type={0}]", shareType)).GetText(), true).SetAttr("select_type", shareType, true);
            this.Q(string.Format("option[btn_share_type={0}]", shareType)).SetStyleAttr("display", "none", true);
            int shareDiscountType = LDB.Cfg.Get("account_settle_transfer_share_discount_type", 0);
            this.Q("#btn_share_discount").SetText(this.Q(string.Format("option[btn_share_discount_type={0}]", shareDiscountType)).GetText(), true).SetAttr("select_type", shareDiscountType, true);
            this.Q(string.Format("option[btn_share_discount_type={0}]", shareDiscountType)).SetStyleAttr("display", "none", true);
            // Unchecked share boxes start with their type buttons disabled; the ButtonStateChanged
            // handlers toggle them later.
            bool isSharePostFee = this.Field("is_share_post_fee").BoolValue;
            if (!isSharePostFee)
            {
                this.Q("#btn_share_type").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            bool isShareOther = this.Field("is_share_other").BoolValue;
            if (!isShareOther)
            {
                this.Q("#btn_share_discount_type").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            WindowExtension.Maximize(this);
        }

        private void Init()
        {
            // The selected attribute on body marks that a transfer is loaded; reset removes it.
            this.Q("body").SetAttr("selected", string.Empty, true);
        }

        [Click("#btn_select")]
        void OnClickSelect()
        {
            StockTransferSelectParams selectParams = new StockTransferSelectParams { Settleable = true };
            // Anything other than OK leaves the window unchanged.
            if (this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, selectParams, null) != IDOK) return;
            transferOrderId = selectParams.TransferId;
            this.Field("transfer_no").SetValue(selectParams.TransferNo, true);
            this.Field("from_warehouse_id").SetValue(selectParams.FromWarehouseId, true);
            this.Field("to_warehouse_id").SetValue(selectParams.ToWarehouseId, true);
            // The post fee is fetched separately and formatted through ModelUtils.ToAmount before
            // it goes into the header.
            object postFee = DB.Call("finance.settle.Transfer.getPostFee", transferOrderId);
            transferSettleInfo.Field("post_cost").SetValue(ModelUtils.ToAmount(postFee), true);
            goodsList.DbBind("finance.settle.Transfer.getDetailListByTransferId", selectParams.TransferId);
            Init();
            // Passing true recomputes every row total from price × in_num before the sums, because
            // the freshly bound rows may not carry totals.
            RefreshSettleOrder(true);
            CalTotalCost();
        }

        [EditValueChanged("#goods_list [field=cost_price]")]
        void OnCostPriceChange(Element td)
        {
            // The row total is price × in_num, so 2.5 × 4 gives 10 before formatting; TryRefresh
            // then decides whether the header is updated now.
            Element tr = td.SelectParent("tr", 0);
            decimal costPrice = td.DecimalValue;
            tr.Field("total_cost").Value = ModelUtils.ToAmount(costPrice * tr.Field("in_num").DecimalValue);
            TryRefresh(tr);
        }

        /// <summary>
        /// With refreshAll false the rows' existing total_cost values are only summed; true first
        /// rewrites each one from cost_price × in_num. Either way the header total and grand total
        /// are updated.
        /// </summary>
        private void RefreshSettleOrder(bool refreshAll)
        {
            decimal totalCost = 0;
            foreach (Element tr in goodsList.Rows())
            {
                if (refreshAll)
                {
                    tr.Field("total_cost").Value = ModelUtils.ToAmount(tr.Field("cost_price").DecimalValue * tr.Field("in_num").DecimalValue);
                }
                totalCost += tr.Field("total_cost").DecimalValue;
            }
            transferSettleInfo.Field("total_cost").Value = ModelUtils.ToAmount(totalCost);
            CalTotalCost();
        }

        private void TryRefresh(Element tr)
        {
            // For lists up to the limit (config default 100) each price edit recalculates the
            // totals at once. Larger lists only flag the header as changed, and OnClickCalcData
            // recalculates later.
            int limit = DB.Cfg.Get("transfer_settle_detail_limit", 100);
            if (goodsList.ChildrenCount <= limit)
            {
                RefreshSettleOrder(false);
            }
            else
            {
                transferSettleInfo.SetAttr("changed", string.Empty, true);
            }
        }

        /// <summary>
        /// Fires only for a [dyn_calc] element while the header carries the changed flag. It
        /// recalculates from the current row totals and clears the flag.
        /// </summary>
        [Event("#transfer_order_info[changed] [dyn_calc]", 1u, 65540u)]
        void OnClickCalcData()
        {
            RefreshSettleOrder(false);
            transferSettleInfo.RemoveAttr("changed", true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }

        private void SaveSettleOrder(int submitType)
        {
            // submitType 0 saves and 1 submits; only a submit asks for confirmation.
            if (transferOrderId == 0)
            {
                Alert("请选择调拨单");
                return;
            }
            if (submitType == 1 && !Confirm("确定要提交调拨结算吗?")) return;
            bool isSharePostFee = this.Field("is_share_post_fee").BoolValue;
            bool isShareOther = this.Field("is_share_other").BoolValue;
            Dictionary<string, object> order = transferSettleInfo.Fields(false, new[] { "total_cost", "post_cost", "other_fee", "remark" });
            order["transfer_order_id"] = transferOrderId;
            order["is_share_post_fee"] = isSharePostFee;
            order["is_share_other"] = isShareOther;
            var details = new List<Dictionary<string, object>>();
            string autoSettleTypes = DB.Cfg.Get("fa_auto_settle_stock_cost_typelist", string.Empty);
            // Wrapping the list in commas makes ",5," match only a whole entry: "3,5" becomes
            // ",3,5," and matches, while "15" becomes ",15," and does not.
            bool autoSettleTransfer = ("," + autoSettleTypes + ",").Contains(",5,");
            bool hasZeroPrice = false;
            foreach (Element tr in goodsList.Rows())
            {
                // An empty price aborts the save at once, and that row is checked and scrolled
                // into view.
                if (tr.Field("cost_price").StringValue == string.Empty)
                {
                    Alert("单价不能为空");
                    tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
                    return;
                }
                // A zero price is only rejected when code 5 is not in the auto-settle list. The
                // rejection waits until all rows pass the empty-price check and the empty-list
                // check.
                if (!autoSettleTransfer && tr.Field("cost_price").DecimalValue == 0)
                {
                    hasZeroPrice = true;
                }
                Dictionary<string, object> detail = tr.Fields(true, new[] { "spec_id", "defect", "num", "in_num", "out_num", "stockin_price", "cost_price", "share_post_fee", "share_other", "remark" });
                details.Add(detail);
            }
            if (details.Count == 0)
            {
                Alert("无结算货品");
                return;
            }
            if (hasZeroPrice)
            {
                Alert("录入入库结算单价必须大于0（货品未录入成本将按单价自动录入）");
                return;
            }
            // args (0 for a new settlement) goes with the header, the rows and the submit flag.
            // The dialog then closes with result 1.
            DB.Call("finance.settle.Transfer.save", args, order, details, submitType);
            EndDialog(1);
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            // Clears the chosen transfer, every header field and all rows, and drops the selected
            // marker so the view returns to its empty state.
            transferOrderId = 0;
            transferSettleInfo.Field("transfer_no").SetValue(string.Empty, true);
            transferSettleInfo.Field("from_warehouse_id").SetValue(0, true);
            transferSettleInfo.Field("to_warehouse_id").SetValue(0, true);
            transferSettleInfo.Field("total_cost").SetValue(0, true);
            transferSettleInfo.Field("post_cost").SetValue(0, true);
            transferSettleInfo.Field("other_fee").SetValue(0, true);
            transferSettleInfo.Field("remark").SetValue(string.Empty, true);
            goodsList.ListViewClear();
            this.Q("body").RemoveAttr("selected", true);
        }

        private void CalTotalCost()
        {
            // Grand total = goods total + post cost + other fee, so 100 + 8 + 2 shows 110.
            decimal total = transferSettleInfo.Field("total_cost").DecimalValue
                + transferSettleInfo.Field("post_cost").DecimalValue
                + transferSettleInfo.Field("other_fee").DecimalValue;
            this.Q("#total_cost").SetValue(ModelUtils.ToAmount(total), true);
        }

        /// <summary>
        /// The post cost updates the total on every edit, while the other fee only updates it when
        /// the field loses focus.
        /// </summary>
        [EditValueChanged("[field='post_cost']")]
        void ChangedPostCost()
        {
            CalTotalCost();
        }

        [LostFocus("[field='other_fee']")]
        void ChangedOtherFee()
        {
            CalTotalCost();
        }

        [ButtonStateChanged("[field=is_share_post_fee]")]
        void OnSharePostFeeChange(Element e)
        {
            // Turning sharing on enables the type button. Turning it off disables the button and,
            // only if the user confirms, zeroes every row's shared post fee. A declined confirm
            // keeps the existing shares.
            if (e.BoolValue)
            {
                this.Q("#btn_share_type").SetState(0, ElementState.STATE_DISABLED, true);
            }
            else
            {
                this.Q("#btn_share_type").SetState(ElementState.STATE_DISABLED, 0, true);
                if (!Confirm("确定清除所有的邮费分摊吗?")) return;
                foreach (Element tr in goodsList.Rows())
                {
                    // Rows are processed up to the first one without a spec_id. Later rows are not
                    // touched, and the same cut-off applies in the share loops below.
                    if (tr.GetData("spec_id", 0) == 0) break;
                    tr.Field("share_post_fee").SetValue(0, true);
                }
            }
        }

        [ButtonStateChanged("[field=is_share_other]")]
        void OnShareDiscountChange(Element e)
        {
            if (e.BoolValue)
            {
                this.Q("#btn_share_discount_type").SetState(0, ElementState.STATE_DISABLED, true);
            }
            else
            {
                // Same as the post-fee toggle, but for the other-fee share button and the
                // share_other column.
                this.Q("#btn_share_discount_type").SetState(ElementState.STATE_DISABLED, 0, true);
                if (!Confirm("确定清除所有的其他费用分摊吗?")) return;
                foreach (Element tr in goodsList.Rows())
                {
                    if (tr.GetData("spec_id", 0) == 0) break;
                    tr.Field("share_other").SetValue(0, true);
                }
            }
        }

        [MouseClick("[btn_share_type]")]
        void OnClickShareBy(Element e)
        {
            // Choosing a type makes all options visible again and saves the choice to local
            // config. The button takes the option's text and select_type, the chosen option is
            // hidden, and the share runs at once.
            int shareType = e.Attr("btn_share_type").ToInteger();
            this.A("[btn_share_type]").ForEach(o => o.SetStyleAttr("display", "block", true));
            LDB.Cfg.Set("account_settle_transfer_share_type", shareType);
            this.Q("#btn_share").SetText(this.Q(string.Format("[btn_share_type={0}]", shareType)).GetText(), true).SetAttr("select_type", shareType, true);
            this.Q(string.Format("[btn_share_type={0}]", shareType)).SetStyleAttr("display", "none ", true);
            OnClickShare();
        }

        [MouseClick("[btn_share_discount_type]")]
        void OnClickShareDiscountBy(Element e)
        {
            // The other-fee counterpart of OnClickShareBy, using its own config key and button,
            // then running the other-fee share.
            int shareType = e.Attr("btn_share_discount_type").ToInteger();
            this.A("[btn_share_discount_type]").ForEach(o => o.SetStyleAttr("display", "block", true));
            LDB.Cfg.Set("account_settle_transfer_share_discount_type", shareType);
            this.Q("#btn_share_discount").SetText(this.Q(string.Format("[btn_share_discount_type={0}]", shareType)).GetText(), true).SetAttr("select_type", shareType, true);
            this.Q(string.Format("[btn_share_discount_type={0}]", shareType)).SetStyleAttr("display", "none ", true);
            OnClickShareDiscount();
        }

        [Click("#btn_share")]
        void OnClickShare()
        {
            // select_type 0 shares by amount, 1 by quantity, and any other value by volume.
            int shareType = this.Q("#btn_share").Attr("select_type").ToInteger();
            if (shareType == 0)
            {
                OnClickShareByAmountAndType(POST_FEE);
            }
            else if (shareType == 1)
            {
                OnClickShareByNumAndType(POST_FEE);
            }
            else
            {
                OnClickShareByVolumeAndType(POST_FEE);
            }
        }

        [Click("#btn_share_discount")]
        void OnClickShareDiscount()
        {
            // Same dispatch as OnClickShare, but for the other fee.
            int shareType = this.Q("#btn_share_discount").Attr("select_type").ToInteger();
            if (shareType == 0)
            {
                OnClickShareByAmountAndType(DISCOUNT);
            }
            else if (shareType == 1)
            {
                OnClickShareByNumAndType(DISCOUNT);
            }
            else
            {
                OnClickShareByVolumeAndType(DISCOUNT);
            }
        }

        /// <summary>
        /// Each row gets fee × row total / sum of totals. Rows with totals 30 and 70 sharing a fee
        /// of 10 get 3 and 7.
        /// </summary>
        private void OnClickShareByAmountAndType(int type)
        {
            decimal totalAmount = 0;
            foreach (Element tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0) break;
                totalAmount += tr.Field("total_cost").DecimalValue;
            }
            // The total is validated before the confirmation prompt, so a zero total never reaches
            // the division below.
            if (totalAmount <= 0)
            {
                Alert("金额为0不可分摊");
                return;
            }
            string shareField = string.Empty;
            decimal fee;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按金额分摊邮费吗?")) return;
                fee = transferSettleInfo.Field("post_cost").DecimalValue;
                shareField = "share_post_fee";
            }
            else
            {
                if (!Confirm("确定按金额分摊其他费用吗?")) return;
                fee = transferSettleInfo.Field("other_fee").DecimalValue;
                shareField = "share_other";
            }
            // left tracks how much of the fee is still unassigned after each rounded share is
            // taken.
            decimal left = fee;
            Element lastRow = null;
            foreach (Element tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0) break;
                string amount = ModelUtils.ToAmount(tr.Field("total_cost").DecimalValue * fee / totalAmount);
                decimal share = amount.ToDecimal(0m);
                left -= share;
                lastRow = tr;
                tr.Field(shareField).Value = share;
            }
            // The remainder goes to the last processed row so the shares add up to the fee. If
            // ToAmount gives 3.33 to each of three equal rows sharing 10, left is 0.01 and the
            // last row becomes 3.34.
            if (lastRow != null && left != 0)
            {
                lastRow.Field(shareField).Value = ModelUtils.ToAmount(lastRow.Field(shareField).DecimalValue + left);
            }
        }

        /// <summary>
        /// Same apportioning as the amount share, but weighted by in_num, so quantities 1 and 3
        /// sharing 8 get 2 and 6.
        /// </summary>
        private void OnClickShareByNumAndType(int type)
        {
            decimal totalNum = 0;
            foreach (Element tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0) break;
                decimal num = tr.Field("in_num").DecimalValue;
                totalNum += num;
            }
            if (totalNum <= 0)
            {
                Alert("数量为0不可分摊");
                return;
            }
            decimal fee;
            string shareField = string.Empty;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按数量分摊邮费吗?")) return;
                fee = transferSettleInfo.Field("post_cost").DecimalValue;
                shareField = "share_post_fee";
            }
            else
            {
                if (!Confirm("确定按数量分摊其他费用吗?")) return;
                fee = transferSettleInfo.Field("other_fee").DecimalValue;
                shareField = "share_other";
            }
            decimal left = fee;
            Element lastRow = null;
            foreach (Element tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0) break;
                decimal num = tr.Field("in_num").DecimalValue;
                string amount = ModelUtils.ToAmount(num * fee / totalNum);
                decimal share = amount.ToDecimal(0m);
                left -= share;
                lastRow = tr;
                tr.Field(shareField).Value = share;
            }
            // The last row absorbs the rounding remainder, as in the amount share.
            if (lastRow != null && left != 0)
            {
                lastRow.Field(shareField).Value = ModelUtils.ToAmount(lastRow.Field(shareField).DecimalValue + left);
            }
        }

        /// <summary>
        /// Same apportioning, weighted by each row's volume field, so rows without a volume get
        /// nothing.
        /// </summary>
        private void OnClickShareByVolumeAndType(int type)
        {
            decimal totalVolume = 0;
            foreach (Element tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0) break;
                totalVolume += tr.Field("volume").DecimalValue;
            }
            if (totalVolume <= 0)
            {
                Alert("体积为0不可分摊");
                return;
            }
            string shareField = string.Empty;
            decimal fee;
            if (type == POST_FEE)
            {
                if (!Confirm("确定按体积分摊邮费吗?")) return;
                fee = transferSettleInfo.Field("post_cost").DecimalValue;
                shareField = "share_post_fee";
            }
            else
            {
                if (!Confirm("确定按体积分摊其他费用吗?")) return;
                fee = transferSettleInfo.Field("other_fee").DecimalValue;
                shareField = "share_other";
            }
            decimal left = fee;
            Element lastRow = null;
            foreach (Element tr in goodsList.Rows())
            {
                if (tr.GetData("spec_id", 0) == 0) break;
                string amount = ModelUtils.ToAmount(tr.Field("volume").DecimalValue * fee / totalVolume);
                decimal share = amount.ToDecimal(0m);
                left -= share;
                lastRow = tr;
                tr.Field(shareField).Value = share;
            }
            if (lastRow != null && left != 0)
            {
                // The last row takes the rounding remainder, so the volume shares also add up to
                // the fee.
                lastRow.Field(shareField).Value = ModelUtils.ToAmount(lastRow.Field(shareField).DecimalValue + left);
            }
        }
    }
}
