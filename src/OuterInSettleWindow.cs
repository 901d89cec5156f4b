/*
 * Builds or edits a settlement for an outer inbound order. When args is positive, the window loads
 * the saved header and goods rows. Otherwise the user picks a source order in a modal selector,
 * which fills the header and binds that order's detail rows. Each row's total is price times
 * settle_num, and these are summed into the header's total_cost. When post-fee sharing is on, the
 * header post_fee is split over the rows by amount or by quantity. The chosen order id is kept in
 * outerInId, and saving is refused until it is non-zero.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/outer_in.html",
      Title = "外仓结算", Width = 800, Height = 500, Style = Style.WS_OVERLAPPED)]
    class OuterInSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Id of the source order; set from other_id when editing or from the selector, zeroed by
        /// reset, and checked by SaveSettleOrder.
        /// </summary>
        private int outerInId;

        protected override void OnLoad()
        {
            // A positive args means an existing settlement is being edited; zero leaves the form
            // empty until an order is selected.
            if (args > 0)
            {
                Q("#outer_order_info").DbBind("finance.settle.OuterIn.get", args);
                Q("#goods_list").DbBind("finance.settle.OuterIn.getDetailByEdit", args);
                // The sharing checkbox is restored from the saved header, so the check further
                // down sees the stored choice.
                Q("#is_share_post_fee").SetValue(Q("#outer_order_info").GetData("is_share_post_fee", false));
                outerInId = Q("#outer_order_info").GetData("other_id", 0);
                Q("body").SetAttr("selected", string.Empty);
                // In edit mode the source order cannot be cleared, so the reset button is hidden.
                Q("#btn_reset").SetStyleAttr("display", "none");
            }

            // The share buttons stay disabled while sharing is off, in both new and edit mode.
            bool postFeeChecked = this.Field("is_share_post_fee").BoolValue;
            if (!postFeeChecked)
                Q("#btn_share_type").SetState(ElementState.STATE_DISABLED);

            this.Maximize();
        }

        [Click("#btn_share_byamount")]
        void OnClickShareByAmount()
        {
            OnClickPostShare("total_price");
        }

        [MouseClick("#btn_share_bynum")]
        void OnClickShareByNum()
        {
            OnClickPostShare("settle_num");
        }
  
        /// <summary>
        /// Splits the header post_fee over the goods rows in proportion to the given column.
        /// Example: a post_fee of 10 over rows whose column values are 30 and 70 gives shares of 3
        /// and 7.
        /// </summary>
        void OnClickPostShare(string field)
        {
            decimal totalAmount = 0;
            // The first pass sums the column. Both passes stop at the first row without a spec_id,
            // so they cover the same rows.
            foreach (var e in Q("#goods_list").Rows())
            {
                if (e.GetData("spec_id", 0) == 0)
                    break;

                totalAmount += e.Field(field).DecimalValue;
            }

            // There is nothing to split when the base is zero or negative, and this also keeps the
            // division below from dividing by zero.
            if (totalAmount <= 0)
                return;

            if (field.Equals("total_price") && !Confirm("确定按总价金额比例分摊么"))
                return;

            if (field.Equals("settle_num") && !Confirm("确定按结算数量分摊么"))
                return;

            var totalPostFee = Q("#outer_order_info").Field("post_fee").DecimalValue;
            var remainPostFee = totalPostFee;
            Element lastEle = null;
            foreach (var e in Q("#goods_list").Rows())
            {
                if (e.GetData("spec_id", 0) == 0)
                    break;

                // Each share is value × fee ÷ total, passed through ToAmount; the amount actually
                // written is subtracted from the remainder.
                var postFee = ((e.Field(field).DecimalValue * totalPostFee) / totalAmount).ToAmount();
                var postFeeValue = postFee.ToDecimal();

                remainPostFee -= postFeeValue;
                lastEle = e;
                e.Field("share_post_fee").SetValue(postFeeValue);
            }

            // Any amount left over after ToAmount is added to the last row, so the shares add up
            // to post_fee. For example, if three equal shares of 10 came out as 3.33 each, the
            // 0.01 left goes to the last row.
            if (lastEle != null && remainPostFee != 0m)
                lastEle.Field("share_post_fee").SetValue((lastEle.Field("share_post_fee").DecimalValue + remainPostFee).ToAmount());
        }

        /// <summary>
        /// Turning sharing on enables the share buttons and, for a new settlement only, shares by
        /// amount at once. Turning it off disables them and, after confirmation, zeroes
        /// share_post_fee on every row up to the first one without a spec_id.
        /// </summary>
        [ButtonStateChanged("[field=is_share_post_fee]")]
        void OnShareOtherFeeChange(Element e)
        {
            if (e.BoolValue)
            {
                Q("#btn_share_type").SetState(0, ElementState.STATE_DISABLED);
                if (args == 0)
                    OnClickShareByAmount();
            }
            else
            {
                Q("#btn_share_type").SetState(ElementState.STATE_DISABLED, 0);
                // If the user declines, the buttons stay disabled but the existing shares are
                // kept.
                if (!Confirm("确定清除所有的运费分摊么？"))
                    return;

                foreach (var row in Q("#goods_list").Rows())
                {
                    if (row.GetData("spec_id", 0) == 0)
                        break;
                    row.Field("share_post_fee").SetValue(0.ToAmount());
                }
            }
        }

        [Click("#btn_select")]
        void OnClickSelect()
        {
            // The selector writes the chosen order back into param, which is read only after OK.
            var param = new StockOuterInSelectParams() { Status = new int[] { 40 }, OrderType = new int[] { 0, 4 } };
            var result = DoModal<StockOuterInSelectWindow, StockOuterInSelectParams>(null, param);
            if (result != ModalResult.OK)
                return;

            var inInfo = param.stockOuterInInfo;
            outerInId = inInfo.OuterRecId;

            var outerInOrderInfo = Q("#outer_order_info");
            outerInOrderInfo.SetData("other_id", outerInId);

            outerInOrderInfo.Field("outer_in_no").SetValue(inInfo.OuterOrderNo);
            outerInOrderInfo.Field("logistics_id").SetValue(inInfo.LogisticsId);
            outerInOrderInfo.Field("logistics_no_list").SetValue(inInfo.LogisticsNo);
            outerInOrderInfo.Field("warehouse_id").SetValue(inInfo.warehouseId);
            outerInOrderInfo.Field("remark").SetValue(inInfo.Remark);
            // post_fee starts at zero for a newly chosen order.
            outerInOrderInfo.Field("post_fee").SetValue(0.ToAmount());

            // Rows are bound before totals are computed, since CalTotalCost reads them.
            Q("#goods_list").DbBind("finance.settle.OuterIn.getDetailBySettle", outerInId);


            CalTotalCost(true);

            Q("body").SetAttr("selected", string.Empty);
        }

        /// <summary>
        /// When a row's price loses focus, that row's total_price is recomputed, then every total
        /// through CalTotalCost.
        /// </summary>
        [LostFocus("[field=price]")]
        void OnChangePlannedCost(Element e)
        {
            var tr = e.Parent;
            var price = tr.Field("price").DecimalValue;
            var settleNum = tr.Field("settle_num").DecimalValue;

            tr.Field("total_price").SetValue((price*settleNum).ToAmount());
            CalTotalCost(true);
        }

        /// <summary>
        /// Sums total_price over every non-header row into total_cost. With refreshAll, each row's
        /// total_price is first recomputed as price × settle_num, e.g. 2.5 × 4 = 10.
        /// </summary>
        private void CalTotalCost(bool refreshAll)
        {
            decimal totalCost = 0;
            ForEach((e) =>
                  {
                      if (refreshAll)
                          e.Field("total_price").Value = (e.Field("price").DecimalValue * e.Field("settle_num").DecimalValue).ToAmount();
                      totalCost += e.Field("total_price").DecimalValue;
                  }, "#goods_list >tr:not(.header)");

            Q("#outer_order_info").Field("total_cost").SetValue(totalCost);
        }

        /// <summary>
        /// Clears the header and goods list and zeroes outerInId, so a save without a new selection
        /// is refused.
        /// </summary>
        [Click("#btn_reset")]
        void OnclickReset()
        {
            var outerInOrderInfo = Q("#outer_order_info");
            outerInOrderInfo.Field("outer_in_no").SetValue(string.Empty);
            outerInOrderInfo.Field("logistics_id").SetValue(string.Empty);
            outerInOrderInfo.Field("logistics_no_list").SetValue(string.Empty);
            outerInOrderInfo.Field("warehouse_id").SetValue(0);
            outerInOrderInfo.Field("post_fee").SetValue(0.ToAmount());
            outerInOrderInfo.Field("total_cost").SetValue(0.ToAmount());
            outerInOrderInfo.Field("remark").SetValue(string.Empty);

            Q("#goods_list").ListViewClear();
            outerInId = 0;

            Q("body").RemoveAttr("selected");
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

        /// <summary>
        /// submit is 0 from Save and 1 from Submit, and it is passed straight to the database call.
        /// </summary>
        void SaveSettleOrder(int submit)
        {
            if (outerInId == 0)
            {
                Alert("请选择入库调整单");
                return;
            }

            var outerInfo = Q("#outer_order_info");

            var outerInfoFields = outerInfo.Fields(true, "other_id", "logistics_id",
                                                    "logistics_no_list", "total_cost", 
                                                    "warehouse_id", "post_fee", "remark");

            // A chosen logistics company with a zero post fee needs confirmation, because no
            // payable bill is created in that case.
            if (outerInfoFields.GetValue("logistics_id", 0).ToDecimal() != 0 &&
                outerInfoFields.GetValue("post_fee", 0).ToDecimal() == 0)
            {
                if (!Confirm("邮费为0，选择物流公司不会创建对应的应付账单,是否继续？"))
                    return;
            }

            // The sharing flag is added separately because it is read from the checkbox, not from
            // the header fields.
            outerInfoFields["is_share_post_fee"] = Q("#is_share_post_fee").Value;

            var goodsInfoList = new List<Dictionary<string, object>>();
            foreach (var e in Q("#goods_list").Rows())
            {
                // Rows without a spec_id are skipped here, whereas the sharing loops stop at them.
                if (e.GetData("spec_id", 0) == 0)
                    continue;

                var fieldValues = e.Fields(true, "spec_id", "defect", "settle_num", "stockin_price",
                                              "price", "share_post_fee", "remark");

                goodsInfoList.Add(fieldValues);
            }

            if (goodsInfoList.Count == 0)
            {
                Alert("无结算货品");
                return;
            }

            // args is 0 for a new settlement and the existing id when editing; the dialog closes
            // with OK only after the call returns.
            DB.Call("finance.settle.OuterIn.save", args, outerInfoFields, goodsInfoList, submit);
            EndDialog(ModalResult.OK);
        }
    }
}
