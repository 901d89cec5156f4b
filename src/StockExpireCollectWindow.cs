/*
 * Queries stock batch expiry records for the chosen warehouses and dates. It can also search by a
 * list of merchant codes imported through ExcelColumnImportWindow, edit flags and export. The
 * chosen warehouse ids are saved to local config after each search and restored into the warehouse
 * list on the next open. The date range defaults to the first of the current month through today.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{

    [Window(View = "statistic/sta_stock/stock_expire_collect_query.html", Title = "委外仓批次明细", Style = Style.WS_CAPTION, Width = 1024, Height = 768)]
    internal class StockExpireCollectWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var whId = LDB.Cfg.Get("stock_expire_warehouse_id", string.Empty);
            if (whId != string.Empty)
            {
                Q("#warehouse_list").SetValue(whId);
            }
            var today = Session.Now;
            // AddDays(1 - Day) moves back to day 1 of the month: on day 17 it adds -16.
            string monthValue = today.AddDays(1 - today.Day).ToString("yyyy-MM-dd");
            Q("#stat_from").SetValue(monthValue).SetAttr("defval", monthValue);
            string datevalue = today.ToString("yyyy-MM-dd");
            Q("#stat_to").SetValue(datevalue).SetAttr("defval", datevalue);
            Q("#stock_expire_list").Xcall("attach", "wms.StockSpec.queryWmsExpire");
            //大数据等待
            if (!DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                // The first search runs from a 1 ms timeout instead of inside OnLoad, and it is
                // skipped when sys_not_show_bigdata_onload is on.
                Window.SetTimeout(OnClickSearch, 1);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // If any of these inputs is marked invalid, the search stops with an alert.
            if (Exists("#date_from[invalid],#date_to[invalid],#validity_from[invalid],#validity_to[invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }

            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_expire_list").DbPageBind("wms.StockSpec.queryWmsExpire", param);
            LDB.Cfg["stock_expire_warehouse_id"] = GetWarehouseIds();
        }

        private string GetWarehouseIds()
        {
            // Example: ids 3 and 5 give "3,5". A null value gives an empty string, which OnLoad
            // treats as nothing to restore.
            var warehouse_ids = (Int32[])Q("[qp='warehouse_id']").Value;
            string b = String.Empty;
            if (warehouse_ids != null)
            {
                b = String.Join(",", warehouse_ids);
            }
            return b;
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var whId = Q("[qp=warehouse_id]").StringValue;
            var param = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param, null) == IDOK)
            {
                // This query sends only the warehouse and the imported codes, not the filter bar's
                // other inputs.
                Dictionary<string, object> dict = new Dictionary<string, object>()
                {
                    ["warehouse_id"] = whId,
                    ["no_list"] = param.ColumnData,
                };
                Q("#stock_expire_list").DbPageBind("wms.StockSpec.queryWmsExpire", dict);
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag list is refreshed after the modal closes, whatever its result.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.EXPIRE_DATE_TIP, null);
            Q("#expire_query_flag").DbRefresh();
        }

        [Click("#btn_export")]
        void ExportExpireStockDetail()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data = this.ToQueryParam(".flat_bar", "[qp]");
            this.DoModal<ExportExpireStockDetailWindow, Dictionary<string, object>>(null, data, null);
        }
    }
}
