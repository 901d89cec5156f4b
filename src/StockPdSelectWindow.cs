/*
 * Lets the user pick one stock-count order and hands it back through the StockPdSelectParams
 * object the caller passed in. Status, when set, fixes the status filter, and the chosen order's
 * id, number, warehouse and creator are written into the same object before the dialog ends with
 * 1.
 */
using System;
using System.Linq;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class StockPdSelectParams
    {
        public int[] Status;
        public int PdID;
        public string PdNO;
        public int WarehouseId;
        public string WarehouseName;
        public int creatorId;
        /// <summary>
        /// 盘点人姓名
        /// </summary>
        public string creatorName;
    }

    /// <summary>
    /// 选择盘点单
    /// </summary>
    [Window(View = "stock/stock_pd/stock_pd_select.html", Title = "选择盘点单", Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class StockPdSelectWindow : BaseWindow<StockPdSelectParams>
    {
        protected override void OnLoad()
        {
            if (args != null && args.Status != null)
            {
                // A preset status list locks the status filter, since the search replaces its
                // value anyway.
                Q("[qp='status']").SetState(ElementState.STATE_DISABLED);
            }   
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            if (args.Status != null)
            {
                // The preset statuses override the filter as a comma-separated string; e.g. {2, 5}
                // becomes "2,5".
                queryParam["status"] = queryParam["status"] = String.Join(",", args.Status);
            }
            Q("#stock_pd_list").DbPageBind("wms.StockPd.query", queryParam);
        }

        [Click("#btn_ok"), DblClickTR("#stock_pd_list")]
        void OnClickOK()
        {
            Element el = Q("#stock_pd_list > tr:checked");
            if (el == null)
            {
                Alert("请选择盘点单");
                return;
            }
            // Results are written into args, which the caller reads after the dialog returns.
            this.args.PdID = el.RecId();
            this.args.PdNO = el.Field("pd_no").StringValue;
            this.args.WarehouseId = el.GetData("warehouse_id", 0);
            this.args.WarehouseName = el.Field("warehouse_name").StringValue;
            this.args.creatorId = el.GetData("creator_id", 0);
            this.args.creatorName = el.Field("creator_name").StringValue;
            EndDialog(1);
        }
    }
}
