/*
 * Stock age report. OnLoad restores the last warehouse selection from LDB.Cfg and attaches the
 * list to the stock age query. Every warehouse change saves the selection as a comma-separated id
 * string. Search binds the paged list with the toolbar parameters.
 */
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(
          Title = "库龄分析表",
          View = "statistic/sta_stock/stock_age.html",
          Style = Style.WS_BORDER | Style.WS_SYSMENU,
          Width = 960 ,
          Height = 640
      )]
    class StockAgeWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var ids= LDB.Cfg.Get("stock_age_warehouse", string.Empty);
            if (ids != string.Empty)
            {
                // The saved string, such as "3,7", is handed back to the warehouse selector.
                Q("#warehouse_list").SetValue(ids);
            }
            Q("#stock_age_list").Xcall("attach", "statistic.StockoutCollect.queryStockAge");
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange()
        {
            var ids=GetWarehouseIds();
            // Saved on every change, not only when a search runs.
            LDB.Cfg["stock_age_warehouse"] = ids;
        }

        string GetWarehouseIds()
        {
            // The selector's value is an int array, or null when nothing is selected. For example,
            // [3, 7] becomes "3,7", and null becomes an empty string, which OnLoad treats as no
            // saved selection.
            var value = (int[])Q("[qp='warehouse_id']").Value;
            string ids = string.Empty;
            if (value != null)
            {
                ids = string.Join<int>(",",value);
            }
            return ids;
        }
        /// <summary>
        /// 关闭窗口时做一些事
        /// </summary>
        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> QP = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 180000))
            {
                Q("#stock_age_list").DbPageBind("statistic.StockoutCollect.queryStockAge", QP);
            }
        }
       
    }
}
