/*
 * Splits one trade into the original and a new trade using the split quantity entered on each
 * goods row. OnLoad binds the trade and its goods rows and sums their weights into totalWeight,
 * which later gives the weight left on the original. Editing a split quantity updates that row's
 * remaining quantity and the totals, and the suite button fills quantities for whole suites.
 * Generating a new trade builds a preview list with prorated discount, weight, volume and share
 * amount. ExecSplit submits that preview list. Saving can first ask the backend whether the
 * platform must be notified; continuing reloads the reduced trade and resets the totals.
 */
#region

using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

#endregion

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_split.html", Title = "订单拆分", Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME, Width = 1024,
        Height = 768)]
    internal class TradeSplitWindow : BaseWindow<TradeSplitParams>
    {
        /// <summary>
        /// Summed from the rows in OnLoad and replaced by the reloaded trade weight after each
        /// continued split; the remaining weight after generation is derived from it.
        /// </summary>
        private decimal totalWeight;

        protected override void OnLoad()
        {
            Q("#main_info").DbBind("sales.TradeQuery.get", args.TradeId);
            Q("#main_goods_list").DbBind("sales.TradeQuery.queryOrdersSplitAdapter", args.TradeId);
            // The field is added to and never reset here, so it relies on OnLoad running once per
            // window.
            ForEach(element => { totalWeight += element.Field("total_weight").DecimalValue; }, "#main_goods_list > tr:not(.header)");
            Q("#old_info [field='weight']").SetValue(ModelUtils.ToAmount(totalWeight));
            Q("#old_info [field='left_weight']").SetValue(ModelUtils.ToAmount(totalWeight));
            this.Maximize();
        }

        /// <summary>
        ///     点击生成新订单
        /// </summary>
        [Click("#btn_generate_new_trade")]
        private void OnClickGenerateNewTrade()
        {
            Q("#new_goods_list").ListViewClear(); // 清空新订单列表
            // The preview is cleared before validation, so a failed check leaves it empty.
            if (!Validate()) return;
            var leftNum = 0M;
            var totalSplitNum = 0M;
            //先验证不能全部拆出去
            ForEach(
                element =>
                {
                    var orderNum = element.Field("num").DecimalValue;
                    // Throwing stops the whole handler, so no preview rows are built when any
                    // row's split quantity is empty or too large.
                    if (string.IsNullOrEmpty(element.Field("split_num").StringValue)) throw new AlertException("拆分数量不能为空");
                    var splitNum = element.Field("split_num").DecimalValue;
                    if (orderNum < splitNum)
                        throw new AlertException("拆分数量不能大于货品数量");
                    // For rows with quantities 3 and 2, both split in full, leftNum is 0 and the
                    // split is rejected below.
                    leftNum += orderNum - splitNum;
                    totalSplitNum += splitNum;
                }, "#main_goods_list > tr:not(.header)");

            if (leftNum == 0)
            {
                Alert("原订单至少要保留一件货品");
                return;
            }
            if (totalSplitNum == 0)
            {
                Alert("至少要拆出一件货品");
                return;
            }
            decimal totalNewWeight = 0M, totalNewVolume = 0M;
            foreach (var element in Q("#main_goods_list").Rows())
            {
                var splitNum = element.Field("split_num").DecimalValue;
                var orderNum = element.Field("num").DecimalValue;
                // Rows with nothing to split are skipped; quantities above the row's count were
                // already rejected above.
                if (splitNum <= 0 || splitNum > orderNum) continue;
                // Collects only the bound input fields not marked not_update or not_insert, keyed
                // by field name.
                var row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                row["rec_id"] = element.RecId();
                row["num"] = ModelUtils.ToGoodsNum(splitNum);
                // The discount is prorated and weight and volume are per unit. Example: quantity
                // 4, discount 10, split 1 gives factor 0.25 and discount 2.5; unit weight 0.5 with
                // split 3 gives 1.5.
                var discountFactor = splitNum/orderNum;
                var discount = element.Field("discount").DecimalValue*discountFactor;
                var weight = element.Field("weight").DecimalValue*splitNum;
                var volume = element.Field("volume").DecimalValue*splitNum;
                totalNewWeight += weight;
                totalNewVolume += volume;
                row["discount"] = ModelUtils.ToAmount(discount);
                row["weight"] = ModelUtils.ToAmount(weight);
                row["volume"] = ModelUtils.ToAmount(volume);
                // share_price comes from the collected row inputs, so the share amount is that
                // price times the split quantity.
                row["share_amount"] = ModelUtils.ToAmount(row["share_price"].ToDecimal()*splitNum);
                row["remark"] = element.Field("remark").StringValue;
                var newRow = Q(".new_goods_list > tr").Clone().AppendTo(Q("#new_goods_list"));
                newRow.Bind(row, "rec_id");
                // The image source is copied from the original row to the preview row separately
                // from Bind.
                newRow.Field("img").SetAttr("src", element.Field("img").Attr("src"));
            }
            //结算相关信息
            Q("#new_info [field='goods_num']").SetValue(ModelUtils.ToAmount(totalSplitNum));
            Q("#new_info [field='weight']").SetValue(ModelUtils.ToAmount(totalNewWeight));
            // The original's remaining weight is the load-time total minus the weight moved to the
            // preview.
            var totalOldWeight = totalWeight - totalNewWeight;
            Q("#old_info [field='left_weight']").SetValue(ModelUtils.ToAmount(totalOldWeight));
            Q("#new_info [field='volume']").SetValue(ModelUtils.ToAmount(totalNewVolume));
        }

        [Click("#add_flag")]
        private void OnClickAddflag()
        {
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_TRADE); //订单旗帜
            Q("#trade_flag").DbRefresh();
        }

        /// <summary>
        ///     页面编辑框发生变化检查变化值
        /// </summary>
        [EditValueChanged("[field='split_num']")]
        private void OnEditCheckNumChange(Element e)
        {
            // Skips all recomputation while the form fails validation.
            if (!Validate()) return;
            var oldValStr = e.Attr("oldval");
            var newVal = e.DecimalValue;
            // The oldval attribute stops recomputation when an edit leaves the value unchanged;
            // the first edit has no oldval and always recomputes.
            if (oldValStr != null && oldValStr.ToDecimal() == newVal)
                return;
            e.SetAttr("oldval", newVal); //写入原始值
            var tr = e.SelectParent("tr");
            RefreshRowColor(tr);
            // Keeps focus on the edited cell so typing can continue.
            e.SetState(ElementState.STATE_FOCUS, 0); //继续输入
        }

        /// <summary>
        /// If the split quantity exceeds the row's quantity, the row turns red with an error tip
        /// and neither left_num nor the totals are updated. Otherwise every row is re-summed from
        /// left_num and split_num times its unit weight and volume. Example: quantity 5, split 2,
        /// unit weight 0.3 gives left 3, remaining weight 0.9 and split weight 0.6.
        /// </summary>
        private void RefreshRowColor(Element tr)
        {
            var orderNum = tr.Field("num").DecimalValue;
            var splitNum = tr.Field("split_num").DecimalValue;
            if (orderNum < splitNum)
            {
                Q("#error_tip").SetValue("拆分数量不能大于货品数量");
                tr.SetState(ElementState.STATE_FOCUS, 0);
                tr.SetStyleAttr("color", "red");
                return; //拆分数量不能大于货品数量
            }
            tr.Field("left_num").SetValue(ModelUtils.ToGoodsNum(orderNum - splitNum));
            decimal totalSplitNum = 0, leftTotalWeight = 0, totalSplitWeight = 0, totalSplitVolume = 0;
            ForEach(element =>
            {
                decimal leftNum = element.Field("left_num").DecimalValue;
                var thisSplitNum = element.Field("split_num").DecimalValue;
                var goodsWeight = element.Field("weight").DecimalValue;
                var goodsVolume = element.Field("volume").DecimalValue;
                leftTotalWeight += leftNum*goodsWeight;
                totalSplitWeight += thisSplitNum*goodsWeight;
                totalSplitVolume += thisSplitNum*goodsVolume;
                totalSplitNum += thisSplitNum;
            }, "#main_goods_list > tr:not(.header)");
            Q("#old_info [field='left_weight']").SetValue(ModelUtils.ToAmount(leftTotalWeight));
            Q("#new_info [field='goods_num']").SetValue(ModelUtils.ToAmount(totalSplitNum));
            Q("#new_info [field='weight']").SetValue(ModelUtils.ToAmount(totalSplitWeight));
            Q("#new_info [field='volume']").SetValue(ModelUtils.ToAmount(totalSplitVolume));
            Q("#error_tip").SetValue(string.Empty);
            tr.SetStyleAttr("color", "black");
        }

        /// <summary>
        ///     货品数量检查，如果异常说明可能拆分失败
        /// </summary>
        private bool GoodsNumCheck()
        {
            // The quantity taken from the original rows (num minus left_num) must equal the
            // preview total. Changing a split from 2 to 3 after generating gives 3 against 2, so
            // the check fails until the preview is regenerated.
            var diffNum = 0M;
            Q("#main_goods_list").ForEach(el =>
            {
                diffNum += el.Field("num").DecimalValue - el.Field("left_num").DecimalValue;
            }, "tr:not(.header)");
            var outNum = 0M;
            Q("#new_goods_list").ForEach(el =>
            {
                outNum += el.Field("num").DecimalValue;
            }, "tr:not(.header)");
            if (diffNum != outNum)
                return false;
            return true;
        }

        /// <summary>
        ///     执行货品拆分
        /// </summary>
        /// <param name="isManual">true 表示手动拆分的，需检测是否要同步给上游平台(目前只有京东)</param>
        /// <returns></returns>
        private bool ExecSplit(bool isManual = false)
        {
            var list = Q("#new_goods_list");
            // A count of one or less means the preview holds only its header row.
            if (list.ChildrenCount <= 1)
            {
                Alert("请拆分订单");
                return false;
            }
            if (!GoodsNumCheck())
            {
                Alert("拆分单据货品数量异常,请检查");
                return false;
            }
            var splitGoods = new List<Dictionary<string, object>>(); //拆分的货品
            list.ForEach(element =>
            {
                var recId = element.RecId();
                decimal num = element.Field("num").DecimalValue;
                string remark = element.Field("remark").StringValue;
                splitGoods.Add(new Dictionary<string, object>
                {
                    {"rec_id", recId},
                    {"num", num},
                    {"remark", remark}
                });
            }, "tr:not(.header)");
            string remarkReason = Q("#split_reason").GetValue().ToString(); // 拆分原因

            //订单拆分
            var tradeId = args.TradeId;
            // The version id read from the bound trade data (0 if absent) is sent with every split
            // call.
            int verId = Q("#main_info").GetData("version_id", 0);
            // Only the save button passes true; the continue-split path always does a plain split.
            if (isManual) //手动拆分 需要处理抓单平台销退单是否需要同步给上游
            {
                // The string "false" falls through to the plain split at the end. "true" leads to
                // the platform-split confirmation. Any other value is shown as the original order
                // number in the prompt below.
                string backMsg = DB.Call("sales.TradeEdit.checkNeedNoticePlatform", tradeId, splitGoods) as string;
                if (!"false".Equals(backMsg)) //返回错误或者true，认为要跳转拆分失败提示
                {
                    if (!"true".Equals(backMsg)) //后台返回唯一的客户商家的统一原始订单好
                    {
                        if (!Confirm($"拆分失败，因京东原始订单{backMsg}中存在子单已审核且开启京东订单同步拆分，是否继续拆分且不同步到京东平台？")) return false;
                        // Continuing here splits locally without notifying the platform.
                        DB.Call("sales.TradeEdit.split", tradeId, verId, args.tradeStatus, splitGoods, remarkReason);
                        args.splitOk = true;
                        Alert("拆分成功");
                        return true;
                    }
                    // 订单拆分后京东商家后台订单将被拆分为两单，且ERP内的订单会被取消重新抓取，确定拆分吗
                    if (Confirm("订单拆分后京东商家后台订单将被拆分为两单，且ERP内的订单会被取消重新抓取，确定拆分吗？"))
                    {
                        // A non-null string result is treated as an error message and the split is
                        // reported as failed.
                        var error =
                            DB.Call("sales.TradeEdit.tradeSplitAndNoticePlatform", tradeId, verId, args.tradeStatus,
                                splitGoods, remarkReason) as string;
                        if (error != null)
                        {
                            Alert(error);
                            return false;
                        }
                        args.splitOk = true;
                        Alert("拆分成功");
                        return true;
                    }
                    // Declining the platform split leaves the trade unchanged and the dialog open.
                    return false;
                }
            }
            DB.Call("sales.TradeEdit.split", tradeId, verId, args.tradeStatus, splitGoods, remarkReason);
            args.splitOk = true;
            Alert("拆分成功");
            return true;
        }

        /// <summary>
        ///     保存并退出
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            bool isOk = ExecSplit(true);
            if (!isOk)
                return;
            EndDialog(IDOK);
        }

        /// <summary>
        ///     继续拆分(重刷加载订单数据)
        /// </summary>
        [Click("#btn_continue_split")]
        private void OnClickContinueSplit()
        {
            // A plain split with no platform check; on success the window stays open on the
            // reduced trade.
            bool isOk = ExecSplit();
            if (!isOk)
                return;
            // Rebinding shows the goods still left on the original trade as the base for the next
            // split.
            Q("#main_goods_list").DbBind("sales.TradeQuery.queryOrdersSplitAdapter", args.TradeId); // 刷新左边剩下订单货品列表
            Q("#old_info").Bind("sales.TradeQuery.get", args.TradeId); // 刷新左边剩下订单统计数据
            // totalWeight is reset from the reloaded trade, so later remaining-weight figures
            // start from the reduced trade.
            totalWeight = Q("#old_info [Field='weight']").DecimalValue;
            Q("#old_info [field='left_weight']").SetValue(ModelUtils.ToAmount(totalWeight));
            // New-trade totals and the preview are reset, since the previous preview has already
            // been submitted.
            Q("#new_info [field='goods_num']").SetValue("0.0");
            Q("#new_info [field='weight']").SetValue("0.0");
            Q("#new_info [field='volume']").SetValue("0.0");
            Q("#new_goods_list").ListViewClear();
        }

        /// <summary>
        ///     按组合装拆分
        /// </summary>
        [Click("#btn_suite_split")]
        private void OnClickSuiteSplit()
        {
            var selectedRows = Q("#main_goods_list").FindAll(":root > tr:checked");
            if (selectedRows == null || selectedRows.Count == 0)
            {
                Alert("请选中货品");
                return;
            }
            var suiteCountText = Q("#edt_suite_num").Value;
            // An empty or "0" count is rejected; other text is converted with ToInteger.
            if (suiteCountText.Equals(string.Empty) || suiteCountText.Equals("0"))
            {
                Alert("请填写数量");
                return;
            }
            int suiteCount = suiteCountText.ToInteger();
            var suiteList = new List<String>();
            // Any checked row printed in suite-detail mode aborts the whole operation. The other
            // rows are reduced to unique suite_id;src_oid keys, so each suite instance is handled
            // once.
            foreach (var selectedRow in selectedRows)
            {
                int suiteId = selectedRow.GetData("suite_id", 0).ToInteger();
                string printMode = selectedRow.Field("print_suite_mode").StringValue;
                if (printMode.Equals("组合装明细"))
                {
                    Alert("打印方式为组合装明细时不支持使用");
                    return;
                }
                if (suiteId > 0)
                {
                    string srcOid = selectedRow.Field("src_oid").StringValue;
                    string suiteStr = suiteId + ";" + srcOid;
                    if (!suiteList.Contains(suiteStr))
                    {
                        suiteList.Add(suiteStr);
                    }
                }
            }
            for (int i = 0; i < suiteList.Count; i++)
            {
                string curStr = suiteList[i].ToString();
                // The key is split at its first semicolon back into the suite id and the source
                // order id.
                int suiteIndex = curStr.IndexOf(";");
                int curSuiteId = curStr.Substring(0, suiteIndex).ToInteger();
                string curSrcOid = curStr.Substring(suiteIndex + 1);
                // Every row of a matched suite instance gets a split quantity, including rows that
                // were not checked.
                foreach (var tr in Q("#main_goods_list").Rows())
                {
                    if (tr.Field("src_oid").StringValue.Equals(curSrcOid) && tr.GetData("suite_id", 0).ToInteger() == curSuiteId)
                    {
                        // For a row with num 6, suite_num 3 and count 2, the split is 6/3*2 = 4
                        // and 2 is left; with count 4 the result 8 is capped at 6, leaving 0.
                        decimal splitRadio = tr.Field("suite_num").DecimalValue;
                        decimal goodSum = tr.Field("num").DecimalValue;
                        decimal suiteSum = (goodSum/splitRadio);
                        decimal numRadio = suiteSum*suiteCount;
                        if (numRadio > goodSum)
                        {
                            numRadio = goodSum;
                        }
                        tr.Field("split_num").SetValue(numRadio);
                        // left_num is set directly here, and the header totals are not recomputed.
                        tr.Field("left_num").SetValue(goodSum - tr.Field("split_num").DecimalValue);
                    }
                }
            }
        }
    }
}
