/*
 * Edits one stock count settlement: args is the stored settlement id (0 for new), and pdOrderId is
 * the count order it settles. A new settlement gets pdOrderId from the count order picker and an
 * existing one from its loaded header, and the body's selected attribute marks that a count order
 * is set. Each gain or loss row holds total_cost = cost_price × yk_num. RefreshSettleOrder and
 * RefreshCompensate keep yk_amount, compensate_amount and lose_amount in step with the rows.
 * Saving checks the goods and compensation rows and sends the header and both lists in one call.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/pd.html", Title = "盘点结算", Style = Style.WS_POPUP, Width = 540, Height = 320)]
    class StockPdSettleWindow : BaseWindow<int>
    {
        //盘点单ID
        int pdOrderId;

        #region Binds
        [Bind("#pd_order_info")]
        Element pdSettleInfo;       //收货结算信息

        [Bind("#cost_adjust_list")]
        Element goodsList;          //商品列表

        [Bind("#compensate_list")]
        Element compensateList;     //赔付列表
        #endregion

        #region Load
        protected override void OnLoad()
        {
            //初始化附加数据
            this.BindAttach(new Dictionary<string, string>
                {
                    { "#pd_collect", "finance.settle.Pd.getCollect"},
                    { "#compensate_list", "finance.settle.Pd.getCompensateList"}
                });
            if (this.args > 0)
            {
                // The header is bound first because pd_order_id is read from it below.
                // BindSettleDetail takes the stored-settlement branch, since args is above 0.
                pdSettleInfo.DbBind("finance.settle.Pd.get", this.args);
                Q("#main_tabs").Xcall("select", "cost_adjust_detail");
                BindSettleDetail();

                pdOrderId = pdSettleInfo.GetData("pd_order_id", 0);
                // A stored settlement keeps its count order, so reset is hidden.
                Q("#btn_reset").SetStyleAttr("display", "none");
                Q("body").SetAttr("selected");
            }
            this.Maximize();
        }
        #endregion

        #region Click

        [Click("#btn_select")]
        void OnClickSelect()
        {
            var param = new StockPdSelectParams();
            // The picker is limited to count orders with status 35.
            param.Status = new int[] { 35 };

            //打开盘点单选择
            if (this.DoModal<StockPdSelectWindow, StockPdSelectParams>(null, param) != IDOK) return;
            pdOrderId = param.PdID;
            Q("#pd_order_info [field=pd_no]").SetValue(param.PdNO);
            Q("#main_tabs").Xcall("select", "cost_adjust_detail");
            // With args 0, this loads the rows by count order id and recomputes every total_cost.
            BindSettleDetail();
            Q("body").SetAttr("selected");
        }

        [EditValueChanged("#cost_adjust_list [field=cost_price]")]
        void OnCostPriceChange(Element td)
        {
            var row = td.SelectParent("tr");
            //计算成本 = 单价 * 数量
            var price = td.DecimalValue;
            // Example: cost_price 2.5 and yk_num -4 give -10 before ModelUtils.ToAmount.
            // TryRefresh then updates the header totals.
            row.Field("total_cost").Value = ModelUtils.ToAmount(price * row.Field("yk_num").DecimalValue);
            TryRefresh(row);
        }

        /// <summary>
        /// The selector matches only while #pd_order_info carries the changed attribute that
        /// TryRefresh sets on large lists. The handler recomputes the totals and clears that mark.
        /// </summary>
        [Event("#pd_order_info[changed] [dyn_calc]", 1, 65540)]
        void OnClickCalcData()
        {
            RefreshSettleOrder(false);
            pdSettleInfo.RemoveAttr("changed");
        }

        [Click("#btn_yk_expense")]
        void OnClickExpense()
        {
            if (pdOrderId == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            if (!this.Confirm("确定将所有盈亏计入费用吗?")) return;
            // Sets every row's is_expense to true. Only the flag changes; the totals are not
            // recomputed.
            foreach (var tr in Q("#cost_adjust_list").Rows())
            {
                tr.Field("is_expense").SetValue(true);
            }
        }

        [Click("#btn_yk_cost")]
        void OnClickCost()
        {
            if (pdOrderId == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            if (!this.Confirm("确定将所有盈亏计入成本吗?")) return;
            foreach (var tr in Q("#cost_adjust_list").Rows())
            {
                tr.Field("is_expense").SetValue(false);
            }
        }

        [EditValueChanged("#compensate_list td[field=amount]")]
        void OnCompensateChange(Element td)
        {
            RefreshCompensate();
        }

        [Click("#btn_add_compensate")]
        void OnClickAddCompensate()
        {
            if (pdOrderId == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            var args = new CurrentObjectMapParams();

            //打开往来单位选择
            if (this.DoModal<CurrentObjectMapWindow, CurrentObjectMapParams>(null, args) != IDOK) return;

            //判断是否已选择了往来单位
            var ret = compensateList.Q(string.Format("tr[data-object_id={0}]", args.CurrentObjectId));
            // A company already in the list, matched by data-object_id, is selected and scrolled
            // to instead of being added twice.
            if (ret != null)
            {
                compensateList.UnselectAll();
                ret.SetState(ElementState.STATE_CHECKED).ScrollToView(false);
                return;
            }

            //添加赔付
            var tr = compensateList.RowTemplate();
            // New rows come from the list's row template and carry the company id in
            // data-object_id.
            tr.Field("object_no").Text = args.CurrentObjectNo;
            tr.Field("object_name").Text = args.CurrentObjectName;
            tr.SetAttr("data-object_id", args.CurrentObjectId);
            compensateList.Append(tr);
        }

        [Click("#btn_del_compensate")]
        void OnClickDelCompensate()
        {
            if (pdOrderId == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            if (compensateList.NoneSelectedRow())
            {
                Alert("请选择要删除的赔付记录");
                return;
            }
            if (!this.Confirm("确定删除所选赔付吗?")) return;
            // After removal, the compensation total and the loss amount are recomputed from the
            // remaining rows.
            compensateList.FindAll("tr:checked").ForEach(tr => tr.Destroy());
            RefreshCompensate();
        }

        void RefreshCompensate()
        {
            decimal total = 0;
            foreach (var tr in compensateList.Rows())
            {
                total += tr.Field("amount").DecimalValue;
            }
            var val = ModelUtils.ToAmount(total);
            pdSettleInfo.Field("compensate_amount").Value = val;
            var ykAmount = pdSettleInfo.Field("yk_amount").DecimalValue;
            // lose_amount = -yk_amount - compensate_amount, the same rule RefreshSettleOrder uses.
            // For example, yk_amount -50 and compensation 10 give 40.
            var expectValue = -ykAmount - val.ToDecimal();
            pdSettleInfo.Field("lose_amount").Value = expectValue;
        }
        #endregion

        #region Util

        void BindSettleDetail()
        {
            if (this.args > 0)
            {
                // A stored settlement reloads its saved rows and compensation with the amounts
                // already stored, so no recompute follows.
                Q("#cost_adjust_list").DbBind("finance.settle.Pd.getDetail", this.args);
                compensateList.DbBind("finance.settle.Pd.getCompensateList", this.args);
            }
            else if (pdOrderId > 0)
            {
                // A freshly picked count order has no saved totals, so every row's total_cost is
                // recomputed from cost_price and yk_num.
                Q("#cost_adjust_list").DbBind("finance.settle.Pd.getDetailListByPdId", pdOrderId);
                RefreshSettleOrder(true);
            }
        }
      
        #endregion

        #region Expanded

        [Expanded("#main_tabs")]
        void OnTabExpend()
        {
            // The tab binder gets null as its extra argument. The collect tab loads only once a
            // count order is known.
            this.BindTab("#main_tabs", OnBindTab, null);
        }

        void OnBindTab(string name, Element el)
        {
            switch (name)
            {
                case "pd_collect":   //调整汇总
                    {
                        if (pdOrderId > 0)
                        {
                            el.Q("#pd_collect").DbBind("finance.settle.Pd.getCollect", pdOrderId);
                        }
                    }
                    break;
            }
        }
        #endregion

        #region Command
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

        [Click("#btn_reset")]
        void OnClickReset()
        {
            // Clears the header fields, all three lists, pdOrderId and the selected marker, taking
            // the window back to its state before a count order was picked.
            pdSettleInfo.Field("pd_no").SetValue(string.Empty);
            pdSettleInfo.Field("yk_amount").SetValue(0);
            pdSettleInfo.Field("compensate_amount").SetValue(string.Empty);
            pdSettleInfo.Field("lose_amount").SetValue(0);
            pdSettleInfo.Field("remark").SetValue(string.Empty);
            goodsList.ListViewClear();
            compensateList.ListViewClear();
            Q("#pd_collect").ListViewClear();
            pdOrderId = 0;
            Q("body").RemoveAttr("selected");
        }
        #endregion

        #region Logic

        //尝试刷新,如果修改过的数量在100条以下则直接刷新，否则提示重算
        void TryRefresh(Element tr)
        {
            var list = Q("#cost_adjust_list");
            // Below 100 rows, the totals are recomputed at once. At 100 or more, the header is
            // only marked changed, and the recompute waits for the dyn_calc trigger. The edited
            // row is marked changed in either case.
            if (list.ChildrenCount < 100)
            {
                RefreshSettleOrder(false);
            }
            else
            {
                pdSettleInfo.SetAttr("changed");
            }
            if (tr != null)
            {
                tr.SetAttr("changed");
            }
        }

        /// <summary>
        /// 刷新结算单的金额统计信息
        /// </summary>
        /// <param name="refreshAll">是否同时刷新商品成本，如果有数据成本动态绑定，则设为false</param>
        void RefreshSettleOrder(bool refreshAll)
        {
            var goodsList = Q("#cost_adjust_list");
            decimal totalAmount = 0;
            // With refreshAll false, each row's current total_cost is kept as it is, since the
            // cost edit handler has already set it.
            foreach (var tr in goodsList.Rows())
            {
                if (refreshAll)
                {
                    //计算成本 = 单价 * 数量
                    tr.Field("total_cost").Value = ModelUtils.ToAmount(tr.Field("cost_price").DecimalValue * tr.Field("yk_num").DecimalValue);
                }
                totalAmount += tr.Field("total_cost").DecimalValue;
            }
            var val = ModelUtils.ToAmount(totalAmount);
            pdSettleInfo.Field("yk_amount").Value = val;
            //总金额 = 盈亏金额 + 赔付金额
            var lossAmount = -val.ToDecimal() - pdSettleInfo.Field("compensate_amount").DecimalValue;
            // Example: row totals -30 and -20 give yk_amount -50. With compensate_amount 10,
            // lose_amount is 50 - 10 = 40.
            pdSettleInfo.Field("lose_amount").Value = lossAmount.ToString();
        }

        void SaveSettleOrder(int submitType)
        {
            if (pdOrderId == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            // Only submission asks for confirmation; save goes straight through.
            if (submitType == 1 && !Confirm("确定要提交盘点结算吗?")) return;
            var pdSettleParam = pdSettleInfo.Fields(false, "spec_id", "defect", "yk_amount", "goods_amount", "compensate_amount", "remark");
            pdSettleParam["pd_order_id"] = pdOrderId;
            var goodsParam = new List<Dictionary<string, object>>();
            foreach (var tr in Q("#cost_adjust_list").Rows())
            {
                // The first row with an empty cost price stops the save and is selected and
                // scrolled into view, and nothing is sent.
                if (tr.Field("cost_price").StringValue == string.Empty)
                {
                    Alert("未知成本价");
                    Q("#cost_adjust_list").UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED).ScrollToView(false);
                    return;
                }
                var item = tr.Fields(true, "spec_id", "defect", "yk_num", "stockin_price", "cost_price", "total_cost", "is_expense", "remark", "batch_id", "expire_date");
                goodsParam.Add(item);
            }

            //赔付记录
            var compensateParam = new List<Dictionary<string, object>>();
            foreach (var tr in Q("#compensate_list").Rows())
            {
                // Each compensation amount must be above 0; a zero or negative amount stops the
                // save before the call.
                if (tr.Field("amount").DecimalValue <= 0)
                {
                    Alert("赔付金额必须大于0");
                    return;
                }
                var item = tr.Fields(true, "object_id", "amount", "remark");
                compensateParam.Add(item);
            }
            // submitType is 0 for save and 1 for submit. args is passed unchanged, and the dialog
            // closes with result 1 after the call returns.
            DB.Call("finance.settle.Pd.save", this.args, pdSettleParam, goodsParam, compensateParam, submitType);
            this.EndDialog(1);
        }
        #endregion
    }
}
