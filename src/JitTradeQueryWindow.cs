/*
 * Lists JIT real-time orders through a filter bar, shows the stock reservations of the clicked
 * order in a bottom tab and archives selected orders. Clicking a row binds the tabs with the
 * order's rec id and the order type 60, which OnBindTab passes to the reservation query. Archive
 * failures open an error window, which is kept in a field so that it closes together with this
 * window.
 */
using System.Collections;
using System.Collections.Generic;

using LorreZo.Control;
using LorreZo.Model;

using Htmlayout;

using hg = System.Collections.Generic.Dictionary<string, object>;
using CommonUtil;

using System.Windows.Forms;



namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_trade_query.html",
        Title = "Jit实时订单",
        Style = Style.WS_OVERLAPPED,
        Width = 1024, Height = 768)]
    public class JitTradeQueryWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;
        /// <summary>
        /// Order type passed along with the rec id when the reservations of the clicked order are
        /// queried.
        /// </summary>
        private int ORDER_TYPE_JIT_TRADE = 60;
        public JitTradeQueryWindow()
        {
        }

        protected override void OnUnload()
        {
            // Closes the archive error window, if one was opened, together with this window.
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>()
            {
                 {"#reserve_list", "wms.StockSpec.queryReserveByOrderId"}     //预占明细
            });

            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            hg queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#jit_trade_list").DbPageBind("sales.jit.JitPo.queryJitTrade", queryParam);
        }


        /// <summary>
        /// 选择JIT实时订单列表
        /// </summary>
        [ClickTR("#jit_trade_list > tr")]
        private void OnClickGoodsList()
        {
            Element tr = Q("#jit_trade_list>tr:checked");
            if (tr == null)
                return;
            // The extra array supplies orderType to OnBindTab after the name, element and rec id.
            this.BindTab("#bottom_tabs", this.OnBindTab, tr.RecId(), new object[] { ORDER_TYPE_JIT_TRADE });
        }

        private void OnBindTab(string name, Element el, int recId, int orderType)
        {
            // Only the reservation tab is handled; any other tab name binds nothing here.
            switch (name)
            {
                
                case "reserve_list":
                    el.Q("#reserve_list").DbPageBind("wms.StockSpec.queryReserveByOrderId", recId, orderType);
                    break;
            }
        }

        /// <summary>
        /// 归档
        /// </summary>
        [Command("#mnu_file")]
        private void OnFile()
        {
            var selectedIdList = Q("#jit_trade_list").SelectedRowsId();
            int count = selectedIdList.Count;
            if (count == 0)
            {
                Alert("请选择jit实时订单");
                return;
            }

            if (!Confirm("确定归档？"))
            {
                return;
            }

            

            // Each error row carries order_id as its key, plus order_no and error; the list is
            // refreshed whether or not some orders failed.
            IList errorList = DB.Call("sales.jit.HisJitPo.batchJitInstantOrderFile", selectedIdList) as IList;

            if (errorList.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "归档失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "常态编码 -- 商家编码" }, { "error", "错误原因" } },
                    Rows = errorList,

                });
            }
            else
            {
                Alert("归档成功！");
            }

            Q("#jit_trade_list").DbRefresh();
        }
    }
}
