/*
 * Shows one provider in #info. ProviderId 0 opens an empty form for a new provider, and a positive
 * id binds setting.PurchaseProvider.get. IsEdit false makes the edits read-only, disables widgets
 * and hides save and cancel. Saving validates the form, asks before leaving provider_no empty, and
 * rejects remarks over 255 characters. It then sends insertOrUpdate with the id and the inputs and
 * closes with 1.
 */
using System;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;

using StyleState=Htmlayout.ElementState;

namespace LorreZo.Control
{
	class ProviderEditParams
	{
		public int ProviderId;
		/// <summary>
		/// Defaults to true, so callers that set only ProviderId get an editable form.
		/// </summary>
		public bool IsEdit = true;
	}
	
	[Window(View = "setting/provider/provider_edit.html", Title = "供货商", Style = Style.WS_OVERLAPPED, Width = 900, Height = 400)]
	class ProviderEditWindow : BaseWindow<ProviderEditParams>
	{
		public ProviderEditWindow()
		{
		}

		protected override void OnLoad()
		{
			if(!args.IsEdit)
			{
				ForEach(it => it.SetState(StyleState.STATE_READONLY), "#info div>edit");
				Q("widget").SetState(StyleState.STATE_DISABLED);
				Q("#btn_save").SetStyleAttr("display","none");
				Q("#btn_cancel").SetStyleAttr("display","none");
			}
			if(args.ProviderId > 0)
			{
				Q("#info").DbBind("setting.PurchaseProvider.get", args.ProviderId);

				// A down_time within 30 days from now, or already past, sets the color attribute
				// of #auto_down to empty. For example, if down_time is 10 days ahead, now plus 30
				// days compares later, so it is marked. At 40 days ahead nothing changes. A value
				// that does not parse as a date returns early.
				Object value = Q("#info").Q("[field=down_time]").GetValue();
				if(value != null )
				{
					DateTime timeDT;
					bool isD = DateTime.TryParse(value.ToString(), out timeDT);
					if(!isD)
					{
						return;
					}
					timeDT = DateTime.Parse(value.ToString());
					DateTime runDt = DateTime.Now.AddDays(30);
					if(DateTime.Compare(runDt, timeDT)>=0)
					{
						Q("#auto_down").SetAttr("color","");
					}
				}
			}
		}

		[Click("#btn_save")]
		private void OnSave()
		{
			if(!Validate(null, true))
			{
				return;
            }

			Dictionary<String, Object> param = Q("#info").Inputs();
			if(param["provider_no"] == null || param["provider_no"].ToString().Length == 0)
			{
				if(!Confirm("未填写供应商编号，是否自动生成?"))
				{
					return;
				}
			}

			if(param["remark"] != null && param["remark"].ToString().Length > 255)
			{
				Alert("备注长度不能超过255");			
				return;
			}
            
			DB.Call("setting.PurchaseProvider.insertOrUpdate", args.ProviderId, param);
			Alert("保存成功！");
			EndDialog(1);
		}

		[Click("#btn_provider_group")]
		private void OnClickProviderGroup()
		{
			ProviderGroupParams param = new ProviderGroupParams();
			param.refGroupName = Convert.ToString(this.Q("[field='provider_group']").GetValue());
			DoModal<ProviderGroupWindow,ProviderGroupParams>(null, param);
		}
	}
}
