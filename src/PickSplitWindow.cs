/*
 * Splits one JIT pick order, whose id is in args, into a new order. The user types split_num per
 * goods row; each edit recomputes that row's left_num and marks rows where split_num exceeds num.
 * Generating copies every row with a valid split into #new_goods_list, after checking that at
 * least one unit stays and at least one leaves. Saving, or saving and continuing, runs ExecSplit,
 * which cross-checks both lists and then sends each new row's rec_id, num and suite_id to
 * manualSplit.
 */
using LorreZo.Model;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_pick_split.html", Title = "拣货单拆分", Width = 1024, Height = 768)]
    class PickSplitWindow : BaseWindow<int>
    {
        public PickSplitWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#main_info").DbBind("sales.jit.JitPo.getPick", args);
            Q("#main_goods_list").DbBind("sales.jit.JitPo.queryOrdersSplitAdapter", args);
        }

        [EditValueChanged("[field='split_num']")]
        void OnEditCheckNumChange(Element e)
        {
            if (!Validate(true)) return;

            // The element's oldval attribute holds the last accepted value. An unchanged value
            // returns early, so the row is not recomputed.
            string oldVal = e.Attr("oldval");
            decimal newVal = e.DecimalValue;

            if (oldVal != null && oldVal.ToDecimal() == newVal)
                return;

            e.SetAttr("oldval", newVal);
            Element tr = e.SelectParent("tr");
            RefreshRowColor(tr);
            e.SetState(ElementState.STATE_FOCUS, 0);
        }

        void RefreshRowColor(Element tr)
        {
            // Example: num 5 with split_num 2 gives left_num 3. With split_num 6, the error tip is
            // shown and the row turns red, and left_num keeps its earlier value.
            decimal orderNum = tr.Field("num").DecimalValue;
            decimal send_num = tr.Field("split_num").DecimalValue;

            if (orderNum < send_num)
            {
                Q("#error_tip").SetValue("拆分数量不能大于货品数量");
                tr.SetState(ElementState.STATE_FOCUS, 0);
                tr.SetStyleAttr("color", "red");
                return;
            }
            tr.Field("left_num").SetValue(ModelUtils.ToGoodsNum(orderNum - send_num));
            Q("#error_tip").SetValue(string.Empty);
            tr.SetStyleAttr("color", "black");
        }

        [Click("#btn_generate_new_trade")]
        void OnClickGenerateNewTrade()
        {
            // The new list is cleared first, so rows from an earlier generation never mix with
            // this one, even if the checks below fail.
            Q("#new_goods_list").ListViewClear();

            if (!Validate(true)) return;

            decimal leftNum = 0;
            decimal totalSplitNum = 0;
            // An AlertException thrown inside the loop ends the whole generation as soon as any
            // row splits more than it holds.
            ForEach((element) =>
            {
                decimal num = element.Field("num").DecimalValue;
                decimal split_num = element.Field("split_num").DecimalValue;

                if (num < split_num)
                    throw new AlertException("拆分数量不能大于货品数量");

                // Totals across all rows. For example, rows (num 3, split 1) and (num 2, split 2)
                // give leftNum 2 and totalSplitNum 3.
                leftNum = leftNum + (num - split_num);
                totalSplitNum = totalSplitNum + split_num;
            }, "#main_goods_list > tr:not(.header)");

            // Splitting off every unit would leave the original order empty, so that case is
            // refused.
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

            foreach (Element el in Q("#main_goods_list").Rows())
            {
                decimal splitNum = el.Field("split_num").DecimalValue;
                decimal order_num = el.Field("num").DecimalValue;

                // Rows with nothing to split are skipped here; over-split rows were already
                // rejected by the loop above.
                if (splitNum <= 0 || splitNum > order_num)
                    continue;

                // Copies the row's field inputs, then overrides rec_id and num, so the new row
                // carries the source row's id and only the split amount.
                Dictionary<string, object> inputs = el.Inputs("[field]:not([not_update]):not([not_insert])");
                inputs["rec_id"] = el.RecId();
                inputs["num"] = ModelUtils.ToGoodsNum(splitNum);
                int suite_id = el.GetData("suite_id", 0);
                // A template row from .new_goods_list is cloned for each entry. It carries
                // suite_id as data so that ExecSplit can send it.
                Element newTr = Q(".new_goods_list > tr").Clone().AppendTo(Q("#new_goods_list")).SetAttr("data-suite_id", suite_id);
                newTr.Bind(inputs, "rec_id");
            }

            Q("#new_info [field='goods_num']").SetValue(ModelUtils.ToAmount(totalSplitNum));
        }

        private bool ExecSplit()
        {
            Element new_goods_list = Q("#new_goods_list");
            int count = new_goods_list.ChildrenCount;
            // A new list with at most one child is rejected as not yet split.
            if (count <= 1)
            {
                Alert("请拆分订单");
                return false;
            }

            //货品数量真对sku拆分是否匹配
            if (!GoodsNumCheck())
            {
                Alert("拆分单据货品数量异常,请检查");
                return false;
            }

            var splitGoods = new List<Dictionary<string, object>>();
            new_goods_list.ForEach((element) =>
            {
                int rec_id = element.RecId();
                decimal num = element.Field("num").DecimalValue;
                int suite_id = element.GetData("suite_id", 0);
                splitGoods.Add(new Dictionary<string, object>() { { "rec_id", rec_id }, { "num", num }, { "suite_id", suite_id } });
            }, "tr:not(.header)");

            DB.Call("sales.jit.JitPo.manualSplit", args, splitGoods);
            Alert("拆分成功");
            return true;
        }
        
        private bool GoodsNumCheck()
        {
            decimal diffNum = 0;
            Element main_goods_list = Q("#main_goods_list");
            main_goods_list.ForEach((element) =>
            {
                // Sums num minus left_num over the main rows, and this sum must equal the summed
                // num of the new rows. A split_num edited after generating, without generating
                // again, changes left_num and so fails this check.
                diffNum += element.Field("num").DecimalValue - element.Field("left_num").DecimalValue;
            }, "tr:not(.header)");
            /*获得拆分单的产品数量*/
            decimal outNum = 0;
            Element new_goods_list = Q("#new_goods_list");
            new_goods_list.ForEach((element) => { 
                outNum += element.Field("num").DecimalValue;
            }, "tr:not(.header)");

            /*对比产品数量*/
            if (diffNum != outNum)
            {
                return false;
            }
            return true;
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            bool execSplitSuccess = ExecSplit();
            if (!execSplitSuccess) return;
            EndDialog(IDOK);
        }

        [Click("#btn_continue_split")]
        void OnClickContinueSplit()
        {
            bool execSplitSuccess = ExecSplit();
            if (!execSplitSuccess) return;
            // After a successful split, the main list is reloaded from the server so further
            // splits start from the reduced order, and the new side is reset.
            Q("#main_goods_list").DbBind("sales.jit.JitPo.queryOrdersSplitAdapter", args);
            Q("#new_info [field='goods_num']").SetValue("0.0");
            Q("#new_goods_list").ListViewClear();
        }
    }
}
