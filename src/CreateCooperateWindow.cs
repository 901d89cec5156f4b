/*
 * Dialog that shows a provider's number and name and builds an invitation message with a link
 * fetched for that provider, letting the user copy the whole message or only the link.
 */
namespace LorreZo.Control 
{ 
	using LorreZo.Model;
	using CommonUtil;
	using Htmlayout;
	[
		WindowAttribute(
			View = "fenxiao/create_cooperate.html", Title = "建立协同",
			Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_DLGFRAME,
			Width = 600, Height = 300
		)
	]
	class CreateCooperateWindow : BaseWindow<ProviderParams>
	{
		public string url;
		public string nickName;
		protected override void OnLoad()
		{		
			Q("#provider_no").SetValue(args.providerNo, true);
			Q("#provider_name").SetValue(args.providerName, true);
			nickName = DB.Cfg.Get("fx_nick_name");
			// url and nickName are kept in fields because both copy handlers rebuild their text
			// from them after OnLoad.
			url = (string)DB.Call("fenxiao.account.Account.getInviteUrl", args.providerName, args.providerId);
			Q("#invite1").SetValue("   我是" + nickName + "，邀请您开启线上采购协同，点击下方链接入驻.", true);
			Q("#invite2").SetValue("   专属邀请链接：" + url, true);
		}

		[Click("#copy")]
		void onClickCopy(){
			Utils.SetClipboardText("我是" + nickName + "，邀请您开启线上采购协同，点击下方链接入驻.\n专属邀请链接：" + url);
		}

		[Click("#copy_url")]
		void onClickCopyUrl(){
			Utils.SetClipboardText(url);
		}
	}
}
