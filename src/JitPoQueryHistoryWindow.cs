/*
 * Lets a user browse archived JIT pick lists, see one pick list's details, log and raw orders in
 * bottom tabs, and unfile selected pick lists. OnLoad attaches each list element to its HisJitPo
 * query. A search pages #pick_list with the filter bar's [qp] fields. A row click or a tab switch
 * rebinds the active tab for the checked row. After an unfile or after the raw order dialog
 * closes, #pick_list is refreshed so it shows the server's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_po_query_history.html",
        Title = "历史Jit拣货单管理",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Width = 1024, Height = 768)]
    class JitPoQueryHistoryWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>()
            {
                { "#pick_list", "sales.jit.HisJitPo.queryHisOrderList" },
                { "#pick_detail_list", "sales.jit.HisJitPo.getHisOrderDetailList" },
                { "#raw_pick_list", "sales.jit.HisJitPo.getHisRawOrderList" },
                { "#pick_log_list", "sales.jit.HisJitPo.getHisOrderLog" },
            });
        }

        protected override void OnUnload()
        {
            // Closes the error list window held in errorWin, if there is one, when this window
            // unloads.
            if (null != errorWin) errorWin.EndDialog(IDCANCEL);
        }



        #region 查询

        [Click("#btn_search")]
        void OnClickPickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pick_list").DbPageBind("sales.jit.HisJitPo.queryHisOrderList", param);
        }


        [Expanded("#pick_bottom_tabs")]
        void OnSwitchPickBottomTabs()
        {
            // Rebinding when a tab expands fills the newly opened tab with data for the row that
            // is already checked, without another row click.
            OnClickPickList();
        }

        [ClickTR("#pick_list")]
        void OnClickPickList()
        {
            var el = Q("#pick_list > tr:checked");
            if (el == null)
                return;

            // A pick list with no source tids still gets every tab bound, as in the live pick list
            // window, so no tab keeps the previous pick list's contents.
            var rid = el.GetData("src_tids", string.Empty);

            int tid = el.RecId();

            // BindTab passes the record id and the src_tids string on to OnBindPickTab as orderId
            // and srcTid.
            this.BindTab("#pick_bottom_tabs", OnBindPickTab, tid, rid);
        }

        void OnBindPickTab(string name, Element el, int orderId, string srcTid)
        {
            // Detail and log are looked up by the pick list's record id, and raw orders by its
            // source tids. A tab name not listed here binds nothing.
            switch (name)
            {
                case "pick_detail":
                    Q("#pick_detail_list").DbPageBind("sales.jit.HisJitPo.getHisOrderDetailList", orderId);
                    break;

                case "pick_log":
                    Q("#pick_log_list").DbBind("sales.jit.HisJitPo.getHisOrderLog", orderId);
                    break;

                case "raw_pick":
                    Q("#raw_pick_list").DbBind("sales.jit.HisJitPo.getHisRawOrderList", srcTid);
                    break;
            }
        }


        #endregion

        [Command("#mnu_unfile")]
        void OnClickUnfile()
        {
            Element elTable = Q("#pick_list");
            List<int> rids = elTable.SelectedRowsId(false);
            if (rids.Count < 1)
            {
                Alert("请至需要反归档的拣货单！");
                return;
            }

            using (DB.Protect(true, 180000))
            {
                DB.Call("sales.jit.HisJitPo.batchJitOrderUnFile", rids);
            }

            // The refresh makes the list show the server's state after the batch unfile call.
            Q("#pick_list").DbRefresh();
        }

        [Click("#btn_raw_order_query")]
        private void OnClickRawOrderQuery()
        {
            DoModal<RawJitOrderHistoryWindow, object>();
            // Runs only after the raw order dialog closes, whatever result it returns.
            Q("#pick_list").DbRefresh();
        }
    }
}
