using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 现款退货新建
    /// </summary>
    [Window(View = "aftersales/refund/sales_trade_cash_refund.html", Title = "现款退货", Width = 1374, Height = 746, Style = Style.WS_CHILD | Style.WS_MAXIMIZEBOX)]
    class SalesTradeCashRefundWindow : BaseWindow<TradeCashRefundParams>
    {
        /// <summary>
        /// 更新模式（订单新建）
        /// </summary>
        const int UPDATE_MODE_SAVE = 0;
        /// <summary>
        /// 更新模式(订单审核)
        /// </summary>
        const int UPDATE_MODE_CHECK = 1;
        /// <summary>
        /// 更新模式(订单结算) 
        /// </summary>
        const int UPDATE_MODE_SETTLE = 2;

 

        /// <summary>
        /// Ended with result 1 and cleared when the window unloads.
        /// </summary>
        ErrorListWindow errorWin;

        [Bind("#refund_info")]        //退货退款单信息
        Element refundInfo;
        [Bind("#return_list")]        //退货商品明细列表
        Element returnList;
        [Bind("#detail_list")]        //退款明细列表
        Element detailList;

        /// <summary>
        /// Buyer payment account from the loaded trade. It pre-fills refund lines and is restored
        /// when a line stops being buyer-guaranteed.
        /// </summary>
        string payAccount = string.Empty;

        public SalesTradeCashRefundWindow()
        { }

        /// <summary>
        /// Goods are loaded only for a positive trade id; the window is maximized either way.
        /// </summary>
        protected override void OnLoad()
        {
            //销售退货
            if (args.TradeId > 0)
            {
                LoadRefundByTradeOrderList(args.TradeId, args.orderIdList,false);
            }
            this.Maximize();
        }

        void CloseErrorList()
        {
            // Setting the field to null afterwards means a second call does nothing instead of
            // ending the same dialog again.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        protected override void OnUnload()
        {
            CloseErrorList();
        }

        /// <summary>
        /// 退货明细有变化，刷新退货商品货款以及退款明细
        /// </summary>
        void RefreshByRefundGoods(bool refreshAmount)
        {
            // Sums refund_amount over all goods rows, e.g. rows of 30 and 20 give 50.
            decimal totalRefund = 0;
            foreach (Element row in returnList.Rows())
            {
                decimal refund_amount = row.Field("refund_amount").DecimalValue;
                totalRefund += refund_amount;
            }
            bool isCreate = false;
            foreach (Element row in detailList.Rows())
            {
                // Only the first row matching the auto-line marker is updated or removed, because
                // of the break below.
                if (row.Field("refund_type").IntegerValue == 1 && row.Field("is_return").BoolValue)
                {//找到从退货单中生产的退货记录
                    isCreate = true;
                    if (totalRefund > 0)
                    {//退款金额大于0才创建退货退款记录
                        row.Field("refund_amount").SetValue(totalRefund.ToAmount());
                    }
                    else
                    {//否则删除退货的退款记录
                        // Once every goods row is gone or the total is 0, the auto line is removed
                        // rather than left at zero.
                        row.Destroy();
                    }

                    break;
                }
            }

            // If no auto line exists and the total is positive, one is created. Setting
            // refund_type to 1 below lets later refreshes find this line again.
            if (!isCreate && totalRefund > 0)
            {//从退货单中生成退货退款记录
                Element template = Q("#detail_list_temp > tr");
                Element detail = template.Clone();
                detailList.Append(detail);
                if (payAccount != null)
                {
                    detail.Field("pay_account").SetValue(payAccount);
                }
                // The auto line carries only a refund amount, so its receive amount is emptied and
                // locked.
                detail.Field("receive_amount").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED, 0);
                detail.Field("is_guarantee").SetValue(false);
                detail.Field("refund_type").SetValue(1);
                detail.Field("refund_amount").SetValue(totalRefund.ToAmount());
            }

            // The header goods amount always equals the goods total, even when it is 0.
            refundInfo.Field("return_goods_amount").SetValue(totalRefund.ToAmount());

            //退货商品有修改强制刷新退款明细
            if (refreshAmount)
            {
                // The auto line's amount may have changed, so the header refund totals are
                // recomputed after it.
                RefreshByAmountDetail(true);
            }

        }

        /// <summary>
        /// 退款明细有变化，刷新退款价税合计和实退款金额
        /// </summary>
        void RefreshByAmountDetail(bool updatePostage)
        {
            // Only lines with is_return set are summed. For example, an auto line of 50 plus a
            // manual returned line of 10 gives 60; lines not counted toward the return add
            // nothing.
            decimal totalAmount = 0;
            foreach (Element row in detailList.Rows())
            {
                var IsReturn = row.Field("is_return").BoolValue;
                if (IsReturn)
                {
                    totalAmount += row.Field("refund_amount").DecimalValue;
                }
            }

            // The direct and actual refund amounts are both set to the same sum.
            refundInfo.Field("direct_refund_amount").SetValue(totalAmount.ToAmount());
            refundInfo.Field("actual_refund_amount").SetValue(totalAmount.ToAmount());
        }

        //--------------------退款金额-----------------------/
        [Click("#btn_add_detail")]
        void OnClickAddDetail()
        {
            Element template = Q("#detail_list_temp > tr");
            if (payAccount != null)
            {
                // The account is written onto the template row before it is cloned, so the new
                // line starts with the trade's payment account.
                template.Field("pay_account").SetValue(payAccount);
            }
            Element detail = template.Clone().AppendTo(detailList);

            // The receive amount starts locked on a new line.
            detail.Field("receive_amount").SetState(ElementState.STATE_DISABLED, 0);
        }

        [Click("#btn_del_detail")]
        void OnClickDelDetail()
        {
            if (detailList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            // Only checked rows are removed, and the totals are recomputed afterwards.
            detailList.FindAll(":root > tr:checked").ForEach(e => e.Destroy());

            RefreshByAmountDetail(true);
        }

        [EditValueChanged("#detail_list td[field='refund_amount'],#detail_list td[field='receive_amount']")]
        void OnEditRefundDetailAmount(Element e)
        {
            // While any refund amount cell holds an invalid value, the header totals are left
            // unchanged.
            if (detailList.Exists("td[field='refund_amount'][invalid]"))
            {//如果有非法值，转移一次焦点
                e.SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            RefreshByAmountDetail(true);
        }

        [SelectChanged("#detail_list [field='is_return']")]
        void OnAmountIsReturnChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            bool isReturnChange = e.BoolValue;
            // A line counted toward the return unlocks the guarantee option and drops any receive
            // amount. Otherwise the guarantee is cleared and locked and the refund amount is
            // dropped.
            if (isReturnChange)
            {//退款计入退货
                tr.Field("is_guarantee").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                tr.Field("receive_amount").SetValue(string.Empty);
            }
            else
            {//退款不计入退货

                tr.Field("is_guarantee").SetValue(false).SetState(ElementState.STATE_DISABLED, 0);
                tr.Field("refund_amount").SetValue(string.Empty);
            }

            // The two amount cells are toggled in opposite directions by the same flag, so a line
            // carries only one kind of amount.
            tr.Field("refund_amount").ChangeState(!isReturnChange, ElementState.STATE_DISABLED);
            tr.Field("receive_amount").ChangeState(isReturnChange, ElementState.STATE_DISABLED);
            RefreshByAmountDetail(true);
        }

        [ButtonStateChanged("#detail_list [field='is_guarantee']")]
        void OnAmountIsGuaranteeChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (e.BoolValue)
            {//买家担保
                // A buyer-guaranteed line has no refund account, so every account field is cleared
                // and locked.
                tr.Field("account_id").SetValue(0).SetState(ElementState.STATE_DISABLED, 0);
                tr.Field("pay_account").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED, 0);
                tr.Field("account_bank").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED, 0);
                tr.Field("account_name").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED, 0);
            }
            else
            {//非买家担保
                tr.Field("account_id").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                // The trade's payment account is restored, with an empty string if none was
                // cached.
                tr.Field("pay_account").SetValue(payAccount??string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                tr.Field("account_bank").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);//这些必须退可编辑不然无法修改为买家担保
                tr.Field("account_name").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }
            RefreshByAmountDetail(true);
        }

        //--------------------退货商品-----------------------/
        [Click("#btn_del_refund")]
        void OnDeleteRefund()
        {
            if (returnList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            (returnList.A(":root > tr:checked")).ForEach(e => e.Destroy());

            // Removing goods rows can zero the goods total, which also removes the auto refund
            // line.
            RefreshByRefundGoods(true);
        }

        /// <summary>
        /// 退货商品明细退款金额发生变化
        /// </summary>
        [LostFocus("#return_list [field='refund_amount']")]
        void OnRefundAmountChange()
        {
            // Triggered on leaving the cell rather than on each keystroke.
            RefreshByRefundGoods(true);
        }

        /// <summary>
        /// 退货商品明细退货数量发生变化
        /// </summary>
        [LostFocus("#return_list [field='refund_num']")]
        void OnRefundNumChange(Element e)
        {
            Element tr = e.Parent;
            // Recomputes the row amount as price times the new quantity, e.g. 12.5 × 2 = 25, and
            // overwrites any amount typed by hand.
            decimal amount = tr.Field("price").DecimalValue * e.DecimalValue;
            tr.Field("refund_amount").Value = amount.ToAmount();
            RefreshByRefundGoods(true);
        }

        [ButtonStateChanged("#return_list [field='is_guarantee']")]
        void OnGoodsIsGuaranteeChange(Element e)
        {
            // The whole goods total is recomputed when a goods row's guarantee flag changes.
            RefreshByRefundGoods(true);
        }

        /// <summary>
        /// 售后旗标
        /// </summary>
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag dropdown is re-queried after the modal closes so flags edited there show
            // up.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_REFUND);
            Q("#refund_flag").DbRefresh();
        }
        /// <summary>
        /// 售后原因
        /// </summary>
        [Click("#btn_reason")]
        void OnClickReason()
        {
            // Reloads the reason dropdown after the reason editor closes.
            DoModal<OperReasonWindow, LorreZo.Model.OPER_REASON_TYPE>(null, OPER_REASON_TYPE.SALES_REFUND);
            Q("#refund_reason").DbRefresh();
        }

        [Click("#btn_refund_type")]
        void OnClickRefundTypeReason()
        {
            DoModal<OperReasonWindow, LorreZo.Model.OPER_REASON_TYPE>(null, OPER_REASON_TYPE.SALES_REFUND_TYPE);
            // The refund-type select is rebound through a script call with its query name.
            Q("#refund_type").Xcall("bind_select", new object[] { "setting.OperationReason.queryByClassAdapter", "refund_type" });
        }


        void LoadRefundByTradeOrderList(int tradeId, List<int> tradeOrderIdList, bool isGuarantee)
        {
            // Loads the trade header for the buyer nick and the payment account.
            Row row = DB.Row("sales.TradeQuery.get", tradeId);
            refundInfo.Field("buyer_nick").SetValue(row["buyer_nick"]);

            payAccount = row["pay_account"].ToString();
            // With no order list, all goods of the trade are loaded; otherwise the grid is cleared
            // and only the given orders are bound.
            if (tradeOrderIdList == null)
            {
                returnList.DbBind("aftersales.refund.Refund.getSalesOrderById", tradeId, isGuarantee);
            }
            else
            {
                returnList.ListViewClear();
                returnList.DbBind("aftersales.refund.Refund.getRefundGoodsByTradeOrders", tradeOrderIdList, isGuarantee);
            }
            
            List<string> tidList = new List<string>();
            List<string> tradeNoList = new List<string>();
            foreach (Element r in returnList.Rows())
            {
                tidList.Add(r.Field("tid").StringValue);
                tradeNoList.Add(r.Field("trade_no").StringValue);
                // Each row defaults to refunding its whole expire_num at the listed price, e.g. 3
                // × 10 = 30.
                r.Field("refund_num").SetValue(r.Field("expire_num").Value);
                r.Field("refund_amount").SetValue((r.Field("expire_num").DecimalValue * r.Field("price").DecimalValue).ToAmount());
            }
            // Blank ids are dropped and duplicates removed before joining. For example, T1, empty,
            // T1 and T2 become "T1,T2".
            string finalTidList = string.Join(",", (tidList.Where(t => !string.IsNullOrEmpty(t))).Distinct());
            refundInfo.Field("tid_list").SetValue(finalTidList);
            string finalTradeNoList = string.Join(",", (tradeNoList.Where(t => !string.IsNullOrEmpty(t))).Distinct());
            refundInfo.Field("trade_no_list").SetValue(finalTradeNoList);
            //退款金额按整单默认全退，先强制重算
            RefreshByRefundGoods(true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveOrder();
        }

        bool SaveOrder()
        {
            // Returns false without saving when no return warehouse is chosen.
            int returnWareHouseId = Q("[field='return_warehouse_id']").IntegerValue;
            if (returnWareHouseId <= 0)
            {
                Alert("请选择退货入库仓库");
                return false;
            }

            // Header fields from the refund form, with type set to 2.
            var f1 = refundInfo.Fields(false, "buyer_nick", "reason_id", "return_warehouse_id",
                "return_goods_amount", "direct_refund_amount", "actual_refund_amount", "flag_id", "remark");
            f1.Add("type", (byte)2);

            //退货商品明细
            List<Dictionary<string, object>> returnGoodsList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> returnGoodsComList = new List<Dictionary<string, object>>();
            returnList.Rows().ForEach(element =>
            {
                // Each goods row is sent with its refund quantity and amount.
                var goods = element.Fields(true, "rec_id", "trade_order_id", "trade_id", "refund_num", "refund_amount", "is_guarantee", "remark", "spec_id");
                var goodsCom = element.Fields(true, "goods_no", "num");
                decimal refundNum = goods["refund_num"].ToDecimal(0);
                // A zero or negative quantity on any line aborts the whole save through the
                // exception, so nothing is sent to the database.
                if (refundNum <= 0)
                {
                    throw new AlertException("退货入库量必须大于0");
                }
                // The stock-in quantity sent is the same as the refund quantity.
                goods.Add("stockin_num", refundNum);
                returnGoodsList.Add(goods);
                returnGoodsComList.Add(goodsCom);
            });
            //退款金额明细
            List<Dictionary<string, object>> refundAmountList = new List<Dictionary<string, object>>();
            detailList.Rows().ForEach(element =>
            {
                var amount = element.Fields(true, "rec_id", "is_return", "refund_type", "refund_amount", "receive_amount", "is_guarantee", "account_id", "pay_account", "account_bank", "account_name", "remark");
                refundAmountList.Add(amount);
            });
            // The window closes with result 1 only after the database call returns.
            DB.Call("aftersales.refund.Refund.createCashRefund", f1, returnGoodsList, refundAmountList);
            EndDialog(1);

            return true;
        }

    }
}
