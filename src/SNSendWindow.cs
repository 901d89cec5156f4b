/*
 * Ships stock-out orders by serial number. Rows come either from picked stock-out orders or from
 * an import; each batch replaces table rows of the same stock-out orders, and rows carrying an
 * import error go to a separate error window instead. Sending requires a serial on every row, then
 * submits all rows in one server call, marks returned errors on their rows and removes rows of
 * orders the server names. The table is cleared only when nothing failed, and the error window is
 * closed on unload.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using WebSocketSharp;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/sn_list_send.html",
    Title = "序列号发货",
    Width = 700, Height = 350,
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_CLIPCHILDREN)]
    public class SNSendWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Counter stamped on each added row as data-index. It never resets, so every row in the
        /// window's lifetime gets a distinct value, which send results use to find their row.
        /// </summary>
        private int index = 0;
        /// <summary>
        /// Last error window opened by CreateStockoutOrderSNList, kept so OnUnload can close it.
        /// </summary>
        ErrorListWindow errorWin;
        public SNSendWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            Q("#order_list").Xcall("attach", "wms.stockout.Base.getSnSendList");
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }


        /// <summary>
        /// 点击选择出库单
        /// </summary>
        [Click("#btn_select_stockout_order")]
        private void OnClickSelectStockoutOrder()
        {
            StockOutOrderSelectParams param = new StockOutOrderSelectParams();
            if (this.DoModal<StockOutOrderMultiSelectWindow, StockOutOrderSelectParams>(null, param) != IDOK)
            {
                return;
            }

            IList stockoutIdList = param.stockoutIdList;


            // The picked stock-out ids go to the same query the list is attached to.
            var res = DB.Rows("wms.stockout.Base.getSnSendList", stockoutIdList);

            CreateStockoutOrderSNList(res, "选择出库单");
        }

        /// <summary>
        /// 点击导入
        /// </summary>
        [Click("[import_code='sn_list_send'] button")]
        private void OnImportStockoutOrderAndSNList(Element btn)
        {
           
            // The import is read through a server query with no extra parameters; a null result
            // leaves the table unchanged.
            var res = Q("[import_code=sn_list_send]").importQuery("wms.stockout.Base.importSnListSendInfo", new Dictionary<string, object>());
            if (res == null) { return; }

            CreateStockoutOrderSNList(res, "导入发货数据");
        }

        /// <summary>
        /// Works in two passes. First, for each incoming row without an import error, every table
        /// row with the same nonzero stockout_id is destroyed, so a new batch overwrites earlier
        /// rows of that order. Second, error rows are collected and the rest become table rows.
        /// </summary>
        private void CreateStockoutOrderSNList(RowSet rows, string errorTitle)
        {
            //优先删除表中本来就存在的，这样才可覆盖
            foreach (var row in rows)
            {
                int stockoutId = row["stockout_id"].ToInteger();
                List<Element> deleteTr = new List<Element>();
                Q("#order_list").ForEach((tr) =>
                {
                    // A stockout_id of 0 never matches, so rows without an id are not removed
                    // here.
                    if (stockoutId != 0 && stockoutId == tr.GetData("stockout_id", 0))
                    {
                        deleteTr.Add(tr);
                    }
                }, "tr:not(.header)");

                // An incoming row that carries an import error leaves the existing rows of its
                // order in place.
                if (!row.ContainsKey("import_error_info") || row["import_error_info"] == null || row["import_error_info"].ToString().Length <= 0)
                {
                    foreach (var tr in deleteTr)
                    {
                        tr.Destroy();
                    }
                }
            }

            List<Row> errorArr = new List<Row>();

            foreach (var row in rows)
            {
                if (row.ContainsKey("import_error_info") && row["import_error_info"] != null && row["import_error_info"].ToString().Length > 0)
                {
                    errorArr.Add(row);
                }
                else
                {
                    // Each row is cloned from the template; display fields are copied and the ids
                    // needed for sending are kept as data attributes.
                    Element tr = Q("#order_list_temp > tr").Clone().AppendTo(Q("#order_list"));
                    tr.Q("[field=trade_no]").SetValue(row["trade_no"]);
                    tr.Q("[field=src_tids]").SetValue(row["src_tids"]);
                    tr.Q("[field=stockout_no]").SetValue(row["stockout_no"]);
                    tr.Q("[field=warehouse_name]").SetValue(row["warehouse_name"]);
                    tr.Q("[field=logistics_name]").SetValue(row["logistics_name"]);
                    tr.Q("[field=logistics_no]").SetValue(row["logistics_no"]);
                    tr.Q("[field=logistics_print_status]").SetValue(row["logistics_print_status_name"]);
                    tr.Q("[field=goods_no]").SetValue(row["goods_no"]);
                    tr.Q("[field=spec_no]").SetValue(row["spec_no"]);
                    tr.Q("[field=goods_name]").SetValue(row["goods_name"]);
                    tr.Q("[field=spec_code]").SetValue(row["spec_code"]);
                    tr.Q("[field=spec_name]").SetValue(row["spec_name"]);
                    tr.Q("[field=api_goods_name]").SetValue(row["api_goods_name"]);
                    tr.Q("[field=api_spec_name]").SetValue(row["api_spec_name"]);
                    tr.Q("[field=sn_type]").SetValue(row["sn_type_name"]);
                    tr.Q("[field=sn]").SetValue(row["sn"]);
                    tr.Q("[field=error_info]").SetValue(row["error_info"]).SetStyleAttr("color", "red");
                  
                    tr.SetData("spec_id", row["spec_id"]);
                    tr.SetData("stockout_id", row["stockout_id"]);
                    tr.SetData("stockout_order_detail_id", row["stockout_order_detail_id"]);
                    tr.SetData("index", index++);
                }
               
            }

            // Only when the batch had error rows are they shown, keyed by stockout_id under the
            // caller's title; errorWin then points to the new window.
            if (errorArr!=null && errorArr.Count>0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = errorTitle,
                    Key = "stockout_id",
                    Head = new TupleList
                    {
                        {"trade_no","订单号"},
                        {"spec_no","商家编码"},
                        {"sn","序列号"},
                        {"import_error_info","错误原因"}
                    },
                    Rows = errorArr,
                });
            }

          
        }


        /// <summary>
        /// Deletion widens to whole orders: each checked row contributes its stockout_id, then
        /// every row of those orders is marked and destroyed and the list is updated and
        /// renumbered. For example, checking one of three rows of order 12 removes all three.
        /// </summary>
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            List<Element> selRows = Q("#order_list").SelectedRows();
            if (selRows.Count == 0)
                throw new AlertException("请选择行");
            var stockoutIdSet = new HashSet<int>();
            Q("#order_list").A(":root>tr:checked").ForEach((tr) =>
            {
                stockoutIdSet.Add(tr.GetData("stockout_id", 0).ToInteger());
            });
            foreach (var stockoutId in stockoutIdSet)
            {
                Q("#order_list").A(@"tr[data-stockout_id={0}]:not(.header):not(.lv_filter)".Fmt(stockoutId)).ForEach(e => e.SetAttr("delete", string.Empty));
            }
            Q("#order_list").A(":root > tr[delete]").ForEach(e => e.Destroy(false, false));
            Q("#order_list").Update().Xcall("fix_seq");
        }

        [Click("#btn_send")]
        private void OnClickSend()
        {
            // Each row's error text is cleared first. A row with an empty serial is marked and
            // blocks the server call, but every row is still checked so all gaps show at once.
            bool isSuccess = true;
            List<Dictionary<string, object>> orderInfoList = new List<Dictionary<string, object>>();
            List<Element> rowTRs = Q("#order_list").A(":root>tr:not(.header):not(.lv_filter)");

            rowTRs.ForEach((tr) =>
            {
                tr.Q("[field=error_info]").SetValue(string.Empty);
                if (tr.Q("[field=sn]")==null || tr.Q("[field=sn]").GetValue().ToString().Length == 0)
                {
                    tr.Q("[field=error_info]").SetValue("序列号不能为空").SetStyleAttr("color", "red");
                    isSuccess = false;
                   
                }
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    {"stockout_id",tr.GetData("stockout_id",0)},
                    {"spec_id",tr.GetData("spec_id",0)},
                    {"stockout_order_detail_id",tr.GetData("stockout_order_detail_id",0)},
                    {"sn", tr.Q("[field=sn]").GetValue().ToString() },
                    {"index",tr.GetData("index",0)}
                };

                orderInfoList.Add(row);

            });
            if (isSuccess)
            {
                string orderIdsStr = string.Empty;
                // The server returns a list of error entries; each entry's order_id is matched
                // against data-index, not stockout_id.
                IList errorOrderList = ((IList)DB.Call("wms.stockout.Sales.usedSNAndConsign", orderInfoList));
                if (errorOrderList.Count > 0)
                {
                    foreach (Model.Row order in errorOrderList)
                    {
                        int orderId = order["order_id"].ToInteger();
                        string error = order["error"].ToString();
                        Element tr = Q(@"tr[data-index={0}]:not(.header):not(.lv_filter)".Fmt(orderId));
                        tr.Q("[field=error_info]").SetValue(error).SetStyleAttr("color", "red");
                        // After the loop this holds the order_name of the last entry, read as
                        // comma-separated stockout ids whose rows are then removed. With no errors
                        // it stays empty, Split yields one empty string, and nothing is removed.
                        orderIdsStr = order["order_name"].ToString();
                    }
                    isSuccess = false;
                }
                char[] separator = { ',' };
                string[] orderIdArray = orderIdsStr.Split(separator);
                foreach (string orderId in orderIdArray)
                {
                    if (!orderId.IsNullOrEmpty())
                    {
                        Q("#order_list").A(@"tr[data-stockout_id={0}]:not(.header):not(.lv_filter)".Fmt(orderId)).ForEach((tr) =>
                        {
                            tr.Destroy();
                        });
                    }
                }
            }
           
            // On success every data row is cleared; on failure the rows stay with their error
            // column filled.
            if (isSuccess)
            { 
                Alert("发货成功！");
                Q("#order_list").A(":root>tr:not(.header):not(.lv_filter)").ForEach((e) => e.Destroy());
            }
            else
            {
                Alert("发货失败，失败原因见异常信息列！");
            }
        }
    }
}
