/*
 * Dialog that creates or edits one property value. args carries prop_id and prop_value_id, and a
 * nonzero prop_value_id means edit. Save validates the form, checks the name and the group, then
 * inserts or updates, and the dialog closes with 1 only when that succeeds.
 */
using System;
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// 属性信息编辑
	/// </summary>
	[Window(View = "goods/goods_prop/prop_edit.html", Title = "属性信息编辑", Style = Style.WS_THICKFRAME | Style.WS_POPUP | Style.WS_SYSMENU, Width = 400, Height = 300)]
	class PropValueEditWindow : BaseWindow<Dictionary<string, object>>
	{
		protected override void OnLoad()
		{
			var propID = (int)args["prop_id"];
			var propValueId = (int)args["prop_value_id"];
			// Editing loads the stored value and locks the group field; for a new value, a nonzero
			// prop_id presets the group instead.
			if (propValueId != 0) {
				this.Q("#propvalue").Bind("goods.GoodsProp.propValuesGet", propValueId);
				Q("[field=prop_id]").SetState(ElementState.STATE_DISABLED, 0, true); // 编辑状态, 不能修改分组
			}
			else if (propID != 0) {
				Q("[field=prop_id]").SetValue(propID, true);
			}
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			if (!Validate()) return;
			
			var propValueId = (int)args["prop_value_id"];
			try
			{
				// Fields marked not_update or not_insert are left out of the saved values.
				var param = this.Q("#propvalue").Inputs("[field]:not([not_update]):not([not_insert])");
				
				// A missing name is read as empty, so it passes this check and is left to
				// Validate.
				if(param.GetValue("prop_value", string.Empty).ToString().Contains("--->"))
				{
					Alert("属性名称中请勿包含 ' ---> ' 字符!");
					return;
				}
				
				if(param["prop_id"] == null)
				{
					Alert("请配置属性分组");
					return;
				}

				if (propValueId == 0) {
					DB.Exec("goods.GoodsProp.insertProp", param);
				}
				else {
					param["prop_value_id"] = propValueId;
					DB.Exec("goods.GoodsProp.updateProp", param);
				}
			}
			catch (DbException e) {
				ShowException(e, new Dictionary<string, string> {
				              	{ "UK_goods_prop_value", "相同 \"名称\"  的货品属性已经存在！" },
				              	{ "UK_goods_prop_value2", "相同 \"编码\" 的属性已经存在！" },
				              	{ "UK_goods_prop_value3", "相同 \"编码\" 的属性已经存在！" }
				              });
				return;
			}

			EndDialog(1);
		}
	}
}
