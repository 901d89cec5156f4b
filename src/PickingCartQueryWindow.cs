#region 文件信息
/**********************************************************
* 创建日期：2015年7月7日 10:31:08
* 功能说明：拣货车管理
*
*************************************************************/
#endregion
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
        View = "stock/stock_sales/pda/picking_cart_query.html",
        Style = Style.WS_OVERLAPPED,
        Title = "拣货车管理",
        Width = 1024,
        Height = 768
    )]
    class PickingCartQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set when an interval change reports failures; closed and cleared in OnUnload.
        /// </summary>
        private ErrorListWindow errorWin = null;

        public PickingCartQueryWindow() { }

        protected override void OnLoad()
        {
            // Runs the search once, so the list is filled when the window opens.
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
            if(errorWin != null)
            {
                errorWin.EndDialog();
                errorWin = null;
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Only inputs marked with a qp attribute inside .flat_bar become query parameters.
            var param = Q(".flat_bar").ToQueryParam("[qp]");
            Q("#cart_list")
                .DbPageBind("wms.stockout.PickingCart.query", param);
        }
        [Click("#btn_new")]
        void OnClickNew()
        {
            int warehouseId = Q("#sel_warehouse").IntegerValue;
            // A value of -1 means no warehouse is selected; a new cart needs one because the edit
            // window saves WarehouseId.
            if (warehouseId == -1)
            {
                Alert("请指定仓库");
                return;
            }
            PickingCartEditParams param = new PickingCartEditParams()
            {
                WarehouseId = warehouseId
            };
            // CartId is left at 0, so the edit window opens in create mode.
            if (DoModal<PickingCartEditWindow, PickingCartEditParams>(null, param) == Window.IDOK)
            {
                Q("#cart_list").DbRefresh();
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#cart_list")]
        [Command("#mnu_modify")]
        void OnClickChg()
        {
            var ele = Q("#cart_list").SelectedRow();
            if (ele == null)
            {
                Alert("请选择修改的拣货车");
                return;
            }
            // Only carts with status 0 can be edited; a row without status data also counts as 0.
            if(ele.GetData("status", 0) != 0)
            {
                Alert("非空闲状态不可修改");
                return;
            }
            int id = ele.RecId();
            var param = new PickingCartEditParams(){CartId = id};
            if(DoModal<PickingCartEditWindow, PickingCartEditParams>(null, param) == Window.IDOK)
            {
                // After a save the edited row is rebound from the database, and the whole list is
                // refreshed as well, even when the dialog was cancelled.
                ele.Bind("wms.stockout.PickingCart.get", id);
            }
            Q("#cart_list").DbRefresh();
        }

        [Click("[import_code=new_picking_cart] button")]
        void OnImportData()
        {
            // The warehouse is read from the query bar's warehouse_id input, not from
            // #sel_warehouse.
            int warehouseId = Q("[qp=warehouse_id]").IntegerValue;
            if (warehouseId == -1)
            {
                Alert("请指定仓库");
                return;
            }

            Q("[import_code=new_picking_cart]").Import(warehouseId);
            Q("#cart_list").DbRefresh();
        }

        [Click("[import_code=picking_cart_update] button")]
        void OnImportUpdateData()
        {
            // The update import is given 0, not a warehouse id.
            Q("[import_code=picking_cart_update]").Import(0);
            Q("#cart_list").DbRefresh();
        }

        [Command("#interval > li")]
        void OnClickChgInterval(Element e)
        {
            var idsl = Q("#cart_list").SelectedLongRowsId(false);
            if (idsl.Count == 0)
            {
                Alert("请选择修改的拣货车");
                return;
            }
            if (!Confirm("确定修领单间隔吗？"))
            {
                return;
            }
            // A menu li item carries the interval in its value attribute; any other element
            // supplies its own integer value.
            int interval = e.TagName.Equals("li") ? e.AttrInt("value") : e.IntegerValue;
            IList errorIds = (IList)DB.Call("wms.stockout.PickingCart.updateInterval", idsl, interval);
            // A null result is treated like an empty one; failures are listed, but the selected
            // rows are still refreshed afterwards.
            if (errorIds != null && errorIds.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "修改领单间隔失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "拣货车编号"},
                        {"error", "错误原因"}
                    },
                    Rows = errorIds
                });
            }
            RefreshSelectedCarts(idsl);
        }

        void RefreshSelectedCarts(List<int> ids, bool force = true)
        {
            // Re-fetches just the given cart rows by cart_id through batchQuery instead of
            // reloading every page; force is passed through unchanged.
            this.RebindSelected("#cart_list", 
                "wms.stockout.PickingCart.batchQuery", "cart_id", ids, 
                "wms.stockout.PickingCart.query", force);
        }

        void RefreshSelectedCarts(List<long> idsl, bool force = true)
        {
            // Turns each long id into an int so the int overload can do the rebinding.
            List<int> ids = new List<int>();
            foreach (long id in idsl)
            {
                ids.Add((int)id);
            }
            RefreshSelectedCarts(ids, force);
        }

        [Click("#btn_release")]
        void OnClickRelease()
        {
            var ele = Q("#cart_list").SelectedRow();
            if (ele == null)
            {
                Alert("请选择拣货车");
                return;
            }
            var cartNo= ele.Field("cart_no").StringValue;
            if (!Confirm("确定是释放拣货车'" + cartNo + "'吗?"))
            {
                return;
            }
            // The release is done by cart number, not by row id.
            DB.Call("wms.stockout.SalesPick.releasePickCart", cartNo);
            Q("#cart_list").DbRefresh();
            Alert("拣货车'" + cartNo + "'释放成功!");
        }


        [ClickTR("#cart_list")]
        void OnClickCartList()
        {
            // Clicking a cart row loads that cart's history into the log list; if no row is
            // checked, nothing happens.
            Element ele = Q("#cart_list > tr:checked");
            if (ele == null)
            {
                return;
            }
            Q("#picking_cart_log_list")
                .DbPageBind("wms.stockout.PickingCart.getLog", ele.RecId());
        }


        [Command("#mnu_disable")]
        void OnClickDisable()
        {
            Element ele = Q("#cart_list");
            // All selected cart ids go to the database in one call, and the list is then refreshed
            // so the new state shows.
            List<int> selListId = ele.SelectedRowsId(false);
            if (selListId.Count == 0)
            {
                Alert("请选择要停用的拣货车");
                return;
            }
            if (!Confirm("确定要停用所选拣货车吗?"))
            {
                return;
            }
            DB.Rows("wms.stockout.PickingCart.disable", selListId);
            ele.DbRefresh();
            Alert("停用成功");
        }

        [Command("#mnu_enable")]
        void OnClickEnable()
        {
            Element ele = Q("#cart_list");
            // Mirrors OnClickDisable, but calls the enable statement.
            List<int> selListId = ele.SelectedRowsId(false);
            if (selListId.Count == 0)
            {
                Alert("请选择要启用的拣货车");
                return;
            }
            if (!Confirm("确定要启用所选拣货车吗?"))
            {
                return;
            }
            DB.Rows("wms.stockout.PickingCart.enable", selListId);
            ele.DbRefresh();
            Alert("启用成功");
        }
    }
}
