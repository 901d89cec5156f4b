/*
 * Manages per-employee accountability rights over a list of logistics options. The paged employee
 * list is filtered by the toolbar or by an imported column of employee numbers, and clicking a row
 * shows that employee's rights as checked options along with its change log. Save writes the
 * checked options for every checked employee, and a menu command clears them. Two menu commands
 * copy rights in opposite directions: from the selected row to a chosen employee, or from a chosen
 * employee to all checked rows. After each write the affected rows are rebound and the log
 * refreshed.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
	/// <summary>
	/// 追责权限配置
	/// </summary>
	[Window(View = "oa/held_responsible/held_responsible_rights_mgr.html", Title = "追责权限管理", Width = 1024, Height = 768)]
	class HeldResponsibleRightMgrWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			// The log list is attached to its query here; selecting an employee later binds it
			// with that employee's id, and writes only call DbRefresh on it.
			this.Q("#held_responsible_right_log_list").Xcall("attach", "oa.HeldResponsibleRight.getLog");

			// Runs the initial search so the employee list is filled on open from the current
			// toolbar values.
			OnClickSearch();
		}

		/// <summary>
		/// 查询条件改变刷新列表
		/// </summary>
		[Click("#btn_search")]
		void OnClickSearch()
		{
			Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#employee_list").DbPageBind("oa.HeldResponsibleRight.queryEmployee", queryParam);
		}

		[ClickTR("#employee_list")]
		void OnSelectedOrder()
		{
			Element element = this.Q("#employee_list > tr:checked");
			if (element != null) {
				this.Q("#prompt_info").SetValue("当前显示的是员工【" + element.Field("shortname").StringValue + "】的权限列表！");

				// The log list and the rights panel are both keyed by the clicked row's record id.
				this.Q("#held_responsible_right_log_list").DbBind("oa.HeldResponsibleRight.getLog", element.RecId());

				LoadRights(this.Q("#logistics_list"), element.RecId(), "oa.HeldResponsibleRight.getLogisticsRights");
			}
		}

		/// <summary>
		/// 按职员编号查询
		/// </summary>
		[MouseClick("#btn_search_by_employee_no")]
		void OnClickSearchByEmployeeNo()
		{
			// The union choice from the last confirmed import is kept in local config and offered
			// again as the default.
			bool _isUnion = LDB.Cfg.Get("held_responsible_rights_query_isUnion", false);
			var param = new ExcelColumnImportParams() {
				Title = "导入员工编号",
				ColumnName = "员工编号",
				MaxCharCount = 39,
				showUnion = true,
				isUnion = _isUnion
			};
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
				Dictionary<string, object> queryParam = new Dictionary<string, object>();
				// With isUnion set, the toolbar filters are passed along with the imported
				// numbers; otherwise an empty filter dictionary is passed and only the imported
				// numbers drive the query.
				if (param.isUnion) {
					queryParam = this.ToQueryParam(".flat_bar", "[qp]");
				}

				this.Q("#employee_list").DbPageBind("oa.HeldResponsibleRight.queryEmployee",queryParam, param.ColumnData);
				// Stored only after a confirmed import, so cancelling keeps the previous choice.
				LDB.Cfg["held_responsible_rights_query_isUnion"] = param.isUnion;
			}
		}

		/// <summary>
		/// 加载权限
		/// </summary>
		/// <param name="el"></param>
		/// <param name="employeeId"></param>
		void LoadRights(Element el, int employeeId, string sql)
		{
			// Clears every check first so options from the previously shown employee do not
			// linger. The list and its select-all and invert buttons are then enabled by clearing
			// STATE_DISABLED.
			foreach (var rel in el.Rows()) {
				rel.SetState(0, ElementState.STATE_CHECKED);
			}

			var rights = DB.Rows(sql, employeeId);
			el.SetState(0, ElementState.STATE_DISABLED);
			el.SelectParent("[name]").Q(".btn_sel_all").SetState(0, ElementState.STATE_DISABLED);
			el.SelectParent("[name]").Q(".btn_rsel").SetState(0, ElementState.STATE_DISABLED);
			foreach (var right in rights) {
				int rightId = right["right_id"].ToInteger();
				// Each returned right_id is matched to an option by its value attribute, so
				// right_id 5 checks option[value=5]; ids with no matching option are skipped.
				var liRight = el.Q(string.Format("option[value={0}]", rightId));
				if (liRight == null) {
					continue;
				}
				liRight.SetState(ElementState.STATE_CHECKED, 0);
			}
		}

		[Click("#btn_save")]
		void OnClickNew()
		{
			var selectedRole = this.Q("#employee_list > tr:checked:not(.header)");
			if (selectedRole == null)
			{
				this.Alert("请选择要修改权限的员工");
				return;
			}
			List<int> employeeIds = new List<int>();
			// Every checked employee receives the same set of checked logistics options, collected
			// below from the option value attributes, with a missing value read as 0.
			this.ForEach((Element e) => {
				var employeeId = e.RecId();
				employeeIds.Add(employeeId);
			}, "#employee_list > tr:checked:not(.header)");
			List<int> logisticsIds = new List<int>();
			this.ForEach(element => {
				bool isChecked = element.GetState(ElementState.STATE_CHECKED);
				if (isChecked) {
					logisticsIds.Add(element.AttrInt("value", 0));
				}
			}, "#logistics_list option");

			DB.Call("oa.HeldResponsibleRight.insertOrUpdate", employeeIds, logisticsIds, 0);


			//刷新选中的项目和日志
			this.RebindSelected("#employee_list", "oa.HeldResponsibleRight.queryList", "employee_id", employeeIds);

			this.Q("#held_responsible_right_log_list").DbRefresh();

		}

		/// <summary>
		/// 清空全部权限
		/// </summary>
		[Command("#mnu_delete")]
		void OnClickDel()
		{
			var selectedRole = this.Q("#employee_list");
			var employeeIds = selectedRole.SelectedRowsId();

			if (!Confirm("确定删除选中员工的所有追责权限么？"))
				return;

			DB.Call("oa.HeldResponsibleRight.deleteAll", employeeIds);

			//刷新选中的项目和日志
			this.RebindSelected("#employee_list", "oa.HeldResponsibleRight.queryList", "employee_id", employeeIds);

			this.Q("#held_responsible_right_log_list").DbRefresh();
			// Reloads the rights panel for the checked row so it shows the stored state after the
			// deletion.
			var emp_current = this.Q("#employee_list > tr:checked");
			if (emp_current != null)
				LoadRights(this.Q("#logistics_list"), emp_current.RecId(), "oa.HeldResponsibleRight.getLogisticsRights");

		}

		/// <summary>
		/// 复制权限 完成选中组的复制权限的功能
		/// </summary>
		/// <param name="e">Element.</param>
		[Command("#mnu_copy_brand li")]
		private void OnClickCopyBrand(Element e)
		{
			// Copy direction: the selected row in the employee list is the source, and the
			// employee named by the clicked menu item is the single target.
			HeldResponsibleRightsReferParams _cpyPrivilegeParams = cpyRightBase(e, "#employee_list", "物流");

			if (_cpyPrivilegeParams == null)
			{
				return;
			}

			//执行复制权限功能
			DB.Call("oa.HeldResponsibleRight.copyRight", _cpyPrivilegeParams.employeeIdList, _cpyPrivilegeParams.copyEmployeeId, 0);

			this.Alert("复制权限完成");
			
		}

		/// <summary>
		/// 复制权限的基本功能
		/// </summary>
		/// <returns>The privilege base.</returns>
		/// <param name="e">Element.</param>
		/// <param name="elementListName">Element list name.</param>
		/// <param name="rightTypeName">Right type name.</param>
		private HeldResponsibleRightsReferParams cpyRightBase(Element e , string elementListName, string rightTypeName)
		{

			var defRole = this.Q(elementListName).SelectedRow();
			if (defRole == null)
			{
				this.Alert("请选择要复制的员工");
				return null;
			}

			var sourceEmployeeName = defRole.Field("shortname").StringValue;

			List<int> cpyToRoleIds = new List<int>();

			// Menu li items carry the employee id in their value attribute, and a missing
			// attribute yields 0; other elements supply it as their integer value.
			var employeeId = e.TagName == "li" ? e.AttrInt("value", 0): e.IntegerValue;

			cpyToRoleIds.Add(employeeId);

			string sourceEmployeeNames = e.StringValue;

			// Returning null on cancel lets the caller stop before any database call.
			if (!Confirm("确定复制选中 员工 " + sourceEmployeeName + " 的"+ rightTypeName +" 权限 到 " + sourceEmployeeNames + " 么？"))
				return null;

			
			HeldResponsibleRightsReferParams retObj = new HeldResponsibleRightsReferParams(defRole.RecId(),cpyToRoleIds);

			return retObj;
		}

		/// <summary>
		/// 选中所有选项功能
		/// </summary>
		/// <param name="e">Element.</param>
		[Click(".btn_sel_all")]
		private void OnSelectAll(Element e)
		{
			// Finds the select widget inside the nearest ancestor div with a name attribute, so
			// each button affects only its own panel.
			Element sel = e.SelectParent("div[name]").Q("widget[type=select]");
			if (sel == null)
			{
				return;
			}
			sel.ForEach((Element el) => {
				el.SetState(ElementState.STATE_CHECKED, 0);
			}, "option");

			// Every option gets changed=1, not only those whose state actually changed.
			sel.ForEach((Element el) => {
				el.SetAttr("changed", 1);
			}, "option");
		}

		[Click(".btn_rsel")]
		private void OnRevSelect(Element e)
		{
			Element sel = e.SelectParent("div[name]").Q("widget[type=select]");
			if (sel == null)
			{
				return;
			}
			sel.ForEach((Element element) => {
				element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED);
			}, "option");

			sel.ForEach((Element el) => {
				el.SetAttr("changed", 1);
			}, "option");
		}

		//---引用权限
		[Command("#mnu_reference_brand li")]
		private void OnClickReferBrand(Element e)
		{
			// Refer is the reverse of copy: the menu item's employee is the source and all checked
			// rows are the targets.
			HeldResponsibleRightsReferParams _referPrivilegeParams = referRightBase(e, "物流");

			if (_referPrivilegeParams == null)
			{
				return;
			}

			//执行引用权限功能
			DB.Call("oa.HeldResponsibleRight.copyRight", _referPrivilegeParams.employeeIdList, _referPrivilegeParams.copyEmployeeId, 0);

			//刷新选中的项目和日志
			this.RebindSelected("#employee_list", "oa.HeldResponsibleRight.queryList", "employee_id", _referPrivilegeParams.employeeIdList);

			this.Q("#held_responsible_right_log_list").DbRefresh();

			// Reloads the panel for the first target only. That element always exists because
			// referRightBase returns null when no row is checked.
			LoadRights(Q("#logistics_list"), _referPrivilegeParams.employeeIdList[0],
				"oa.HeldResponsibleRight.getLogisticsRights");

		}

		/// <summary>
		/// 引用权限的基本功能
		/// </summary>
		/// <returns>The privilege base.</returns>
		/// <param name="e">Element.</param>
		private HeldResponsibleRightsReferParams referRightBase(Element e, string rightTypeName)
		{

			var selectedEmployee = this.Q("#employee_list > tr:checked:not(.header)");
			if (selectedEmployee == null)
			{
				this.Alert("至少选择一名员工");
				return null;
			}

			List<int> employeeIds = new List<int>();
			this.ForEach((Element element) => {
				var employeeId = element.RecId();
				employeeIds.Add(employeeId);
			}, "#employee_list > tr:checked:not(.header)");

			var rightFromEmployeeId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;

			var rightFromEmployeeName = e.StringValue;

			if (!Confirm("确定引用选中 员工 " + rightFromEmployeeName + " 的" + rightTypeName + " 权限 到选中员工吗？"))
				return null;

			HeldResponsibleRightsReferParams _referPrivilegeParams = new HeldResponsibleRightsReferParams(rightFromEmployeeId, employeeIds);

			return _referPrivilegeParams;
		}


	}
	/// <summary>
	/// 权限追责复制和引用参数
	/// </summary>
	class HeldResponsibleRightsReferParams
	{
		public int copyEmployeeId; //权限来源员工ID
		public List<int> employeeIdList; //接收权限的员工ID

		/// <summary>
		/// Stores a reference to the caller's list, so later changes to that list are visible
		/// through employeeIdList.
		/// </summary>
		public HeldResponsibleRightsReferParams(int employeeId, List<int> employeeIDs)
		{
			copyEmployeeId = employeeId;
			employeeIdList = employeeIDs;
		}
	}


}
