/*
 * Dialog for creating or editing an SMS template by record id: a positive args edits through
 * updateTemplate, and any other value inserts through insertTemplate. After loading, both
 * visibility handlers run so the display options and the use-scene section match the bound type
 * and apply_shop values.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "setting/strategy/template_edit.html",
		Title = "编辑短信模板",
		Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME,
		Width = 750, Height = 500)]
	class TemplateEditWindow : BaseWindow<int>
	{
		protected override void OnLoad()
		{
			if (args > 0)
			{
				Q("#content").DbBind("setting.strategy.SmsRule.getTemplate", args);
			}
			OnSelectChange();
			OnSelectChangeApplyShop();
		}

		[Click("#options > btn")]
		private void OnClickOptions(Element e)
		{
			var optionText = e.GetText();

			// Option buttons append their text wrapped as {.text.} to the content; a target with
			// id options is ignored.
			if (e.Attr("id") == "options")
			{
				return;
			}

			var content = Q("[field='content']").Value;

			Q("[field='content']").SetValue(content + "{." + optionText + ".}");
		}


		[SelectChanged("[field='type']")]
		private void OnSelectChange()
		{
			int type = CommonUtil.ExtensionMethods.ToInteger(Q("widget[field='type']").Value);
			// Only type 0 shows the display controls.
			if (type == 0)
			{
				Q("#display_ctl").SetStyleAttr("display", "block");
			}
			else
			{
				Q("#display_ctl").SetStyleAttr("display", "none");
			}
		}

		[Click("#btn_save")]
		private void OnSave()
		{
		    if (!Validate()) return;
			var templateData = Q("#content").Inputs("[field]:not([not_update]):not([not_insert])");
			try
			{
				if (args > 0)
				{
					DB.Call("setting.strategy.SmsRule.updateTemplate", args, templateData);
				}
				else
				{
					DB.Call("setting.strategy.SmsRule.insertTemplate", templateData);
				}
				Alert("保存成功！");
				EndDialog(IDOK);
			}
			catch (DbException ex)
			{
				ShowException(ex, "相同模板名已经存在！");
			}
		}

		[SelectChanged("[field='apply_shop']")]
		private void OnSelectChangeApplyShop()
		{
			int canApplyShop = CommonUtil.ExtensionMethods.ToInteger(Q("widget[field='apply_shop']").Value);
			// An apply_shop value of 0 hides the use-scene section; any other value shows it.
			if (canApplyShop == 0)
			{
				Q("#template_use_scence_div").SetStyleAttr("display", "none");
			}
			else
			{
				Q("#template_use_scence_div").SetStyleAttr("display", "block");
			}
		}

	}
}
