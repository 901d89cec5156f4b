/*
 * Guides cooperation setup from a start step of 1, 2 or 3. Step 3 first calls checkRole, fetches
 * the invite url, and fills both invite lines and the text kept for copying. Then step takes the
 * argument and moveStep redraws the .phrase progress. Activation and an IDOK profile dialog each
 * advance step by one, and activation opens the profile dialog right away.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System;

namespace LorreZo.Control
{
	[Window(View = "setting/provider/purchase_cooperate.html", Title = "采购协同", Style = Style.WS_OVERLAPPED, Width = 400, Height = 700)]
	class PurchaseCooperateWindow : BaseWindow<int>
	{
		/// <summary>
		/// OnLoad replaces this initial value with args before moveStep first runs.
		/// </summary>
		private int step = 2; // step为背景进度条的当前步骤
		private string copyContent;
		private string url;

		public PurchaseCooperateWindow()
		{

		}

		protected override void OnLoad()
		{
			//先判断邀请链接是否存在，不存在则生成
			if(args == 3)
			{
				DB.Call("fenxiao.account.Account.checkRole");//在生成商家邀请链接前检查角色
				String nickName = DB.Cfg.Get("fx_nick_name", ""); //当前账户
				url = (string)DB.Call("fenxiao.account.Account.getInviteUrlNull"); // 如果url为空生成新的
				Q("#invite1").SetValue("   我是" + nickName + "，邀请您开启线上采购协同，点击下方链接入驻.", true);
				Q("#invite2").SetValue("   专属邀请链接：" + url, true);
				copyContent = "我是"+ nickName + "，邀请您开启线上采购协同，点击下方链接入驻.\n专属邀请链接：" + url; 
			}
			step = args;
			moveStep();
		}

		/// <summary>
		/// Compares each .phrase element's step attribute with step. Later phrases get is_check 2
		/// on their first child. Every non-current phrase hides its btn and .text_wrapper, and the
		/// current phrase shows them. For example, at step 2, phrase 3 is marked and hidden while
		/// phrase 2 is shown.
		/// </summary>
		private void moveStep()
		{
			this.ForEach((Element element)=>{
				int temp = element.Attr("step").ToInteger(); 
				if(temp != step)
				{
					if(temp > step)
					{
						element.Child(0).SetAttr("is_check", "2");
					}

					if(element.Exists("btn")){
						element.Q("btn").SetStyleAttr("display","none");
					}

					if(element.Exists(".text_wrapper")){
						element.Q(".text_wrapper").SetStyleAttr("display", "none");
					}
				}
				else
				{
					if(element.Exists("btn")){
						element.Q("btn").SetStyleAttr("display", "");
					}

					if(element.Exists(".text_wrapper")){
						element.Q(".text_wrapper").SetStyleAttr("display", "");
					}
				}
			}, ".phrase");                      // update background progress bar
		}

		[Click("#btn_activate")]
		private void onClickActivate()
		{
			if(ConfirmTwoBtn("开通采购协同将同时开通分销板块相关功能，是否确认开通?"))
			{
				DB.Call("fenxiao.account.Account.activateFenxiao");
				step++;
				moveStep();
				onClickSetProfile();               // 自动弹出设置信息页面
			}
		}

		[Click("#btn_set")]
		private void onClickSetProfile()
		{
			if(DoModal<CooperateInfoWindow, int>(null,0) == IDOK)
			{
				step++;
				moveStep();
			}//打开推单信息设置
		}

		[Click("#push_info")]
		private void onClickPushInfo()
		{
			DoModal<CooperateInfoWindow, int>(null,0);  
		}

		[Click("#copy")]
		private void onClickCopy()
		{
			Utils.SetClipboardText(copyContent);
		}

		[Click("#copy_url")]
		private void onClickCopyUrl()
		{
			Utils.SetClipboardText(url);
		}

	}
}
