/*
 * Splits part of a stockin order's goods into a new stockin order. OnLoad lists the original
 * order's goods, and the user types a split_num for each row; each edit is checked against the
 * row's num and updates left_num and the row's color. The generate button rebuilds the new-order
 * list from rows with a valid split quantity. Save checks that the two lists balance, then sends
 * the stockin ID, version and split rows to the server and closes the dialog.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The caller fills in the order being split; versionId is passed to the split call with the
    /// ID.
    /// </summary>
    class StockinSplitParams
    {
        public int stockinId;
        public string stockinNo;
        public int versionId;
    }

    /// <summary>
    /// 入库单拆分窗口
    /// </summary>
    [Window(View = "stock/stock_in/stockin_split.html", Title = "入库单拆分", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockinSplitWindow : BaseWindow<StockinSplitParams>
    {
        /// <summary>
        /// 窗口加载
        /// </summary>
        protected override void OnLoad()
        {
            Q("#edt_oristockinno_main").SetValue(this.args.stockinNo);
            Q("#main_goods_list").DbBind("wms.stockin.PreStockin.queryOrdersSplit", args.stockinId);
            this.Maximize();
        }

        [Htmlayout.EditValueChanged("[field='split_num']")]
        private void OnEditCheckNumChange(Element e)
        {
            // The oldval attribute remembers the last value seen, so an unchanged value skips the
            // row refresh.
            if (!Validate())
            {
                return;
            }
            //old value
            var old_val = e.Attr("oldval");
            var new_val = e.DecimalValue;
            if (old_val != null && old_val.ToDecimal() == new_val)
            {
                return;
            }
            e.SetAttr("oldval", new_val);
            var row = e.SelectParent("tr");
            RefreshRowColor(row);

            e.SetState(Htmlayout.ElementState.STATE_FOCUS, 0); //保留焦点
        }

        /// <summary>
        /// If split_num exceeds num, an error tip is shown, the row turns red and left_num is not
        /// touched; otherwise left_num = num - split_num, so 10 and 4 give 6.
        /// </summary>
        private void RefreshRowColor(Element tr)
        {
            var picknum = tr.Field("num").DecimalValue;
            var checknum = tr.Field("split_num").DecimalValue;
            if (picknum < checknum)
            {
                Q("#error_tip").SetValue("拆分数量不能大于货品数量");
                tr.SetState(Htmlayout.ElementState.STATE_FOCUS, 0); //保留焦点
                tr.SetStyleAttr("color", "red");
            }
            else
            {
                tr.Field("left_num").SetValue((ModelUtils.ToGoodsNum(picknum - checknum)));
                Q("#error_tip").SetValue(string.Empty);
                tr.SetStyleAttr("color", "black");
            }
        }


        /// <summary>
        /// 生成新入库单
        /// </summary>
        [Htmlayout.Click("#btn_generate_new_stockin")]
        private void OnClickGenerateNewStockin()
        {
            // The new list is cleared first, so every click rebuilds it from the current split
            // values.
            Q("#new_goods_list").ListViewClear();
            if (!Validate())
            {
                return;
            }
            decimal leftNum = 0;
            decimal totalSplitNum = 0;
            // Any row with split_num above num stops the generation with an alert exception.
            ForEach(element =>
            {
                decimal num = element.Field("num").DecimalValue;
                decimal split_num = element.Field("split_num").DecimalValue;
                if (num < split_num)
                {
                    throw new Htmlayout.AlertException("拆分数量不能大于货品数量");
                }
                leftNum += num - split_num;
                totalSplitNum += split_num;
            }, "#main_goods_list >tr:not(.header)");
            // A left total of 0 means every item would move, so the original order must keep at
            // least one.
            if (leftNum == 0)
            {
                Alert("原入库单至少要保留一件货品");
                return;
            }
            if (totalSplitNum == 0)
            {
                Alert("至少要拆出一件货品");
            }
            // Only rows with 0 < split_num <= num are copied, as a clone of the .new_goods_list
            // template row, carrying the row's rec_id, the split quantity as num, and the remark.
            foreach (var goodsRow in Q("#main_goods_list").Rows())
            {
                Decimal splitNum = goodsRow.Field("split_num").DecimalValue;
                Decimal num = goodsRow.Field("num").DecimalValue;
                if (splitNum > 0 && splitNum <= num)
                {
                    var row = goodsRow.Inputs("[field]:not([not_update]):not([not_insert])");
                    row["rec_id"] = goodsRow.RecId();
                    row["num"] = ModelUtils.ToGoodsNum(splitNum); //拆分出来的数量记录
                    row["remark"] = goodsRow.Field("remark").StringValue;
                    var r = Q(".new_goods_list > tr").Clone().AppendTo(Q("#new_goods_list"));
                    r.Bind(row);
                }
            }
            Q("#new_info [field='goods_num']").SetValue(ModelUtils.ToAmount(totalSplitNum));
        }

        /// <summary>
        /// Compares the quantity removed from the original (num - left_num per row) with the total
        /// of the new list; for example, rows 10/6 and 5/5 give 4, so the new rows must also add up
        /// to 4.
        /// </summary>
        private bool GoodsNumCheck()
        {
            decimal diffNum = 0;
            Q("#main_goods_list").ForEach(el =>
            {
                diffNum += el.Field("num").DecimalValue - el.Field("left_num").DecimalValue;
            }, "tr:not(.header)");
            decimal outNum = 0;
            Q("#new_goods_list").ForEach(el =>
            {
                outNum += el.Field("num").DecimalValue;
            }, "tr:not(.header)");
            if (diffNum != outNum)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 保存按钮点击
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!this.ExecSplit())
            {
                return;
            }
            this.EndDialog(1);
        }

        /// <summary>
        /// 执行拆分
        /// </summary>
        private bool ExecSplit()
        {
            var splitRowCount = Q("#new_goods_list").ChildrenCount;
            // A list with one child or fewer is treated as having no split rows.
            if (splitRowCount <= 1)
            {
                Alert("请拆分订单");
                return false;
            }
            if (!GoodsNumCheck())
            {
                Alert("拆分单据货品数量异常，请检查");
                return false;
            }
            List<Dictionary<string, object>> splitGoods = new List<Dictionary<string, object>>();
            Q("#new_goods_list").ForEach(e =>
            {
                int recId = e.RecId();
                Decimal num = e.Field("num").DecimalValue;
                String remark = e.Field("remark").StringValue;
                splitGoods.Add(new Dictionary<string, object>()
                                {
                                    { "rec_id", recId},
                                    { "num", num},
                                    { "remark",remark}
                                });
            }, "tr:not(.header)");
            // Sends the stockin ID, the caller's version and one rec_id/num/remark entry per new
            // row in a single call.
            int version = args.versionId;
            DB.Call("wms.stockin.PreStockin.Split",
            args.stockinId, version, splitGoods);
            return true;
        }
    }
}
