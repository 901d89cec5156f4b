/*
 * Settles a production order: the window loads a stored settlement or lets the user pick an order,
 * splits the order's material amount plus process fee over the goods rows as proportions, can also
 * split the other fee, and saves. OnLoad or OnClickSelect binds the header and rows. A fresh pick
 * then runs CalculateRation by quantity. Editing a proportion marks its row auto_distribution=1,
 * so later splits keep that row fixed and share the rest among the other rows. processId gates
 * saving, and isShareNotDefect excludes defect rows from every split. SaveSettleOrder checks the
 * totals before calling the database.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "finance/settle/process.html", Title = "生产结算", Width = 540, Height = 320, Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE |
                                                           Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX)]
    public class ProcessSettleWindow : BaseWindow<int> {
        /// <summary>
        /// Zero means no order is chosen, and SaveSettleOrder refuses to save while it is zero;
        /// OnLoad and OnClickSelect set it, and OnclickReset clears it.
        /// </summary>
        private int processId;
        /// <summary>
        /// When true, rows whose data marks them as defect get no share of fees, and proportion
        /// edits on them are ignored.
        /// </summary>
        private bool isShareNotDefect = false;

        [Bind("#process_order_info")] private Element processSettleInfo;
        [Bind("#goods_list")] private Element goodsList;

        /// <summary>
        /// Decimal places kept when truncating amounts in the splits; read from config, with 4 when
        /// the key is absent.
        /// </summary>
        private int glbAmmount = DB.Cfg.Get("gbl_amount_precision", 4);


        #region override 方法

        /// <summary>
        /// A positive args loads an existing settlement by that id; otherwise the form starts empty
        /// and waits for #btn_select.
        /// </summary>
        protected override void OnLoad() {
            if (args > 0) {
                processSettleInfo.DbBind("finance.settle.Process.get", args);
                goodsList.DbBind("finance.settle.Process.getDetailAdapter", args);
                Q("[field=is_share_other_fee]").SetValue(processSettleInfo.GetData("is_share_other_fee", false));
                processId = processSettleInfo.GetData("process_id", 0);
                // Stored rows carry only cost_total, so unit cost is rebuilt from it here.
                CalCulateCost();
                Q("body").SetAttr("selected", string.Empty);
                Q("#btn_reset").SetStyleAttr("display", "none");
            }

            // Runs for both new and loaded forms, so the other-share button starts disabled unless
            // other-fee sharing is on.
            if (!this.Field("is_share_other_fee").BoolValue)
                Q("#btn_other_share_type").SetState(ElementState.STATE_DISABLED, 0);
            // Initial value only; OnShareNotDefect keeps it in sync afterwards.
            this.isShareNotDefect = this.Field("is_share_process_fee_notdefect").BoolValue;
            this.Maximize();
        }

        #endregion

        #region 事件处理

        [Click("#btn_select")]
        private void OnClickSelect() {
            // The dialog fills orderInfo when the user picks an order; a null orderInfo or a
            // non-OK result leaves the form unchanged.
            var processSelectInfo = new GoodsProcessSelectParams() {
                inOutType = 0
            };
            if (DoModal<GoodsProcessSelectWindow, GoodsProcessSelectParams>(null, processSelectInfo) != IDOK)
                return;
            if (processSelectInfo.orderInfo == null)
                return;

            // The header and rows are replaced with the picked order's settle data, and its ids
            // are written into the header's data.
            processId = processSelectInfo.orderInfo.processId;
            var processInfo = DB.Row("finance.settle.Process.getProcessBySettle", processId);
            processSettleInfo.Bind(processInfo);
            goodsList.DbBind("finance.settle.Process.getDetailBySettle", processId);
            processSettleInfo.SetData("process_id", processId, true);
            processSettleInfo.SetData("producer_id", processInfo.GetValue("producer_id", 0), true);


            // Both amounts are reformatted with ModelUtils.ToAmount before they feed the split.
            processSettleInfo.Field("material_amount").Value = ModelUtils.ToAmount(processSettleInfo.Field("material_amount").DecimalValue);
            processSettleInfo.Field("process_fee").Value = ModelUtils.ToAmount(processSettleInfo.Field("process_fee").DecimalValue);

            Q("body").SetAttr("selected", string.Empty);

            // A newly picked order gets a default split by settle quantity.
            OnClickRatioChangeByNum();
        }

        /// <summary>
        /// Both buttons split the pool by planned cost, weighting each row by cost_price ×
        /// settle_num.
        /// </summary>
        [Click("#btn_process_share")]
        [MouseClick("#btn_process_share_bynotdefect")]
        private void OnClickRatioChangeByAmount() {
            CalculateRation("cost_price", true);
            this.ForEach((Element element) => {
                // Every non-header row is flagged changed="1" after a recalculation.
                element.SetAttr("changed", "1");
            }, "#goods_list>tr:not(.header)");
        }

        [MouseClick("#btn_process_share_bynum")]
        private void OnClickRatioChangeByNum() {
            CalculateRation("settle_num", true);
            this.ForEach((Element element) => {
                element.SetAttr("changed", "1");
            }, "#goods_list>tr:not(.header)");
        }

        /// <summary>
        /// Two passes. The first keeps manual rows at their truncated proportion, summing them into
        /// proportionTotal, zeroes excluded rows and collects the rest. The second shares 1 −
        /// proportionTotal among the collected rows by weight. Rows with an invalid field or
        /// proportion cell are left alone. Both callers pass bAuto true.
        /// </summary>
        private void CalculateRation(string field, bool bAuto = false) {
            decimal proportionTotal = 0;
            decimal costTotalTotal = 0;
            var tempArrTr = new List<Element>();
            bool quit = false;
            // This pool, material_amount + process_fee, is what the proportions divide.
            decimal fee = this.processSettleInfo.Field("material_amount").DecimalValue + this.processSettleInfo.Field("process_fee").DecimalValue;
            this.ForEach((Element element) => {
                if (null == element.Q("td[field='" + field + "'][invalid],td[field='proportion'][invalid]")) {
                    decimal fieldValue = element.Field(field).DecimalValue;
                    // && binds tighter than ||, so a non-manual row is zeroed either when it is a
                    // defect row while isShareNotDefect is set, or when its weight field is zero.
                    if (isShareNotDefect && element.GetData("defect", false) && element.AttrInt("auto_distribution", 0) == 0
                        || element.AttrInt("auto_distribution", 0) == 0 && fieldValue == 0)
                    {
                        element.Field("proportion").SetValue(ModelUtils.ToGoodsNum(0));
                        element.Field("cost").Value = ModelUtils.ToAmount(0);
                        element.Field("cost_total").Value = ModelUtils.ToAmount(0);
                        return;
                    }
                    else if (element.AttrInt("auto_distribution", 0) != 0 && (bAuto || fieldValue == 0)) {
                        // A manual proportion is truncated to 4 places before it counts.
                        decimal val = CutDecimalWithN(element.Field("proportion").DecimalValue, 4);
                        proportionTotal += val;
                        // The return only leaves this row's lambda, so later rows are still
                        // visited; the quit check after the loop then alerts and skips the second
                        // pass.
                        if (proportionTotal > 1) {
                            quit = true;
                            return;
                        }
                        else {
                            // Example: val 0.25 with fee 1000 gives cost_total 250.
                            string costTotal = ModelUtils.ToAmount(val * fee);
                            costTotalTotal += costTotal.ToDecimal(0);
                            //计算成本平均价,当前明细类型的总和, 除去当前明细的 成本得出平均价
                            string cost = ModelUtils.ToAmount(costTotal.ToDecimal(0) / element.Field("settle_num").DecimalValue);
                            element.Field("cost_total").SetValue(costTotal, true);
                            element.Field("cost").SetValue(cost, true);
                            element.Field("proportion").SetValue(val, true);
                        }
                    }
                    else
                        tempArrTr.Add(element);
                }

            }, "#goods_list >tr:not(.header)");
            if (quit) {
                Alert("填写的分配比例总和不能大于1");
                return;
            }
            // If every row was zeroed or manual, nothing is left to split.
            var splitRowCount = tempArrTr.Count;
            if (splitRowCount <= 0)
                return;
            decimal fieldTotal = 0;
            foreach (var element in tempArrTr) {
                // For cost_price the weight is unit planned cost times quantity, so fieldTotal is
                // the total planned cost.
                if (field.Equals("cost_price"))
                    fieldTotal += element.Field(field).DecimalValue*element.Field("settle_num").DecimalValue;   //不能直接相加成本
                else if (field.Equals("settle_num"))
                    fieldTotal += element.Field(field).DecimalValue;
            }
            // Stops the split when no weight remains, which also avoids dividing by zero.
            if (fieldTotal <= 0) {
                Alert("需计算的计划成本全是0，无法计算！");
                return;
            }


            decimal assignedProportion = 0;
            decimal assignedCostTotal = 0;
            for (var i = 0; i < splitRowCount; i++) {
                var element = tempArrTr[i];
                decimal settleNum = element.Field("settle_num").DecimalValue;
                decimal partProportion = 0;
                decimal partCostTotal = 0;
                if (field.Equals("cost_price")) {
                    decimal costPrice = element.Field("cost_price").DecimalValue;
                    // Example: manual total 0.25 leaves 0.75; rows with planned cost 300 and 100
                    // give fieldTotal 400, so the first gets 0.75 × 300 / 400 = 0.5625, and with
                    // fee 1000 a cost_total of 562.5.
                    partProportion = CutDecimalWithN(settleNum * costPrice / fieldTotal * (1 - (bAuto ? proportionTotal : 0)), 4);
                    partCostTotal = CutDecimalWithN(partProportion * fee, glbAmmount);
                }
                else if (field.Equals("settle_num")) {
                    partProportion = CutDecimalWithN(settleNum / fieldTotal * (1 - (bAuto ? proportionTotal : 0)), 4);
                    partCostTotal = CutDecimalWithN(partProportion * fee, glbAmmount);
                }
                // The last row takes 1 minus the manual proportions and those assigned earlier in
                // this loop, so truncation loss lands on it.
                if (i == splitRowCount - 1) {
                    // Continuing the example, the second row gets 0.75 − 0.5625 = 0.1875 and a
                    // cost_total of 187.5, so the proportions add to exactly 1.
                    partProportion = 1 - (bAuto ? proportionTotal : 0) - assignedProportion;
                    partCostTotal = CutDecimalWithN(partProportion * fee, glbAmmount);
                }

                // Unit cost is 0 when settle_num is 0.
                var cost = settleNum == 0 ? 0 : CutDecimalWithN(partCostTotal / settleNum, glbAmmount);
                element.Field("cost_total").SetValue(partCostTotal, true);
                element.Field("cost").SetValue(cost, true);
                element.Field("proportion").SetValue(partProportion, true);
                // The running sum feeds the last row's remainder.
                assignedProportion += partProportion;

                assignedCostTotal += partCostTotal.ToDecimal(0);
            }
        }

        /// <summary>
        /// 作为计算初始值的方法
        /// </summary>
        private void CalCulateCost()
        {
            // Divides each row's stored cost_total by its settle_num and formats the result as an
            // amount; only OnLoad calls it.
            this.ForEach((Element e) => {
                e.Field("cost").Value = ModelUtils.ToAmount(e.Field("cost_total").DecimalValue / e.Field("settle_num").DecimalValue);
            }, "#goods_list >tr:not(.header)");
        }

        /// <summary>
        /// An edit that passes validation makes the row manual (auto_distribution=1, shown in
        /// blue). CalculateRation then keeps the row's proportion. The row's cost_total, cost and,
        /// when sharing is on, share_other_fee are set untruncated. Example: fee 1000, proportion
        /// 0.2, settle_num 50 gives cost_total 200 and cost 4.
        /// </summary>
        [EditValueChanged("[field='proportion']")]
        private void OnLostRatioValue(Element e) {
            Element tr = e.SelectParent("tr");
            if (null == tr.Q("td[field='proportion'][invalid]")) {
                // The defect check reads the edited element's data, not the row's.
                if (isShareNotDefect && e.GetData("defect", false))
                    return;
                tr.SetAttr("auto_distribution", 1, true);
                e.SetStyleAttr("color", "blue");
                var fee = this.processSettleInfo.Field("material_amount").DecimalValue + this.processSettleInfo.Field("process_fee").DecimalValue;
                var otherFee = this.processSettleInfo.Field("other_fee").DecimalValue;
                decimal proportion = tr.Field("proportion").DecimalValue;
                decimal settleNum = tr.Field("settle_num").DecimalValue;
                tr.Field("cost_total").SetValue(fee * proportion, true);
                tr.Field("cost").SetValue(fee * proportion / settleNum, true);
                if (Q("[field=is_share_other_fee]").BoolValue)
                    tr.Field("share_other_fee").SetValue(otherFee * proportion, true);
            }
        }

        /// <summary>
        /// Keeps the field in step with the checkbox, so later splits see the new setting.
        /// </summary>
        [ButtonStateChanged("[field=is_share_process_fee_notdefect]")]
        private void OnShareNotDefect(Element e) {
            this.isShareNotDefect = e.BoolValue;
        }

        /// <summary>
        /// Turning sharing on enables the share-type button. Turning it off disables the button
        /// and, if confirmed, zeroes share_other_fee on the rows.
        /// </summary>
        [ButtonStateChanged("[field=is_share_other_fee]")]
        private void OnShareOtherFeeChange(Element e) {
            if (e.BoolValue)
                Q("#btn_other_share_type").SetState(0, ElementState.STATE_DISABLED);
            else {
                Q("#btn_other_share_type").SetState(ElementState.STATE_DISABLED, 0);
                if (!Confirm("确定清除所有的其他费用分摊么？")) return;
                foreach (Element element in this.goodsList.Rows()) {
                    // The first row without a spec_id ends the loop, so rows after it are not
                    // touched.
                    if (element.GetData("spec_id", 0) == 0)
                        break;
                    element.Field("share_other_fee").SetValue(ModelUtils.ToAmount(0), true);
                }
            }
        }

        /// <summary>
        /// Both buttons share the other fee by each row's cost_total.
        /// </summary>
        [Click("#btn_other_share")]
        [MouseClick("#btn_other_share_byamount")]
        private void OnClickShareByAmount()
        {
            OnClickOtherShare("cost_total");
        }
        /// <summary>
        /// Shares the other fee by each row's settle_num.
        /// </summary>
        [MouseClick("#btn_other_share_bynum")]
        private void OnClickShareByNum()
        {
            OnClickOtherShare("settle_num");
        }
        /// <summary>
        /// The first pass sums the weight field over eligible rows up to the first row without a
        /// spec_id. The second gives each row other_fee × weight/sum, with the ratio truncated to 4
        /// places and the amount to glbAmmount, then adds the leftover to the last eligible row.
        /// Example: other_fee 100 over three equal rows gives 33.33 each, and the last becomes
        /// 33.34.
        /// </summary>
        private void OnClickOtherShare(string field)
        {
            decimal sumValue = 0;
            foreach (Element element in this.goodsList.Rows()) {
                if (element.GetData("spec_id", 0) == 0)
                    break;
                if (isShareNotDefect && element.GetData("defect", false)) continue;
                if (field.Equals("cost_total"))
                    sumValue += element.Field("cost_total").DecimalValue;
                else if (field.Equals("settle_num"))
                    sumValue += element.Field("settle_num").DecimalValue;
            }
            // A zero sum would divide by zero, so nothing is shared.
            if (sumValue <= 0) return;
            if (field.Equals("cost_total") && !Confirm("确定按成本金额分摊么")) return;
            if (field.Equals("settle_num") && !Confirm("确定按结算数量分摊么")) return;

            decimal fee = this.processSettleInfo.Field("other_fee").DecimalValue;
            decimal remainingFee = fee;
            Element lastElement = null;
            foreach (Element element in this.goodsList.Rows()) {
                if (element.GetData("spec_id", 0) == 0)
                    break;
                if (isShareNotDefect && element.GetData("defect", false))
                {
                    // Excluded defect rows are zeroed rather than left with an old share.
                    element.Field("share_other_fee").SetValue(ModelUtils.ToAmount(0), true);
                    continue;
                }
                decimal shareFee = CutDecimalWithN(fee * CutDecimalWithN(element.Field(field).DecimalValue / sumValue, 4), glbAmmount);
                remainingFee -= shareFee;
                lastElement = element;
                element.Field("share_other_fee").SetValue(shareFee, true);
            }
            // Putting the leftover on the last row makes the shares add up exactly to other_fee,
            // which SaveSettleOrder requires.
            if (lastElement != null && remainingFee != 0) {
                lastElement.Field("share_other_fee").SetValue(ModelUtils.ToAmount(lastElement.Field("share_other_fee").DecimalValue + remainingFee), true);
            }
        }

        /// <summary>
        /// Clears the header amounts, processId and all rows, and re-enables the three save buttons
        /// so another order can be picked.
        /// </summary>
        [Click("#btn_reset")]
        private void OnclickReset() {
            processSettleInfo.Field("process_no").SetValue(string.Empty, true);
            processSettleInfo.Field("producer_name").SetValue(string.Empty, true);
            processSettleInfo.Field("other_fee").SetValue(ModelUtils.ToAmount(0), true);
            processSettleInfo.Field("material_amount").SetValue(ModelUtils.ToAmount(0), true);
            processSettleInfo.Field("process_fee").SetValue(ModelUtils.ToAmount(0), true);
            processSettleInfo.Field("remark").SetValue(string.Empty, true);
            processId = 0;
            goodsList.ListViewClear();
            Q("#btn_save").RemoveAttr("disabled");
            Q("#btn_submit").RemoveAttr("disabled");
            Q("#btn_check").RemoveAttr("disabled");
            Q("body").RemoveAttr("selected");
        }


        /// <summary>
        /// Save type 0 is passed through to the database call.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave() {
            SaveSettleOrder( 0);
        }

        /// <summary>
        /// Save type 1 is passed through to the database call.
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit() {
            SaveSettleOrder(1);
        }

        /// <summary>
        /// Save type 2 is passed through to the database call.
        /// </summary>
        [Click("#btn_check")]
        private void OnClickCheck() {
            SaveSettleOrder( 2);
        }

        /// <summary>
        /// Saving requires an order to be chosen, and the user must confirm a zero total or a zero
        /// process fee. Rows without a spec_id are skipped here rather than ending the loop. The
        /// checks that follow must pass before the database call. Then the dialog closes with 1,
        /// and args (zero for a new settlement) goes to the database.
        /// </summary>
        private void SaveSettleOrder(int saveType) {
            if (processId == 0) {
                Alert("请选择生产单");
                return;
            }

            decimal sum = processSettleInfo.Field("process_fee").DecimalValue + processSettleInfo.Field("material_amount").DecimalValue;
            if (sum == 0 && !Confirm("确定生产结算总额为0吗？"))
                return;

            if (processSettleInfo.Field("process_fee").DecimalValue == 0 && !Confirm("加工费用为0，确定继续么？"))
                return;

            Dictionary<string, object> processOrder =
                processSettleInfo.Fields(true, "process_id", "producer_id", "other_fee", "material_amount", "remark", "process_fee");
            processOrder["is_share_other_fee"] = Q("[field=is_share_other_fee]").BoolValue;

            decimal proportionSum = 0, shareOtherFeeSum = 0, costTotalSum = 0;
            var goods = new List<Dictionary<string, object>>();
            foreach (Element element in this.goodsList.Rows()) {
                if (element.GetData("spec_id", 0) == 0) continue;
                Dictionary<string, object> good = element.Fields(true, "spec_id", "defect", "warehouse_id",
                    "settle_num", "base_unit_id", "proportion", "stockin_price", "cost", "cost_total", "share_other_fee", "remark");
                proportionSum += good["proportion"].ToDecimal(0);
                shareOtherFeeSum += good["share_other_fee"].ToDecimal(0);
                costTotalSum += good["cost_total"].ToDecimal(0);
                goods.Add(good);
            }
            if (goods.Count == 0) {
                Alert("无结算货品");
                return;
            }

            // Proportions may miss 1 by at most 0.01: a sum of 0.995 passes, while 0.98 fails.
            if (Math.Abs(1 - proportionSum) > "0.01".ToDecimal(0)) {
                Alert("分配比例之和误差不超过0.01");
                return;
            }
            //sum是输入的数值： material_amount + process_fee
            if (Math.Abs(sum - costTotalSum) > sum * "0.01".ToDecimal(0)) {
                // The allowed gap is 1% of the pool, so a pool of 1000 accepts row cost totals
                // from 990 to 1010.
                Alert("成本合计与加工费和原料成本不等");
                return;
            }
            // Other-fee shares must match other_fee exactly, with no tolerance, when sharing is
            // on.
            if (Q("[field=is_share_other_fee]").BoolValue && shareOtherFeeSum != processOrder["other_fee"].ToDecimal(0)) {
                Alert("分摊其他费用之和与其他费用不等！");
                return;
            }

            DB.Call("finance.settle.Process.save", args, processOrder, goods, saveType);
            EndDialog(1);
        }



        #endregion

        /// <summary>
        /// 截取小数点后几位，不进行四舍五入的操作
        /// </summary>
        /// <param name="d">目标数值</param>
        /// <param name="n">小数点后应保留n位</param>
        private decimal CutDecimalWithN(decimal d, int n) {
            // Truncates toward zero by cutting the string. With no decimal point or too few digits
            // it formats with n places, which only pads. Otherwise it keeps the point and n
            // digits, or drops them when n is 0. Example: 1.23456 with n 4 gives 1.2345, and 2.5
            // gives 2.5000.
            string target = d.ToString();
            int index = target.IndexOf(".");
            if (index == -1 || target.Length < index + n + 1)//没有小数点或者长度达不到要求
            {
                target = string.Format("{0:F" + n + "}", d);
            }
            else {
                int length = index;
                if (n != 0) {
                    length = index + n + 1;
                }
                target = target.Substring(0, length);
            }
            return decimal.Parse(target);
        }
    }
}
