/*
 * Lists purchase platform accounts in one of two modes. Opened with null args, it manages accounts
 * through add, edit, delete and authorize. Opened through Select with a PurchaseAccountParams, it
 * picks an authorized account and returns its ID. Authorizing opens a browser URL signed with MD5
 * over the account secret and a session-based prefix, then subscribes once to push messages so
 * that a purchase_auth topic refreshes the list. OnUnload releases that subscription.
 */
namespace LorreZo.Control
{
	using System.Collections.Generic;
	using System;
	using Htmlayout;
	using CommonUtil;
	using Service;
	using Model;
	using System.Diagnostics.Contracts;

	/// <summary>
	/// 采购平台帐号
	/// </summary>
	internal class PurchaseAccountParams
	{
		public Int32 AccountId;
		public Int32 PlatformId;
	}

	/// <summary>
	/// 采购平台帐号
	/// </summary>
	[Window(View = "setting/provider/purchase_account.html",
		Title = "采购平台帐号",
		Width = 600,
		Height = 400,
		Style = (Htmlayout.Style)0x50010000)]
	class PurchaseAccountWindow : BaseWindow<PurchaseAccountParams>
	{
		private Int32 messageCookie;

		protected override void OnLoad()
		{
			// Management mode hides the select button; picking mode hides the add, change and
			// delete buttons.
			if (args == null)
			{
				Q("#btn_select").SetStyleAttr("display", "none", true);
			}
			else
			{
				Q("#btn_add").SetStyleAttr("display", "none", true);
				Q("#btn_chg").SetStyleAttr("display", "none", true);
				Q("#btn_delete").SetStyleAttr("display", "none", true);
			}
			Q("#account_list").DbBind("setting.PurchasePlatform.accountList");
		}

		protected override void OnUnload()
		{
			// A cookie of 0 means no push subscription was ever made.
			if (messageCookie != 0)
			{
				PushMessage.Unadvise(messageCookie);
			}
		}

		private void messageArrival(Dictionary<String, Object> msg)
		{
			String topic = (String)msg["topic"];
			// Push messages on any other topic are ignored.
			if (topic != "purchase_auth") return;
			Q("#account_list").DbRefresh();
		}

		[Click("#btn_add")]
		void OnAdd()
		{
			if (DoModal<PurchaseAccountEditWindow, int>(null) == IDOK)
			{
				Q("#account_list").DbRefresh();
			}
		}

		[Click("#btn_chg")]
		void OnModify()
		{
			Element account = Q("#account_list > tr:checked");
			if (account == null)
			{
				Alert("请先选择帐号！");
				return;
			}
			int account_id = account.RecId();
			if (DoModal<PurchaseAccountEditWindow, int>(null, account_id) == IDOK)
			{
				Q("#account_list").DbRefresh();
			}
		}

		[Click("#btn_auth")]
		void OnClickAuth()
		{
			Element account = Q("#account_list > tr:checked");
			if(account == null)
			{
				Alert("请先选择帐号！");
				return;
			}
			if(!Confirm("确认对帐号【" + account.Field("name").StringValue + "】授权？"))
			{
				return;
			}
			int account_id = account.RecId();
			int platform_id = account.GetData("platform_id", 0);
			var account_secret = Model.DB.Call("setting.PurchasePlatform.getAccountSecret", account_id);
			String sid = Session.SID();
			int uid = Session.UID();
			// For example, SID "S", UID 7, platform 2 and account 5 give the prefix "S-7-2-5-".
			// The signature is the MD5 of the secret followed by that prefix, and "-v3" is
			// appended after the escaped state.
			String prefix = String.Format("{0}-{1}-{2}-{3}-", sid, uid, platform_id, account_id);
			String sign = Utils.MD5String(account_secret + prefix);
			var urlPrefix = "https://erp.example/purchase_auth_forward.php?p=";
			String url = urlPrefix + platform_id + "&state=" + Uri.EscapeDataString(prefix + sign) + "-v3";
			Utils.ShellExec(url);
			// The subscription is made only on the first authorization; later ones reuse the same
			// cookie.
			if (messageCookie == 0)
			{
				messageCookie = PushMessage.Advise(12, messageArrival);
			}
		}

		[Click("#btn_select")]
		[DblClickTR("#account_list")]
		void OnSelect()
		{
			// In management mode, the select button and a double-click on a row both act as edit.
			if (args == null)
			{
				OnModify();
				return;
			}

			Element account = Q("#account_list > tr:checked");
			if (account == null)
			{
				Alert("请先选择帐号！");
				return;
			}

			String member_id = account.Field("member_id").StringValue;
			// An empty member_id means the account has not been authorized, so it cannot be
			// selected.
			if (String.IsNullOrEmpty(member_id))
			{
				Alert("帐号未授权,请先授权！");
				return;
			}

			args.AccountId = account.RecId();
			args.PlatformId = account.GetData("platform_id", 0);
			EndDialog(1);
		}

		/// <summary>
		/// 选择帐号
		/// </summary>
		/// <param name="parentWin">父窗口</param>
		/// <returns>返回帐号ID,如果返回0则为取消</returns>
		public static Int32 Select(Window parentWin)
		{
			PurchaseAccountParams param = new PurchaseAccountParams();
			// The dialog is opened by its type name, and only AccountId is returned. A cancelled
			// dialog yields 0.
			if (parentWin.DoModal(typeof(PurchaseAccountWindow).Name, param) == IDOK)
			{
				return param.AccountId;
			}
			else
			{
				return 0;
			}
		}

		[Click("#btn_delete")]
		void OnClickDelete()
		{
			Element account = Q("#account_list > tr:checked");
			if (account == null)
			{
				Alert("请先选择帐号！");
				return;
			}
			if (!Confirm("确认对帐号【" + account.Field("name").StringValue + "】进行删除？"))
			{
				return;
			}
			int account_id = account.RecId();
			// The list is refreshed only after the delete call returns without throwing.
			Model.DB.Call("setting.PurchasePlatform.deletedAccountAuth", account_id);
			Alert("删除成功！");
			Q("#account_list").DbRefresh();
		}
	}
}
