/*
 * Shows a paged bill-of-material list from process.Bom.exportQuery, filtered by the [qp] inputs in
 * .flat_bar; the search runs on load and on #btn_search, and #btn_export passes #bom_list to
 * ExportListView.
 */
using System.Windows;
using Htmlayout;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(
        View = @"goods/bom_process/export_bom_detail.html",
        Title = "导出物料单",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 960,
        Height = 640)]
    class ExportbomdetailOutWindow : BaseWindow<object> {
        protected override void OnLoad() {
            OnClickSearch();           
        }
        [Click("#btn_search")]
        private void OnClickSearch() {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#bom_list").DbPageBind("process.Bom.exportQuery", param);
        }
        [Click("#btn_export")]
        private void OnClickExport() {
            ExportListView("#bom_list");
        }
    }
}
