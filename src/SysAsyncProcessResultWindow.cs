/*
 * Lists asynchronous batch-operation records and opens a detail window for a clicked row. The list
 * loads once on open and again on #btn_refresh. The two row buttons build an IntelProcessParams
 * from the row and open SysAsyncProcessChangeInfoWindow as a modal dialog with it.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_query/sys_async_operate_result.html", Title = "批量处理结果", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 1060, Height = 640)]
    class SysAsyncProcessResultWindow : BaseWindow<string>
    {
        public SysAsyncProcessResultWindow()
        {
        }
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_refresh")]
        void OnClickSearch()
        {
            Q("#record_list").DbPageBind("sales.SysAsyncOperate.query");
        }

        [Click("#operate1,#operate2")]
        void OnClickChangeInfo(Element e)
        {
            // The clicked button's parent element is taken as the record row, so the change text
            // and record id both come from it.
            Element item = e.Parent;
            if (item == null)
            {
                Alert("请选择记录");
                return;
            }
            IntelProcessParams param = new IntelProcessParams();
            // #operate1 sends the row's change_info text as Type 1, or an empty string when the
            // row has none; #operate2 sends only the row's record id as Type 2.
            if (e.Attr("id") == "operate1")
            {
                param = new IntelProcessParams { Type = 1, Info = item.GetData("change_info", string.Empty).ToString() };
            }
            else
            {
                param = new IntelProcessParams { Type = 2, RecordId = item.RecId() };
            }
            if (DoModal<SysAsyncProcessChangeInfoWindow, IntelProcessParams>(null, param) != IDOK)
            {
                return;
            }
        }
    }
}
