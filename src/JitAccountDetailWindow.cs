/*
 * Shows a paged list of JIT account records from a filter bar, and a PO goods list for the checked
 * record. Clicking a record binds the goods list by that record's PO number. The receive and
 * refund menu commands open `JitReceivePayWindow` with a type code and the record id. When that
 * modal returns, only the affected row is re-read and rebound in place, so the list keeps its
 * position.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// JIT交易账款明细查询
    /// </summary>
    [Window(View = "sales/jit/account_detail.html", Title = "po交易账款明细", Width = 1024, Height = 768,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class JitAccountDetailWindow : BaseWindow<object>
    {
        
        protected override void OnLoad()
        {
            // Attaches the goods list to its query before the first search, so it is set up before
            // any row is clicked.
            Q("#po_goods_list").Xcall(Elements.ATTACH, "jit_get_po_goods_list_by_po_no");
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Query parameters are gathered from the `[qp]` fields inside `.flat_bar`.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#account_detail_list").DbPageBind("fa_jit_check_query", param);

            Q("#po_goods_list").Xcall(Elements.ATTACH, "jit_get_po_goods_list_by_po_no");

        }

        /// <summary>
        /// 点击结账列表，查询po商品表
        /// </summary>
        [ClickTR("#account_detail_list")]
        void OnClickAccountDetailList()
        {
            Element select = Q("#account_detail_list > tr:checked");
            if(select == null)
            {
                return;
            }
            // A row without `po_no` data binds the goods list with an empty string.
            string po_no = select.GetData("po_no", string.Empty);
            
            Q("#po_goods_list").DbBind("jit_get_po_goods_list_by_po_no", po_no);

        }

        /// <summary>
        /// 发生收款
        /// </summary>
        [Command("#mnu_li_receive")]
        void OnClickAccountReceive()
        {
            Element select = Q("#account_detail_list > tr:checked");
            if(select == null)
            {
                Alert("请选择需要收款的PO单");
                return;
            }
                        
            // Type 3 is passed for receive and type 4 for refund, together with the record id.
            int id = select.RecId();
            Dictionary<string, object> param = new Dictionary<string, object> { };
            param.Add("type",3);
            param.Add("rec_id", id);
            DoModal<JitReceivePayWindow, Dictionary<string, object>>(null, param);


            // `DoModal` returns only after the dialog closes, so the re-read below shows whatever
            // the dialog changed; only this row is rebound.
            Row r = DB.Row("fa_jit_check_get", id);
            select.Bind(r, "rec_id", "fa_jit_check_query");
        }

        /// <summary>
        /// 发生退款
        /// </summary>
        [Command("#mnu_li_return")]
        void OnClickAccountReturn()
        {
            Element select = Q("#account_detail_list > tr:checked");
            if (select == null)
            {
                Alert("请选择需要收款的PO单");
                return;
            }

            int id = select.RecId();
            Dictionary<string, object> param = new Dictionary<string, object> { };
            param.Add("type", 4);
            param.Add("rec_id", id);
            // The same flow as receive, with type 4.
            DoModal<JitReceivePayWindow, Dictionary<string, object>>(null, param);


            Row r = DB.Row("fa_jit_check_get",id);
            select.Bind(r, "rec_id", "fa_jit_check_query");
        }
        
        private void RefreshSelectedPo()
        {
        }
    }
}
