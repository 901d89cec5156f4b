/*
 * Defines the arguments for a processing-result window and shows one record in one of two modes.
 * Type 1 shows the stored change text. Any other value shows the record's order rows, fetched with
 * RecordId and the current #handle_status choice, and fetched again whenever that choice changes.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Filled by the caller; Info is read only in Type 1 mode and RecordId only in the other mode.
    /// </summary>
    class IntelProcessParams {
        public int Type;
        public string Info;
        public int RecordId;
    }
    [Window(View = "sales/trade_query/trade_intel_change_info_alert.html", Title = "订单智能处理", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class TradeIntelProcessChangeIndoWindow : BaseWindow<IntelProcessParams>
    {
        public TradeIntelProcessChangeIndoWindow()
        {
        }
        protected override void OnLoad()
        {
            // Any Type other than 1, not only 2, selects the detail mode.
            if (args.Type == 1)
            {
                SetTitle("操作内容");
                Q("#change_info").SetStyleAttr("display", "block");
                Q("#trade_detail").SetStyleAttr("display", "none");
                Q("#handle_status_div").SetStyleAttr("display", "none");
                string changeInfo = args.Info;
                // Null and empty text both show "无".
                if (!string.IsNullOrEmpty(changeInfo))
                {
                    Q("#message").SetValue(changeInfo);
                }
                else
                {
                    Q("#message").SetValue("无");
                }
            }
            else
            {
                SetTitle("处理详情");
                Q("#change_info").SetStyleAttr("display", "none");
                Q("#trade_detail").SetStyleAttr("display", "block");
                Q("#handle_status_div").SetStyleAttr("display", "block");
                object handleStatus = Q("#handle_status").GetValue();
                int recordId = args.RecordId;
                // A record id of 0 or below leaves the list unbound, though the status filter is
                // still shown.
                if(recordId > 0){
                    Q("#trade_list").DbPageBind("sales.SalesTradeIntelProcess.get", recordId, handleStatus);
                }
            }
        }
        [SelectChanged("#handle_status")]
        void HandleStatusChanged()
        {
            object handleStatus = Q("#handle_status").GetValue();
            int recordId = args.RecordId;
            if(recordId > 0){
                Q("#trade_list").DbPageBind("sales.SalesTradeIntelProcess.get", recordId, handleStatus);
            }
        }
    }
}
