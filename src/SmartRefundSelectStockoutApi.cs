/*
 * Dialog that lists refund trades from wms.stockin.SmartRefund.queryRefundTradeList, using
 * args.searchValue, selectType and selectCustomerId. It returns the checked trades' ids in
 * args.tradeList and the selected row ids in args.tradeOrderIdList.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    class SmartRefundSelectGoodsParams
    {
        public string searchValue;
        public int selectType;
        public int selectCustomerId;

        public List<int> tradeList;
        public List<int> tradeOrderIdList;
    }

    [Window(Title = "选择退换货品", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, View = "stock/stock_in/sales_refund/smart_refund_select_api.html", Width = 900, Height = 600)]
    class SmartRefundSelectGoodsWindow : BaseWindow<SmartRefundSelectGoodsParams>
    {
        protected override void OnLoad()
        {
            Element sortList = this.Q("#api_trade_list");
            sortList.DbBind("wms.stockin.SmartRefund.queryRefundTradeList", args.searchValue, args.selectType, args.selectCustomerId);
        }

        protected override void OnUnload()
        {
            Window.ClearTimer(imgTimeId);
        }

        /// <summary>
        /// Static, so every instance shares one value; OnUnload passes it to Window.ClearTimer.
        /// </summary>
        protected static int imgTimeId = 0;

        [Click(Key = "#btn_ok"), DblClickTR("#api_trade_list")]
        void OnClickOk()
        {
            args.tradeList = new List<int>();
            this.Q("#api_trade_list").ForEach(delegate(Element e)
            {
                int tradeId = e.GetData("trade_id", 0);
                // Rows without a positive trade_id are skipped.
                if (tradeId > 0)
                    args.tradeList.Add(tradeId);
            }, ":root>tr:checked");

            List<int> tradeOrderIdList = this.Q("#api_trade_list").SelectedRowsId(false);
            args.tradeOrderIdList = tradeOrderIdList;

            // Both lists are assigned before this check, so they hold the current selection even
            // when the dialog stays open.
            if (args.tradeList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            EndDialog(1);
        }

        [Click(Key = "#btn_load_more")]
        void OnClikcLoadMore()
        {
            Element sortList = this.Q("#api_trade_list");
            sortList.ListViewClear();
            // Clears the list and rebinds it with the same arguments plus a trailing true.
            sortList.DbBind("wms.stockin.SmartRefund.queryRefundTradeList", args.searchValue, args.selectType, args.selectCustomerId, true);
        }

    }
}
