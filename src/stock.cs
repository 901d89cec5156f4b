/*
 * Holds two windows opened from stock views. StockChangeWindow shows the movement history of one
 * spec. Its OnLoad fills the filters from StockChangeParams, restores the stock-out detail mode
 * and binds the current bottom tab through OnBindTab, which picks the move type and query for that
 * tab. Double-clicking a movement opens the stock-in, stock-out or move document behind it.
 * SpecDetailTypeWindow lists the documents behind a spec for a type passed in its argument
 * dictionary and opens the chosen one.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Arguments for StockChangeWindow. A null startDay or endDay leaves that date filter as the
    /// page has it.
    /// </summary>
    public class  StockChangeParams
    {
        public Int32 SpecId;
        public Boolean Defect;
        public Int32 WarehouseId;
        public DateTime? startDay;
        public DateTime? endDay;
    }

    [Window(View = "stock/stock_query/stock_change.html", Title = "库存变化", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 1200, Height = 600)]
    public class StockChangeWindow : BaseWindow<StockChangeParams>
    {
        protected override void OnLoad()
        {
            Q("#pan_cost").SetStyleAttr("display", "none");
            Q("#cost_explain").SetStyleAttr("display", "none");
            Q("#pan_diff").SetStyleAttr("display", "none");
            
            // Binds the spec header once; later searches do not rebind it.
            Q("#spec_info").Bind("goods.GoodsSpec.get", args.SpecId);
            if (args.startDay != null)
            {
                string startDay = args.startDay.Value.ToString("yyyy-MM-dd");
                Q("[qp=start_day]").SetValue(startDay);
            }
            if (args.endDay != null)
            {
                string endDay = args.endDay.Value.ToString("yyyy-MM-dd");
                Q("[qp=end_day]").SetValue(endDay);
            }
            Q("#warehouse_list").SetValue(args.WarehouseId);
            // Restores the stock-out detail mode saved by OnStockoutDetailSelectChanged, or 0 when
            // it was never saved.
            int index = LDB.Cfg.Get("stockout_detail_select", 0);
            Q("#stockout_detail_select").SetValue(index);
            OnBottomTabsSwitch();
        }

        [SelectChanged("#stockout_detail_select")]
        private void OnStockoutDetailSelectChanged()
        {
            object index = Q("#stockout_detail_select").GetValue();
            LDB.Cfg.Set("stockout_detail_select", index);
        }

        [MouseClick("#btn_clear_search_condition")]
        private void OnClickClearSearchCondition()
        {
            Q("#order_type_list").SetValue(string.Empty);
            Q("[qp=start_day]").SetValue(string.Empty);
            Q("[qp=end_day]").SetValue(string.Empty);
            Q("#move_order_type").SetValue(string.Empty);
            Q("#warehouse_list").SetValue(string.Empty);
            Q("#operator_id").SetValue(string.Empty);
        }

        /// <summary>
        /// Passed to BindTab with every tab bind. Each search increments it, so a search always
        /// gives a value different from all earlier binds.
        /// </summary>
        Int32 identityKey = 0;
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            identityKey++;
            OnBottomTabsSwitch();
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // The array carries args.SpecId, which OnBindTab receives as its specId parameter.
            this.BindTab("#bottom_tabs", OnBindTab, identityKey, new object[] { args.SpecId });
        }

        private void OnBindTab(string name, Element el, Int32 key, Int32 specId)
        {
            // The in-change tab uses type 1, the out-change tab type 2, and the other three tabs
            // type 0. For example, stock_out_change_list queries with type 2. An unknown tab name
            // returns before any query.
            Int32 move_type;
            string id;
            switch (name)
            {
                case "stock_in_change_list":
                    move_type = 1;
                    id = "#stock_in_change_list";
                    break;
                case "stock_out_change_list":
                    move_type = 2;
                    id = "#stock_out_change_list";
                    break;
                case "stock_all_change_list":
                    move_type = 0;
                    id = "#stock_all_change_list";
                    break;
                case "stock_overview_list":
                    move_type = 0;
                    id = "#stock_overview_list";
                    break;
                case "stock_move_order_detail_list":
                    move_type = 0;
                    id = "#stock_move_order_detail_list";
                    break;
                default:
                    return;
            }
            // Filters come only from qp fields inside #stock_change_base_info. Spec and defect
            // always come from the window arguments, not the page.
            Dictionary<string, object> param = this.ToQueryParam("#stock_change_base_info", "[qp]");
            param.Add("spec_id", specId);
            param.Add("defect", args.Defect);
            param.Add("type", move_type);
            // The overview tab binds unpaged and the move-order tab reads move-order details. The
            // three change tabs share changeHistoryQuery and differ only by type.
            if (name == "stock_overview_list")
                Q(id).DbBind("wms.StockSpec.changeHistoryOverviewQuery", param);
            else if(name == "stock_move_order_detail_list")
                Q(id).DbPageBind("wms.MoveOrder.getDetailForStockSpecChange", param);
            else
                Q(id).DbPageBind("wms.StockSpec.changeHistoryQuery", param);
        }

        [DblClickTR("#stock_in_change_list,#stock_out_change_list,#stock_all_change_list" )]
        private void OnDbClickChangeList(Element e)
        {
            int stockIoId = e.SelectedRow().GetData("stockio_id", 0);
            int type = e.SelectedRow().GetData("type", 0);
            // The row's own type decides the window: 1 opens the stock-in document, 2 the
            // stock-out document, and any other value opens nothing.
            if (type == 1)
            {
                DoModal<StockInWindow, int>(null, stockIoId);
            }
            else if (type == 2)
            {
                // The stock-out window also gets the detail mode chosen in #stockout_detail_select
                // and the row's source order type.
                int stockoutType = Q("#stockout_detail_select").GetValue().ToInteger();
                int orderType = e.SelectedRow().GetData("src_order_type", 0);
                StockOutWindowParam param = new StockOutWindowParam() { stockoutId = stockIoId, stockoutType = stockoutType, orderType = orderType };
                DoModal<StockOutWindow, StockOutWindowParam>(null, param);
            }
        }

        [DblClickTR("#stock_move_order_detail_list")]
        private void OnDbClickMoveOrderDetailList(Element e)
        {
            Int32 move_rec_id = e.SelectedRow().GetData("rec_id", 0);
            DoModal<StockMoveWindow, int>(null, move_rec_id);
        }
    }

    [Window(View = "stock/stock_in/stockin_type_select.html", Title = "单品对应单据明细", Width = 1000, Height = 600)]
    public class SpecDetailTypeWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set from args in OnLoad and read again on double-click to pick the document window.
        /// </summary>
        Int32 type = 0;
        Int32 specId = 0;
        String warehouseIds = String.Empty;
        protected override void OnLoad()
        {
            if (args.ContainsKey("type"))
            {
                // args["type"] must be a boxed Int32 or the cast throws. specId and warehouseIds
                // are read only for type 1.
                type = (Int32)args["type"];
                switch (type)
                {
                    case 1:
                        {
                            this.SetTitle("采购明细");
                            specId = (Int32)args["specId"];
                            warehouseIds = (String)args["warehouseIds"];
                            // Only type 1 sets the title and runs a first search; other types load
                            // with an empty list.
                            this.OnClickSearch();
                        }
                        break;
                    
                    default:
                        break;
                }
            }
        }

        protected override void OnUnload()
        {
            
        }
       
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("spec_id", specId);
            param.Add("warehouseIds", warehouseIds);
            Dictionary<string, string> custom_prop = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER);
            // Custom purchase-order property names are loaded and passed to the adapter query
            // along with the filters.
            Q("#order_list").DbPageBind2("wms.StockSpec.purchaseDetailBySpecIdAdapter", custom_prop, param);
        }

        [DblClickTR("#order_list")]
        private void OnClickOrderlist()
        {
            // A result of 0 means no row is checked, and the handler stops with an alert.
            Int32 rec_id = Q("#order_list>tr:checked").RecId();
            if (rec_id == 0)
            {
                Alert("请选择单据");
                return;
            }
            switch (type)
            {
                // Type 1 opens the purchase order and type 2 opens the trade read-only; other
                // types do nothing.
                case 1:
                    {
                        PurchaseOrderParam purParam = new PurchaseOrderParam();
                        purParam.purchaseID = rec_id;
                        this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, purParam);
                    }break;
                case 2:
                    {
                        TradeModifyParams tradeParam = new TradeModifyParams();
                        tradeParam.TradeId = rec_id;
                        tradeParam.IsReadonly = true;
                        this.DoModal<TradeModifyWindow, TradeModifyParams>(null, tradeParam);
                    }break;
               
                default:
                    break;
            }
            
        }
        
        
    }
    
}
