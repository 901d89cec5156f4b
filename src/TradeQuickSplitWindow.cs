/*
 * Splits selected order lines off a trade. OnLoad binds either the normal goods table or the
 * suite-aware one, and each row's split_num is checked when it loses focus. On save, the non-zero
 * split quantities are sent to sales.TradeEdit.split or splitSupSuite. The goodsList selector is
 * the shared state: OnLoad may switch it to #goods_list_sup_suite, and every later query must read
 * that same table. The dialog ends with 1 only after one of the calls is made.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System.Collections.Generic;
    using LorreZo.Model;

    [WindowAttribute(View = "sales/trade_check/trade_quick_split.html", Title = "快速拆分", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 900, Height = 500)]
    internal class TradeQuickSplitWindow : BaseWindow<TradeQuickSplitParams>
    {
        private ErrorListWindow errorWin;
        /// <summary>
        /// Starts true; OnLoad overwrites it from config key gbl_goods_int_count when orders are
        /// present.
        /// </summary>
        private bool goodsCountCheck = true;
        private string goodsList = "#goods_list";

        protected override void OnLoad()
        {
            if ((this.args.tradeId == 0) || (this.args.ordersIds == null))
            {
                this.Alert("未选择要拆分的订单", false, "星河ERP旗舰版");
                return;
            }
            if (this.args.ordersIds.Count == 0)
            {
                this.Alert("未选择要拆分的订单", false, "星河ERP旗舰版");
            }
            else
            {
                this.goodsCountCheck = DB.Cfg.Get("gbl_goods_int_count", true);
                // With supSuite set, the normal table is hidden and the selector is repointed. The
                // suite table is then shown and bound, with bySuite passed along.
                if (this.args.supSuite)
                {
                    this.Q(this.goodsList).SetStyleAttr("display", "none", true);
                    this.goodsList = "#goods_list_sup_suite";
                    this.Q(this.goodsList).SetStyleAttr("display", "block", true);
                    this.Q(this.goodsList).DbBind("sales.TradeEdit.orderListQuickSplitBySuite", new object[] { this.args.tradeId, this.args.ordersIds, this.args.bySuite });
                }
                else
                {
                    this.Q(this.goodsList).DbBind("sales.TradeEdit.orderListQuickSplit", new object[] { this.args.tradeId, this.args.ordersIds });
                }
            }
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
            }
        }

        [LostFocus("[field=split_num]")]
        private void OnEditSplitNum(Element e)
        {
            Element elem = e.SelectParent("tr", 0);
            if (elem == null)
            {
                this.Alert("未找到行", false, "星河ERP旗舰版");
            }
            else
            {
                decimal splitNum = elem.Field("split_num").DecimalValue;
                // With integer checking on, the value is first formatted with at most four decimal
                // places and no trailing zeros, so 3.00 becomes "3" before Utils.IsInteger sees
                // it.
                if (this.goodsCountCheck && !Utils.IsInteger(splitNum.ToString("0.####")))
                {
                    this.Alert("开启整数校验，拆分数量不能为小数", false, "星河ERP旗舰版");
                }
                else
                {
                    decimal actualNum = elem.Field("num").DecimalValue;
                    if (splitNum > actualNum)
                    {
                        this.Alert("拆分数量不能大于货品数量", false, "星河ERP旗舰版");
                    }
                    else
                    {
                        // left_num holds the remaining quantity: num 10 with split_num 3 shows 7.
                        elem.Field("left_num").SetValue(ModelUtils.ToGoodsNum(actualNum - splitNum), true);
                    }
                }
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            decimal allSplitNum = 0M;
            decimal allActualNum = 0M;
            // Totals are taken over all rows in the current table, including rows whose split_num
            // is 0.
            this.ForEach(delegate (Element element) {
                allSplitNum += element.Field("split_num").DecimalValue;
                allActualNum += element.Field("num").DecimalValue;
            }, this.goodsList + ">tr:not(.header)");
            if (allSplitNum == 0M)
            {
                this.Alert("拆分货品总量为0", false, "星河ERP旗舰版");
            }
            else if (this.args.isAllGoods && (allSplitNum == allActualNum))
            {
                this.Alert("不能整单全部拆分", false, "星河ERP旗舰版");
            }
            else
            {
                List<Dictionary<string, object>> goodsInfo = new List<Dictionary<string, object>>();
                this.ForEach(delegate (Element element) {
                    int recId = element.RecId();
                    decimal splitNum = element.Field("split_num").DecimalValue;
                    string remark = element.Field("remark").StringValue;
                    // Only rows with a positive split quantity are sent, each as rec_id, num and
                    // remark.
                    if (splitNum > 0M)
                    {
                        goodsInfo.Add(new Dictionary<string, object> {
                            { 
                                "rec_id",
                                recId
                            },
                            { 
                                "num",
                                splitNum
                            },
                            { 
                                "remark",
                                remark
                            }
                        });
                    }
                }, this.goodsList + ">tr:not(.header)");
                string reason = this.Q("#split_reason").GetValue().ToString();
                // versionId and tradeStatus go to the call along with the goods, and the suite
                // variant also receives bySuite.
                if (this.args.supSuite)
                {
                    DB.Call("sales.TradeEdit.splitSupSuite", new object[] { this.args.tradeId, this.args.versionId, this.args.tradeStatus, goodsInfo, reason, this.args.bySuite });
                }
                else
                {
                    DB.Call("sales.TradeEdit.split", new object[] { this.args.tradeId, this.args.versionId, this.args.tradeStatus, goodsInfo, reason });
                }
                this.EndDialog(1);
            }
        }
    }
}
