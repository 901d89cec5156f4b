/*
 * Management window with three lists (message rules, SMS templates and signatures), each filled on
 * load from its setting.strategy.SmsRule query, plus a switch for the sms_strategy_enable setting.
 * Every row action first takes the checked row of its list and alerts if none is checked. Create
 * and edit open modal editors keyed by record id. On IDOK they either refresh the whole list or
 * rebind only the edited row. Deletes call the database and then remove the row element locally
 * without refreshing.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "setting/strategy/msg_strategy_template.html",
	Title = "消息发送策略",
	Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME,
	Width = 960, Height = 640)]
	class MsgStrategyTemplateWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			Q("#rule_list").DbBind("setting.strategy.SmsRule.all");
			Q("#template_list").DbBind("setting.strategy.SmsRule.getTemplateList");
			Q("#signature_list").DbBind("setting.strategy.SmsRule.getSignatureList");
			// The switch starts from the stored setting, defaulting to 0 when it is unset.
			Q("#enable_message_strategy").SetValue(DB.Cfg.Get("sms_strategy_enable", 0), true);
		}

		[Click("#btn_new_rule")]
		private void OnNewRule()
		{
			if (this.DoModal<MsgRuleEditWindow, int>()==IDOK)
				Q("#rule_list").DbRefresh();
		}

		[Click("#btn_modify_rule"), DblClickTR("#rule_list")]
		private void OnModifyRule()
		{
			Element tr = Q("#rule_list >tr:checked");
			if (tr == null) { Alert("请选择要修改的行！"); return; }
			int recId = tr.RecId();
			// On success only this row is re-read, and rec_id is set again on it so RecId() keeps
			// working for later actions.
			if (this.DoModal<MsgRuleEditWindow, int>(null, recId) == IDOK)
				tr.Bind("setting.strategy.SmsRule.get", recId).SetAttr("rec_id",recId);
		}

		[Click("#btn_delete_rule"), Command("#mnu_delete_rule")]
		private void OnDeleteRule()
		{
			Element tr = Q("#rule_list >tr:checked");
			if (tr == null) { Alert("请选择要删除的行！"); return; }
			// The row is destroyed only after the call returns; if the call throws, the row stays
			// in the list.
			DB.Call("setting.strategy.SmsRule.delete", tr.RecId());
			tr.Destroy();
		}

		[Click("#btn_disable_rule"), Command("#mnu_disable_rule")]
		private void OnDisableRule()
		{
			Element tr = Q("#rule_list >tr:checked");
			if (tr == null) { Alert("请选择要停用的行！"); return; }
			int recId = tr.RecId();
			// Disabling keeps the row and re-reads it so its display reflects the stored record.
			DB.Call("setting.strategy.SmsRule.disable", recId);
			tr.Bind("setting.strategy.SmsRule.get", recId).SetAttr("rec_id", recId);
		}


		[Click("#btn_new_template")]
		private void OnNewTemplate()
		{
			if (this.DoModal<TemplateEditWindow, int>() == IDOK)
				Q("#template_list").DbRefresh();
		}

		[Click("#btn_modify_template"), DblClickTR("#template_list")]
		private void OnModifyTemplate()
		{
			Element tr = Q("#template_list >tr:checked");
			if (tr == null) { Alert("请选择要修改的行！"); return; }
			int recId = tr.RecId();
			if (this.DoModal<TemplateEditWindow, int>(null, recId) == IDOK)
				tr.Bind("setting.strategy.SmsRule.getTemplate", recId).SetAttr("rec_id",recId);
		}

		[Click("#btn_delete_template"), Command("#mnu_delete_template")]
		private void OnDeleteTemplate()
		{
			Element tr = Q("#template_list >tr:checked");
			if (tr == null) { Alert("请选择要删除的行！"); return; }
			DB.Exec("setting.strategy.SmsRule.deleteTemplate", tr.RecId());
			tr.Destroy();
		}

		[Click("#btn_check_template")]
		private void OnCheckTemplate()
		{
			Element tr = Q("#template_list >tr:checked");
			if (tr == null) { Alert("请选择要申请审核的行！"); return; }
			// The review request runs before the row is re-read, so the row shows the template as
			// stored after the request before the alert appears.
			DB.Exec("setting.strategy.SmsRule.checkTemplate", tr.RecId());
			int recId = tr.RecId();
			tr.Bind("setting.strategy.SmsRule.getTemplate", recId).SetAttr("rec_id", recId);
			Alert("审核成功");
		}

		[ButtonStateChanged("#enable_message_strategy")]
		private void OnEnableStrategyChanged(Element e)
		{
			var check=e.BoolValue;
			// Declining the prompt flips the switch back to its prior state and leaves the setting
			// unchanged; confirming writes the new bool to sms_strategy_enable.
			if (!Confirm("确定"+(check?"开启":"关闭")+"短信策略吗？"))
			{
				e.SetValue(!check, true);
				return;
			}
			DB.Cfg["sms_strategy_enable"] = check;
		}


		[Click("#btn_new_signature")]
		private void OnNewSignature()
		{
			if (this.DoModal<SignatureEditWindow, int>() == IDOK)
				Q("#signature_list").DbRefresh();
		}

		[Click("#btn_modify_signature"), DblClickTR("#signature_list")]
		private void OnModifySignature()
		{
			Element tr = Q("#signature_list >tr:checked");
			if (tr == null) { Alert("请选择要修改的行！"); return; }
			int recId = tr.RecId();
			// Signature edits refresh the whole list rather than rebinding the single row.
			if (this.DoModal<SignatureEditWindow, int>(null, recId) == IDOK)
				Q("#signature_list").DbRefresh();
		}

		[Click("#btn_delete_signature")]
		private void OnDeleteSignature()
		{
			Element tr = Q("#signature_list > tr:checked");
			if (tr == null) { Alert("请选择要删除的行！"); return; }
			DB.Exec("setting.strategy.SmsRule.deleteSignature", tr.RecId());
			tr.Destroy();
		}

		[Click("#btn_apply_signature")]
		private void OnApplySignature()
		{
			var tradl = Q("#signature_list").A(":root > tr:checked");
			// Exactly one checked signature is required, so the query that follows returns that
			// same row.
			if (tradl.Count == 0) { Alert("请选择您要申请的短信签名！"); return; }
			if (tradl.Count > 1) { Alert("选择单个短信签名！"); return; }
			Element tr = Q("#signature_list > tr:checked");
			int recId = tr.RecId();
			DB.Exec("setting.strategy.SmsRule.applySingature", recId);
			Q("#signature_list").DbRefresh();
		}

	}
}
