/*
 * Three dialogs maintain customer tags, the rules that assign them, and one setting for how those
 * rules run. The tag list window binds its table from a named query. Adding and editing both go
 * through OnClassSave, which shows a modal with a name input and a logistics input, then inserts
 * when the id is 0 and updates otherwise. The rule window edits rows in place: new rows are cloned
 * from a template, stored rows picked for deletion are only marked, and a single save call sends
 * the changed rows and the deleted ids together. The type window reads and writes one config
 * value.
 */
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	#region 客户标签 ---------------------------------------------------------------
	/// <summary>
	/// 客户标签编辑窗口
	/// </summary>
	[Window(Title = "编辑客户标签", View = "crm/customer/customer_class_list.html", Width = 600, Height = 400)]
	public class CustomerClassListWindow : BaseWindow<bool>
	{
		protected override void OnLoad()
		{
			// Later DbRefresh calls reload this table; OnSearchClass rebinds the same table with a
			// filtered query.
			Q("#customer_class").DbBind("crm.Customer.classList");
		}

		/// <summary>
		/// 添加
		/// </summary>
		[Click("#btn_add")]
		private void OnAddClass()
		{
			// Every parameter is left at its default, so classId 0 makes OnClassSave insert a new
			// tag and logistics starts at 0, the hand-added option for no logistics.
			OnClassSave();
		}

		/// <summary>
		/// 编辑
		/// </summary>
		[Click("#btn_modify")]
		[DblClickTR("#customer_class")]
		private void OnModifyClass()
		{
			Element el = Q("#customer_class > tr:checked");
			if (el == null)
			{
				Alert("请选择要编辑的标签！");
				return;
			}
			// Absent row data falls back to 0, which reads as false, so a row without the flag is
			// edited as a normal tag.
			var systemClass = el.GetData("is_system_class", 0).ToBool();
			//若是默认类型，则名称框置为不可编辑
			if (systemClass)
			{
				// Passing true only makes the name input read-only; the logistics choice of a
				// system tag can still be changed and saved.
				OnClassSave(el.RecId(), el.Field("class_name").StringValue, el.GetData("logistics_id", 0), true);
			}
			else
			{
				OnClassSave(el.RecId(), el.Field("class_name").StringValue, el.GetData("logistics_id", 0));
			}
		}

		/// <summary>
		/// 删除
		/// </summary>
		[Click("#btn_del"),Command("#customer_class")]
		private void OnDelClass()
		{
			Element el = Q("#customer_class > tr:checked");
			if (el == null)
			{
				Alert("请选择要删除的标签！");
				return;
			}
			if (!Confirm("确认删除选定的标签！"))
				return;

			// The database delete runs before the row is removed. If Exec throws, Destroy is never
			// reached and the row stays on screen.
			DB.Exec("crm.Customer.deleteClass", el.RecId());
			el.Destroy();
		}

		/// <summary>
		/// 查询客户标签
		/// </summary>
		[Click("#btn_search")]
		private void OnSearchClass()
		{
			// The raw input value is passed unchanged, so an empty box is sent to the filtered
			// query as it is.
			object className = Q("[qp=class_name]").Value;
			Q("#customer_class").DbBind("crm.Customer.classListByClassName", className);
		}

		/// <summary>
		/// 统计按钮
		/// </summary>
		[Click("#total_customer_num")]
		private void totalCustomerNum()
		{
			//获取tr数据
			Element el = Q("#customer_class > tr:checked");
			if (el == null)
			{
				Alert("请选择一个标签属性进行统计");
				return;
			}
			int customerCount = 0;
			// The using block closes the DB.Protect scope (opened with 5 * 60 * 1000 = 300000) as
			// soon as the count returns or throws.
			using (DB.Protect(true, 5 * 60 * 1000))
			{
				// The call's result is unboxed straight to int.
				customerCount = (int)DB.Call("crm.Customer.countCustomerByClassId", el.RecId());
			}
			Alert("”" + el.Field("class_name").StringValue + "“的客户数量 = " + customerCount);
		}

		/// <summary>
		/// 弹出添加/编辑客户标签的框
		/// </summary>
		private void OnClassSave(int classId = 0, string className = "", int logisticsId = 0, bool systemClass = false)
		{
			var nameCell = new TextInput() { Title = "标签名称:", Value = className };
			if (systemClass)
			{
				// For system tags the first input is replaced by one with the same title and value
				// but marked Readonly.
				nameCell = new TextInput() { Title = "标签名称:", Value = className ,Readonly =true};
			}
			
			var logisticsCell = new SelectInput()
			{
				Title = "指定物流:",
				BindSQL = "setting.Logistics.salesAllNew",
				Options = new List<KeyValuePair<int,string>>(),
				Value = logisticsId
			};
			// The 0 entry is added by hand next to the options loaded from BindSQL, so a
			// logisticsId of 0 (the default) selects it.
			logisticsCell.Options.Add(new KeyValuePair<int, string>(0, "不指定物流"));

			// Only IDOK leads to a write; a cancelled dialog changes nothing.
			if (DoModal<TextInputWindow,InputField[]>(null, new InputField[] { nameCell, logisticsCell })==IDOK)
			{
				try
				{
					if (classId != 0)
					{
						DB.Exec("crm.Customer.updateClass", classId, nameCell.Value, logisticsCell.Value);
					}
					else
					{
						DB.Exec("crm.Customer.insertClass", nameCell.Value, logisticsCell.Value);
					}
					Q("#customer_class").DbRefresh();
				
				}
				catch (DbException ex)
				{
					// A database error that names the unique key UX_customer_class_name is shown
					// as a duplicate-name message. Because the refresh sits after Exec inside the
					// try, a failed write leaves the table as it was.
					ShowException(ex, new Dictionary<string, string>()
                    {
						{ "UX_customer_class_name", "同名标签已经存在！"}
                    });
				}
			}
		}

		/// <summary>
		/// 更改物流类型
		/// </summary>
		[Command("#mnu_chg_logistics li")]
		private void OnChgLogistics(Element e)
		{
			// A(...) collects every checked row so they can be counted. The single row that is
			// then updated is fetched again with Q below.
			var el = Q("#customer_class").A(":root > tr:checked");
			if (el == null)
			{
				Alert("请选择需要操作的标签");
				return;
			}
			if (el.Count > 1)
			{
				Alert("选择单个客户标签！");
				return;
			}

			Element sel = Q("#customer_class > tr:checked");
			// A clicked menu item gives its value attribute; any other source element gives its
			// own integer value.
			var logisticsID = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
			// updateClass is reused with the row's current name, so only the logistics id changes.
			DB.Exec("crm.Customer.updateClass", sel.RecId(), sel.Field("class_name").StringValue, logisticsID);
			Q("#customer_class").DbRefresh();
		}
	}
	#endregion

	#region 客户标签策略 ------------------------------------------------------------
	[Window(Title = "客户标签策略", View = "crm/customer/customer_class_strategy_list.html", Width = 860, Height = 500)]
	public class CustomerClassStrategyListWindow:BaseWindow<bool>
	{
		protected override void OnLoad()
		{
			Q("#customer_class_strategy_list").DbBind("crm.Customer.classStrategyList");
		}

		/// <summary>
		/// 添加
		/// </summary>
		[Click("#btn_add")]
		private void OnAddClass()
		{
			// Rows cloned from the template have RecId 0 until saved; OnDelClass uses this to tell
			// them from stored rules.
			Element insertedTr = Q("#customer_class_strategy_list_temp > tr").Clone();
			Q("#customer_class_strategy_list").Append(insertedTr.SetAttr("editable")).SetAttr("editable",1);
			// The three widgets of the new row lose their disabled state so they can be edited.
			insertedTr.Q("widget[field='trade_label']").SetState(0, STATE_DISABLED);
			insertedTr.Q("widget[field='customer_class_id']").SetState(0, STATE_DISABLED);
			insertedTr.Q("widget[field='disabled']").SetState(0, STATE_DISABLED);

		}
		/// <summary>
		/// 标签规则编辑
		/// </summary>
		[Click("#btn_modify")]
		[DblClickTR("#customer_class_strategy_list")]
		private void OnModifyClass()
		{
			Element el = Q("#customer_class_strategy_list > tr:checked");
			if (el == null)
			{
				Alert("请先选中需要修改的一条客户标签规则");
				return;
			}
			// The selected row gets the same editable attribute and enabled widgets as a newly
			// added row.
			el.SetAttr("editable", 1);
			el.Q("widget[field='trade_label']").SetState(0, STATE_DISABLED);
			el.Q("widget[field='customer_class_id']").SetState(0, STATE_DISABLED);
			el.Q("widget[field='disabled']").SetState(0, STATE_DISABLED);
		}
		/// <summary>
		/// 删除选中的客户标签规则
		/// </summary>
		[Click("#btn_del"),Command("#customer_class_strategy_list")]
		private void OnDelClass()
		{
			Element el = Q("#customer_class_strategy_list");
			//获取选中的行数，有没有选中
			if (el.NoneSelectedRow())
			{
				Alert("请先选中需要删除的客户标签规则");
				return;
			}
			if (!Confirm("确定要删除选中客户标签规则?"))
				return;
			//先将没有id的删除
			List<Element> deletingList = new List<Element>();
			//标记系统中已有的
			el.ForEach(element =>
			{
				// Stored rows are only marked deleted and unchecked, so OnClickSave can send their
				// ids. Rows with id 0 exist only on screen and are destroyed at once.
				if (element.RecId()!= 0)
				{
					element.SetAttr("deleted").SetState(0, STATE_CHECKED);
				}
				else
				{
					deletingList.Add(element);
				}
			}, "tr:not(.header):checked");
			deletingList.ForEach(e =>
			{
				e.Destroy(false);
			});
			//修复行索引（有pid才有索引，删除操作未完成）
			el.Update(true).Xcall("fix_seq");

			// Deletion takes effect through an immediate save. If the marked rows were the last
			// rules, the save's empty-list check stops it and the rows stay only marked.
			OnClickSave("删除成功");

		}


		#region 保存客户标签规则
		/// <summary>
		/// 保存客户标签规则
		/// </summary>
		[Click("#btn_save")]
		private void OnClickSave()
		{
			OnClickSave("保存成功");
		}
		/// <summary>
		/// 保存客户标签规则
		/// </summary>
		/// <param name="msg">成功的文字</param>
		private void OnClickSave(string msg)
		{
			//check有没有不合法的字段
			if (Exists("[invalid]"))
				throw new AlertException("数据不合法，请检查！");
			// Fields flagged invalid abort the save with an alert exception; a failed Validate
			// returns without a message.
			if (!Validate()) return;

			if (!Exists("#customer_class_strategy_list > tr:not(.header):not([deleted])"))
			{
				Alert("请添加客户标签规则");
				return;
			}

			Element el = Q("#customer_class_strategy_list");
			string errorMessage = string.Empty;
			// Every remaining row is checked before any alert: failing rows turn red and passing
			// rows are reset to black, so all bad rows are visible at once.
			el.ForEach(element =>
			{
				string rule_name = element.Field("rule_name").Value.ToString();
				object trade_label = element.Field("trade_label").Value;
				object customer_label = element.Field("customer_class_id").Value;
				if (string.IsNullOrEmpty(rule_name) || trade_label == null|| customer_label == null)
				{
					errorMessage = "规则名称或者订单标签或者客户标签不能为空";
			    	element.SetStyleAttr("color", "red");
				}
				else
				{
					element.SetStyleAttr("color", "black");
				}
			},"tr:not([deleted]):not(.header)");
			if (errorMessage != string.Empty)
			{
				Alert(errorMessage);
				return;
			}
			var updateList = new List<Dictionary<string, object>>();
			// Only rows flagged changed and not deleted are sent, with just these six columns. New
			// rows count once they are edited.
			updateList = el.Fields("tr[changed]:not([deleted])", "rec_id", "rule_name", "trade_label", "customer_class_id", "label_expire_date", "disabled");
			List<int> deleteIDs = new List<int>();
			// Only deleted rows with a stored id reach the delete list; unsaved rows were already
			// destroyed.
			el.ForEach(element =>
			{
				if (element.RecId() != 0)
				{ 
				  deleteIDs.Add(element.RecId());
				}
			}, "tr[deleted]");
			Element nullEl = Q("#customer_class_strategy_list > tr:checked");
			// Any row that is still checked lets the save go ahead even when nothing changed or
			// was deleted.
			if (updateList.Count == 0 && deleteIDs.Count == 0 && nullEl==null)
			{
				Alert("数据未修改，无需保存");
				return;
			}
			try
			{
				// Updates and deletions go to the database in one call.
				DB.Call("crm.Customer.updateClassStrategy", updateList, deleteIDs);
			}
			catch (DbException ex)
			{
				// On failure the list is not refreshed, so the user's edits stay on screen.
				ShowException(ex);
				return;
			}

			Alert(msg);
			//刷新列表
			Q("#customer_class_strategy_list").DbRefresh();
		}
		#endregion

		#region 客户标签策略设置
		/// <summary>
		/// 客户标签策略设置
		/// </summary>
		[MouseClick("#btn_strategy_setting")]
		private void OnClickSettingStrategyType()
		{
			// The dialog result is ignored; the setting window saves its value itself.
			DoModal<CustomerStrategyTypeSettingWindow, object>(null, initParams: null);
		}
		#endregion
	}
	#endregion

	#region 客户标签策略类型设置 ------------------------------------------------------
	/// <summary>
	/// 客户标签策略类型设置框
	/// </summary>
	[Window(Title = "设置节点", View = "crm/customer/customer_strategy_type_setting.html", Width = 350, Height = 200)]
	public class CustomerStrategyTypeSettingWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			// 0 is used when the config key is missing.
			var type = DB.Cfg.Get("crm_class_strategy_type",0);
			Q("[field=type]").SetValue(type);
		}
		/// <summary>
		/// 保存
		/// </summary>
		[Click("#btn_save")]
		private void OnClickSave()
		{
			var type = Q("[field=type]").IntegerValue;
			// The integer value is saved to config before the dialog closes with IDOK.
			DB.Cfg.Set("crm_class_strategy_type", type);
			EndDialog(IDOK);
		}
	}
	#endregion
}
