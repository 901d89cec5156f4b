/*
 * Mixed-colour goods picker driven by ProviderDrpSelectParams. The list is searched on load and
 * again on #btn_search, with paged results from goods.GoodsDrp.query. In single mode, a
 * double-click or the menu command stores the checked row in DrpInfo and closes. In multiple mode,
 * the selected rows are copied or merged into #drp_select_list, which the user can prune or clear.
 * #btn_drp_save then returns that list's ids and quantities as parallel lists in DrpIds and
 * Numbers.
 */
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
	/// <summary>
	/// 混色商品选择窗口参数
	/// </summary>
    class ProviderDrpSelectParams
    {
        /// <summary>
        /// 标识是否允许多选
        /// </summary>
        public bool Multiple;


        /// <summary>
        /// 供应商ID
        /// </summary>
        public int ProviderId;

        /// <summary>
        /// 指定的仓库ID
        /// </summary>
        public int WarehouseId;

        /// <summary>
        /// 是否允许更改供应商选项
        /// </summary>
        public bool notAllowChangeProvider;


        /// <summary>
        /// 商品ID集
        /// </summary>
        public List<int> DrpIds;

        /// <summary>
        /// 商品数量集
        /// </summary>
        public List<decimal> Numbers;

        /// <summary>
        /// Filled only in single-select mode, from the checked row of the search list.
        /// </summary>
        public GoodsDrpBriefInfo DrpInfo;
    }

	/// <summary>
	/// 供应商混色商品选择窗口
	/// </summary>
	[Window(View = "purchase/purchase_order/provider_drp_select.html", Title = "混色商品选择", Width = 1300, Height = 600)]
	class ProviderDrpSelectWindow : BaseWindow<ProviderDrpSelectParams> {
		protected override void OnLoad() {
			OnClickSearch();
		}

		protected override void OnUnload() {
		}

		/// <summary>
		/// 点击搜索
		/// </summary>
		[Click("#btn_search")]
		private void OnClickSearch() {
			var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#drps_list").DbPageBind("goods.GoodsDrp.query", queryParams);
		}

		/// <summary>
		/// 添加商品
		/// </summary>
		[DblClickTR("#drps_list")]
		[Command("#mnu_drp_select")]
		private void OnDbClickDrpsList() {
			if (!args.Multiple) {
				Element tr = this.Q("#drps_list > tr:checked");
				 args.DrpInfo  = new GoodsDrpBriefInfo {
					 DrpId = tr.RecId(),
					 DrpNO = tr.Field("drp_no").StringValue,
					 DrpNum = tr.Field("drp_num").DecimalValue,
				 };
				EndDialog(1);
			} else {
				addDrp();
			}
		}

		/// <summary>
		/// Rows already in the selection list are not duplicated; instead their drp_num grows by
		/// the source row's drp_num, so selecting a row holding 3 into an existing row holding 2
		/// gives 5. New ids are fetched together in one getAdapter call and appended from the
		/// #drp_temp template. Afterwards only the last handled id is checked and scrolled into
		/// view.
		/// </summary>
		private void addDrp() {
			var storeList = new List<int>();
			int last = 0;
			foreach (var rec_id in this.Q("#drps_list").SelectedRowsId()) {
				Element e_goods = this.Q(string.Format("#drps_list > tr[rec_id={0}]", rec_id));
				Element e = this.Q(string.Format("#drp_select_list > tr[rec_id={0}]", rec_id));
				if (e == null) {
					storeList.Add(rec_id);
				} else {
					Element num = e.Field("drp_num");
					num.SetValue(num.DecimalValue + e_goods.Field("drp_num").DecimalValue, true);
				}
				last = rec_id;
			}
			if (storeList.Count > 0) {
				var drps = (IList<object>)DB.Call("goods.GoodsDrp.getAdapter", storeList);
				foreach (Row row in drps) {
					var id = row["drp_id"];
					this.Q("#drp_temp > tr").Clone().AppendTo(this.Q("#drp_select_list"), true)
						.Bind(row, "drp_id", "goods.GoodsDrp.getAdapter");
				}
			}
			if (last != 0) {
				this.Q("#drp_select_list").UnselectAll();
				this.Q(string.Format("#drp_select_list > tr[rec_id={0}]", last)).SetState(ElementState.STATE_CHECKED).ScrollToView();
			}
		}

		/// <summary>
		/// 清空
		/// </summary>
		[Click("#btn_drp_clear")]
		private void OnClickDrpClear() {
			this.Q("#drp_select_list").ListViewClear();
		}

		/// <summary>
		/// 删除
		/// </summary>
		[Click("#btn_drp_delete")]
		[DblClickTR("#drp_select_list")]
		private void OnClickDelete() {
			Element selected = this.Q("#drp_select_list > tr:checked");
			if (selected == null) {
				this.Alert("请选择要删除的记录");
				return;
			}
			// Every checked row is destroyed, not only the first one tested above.
			this.Q("#drp_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
		}
		/// <summary>
		/// 选取完毕
		/// </summary>
		[Click("#btn_drp_save")]
		private void OnClickSave() {
			// One child counts as empty, which fits the header row that the selector below skips.
			int selected = this.Q("#drp_select_list").ChildrenCount;
			if (selected <= 1) {
				this.Alert("请选择混色商品");
				return;
			}
			var drpIds = new List<int>();
			var numArr = new List<decimal>();

			// DrpIds and Numbers are filled in the same row order, so index i in both lists refers
			// to one row.
			this.ForEach(element => {
				drpIds.Add(element.RecId());
				numArr.Add(element.Field("drp_num").DecimalValue);
			}, "#drp_select_list>tr:not(.header)");

			args.DrpIds = drpIds;
			args.Numbers = numArr;
			EndDialog(1);
		}
	}
}
