/*
 * Edits the adjusted quantity of a stock-in order's detail lines. The detail rows are loaded for
 * the order id passed in args, and each loaded quantity is kept as old_adjusted_num. On save, rows
 * marked changed whose value really differs are sent in one server call. An edit that sets any
 * value to zero stops the save entirely.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;


namespace LorreZo.Control {
    [Window(View = "stock/stock_in/sales_refund/stockin_detail_list_edit.html", Title = "修改调整后数量", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 1200, Height = 580)]
    class StockInDetailListEditWindow : BaseWindow<int> {

        public StockInDetailListEditWindow() : base() {
        }

        protected override void OnLoad() {
            Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetailWithAdjustedNum", args);
            // The loaded value is kept apart, as the row's data-adjusted_num follows the edited cell.
            Q("#stockin_order_detail_list").ForEach(tr => tr.SetData("old_adjusted_num", tr.GetData("adjusted_num", string.Empty)), "tr:not(.header)");
        }

        [Click("#btn_save")]
        private void OnSave() {
            List<object> changeList = new List<object>();
            Q("#stockin_order_detail_list").ForEach(element => {
                // Each change item carries rec_id, spec_no, the old value and the new value, so
                // the server receives both numbers.
                Dictionary<string, object> recItem = element.Fields(true, "rec_id", "spec_no");
                decimal newValue = element.Q("td[field='adjusted_num']").DecimalValue;
                decimal dbValue = element.GetData("old_adjusted_num", 0.0m).ToDecimal();
                recItem["old_adjusted_num"] = dbValue;
                recItem["adjusted_num"] = newValue;
                // A row marked changed is skipped when its value equals the loaded one. Example:
                // edited from 5 to 6 and back to 5 sends nothing for that row.
                if (dbValue.CompareTo(newValue) != 0) {
                    changeList.Add(recItem);
                }
            }, "tr[changed]:not(.header)");

            if (changeList.Count == 0) {
                // With no real changes, the dialog closes with 1 without calling the server.
                EndDialog(1);
                return;
            }

            foreach (Dictionary<string, object> item in changeList) {
                // A single zero among the changes blocks the whole save, and the dialog stays open
                // for correction.
                if (item["adjusted_num"].ToDecimal().CompareTo(0) == 0) {
                    this.Alert("调整后数量不能为0！");
                    return;
                }
            }

            IList failureList = (IList)DB.Call("wms.stockin.Base.updateStockinDetailAdjustedNum", changeList);
            // Failures are listed by merchant code and reason, and the dialog stays open. Only a
            // null or empty failure list closes it with 1.
            if (failureList != null && failureList.Count > 0) {
                ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = "错误列表", Key = "id",
                    Head = new TupleList() {
                        {"no", "商家编码"},
                        {"error", "错误原因"}
                    },
                    Rows = failureList
                });
            }
            else {
                EndDialog(1);
            }
        }
    }
}
