/*
 * Manages providers: a paged #provider_list filtered by the .flat_bar fields, plus bottom tabs
 * with the checked provider's platform accounts and bind log. Handlers create, edit, delete,
 * restore and reorder providers, and open the cooperation, binding and platform-account dialogs.
 * Most of them end by reloading #provider_list and calling settingColor. The cooperation handlers
 * first require is_open_purchase_coorperation. They then pick PurchaseCooperateWindow step 1, 2 or
 * 3 from the distribution-module flag and fx_nick_no. Moving rows only changes local priorities,
 * and OnClickSave sends them.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System;
using System.Collections;
using System.Collections.Generic;

namespace LorreZo.Control
{
	[Window(View = "setting/provider/provider_manage.html", Title = "供货商管理", Style = Style.WS_CHILD, Width = 900, Height = 600)]
	class ProviderManageWindow : BaseWindow<Object>
	{
		/// <summary>
		/// Set by onRestore when failures are listed, so OnUnload can close that window together
		/// with this pane.
		/// </summary>
		private ErrorListWindow errorWin;

		public ProviderManageWindow()
		{
		}

		protected override void OnLoad()
		{
			// The saved sort order goes into #order_by before the filter bar is read, so the first
			// query already uses it.
			Q("#order_by").SetValue(LDB.Cfg["provider_search_order_by"], true);
			Dictionary<string, Object> param = this.ToQueryParam(".flat_bar");

			// Both tab grids are attached with no data here; OnBindTab loads them for the checked
			// provider.
			Q("#platform_provider_list").Xcall("attach", "setting.PurchasePlatform.queryProviderList");
			Q("#provider_list").DbPageBind("setting.PurchaseProvider.query", param);
			Q("#bind_log_list").Xcall("attach", "setting.PurchaseProvider.queryBindLog");

			settingColor();
		}

		protected override void OnUnload()
		{
			if(errorWin != null)
			{
				errorWin.EndDialog(1);
			}

			errorWin = null;
		}

		/// <summary>
		/// Visits the #provider_list rows other than header and filter rows. Rows with no down_time
		/// field, a null value or an unparsable date are skipped. Rows flagged is_disabled lose the
		/// color attribute. Other rows get color set to empty when down_time is at or before now
		/// plus 30 days. For example, a date 10 days ahead is marked and one 40 days ahead is not.
		/// </summary>
		protected void settingColor()
		{
			ForEach((Element e)=>
					{
						if(!e.Exists("[field='down_time']"))
						{
							return;
						}

						Object value = e.Field("down_time").Value;

						if(value != null )
						{
							DateTime timeDT;
							bool isD = DateTime.TryParse(value.ToString(), out timeDT);
							if(!isD)
							{
								return;
							}

							if(e.Exists("[field='is_disabled']") && e.GetData("is_disabled",0).ToBool() == true)
							{
								e.Field("down_time").RemoveAttr("color");
								return;
							}

							timeDT = DateTime.Parse(value.ToString());
							DateTime runDt = DateTime.Now.AddDays(30);
							if(DateTime.Compare(runDt, timeDT)>=0)
							{
								e.Field("down_time").SetAttr("color","");
							}
						}
					}, "#provider_list > tr:not(.header):not(.lv_filter)");
		}

		[Click("#btn_new")]
		private void OnClickNew()
		{
			ProviderEditParams param = new ProviderEditParams();
			param.ProviderId = 0;

			if(DoModal<ProviderEditWindow, ProviderEditParams>(null, param) == IDOK)
			{
				Q("#provider_list").DbRefresh();
				settingColor();
			}
		}

		/// <summary>
		/// Picks the start step for PurchaseCooperateWindow. It uses 1 when the distribution module
		/// is off, 2 when it is on but fx_nick_no is empty, and 3 when both are present.
		/// </summary>
		[Click("#btn_purchase_cooperate")]
		private void OnClickCooperate()
		{
			bool purchaseCooperateMsg = DB.Cfg.Get("is_open_purchase_coorperation", false);
			if(!purchaseCooperateMsg)
			{
				Alert("协同功能未开启", false);
				return;
			}

			bool isFenxiao = DB.Cfg.Get("sys_open_fenxiao_module", false);
			if(!isFenxiao)
			{
				DoModal<PurchaseCooperateWindow, int>(null, 1);
				return;
			}
			String nickNo = DB.Cfg.Get("fx_nick_no", "");
			if(nickNo.Length == 0)
			{
				DoModal<PurchaseCooperateWindow, int>(null, 2);
				return ;
			}

			if(isFenxiao && nickNo.Length > 0)
			{
				DoModal<PurchaseCooperateWindow, int>(null, 3);
				return ;
			}
			return ;
		}

		[MouseClick("#provider_list > tr:not(.header) > td[field=purchase_cooperate]")]
		private void OnPurchaseCooperate(Element e, MouseArguments evt)
		{
			//is_open_purchase_coorperation
			bool purchaseCooperateMsg = DB.Cfg.Get("is_open_purchase_coorperation", false);
			if(!purchaseCooperateMsg)
			{
				Alert("协同功能未开启", false);
				return;
			}
			// Rows whose purchase_cooperate data is 2 are ignored before any module check.
			if(e.Parent.GetData("purchase_cooperate",0) == 2)
			{
				return;
			}

			// 是否开启分销模块
			bool isFenxiao = DB.Cfg.Get("sys_open_fenxiao_module", false); 
			if(!isFenxiao)
			{
				DoModal<PurchaseCooperateWindow, int>(null, 1);
				return;
			}
			// 是否开通分销账户
			String nickNo = DB.Cfg.Get("fx_nick_no","");
			if(nickNo.Length == 0)
			{
				DoModal<PurchaseCooperateWindow, int>(null, 2);
				return ;
			}

			//开通分销后操作
			if(isFenxiao && nickNo.Length > 0 )
			{
				// Name, number and id come from the row holding the clicked cell and are read
				// after checkRole has been called.
				DB.Call("fenxiao.account.Account.checkRole");
				ProviderParams param = new ProviderParams();
				param.providerName = e.Parent.GetData("provider_name", "");
				param.providerNo = e.Parent.GetData("provider_no", "");
				param.providerId = e.Parent.GetData("provider_id", 0);
				if(DoModal<CreateCooperateWindow, ProviderParams>(null, param) == IDOK)
					return ;
			}
		}

		[Command("#mnu_bind")]
		private void OnBind(Element e)
		{
			bool purchaseCooperateMsg = DB.Cfg.Get("is_open_purchase_coorperation", false);
			if(!purchaseCooperateMsg)
			{
				Alert("绑定功能未开启", false);
				return;
			}

			// The checked row's provider_id is used, defaulting to 0 when the row carries none.
			int providerId = Q("#provider_list > tr:not(.header):checked").GetData("provider_id", 0);
			if(DoModal<BindSupplierWindow, int>(null, providerId) == IDOK)
			{
				Q("#provider_list").DbRefresh();
				return;
			}
		}

		[Command("#mnu_query_info")]
		private void OnQueryInfo(Element e)
		{
			string nickNo = Q("#provider_list > tr:not(.header):checked").GetData("fx_nick_no","");
			int providerId = Q("#provider_list > tr:not(.header):checked").GetData("provider_id", 0);
			supplierInfoParams param = new supplierInfoParams();
			param.nickNo = nickNo;

			// An empty fx_nick_no on the checked row means it is unbound, so SupplierInfoWindow is
			// not opened.
			if(nickNo == null || nickNo.Length == 0)
			{
				Alert("该供应商未绑定，请绑定后操作");
				return ;
			}
			// Rebinding opens only when the info dialog returns IDOK and has set param.changeBind.
			if(DoModal<SupplierInfoWindow, supplierInfoParams>(null, param) == IDOK && param.changeBind)
			{
				if(DoModal<BindSupplierWindow, int>(null, providerId) == IDOK)
				{
					Q("#provider_list").DbRefresh();
					return;
				}
			}
		}

		[Command("#mnu_unbind")]
		private void OnUnBind()
		{
			string nickNo = Q("#provider_list > tr:not(.header):checked").GetData("fx_nick_no","");
			int providerId = Q("#provider_list > tr:not(.header):checked").GetData("provider_id", 0);
			if(Confirm("是否解绑协同关系，将无法继续推送订单，已推送订单不会自动撤回"))
			{
				// The result is cast to bool; false alerts and leaves the list unrefreshed.
				bool status = (bool)DB.Call("fenxiao.account.Account.unbindSupplier", nickNo, providerId);
				if(!status)
				{
					Alert("解绑失败");
					return ;
				}
				Q("#provider_list").DbRefresh();
			}
		}

		[MouseClick("#opt_cooperate_info")]
		private void OnClickCooperateInfo()
		{
			bool purchaseCooperateMsg = DB.Cfg.Get("is_open_purchase_coorperation", false);
			if(!purchaseCooperateMsg)
			{
				Alert("功能未开启", false);
				return;
			}

			if(DoModal<CooperateInfoWindow, int>(null, 0) == IDOK)
			{
				return;
			}
		}

		/// <summary>
		/// Also reached by double-clicking a row. Deleted rows are refused. After an IDOK edit,
		/// only the edited row is rebound from newGet with its rec_id set again, rather than the
		/// whole list being reloaded, and colors are reapplied.
		/// </summary>
		[Click("#btn_modify")]
		[DblClickTR("#provider_list")]
		private void OnModify()
		{
			Element row = Q("#provider_list > tr:checked");
			if(row == null)
			{
				Alert("请先选择！");
				return ;
			}

			if(row.GetData("deleted", 0) != 0)
			{
				Alert("已删除供应商不能修改！");
				return;
			}

			int providerId = row.RecId();
			ProviderEditParams param = new ProviderEditParams();
			param.ProviderId = providerId;
			if(DoModal<ProviderEditWindow, ProviderEditParams>(null, param) == IDOK)
			{
				row.Bind("setting.PurchaseProvider.newGet", providerId).SetAttr("rec_id", providerId);
				settingColor();
			}
		}

		[Click("#btn_delete")]
		private void OnClickDelete()
		{
			Element row = Q("#provider_list > tr:checked");

			if(row == null)
			{
				Alert("请先选择供应商！");
				return  ;
			}
			if(row.GetData("deleted", 0) != 0)
			{
				Alert("该供应商已删除，不可再次删除！");
				return;
			}

			if(!Confirm("确定删除该供应商吗?"))
			{
				return ;
			}

			int id = row.RecId();
			// After the delete runs, the whole list is reloaded and recolored.
			DB.Exec("setting.PurchaseProvider.delete", id);
			
			Q("#provider_list").DbRefresh();
			settingColor();
		}

		[Click("#btn_restore")]
		private void onRestore()
		{
			// Restores 1 to 20 checked rows, all of which must already be deleted. Only deleted
			// rows go into ids, so a count mismatch means a live provider was chosen. For example,
			// 3 checked rows with one live provider give 2 ids, and the request is refused.
			List<Element> rows = A("#provider_list > tr:checked");
			List<int> ids = new List<int>();

			if(rows.Count == 0)
			{
				Alert("请先选择供应商!");
				return ;
			}

			if(rows.Count > 20)
			{
				Alert("批量恢复供应商数量不可超过20");
				return ;
			}

			rows.ForEach((Element e) =>
						{
							if(null != e && e.GetData("deleted", 0) != 0)
							{
								ids.Add(e.RecId());
							}
						});

			if(ids.Count != rows.Count)
			{
				Alert("选择的供应商中包含未删除的供应商,不可恢复!");
				return;
			}

			if(!Confirm("确定恢复已删除的供应商吗?"))
			{
				return ;
			}

			// A non-empty failure list opens ErrorListWindow, keeps it in errorWin for OnUnload,
			// and skips the refresh.
			IList lst = (IList)DB.Call("setting.PurchaseProvider.restore", ids);
			if(lst.Count != 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
											Title = "恢复供应商失败列表",
											Key = "order_id",
											Head = new TupleList
											{
												{"order_no", "供应商编号"},
												{"order_name", "供应商名称"},
												{"error", "错误原因"}
											},
											Rows = lst,
										});
				return;
			}
				
			Q("#provider_list").DbRefresh();
			settingColor();
		}

		[Click("#btn_search")]
		private void OnSearch()
		{
			Dictionary<string, Object> param = this.ToQueryParam(".flat_bar");
			Q("#provider_list").DbPageBind("setting.PurchaseProvider.query", param);

			settingColor();
		}

		[Click("#btn_platform_account")]
		private void OnShowPurchaseAccount()
		{
			DoModal<PurchaseAccountWindow, PurchaseAccountParams>(null, null);
		}

		[Click("#btn_platform_logistics")]
		private void OnShowPurchaselogistics()
		{
			DoModal<PurchasePlatformLogisticsWindow, Object>(null, new Object());
		}

		/// <summary>
		/// Switching tabs reuses the row-click handler. Both rebind the tabs for the checked row,
		/// and nothing changes when no row is checked.
		/// </summary>
		[Expanded("#bottom_tabs")]
		private void OnBottomTabsSwitch()
		{
			OnClickProvider();
		}

		[ClickTR("#provider_list")]
		private void OnClickProvider()
		{
			Element providerRow = Q("#provider_list > tr:checked");
			if(providerRow == null)
			{
				return;
			}

			int providerId = providerRow.RecId();
			this.BindTab("#bottom_tabs", OnBindTab, providerId);
		}

		/// <summary>
		/// BindTab passes the tab name. Only these two names load data, keyed by the provider id.
		/// </summary>
		private void OnBindTab(string name, Element el, int providerId)
		{
			switch(name)
			{
			case "purchase_platform_account":
				Q("#platform_provider_list").DbBind("setting.PurchasePlatform.queryProviderList", providerId);
				break;

			case "bind_log":
				Q("#bind_log_list").DbBind("setting.PurchaseProvider.queryBindLog", providerId);
				break;
			}
		}

		[Click("#btn_add_platform_provider")]
		private void OnClickAddPlatformProvider()
		{
			Element providerRow = Q("#provider_list > tr:checked");
			if(providerRow == null)
			{
				Alert("请先选择供应商！");
				return;
			}
			if(providerRow.GetData("deleted", 0) != 0)
			{
				Alert("该供应商已删除！");
				return;
			}

			// A zero platform id means no account was chosen. Cancelling the shop-domain input
			// also stops before attachProvider runs.
			int platformId = PurchaseAccountWindow.Select(this);
			if(platformId == 0)
			{
				return;
			}

			int provider_id = providerRow.RecId();

			TextInput domain = new TextInput(){ Title = "请输入供应商的店铺域名(xxx.1688.com):", };
			if(DoModal<TextInputWindow, InputField[]>(null, new InputField[]{domain}) != IDOK)
			{
				return;
			}

			DB.Call("setting.PurchasePlatform.attachProvider", platformId, provider_id, domain.Value);
			// Only the platform grid is rebound for this provider; #provider_list is not reloaded.
			Q("#platform_provider_list").DbBind("setting.PurchasePlatform.queryProviderList", provider_id);
		}

		[Click("#btn_del_platform_provider")]
		private void OnClickDelPlatformProvider()
		{
			Element grid = Q("#platform_provider_list");
			Element row = grid.SelectedRow();
			if(row == null)
			{
				Alert("请先选择供应商！");
				return;
			}

			if(!Confirm("确定删除平台供应商“" + row.Field("description").StringValue + "”吗?"))
			{
				return;
			}

			DB.Call("setting.PurchasePlatform.deleteProvider", row.RecId());

			grid.DbRefresh();
			settingColor();
		}

		[Click("#btn_moveup")]
		private void OnClickMoveUp()
		{
			Element row = Q("#provider_list> tr:checked");
			if(row == null)
			{
				Alert("请选择行！");
				return ;
			}

			int inValid = row.GetData("is_disabled", 0);
			int isDelete = row.GetData("deleted", 0);
			if(inValid == 1)
			{
				Alert("已停用的供应商不可移动！");
				return ;
			}
			if(isDelete == 1)
			{
				Alert("已删除的供应商不可移动！");
				return ;
			}

			Element prev = row.Prev();
			// A row whose previous sibling has an index below 2 does not move. For example, a row
			// at index 2 has a previous sibling at 1, so nothing happens.
			if(prev == null || prev.Index < 2)
			{
				return;
			}

			int preInValid = prev.GetData("is_disabled", 0);
			int preDelete = prev.GetData("deleted", 0);
			if(preInValid == 1)
			{
				Alert("已停用的供应商不可移动！");
				return ;
			}
			if(preDelete == 1)
			{
				Alert("已删除的供应商不可移动！");
				return ;
			}

			// The two priority values are exchanged, both rows are marked changed for OnClickSave,
			// and then the rows swap on screen. Nothing is stored until save; for example,
			// priorities 5 and 6 become 6 and 5.
			int priority = prev.GetData("priority", 0);                //update prev order
			prev.SetAttr("changed", true).SetData("priority", row.GetData("priority",0));
			row.SetAttr("changed", true).SetData("priority", priority);

			row.Swap(prev);
			Q("#provider_list").Update();
		}

		[Click("#btn_movedown")]
		private void OnClickMoveDown()
		{
			Element row = Q("#provider_list> tr:checked");
			if(row == null)
			{
				Alert("请选择行！");
				return ;
			}

			// Only is_disabled is checked, on this row and on the next one.
			int inValid = row.GetData("is_disabled", 0);
			if(inValid == 1)
			{
				Alert("已停用的供应商不可移动！");
				return ;
			}

			Element next = row.Next();
			if(next == null)
			{
				return;
			}

			int nextInValid = next.GetData("is_disabled", 0);
			if(nextInValid == 1)
			{
				Alert("已停用的供应商不可移动！");
				return ;
			}

			int priority = next.GetData("priority", 0);                   //update next order
			next.SetAttr("changed", true).SetData("priority", row.GetData("priority",0));
			row.SetAttr("changed", true).SetData("priority", priority);

			row.Swap(next);

			Q("#provider_list").Update();
		}

		/// <summary>
		/// Collects (provider id, priority) pairs from rows that carry the changed attribute set by
		/// the move handlers. With none collected, nothing is sent and no alert appears.
		/// </summary>
		[Click("#btn_save")]
		private void OnClickSave()
		{
			List<Object> detailParams = new List<Object>();
			Q("#provider_list").ForEach((Element element)=>
										{
											int provider_id = element.RecId();
											int priority = element.GetData("priority", 0);

											detailParams.Add(new KeyValueItem<int, int>(provider_id, priority));
										}, "tr[changed]");
			if(detailParams.Count == 0)
			{
				return ;
			}

			DB.Call("setting.PurchaseProvider.updatePriority", detailParams);

			Alert("保存成功");
			Q("#provider_list").DbRefresh();
			settingColor();
		}
	}
}
