/*
 * A selection dialog for defect change orders. It pages the order list with the filter bar's
 * fields, limited to the statuses in its parameters when given. It shows the detail lines of the
 * clicked order. On confirm it writes the chosen order into the parameters' SingleOrderInfo and
 * closes with 1, so the choice travels back in the parameter object rather than the dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// Carries the chosen order back to the caller. TypeString holds the type column's displayed
    /// text, while Type holds its numeric data value.
    /// </summary>
    class StockDefectChangeOrderInfo
    {
        //正残转换单ID
        public int OrderId;
        //正残转换单单号
        public string OrderNo;
        //仓库
        public int WarehouseId;
        //备注
        public string Remark;
        //转换类型
        public int Type;
        //转换类型string
        public string TypeString;
    }

    class StockDefectChangeSelectParams
    {
        /// <summary>
        /// When set, limits the search to these statuses.
        /// </summary>
        public int[] Status;
        public bool Multiple;
        public StockDefectChangeOrderInfo SingleOrderInfo;
    }

    [Window(View = "stock/stock_defect/stock_defect_select.html",
         Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
         Title = "选择业务单", Width = 960, Height = 640)]
    class StockDefectChangeSelectWindow : BaseWindow<StockDefectChangeSelectParams>
    {
        protected override void OnLoad()
        {
            Q("#defect_change_detail_list").Xcall("attach", "wms.stockdefect.DefectChangeManage.getDetail");

            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (args.Status != null)
            {
                // Overwrites any status from the filter bar. For example, {1, 2} becomes "1,2". A
                // null Status leaves the bar's own filter in place.
                param["status"] = string.Join(",", args.Status);
            }
            Q("#order_list").DbPageBind("wms.stockdefect.DefectChangeManage.query", param);
        }

        #region 订单列表状态更新
        [ClickTR("#order_list")]
        void OnSelectOrderList()
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
                return;
            int recId = tr.RecId();

            Q("#defect_change_detail_list").DbBind("wms.stockdefect.DefectChangeManage.getDetail", recId);
        }
        #endregion

        [Click("#btn_ok"), DblClickTR("#order_list")]
        void OnSelectedDClick()
        {
            Element el = Q("#order_list > tr:checked");
            // With no checked row, the OK button and the double click do nothing and the dialog
            // stays open.
            if (el == null)
                return;

            StockDefectChangeOrderInfo info = new StockDefectChangeOrderInfo();
            info.OrderId = el.RecId();
            info.OrderNo = el.Field("change_no").StringValue;
            info.Type = el.GetData("type", 0);
            info.TypeString = el.Field("type").StringValue;
            info.WarehouseId = el.GetData("warehouse_id", 0);
            args.SingleOrderInfo = info;
            EndDialog(1);
        }
    }
}
