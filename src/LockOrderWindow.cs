/*
 * Shows locked stock orders. On load it attaches the detail and log lists to their queries, then
 * pages #po_list through wms.StockLockOrder.query using the filter bar. Map_Vzlw is a plain holder
 * of three integer fields.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_lock/lock_order_mgr.html", Title = "锁定单据", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    public class LockOrderManageWindow : BaseWindow<Object>
    {

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                {"#lock_order_detail_list","wms.StockLockOrder.getOrderDetail" },
                {"#lock_order_log","wms.StockLockOrder.getPoLog"}
            });
            OnClickSearch();
        }

        /// <summary>
        /// This method has no event attribute, so in this code the search runs only from OnLoad.
        /// </summary>
        void OnClickSearch()
        {
            var qp = Q(".flat_bar").ToQueryParam();
            Q("#po_list").DbPageBind("wms.StockLockOrder.query", qp);
        }
    }

    class Map_Vzlw
    {
        public int id;
        public int virtual_zlw;
        public int vtrue;
    }
}
