/*
 * Lists stock count orders from the "wms.StockPd.query" lookup, filtered by the toolbar fields
 * and, when args carries a nonzero status, locked to that status. Choosing a row with OK or a
 * double-click copies its id, number, warehouse and creator into args and closes with IDOK, so the
 * caller reads the choice back from the same params object it passed in.
 */
using System;

using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_pd_select.html", Title = "选择盘点单", Width = 960, Height = 640, Style = Style.WS_THICKFRAME)]
    class OuterStockPdSelectWindow : BaseWindow<OuterStockPdSelectParams>
    {
        public OuterStockPdSelectWindow() : base() { }

        protected override void OnLoad()
        {
            if (args != null && args.Status != 0) // 0-全部
            {
                Q("[qp='status']").SetValue(args.Status, true).SetState(ElementState.STATE_DISABLED, 0, true);
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar");
            if (args.Status != 0) // 0-全部
            {
                // A nonzero caller status is written into the query on every search, not just the
                // first one from OnLoad.
                qp["status"] = args.Status;
            }
            Q("#stock_pd_list").DbPageBind("wms.StockPd.query", qp);
        }
        
        [Click("#btn_ok"), DblClickTR("#stock_pd_list")]
        void OnClickOK()
        {
            var element = Q("#stock_pd_list > tr:checked");
            if (element == null)
            {
                Alert("请选择盘点单");
                return;
            }
            // Ids come from the row's data attributes and names come from its displayed fields.
            args.PdID = element.RecId();
            args.PdNO = element.Field("pd_no").StringValue;
            args.WarehouseId = element.GetData("warehouse_id");
            args.WarehouseName = element.Field("warehouse_name").StringValue;
            args.creatorId = element.GetData("creator_id");
            args.creatorName = element.Field("creator_name").StringValue;
            EndDialog(IDOK);
        }
    }

    class OuterStockPdSelectParams
    {
        public int Status;
        public int PdID;
        public string PdNO;
        public int WarehouseId;
        public string WarehouseName;
        public int warehouseType;
        public int creatorId;
        public string creatorName;
    }

}
