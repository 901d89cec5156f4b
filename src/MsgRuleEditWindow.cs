/*
 * Dialog for creating or editing one message-sending rule, keyed by the integer args: a positive
 * id loads that rule through setting.strategy.SmsRule.get and saves through update, and any other
 * value inserts. The event-type select decides which form sections are visible. The shop select
 * rebinds the signature and template choices. The spec picker stores the chosen spec ids as a
 * comma-separated string in the value attribute of #contain_spec_txt, whose text shows only the
 * count. OnSave reads that attribute back rather than a field, so the picker, the clear icon and
 * OnLoad must keep it in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "setting/strategy/msg_rule_edit.html",
		Title = "消息发送策略-编辑",
		Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME,
		Width = 450, Height = 330)]
	class MsgRuleEditWindow : BaseWindow<int>
	{
		/// <summary>
		/// Event type codes compared with the event_type select value; OnSave and
		/// OnShowOnlySendOneBtn use the literals 11 and 10, which equal EVENT_INVOICE_SUCCESS and
		/// EVENT_SPLIT_SENDOUT.
		/// </summary>
		public const int EVENT_SENDOUT = 1;
		public const int EVENT_REFUND_RETURN = 2;
		public const int EVENT_EXCHANGE_OUT = 3;
		public const int EVENT_NOTIFY_UNPAY = 4;
		public const int EVENT_SIGN_SUPPORT_TRACE = 8;
		public const int EVENT_REISSUE = 9;
		public const int EVENT_SPLIT_SENDOUT = 10;
		public const int EVENT_INVOICE_SUCCESS = 11;

		protected override void OnLoad()
		{
			// Templates are first bound with type argument 0; changing the shop later rebinds this
			// select by shop id instead.
			Q("widget[field='template_id']").Xcall("bind_select", "setting.strategy.SmsRule.getTemplateByType", 0);
			if (args > 0)
			{
				var row = DB.Row("setting.strategy.SmsRule.get", args);
				if (row != null)
				{
					int shopId = CommonUtil.ExtensionMethods.ToInteger(row["shop_id"]);
					// Signature options are loaded for the rule's own shop before the row is bound
					// into the form.
					Q("widget[field='sign_id']").Xcall("bind_select", "setting.strategy.SmsRule.getSignatureByShopId", shopId);

					Q("#content").Bind(row);

					var spectext = string.Empty;
					var specslength = row["contain_specs"].ToString().Split(',').Count();
					// Splitting an empty string still yields one element, so the length check
					// keeps an empty list from showing a count; for example "3,7" shows 2种.
					if (row["contain_specs"].ToString().Length > 0 && specslength > 0)
					{
						spectext = specslength.ToString()+"种";
					}

					Q("#contain_spec_txt").SetText(spectext);
					Q("#contain_spec_txt").SetAttr("value", row["contain_spec_ids"]);

				}
				// Runs even when the row was not found, so on edit the section visibility always
				// follows the current event type.
				OnSelectChange();
			}
			else
			{
				int shopId = CommonUtil.ExtensionMethods.ToInteger(Q("widget[field='shop_id']").Value);
				Q("widget[field='sign_id']").Xcall("bind_select", "setting.strategy.SmsRule.getSignatureByShopId", shopId);

				// New rules only adjust the only-send-one controls here; the other sections keep
				// their markup state until the event type changes.
				OnShowOnlySendOneBtn();
			}
		}

		private void OnShowOnlySendOneBtn()
		{
			int event_type = CommonUtil.ExtensionMethods.ToInteger((Q("widget[field=event_type]").Value));
			// For every type other than 10 the checkbox is reset to 0 before it is hidden, so
			// OnSave does not collect a stale value from a hidden control.
			if (event_type == 10)
			{
				Q("#only_send_one").SetStyleAttr("display", "block");
				Q("#only_send_one_tips").SetStyleAttr("display", "block");
			}
			else
			{
				Q("#only_send_one").SetValue(0, true);
				Q("#only_send_one").SetStyleAttr("display", "none");
				Q("#only_send_one_tips").SetStyleAttr("display", "none");
			}
		}

		[SelectChanged("widget[field=event_type]")]
		private void OnSelectChange()
		{
			// Each optional section is shown only for its event: end time for unpaid notices and
			// trade source for send-out, while the spec picker works the other way round and is
			// hidden only for invoice success.
			int event_type = CommonUtil.ExtensionMethods.ToInteger((Q("widget[field=event_type]").Value));
			if (event_type == EVENT_NOTIFY_UNPAY)
			{
				Q("#end_time").RemoveAttr("hide");
			}
			else
			{
				Q("#end_time").SetAttr("hide", string.Empty);
			}
			if (event_type == EVENT_SENDOUT)
			{
				Q("#trade_from").RemoveAttr("hide");
			}
			else
			{
				Q("#trade_from").SetAttr("hide", string.Empty);
			}
			if (event_type == EVENT_INVOICE_SUCCESS)
			{
				Q("#contain_spec").SetAttr("hide", string.Empty);
			}
			else
			{
				Q("#contain_spec").RemoveAttr("hide");
			}

			OnShowOnlySendOneBtn();
		}

		[Click("#btn_save")]
		private void OnSave()
		{
			if (!Validate()) return;
			// Collects every field not marked not_update or not_insert; contain_specs is then
			// overwritten from the picker's attribute, or cleared for type 11 to match its hidden
			// spec section.
			var value = Q("#content").Inputs("[field]:not([not_update]):not([not_insert])");
			var event_type = CommonUtil.ExtensionMethods.ToInteger(Q("widget[field=event_type]").Value);
			if (event_type != 11)
			{
				value["contain_specs"] = Q("#contain_spec_txt").Attr("value");
			}
			else
			{
				value["contain_specs"] = string.Empty;
			}

			try
			{
				if (args > 0)
				{
					DB.Call("setting.strategy.SmsRule.update", args, value);
				}
				else
				{
					DB.Call("setting.strategy.SmsRule.insert", value);
				}
				Alert("保存成功！");
				EndDialog(1);
			}
			catch (DbException ex)
			{
				// Any database error on save is reported with the message for a rule that already
				// exists with the same shop, event and template.
				ShowException(ex, "此店铺中相同事件、短信模板的短信策略已经存在！");
			}
		}


		[Click("#btn_contain_spec")]
		private void OnChooseSpec()
		{
			var specStr = Q("#contain_spec_txt").Attr("value");
			// A null attribute leaves the list empty; empty entries from stray commas are dropped
			// before each id is parsed.
			var specs = specStr==null?null:specStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var specIds=new List<int>();
			if (specs!=null)
			{
				foreach (var item in specs)
				{
					specIds.Add(int.Parse(item));
				}
			}
			
			var option = new GoodsSpecSelectParams { Multiple = true, WithNumber = false, AllowEmpty = true, SpecIds = specIds };
			// The selection window's result is read back from option.SpecIds, and only when it
			// returns IDOK.
			if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, option) == IDOK)
			{
				var ids = option.SpecIds;
				
				var spectext = string.Empty ;
				if (ids.Count > 0)
				{
					spectext = ids.Count.ToString() + "种";
				}
				Q("#contain_spec_txt").SetAttr("value",string.Join(",", ids.ToArray()));
				Q("#contain_spec_txt").SetText(spectext);
			}
		}

		[Event(Target = "#contain_spec_txt", Code = (uint)EventGroups.HANDLE_MOUSE, Cmd = (uint)MouseEvents.UP)]
		private void OnMouseClearGoodsInfo(Element e, MouseArguments evt)
		{
			// Only a mouse-up on the field's icon clears both the shown count and the stored id
			// list.
			if (!evt.IsOnIcon) return;

			Q("#contain_spec_txt").SetText("");
			Q("#contain_spec_txt").SetAttr("value","");
		}

		[SelectChanged("[field='shop_id']")]
		private void OnSelectChangeApplyShop()
		{
			// Both the signature and the template selects are rebound for the newly chosen shop.
			int shopId = CommonUtil.ExtensionMethods.ToInteger(Q("widget[field='shop_id']").Value);
			Q("widget[field='sign_id']").Xcall("bind_select", "setting.strategy.SmsRule.getSignatureByShopId", shopId);
			Q("widget[field='template_id']").Xcall("bind_select", "setting.strategy.SmsRule.getTemplateByShopId", shopId);
		}
		

	}

}
