/*
 * Picks one or several "other" inbound business orders and returns them through the shared
 * parameter object. The caller sets Status, Multiple and Mask before opening, and each search
 * turns these into fixed query filters. Clicking a row loads that order's detail lines. On OK or
 * double-click, the checked rows are converted and stored before the dialog ends with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// One selected business order, filled from a list row by RowToOrderInfo.
    /// </summary>
    class StockOtherInInfo
    {
        public int OtherInOrderId;
        public string OtherInOrderNo;
        public int WarehouseId;
        public int LogisticsId;
        public string LogisticsNo;
        public int VersionId;
        public string Remark;
        public int ReasonId;//原因
    }


    /// <summary>
    /// Carries Status, Multiple and Mask into the picker. The result comes back in StockOtherInInfo
    /// in single mode or StockOtherInInfoList in multiple mode.
    /// </summary>
    class StockOtherInSelectParams
    {
        public int[] Status;
        public bool Multiple;
        public bool Mask;
        public StockOtherInInfo StockOtherInInfo;
        public List<StockOtherInInfo> StockOtherInInfoList;
    }

    [Window(View = "stock/stock_other/stock_other_in_select.html", Style = Style.WS_THICKFRAME, Title = "选择业务单", Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class StockOtherInSelectWindow : BaseWindow<StockOtherInSelectParams>
    {
        protected override void OnLoad()
        {
            // When the caller fixes the statuses, the status filter's parent is disabled so the
            // user cannot change it.
            if (args.Status != null)
            {
                this.QP("status").Parent.SetState(ElementState.STATE_DISABLED, 0, true);
            }

            Q("#other_in_detail_list").Xcall("attach", "wms.stockother.InQuery.getDetail");

            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            if (args.Status != null)
            {
                // Caller statuses replace any status value from the filter bar, joined with
                // commas.
                param["status"] = string.Join(",", args.Status);
            }

            if (args.Mask)
            {
                // With Mask set, a mask parameter of 0 is added to the query.
                param["mask"] = 0;
            }

            Q("#order_list").DbPageBind("wms.stockother.InQuery.query", param);
        }

        [ClickTR("#order_list")]
        void OnSelectOrderList()
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
            {
                return;
            }

            int id = tr.RecId();
            Q("#other_in_detail_list").DbBind("wms.stockother.InQuery.getDetail", id);
        }

        /// <summary>
        /// Missing row data falls back to 0 or an empty string. The order number and remark are
        /// read from fields instead of row data.
        /// </summary>
        StockOtherInInfo RowToOrderInfo(Element tr)
        {
            return new StockOtherInInfo
            {
                OtherInOrderId = tr.RecId(),
                OtherInOrderNo = tr.Field("other_in_no").StringValue,
                WarehouseId = tr.GetData("warehouse_id", 0),
                LogisticsId = tr.GetData("logistics_id", 0),
                LogisticsNo = tr.GetData("logistics_no", string.Empty),
                VersionId = tr.GetData("version_id", 0),
                Remark = tr.Field("remark").StringValue,
                ReasonId = tr.GetData("reason_id", 0)
            };
        }

        /// <summary>
        /// 选择订单
        /// </summary>
        [Click("#btn_ok")]
        [DblClickTR("#order_list")]
        void OnSelectedDClick()
        {
            // Single mode takes the one checked row. Multiple mode collects every checked row. An
            // empty selection in either mode shows an alert and keeps the dialog open.
            if (!args.Multiple)
            {
                var tr = Q("#order_list > tr:checked");
                if (tr == null)
                {
                    Alert("请选择其它入库业务单");
                    return;
                }

                args.StockOtherInInfo = RowToOrderInfo(tr);
            }
            else
            {
                List<StockOtherInInfo> orderList = new List<StockOtherInInfo>();
                ForEach(tr =>
                {
                    orderList.Add(RowToOrderInfo(tr));
                }, "#order_list > tr:checked");
                if (orderList.Count == 0)
                {
                    Alert("请选择其它入库业务单");
                    return;
                }

                args.StockOtherInInfoList = orderList;
            }

            EndDialog(1);
        }
    }
}
