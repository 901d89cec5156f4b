/*
 * Lists combo suite detail rows, either from the filter bar or from a column of suite merchant
 * codes imported from Excel. Both paths page the same server query into one list, differing only
 * in the parameters.
 */
using System.Collections.Generic;
using Htmlayout;



namespace LorreZo.Control
{
    [Window(View = "goods/goods_suite/goods_suite_export.html",
     Title = "导出组合装货品",
     Style = Style.WS_TABSTOP | Style.WS_VISIBLE,
     Width = 1124, Height = 600)]
    class GoodsSuiteExportWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> form = this.ToQueryParam(".flat_bar");
            Q("#goods_suite_detail_list").DbPageBind("goods.Suite.detailQuery", form);
        }


        [MouseClick("#btn_search_by_suite_no")]
        private void OnClickSearchByTid(Element e)
        {
            // The handler is bound only to btn_search_by_suite_no, so for that button the import
            // type becomes 1.
            int out_iid_type = 0;
            string id = e.Attr("id");
            if (id == "btn_search_by_suite_no")
            {
                out_iid_type = 1;
            }

            ExcelColumnImportParams param = new ExcelColumnImportParams();
            param.Title = "导入组合装商家编码";
            param.ColumnName = "组合装商家编码";

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // Replaces the filter-bar query with one built only from the import type and the
                // imported codes.
                Q("#goods_suite_detail_list").DbPageBind("goods.Suite.detailQuery", new Dictionary<string, object> { { "import_no_type", out_iid_type } }, param.ColumnData);
            }
        }
    }
}
