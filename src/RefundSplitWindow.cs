/*
 * Splits goods out of one refund order into a new refund. The original order and its goods rows
 * are loaded by RefundId, and the user enters split_num per row. Generating copies the split
 * quantities into the new list with prorated amounts, and saving sends the new rows to
 * refundManualSplit. RefreshNumAmount and checkSplitNum keep left_num on each original row as
 * refund_num minus split_num, and generation relies on that stored value. splitOk tells the caller
 * that a split was saved.
 */
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using CommonUtil;
using LorreZo;


namespace LorreZo.Control
{
    class RefundSplitParams
    {
        public int RefundId;
        public bool splitOk;

    }

    [WindowAttribute(
        View = "aftersales/refund/refund_split.html",
        Title = "退换单拆分",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME | Style.WS_POPUP | Style.WS_MAXIMIZEBOX,
        Width = 1024,
        Height = 768
    )]
    class RefundSplitWindow : BaseWindow<RefundSplitParams>
    {
        protected override void OnLoad()
        {
            Q("#main_info").DbBind("aftersales.refund.Refund.get", args.RefundId);
            Q("#main_return_goods_list").DbBind("aftersales.refund.Refund.getOrderAdapterNoPage", args.RefundId);
            RefreshNumAmount();
            // Copies the original order's reason and remark into the new refund's inputs;
            // continuing a split does not repeat this.
            FillNewRefundInfo();
            this.Maximize();
        }

        private void RefreshNumAmount()
        {
            // Example: refund_num 5 and split_num 2 give left_num 3, and the left_num of every
            // original row is summed into #left_goods_num.
            decimal leftNum = 0;
            // 计算剩余退款货品数量
            ForEach((Element tr) =>
            {
                tr.Field("left_num").SetValue(tr.Field("refund_num").DecimalValue - tr.Field("split_num").DecimalValue);
                leftNum += tr.Field("left_num").DecimalValue;
            }, "#main_return_goods_list > tr:not(.header)");
            Q("#left_goods_num").SetValue(leftNum);


            decimal sumSplitNum = 0;
            // The new-goods total counts refund_num of rows already generated, which hold the
            // split quantities.
            ForEach((Element tr) =>
            {
                sumSplitNum += tr.Field("refund_num").DecimalValue;
            }, "#new_return_goods_list > tr:not(.header)");
            Q("[field='new_goods_num']").SetValue(sumSplitNum);
        }

        /// <summary>
        /// Recomputes left_num like RefreshNumAmount, but only marks rows whose split exceeds the
        /// refund quantity in red and shows a tip; the totals are left unchanged.
        /// </summary>
        private void checkSplitNum()
        {
            bool showWarning = false;
            // 计算剩余退款货品数量
            ForEach((Element tr) =>
            {
                tr.Field("left_num").SetValue(tr.Field("refund_num").DecimalValue - tr.Field("split_num").DecimalValue);
                if (tr.Field("left_num").DecimalValue < 0)
                {
                    showWarning = true;
                    tr.SetStyleAttr("background-color", "red");
                    tr.SetState(ElementState.STATE_FOCUS);
                }
                else
                {
                    tr.SetStyleAttr("background-color", "white");
                }
            }, "#main_return_goods_list > tr:not(.header)");
            Q("#error_tip").SetText(showWarning ? "拆分数量不能大于剩余数量" : string.Empty);
        }

        private void FillNewRefundInfo()
        {
            Q("#reason").SetValue(Q("#main_info").GetData("reason_id", 0));
            Q("#remark").SetValue(Q("#main_info").GetData("remark", string.Empty));
        }

        /// <summary>
        /// Re-checks only when the value differs from the one stored in oldval at the last check;
        /// the first time a field loses focus it is always checked, because oldval is absent.
        /// </summary>
        [LostFocus("[field='split_num']")]
        void OnSplitNumChange(Element e)
        {
            string old = e.Attr("oldval");
            decimal value = e.DecimalValue;
            if (old != null && old.ToDecimal() == value)
            {
                return;
            }
            e.SetAttr("oldval", value);
            checkSplitNum();
        }



