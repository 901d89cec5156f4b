/*
 * Lists print batches and shows each batch's details and goods in bottom tabs. On load, the window
 * attaches the batch list and both tab grids to their server queries, then runs a search built
 * from the filter bar. Selecting a row, or expanding a tab, rebinds the open tab with that row's
 * record id. Two import buttons let the user search by a pasted list of batch or stockout numbers.
 * The collect-order action turns the selected batches into stockout ids and opens them in a modal
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using fastJSON;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 打印批次查询
    /// </summary>
    [Window(View = "stock/stock_sales/print_batch_query.html", Title = "打印批次管理", Width = 1024, Height = 768, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    class StockSalesPrintBatchQueryWindow : BaseWindow<Object>
    {
        /// <summary>
        /// When true, an import search also applies the filter-bar conditions. It defaults to false
        /// and is read from configuration at the end of OnLoad, after the first search has already
        /// run.
        /// </summary>
        bool usePageParam = false;

        public StockSalesPrintBatchQueryWindow()
            : base()
        {

        }

        protected override void OnLoad()
        {
            Q("#print_batch_list").Xcall("attach", "wms.stockout.Sales.queryPrintBatchOrder");
            this.BindAttach(new Dictionary<string, string>() 
            {
                { "#print_batch_detail_list", "wms.stockout.Sales.queryPrintBatchOrderDetail" },
                { "#print_batch_goods", "wms.stockout.Sales.getPrintBatchOrderGoods" },
            });

            // This first search uses only the filter bar, so it does not depend on usePageParam
            // being loaded yet.
            this.OnClickSearch();

            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#print_batch_list").DbPageBind("wms.stockout.Sales.queryPrintBatchOrder", queryParam);
        }

        [Click("#btn_out_collect_order")]
        [Command("#mnu_out_collect_order")]
        void OnClickSelectStockGather()
        {
            var rows = this.Q("#print_batch_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                this.Alert("请选择打印批次！");
                return;
            }

            // The server maps the selected batch ids to stockout ids. Each returned value is
            // converted with ToInteger before the list is passed as the modal's init parameters.
            var al_outCollectIds = (List<Object>)DB.Call("wms.stockout.Sales.queryStockoutIdByPrint", rows);
            var ls_outCollectIds = al_outCollectIds.Select(m => m.ToInteger()).ToList<int>();
            DoModal(className: "StockoutCollectSelectedWindow", initParams: ls_outCollectIds);
        }

        [ClickTR("#print_batch_list")]
        void OnClickOrderList()
        {
            // The query is null when no row is checked, for example when a tab is expanded before
            // any batch is selected.
            var tr = this.Q("#print_batch_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            int printId = tr.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, printId);
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Rebinding here fills the newly expanded tab with the currently checked batch.
            OnClickOrderList();
        }

        void OnBindTab(String name, Element el, int printId)
        {
            // A tab name that matches neither case leaves that tab unbound.
            switch (name)
            {
                case "print_batch_detail":
                    el.Q("#print_batch_detail_list").DbPageBind("wms.stockout.Sales.queryPrintBatchOrderDetail", printId);
                    break;

                case "print_batch_goods":
                    el.Q("#print_batch_goods").DbPageBind("wms.stockout.Sales.getPrintBatchOrderGoods", printId);
                    break;
            }
        }

        [MouseClick("#btn_search_by_batch_no,#btn_search_by_stockout_no")]
        void OnClickSearchByPickNo(Element e)
        {
            String column = string.Empty;
            String cn = string.Empty;
            String eid = e.Attr("id");
            // This limit is passed to the import dialog as the maximum number of rows.
            int maxRow = 3000;
            if (eid == "btn_search_by_batch_no")
            {
                column = "batch_no";
                cn = "打印批次";
            }
            else
            {
                column = "stockout_no";
                cn = "出库单号";
            }

            var param = new ExcelColumnImportParams()
            {
                Title = "导入" + cn,
                ColumnName = cn,
                MaxRowCount = maxRow
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
            {
                return;
            }

            // 检查数据长度
            foreach (var no in param.ColumnData)
            {
                // A single value over 40 characters stops the whole search. The message suggests
                // that a wrong separator may have joined several numbers into one value.
                if (no.Length > 40)
                {
                    this.Alert(cn + "过长，请检查分隔符是否正确。");
                    return;
                }
            }

            // With usePageParam off, the imported list is the only filter applied.
            var queryParam = this.usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
            queryParam.Add("no_list", param.ColumnData);
            // This tells the query whether no_list holds batch_no or stockout_no values, depending
            // on which button was clicked.
            queryParam.Add("no_list_type", column);
            this.Q("#print_batch_list").DbPageBind("wms.stockout.Sales.queryPrintBatchOrder", queryParam);
        }
    }
}
