/*
 * Edits one deposit-supplement rule, or creates one when the window argument is 0 or less. OnLoad
 * fills the form from the stored rule and locks fields according to its status. The add buttons
 * open a goods picker and put the chosen goods into the deposit or supplement list. OnClickSave
 * runs CheckValid, gathers the form and the first goods row of each list, calls update or create,
 * and closes the dialog with IDOK.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(Title = "定金-补款策略-编辑", View = "setting/strategy/deposit_supplement_rule_edit.html", Width = 960, Height = 640)]
	class DepositSupplementRuleEditWindow : BaseWindow<int>
	{
		public DepositSupplementRuleEditWindow()
		{ }

		protected override void OnLoad()
		{
			if (args > 0)
			{
				var row = DB.Row("sales.DepositSupplement.get", args);
				Q("#rule_info").Bind(row);

				var status = row["status"].ToInteger();
				// Any non-zero status makes the whole form read-only and hides save. With status 0
				// the deposit goods, rule number and shop stay locked, and the supplement start
				// time and amount limits are locked once they have values.
				if (status != 0)
				{
					Q("#rule_info").SetState(ElementState.STATE_DISABLED, 0);
					Q("#btn_save").SetStyleAttr("display", "none");
				}
				else
				{
					Q(".deposit").SetState(ElementState.STATE_DISABLED, 0);
					Q("edit[field=rule_no]").SetState(ElementState.STATE_DISABLED, 0);
					Q("#shop_id").SetState(ElementState.STATE_DISABLED, 0);

					if (row["supplement_start_time"] != null)
						Q("widget[field=supplement_start_time]").SetState(ElementState.STATE_DISABLED, 0);

					if (row["amount_down"] != null || row["amount_up"] != null)
					{
						Q("edit[field=amount_down]").SetState(ElementState.STATE_DISABLED, 0);
						Q("edit[field=amount_up]").SetState(ElementState.STATE_DISABLED, 0);
					}
				}

				Q("#deposit_list").DbBind("goods.ApiGoods.getBrief", row["deposit_rec_id"]);
				var supplementRecId = row["supplement_rec_id"].ToLong();
				if (supplementRecId > 0)
				{
					Q("#btn_add_supplement").SetState(ElementState.STATE_DISABLED, 0);
					Q("#supplement_list").DbBind("goods.ApiGoods.getBrief", supplementRecId);
				}
			}
		}

		[Click("#btn_add_deposit,#btn_add_supplement")]
		void OnAddGoods(Element e)
		{
			var shopId = Q("#shop_id").IntegerValue;
			if (shopId == 0)
			{
				Alert("请给策略指定店铺", titleCaption);
				return;
			}

			// add_type 1 on the clicked button targets the deposit list; any other value,
			// including a missing attribute, targets the supplement list.
			var addType = e.AttrInt("add_type", 0);

			var args = new ApiGoodsSelectParams
			{
				Multiple = false,
				shopIds = shopId.ToString()
			};

			if (DoModal<ApiGoodsSelectWindow, ApiGoodsSelectParams>(null, args, null) != IDOK)
				return;

			Element container;
			if (addType == 1)
				container = Q("#deposit_list");
			else
				container = Q("#supplement_list");

			// Clearing first keeps each list to at most one goods row, the one just picked.
			container.ListViewClear();

			var ids = new List<int> { args.GoodsInfo.recId };
			var rows = (System.Collections.Generic.IList<Object>)DB.Call("goods.ApiGoods.getAdapter", ids);
			foreach (Row row in rows)
			{
				Element item = Q("#api_goods_template > tr").Clone().AppendTo(container);
				item.Bind(row, "rec_id", "goods.ApiGoods.getAdapter");
			}
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			if (!CheckValid())
				return;

			var query = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");

			// The first child is not used as goods, which is why CheckValid counts a list with one
			// child as empty; Child(1) is the single goods row.
			var depositTr = Q("#deposit_list").Child(1);
			query.Add("deposit_goods_id", depositTr.Field("goods_id").StringValue);
			query.Add("deposit_spec_id", depositTr.Field("spec_id").StringValue);

			if (Q("#supplement_list").ChildrenCount > 1)
			{
				var supplementTr = Q("#supplement_list").Child(1);
				query.Add("supplement_goods_id", supplementTr.Field("goods_id").StringValue);
				query.Add("supplement_spec_id", supplementTr.Field("spec_id").StringValue);
			}

			// Plain goods and spec fields are dropped so that only the deposit_ and supplement_
			// prefixed ids added above identify the goods.
			query.Remove("goods_id");
			query.Remove("spec_id");
			query.Remove("goods_name");
			query.Remove("spec_name");

			// 如果补款金额限制为0，则去除下限上限信息
			if (query["amount_down"].ToDecimal(0) == 0 && query["amount_up"].ToDecimal(0) == 0)
			{
				query.Remove("amount_down");
				query.Remove("amount_up");
			}

			if (this.args > 0)
			{
				query.Add("rule_id", this.args);
				DB.Call("sales.DepositSupplement.updateRule", query);
			}
			else
			{
				DB.Call("sales.DepositSupplement.createRule", query);
			}

			Alert("保存成功", titleCaption);

			EndDialog(IDOK);
		}

		private Boolean CheckValid()
		{
			if (!Validate(null, true))
				return false;

			if (Q("#shop_id").IntegerValue <= 0)
			{
				Alert("请选择店铺", titleCaption);
				return false;
			}

			var depositStartTime = Q("widget[field=deposit_start_time]").GetValue().ToString();
			// The all-zero time string is treated as no time chosen.
			if ("0000-00-00 00:00:00".Equals(depositStartTime))
			{
				Alert("请选择定金付款开始时间", titleCaption);
				return false;
			}

			if (Q("#deposit_list").ChildrenCount <= 1)
			{
				Alert("请添加定金款货品", titleCaption);
				return false;
			}

			var supplementStartTime = Q("widget[field=supplement_start_time]").GetValue().ToString();
			var amountDown = Q("edit[field=amount_down]").DecimalValue;
			var amountUp = Q("edit[field=amount_up]").DecimalValue;

			// Empty limits read as 0 and pass; a lower limit of 50 with an upper limit of 30 is
			// rejected.
			if (amountDown > amountUp)
			{
				Alert("补款金款下限不能高于补款金额上限", titleCaption);
				return false;
			}

			// The supplement part is optional, but setting any one of its start time, goods or a
			// positive amount limit makes all of it required. It then needs goods, a start time,
			// and a start no earlier than the deposit start.
			if (!"0000-00-00 00:00:00".Equals(supplementStartTime) || Q("#supplement_list").ChildrenCount > 1 || amountDown > 0 || amountUp > 0)
			{
				if (Q("#supplement_list").ChildrenCount <= 1)
				{
					Alert("请添加补款货品", titleCaption);
					return false;
				}

				if ("0000-00-00 00:00:00".Equals(supplementStartTime))
				{
					Alert("请选择补款付款开始时间", titleCaption);
					return false;
				}

				// Both times share the zero-padded year-month-day hour-minute-second layout, so an
				// ordinal string comparison orders them by time.
				if (supplementStartTime.CompareTo(depositStartTime) < 0)
				{
					Alert("补款付款开始时间不能早于定金付款开始时间", titleCaption);
					return false;
				}
			}

			return true;
		}
	}
}
