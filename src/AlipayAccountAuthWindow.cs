/*
 * Lists authorized Alipay accounts, opens an external authorization page in the default browser,
 * and lets the user link a selected account to shops through a modal editor. The list loads when
 * the window opens and reloads after the refresh button or a confirmed edit.
 */
namespace LorreZo.Control
{
	using System;
	using CommonUtil;
	using Htmlayout;
	using LorreZo.Model;
	using LorreZo.Service;

	[Window(Title="支付宝授权", Width=900, Height=600, View="finance/payment/alipay_account_auth.html", Style=Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
	internal class AlipayAccountAuthWindow : BaseWindow<object>
	{
		public AlipayAccountAuthWindow()
		{
		}

		protected override void OnLoad()
		{
			this.OnClickSearch();
		}

		[Click("#btn_refresh")]
		private void OnClickSearch()
		{
			base.Q("#account_auth_list").DbBind("finance.AlipayAccountCheck.queryAccountAuth", new object[0]);
		}

		[Click("#btn_auth")]
		private void OnClickAuth()
		{
			// The state value has three parts: the escaped session id plus "-", then an MD5 of the
			// session id joined with "alipayv3", then the "-alipayv3" suffix.
			string statePrefix = string.Concat(Session.SID(), "-");
			string sign = CommonUtil.Utils.MD5String(string.Concat(Session.SID(), "alipayv3"));
			string url = string.Concat("http://erp.shopsuite.example/alipay_forward.php?state=", Uri.EscapeDataString(statePrefix), sign, "-alipayv3");
			CommonUtil.Utils.ShellExec(url, null);
		}

		[Click("#btn_relation")]
		[DblClickTR("#account_auth_list")]
		private void OnModify()
		{
			if (!ModelUtils.HasRight("alipay_account_auth_mgr_update", true))
			{
				return;
			}
			// A double-click on a row and the link button both come here, so either one needs the
			// update right and a selected row.
			Element element = base.Q("#account_auth_list").SelectedRow();
			if (element == null)
			{
				base.Alert("请选择要关联店铺的支付宝账号", false, "旺店通ERP旗舰版");
				return;
			}
			// Only a result equal to IDOK reloads the list, so a cancelled edit leaves the grid as
			// it was.
			if (base.DoModal<AlipayAccountAuthEditWindow, int>(null, element.RecId(), null) == IDOK)
			{
				this.OnClickSearch();
			}
		}
	}
}
