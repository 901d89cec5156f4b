/*
 * Lists open-API entries in #api_list. Adding and modifying go through the modal
 * OpenApiDetailWindow, and the list is refreshed only when that window returns IDOK. Delete and
 * secret reset act on the checked row. They alert if no row is checked, and they ask for
 * confirmation showing the row's key before calling the database. A reset shows the new secret,
 * but the list is not refreshed.
 */
using System.Data;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	//开放接口窗口
	[Window(View = "setting/safety/openapi.html", Title = "开放接口", Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 800, Height = 600)]
	class OpenApiWindow : BaseWindow<object>
	{

		/// <summary>
		/// 界面加载
		/// </summary>
		protected override void OnLoad()
		{
		}
		/// <summary>
		/// 新增接口
		/// </summary>
		[Click("#btn_new_api")]
		void OnClickNewAPI()
		{
			// Passing 0 makes the detail window start empty and create a new record on save.
			if (DoModal<OpenApiDetailWindow, int>(null, 0) == IDOK)
			{
				Q("#api_list").DbRefresh();
			}
		}
		/// <summary>
		/// 修改接口
		/// </summary>
		[Click("#btn_modify_api"), DblClickTR("#api_list")]
		void OnClickModifyApi()
		{
			// A double-click on a list row reaches this method too.
			var row = Q("#api_list>tr:checked");
			if (row == null)
			{
				Alert("请选择接口", false, Global.Title);
				return;
			}
			// A row without rec_id gives 0, which the detail window treats as a new record.
			if (DoModal<OpenApiDetailWindow, int>(null, row.AttrInt("rec_id", 0)) == IDOK)
			{
				Q("#api_list").DbRefresh();
			}
		}
		/// <summary>
		/// 删除接口
		/// </summary>
		[Click("#btn_delete_api")]
		void OnClickDeleteApi()
		{
			var row = Q("#api_list > tr:checked");
			if (row == null)
			{
				Alert("请选择要删除的接口", false, Global.Title);
				return;
			}
			var key = row.Field("key").StringValue;
			if (!Confirm("确定删除接口“" + key + "”吗?", Global.Title))
			{
				return;
			}
			var id = row.AttrInt("rec_id", 0);
			// After the delete, the list is re-queried so the removed row disappears.
			DB.Call("setting.OpenApi.delete", id);
			Q("#api_list").DbRefresh();
		}
		/// <summary>
		/// 重置密钥
		/// </summary>
		[Click("#btn_reset_secret")]
		void OnClickResetSecret()
		{
			var row = Q("#api_list > tr:checked");
			if (row == null)
			{
				Alert("请选择接口", false, Global.Title);
				return;
			}
			var key = row.Field("key").StringValue;
			if (!Confirm("确定重置接口“" + key + "”的密钥吗?", Global.Title))
			{
				return;
			}
			var id = row.AttrInt("rec_id", 0);
			// The new secret comes back from the call and is only shown in the message, not stored
			// here.
			string secret = (string)DB.Call("setting.OpenApi.resetSecret", id);
			MessageWindow.Show(this, "接口密钥(secret)已重置为:\n" + secret);
		}

	}


}
