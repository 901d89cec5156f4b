/*
 * Lists the providers in the group named by refGroupName. Deleting removes the selected rows, and
 * adding inserts a provider picked in ProviderSelectWindow. Each change goes through a
 * setting.PurchaseProvider call and is followed by a grid refresh. With no group name the grid is
 * attached but unbound, and adding does nothing.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo.Control
{
	class ProviderGroupParams
	{
		public String refGroupName;
	}

	[Window(View = "setting/provider/provider_group.html", Title = "组内供应商", Style = Style.WS_OVERLAPPED, Width = 600, Height = 300)]
	class ProviderGroupWindow : BaseWindow<ProviderGroupParams>
	{
		[Bind("#provider_group_list")]
		private Element groupList;

		public ProviderGroupWindow()
		{
		}

		protected override void OnLoad()
		{
			// Attached before the empty check, so the grid is attached even when
			// no group name was given.
			groupList.Xcall("attach", "setting.PurchaseProvider.queryGroupProviders");

			if(args.refGroupName == null || String.Empty.Equals(args.refGroupName))
			{
				return;
			}
			groupList.DbBind("setting.PurchaseProvider.queryGroupProviders",args.refGroupName);
		}

		[Click("#btn_delete")]
		private void OnClickDelete()
		{
			List<int> ids = groupList.SelectedRowsId(false);
			// With no selected id, the handler alerts and stops before removeGroupProvider runs.
			if(ids.Count < 1)
			{
				Alert("请选择行");
				return;
			}
			DB.Call("setting.PurchaseProvider.removeGroupProvider", ids);
			groupList.DbRefresh();
		}

		[Click("#btn_add")]
		private void OnClickAdd()
		{
			if(args.refGroupName == null || String.Empty.Equals(args.refGroupName))
			{
				return;
			}
			ProviderSelectParams param = new ProviderSelectParams();
			// param.ProviderId is read back only when the selection dialog returns IDOK.
			if(DoModal<ProviderSelectWindow, ProviderSelectParams>(null, param) == IDOK)
			{
				DB.Call("setting.PurchaseProvider.addProviderToGroup", param.ProviderId, args.refGroupName);
				groupList.DbRefresh();
			}
		}
	}
}
