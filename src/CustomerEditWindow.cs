/*
 * Creates or edits one customer. The presence of "customerId" in args selects edit mode. On load
 * the form is filled from the database row, and any text field whose value contains '*' is flagged
 * fuzzy and made read-only; clicking the icon of such a field fetches the unmasked value. Saving
 * collects the form inputs, the comma-separated tag ids and a json_data payload, then calls update
 * or insert. json_data is kept as element data rather than as a field and is edited through
 * CustomerAttrInfoWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	#region 客户编辑窗口 CustomerEditWindow ------------------------------------------------------

	/// <summary>
	/// 客户编辑窗口
	/// </summary>
	[Window(Title = "客户信息编辑", View = "crm/customer/customer_edit.html", Width = 900, Height = 600)]
	internal class CustomerEditWindow : BaseWindow<Dictionary<string, object>>
	{
		protected override void OnLoad()
		{
			
			Row row = null;
			//编辑客户
			if (args.ContainsKey("customerId"))
			{
				SetTitle("客户信息编辑");
				row = DB.Row("crm.Customer.get", args["customerId"]);
				//先把检测移除，防止Bind的时候非空检测的问题
				Q("#mobile").RemoveAttr("filter");
				Q("#telno").RemoveAttr("filter");

				Q("#customer_info").Bind(row).SetData("json_data", row["json_data"]);//json_data不被监听变化

				Q("#mobile").SetAttr("filter", "*0~9");
				Q("#telno").SetAttr("filter", "*0~9-");

				//客户类型
				string type = Q("[field='type']").StringValue;
				string mobile = Q("#mobile").StringValue;
				//含脱敏
				if (mobile.Contains("*"))
				{
					// A masked value such as "138****1234" holds '*', so the field becomes
					// read-only and is flagged fuzzy. OnShowUnFuzzyInfo later clears both flags.
					Q("#mobile").SetAttr("fuzzy", true).SetState(STATE_READONLY, 0);
				}
				string telno = Q("#telno").StringValue;
				if (telno.Contains("*"))
				{
					Q("#telno").SetAttr("fuzzy", true).SetState(STATE_READONLY, 0);
				}
				string nickname = Q("#nickname").StringValue;
				if (nickname.Contains("*"))
				{
					Q("#nickname").SetAttr("fuzzy", true).SetState(STATE_READONLY, 0);
				}
				string name = Q("#name").StringValue;
				if (name.Contains("*"))
				{
					Q("#name").SetAttr("fuzzy", true).SetState(STATE_READONLY, 0);
				}
				string address = Q("#address").StringValue;
				if (address.Contains("*"))
				{
					Q("#address").SetAttr("fuzzy", true).SetState(STATE_READONLY, 0);
				}

				// Type "0" hides the salesman selector, the same rule OnChangeType applies.
				if (type == "0")
				{
					Q("#salesman_id").SetStyleAttr("display", "none");
				}
			}
			//新建客户
			else
			{
				SetTitle("新建客户");
				//设置默认编号
				var no = DB.Call("setting.SysNoCfg.getSysNO", "customer");
				Q("[field='customer_no']").SetValue(no);
				Q("#salesman_id").SetStyleAttr("display", "none");

				// The caller may pre-fill mobile and telno for a new customer.
				if (args.ContainsKey("mobile"))
				{
					Q("[field='mobile']").SetValue(args["mobile"]);
				}
				if (args.ContainsKey("telno"))
				{
					Q("[field='telno']").SetValue(args["telno"]);
				}
			}
			//载入自定义字段
			ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#prop");
			ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#spec_prop_price");
			//设置价格类型
			if (row != null)
			{
				Q("#price_type").SetValue(row["price_type"]);
			}
		}

		/// <summary>
		/// 点击图标展示未脱敏的信息
		/// </summary>
		[Event(Code = 1, Cmd = 32771, Target = "#mobile,#telno,#nickname,#name,#address")]
		private void OnShowUnFuzzyInfo(Element e, MouseArguments evt)
		{
			if (!evt.IsOnIcon) return;

			// Only existing customers have unmasked data to fetch; in create mode the click is
			// ignored.
			if (!args.ContainsKey("customerId")) return;
			int customerId = (int)args["customerId"];
			string id = e.Attr("id");
			// The element id doubles as the field name sent to the lookup.
			string str = (string)DB.Call("crm.Customer.getUnFuzzyInfo", customerId, id, 0, 0, string.Empty);

			//不含『脱敏』去除相关属性
			switch (id)
			{
				case "mobile":
					// The filter is lifted while the unmasked value is written, then put back. The
					// changed flag is set so OnSave treats the number as edited.
					e.RemoveAttr("filter").SetState(0, STATE_READONLY).SetValue(str).RemoveAttr("fuzzy").SetAttr("changed").SetAttr("filter", "*0~9");
					break;
				case "telno":
					e.RemoveAttr("filter").SetState(0, STATE_READONLY).SetValue(str).RemoveAttr("fuzzy").SetAttr("changed").SetAttr("filter", "*0~9-");
					break;
				case "nickname":
				case "name":
				case "address":
					// The nickname, name and address fields are unmasked without being flagged
					// changed.
					e.SetState(0, STATE_READONLY).SetValue(str).RemoveAttr("fuzzy");
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// 更改客户类型，线下批发为通路销售
		/// </summary>
		[SelectChanged("#customer_type")]
		private void OnChangeType(Element e)
		{
			int type = e.IntegerValue;

			// The salesman value is cleared on every type change, whether the selector is shown or
			// hidden.
			if (type == 0)
			{
				Q("#salesman_id").SetStyleAttr("display", "none");
				Q("#trade_salesman").SetValue(string.Empty);
			}
			else
			{
				Q("#salesman_id").SetStyleAttr("display", "inline-block");
				Q("#trade_salesman").SetValue(string.Empty);
			}
		}

		/// <summary>
		/// 保存客户信息
		/// </summary>
		[Click("#btn_save")]
		private void OnSave()
		{
			//检查合法性
			if (!Validate())
				return;

			//编辑客户状态
			int customerId = (int)args.GetValue("customerId", 0);

			//检查手机号
			var el = Q("#mobile");
			// The warning appears only for a field the user changed that still holds '*'.
			// Declining the confirm aborts the whole save.
			if (el.AttrExists("changed") && el.StringValue.Contains("*"))
			{
				if (!Confirm("手机号不能包含*,是否忽略对手机号码修改?"))
				{
					return;
				}
			}

			el = Q("#telno");
			if (el.AttrExists("changed") && el.StringValue.Contains("*"))
			{
				if (!Confirm("电话号码不能包含*,是否忽略对电话号码的修改?"))
				{
					return;
				}
			}

			// class_id is taken out of the inputs because the tags are sent separately as an id
			// list.
			var info = Q("#customer_info").Inputs("[field]:not([not_update]):not([not_insert])");
			info.Remove("class_id");
			info.Add("json_data", Q("#customer_info").GetData("json_data",string.Empty));

			//解析勾选的客户标签
			var classIDStr = Q("#class_id").StringValue.Split(',');
			var classIDs = new List<int>();
			for (int i = 0; i < classIDStr.Length; i++)
			{
				classIDs.Add(classIDStr[i].ToInteger());
			}

			//编辑客户
			if (customerId != 0)
			{
				// The argument order differs between the two calls: update takes (id, classIDs,
				// info) and insert takes (info, classIDs).
				DB.Call("crm.Customer.update", customerId, classIDs, info);
			}
			//新建客户
			else
			{
				DB.Call("crm.Customer.insert", info, classIDs);
			}

			Alert("保存成功！");
			EndDialog(IDOK);
		}
		#region 自定属性
		/// <summary>
		/// 需要找到自定属性的字段
		/// </summary>
		[GotFocus("#customer_info [delay_fill]")]
		private void OnLoadCustomerProp(Element e)
		{
			e.FillDelay(Model.CustomAttrType.CRM_CUSTOMER_PROP, e.AttrInt("src"));
		}
		/// <summary>
		/// 弹出自定义属性框
		/// </summary>
		[Click("#btn_prop")]
		public void AddAttributeInfo()
		{
			string jsonStr = Q("#customer_info").GetData("json_data",string.Empty);
			CustomerAttrInfoParams p = new CustomerAttrInfoParams()
			{
				jsonStr = jsonStr
			};

			// The dialog writes back into p.jsonStr; on cancel the stored json_data is left
			// unchanged.
			if (DoModal<CustomerAttrInfoWindow, CustomerAttrInfoParams>(null, p) == IDOK)
			{
				//保存状态
				Q("#customer_info").SetData("json_data", p.jsonStr);
			}
		}
		#endregion
	}

	#endregion
}
