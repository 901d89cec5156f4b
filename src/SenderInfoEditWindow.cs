/*
 * Edits one sender record in a dialog, where args is the record id and 0 means a new record. A
 * positive id loads the record into the form. Saving validates the form, sends its fields to
 * insertOrUpdate with the same id, and ends the dialog with 1.
 */
using LorreZo.Service;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
	/**
	 * 寄件人信息编辑窗口
	 */
	[Window(View = "setting/sender_info/sender_info_detail.html",
		Title = "编辑寄件人信息",
		Style = Style.WS_OVERLAPPED,
		Width = 950,
		Height = 500)]
	class SenderInfoEditWindow : BaseWindow<int>
	{
		public SenderInfoEditWindow()
		{

		}

		protected override void OnLoad()
		{
			if (this.args > 0)
			{
				Q("#sender_info").DbBind("setting.SenderInfo.getSenderInfoById", this.args);
			}
		}

		[Click("#btn_save")]
		private void OnSave()
		{
			if (!this.Validate(null, true))
			{
				return;
			}

			// Fields marked not_update are left out when updating, and fields marked not_insert when inserting.
			var senderInfoData = Q("#sender_info").Inputs(this.args > 0 ? "[field]:not([not_update])" : "[field]:not([not_insert])");

			DB.Call("setting.SenderInfo.insertOrUpdate", senderInfoData, this.args);

			EndDialog(1);
		}
	}
}
