/*
 * A window that creates a settlement order for a defect-change order. When args is positive,
 * OnLoad loads that change's header and goods for editing. Otherwise the user picks a confirmed
 * change order through a select dialog, which fills the header and rebinds the goods.
 * RefreshSettleOrder totals the goods rows into the header. The shared orderId field is set on
 * load or selection, cleared by reset, and must be non-zero before SaveSettleOrder sends header
 * and rows to the database.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/defect_change.html", Title = "正残转换结算开单", Style = Style.WS_VISIBLE | Style.WS_BORDER, Width = 540, Height = 320)]
    internal class StockDefectChangeSettleWindow : BaseWindow<int>
    {
        [Bind("#order_info")]
        private Element settleInfo;
        /// <summary>
        /// Id of the chosen defect-change order; 0 means none, which blocks saving.
        /// </summary>
        private int orderId;

        [Bind("#goods_list")]
        private Element goodsList;
        public StockDefectChangeSettleWindow()
        {

        }
        protected override void OnLoad()
        {
            // A positive args is the id of the record being edited; otherwise the form stays empty
            // until a change order is selected.
            if (args > 0)
            {
                // The cast throws if the call does not return an IDictionary.
                IDictionary<string, object> changeDetail = (IDictionary<string, object>)DB.Call("finance.settle.DefectChange.get", args);
                settleInfo.Bind(changeDetail);
                orderId = changeDetail["change_id"].ToInteger();

                goodsList.DbBind("finance.settle.DefectChange.getDetailByEdit", args);
                // False keeps the total_price already stored on each loaded row and only re-sums
                // the header totals.
                RefreshSettleOrder(false);

                Init();
                // Reset is hidden in edit mode because it would clear the loaded change order and
                // set orderId to 0.
                Q("#btn_reset").SetStyleAttr("display", "none");
              

            }
            this.Maximize();
        }

        private void Init()
        {
            // OnclickReset removes this attribute again.
            Q("body").SetAttr("selected", string.Empty);
        }

        [Click("#btn_select")]
        private void OnClickSelect()
        {
            // The picker only offers change orders in the confirmed state.
            StockDefectChangeSelectParams selectParams = new StockDefectChangeSelectParams()
            {
                Status = new int[] {(int)StockOrderState.STOCK_DEFECT_CHANGE_CONFIRMED
                }
            };

            // On cancel, the current selection and rows stay as they were.
            if (DoModal<StockDefectChangeSelectWindow, StockDefectChangeSelectParams>(null, selectParams) != IDOK)
            {
                return;
            }
            var singleChangeInfo = selectParams.SingleOrderInfo;
            orderId = singleChangeInfo.OrderId;

            settleInfo.SetData("change_id", orderId);
            settleInfo.Field("defect_change_no").SetValue(singleChangeInfo.OrderNo);
            settleInfo.Field("warehouse_id").SetValue(singleChangeInfo.WarehouseId);
            
            settleInfo.Field("type_string").SetValue(singleChangeInfo.TypeString);
            settleInfo.Field("type").SetValue(singleChangeInfo.Type);
            settleInfo.Field("remark").SetValue(singleChangeInfo.Remark);

            goodsList.DbBind("finance.settle.DefectChange.getDetailBySettle", orderId);
            // True recomputes every freshly bound row's total_price from settle_num times
            // avg_cost.
            RefreshSettleOrder(true);

            Init();
        }

        private void RefreshSettleOrder(bool refreshAll)
        {
            // total_amount starts from other_amount but total_cost does not. For example, other 10
            // and rows of 2×5.5 and 3×4 give total_cost 23 and total_amount 33.
            decimal totalCost = 0, totalAmount = settleInfo.Field("other_amount").DecimalValue;
            ForEach(e =>
            {
                if (refreshAll)
                {
                    decimal stockNum = e.Field("settle_num").DecimalValue;
                    decimal cost = e.Field("avg_cost").DecimalValue;
                    e.Field("total_price").Value = ModelUtils.ToAmount(cost * stockNum);
                }

                totalCost += e.Field("total_price").DecimalValue;
                totalAmount += e.Field("total_price").DecimalValue;
            }, "#goods_list >tr:not(.header)");

            settleInfo.Field("total_cost").SetValue(totalCost);            
            settleInfo.Field("total_amount").SetValue(totalAmount);
        }

        /// <summary>
        /// Leaving the other_amount field re-sums the totals without touching the row prices.
        /// </summary>
        [LostFocus("[field='other_amount']")]
        private void OnChangePrice(Element e)
        {
            RefreshSettleOrder(false);
        }

        [Click("#btn_reset")]
        private void OnclickReset()
        {
            settleInfo.Field("defect_change_no").SetValue(string.Empty);
            settleInfo.Field("type_string").SetValue(string.Empty);
            // Clears the header fields, the goods rows and orderId, returning the form to the
            // unselected state.
            settleInfo.Field("warehouse_id").SetValue(0);
            settleInfo.Field("total_amount").SetValue(ModelUtils.ToAmount(0));
            settleInfo.Field("total_cost").SetValue(ModelUtils.ToAmount(0));
            settleInfo.Field("other_amount").SetValue(ModelUtils.ToAmount(0));
            settleInfo.Field("remark").SetValue(string.Empty);

            goodsList.ListViewClear();
            orderId = 0;

            Q("body").RemoveAttr("selected");
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            SaveSettleOrder((int)StockOrderSaveType.SAVE);
        }
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            SaveSettleOrder((int)StockOrderSaveType.SAVE_SUBMIT);
        }

        private void SaveSettleOrder(int submit)
        {
            // orderId is 0 before any selection and after reset.
            if (orderId == 0)
            {
                Alert("请选择正餐转换单");
                return;
            }

            Dictionary<string, object> orderInfo = settleInfo.Fields(true, new string[]{
                "warehouse_id","type","total_cost","other_amount","remark"
            });

            // change_id comes from orderId, not from the bound fields.
            orderInfo["change_id"] = orderId;

            List<Dictionary<string, object>> goods = new List<Dictionary<string, object>>();
            foreach (Element e in goodsList.Rows())
            {
                var fields = e.Fields(true, new[]{
                    "spec_id","defect","settle_num","avg_cost","remark"
                });
                goods.Add(fields);
            }

            // A selected order with no goods rows is not saved.
            if (goods.Count == 0)
            {
                Alert("无结算货品");
                return;
            }

            // args goes along as the record id, and submit chooses plain save or save-and-submit.
            // The dialog closes with 1 only after the call returns.
            DB.Call("finance.settle.DefectChange.save", args, orderInfo, goods, submit);
            EndDialog(1);
        }


    }
}
