/*
 * Lists sender records and lets the user add, edit, disable or re-enable them. Adding and editing
 * open SenderInfoEditWindow with id 0 or with the checked row's id, then refresh the list when it
 * returns IDOK. Disabling and enabling write the flag for every selected row and rerun the search.
 */
using LorreZo.Service;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
	/**
	 * 寄件信息管理
	 */
	[Window(View = "setting/sender_info/sender_info_mgr.html",
		Style = Style.WS_OVERLAPPED,
		Title = "寄件信息",
		Width = 900,
		Height = 600)]
	public class SenderInfoManageWindow : BaseWindow<object>
	{
		/// <summary>
		/// Values of the is_disabled flag: the disable button writes 1, which also blocks editing,
		/// and the enable button writes 0.
		/// </summary>
		private static readonly int Disabled = 1;
		private static readonly int UnDisabled = 0;


		public SenderInfoManageWindow()
		{
		}

		protected override void OnLoad()
		{
			this.OnSearch();
		}

		[Click("#btn_search")]
		private void OnSearch()
		{
			var queryParams = this.ToQueryParam(".flat_bar");

			Q("#sender_info_list").DbBind("setting.SenderInfo.query", queryParams);
		}

		[Click("#btn_new")]
		private void OnClickNewSenderInfo()
		{
			if (this.DoModal<SenderInfoEditWindow, int>(null, 0) == IDOK)
			{
				Q("#sender_info_list").DbRefresh();
			}
		}

		[Click("#btn_chg")]
		[DblClickTR("#sender_info_list")]
		private void OnClickChgSenderInfo()
		{
			var tr = Q("#sender_info_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择寄件信息！");
				return;
			}

			// A row with no is_disabled value reads as 0 and stays editable.
			if(tr.GetData("is_disabled", 0) == SenderInfoManageWindow.Disabled)
			{
				Alert("寄件人已停用，不能修改！");
				return;
			}

			if (this.DoModal<SenderInfoEditWindow, int>(null, tr.RecId()) == IDOK)
			{
				Q("#sender_info_list").DbRefresh();
			}
		}

		[Click("#btn_disabled")]
		private void OnClickDisabled()
		{
			this.UpdateIsDisabled(SenderInfoManageWindow.Disabled);
		}

		[Click("#btn_undisabled")]
		private void OnClickUnDisabled()
		{
			this.UpdateIsDisabled(SenderInfoManageWindow.UnDisabled);
		}

		private void UpdateIsDisabled(int isDisabled)
		{
			// Acts on all selected rows, not only the checked one; an empty selection stops with
			// an alert before any call.
			var ids = Q("#sender_info_list").SelectedRowsId();
			if(ids.Count == 0)
			{
				this.Alert("请选择寄件信息！");
				return;
			}

			DB.Call("setting.SenderInfo.updateIsDisabled", ids, isDisabled);
			this.Alert(isDisabled == SenderInfoManageWindow.Disabled ? "停用成功" : "启用成功");
			this.OnSearch();
		}
	}
}
