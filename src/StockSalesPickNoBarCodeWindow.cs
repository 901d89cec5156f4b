/*
 * Lists no-barcode pick records by warehouse and time range. Given a dictionary argument, it fills
 * the warehouse and dates from it and binds the list with that dictionary as the query. Without
 * one, it sets the range to today's whole day and searches with the filter bar, as warehouse
 * changes and the search button also do.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control{
    [Window(View = "stock/stock_sales/stock_sales_pick_noBarcode.html", Title = "无码拣货记录", Width = 1024, Height = 768, Style = Style.WS_OVERLAPPED)]
    public class StockSalesPickNoBarCodeWindow : BaseWindow<Dictionary<string, object>>{
        public StockSalesPickNoBarCodeWindow(){}

        protected override void OnLoad(){
            if(args != null){
                // The argument must hold warehouse_id, start_date and end_date, because a missing
                // key makes the dictionary indexer throw.
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"].ToInteger());
                Q("#start_date").SetValue(args["start_date"].ToString()).SetAttr("defval", args["start_date"].ToString());
                Q("#end_date").SetValue(args["end_date"].ToString()).SetAttr("defval", args["end_date"].ToString());
                Q("#no_barcode_list").DbPageBind("wms.stockout.Sales.getNoBarRecode",args);
            }else{
                DateTime now = Session.Now;

                // The default range covers today from 00:00:00 to 23:59:59, using Session.Now.
                string startDay = now.ToString("yyyy-MM-dd") + " 00:00:00";
                string endDay = now.ToString("yyyy-MM-dd") + " 23:59:59";
                Q("#start_date").SetValue(startDay).SetAttr("defval", startDay);
                Q("#end_date").SetValue(endDay).SetAttr("defval",endDay);
                OnSearch();
            }
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange() {
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch(){
            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#no_barcode_list").DbPageBind("wms.stockout.Sales.getNoBarRecode", queryParam);
        }
    }
}
