/*
 * Manages supplying carts through a paged cart list filtered by the [qp] inputs of .flat_bar, with
 * a log list for the clicked cart. New requires a chosen warehouse, and modify is allowed only for
 * carts whose status is 0. Release works by cart number, while disable and enable send all
 * selected ids after one confirmation. Each action ends by refreshing the cart list.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    ///     补货车
    /// </summary>
    [Htmlayout.Window(View = "stock/stock_sales/pda/supplying_cart_query.html", Title = "补货车管理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class SupplyingCartQueryWindow : BaseWindow<Object>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // The log list is attached to its query at load and filled only when a cart row is
            // clicked.
            Q("#supplying_cart_log_list").Xcall("attach", "wms.stockout.SupplyingCart.getLog");
            OnClickSearch();

        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
                this.errorWin = null;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = Q(".flat_bar").ToQueryParam("[qp]");
            Q("#cart_list").DbPageBind("wms.stockout.SupplyingCart.query", queryParam);
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            int warehouseId = Q("#sel_warehouse").IntegerValue;
            // A selector value of -1 is refused, so a new cart always gets a specific warehouse
            // id.
            if (warehouseId == -1)
            {
                Alert("请指定仓库");
                return;
            }
            SupplyingCartEditParams p = new SupplyingCartEditParams
            {
                WarehouseId = warehouseId
            };
            
            if (DoModal<SupplyingCartEditWindow, SupplyingCartEditParams>(null, p) == IDOK)
            {
                Q("#cart_list").DbRefresh();
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#cart_list")]
        [Command("#mnu_modify")]
        private void OnClickChg()
        {
            Element e = Q("#cart_list").SelectedRow();
            if (e == null)
            {
                Alert("请选择修改的补货车");
                return;
            }
            // Only carts with status 0 can be edited; a row with no status data reads as 0 and is
            // allowed.
            if (e.GetData("status", 0) != 0)
            {
                Alert("非空闲状态不可修改");
                return;
            }
            int cartId = e.RecId();
            SupplyingCartEditParams p = new SupplyingCartEditParams
            {
                CartId = cartId
            };
            if (DoModal<SupplyingCartEditWindow, SupplyingCartEditParams>(null, p) == IDOK)
            {
                // After OK the row is rebound from the stored cart; the whole list is refreshed
                // afterward whatever the dialog returned.
                e.Bind("wms.stockout.SupplyingCart.get", cartId);
            }
            Q("#cart_list").DbRefresh();
        }


        //释放
        [Click("#btn_release")]
        private void OnClickRelease()
        {
            Element e = Q("#cart_list").SelectedRow();
            if (e == null)
            {
                Alert("请选择补货车");
                return;
            }
            string cartNo = e.Field("cart_no").StringValue;
            if (!Confirm("确定是释放补货车'" + cartNo + "'吗?"))
                return;

            // The release call identifies the cart by its cart_no text, not by record id.
            DB.Call("wms.stockout.SupplyingCart.releaseSupplyCart", cartNo);
            Q("#cart_list").DbRefresh();
            Alert("补货车'" + cartNo + "'释放成功!");
        }

        [ClickTR("#cart_list")]
        private void OnClickCartList()
        {      
            // The log rebinds to the checked row's record id; a click with no checked row changes
            // nothing.
            Element tr = Q("#cart_list > tr:checked");
            if (tr == null)
                return;
            Q("#supplying_cart_log_list").DbPageBind("wms.stockout.SupplyingCart.getLog", tr.RecId());

        }

        //禁用
        [Command("#mnu_disable")]
        private void OnClickDisable()
        {
            var listEL = Q("#cart_list");
            List<int> ids = listEL.SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要停用的补货车");
                return;
            }
            if (!Confirm("确定要停用所选补货车吗?"))
                return;
            // All selected ids go to the database in one call, and the list is refreshed
            // afterward.
            DB.Rows("wms.stockout.SupplyingCart.disable", ids);
            listEL.DbRefresh();
            Alert("停用成功");
        }

        //启用
        [Command("#mnu_enable")]
        private void OnClickEnable()
        { // 启用
            var listEL = Q("#cart_list");
            List<int> ids = listEL.SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要启用的补货车");
                return;
            }
            if (!Confirm("确定要启用所选补货车吗?"))
                return;
            DB.Rows("wms.stockout.SupplyingCart.enable", ids);
            listEL.DbRefresh();
            Alert("启用成功");
        }
    }

    class SupplyingCartEditParams
    {
        /// <summary>
        /// WarehouseId is set for a new cart and CartId for an edit; the other one stays 0.
        /// </summary>
        public int WarehouseId;
        public int CartId;
    }
}
