/*
 * Lists deposit-supplement rules with search, and shows the checked rule's deposit goods,
 * supplement goods and change log in the bottom tabs. Add and edit open
 * DepositSupplementRuleEditWindow modally and refresh the list on IDOK. The popup menu enables or
 * disables a rule according to its status, after which only that row is reloaded. The rule id and
 * the two goods record ids travel from the row through BindTab to OnBindTab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(Title = "定金-补款策略", View = "setting/strategy/deposit_supplement_rule.html", Width = 960, Height = 640)]
	class DepositSupplementRuleWindow : BaseWindow<Object>
	{
		public DepositSupplementRuleWindow()
		{
		}

		protected override void OnLoad()
		{
			this.BindAttach(new Dictionary<String, String> {
				{ "#log_list", "sales.DepositSupplement.queryRuleLog" },
			});
			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var args = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#rule_list").DbPageBind("sales.DepositSupplement.queryRule", args);
		}

		[ClickTR("#rule_list>tr:not(.header)")]
		void OnClickRuleList(Element tr)
		{
			if (tr == null)
				tr = Q("#rule_list > tr:checked");

			if (tr == null)
				return;

			// Missing data-deposit_rec_id or data-supplement_rec_id attributes default to 0, which
			// loadSysDetail treats as no goods.
			this.BindTab("#bottom_tabs", new Action<String, Element, Int32, Int64, Int64>(OnBindTab), tr.RecId(),
				tr.AttrLong("data-deposit_rec_id", 0L), tr.AttrLong("data-supplement_rec_id", 0L));
		}

		[Expanded("#bottom_tabs")]
		void OnSwitchBottomTabs()
		{
			this.OnClickRuleList(null);
		}

		void OnBindTab(String name, Element el, Int32 ruleId, Int64 depositRecId, Int64 supplementId)
		{
			switch (name)
			{
				case "deposit_goods_list":
					loadSysDetail(depositRecId, Q("#deposit_sys_goods_detail"), Q("#deposit_img"));
					break;
				case "supplement_goods_list":
					loadSysDetail(supplementId, Q("#supplement_sys_goods_detail"), Q("#supplement_img"));
					break;
				case "log_list":
					el.Q("#log_list").DbBind("sales.DepositSupplement.queryRuleLog", ruleId);
					break;
			}
		}

		void loadSysDetail(Int64 apiGoodsId, Element goodsDetail, Element img)
		{
			// Three cases apply. Id 0 clears every field and the image. A record with
			// match_target_type 0 clears the fields but still shows its picture. Otherwise the
			// matched target is loaded: a spec when the type is 1, a suite for any other value.
			if (apiGoodsId == 0)
			{
				goodsDetail.ForEach(e =>
				{
					e.SetValue(string.Empty);
				}, "[field]");

				ImageService.SetElement(img, " ", false);

				return;
			}

			var rec = DB.Row("goods.ApiGoods.get", apiGoodsId);
			var picUrl = rec["pic_url"].ToString();
			int matchTargetType = rec["match_target_type"].ToInteger();
			int matchTargetId = rec["match_target_id"].ToInteger();

			if (matchTargetType == 0)
			{
				goodsDetail.ForEach(e =>
				{
					e.SetValue(string.Empty);
				}, "[field]");

				ImageService.SetElement(img, picUrl.Length > 0 ? picUrl : " ", false);

				return;
			}

			goodsDetail.DbBind(matchTargetType == 1 ? "goods.GoodsSpec.get" : "goods.Suite.apiMatchGet", matchTargetId, true);
			// The is_suite field follows the same type test as the query above.
			goodsDetail.Field("is_suite").SetValue(matchTargetType == 1 ? "否" : "是");

			ImageService.SetElement(img, picUrl.Length > 0 ? picUrl : " ", false);
			// With no picture, original_image is cleared so that OnClickImg opens nothing for this
			// image.
			if (picUrl.Length <= 0)
			{
				img.SetAttr("original_image", string.Empty);
				img.SetValue(string.Empty);
			}
		}

		[Click("#btn_add")]
		void OnAddActivity()
		{
			if (DoModal<DepositSupplementRuleEditWindow, int>(null, 0, null) == IDOK)
				Q("#rule_list").DbRefresh();
		}

		[Click("#btn_edit"), DblClickTR("#rule_list > tr")]
		void OnEditActivity()
		{
			var tr = Q("#rule_list > tr:checked");
			if (tr == null)
				return;

			if (DoModal<DepositSupplementRuleEditWindow, int>(null, tr.RecId(), null) == IDOK)
				Q("#rule_list").DbRefresh();
		}

		[UpdatePopupUI("#rule_menu")]
		void OnInitPopupMenu(Element e)
		{
			var tr = Q("#rule_list > tr:checked");
			if (tr == null)
				return;

			// Both items start disabled. Status 0 enables both, status 1 enables only disable, and
			// any other status leaves both disabled.
			e.ForEach(el => el.SetState(ElementState.STATE_DISABLED), "#mnu_enable,#mnu_disable");

			var status = tr.GetData("status", 0);
			if (status == 0)
			{
				Q("#mnu_enable").SetState(0, ElementState.STATE_DISABLED);
				Q("#mnu_disable").SetState(0, ElementState.STATE_DISABLED);
			}
			else if (status == 1)
				Q("#mnu_disable").SetState(0, ElementState.STATE_DISABLED);
		}

		[Command("#mnu_enable")]
		void OnEnable()
		{
			var tr = Q("#rule_list > tr:checked");
			if (tr == null)
				return;

			// The answer only decides whether enabling also refreshes supplement order matching;
			// the rule is enabled either way.
			var refresh = Confirm("启用策略后,是否立即执行刷新补款订单匹配情况?", titleCaption);
			DB.Call("sales.DepositSupplement.enableRule", tr.RecId(), refresh);
			Alert("启用成功", titleCaption);

			RefreshOneRule(tr);
		}


		[Command("#mnu_disable")]
		void OnDisable()
		{
			var tr = Q("#rule_list > tr:checked");
			if (tr == null)
				return;

			if (!Confirm("策略停用后将无法进行修改和启用，是否确认停用?", titleCaption))
				return;

			DB.Call("sales.DepositSupplement.disableRule", tr.RecId());
			Alert("停用成功", titleCaption);

			RefreshOneRule(tr);
		}

		/// <summary>
		/// Re-reads the rule and rebinds just the given row instead of reloading the whole list.
		/// </summary>
		void RefreshOneRule(Element tr)
		{
			var row = DB.Row("sales.DepositSupplement.getRule", tr.RecId());
			tr.Bind(row, "rule_id", "sales.DepositSupplement.queryRule");
		}

		[Click("#deposit_img,#supplement_img")]
		void OnClickImg(Element e)
		{
			var url = e.Attr("original_image");
			// Nothing opens without an original_image attribute; otherwise its value is started as
			// a process.
			if (string.IsNullOrEmpty(url))
				return;

			Process.Start(url);
		}
	}
}
