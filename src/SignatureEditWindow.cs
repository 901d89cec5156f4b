/*
 * Dialog for creating or editing an SMS signature: a positive args loads that record and saves
 * through updateSingature, and otherwise insertSingature is used. The shop select controls whether
 * the purpose and source sections are shown. OnLoad runs that check after binding so the sections
 * match the loaded shop.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(Title = "短信签名模板-编辑",View = "setting/strategy/signature_edit.html",
		Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME,
		Width = 450, Height = 330)]
	class SignatureEditWindow : BaseWindow<int>
	{
		protected override void OnLoad()
		{
			if (args > 0)
			{
				Q("#content").DbBind("setting.strategy.SmsRule.getSignature", args);
			}
			OnSelectChange();
		}

		[Click("#options > btn")]
		private void OnClickOptions(Element e)
		{
			string text = string.Empty;

			var options = e.GetText();

			// A target whose id is options adds nothing; option buttons append their text as a
			// placeholder, so content "Hi" plus button "name" gives "Hi{.name.}".
			if (e.Attr("id") == "options")
			{
				return;
			}

			var value = Q("[field='content']").Value;

			text = value + "{." + options + ".}";

			Q("[field='content']").SetValue(text);

		}

		[SelectChanged("[field='shop_id']")]
		private void OnSelectChange()
		{

			int shopId = CommonUtil.ExtensionMethods.ToInteger(Q("widget[field='shop_id']").Value);

			// Negative shop ids hide the purpose and source sections; 0 and above show them.
			if (shopId < 0)
			{
				Q("#signature_purpose_div").SetStyleAttr("display", "none");
				Q("#signature_source_div").SetStyleAttr("display", "none");
			}
			else
			{
				Q("#signature_purpose_div").SetStyleAttr("display", "block");
				Q("#signature_source_div").SetStyleAttr("display", "block");
			}
		}

		[Click("#btn_save")]
		private void OnSave()
		{
			var shopId = CommonUtil.ExtensionMethods.ToInteger(Q("[field='shop_id']").Value);
			var title = Q("[field='title']").Value.ToString();
			var purpose = Q("[field='signature_purpose']").Value.ToString();

			if (string.IsNullOrEmpty(title))
			{
				Alert("签名内容不能为空");
				return;
			}

			// Purpose and form validation apply only to shop ids above 0, so a shop id of 0 saves
			// with just a title.
			if (shopId > 0)
			{
				if (string.IsNullOrEmpty(purpose))
				{
					Alert("签名用途不能为空");
					return;
				}
			    if (!Validate()) return;
			}

			var value = Q("#content").Inputs("[field]:not([not_update]):not([not_insert])");
			try
			{
				if (args > 0)
				{
					DB.Call("setting.strategy.SmsRule.updateSingature", args, value);
				}
				else
				{
					DB.Call("setting.strategy.SmsRule.insertSingature", value);
				}
				Alert("保存成功！");
				EndDialog(IDOK);
			}
			catch (DbException ex)
			{
				ShowException(ex, "相同签名名已经存在！");
			}
		}
	}
}
