/*
 * Sets one provider type for a batch of provider ids. Loading throws an AlertException when the id
 * list is null or empty. Saving sends the ids with the #provider_type value and closes with 1.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
	class ProviderTypeSelectParams
	{
		public List<int> providerIds;
	}

	[Window(View = "setting/provider/provider_type_select.html", Title = "供应商属性选择", Width = 260, Height = 120)]
	class ProviderTypeSelectWindow : BaseWindow<ProviderTypeSelectParams>
	{

		public ProviderTypeSelectWindow()
		{
		}

		protected override void OnLoad()
		{
			if(args.providerIds == null || args.providerIds.Count == 0)
			{
				throw new AlertException("请选择供应商");
			}
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			object providerType = Q("#provider_type").Value;
			DB.Call("setting.PurchaseProvider.batchModifyProviderType", args.providerIds, providerType);
			EndDialog(1);
		}
	}
}
