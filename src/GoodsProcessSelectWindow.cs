/*
 * Modal picker for a production order: the search binds paged orders into #process_list, merging
 * toolbar filters with the caller's status, in/out type and warehouse limits; clicking a row loads
 * its detail lines, and confirming copies the checked row into args.orderInfo and closes with
 * result 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
	[Window(View = "goods/bom_process/process_select.html", Title = "生产单选择", Style = Style.WS_POPUP | Style.WS_CAPTION, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_DLGMODALFRAME)]
	class GoodsProcessSelectWindow : BaseWindow<GoodsProcessSelectParams> {
		protected override void OnLoad() {
			var dicPropName = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop");
			Q("#detail_list").Xcall("attach2", "process.Process.getDetail", dicPropName);
			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch() {
			var qp = this.ToQueryParam(".flat_bar", "[qp]");
			// A status chosen in the toolbar takes precedence over the caller's list; otherwise a
			// caller status of {1,2} is sent as "1,2".
			if (args.status != null && !qp.ContainsKey("status"))
				qp["status"] = string.Join(",", args.status);
			// The values -1 and 0 are treated as no caller limit, so those filters are left out of
			// the query.
			if (args.inOutType != -1)
				qp["inout_type"] = args.inOutType;
			if (args.warehouseId != 0)
				qp["warehouse_id"] = args.warehouseId;

			Q("#process_list").DbPageBind("process.Process.querySelect", qp);
		}

		[ClickTR("#process_list")]
		void OnClickTr() {
			var tr = Q("#process_list>tr:checked");
			if (tr == null)
				return;
			var goodsType = tr.GetData("goods_type", 0);
			Q("#detail_list").DbBind("process.Process.getDetail", tr.RecId(), goodsType);
			Q("#detail_list").ForEach(e => {
				if (e.GetData("sn_type", 0) != 0)
					e.SetStyleAttr("color", "red", update: true);
			}, "tr:not(.header):not([deleted])");
		}

		[Click("#btn_ok"), DblClickTR("#process_list")]
		void OnSelectedDClick() {
			var tr = Q("#process_list > tr:checked");
			// If no row is checked, orderInfo stays unset and the dialog stays open.
			if (tr == null)
				return;
			args.orderInfo = new GoodsProcessInfo {
				processId = tr.RecId(),
				processNo = tr.GetData("process_no", string.Empty),
				warehouseId = tr.GetData("warehouse_id", 0),
				remark = tr.GetData("remark", ""),
				versionId = tr.GetData("version_id", 0),
				producerId = tr.GetData("producer_id", 0),
				goodsType = tr.GetData("goods_type", 0),
				processType = tr.GetData("process_type", 0),
			};
			EndDialog(1);
		}
	}
}
