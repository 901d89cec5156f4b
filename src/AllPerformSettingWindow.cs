/*
 * Edits the settings of a live performance board. OnLoad reads each setting from Model.LDB.Cfg
 * under a fixed key, with a default, and puts it into its form control. OnClickSave validates the
 * form and writes the values back under the same keys, then ends the dialog with IDOK. Employee
 * filter rows each pair a comma-joined range with a set of chosen employees. They are stored as
 * three parallel semicolon-joined lists (ranges, names, ids), and LoadEmployee splits them back by
 * index, so entry i of each list belongs to the same row. The monitor choice is stored by its
 * option text and matched back to a key on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace LorreZo.Control
{
	[Window(View = "statistic/sta_live_view/all_performance_setting.html", Title = "实时看板设置", Width = 550, Height = 600, Style = Style.WS_OVERLAPPED)]
	class AllPerformSettingWindow : BaseWindow<AllPerformSettingParams>
	{
		public AllPerformSettingWindow() //构造器
		{
		}

		protected override void OnLoad()
		{
			//数据种类
			Q("#data_type").SetValue(Model.LDB.Cfg.Get("all_performance_data_type", string.Empty));

			//统计仓库
			Q("#warehouse_list").SetValue(Model.LDB.Cfg.Get("all_performance_warehouse_list", 0));

			//展示行数
			Q("#roll_num").SetValue(Model.LDB.Cfg.Get("all_performance_roll", 10));

			//滚动时间间隔
			Q("#roll_second").SetValue(Model.LDB.Cfg.Get("all_performance_roll_second", 8));

			//是否滚动
			Q("#is_roll").SetValue(Model.LDB.Cfg.Get("all_perform_is_roll", false));

			//标题字号
			Q("#title_size").SetValue(Model.LDB.Cfg.Get("all_performance_data-title_size", 24));

			//表格字号
			Q("#header_size").SetValue(Model.LDB.Cfg.Get("all_performance_data-header_size", 18));

			//表格内字号 
			Q("#td_size").SetValue(Model.LDB.Cfg.Get("all_performance_data-td_size", 16));

			//标语内容
			Q("#slogan_text").SetValue(Model.LDB.Cfg.Get("all_performance_slogan_text", string.Empty));

			//开始时间
			Q("#start_time").SetValue(Model.LDB.Cfg.Get("all_performance_start_time", string.Empty));

			//设置屏蔽的列
			var filterRange = Model.LDB.Cfg.Get("all_performance_filter_ranges", string.Empty);

			// Restores the saved filter rows; the first goes into the fixed #employeeMain row and
			// the rest into cloned template rows.
			LoadEmployee(filterRange);

			// Monitor options come from args.monitor. The stored value is an option's text, so the
			// selected key is that of the last item whose text equals it. Example: stored "B" with
			// {1:"A", 2:"B"} selects 2; no match leaves 0.
			var pre = Q("#monitor>popup");
			var selectMonitor = Model.LDB.Cfg.Get("all_performance_select_monitor", string.Empty);
			var index = 0;
			foreach (var item in base.args.monitor) {
				var option = new Htmlayout.Element("option").SetAttr("value", item.Key).SetText(item.Value);
				pre.Append(option);
				if (selectMonitor.Equals(item.Value)) {
					index = item.Key;
				}
			}
			Q("#monitor").SetValue(index);
		}
		/// <summary>
		/// Does nothing when no ranges are saved. Otherwise it splits the three saved lists on ';'
		/// and fills row i from entry i of each. It relies on the lists having equal counts, which
		/// OnClickSave keeps by appending to all three together.
		/// </summary>
		private void LoadEmployee(string filterRange) {
			if (string.Empty.Equals(filterRange)) {
				return;
			}
			var filterEmployee = Model.LDB.Cfg.Get("all_performance_filter_employees", string.Empty);
			var filterEmployeeId = Model.LDB.Cfg.Get("all_performance_filter_employee_ids", string.Empty);
			var filterRangeList = filterRange == null ? null : filterRange.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			var filterEmployeeList = filterEmployee == null ? null : filterEmployee.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			var filterEmployeeIdList = filterEmployeeId == null ? null : filterEmployeeId.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			Q("#employeeMain > .filter_range").SetValue(filterRangeList[0]);
			Q("#employeeMain > .filter_employee").SetValue(filterEmployeeList[0]);
			Q("#employeeMain > .filter_employee_id").SetValue(filterEmployeeIdList[0]);
			if (filterRangeList.Length > 1) {
				for (var i = 1; i < filterRangeList.Length; i++) {
					var employee = Q("#employee");
					// Each extra row is a clone of the first child of #filter_user_tmp, appended
					// to #employee before its fields are filled.
					var tmp = Q("#filter_user_tmp").Child(0).Clone();
					employee.Append(tmp);
					tmp.Q(".filter_range").SetValue(filterRangeList[i]);
					tmp.Q(".filter_employee").SetValue(filterEmployeeList[i]);
					tmp.Q(".filter_employee_id").SetValue(filterEmployeeIdList[i]);
				}
			}
		}

		/// <summary>
		/// Opens the employee picker for the row holding the clicked button (e.Parent). The row's
		/// range ids must not overlap any other row that already has employees. Example: this row
		/// "3,5" and another row "5,7" with ids share 5, so the picker is refused. On IDOK the row
		/// receives the chosen names and ids, each joined by ','.
		/// </summary>
		[Click(".btn_filter_employee")]
		protected void OnClickChooseEmployee(Htmlayout.Element e)
		{
			Htmlayout.Element currFilterRangeElement = e.Parent.Q(".filter_range");
			if (currFilterRangeElement.Value == null) {
				Alert("请先设置屏蔽范围");
				return;
			}
			var currFilterRanges = currFilterRangeElement.StringValue;
			var currFilterRangesIds = currFilterRanges?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var rangeCheck = false;
			// Rows whose employee-id field is empty are not compared, so overlap is only checked
			// against rows that already have a selection.
			e.Parent.Parent.FindAll(".employee_row").ForEach(element => {
				if (element.Q(".filter_range") != currFilterRangeElement && element.Q(".filter_employee_id").Value.ToString() != string.Empty) {
					var filterRanges = element.Q(".filter_range").StringValue;
					if (!string.IsNullOrEmpty(filterRanges)) {
						for (int i = 0; i < currFilterRangesIds.Length; i++) {
							// The other row's comma-joined text is split into ids and matched on
							// whole ids.
							if (filterRanges.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(currFilterRangesIds[i])) {
								rangeCheck = true;
								break;
							}
						}
					}
				}
			});
			if (rangeCheck) {
				Alert("该屏蔽范围内存在已经设置过的类型！");
				return;
			}

			var ids = e.Parent.Q(".filter_employee_id").Value.ToString();
			// The ids already in the row become the picker's initial selection; each
			// comma-separated entry goes through int.Parse.
			HashSet<int> initEmployeelist = new HashSet<int>();
			if (ids != string.Empty) {
				ids = ids.ToString();
				var idslist = ids?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				if (idslist != null) {
					foreach (String item in idslist) {
						initEmployeelist.Add(int.Parse(item));
					}
				}
				else {
					initEmployeelist = null;
				}
			}
			var param = new EmployeeMultiSelectParams
			{
				Multiple = true,
				initEmployeeIds = initEmployeelist
			};
			// A cancelled picker leaves the row's fields as they were.
			if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, param) != IDOK) {
				return;
			}
			// HashSet drops repeated ids and names before they are joined.
			var employee_ids = new HashSet<int>(param.EmployeeIds);
			if (employee_ids.Count > 0) {
				var filterEmployeesIds = string.Join(",", employee_ids);
				var employeeShortName = new HashSet<string>(param.EmployeeShortNameList);
				var filterEmployees = string.Join(",", employeeShortName);
				e.Parent.Q(".filter_employee").SetValue(filterEmployees);
				e.Parent.Q(".filter_employee_id").SetValue(filterEmployeesIds);
			}
			else {
				e.Parent.Q(".filter_employee").SetValue(string.Empty);
				e.Parent.Q(".filter_employee_id").SetValue(string.Empty);
			}
		}

		/// <summary>
		/// Adds an empty filter row cloned from the template; the template element itself stays in
		/// place.
		/// </summary>
		[Click("#btn_add_filter_employee")]
		protected void OnClickAddFilterEmployee(Htmlayout.Element e)
		{
			var employee = Q("#employee");
			var tmp = Q("#filter_user_tmp").Child(0);
			employee.Append(tmp.Clone());
		}

		/// <summary>
		/// Rejects a non-positive row count or scroll interval before anything is written. Rows
		/// missing a range or ids are skipped. Each kept row is appended to the three ';' lists,
		/// and each of its range ids to functionIds, paired with the row's whole id string.
		/// Example: rows "1,2"/"7,8" and "3"/"9" give ranges "1,2;3", ids "7,8;9", function ids
		/// "1;2;3" and function employee ids "7,8;7,8;9".
		/// </summary>
		[Click("#btn_save")]
		void OnClickSave()
		{
			if (Q("#roll_num").IntegerValue <= 0) {
				Alert("行数必须大于0");
				return;
			}
			if (Q("#roll_second").IntegerValue <= 0) {
				Alert("滚动间隔必须大于0");
				return;
			}
			var filterRangestr = string.Empty;
			var filterEmployeestr = string.Empty;
			var filterEmployeeIdstr = string.Empty;

			var functionIdsSet = new HashSet<string>();
			var rangeCheck = false;
			var functionIds = string.Empty;
			var functionEmployeeIds = string.Empty;
			Q("#employee").FindAll(".employee_row").ForEach((e) => {
				var filterRange = e.Q(".filter_range").StringValue;
				var filterEmployee = e.Q(".filter_employee").GetValue().ToString();
				var filterEmployeeId = e.Q(".filter_employee_id").GetValue().ToString();
				if (!string.Empty.Equals(filterRange) && !filterEmployeeId.Equals(string.Empty)) {
					filterRangestr += filterRangestr.Equals(string.Empty) ? filterRange : ";" + filterRange;
					filterEmployeestr += filterEmployeestr.Equals(string.Empty) ? filterEmployee : ";" + filterEmployee;
					filterEmployeeIdstr += filterEmployeeIdstr.Equals(string.Empty) ? filterEmployeeId : ";" + filterEmployeeId;
					var filterRangeListForFunction = filterRange?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < filterRangeListForFunction.Length; i++) {
						// A range id already seen in an earlier row sets rangeCheck, and the save
						// stops at the alert below, before any setting is written.
						if (functionIdsSet.Contains(filterRangeListForFunction[i])) {
							rangeCheck = true;
							break;
						}
						functionIdsSet.Add(filterRangeListForFunction[i]);
						functionIds += functionIds.Equals(string.Empty) ? filterRangeListForFunction[i] : ";" + filterRangeListForFunction[i];
						functionEmployeeIds += functionEmployeeIds.Equals(string.Empty) ? filterEmployeeId : ";" + filterEmployeeId;
					}
				}
			});

			if (rangeCheck) {
				Alert("屏蔽范围存在重复的类型！");
				return;
			}

			if (!filterRangestr.Equals(string.Empty)) {
				Model.LDB.Cfg.Set("all_performance_filter_ranges", filterRangestr);
				Model.LDB.Cfg.Set("all_performance_filter_employees", filterEmployeestr);
				Model.LDB.Cfg.Set("all_performance_filter_employee_ids", filterEmployeeIdstr);
				Model.LDB.Cfg.Set("all_performance_filter_function_ids", functionIds);
				Model.LDB.Cfg.Set("all_performance_filter_functionEmployee_ids", functionEmployeeIds);
			}
			else {
				Model.LDB.Cfg.Set("all_performance_filter_ranges", string.Empty);
				Model.LDB.Cfg.Set("all_performance_filter_employees", string.Empty);
				Model.LDB.Cfg.Set("all_performance_filter_employee_ids", string.Empty);
				Model.LDB.Cfg.Set("all_performance_filter_function_ids", string.Empty);
				Model.LDB.Cfg.Set("all_performance_filter_functionEmployee_ids", string.Empty);
			}

			Model.LDB.Cfg.Set("all_performance_data_type", Q("#data_type").StringValue);
			Model.LDB.Cfg.Set("all_performance_warehouse_list", Q("#warehouse_list").GetValue());
			Model.LDB.Cfg.Set("all_performance_roll", Q("#roll_num").GetValue());
			Model.LDB.Cfg.Set("all_performance_roll_second", Q("#roll_second").GetValue());
			Model.LDB.Cfg.Set("all_perform_is_roll", Q("#is_roll").GetValue());
			Model.LDB.Cfg.Set("all_performance_data-title_size", Q("#title_size").GetValue());
			Model.LDB.Cfg.Set("all_performance_data-header_size", Q("#header_size").GetValue());
			Model.LDB.Cfg.Set("all_performance_data-td_size", Q("#td_size").GetValue());
			Model.LDB.Cfg.Set("all_performance_slogan_text", Q("#slogan_text").GetValue());
			Model.LDB.Cfg.Set("all_performance_start_time", Q("#start_time").GetValue());
			// The monitor is stored by the selected option's text, found through its value, to
			// match the name lookup in OnLoad.
			var selectedMonitorId = Q("#monitor").IntegerValue;
			var selectedMonitorName = Q("#monitor").Q(string.Format("option[value='{0}']", selectedMonitorId)).Text;
			Model.LDB.Cfg.Set("all_performance_select_monitor", selectedMonitorName);
			// The dialog returns IDOK only after every setting has been written.
			EndDialog(IDOK);
		}

	}
}
