/*
 * Popup listing production detail rows: loading runs the search handler, which pages rows into
 * #process_list filtered by the toolbar's [qp] fields, and the export button writes that list out.
 */
using Htmlayout;

namespace LorreZo.Control {
	[Window(View = "goods/bom_process/export_process.html", Title = "生产明细", Style = Style.WS_POPUP | Style.WS_CAPTION, Width = 1024, Height = 600, ExStyle = ExStyle.WS_EX_DLGMODALFRAME)]
	class ExportProcessOutWindow : BaseWindow<object> {
		protected override void OnLoad() {
			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch() {
			var qp = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#process_list").DbPageBind("process.Process.queryExport", qp);
		}

		[Click("#btn_export")]
		void OnClickExport() {
			ExportListView("#process_list", true);
		}
	}
}
