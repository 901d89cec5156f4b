/*
 * Shows deposit-supplement records in a searchable paged list, and fills the bottom tabs with the
 * deposit or supplement trades of the selected record. A row click and an expanded tab both go
 * through OnClickRecordList. It passes the row's record id to BindTab, which calls OnBindTab with
 * the tab name.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;

namespace LorreZo.Control
{
	[Window(Title = "定金-补款记录", View = "setting/strategy/deposit_supplement_record.html", Width = 960, Height = 640)]
	class DepositSupplementRecordWindow : BaseWindow<Object>
	{
		public DepositSupplementRecordWindow()
		{ }

		protected override void OnLoad()
		{
			Q("#record_list").Xcall("attach", "sales.DepositSupplement.queryRecord");

			this.BindAttach(new Dictionary<String, String>
			{
				{ "#deposit_list", "sales.DepositSupplement.queryDepositTradeList" },
				{ "#supplement_list", "sales.DepositSupplement.querySupplementTradeList" },
			});
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var query = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#record_list").DbPageBind("sales.DepositSupplement.queryRecord", query);
		}

		[ClickTR("#record_list > tr:not(.header)")]
		void OnClickRecordList(Element tr)
		{
			// A null row comes from OnSwitchBottomTabs, so the checked, visible row is used
			// instead; with no checked row nothing is bound.
			if (tr == null)
				tr = Q("#record_list > tr:checked:not([hidden])");

			if (tr == null)
				return;

			this.BindTab("#bottom_tabs", new Action<String, Element, Int32>(OnBindTab), tr.RecId());
		}

		[Expanded("#bottom_tabs")]
		void OnSwitchBottomTabs()
		{
			this.OnClickRecordList(null);
		}

		void OnBindTab(String name, Element el, Int32 recordId)
		{
			OnBindTabImpl(name, el, recordId);
		}

		void OnBindTabImpl(String name, Element el, Int32 recordId)
		{
			// Tab names other than these two bind nothing.
			switch (name)
			{
				case "deposit_list":
					el.Q("#deposit_list").DbBind("sales.DepositSupplement.queryDepositTradeList", recordId);
					break;
				case "supplement_list":
					el.Q("#supplement_list").DbBind("sales.DepositSupplement.querySupplementTradeList", recordId);
					break;
			}
		}
	}
}
