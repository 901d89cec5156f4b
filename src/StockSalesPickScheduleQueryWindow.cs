/*
 * Queries pick progress into the #pick_schedule_list grid from the window's query fields. Before
 * querying, OnClickSearch checks three from/to date pairs in turn with CheckTime. It stops at the
 * first problem, with an alert naming that pair.
 */
using System;
using System.Windows.Forms;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/pick_order_schedule.html", Title = "拣货进度", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX,
        Width = 1024, Height = 768)]
    class StockSalesPickScheduleQueryWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            // The default check-from date is today.
            Q("[qp=ck_from]").SetValue(System.DateTime.Now.Date);
        }
        protected override void OnUnload()
        {

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var checkSendDateTime = CheckTime(Q("[qp=dl_from]").StringValue, Q("[qp=dl_to]").StringValue);
            if (checkSendDateTime != string.Empty)
            {
                Alert("发货时间" + checkSendDateTime);
                return;
            }
            var checkTradeCheckTime = CheckTime(Q("[qp=ck_from]").StringValue, Q("[qp=ck_to]").StringValue);
            if (checkTradeCheckTime != string.Empty)
            {
                Alert("审核时间" + checkTradeCheckTime);
                return;
            }
            var checkPayTime = CheckTime(Q("[qp=pt_from]").StringValue, Q("[qp=pt_to]").StringValue);
            if (checkPayTime != string.Empty)
            {
                Alert("支付时间" + checkPayTime);
                return;
            }
            // Parameters are gathered from the [qp] elements under .flat_bar, which include the
            // date fields checked above.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pick_schedule_list").DbBind("wms.PickSchedule.queryPickSchedule", param);
        }
        /// <summary>
        /// Treats "0000-00-00 00:00:00" as an unset picker. Both unset passes, and only an end set
        /// fails. An unset end counts as today's date. Spans over 90 whole days fail: a start 100
        /// days before today with no end gives 100 and is rejected, while exactly 90 passes.
        /// </summary>
        private string CheckTime(string startTime, string endTime)
        {
            if (startTime.Equals("0000-00-00 00:00:00") && endTime.Equals("0000-00-00 00:00:00"))
            {
                return string.Empty;
            }
            if (startTime.Equals("0000-00-00 00:00:00") && !endTime.Equals("0000-00-00 00:00:00"))
            {
                return "请选择开始时间";
            }
            DateTime end = System.DateTime.Now.Date;
            if (!startTime.Equals("0000-00-00 00:00:00") && endTime.Equals("0000-00-00 00:00:00"))
            {
                end = System.DateTime.Now.Date;
            }
            if (!startTime.Equals("0000-00-00 00:00:00") && !endTime.Equals("0000-00-00 00:00:00"))
            {
                end = DateTime.Parse(endTime);
            }
            var start = DateTime.Parse(startTime);
            if ((end - start).Days > 90)
            { return "最大可选三个月内数据"; }

            return string.Empty;
        }
    }
}
