/*
 * Edits the merchant's push-order settings. On load, FxUtils.loadNickNo runs before FxUtils.nickNo
 * is tested. A non-empty nick number binds getMerchantInfo into #company_info and disables
 * #base_info, and each [key] element then takes its stored flag. Saving validates the form and
 * then either creates the merchant or updates it. It writes every [key] element through
 * setting.SysSetting.set, disables the form and closes with result 1. A DbException is shown and
 * leaves the dialog open.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System;
using System.Collections.Generic;

namespace LorreZo.Control
{
	[Window(View = "fenxiao/cooperate_info.html", Title = "推单信息配置", Style = Style.WS_OVERLAPPED, Width = 700, Height = 700)]
	class CooperateInfoWindow : BaseWindow<int>
	{
		[Bind("#detail_info")]
		private Element detailInfoElement;

		public CooperateInfoWindow()
		{

		}

		protected override void OnLoad()
		{
			FxUtils.loadNickNo();

			if(FxUtils.nickNo.Length > 0)//加载商家信息
			{
				Row row = DB.Row("fenxiao.account.Account.getMerchantInfo");
				this.Q("#company_info").Bind(row);

				Q("#base_info").SetState(ElementState.STATE_DISABLED);
			}

			this.ForEach((Element element)=>{
				String key = element.Attr("key");
				bool flagKey = false;
				// The two purchase push keys are forced on and disabled, so they cannot be
				// switched off here.
				if(key.Equals("purchase_push_spec_no") || key.Equals("purchase_push_goods_no"))
				{
					element.SetValue(true);
					element.SetState(ElementState.STATE_DISABLED);
				}
				else
				{
					flagKey = DB.Cfg.Get(key, false);
					element.SetValue(flagKey);
				}
			}, "[key]");
		}

		[Click("#btn_save")]
		private void onClickSave()
		{
			if(!Validate(null, true))
			{
				return;
			}

			Element info = Q("#company_info");
			string nickNo = info.Field("nick_no").StringValue;
			Dictionary<string, Object> companyInfo = info.Inputs();

			try
			{
				// An empty nick number means no merchant exists yet. The new nick_no is kept in
				// fx_nick_no, on screen and in FxUtils.nickNo, so a later save takes the update
				// branch.
				if(FxUtils.nickNo.Length == 0)
				{
					nickNo = DB.Call("fenxiao.account.Account.createMerchantInfo", companyInfo, 0).ToString(); //创建商家信息
					LDB.Cfg.Set("fx_nick_no", nickNo);                                     //创建商家的nick_no 保存
					Q("[field='nick_no']").SetValue(nickNo);//显示nick_no
					FxUtils.nickNo = nickNo;
				}
				else
				{
					DB.Call("fenxiao.account.Account.updateMerchantInfo", companyInfo);//更新商家信息
				}

				this.ForEach((Element element)=>{
					string key = element.Attr("key");
					DB.Call("setting.SysSetting.set", key, element.Value, "system");
				}, "[key]");

				Alert("保存成功！");

				Q("#company_info").SetState(ElementState.STATE_DISABLED);
				Q("#btn_save").SetState(ElementState.STATE_DISABLED);

				EndDialog(1);
			}
			catch(DbException ex)
			{
				ShowException(ex);
			}
		}
	}
}
