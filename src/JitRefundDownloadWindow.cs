/*
 * A modal dialog that checks the download criteria and hands them back through the caller's args
 * dictionary. A warehouse and a shop must be chosen, zero timestamps count as empty, and an end
 * time needs a start time. When all checks pass it fills args and closes with result 1, which the
 * caller tests before downloading.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_refund_download.html",
    Title = "JIT退换单下载", Width = 600, Height = 300,
    Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOOLWINDOW | ExStyle.WS_EX_TOPMOST)]
    /// <summary>
    /// 订单下载的窗体
    /// </summary>
    internal class JitRefundDownloadWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
        }

        /// <summary>
        /// 订单下载按钮的触发事件
        /// </summary>
        [Click("#btn_download")]
        private void OnDownloadTrades()
        {
            int warehouseId = Q("[qp=warehouse_id]").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请输入仓库！");
                return;
            }
            int shopId = Q("[qp=shop_id]").IntegerValue;
            if (shopId == 0)
            {
                Alert("请选择店铺！");
                return;
            }
            string refundNo = this.Field("refund_no").StringValue.Trim();
            string timeFrom = Q("[qp=time_from]").StringValue;
            string timeTo = Q("[qp=time_to]").StringValue;
            // The all-zero timestamp is treated as no time given, so it becomes empty before the
            // start/end rule below.
            if (timeFrom.Equals("0000-00-00 00:00:00"))
            {
                timeFrom = string.Empty ;
            }
            if (timeTo.Equals("0000-00-00 00:00:00"))
            {
                timeTo = string.Empty;
            }
            if (timeFrom.Equals(string.Empty) && !timeTo.Equals(string.Empty))
            {
                Alert("填写结束时间后，起始时间为必填!");
                return;
            }
            // These writes go into the dictionary the caller passed in, so the caller reads them
            // from its own instance after the dialog ends; the end time is stored under the key
            // out_time_start.
            this.args["shop_id"] = shopId;
            this.args["warehouse_id"] = warehouseId;
            this.args["jit_refund_no"] = refundNo;
            this.args["begin_time"] = timeFrom;
            this.args["out_time_start"] = timeTo;
            this.EndDialog(1);
        }
    }
}
