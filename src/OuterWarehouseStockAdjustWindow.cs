/*
 * Lists goods whose outer-warehouse stock deduction failed and lets the user post a stock
 * adjustment order for them. The upper list is paged from wms.StockAdjust.getDeductionStat using
 * the flat-bar filters. Clicking a row loads the order lines behind that row's warehouse, spec,
 * defect, batch and expiry combination. Manual adjust turns each checked row into an adjustment
 * line and calls wms.StockAdjust.autoCreateOrder. Returned failures open an error list; otherwise
 * the list is searched again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Windows.Forms;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_query/outer_stock_adjust.html", Title = "外仓库存扣减失败列表", Width = 1000, Height = 600)]
    class OuterWarehouseStockAdjustWindow : BaseWindow<int>
    {
        /// <summary>
        /// Holds the failure list opened by manualAdjust so that OnUnload can close it along with
        /// this window. It stays null until a call reports errors.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            this.onSearch();
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
            }
        }
        [Click("#btn_search")]
        private void onSearch()
        {
            // Only elements under .flat_bar that carry a qp attribute become query parameters, so
            // inputs outside that bar do not affect the search.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_not_meet_list").DbPageBind("wms.StockAdjust.getDeductionStat", param);

        }
        [ClickTR("#stock_not_meet_list")]
        private void OnClickTR(Element e)
        {
            // The selected row, not the clicked element, supplies the keys. A click that leaves no
            // selection binds nothing and keeps the previous detail list.
            Element stockNotMeetRow = Q("#stock_not_meet_list").SelectedRow();
            if (null == stockNotMeetRow)
            {
                return;
            }
            Dictionary<string, object> paramater = new Dictionary<string, object>();

            // Missing data attributes fall back to 0 or an empty expiry date. These five values
            // together identify one row of the upper list.
            Int32 warehouse_id = stockNotMeetRow.GetData("warehouse_id", 0);
            Int32 spec_id = stockNotMeetRow.GetData("spec_id", 0);
            Int32 defect = stockNotMeetRow.GetData("defect", 0);
            Int32 batch_id = stockNotMeetRow.GetData("batch_id", 0);
            String expireDate = stockNotMeetRow.GetData("expire_date", string.Empty);
            paramater.Add("warehouse_id", warehouse_id);
            paramater.Add("spec_id", spec_id);
            paramater.Add("defect", defect);
            paramater.Add("batch_id", batch_id);
            paramater.Add("expire_date", expireDate);
            Q("#order_detail_list").DbBind("wms.StockAdjust.getOrderDetail", paramater);
        }
        [Click("#btn_manual_adjust")]
        private void manualAdjust()
        {
            // Only the first checked row is returned here. It guards against an empty selection
            // and is also the source of the order's warehouse id.
            Element el = Q("#stock_not_meet_list > tr:checked");
            if (null == el)
            {
                Alert("请选择指定批次、有效期的货品");
                return;
            }
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            
            // Runs once for each checked row, so rows checked from several warehouses still go
            // into one order under the first row's warehouse.
            ForEach(delegate(Element element)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row.Add("spec_id", element.GetData("spec_id", 0));
                row.Add("batch_id", element.GetData("batch_id", 0));
                row.Add("remark", string.Empty);
                row.Add("num", element.Field("not_stock_num").DecimalValue);
                // Defect is read from the displayed text. Only the exact text 否 gives false; any
                // other value, including empty, counts as defective stock.
                Boolean isDefect = true;
                String defect = element.Field("defect").StringValue;
                if (defect.Equals("否"))
                {
                    isDefect = false;
                }
                row.Add("defect", isDefect);
                row.Add("expire_date", element.Field("expire_date").Value);
                detailList.Add(row);
                
            }, "#stock_not_meet_list > tr:checked");
           
            Dictionary<string, object> order = new Dictionary<string, object>();
            // The warehouse comes from the first checked row.
            order.Add("warehouse_id", el.GetData("warehouse_id", 0));
            // The header carries no source document, logistics, flag or reason. Status 30 and the
            // fixed remark are sent as given.
            order.Add("status", 30);
            order.Add("src_order_type", 0);
            order.Add("src_order_id", 0);
            order.Add("src_order_no", string.Empty);
            order.Add("logistics_id", 0);
            order.Add("logistics_no", string.Empty);
            order.Add("flag_id", 0);
            order.Add("remark", "库存不足自动调整");
            order.Add("version_id", 0);
            order.Add("reason_id", 0);
            // Header and lines are sent as two positional arguments. A null or empty returned list
            // is taken as success.
            IList list = (IList)DB.Call("wms.StockAdjust.autoCreateOrder", new object[] { order, detailList });
            if (list != null && list.Count>0)
            {
                // Each returned row is shown by order_no and error and keyed by order_id. The
                // deduction list is not refreshed in this branch.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() { Title = "外仓入库单审核失败列表", Key = "order_id", Head = new TupleList { { "order_no", "外仓入库单编号" }, { "error", "错误原因" } }, Rows = list });
            }
            else
            {
                this.onSearch();
            }
        }
    }
}