        [Click("#btn_generate_new_refund")]
        void OnClickGenerateNewRefund()
        {
            // Each generation rebuilds the new list from scratch, so repeated clicks do not add
            // rows twice.
            Q("#new_return_goods_list").ListViewClear();
            decimal sumLeftNum = 0;
            decimal sumSplitNum = 0;
            ForEach((Element tr) =>
            {
                decimal refundNum = tr.Field("refund_num").DecimalValue;
                decimal splitNum = tr.Field("split_num").DecimalValue;
                // Reads the left_num last written by checkSplitNum or RefreshNumAmount; any
                // negative row aborts generation by throwing AlertException.
                if (tr.Field("left_num").DecimalValue < 0)
                {
                    throw new AlertException("拆分数量不能大于货品退换数量");
                }
                sumLeftNum += tr.Field("left_num").DecimalValue;
                sumSplitNum += splitNum;
            }, "#main_return_goods_list > tr:not(.header)");
            // The original refund must keep at least one unit overall, and at least one unit must
            // be split out; splitting everything leaves sumLeftNum at 0 and is refused.
            if (sumLeftNum == 0)
            {
                Alert("原订单至少要保留一件退款货品");
                return;
            }
            if (sumSplitNum == 0)
            {
                Alert("至少要拆出一件退款货品");
                return;
            }
            ForEach((Element el) =>
            {
                decimal splitNum = el.Field("split_num").DecimalValue;
                decimal refundNum = el.Field("left_num").DecimalValue;
                if (splitNum > 0)
                {
                    Dictionary<string, object> data = el.Inputs("[field]:not([not_update]):not([not_insert])");
                    data["rec_id"] = el.RecId();
                    data["num"] = ModelUtils.ToGoodsNum(splitNum);
                }
            }, "#main_return_goods_list > tr:not(.header)");
            foreach (Element tr in Q("#main_return_goods_list").Rows())
            {
                decimal splitNum = tr.Field("split_num").DecimalValue;
                decimal refundNum = tr.Field("refund_num").DecimalValue;
                // Rows with a split above zero and not above their refund quantity are copied,
                // with refund_num set to the split quantity.
                if (splitNum > 0 && splitNum <= refundNum)
                {
                    Dictionary<string, object> data = tr.Inputs("[field]:not([not_update]):not([not_insert])");
                    data["rec_id"] = tr.RecId();
                    data["refund_num"] = ModelUtils.ToGoodsNum(splitNum);
                    //此货品占退款总数的百分比 计算退款总金额 退款折扣后金额
                    decimal totalAmount = tr.Field("total_amount").DecimalValue * splitNum / refundNum;
                    decimal refundAmount = tr.Field("refund_amount").DecimalValue * splitNum / refundNum;
                    data["total_amount"] = ModelUtils.ToAmount(totalAmount);
                    data["refund_amount"] = ModelUtils.ToAmount(refundAmount);
                    // Each new row is cloned from the template list's row and bound with the data,
                    // keyed by rec_id.
                    Element n = Q("#new_return_goods_list_temp > tr").Clone().AppendTo(Q("#new_return_goods_list"), true);
                    n.Bind(data, "rec_id");
                }
            }
            RefreshNumAmount();

        }
            
        [Click("#btn_continue_split_refund")]
        void OnClickContinueSplitRefund()
        {
            bool splitSuccess = ExecSplitRefund();
            if (!splitSuccess)
            {
                return;
            }
            // After a successful split the lists are reloaded from the server, so the remaining
            // quantities reflect the saved split and the user can split again.
            Q("#main_return_goods_list").ListViewClear();
            Q("#new_return_goods_list").ListViewClear();
            Q("#main_info").DbBind("aftersales.refund.Refund.get", args.RefundId);
            Q("#main_return_goods_list").DbBind("aftersales.refund.Refund.getOrderAdapterNoPage", args.RefundId);
            RefreshNumAmount();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            bool splitSuccess = ExecSplitRefund();
            if (!splitSuccess)
            {
                return;
            }
            EndDialog(1);
        }

        private bool ExecSplitRefund()
        {
            Element newRefundGoodsList = Q("#new_return_goods_list");
            // One child or fewer counts as no goods rows, since the rows below are read with
            // tr:not(.header).
            if (newRefundGoodsList.ChildrenCount <= 1)
            {
                Alert("新退换单为空");
                return false;
            }
            List<Dictionary<string, object>> splitRefundGoods = new List<Dictionary<string, object>>();
            // Only rec_id, the generated refund_num and the row's remark are sent for each goods
            // row; amounts are not.
            newRefundGoodsList.ForEach((Element element) =>
            {
                var rec_id = element.RecId();
                decimal newRefundNum = element.Field("refund_num").DecimalValue;
                string remark = element.Field("remark").StringValue;
                splitRefundGoods.Add(new Dictionary<string, object>()
                {
                    { "rec_id", rec_id },
                    { "refund_num", newRefundNum },
                    { "remark", remark },
                });
            }, "tr:not(.header)");
            var reason_id = Q("#reason").IntegerValue;
            // The version id of the loaded original order is sent along and defaults to 0 if
            // absent.
            int versionId = Q("#main_info").GetData("version_id", 0);
            bool can_cite_origin_logistics = Q("#refund_split_cite_origin_logistics").BoolValue;
            string remark2 = Q("#remark").StringValue;
            DB.Call("aftersales.refund.Refund.refundManualSplit", args.RefundId, versionId, splitRefundGoods, reason_id, remark2, can_cite_origin_logistics);

            // Set only after refundManualSplit returns.
            args.splitOk = true;
            Alert("拆分成功");
            return true;
        }
    }
}
