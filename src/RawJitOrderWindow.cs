/*
 * Manages raw JIT pick orders in a paged list filtered by the search bar. The list starts on
 * status 10 and is queried again whenever the status filter changes. Selected orders can be
 * submitted or have their details downloaded. Each of these DB calls returns a list of per-order
 * errors, shown in an ErrorListWindow that is kept in errorWin and closed on unload, and the list
 * is refreshed afterwards. Clicking a row loads that order's detail tab using its tid.
 */
using LorreZo.Model;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/raw_jit_order_query.html", Title = "原始拣货单", Style = Style.WS_OVERLAPPED, Width = 1000, Height = 600)]
    class RawJitOrderWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin = null;

        public RawJitOrderWindow()
        {
        }

        protected override void OnLoad()
        {
            // The list opens filtered to status 10, the only status that OnClickDeliver accepts.
            this.QP("status").SetValue(10);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_search")]
        [SelectChanged("[qp=status]")]
        void OnClickSearch()
        {
            Q("#raw_order_detail_list").Xcall("attach", "sales.jit.JitPo.getRawJitOrderDetailList");

            Dictionary<string, object> query_params = this.ToQueryParam(".flat_bar");
            Q("#raw_order_list").DbPageBind("sales.jit.JitPo.queryRawJitOrderList", query_params);
        }

        [Command("#mnu_deliver")]
        void OnClickDeliver()
        {
            bool flag = true;
            string wrongMsg = string.Empty;
            // Any checked row whose status is not 10 blocks the whole submit. The callback returns
            // true once such a row is found.
            ForEach(element =>
            {
                int status = element.GetData("status", 0);
                if (status != 10)
                {
                    flag = false;
                    wrongMsg = "原始拣货单必须为待递交状态";
                    return true;
                }
                return false;
            }, "#raw_order_list>tr:checked:not(.header)");
            if (!flag)
            {
                Alert(wrongMsg);
                return;
            }

            Element raw_order_list = Q("#raw_order_list");
            List<int> ids = raw_order_list.SelectedRowsId();
            // The call returns the rows that failed, and an empty list is taken as success.
            IList errors = (IList)DB.Call("sales.jit.JitPo.deliveryJitPickOrder", ids);
            if (errors.Count != 0)
            {
                // Key and Head tell the error window how to read each error row: order_no and
                // error are the columns shown, and order_id is the key.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "递交失败列表",
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"order_no", "原始拣货单号"},
                        {"error", "错误原因"},
                    },
                    Rows = errors
                });
            }
            else
            {
                Alert("递交成功！");
            }
            // The list is refreshed in both outcomes, so statuses changed by the call are shown.
            raw_order_list.DbRefresh();
        }
        
        [Command("#mun_download")]
        void OnClickDownLoadDetail()
        {
            Element raw_order_list = Q("#raw_order_list");
            List<int> ids = raw_order_list.SelectedRowsId();

            // A download accepts at most 50 orders; a larger selection is refused before any call
            // is made.
            if (ids.Count > 50)
            {
                Alert("超过批量下载原始拣货单数量限制:50");
                return;
            }
            IList errors = (IList)DB.Call("sales.jit.JitPo.getJitPickOrderDetail", ids);
            if (errors.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "下载明细失败列表",
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"order_no", "原始拣货单号"},
                        {"error", "错误原因"},
                    },
                    Rows = errors
                });
            }
            else
            {
                Alert("下载成功！");
            }
            raw_order_list.DbRefresh();
        }


        [ClickTR("#raw_order_list")]
        void OnClickPoList()
        {
            Element tr = Q("#raw_order_list > tr:checked");
            if (tr == null) return;
            string tid = tr.GetData("tid", string.Empty);
            // Binds the bottom tabs with the row's tid, and OnBindTab receives both the tab name
            // and that tid.
            this.BindTab("#bottom_tabs", OnBindTab, tid);
        }

        void OnBindTab(string name, Element el, string tid)
        {
            switch (name)
            {
                // Only the raw_order_detail tab loads data; any other tab name does nothing.
                case "raw_order_detail":
                    Q("#raw_order_detail_list").DbPageBind("sales.jit.JitPo.getRawJitOrderDetailList", tid);
                    break;
            }
        }
    }
}
