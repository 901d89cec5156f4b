/*
 * Shows one asynchronous batch-operation record in one of two modes chosen by args.Type. Type 1
 * shows the stored change text. Any other value shows the record's order rows, fetched with the
 * record id and the current #handle_status choice, and fetched again each time that choice
 * changes.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_query/sys_async_operate_result_detail.html", Title = "右键批量选择异步处理结果", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class SysAsyncProcessChangeInfoWindow : BaseWindow<IntelProcessParams>
    {
        public SysAsyncProcessChangeInfoWindow()
        {
        }
        protected override void OnLoad()
        {
            // Only Type 1 picks the text mode; Type 2 and every other value fall through to the
            // detail mode.
            if (args.Type == 1)
            {
                SetTitle("操作内容");
                Q("#change_info").SetStyleAttr("display", "block");
                Q("#trade_detail").SetStyleAttr("display", "none");
                Q("#handle_status_div").SetStyleAttr("display", "none");
                string changeInfo = args.Info;
                // Null and empty text both show the placeholder "无", so the message box is never
                // left blank.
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
                // A record id of 0 or below binds nothing, so the list stays empty while the
                // status filter is still visible.
                if(recordId > 0){
                    Q("#order_list").DbPageBind("sales.SysAsyncOperate.get", recordId, handleStatus);
                }
            }
        }
        [SelectChanged("#handle_status")]
        void HandleStatusChanged()
        {
            object handleStatus = Q("#handle_status").GetValue();
            int recordId = args.RecordId;
            if(recordId > 0){
                Q("#order_list").DbPageBind("sales.SysAsyncOperate.get", recordId, handleStatus);
            }
        }
    }
}
