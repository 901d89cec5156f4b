/*
 * Lists processing records filtered by args.TypeList and opens TradeIntelProcessChangeIndoWindow
 * for a clicked row. The list loads on open and again on #btn_refresh. Each row button builds an
 * IntelProcessParams from its row.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class TradeIntelProcessResultParams {
        public string TypeList;
     }
    [Window(View = "sales/trade_query/trade_intel_process_result.html", Title = "批量处理结果", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 1060, Height = 640)]
    class TradeIntelProcessResultWindow : BaseWindow<TradeIntelProcessResultParams>
    {
        public TradeIntelProcessResultWindow()
        {
        }
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_refresh")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            // TypeList is passed unparsed, as one string value under operate_type.
            queryParams.Add("operate_type", args.TypeList);
            Q("#record_list").DbPageBind("sales.SalesTradeIntelProcess.query", queryParams);
        }

        [Click("#operate1,#operate2")]
        void OnClickChangeInfo(Element e)
        {
            // The clicked button's parent element is treated as the record row.
            Element item = e.Parent;
            if (item == null)
            {
                Alert("请选择记录");
                return;
            }
            IntelProcessParams param = new IntelProcessParams();
            // #operate1 opens the text mode with the row's change_info, or an empty string if it
            // has none; #operate2 opens the detail mode with the row's record id.
            if (e.Attr("id") == "operate1")
            {
                param = new IntelProcessParams { Type = 1, Info = item.GetData("change_info", string.Empty).ToString() };
            }
            else
            {
                param = new IntelProcessParams { Type = 2, RecordId = item.RecId() };
            }
            if (DoModal<TradeIntelProcessChangeIndoWindow, IntelProcessParams>(null, param) != IDOK)
            {
                return;
            }
        }
    }
}
