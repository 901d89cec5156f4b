/*
 * Builds or edits a settlement for an outer outbound order in the same way as the inbound window.
 * An existing settlement is loaded when args is positive; otherwise a source order is chosen in a
 * modal selector that fills the header and binds its rows. Each row's total is price times
 * settle_num, summed into total_cost, and there is no post-fee sharing. Before saving, every row
 * with a spec_id must have a price, and a zero price is accepted only when the row has an
 * avg_cost.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/outer_out.html",
      Title = "外仓结算", Width = 800, Height = 500, Style = Style.WS_OVERLAPPED)]
    class OuterOutSettleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Id of the source outbound order; zero means none is selected and blocks saving.
        /// </summary>
        private int outerOutId;

        protected override void OnLoad()
        {
            if (args > 0)
            {
                Q("#outer_order_info").DbBind("finance.settle.OuterOut.get", args);
                Q("#goods_list").DbBind("finance.settle.OuterOut.getDetailByEdit", args);

                outerOutId = Q("#outer_order_info").GetData("other_id", 0);

                // Init runs after the rows are bound, since it reads each row's avg_cost.
                Init();

                Q("#btn_reset").SetStyleAttr("display", "none");
            }

            this.Maximize();
        }

        [Click("#btn_select")]
        void OnClickSelect()
        {
            var param = new StockOuterOutSelectParams() { Status = new int[] { 40 }, OrderType = new int[] { 0, 4 } };
            var result = DoModal<StockOuterOutSelectWindow, StockOuterOutSelectParams>(null, param);
            if (result != ModalResult.OK)
                return;

            var outInfo = param.stockOuterOutOrderInfo;

            outerOutId = outInfo.OuterOutOrderId;

            var outEle = Q("#outer_order_info");
            outEle.SetData("other_id", outerOutId);

            outEle.Field("outer_out_no").SetValue(outInfo.OuterOutOrderNo);
            outEle.Field("logistics_id").SetValue(outInfo.LogisticsId);
            outEle.Field("logistics_no_list").SetValue(outInfo.LogisticsNo);
            outEle.Field("warehouse_id").SetValue(outInfo.WarehouseId);
            outEle.Field("remark").SetValue(outInfo.Remark);
            outEle.Field("post_fee").SetValue(0.ToAmount());

            var goodsList = Q("#goods_list");

            goodsList.DbBind("finance.settle.OuterOut.getDetailBySettle", outerOutId);

            // Totals are recomputed from price × settle_num before Init adjusts the price fields.
            CalTotalCost(true);
            Init();
        }

        [LostFocus("[field=price]")]
        void OnChangePlannedCost(Element e)
        {
            // The price field's parent is taken as the row.
            var tr = e.Parent;
            var price = tr.Field("price").DecimalValue;
            var settleNum = tr.Field("settle_num").DecimalValue;

            tr.Field("total_price").SetValue((price * settleNum).ToAmount());
            CalTotalCost(true);
        }

        /// <summary>
        /// Sums total_price of every non-header row into total_cost, recomputing each row first
        /// when refreshAll is true.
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
        /// Clears the header and list and zeroes outerOutId; this button is hidden in edit mode.
        /// </summary>
        [Click("#btn_reset")]
        void OnclickReset()
        {
            var outEle = Q("#outer_order_info");
            outEle.Field("outer_out_no").SetValue(string.Empty);
            outEle.Field("logistics_id").SetValue(string.Empty);
            outEle.Field("logistics_no_list").SetValue(string.Empty);
            outEle.Field("warehouse_id").SetValue(0);
            outEle.Field("post_fee").SetValue(0.ToAmount());
            outEle.Field("total_cost").SetValue(0.ToAmount());
            outEle.Field("remark").SetValue(string.Empty);

            Q("#goods_list").ListViewClear();

            outerOutId = 0;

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
        /// For rows that have an avg_cost, removes the class attribute from the price field, then
        /// marks the body as selected.
        /// </summary>
        void Init()
        {
            ForEach((e) =>
            {
                if (e.Field("avg_cost").StringValue != string.Empty)
                    e.Field("price").RemoveAttr("class");
            }, "#goods_list > tr:not(.header)");

            Q("body").SetAttr("selected", string.Empty);
        }

        void SaveSettleOrder(int submit)
        {
            if (outerOutId == 0)
            {
                Alert("请选择出库调整单");
                return;
            }

            var outerInfo = Q("#outer_order_info");
            var outerInfoFields = outerInfo.Fields(true, "other_id", "logistics_id", "logistics_no_list",
                                                    "total_cost", "warehouse_id", "post_fee", "remark");

            // A chosen logistics company with a zero post fee needs confirmation, because no
            // payable bill is created in that case.
            if (outerInfoFields.GetValue("logistics_id", 0).ToDecimal() != 0 &&
                outerInfoFields.GetValue("post_fee", 0).ToDecimal() == 0)
            {
                if (!Confirm("邮费为0，选择物流公司不会创建对应的应付账单,是否继续？"))
                    return;
            }

            var goodsInfoList = new List<Dictionary<string, object>>();
            foreach (var e in Q("#goods_list").Rows())
            {
                // Rows without a spec_id are skipped and not validated.
                if (e.GetData("spec_id", 0) == 0)
                    continue;

                var fieldValues = e.Fields(true, "spec_id", "defect", "settle_num", "price", "remark");

                // An empty price stops the whole save with an alert, not just this row.
                if(string.IsNullOrEmpty(fieldValues["price"].ToString()))
                {
                    Alert("单价不允许为空");
                    return;
                }

                // A zero price is allowed only when avg_cost is present, which matches the rows
                // Init changed.
                if (e.Field("price").DecimalValue == 0m &&
                    e.Field("avg_cost").StringValue == string.Empty)
                {
                    Alert("结算单价不允许为0");
                    return;
                }

                goodsInfoList.Add(fieldValues);
            }

            if (goodsInfoList.Count == 0)
            {
                Alert("无结算货品");
                return;
            }

            // args is 0 for a new settlement or the id being edited; submit is 0 for save and 1
            // for submit.
            DB.Call("finance.settle.OuterOut.save", args, outerInfoFields, goodsInfoList, submit);
            EndDialog(ModalResult.OK);
        }
    }
}
