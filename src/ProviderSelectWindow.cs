/*
 * Provider picker configured and answered through ProviderSelectParams. In single mode the
 * selection pane is hidden, and confirming copies the checked provider's id, number, name and
 * follower into args. In multiple mode the pane is prefilled from the comma-separated ids in
 * Value, and checked search rows are added to #provider_select_list without duplicates. #btn_save
 * then returns the collected ids as a comma-separated string in ProviderIds. #btn_all, shown only
 * when AllowSelectAll is set, returns ProviderId 0 with an empty number and name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
	/// <summary>
	/// 供应商选择窗口参数
	/// </summary>
	class ProviderSelectParams {
		/// <summary>
		/// 是否允许选择全部
		/// </summary>
		public bool AllowSelectAll;
		/// <summary>
		/// 标识是否启用多选
		/// </summary>
		public bool Multiple;

		/// <summary>
		/// 值对应的是供应商id集
		/// </summary>
		public string Value;

		/// <summary>
		/// 供应商ID
		/// </summary>
		public int ProviderId;

		/// <summary>
		/// 供应商编号
		/// </summary>
		public string ProviderNO;

		/// <summary>
		/// 供应商名称
		/// </summary>
		public string ProviderName;

		/// <summary>
		/// 跟单员
		/// </summary>
		public string FollowerName;

		/// <summary>
		/// 供应商ID列表
		/// </summary>
		public string ProviderIds;
	}

	/// <summary>
	/// 供应商选择窗口
	/// </summary>
	[Window(View = "setting/provider/provider_select.html", Style = Style.WS_VISIBLE | Style.WS_CHILD | Style.WS_MAXIMIZEBOX, Title = "选择供应商", Width = 900, Height = 600)]
	class ProviderSelectWindow : BaseWindow<ProviderSelectParams> {

		protected override void OnLoad() {
			if (args.AllowSelectAll) {
				this.Q("#btn_all").SetStyleAttr("display", "block", true);
			}
			if (args.Multiple) {
				this.Q("#provider_list").SetAttr("multiple", string.Empty, true);
				if (!string.IsNullOrEmpty(args.Value)) {
					// Value is split on commas and resolved in one getBatch call. Each provider is
					// appended as a row from the #provider_list_temp template, with its
					// provider_id as rec_id.
					IList providers = (IList)DB.Call("setting.PurchaseProvider.getBatch", new List<string>(args.Value.Split(','))); ;
					foreach (var provider in providers) {
						var info = (IDictionary<string, object>)provider;
						Element tr = this.Q("#provider_list_temp > tr").Clone().AppendTo(this.Q("#provider_select_list"), true).SetAttr("rec_id", info["provider_id"],true);
						tr.Field("provider_no").SetValue(info["provider_no"], true);
						tr.Field("provider_name").SetValue(info["provider_name"], true);
						tr.Field("contact").SetValue(info["contact"], true);
					}
				}
			} else {
				this.Q(".hide_multi").SetStyleAttr("display", "none", true);
				this.Q(".vsplitter").SetStyleAttr("display", "none", true);
			}
			OnSearch();
		}

		/// <summary>
		/// 搜索
		/// </summary>
		[Click("#btn_search")]
		private void OnSearch() {
			var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#provider_list").DbPageBind("setting.PurchaseProvider.queryDisabled", queryParams, 1);
		}

		/// <summary>
		/// 点击全部
		/// </summary>
		[Click("#btn_all")]
		private void OnClickAll() {
			args.ProviderId = 0;
			args.ProviderNO = string.Empty;
			args.ProviderName = string.Empty;
			EndDialog(1);
		}

		/// <summary>
		/// 供应商列表双击，确定选择，点击确定按钮
		/// </summary>
		[Click("#btn_ok")]
		[DblClickTR("#provider_list")]
		private void OnClickOK() {
			// In multiple mode, confirming only moves the checked rows into the selection list and
			// keeps the dialog open; the dialog closes only through #btn_save.
			if (args.Multiple) {
				OnDbSelectList();
			} else {
				Element tr = this.Q("#provider_list > tr:checked");
				if (tr == null) { this.Alert("请选择供应商"); return; }
				args.ProviderId = tr.RecId();
				args.ProviderNO = tr.Field("provider_no").StringValue;
				args.ProviderName = tr.Field("provider_name").StringValue;
				args.FollowerName = tr.Field("follower_name").StringValue;
				EndDialog(1);
			}
		}

		/// <summary>
		/// 选择供应商
		/// </summary>
		[Command("#mnu_select")]
		private void OnDbSelectList() {
			// i ends as the rec_id of the last checked row, or 0 when none is checked, which shows
			// the alert instead of the highlight.
			int i = 0;
			foreach (var s in this.A("#provider_list > tr:not(.header):checked")) {
				int recId = s.RecId();
				Element e = this.Q(string.Format("#provider_select_list > tr[rec_id={0}]", recId));
				// A provider already in the selection list is skipped rather than added twice.
				if (e == null) {
					Element t = this.Q("#provider_list_temp > tr").Clone().AppendTo(this.Q("#provider_select_list"), true).SetAttr("rec_id", recId, true);
					t.Field("provider_no").SetValue(s.Field("provider_no").StringValue);
					t.Field("provider_name").SetValue(s.Field("provider_name").StringValue);
					t.Field("contact").SetValue(s.Field("contact").StringValue);
				}
				i = recId;
			}
			if (i != 0) {
				this.Q("#provider_select_list").UnselectAll();
				this.Q(string.Format("#provider_select_list > tr[rec_id={0}]", i)).SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
			} else {
				this.Alert("请选择供应商");
			}
			// Calling OnClickOK here cannot loop. OnClickOK calls back into this method only in
			// multiple mode, while this branch runs only when Multiple is false, where OnClickOK
			// returns the checked search row and closes.
			if (!args.Multiple) {
				OnClickOK();
			}
		}

		/// <summary>
		/// 清空
		/// </summary>
		[Click("#btn_clear")]
		private void OnClickClear() {
			this.Q("#provider_select_list").ListViewClear();
		}

		/// <summary>
		/// 删除
		/// </summary>
		[Click("#btn_delete")]
		[DblClickTR("#provider_select_list")]
		private void OnClickDelete() {
			Element selected = this.Q("#provider_select_list > tr:checked");
			if (selected == null) {
				this.Alert("请选择要删除的记录");
				return;
			}
			this.Q("#provider_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
		}

		/// <summary>
		/// 保存供应商
		/// </summary>
		[Click("#btn_save")]
		private void OnClickSave() {
			var selected = this.Q("#provider_select_list").ChildrenCount;
			var providerIds = new List<int>();
			var providerNames = new List<string>();

			this.ForEach(element => {
				providerIds.Add(element.RecId());
				providerNames.Add(element.Field("provider_name").StringValue);
			}, "#provider_select_list>tr:not(.header)");

			// Ids are joined with commas, the same form OnLoad splits from Value. For example,
			// rows 3 and 7 give "3,7" and the name 多选, one row gives its own name, and an empty
			// list gives two empty strings.
			args.ProviderIds = string.Join(",", providerIds);
			args.ProviderName = providerNames.Count > 1 ? "多选" : (providerNames.Count == 1 ? providerNames[0] : string.Empty);
			EndDialog(1);
		}
	}
}
