/*
 * Shows archived JIT instant orders in a paged list and lets the user un-archive the selected
 * ones. Loading the window runs the same search as the search button. Un-archiving sends the
 * selected row ids to a server procedure and then refreshes the list so it reflects the change.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(Title = "历史Jit实时订单", View = "sales/jit/jit_trade_query_history.html", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS, Width = 1024, Height = 768)]
    public class JitTradeQueryHistoryWindow : BaseWindow<Object>
    {
        public JitTradeQueryHistoryWindow() : 
			base()
		{
            
        }
    
        /// <summary>
        /// 初始化
        /// </summary>
        protected override void OnLoad()
        {
            // Searches once at load so the list is filled with the toolbar's initial criteria
            // before the user clicks anything.
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string,Object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#jit_trade_list").DbPageBind("sales.jit.HisJitPo.queryHisJitTrade", qp);
        }

        /// <summary>
        /// 反归档
        /// </summary>
        [Command("#mnu_file")]
        private void OnFile()
        {
            List<int> ids = Q("#jit_trade_list").SelectedRowsId();
            int num = ids.Count;
            // An empty selection stops here with an alert, so the server call never receives an
            // empty id list.
            if (num == 0)
            {
                Alert("请选择历史jit实时订单");
                return;
            }
            // Cancelling the confirmation leaves the data untouched.
            if (!Confirm("确定反归档？"))
            {
                return;
            }
            DB.Call("sales.jit.HisJitPo.batchJitInstantOrderUnFile", ids);
            // Re-queries with the current binding so the un-archived orders' new state is shown.
            Q("#jit_trade_list").DbRefresh();
            Alert("反归档成功");
        }
    }
}
