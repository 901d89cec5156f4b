/*
 * Queries packing list details over a modified-date range that defaults to the last 30 days,
 * optionally prefilled from a caller's dictionary. OnLoad attaches the detail query to the list,
 * sets the date fields, copies any caller criteria into the #pack_detail query fields and
 * maximizes the window. It then reads the batch_search_use_page_param setting and searches. The
 * stockout-number import either combines the imported numbers with the toolbar's criteria or
 * searches by them alone, depending on that setting.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 装箱单明细
    /// </summary>
    [WindowAttribute(View = "stock/stock_out/stock_out_pack_detail_query.html", Title = "装箱单明细", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS, Width = 700, Height = 350)]
    class StockOutPackDetailQueryWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Read from configuration at load; decides whether the batch import search also applies
        /// the toolbar criteria.
        /// </summary>
        private Boolean usePageParam = false;

        public StockOutPackDetailQueryWindow()
            : base()
        {
            
        }
    
        protected override void OnLoad()
        {
            Q("#stockout_pack_order_detail").Xcall("attach", "wms.stockout.Pack.queryDetail");
            DateTime now = DateTime.Now;
            String thirtyDaysAgo = now.AddDays(-30).ToString("yyyy-MM-dd");
            // Both the field value and its defval attribute are set to the same date, in
            // yyyy-MM-dd form.
            Q("#modified_from").SetValue(thirtyDaysAgo, true).SetAttr("defval", thirtyDaysAgo, true);

            String nowString = now.ToString("yyyy-MM-dd");
            Q("#modified_to").SetValue(nowString, true).SetAttr("defval", nowString, true);

            // Runs only when a caller passes criteria; missing keys become null, except status,
            // which defaults to -1.
            if (args!=null)
            {
                Q("#pack_detail").QP("warehouse_id").Value = args.GetValue<String, Object>("warehouse_id", null);
                Q("#pack_detail").QP("src_order_type").Value = args.GetValue<String, Object>("src_order_type", null);
                Q("#pack_detail").QP("order_no").Value = args.GetValue<String, Object>("order_no", null);
                Q("#pack_detail").QP("logistics_no").Value = args.GetValue<String, Object>("logistics_no", null);
                Q("#pack_detail").QP("logistics_id").Value = args.GetValue<String, Object>("logistics_id", null); ;
                Q("#pack_detail").QP("stockout_no").Value = args.GetValue<String, Object>("stockout_no", null);
                Q("#pack_detail").QP("status").Value = args.GetValue<String, Object>("status", -1);
                Q("#pack_detail").QP("cs_from").Value = args.GetValue<String, Object>("cs_from", null);
                Q("#pack_detail").QP("cs_to").Value = args.GetValue<String, Object>("cs_to", null);

                WindowExtension.Maximize(this);
            }            

            // Defaults to false when the setting is absent.
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);

            this.OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
            // A date value equal to the zero timestamp is removed, so the query has no bound on
            // that side.
            if (qp["modified_from"].Equals("0000-00-00 00:00:00"))
            {
                qp.Remove("modified_from");
            }
            if (qp["modified_to"].Equals("0000-00-00 00:00:00"))
            {
                qp.Remove("modified_to");
            }
            Q("#stockout_pack_order_detail").DbPageBind("wms.stockout.Pack.queryDetail", qp);
        }

        /// <summary>
        /// 出库单号批量导入查询
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_search_by_stockout_no")]
        private void OnClickSearchByStockoutNo(Element e)
        {
            String columnName = "出库单号";
            var param = new ExcelColumnImportParams()
            {
                Title = "导入" + columnName,
                ColumnName = columnName,
                MaxRowCount = 1000,
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                foreach (String stockoutNo in param.ColumnData)
                {
                    // Any number longer than 40 characters aborts the whole search, since the
                    // message points to a wrong separator in the import.
                    if (stockoutNo.Length > 40)
                    {
                        Alert(columnName + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }

                // With the setting off, the imported list is the only criterion; the date range
                // and other toolbar filters are not applied.
                var qp = usePageParam ? WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]") : new Dictionary<string, Object>();
                qp.Add("no_list", param.ColumnData);

                Q("#stockout_pack_order_detail").DbPageBind("wms.stockout.Pack.queryDetail", qp);
            }
        }



    }
}
