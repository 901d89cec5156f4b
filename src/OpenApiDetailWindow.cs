/*
 * Edits one open-API record, whose id arrives in args. An id of 0 opens an empty form for a new
 * record. Saving validates the form and sends the fields, either as an update or as a create. A
 * create returns a secret, which is shown once to the user.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	//接口编辑窗口
	[Window(View = "setting/safety/openapi_detail.html", Title = "接口设置", Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 500, Height = 400)]
	class OpenApiDetailWindow : BaseWindow<int>
	{
		/// <summary>
		/// 界面加载
		/// </summary>
		protected override void OnLoad()
		{
			// Zero means a new record, so nothing is loaded.
			if (0 == args)
			{
				return;
			}
			Row row = DB.Row("setting.OpenApi.get", args);
			// An id with no matching row aborts the dialog.
			if (null == row)
			{
				Alert("无效的参数传递", false, Global.Title);
				EndDialog(IDABORT);
				return;
			}
			Q("#app_info").Bind(row);
		}

		/// <summary>
		/// 保存接口设置
		/// </summary>
		[Click("#btn_save")]
		void OnClickSave()
		{
			if (!Validate(null, true))
			{
				return;
			}
			// Fields marked not_update or not_insert are left out, so the same set suits both
			// update and create.
			var info = Q("#app_info").Inputs("[field]:not([not_update]):not([not_insert])");
			if (args > 0)
			{
				info["rec_id"] = args;
				DB.Call("setting.OpenApi.update", info);
			}
			else
			{
				var secret = (string)DB.Call("setting.OpenApi.create", info);
				MessageWindow.Show(this, "接口密钥(secret),请保存:\n" + secret);
			}
			EndDialog(IDOK);
		}
	}

}
