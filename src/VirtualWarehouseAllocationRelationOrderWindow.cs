/*
 * Lets the user pick up to 50 source orders of one kind to tie to a virtual warehouse allocation:
 * purchase, other stock-in, transfer or production, chosen by args.type. OnLoad removes the panels
 * of the other kinds and attaches the selected-orders grid (#order_list_count) to that kind's
 * query. When args.orderIds is given, it preloads those orders, then runs the search. The search
 * fills #order_list with candidate orders. Double-click or the add command checks the selected
 * candidates on the server and copies the accepted rows into #order_list_count. The delete button
 * removes rows from that grid. On OK the ids and numbers of every row left in #order_list_count go
 * back into args, and the auto-import setting is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo;
using System.Collections;
using CommonUtil;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    /// <summary>
    /// Shared argument object; the caller sets type and may set orderId or orderIds, and the
    /// relation-order window overwrites orderIds and orderNos with the final selection.
    /// </summary>
    class relationOrderParams
    {
        // 0采购单 1其他入库 2调拨 3生产
        public int type;

        /// <summary>
        /// Passed to the server check in OnSelectedDClick together with the candidate ids.
        /// </summary>
        public int? orderId = null;
        /// <summary>
        /// On input, the ids to preload into the selected grid; on OK, replaced by the ids of all
        /// rows in that grid, in row order.
        /// </summary>
        public List<int> orderIds = null;
        /// <summary>
        /// Filled only on OK, parallel to orderIds, from each row's kind-specific number column.
        /// </summary>
        public List<string> orderNos = null;
    }

    [Window(View = "setting/strategy/virtual_warehouse_allocation_relation_order.html",
        Title = "虚拟仓库存分配查询",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 900, Height = 600)]
    class VirtualWarehouseAllocationRelationOrderWindow : BaseWindow<relationOrderParams>
    {
        public VirtualWarehouseAllocationRelationOrderWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // 是否需要根据单据规格自动补充虚拟库存分配的单据
            var autoImport = DB.Call("setting.SysSetting.get", "auto_import_purchase_spec");
            // A null result leaves the checkbox at its markup default.
            if (autoImport != null)
            {
                Q("#auto_import").SetValue(autoImport, true);
            }

            // 根据单据类型绑定不同单据的DB
            if (args.type == 0)
            {
                // Each branch destroys the panels of the other three kinds, so only the current
                // kind's panel stays in the window.
                Q("#other_order").Destroy(true, true);
                Q("#transfer_order").Destroy(true, true);
                Q("#process_order").Destroy(true, true);

                // Hides the status filter's container for purchase orders; OnClickSearch adds
                // status 40 itself for this type.
                this.QP("status").Parent.SetStyleAttr("display", "none", true);
                var now = LorreZo.Service.Session.Now;
                // Purchase orders default to a 90-day window, from 90 days before today at
                // 00:00:00 to today at 23:59:59; the same values become defval.
                var from = now.AddDays(-90).ToString("yyyy-MM-dd") + " 00:00:00";
                var to = now.ToString("yyyy-MM-dd") + " 23:59:59";
                Q("#create_begin").SetValue(from, true).SetAttr("defval", from, true);
                Q("#create_end").SetValue(to, true).SetAttr("defval", to, true);

                // 如果选中某些单据，默认加载这些单据
                if (args.orderIds != null && args.orderIds.Count > 0)
                {
                    // The purchase preload passes the id list as a separate argument with empty
                    // parameters, while the other kinds pass the ids inside the dictionary as a
                    // comma string.
                    var dbParams = new Dictionary<string, object>();
                    Q("#order_list_count").DbPageBind(
                        "purchase.PurchaseOrder.allocationQuery", dbParams, args.orderIds);
                }
                else
                {
                    Q("#order_list_count").Xcall("attach", "purchase.PurchaseOrder.allocationQuery");
                }
            }
            else if (args.type == 1)
            {
                Q("#purchase_order").Destroy(true, true);
                Q("#transfer_order").Destroy(true, true);
                Q("#process_order").Destroy(true, true);

                if (args.orderIds != null && args.orderIds.Count > 0)
                {
                    var dbParams = new Dictionary<string, object>();
                    // Joins the ids with commas, e.g. [7, 12, 30] becomes "7,12,30"; types 2 and 3
                    // repeat the same join.
                    var ids = "";
                    for (int i = 0; i < args.orderIds.Count; i++)
                    {
                        ids += args.orderIds[i];
                        if (i < args.orderIds.Count - 1)
                            ids += ",";
                    }
                    dbParams.Add("virtual_warehouse_allocation_ids", ids);
                    Q("#order_list_count").DbPageBind(
                        "wms.stockother.InQuery.allocationQuery", dbParams);
                }
                else
                {
                    Q("#order_list_count").Xcall("attach", "wms.stockother.InQuery.allocationQuery");
                }
            }
            else if (args.type == 2)
            {
                Q("#other_order").Destroy(true, true);
                Q("#purchase_order").Destroy(true, true);
                Q("#process_order").Destroy(true, true);

                if (args.orderIds != null && args.orderIds.Count > 0)
                {
                    var dbParams = new Dictionary<string, object>();
                    var ids = "";
                    for (int i = 0; i < args.orderIds.Count; i++)
                    {
                        ids += args.orderIds[i];
                        if (i < args.orderIds.Count - 1)
                            ids += ",";
                    }
                    dbParams.Add("virtual_warehouse_allocation_ids", ids);
                    Q("#order_list_count").DbPageBind(
                        "wms.stocktransfer.Manage.allocationQueryByIds", dbParams);
                }
                else
                {
                    Q("#order_list_count").Xcall("attach", "wms.stocktransfer.Manage.allocationQueryByIds");
                }
            }
            else if (args.type == 3)
            {
                Q("#other_order").Destroy(true, true);
                Q("#purchase_order").Destroy(true, true);
                Q("#transfer_order").Destroy(true, true);

                if (args.orderIds != null && args.orderIds.Count > 0)
                {
                    var dbParams = new Dictionary<string, object>();
                    var ids = "";
                    for (int i = 0; i < args.orderIds.Count; i++)
                    {
                        ids += args.orderIds[i];
                        if (i < args.orderIds.Count - 1)
                            ids += ",";
                    }
                    dbParams.Add("virtual_warehouse_allocation_ids", ids);
                    Q("#order_list_count").DbPageBind("process.Process.allocationQuerySelectById", dbParams);
                }
                else
                {
                    Q("#order_list_count").Xcall("attach", "process.Process.allocationQuerySelectById");
                }
            }
            
            // Runs the candidate search once so #order_list is filled when the dialog opens; a
            // type outside 0–3 matches no branch here or in the search.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Each kind adds its own fixed filters to the form parameters before binding
            // #order_list to its candidate query.
            var qp = this.ToQueryParam();
            if (args.type == 0)
            {
                // Purchase candidates are limited to warehouse_type 0, the stock-in states 0, 1
                // and 5 listed below, and status 40.
                qp.Add("warehouse_type", 0);
                qp.Add("stockin_status", "0,1,5"); // 0)未入库 1)部分入库 5)入库取消 6)已完成
                qp.Add("status", "40");
                // Custom property names for purchase orders are passed to DbPageBind2 together
                // with the parameters.
                var propName = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, "prop");
                Q("#order_list").DbPageBind2("purchase.PurchaseOrder.allocationPurchaseQuery", propName, qp);
            }
            else if (args.type == 1)
            {
                Q("#order_list").DbPageBind("wms.stockother.InQuery.allocationOtherInQuery", qp);
            }
            else if (args.type == 2)
            {
                // Transfer and production searches use the form's status when present and
                // otherwise fall back to a fixed list.
                if (!qp.ContainsKey("status"))
                {
                    qp.Add("status", "40,50,60,66,70");
                }
                Q("#order_list").DbPageBind("wms.stocktransfer.Manage.allocationQuery", qp);
            }
            else if (args.type == 3)
            {
                qp.Add("inout_type", "1");
                if (!qp.ContainsKey("status"))
                {
                    qp.Add("status", "40,45,50,60,80,90");
                }
                Q("#order_list").DbPageBind("process.Process.allocationQuerySelect", qp);
            }
        }

        [Click("#btn_ok")]
        void OnClickNew()
        {
            // Both lists are rebuilt from scratch, so they hold exactly the rows now in
            // #order_list_count, preloaded ones included.
            args.orderIds = new List<int>();
            args.orderNos = new List<string>();
            if (args.type == 0)
            {
                // Each kind reads its own number column: purchase_no, other_in_no, transfer_no or
                // process_no.
                Q("#order_list_count").Rows().ForEach(tr =>
                {
                    args.orderIds.Add(tr.RecId());
                    args.orderNos.Add(tr.Field("purchase_no").StringValue);
                });
            }
            else if (args.type == 1)
            {
                Q("#order_list_count").Rows().ForEach(tr =>
                {
                    args.orderIds.Add(tr.RecId());
                    args.orderNos.Add(tr.Field("other_in_no").StringValue);
                });
            }
            else if (args.type == 2)
            {
                Q("#order_list_count").Rows().ForEach(tr =>
                {
                    args.orderIds.Add(tr.RecId());
                    args.orderNos.Add(tr.Field("transfer_no").StringValue);
                });
            }
            else if (args.type == 3)
            {
                Q("#order_list_count").Rows().ForEach(tr =>
                {
                    args.orderIds.Add(tr.RecId());
                    args.orderNos.Add(tr.Field("process_no").StringValue);
                });
            }
            
            // The auto-import checkbox is saved as a system setting only in this OK handler.
            DB.Call("setting.SysSetting.set", "auto_import_purchase_spec", Q("#auto_import").GetValue(), "system");
            EndDialog(1);
        }

        [Click("#btn_del_order")]
        void OnClickDelPurchase()
        {
            var ct = Q("#order_list_count");
            // Removal only changes the selected grid in the window; no server call is made.
            var selectedIDs = ct.SelectedRowsId();
            if (selectedIDs.Count == 0)
            {
                Alert("请选择要删除的单据");
                return;
            }
            if (!Confirm("确认删除选中的" + selectedIDs.Count + "条记录?"))
            {
                return;
            }
            ct.SelectedRows().ForEach(e => e.Destroy(true, true));
        }

        [Htmlayout.DblClickTR("#order_list")]
        [Command("#mnu_add")]
        void OnSelectedDClick()
        {
            // The 50-row cap counts the rows already in the selected grid before this add.
            var orderCount = Q("#order_list_count").RowCount();
            int orderMax = 50;
            if (orderCount >= orderMax)
            {
                Alert("单据最多添加" + orderMax + "条");
                return;
            }
            var rows = Q("#order_list").SelectedRows();
            var rowIDs = Q("#order_list").SelectedRowsId();
            var countRowIDs = Q("#order_list_count").AllRowsId();
            // The server gets the candidate ids, orderId, type and the already selected ids, and
            // returns one row per rejected order with order_id, order_no and error.
            var queryResult = (IList)DB.Call("setting.strategy.VirtualWarehouse.queryPurchaseInAllocation", rowIDs, args.orderId, args.type, countRowIDs);
            // Rejections are shown in a list, but the loop below still adds the accepted
            // candidates.
            if (queryResult.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "添加失败原因",
                    Head = new TupleList() {
                        {"order_no","单据编号" },
                        {"error","错误原因"}
                    },
                    Rows = queryResult
                });
            }
            foreach (var tr in rows)
            {
                var id = tr.RecId();
                var isAdd = true;
                // A candidate is skipped if any rejection row carries its id.
                foreach (Row row in queryResult)
                {
                    if (row["order_id"].Equals(id))
                    {
                        isAdd = false;
                    }
                }

                if (isAdd)
                {
                    var addType = false;
                    // It is also skipped if its id is already in the selected grid, so the same
                    // order is never added twice.
                    foreach (int item in countRowIDs)
                    {
                        if (item.Equals(id))
                        {
                            addType = true;
                        }
                    }
                    if (!addType)
                        addToOrderList(tr);
                }
            }
        }

        /// <summary>
        /// Copies a candidate row into the selected grid and clears the current-cell attributes
        /// from each td, so the copy does not carry the highlight.
        /// </summary>
        void addToOrderList(Element row)
        {
            var newrow = row.Clone();
            newrow.ForEach(e =>
            { // 去掉当前行样式
                e.RemoveAttr("current", false);
                e.RemoveAttr("current-top", false);
                e.RemoveAttr("current-bottom", false);
                e.RemoveAttr("current-left", false);
                e.RemoveAttr("current-right", false);
            }, "td");
            newrow.AppendTo(Q("#order_list_count"), true);
        }
    }
}
