/*
 * Defines two sales-statistics dialogs and the parameter classes used here and by
 * PurchaseErrorListNewWindow. StaWayWindow lets the user pick a statistics type and time ranges.
 * On save it writes the type, dates, a summary message, the selected shop ids and status 1 into
 * StaWayParams for the caller. LackTradeDetailWindow pages lack-trade detail rows filtered by its
 * filter bar, optionally seeded with a shop_id from its dictionary args.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    ////销售统计选择统计方式
    [Window(Title = "选择统计方式", View = "statistic/sta_sell/sta_way.html", Width = 460, Height = 300, Style = Style.WS_DLGFRAME)]
    class StaWayWindow : BaseWindow<StaWayParams>
    {
        protected override void OnLoad()
        {
            // All six start and end pickers default to the same current session time, which is
            // also stored as their defval.
            var now = Session.Now;
            var startTime = now.ToString("yyyy-MM-dd HH:mm:ss");

            Q("#start_date").SetValue(startTime).SetAttr("defval", startTime);
            Q("#order_start_date").SetValue(startTime).SetAttr("defval", startTime);
            Q("#pay_start_date").SetValue(startTime).SetAttr("defval", startTime);

            var endTime = now.ToString("yyyy-MM-dd HH:mm:ss");
            Q("#end_date").SetValue(endTime).SetAttr("defval", endTime);
            Q("#order_end_date").SetValue(endTime).SetAttr("defval", endTime);
            Q("#pay_end_date").SetValue(endTime).SetAttr("defval", endTime);


            // Applies the visibility rule for the initial statistics type once at load, since the
            // handler is otherwise bound to selection changes.
            this.onStatChange(Q("#sta_time_type"));
        }
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // status 1 marks a confirmed choice; cancel closes without setting it.
            args.status = 1;
            args.type = Q("#sta_time_type").IntegerValue;
            args.message = GrateCollectMessage(args.type);
            // The shop widget value is cast to int[]. shopIds is left unchanged when that value is
            // null.
            int[] shopIdsStr = (int[])Q("widget[qp='shop_id']").GetValue();
            if (shopIdsStr != null)
            {
                args.shopIds = shopIdsStr.Cast<int>().ToList(); ;
            }
            EndDialog();
        }

        [Click("#btn_cancle")]
        private void OnClickCancle()
        {
            EndDialog();
        }

        /// <summary>
        /// 选择统计方式onchange事件
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[qp=sta_type]")]
        private void onStatChange(Element e)
        {
            var staType = e.IntegerValue;
            // Type 4 hides the single range and shows separate order and pay ranges. Any other
            // type shows only the single range.
            if (staType == 4)
            {
                Q("#stat_time").SetStyleAttr("display", "none");
                Q("#order_stat_time").SetStyleAttr("display", "block");
                Q("#pay_stat_time").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#stat_time").SetStyleAttr("display", "block");
                Q("#order_stat_time").SetStyleAttr("display", "none");
                Q("#pay_stat_time").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// 拼接统计方式
        /// </summary>
        private string GrateCollectMessage(int type)
        {
            var message = "统计方式：";
            var startDate = Q("#start_date").StringValue;
            var endDate = Q("#end_date").StringValue;
            // Pay time, order time and the default case all use the single range. Only the
            // combined type also copies the four order and pay dates into args. startDate and
            // endDate are copied in every case.
            switch (type)
            {
                case (int)StaTypeEnum.STAT_TYPE_PAY_TIME:
                    message = message + "付款时间 | 最后统计日期范围：" + startDate + " - " + endDate;
                    break;
                case (int)StaTypeEnum.STAT_TYPE_ORDER_TIME:
                    message = message + "下单时间 | 最后统计日期范围：" + startDate + " - " + endDate;
                    break;
                case (int)StaTypeEnum.STAT_TYPE_ORDER_AND_PAY_TIME:
                    var orderStartDate = Q("#order_start_date").StringValue;
                    var orderEndDate = Q("#order_end_date").StringValue;
                    var payStartDate = Q("#pay_start_date").StringValue;
                    var payEndDate = Q("#pay_end_date").StringValue;

                    args.orderStartDate = orderStartDate;
                    args.orderEndDate = orderEndDate;
                    args.payStartDate = payStartDate;
                    args.payEndDate = payEndDate;

                    message = message + "付款时间+下单时间 | 最后统计日期范围：付款时间："
                         + payStartDate + " - " + payEndDate + " 下单时间：" + orderStartDate + " - " + orderEndDate;
                    break;
                default:
                    message = message + "付款时间 | 最后统计日期范围：" + startDate + " - " + endDate;
                    break;
            }
            args.startDate = startDate;
            args.endDate = endDate;
            return message;
        }
    }

    ////采购建议--缺货订单明细
    [Window(Title = "缺货订单明细", View = "statistic/sta_sell/lack_trade_detail.html", Width = 800, Height = 500, Style = Style.WS_DLGFRAME)]
    class LackTradeDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // A shop_id passed by the caller is written into the filter before the filter is read.
            var shopIdStr = args.GetValue("shop_id", null);
            if (shopIdStr != null)
            {
                Q("#shop_id").SetValue(shopIdStr + string.Empty);
            }
            // Filter values come from [qp] elements inside .flat_bar. Only the initial load adds
            // operator_id from the session; OnClickSearch does not.
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            queryParam.Add("operator_id", Session.UID());
            Q("#lack_trade_detail_list").DbPageBind("statistic.StaTradeGatherLack.getLackTradeDetail", queryParam);

        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#lack_trade_detail_list").DbPageBind("statistic.StaTradeGatherLack.getLackTradeDetail", queryParam);
        }
    }


    /// <summary>
    /// Filled by OnClickPurchase with a title, field/caption column pairs and the returned rows.
    /// </summary>
    internal class PurchaseErrorListNewParams
    {
        public string title;
        public List<List<string>> head;
        public RowSet rows;
    }

    /// <summary>
    /// Written by StaWayWindow on save. type holds the selected statistics type, and status is 1
    /// only after save.
    /// </summary>
    internal class StaWayParams
    {
        public string message;
        public int type;
        public string startDate;
        public string endDate;
        public string orderStartDate;
        public string orderEndDate;
        public string payStartDate;
        public string payEndDate;
        public List<int> shopIds;
        public int status;
    }
    
}
