/*
 * Drives a rights-editing dialog for one employee, whose id arrives as the window argument. Each
 * tab of "#bottom_tab" is filled from the database by OnBindTab, and the loaded state is marked in
 * the DOM. Rights-tree nodes get an "oval" attribute, list options get a "changed" attribute and
 * personal entries get "priv". OnSave then writes only what differs from that marked state, group
 * by group, and clears the marks. The save button starts disabled, is enabled by any select or
 * checkbox change, and is disabled again after a load or save.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
	[Window(View = "setting/auth_employee_select.html", Title = "设置临时账号权限", Width = 900, Height = 600, Style = Style.WS_MAXIMIZE | Style.WS_THICKFRAME, ExStyle = ExStyle.WS_EX_TOPMOST)]
	class AuthEmployeeWindow : BaseWindow<int>
	{
		protected override void OnLoad()
		{
			// The tab bar is enabled and the save button disabled, and stale "changed" marks are
			// cleared before binding so a reopened view does not resend old edits.
			int employeeId = this.args;
			Q("#bottom_tab").SetState(0, ElementState.STATE_DISABLED);
			Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0);
			Q("#bottom_tab").ForEach(e => e.RemoveAttr("changed"), "option[changed]");
			// Holds the auto-authorise flags read at load. The "shop_auto_auth" and
			// "warehouse_auto_auth" keys are read here to set the checkboxes and compared in
			// OnSave to find changes.
			authMap = (IDictionary<string, object>)DB.Call("setting.Employee.getAutoAuthByEmpId",employeeId);
			this.BindTab("#bottom_tab", OnBindTab, employeeId);
		}
		public IDictionary<string, object> authMap = new Dictionary<string, object>();

		[Click(".btn_sel_all")]
		void OnSelectAll(Element e)
		{
			// Finds the select widget inside the nearest named div, so one handler serves every
			// tab's button. Each option is checked and marked changed so OnSave sends all of them.
			Element sel = e.SelectParent("div[name]").Q("widget[type=select]");
			if (sel == null) return;
			sel.ForEach(el => el.SetState(ElementState.STATE_CHECKED, 0, false), "option");
			sel.ForEach(el => el.SetAttr("changed", 1, false), "option");
			sel.Update(true);
		}

		[MouseClick(".btn_sel_all_using")]
		void OnSelectAllUsing(Element e)
		{
			// Checks rows whose data-disabled is 0 and unchecks the others. Every row is marked
			// changed either way, so the whole list is written on save.
			Element sel = e.SelectParent("div[name]").Q("widget[type=select]");
			if (sel == null) return;
			foreach (Element el in sel.Rows())
			{
				if (el.AttrInt("data-disabled", 0) == 0)
				{
					el.SetState(ElementState.STATE_CHECKED, 0, false);
					el.SetAttr("changed", 1, false);
				}
				else
				{
					el.SetState(0, ElementState.STATE_CHECKED, false);
					el.SetAttr("changed", 1, false);
				}
			}
			sel.Update(true);
		}

		[Click(".btn_rsel")]
		void OnRevSelect(Element e)
		{
			Element sel = e.SelectParent("div[name]").Q("widget[type=select]");
			if (sel == null) return;
			// Flips each option's checked state and marks it changed.
			sel.ForEach(element => element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED, false), "option");
			sel.ForEach(el => el.SetAttr("changed", 1, false), "option");
			sel.Update(true);
		}

		[Click("#btn_expand")]
		void OnClickExpand()
		{
			ForEach(element =>
			{
				if (element.GetState(ElementState.STATE_COLLAPSED))
					element.SetState(ElementState.STATE_EXPANDED, 0, false);
			}, "#rights_tree option");
			Q("#rights_tree").Update(true);
		}

		[Click(".btn_reset")]
		void OnResetGropRight(Element e)
		{
			// With no employee id nothing is reset. The tab name comes from the enclosing div's
			// name attribute, is passed to the reset call and then used to rebind that same tab so
			// it shows the reset values.
			int employeeId = this.args;
			if (employeeId == 0) return;
			if (!Confirm("确定要重置权限为组权限吗?"))
				return;
			string tab = e.SelectParent("div[name]").Attr("name");
			DB.Exec("setting.EmployeeRights.resetGroupRights", employeeId, tab);
			Q("#btn_save").SetState(ElementState.STATE_DISABLED);
			OnBindTab(tab, e, employeeId);
		}

		[Click("#btn_close")]
		void OnClickClose()
		{
			ForEach(element =>
			{
				if (element.GetState(ElementState.STATE_EXPANDED))
					element.SetState(ElementState.STATE_COLLAPSED, 0, false);
			}, "#rights_tree option");
			Q("#rights_tree").Update(true);
		}

		/// <summary>
		/// Recursively loads one rights-tree node and returns -1 for nodes that are skipped (not an
		/// option or without a value). Otherwise it returns 0 when unchecked, 1 when mixed and 2
		/// when fully checked. Map values are {is_denied, is_group}. A leaf is checked when its
		/// code is present and not denied. A parent takes its children's combined state instead.
		/// For example, children returning 2 and 0 give 1, so the parent is shown incomplete.
		/// </summary>
		int LoadNode(Element e, Dictionary<string, bool[]> map)
		{
			if (e.TagName != "option") return -1;
			string code = e.Attr("value");
			if (code == null) return -1;
			int count = e.ChildrenCount;
			int state = -1;
			for (int i = 0; i < count; i++)
			{
				int childState = LoadNode(e.Child(i), map);
				if (childState == -1) continue;
				if (state == -1)
				{
					state = childState;
					continue;
				}
				if (childState == state) continue;
				// Any disagreement between reporting children makes the parent mixed. A child that
				// is itself mixed also yields 1.
				state = 1;  //base on child
			}
			// "priv" marks a right that has a row not coming from the group, i.e. an entry set on
			// this employee personally.
			bool bChecked = map.ContainsKey(code);
			if (bChecked && !map[code][1])
				e.SetAttr("priv", false, true);
			else
				e.RemoveAttr("priv", false);
			if (bChecked && map[code][0])
				bChecked = false;
			// "oval" records the loaded value as 1 or 0, even for parents whose display follows
			// their children. OnSave compares against it to find edits.
			e.SetAttr("oval", bChecked ? 1 : 0, false);
			if (state == -1)  //auto determin state
			{
				if (bChecked)
				{
					e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, false);
					state = 2;
				}
				else
				{
					e.SetState(0, ElementState.STATE_INCOMPLETE | ElementState.STATE_CHECKED, false);
					state = 0;
				}
			}
			else   //use child
			{
				if (state == 0)
					e.SetState(0, ElementState.STATE_INCOMPLETE | ElementState.STATE_CHECKED, false);
				else if (state == 1)
					e.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_CHECKED, false);
				else if (state == 2) //all checked
					e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, false);
			}
			return state;
		}

		void LoadRights(int employeeId)
		{
			// Maps each right code to {is_denied, is_group} for LoadNode. A later row with the
			// same code overwrites an earlier one.
			Dictionary<string, bool[]> deniedMap = new Dictionary<string, bool[]>();
			RowSet denies = DB.Rows("setting.EmployeeRights.getRights", employeeId);
			foreach (Row row in denies)
				deniedMap[(string)row["right_code"]] = new[] {row["is_denied"].ToBool(),row["is_group"].ToBool()};
			Element tree = Q("#rights_tree");
			int nc = tree.ChildrenCount;
			for (int i = 0; i < nc; i++)
				LoadNode(tree.Child(i), deniedMap);
			tree.Update(true);
			Q("#btn_save").SetState(ElementState.STATE_DISABLED);
		}

		[Expanded("#bottom_tab")]
		void OnTabsSwitch()
		{
			this.BindTab("#bottom_tab", OnBindTab, args);
		}

		/// <summary>
		/// Fills one tab by its name. For the shop, warehouse and virtual-warehouse lists, every
		/// row is first reset to unchecked with no "priv", and rows with data-disabled 1 are
		/// greyed. Each database row then checks its matching option unless it is denied, and marks
		/// it "priv" unless it comes from the group. Rows whose id has no option are ignored.
		/// </summary>
		void OnBindTab(string name, Element el, int employeeId)
		{
			switch (name)
			{
				case "rights_group":
					Q("#group_list").DbBindList("setting.EmployeeRights.getOwnedGroupsAdapter", employeeId);
					break;
				case "rights":
					LoadRights(employeeId);
					break;
				case "shop":
					Element shop = Q("#shop_list");
					foreach (var sel in shop.Rows())
					{
						sel.SetState(0, ElementState.STATE_CHECKED, false).RemoveAttr("priv");
						if (sel.AttrInt("data-disabled", 0) == 1)
							sel.SetStyleAttr("background", "gray", false);
					}
					RowSet shopRows = DB.Rows("setting.EmployeeRights.getShopRight", employeeId);
					foreach (Row row in shopRows)
					{
						int shopId = (int)row["shop_id"];
						Element shopSel = shop.Q(string.Format("option[value='{0}']", shopId));
						if (shopSel == null) continue;
						if (!row["is_denied"].ToBool())
							shopSel.SetState(ElementState.STATE_CHECKED, 0, false);
						if (!row["is_group"].ToBool())
							shopSel.SetAttr("priv", string.Empty, false);
					}
					// The auto-authorise checkbox reflects authMap, defaulting to false when the
					// key is absent.
					Q("#shop_auto_auth").ChangeState((bool)this.authMap.GetValue("shop_auto_auth", false), ElementState.STATE_CHECKED);
					shop.Update(true);
					break;
				case "warehouse":
					Element warehouse = Q("#warehouse_list");
					foreach (var sel in warehouse.Rows())
					{
						sel.SetState(0, ElementState.STATE_CHECKED, false).RemoveAttr("priv");
						if (sel.AttrInt("data-disabled", 0) == 1)
							sel.SetStyleAttr("background", "gray", false);
					}
					RowSet warehouseRows = DB.Rows("setting.EmployeeRights.getWarehouseRight", employeeId);
					foreach (Row row in warehouseRows)
					{
						int warehouseId = (int)row["warehouse_id"];
						Element warehouseSel = warehouse.Q(string.Format("option[value='{0}']", warehouseId));
						if (warehouseSel == null) continue;
						if (!row["is_denied"].ToBool())
							warehouseSel.SetState(ElementState.STATE_CHECKED, 0, false);
						if (!row["is_group"].ToBool())
							warehouseSel.SetAttr("priv", string.Empty, false);
					}
					Q("#warehouse_auto_auth").ChangeState((bool)this.authMap.GetValue("warehouse_auto_auth", false), ElementState.STATE_CHECKED);
					warehouse.Update(true);
					break;
				case "virtual_warehouse":
					Element virtual_warehouse = Q("#virtual_warehouse_list");
					foreach (var sel in virtual_warehouse.Rows())
					{
						sel.SetState(0, ElementState.STATE_CHECKED).RemoveAttr("priv");
						if (sel.AttrInt("data-disabled", 0) == 1)
							sel.SetStyleAttr("background", "gray");
					}
					RowSet virtualWarehouseRows = DB.Rows("setting.EmployeeRights.getVirtualWarehouseRight", employeeId);
					foreach (Row row in virtualWarehouseRows)
					{
						int virtual_warehouseId = (int)row["warehouse_id"];
						Element virtual_warehouseSel = virtual_warehouse.Q(string.Format("option[value='{0}']", virtual_warehouseId));
						if (virtual_warehouseSel == null) continue;
						if (!row["is_denied"].ToBool())
							virtual_warehouseSel.SetState(ElementState.STATE_CHECKED, 0);
						if (!row["is_group"].ToBool())
							virtual_warehouseSel.SetAttr("priv", string.Empty);
					}
					break;
				case "field":
					// One row supplies the personal bits, the group bits and a mask of the bits
					// set personally. For an option with value v, the flag is 1 << v. For example,
					// v = 3 gives flag 8. If the mask has bit 8, the personal bit decides the
					// check and "priv" is set. Otherwise the group bit decides.
					Row fieldData = DB.Row("setting.EmployeeRights.getFieldRight", employeeId);
					int fieldRights = (int)fieldData["field_rights"], fieldGroupRights = (int)fieldData["group_field_rights"],
						fieldRightsMask = (int)fieldData["field_mask"];
					ForEach(element =>
					{
						int val = element.AttrInt("value", 0);
						int flag = 1 << val;
						if ((fieldRightsMask & flag) != 0)
							element.ChangeState((fieldRights & flag) != 0, ElementState.STATE_CHECKED,false).SetAttr("priv", string.Empty, true);
						else
							element.ChangeState((fieldGroupRights & flag) != 0, ElementState.STATE_CHECKED,false).RemoveAttr("priv", true);
					}, "#field_list option");
					Q("#field_list").Update(true);
					break;
				case "other_rights":
					// Reads the same field-rights row as the "field" tab and applies the same bit
					// rule to this list's options.
					Row other_rightsData = DB.Row("setting.EmployeeRights.getFieldRight", employeeId);
					int other_rightsRights = (int)other_rightsData["field_rights"], other_rightsGroupRights = (int)other_rightsData["group_field_rights"],
						other_rightsRightsMask = (int)other_rightsData["field_mask"];
					ForEach(element =>
					{
						int val = element.AttrInt("value", 0);
						int flag = 1 << val;
						if ((other_rightsRightsMask & flag) != 0)
							element.ChangeState((other_rightsRights & flag) != 0, ElementState.STATE_CHECKED, false).SetAttr("priv", string.Empty, true);
						else
							element.ChangeState((other_rightsGroupRights & flag) != 0, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
					}, "#other_rights_list option");
					Q("#other_rights_list").Update(true);
					break;
			}
		}

		// A right changed in a tab: the save button, disabled on load, is enabled again.
		[SelectChanged("#bottom_tab widget")]
		[Click("#bottom_tab widget[type=checkbox]")]
		void OnRightChanged()
		{
			Q("#btn_save").SetState(0, ElementState.STATE_DISABLED, true);
		}

		[Click("#btn_save")]
		void OnSave(Element e)
		{
			// Writes each kind of change separately in a fixed order: groups, rights tree,
			// auto-authorise flags, shops, warehouses, virtual warehouses, then field bits. pars
			// is reset after each write so one call's items do not leak into the next. The tab
			// binding is dropped after each write.
			int employeeId = this.args;
			List<object> pars = new List<object>();
			ForEach(element =>
			{
				int recId = element.AttrInt("value", 0);
				bool check = element.GetState(ElementState.STATE_CHECKED);
				// inputGroup
				pars.Add(new KeyValueItem<int, int>(recId, (check ? 0 : 1)));
			}, "#group_list option[changed]");
			if (pars.Count > 0)
			{
				DB.Call("setting.EmployeeRights.changeGroup", employeeId, pars);
				Q("#group_list").ForEach(el => el.RemoveAttr("changed"), "option[changed]");
				this.UnbindTab("#bottom_tab");
				pars = new List<object>();
			}
			// inputRights
			Q("#rights_tree").Traverse(element =>
			{
				if (element.TagName != "option") return;
				string code = element.Attr("value");
				if (string.IsNullOrEmpty(code)) return;
				// A node counts as granted when checked or incomplete. Only nodes whose value
				// differs from "oval" are sent, as (code, 0) for granted and (code, 1) for denied,
				// the same sense as is_denied on load.
				bool chk = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? true : false;
				if (chk == (element.AttrInt("oval", 0) == 1)) return;
				pars.Add(new KeyValueItem<string, int>(code, 1 - (chk ? 1 : 0)));
			});
			if (pars.Count > 0)
			{
				DB.Call("setting.EmployeeRights.changeRight", employeeId, pars);
				// After a successful write, "oval" is moved to the current value, so a second save
				// without edits sends nothing for the tree.
				Q("#rights_tree").Traverse(element =>
				{
					if (element.TagName != "option") return;
					int chk = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
					if (chk == element.AttrInt("oval", 0)) return;
					element.SetAttr("oval", chk, true);
				});
				pars = new List<object>();
				this.UnbindTab("#bottom_tab");
			}
			if (Exists("#shop_auto_auth"))
			{
				bool auto = Q("#shop_auto_auth").BoolValue;
				// authMap is updated after the write, so toggling back within one session
				// compares against the last saved value.
				if ((bool)this.authMap.GetValue("shop_auto_auth", false) != auto)
				{
					Q("#shop_auto_auth").RemoveAttr("changed");
					DB.Call("setting.Employee.changeAutoAuth", employeeId, auto ? 1 : 0);
					this.authMap["shop_auto_auth"] = auto;
				}
			}
			if (Exists("#warehouse_auto_auth"))
			{
				bool auto = Q("#warehouse_auto_auth").BoolValue;
				if ((bool)this.authMap.GetValue("warehouse_auto_auth", false) != auto)
				{
					Q("#warehouse_auto_auth").RemoveAttr("changed");
					DB.Call("setting.Employee.changeWarehouseAutoAuth", employeeId, auto ? 1 : 0);
				}
			}
			// Each list is written only if at least one of its options carries "changed". Every
			// changed option is then sent with the same checked→0 / unchecked→1 encoding.
			if (Q("#shop_list option[changed]") != null)
			{
				ForEach(element =>
				{
					int recId = element.AttrInt("value", 0);
					bool check = element.GetState(ElementState.STATE_CHECKED);
					pars.Add(new KeyValueItem<int, int>(recId, (check ? 0 : 1)));
				}, "#shop_list option[changed]");
				DB.Call("setting.EmployeeRights.changeShopRight", employeeId, pars);
				Q("#shop_list").ForEach(el => el.RemoveAttr("changed"), "option[changed]");
				pars = new List<object>();
				this.UnbindTab("#bottom_tab");
			}
			if (Q("#warehouse_list option[changed]") != null)
			{
				ForEach(element =>
				{
					int recId = element.AttrInt("value", 0);
					bool check = element.GetState(ElementState.STATE_CHECKED);
					pars.Add(new KeyValueItem<int, int>(recId, (check ? 0 : 1)));
				}, "#warehouse_list option[changed]");
				DB.Call("setting.EmployeeRights.changeWarehouseRight", employeeId, pars);
				Q("#warehouse_list").ForEach(el => el.RemoveAttr("changed"), "option[changed]");
				pars = new List<object>();
				this.UnbindTab("#bottom_tab");
			}
			if (Q("#virtual_warehouse_list option[changed]") != null)
			{
				ForEach(element =>
				{
					int recId = element.AttrInt("value", 0);
					bool check = element.GetState(ElementState.STATE_CHECKED);
					pars.Add(new KeyValueItem<int, int>(recId, (check ? 0 : 1)));
				}, "#virtual_warehouse_list option[changed]");
				DB.Call("setting.EmployeeRights.changeVirtualWarehouseRight", employeeId, pars);
				Q("#virtual_warehouse_list").ForEach(el => el.RemoveAttr("changed"), "option[changed]");
				pars = new List<object>();
				this.UnbindTab("#bottom_tab");
			}
			if (Q("#field_list option[changed]") != null || Q("#other_rights_list option[changed]") != null)
			{
				// Any change in either list rebuilds both bit sets from every option. For example,
				// options with values 0 and 2, where only 2 is checked, give mask 5 and rights 4.
				// Every shown bit is therefore written as a personal setting.
				int fieldRights = 0, mask = 0;
				ForEach(element =>
				{
					int val = element.AttrInt("value", 0);
					mask |= (1 << val);
					if(element.GetState(ElementState.STATE_CHECKED)) fieldRights |= 1 << val;
				}, "#field_list option");
				ForEach(element =>
				{
					int val = element.AttrInt("value", 0);
					mask |= (1 << val);
					if(element.GetState(ElementState.STATE_CHECKED)) fieldRights |= 1 << val;
				}, "#other_rights_list option");

				DB.Call("setting.EmployeeRights.changeFieldRight", employeeId, fieldRights, mask);
				Q("#field_list").ForEach(el => el.RemoveAttr("changed"), "option[changed]");
				Q("#other_rights_list").ForEach(el => el.RemoveAttr("changed"), "option[changed]");
				this.UnbindTab("#bottom_tab");
			}

			e.SetState(ElementState.STATE_DISABLED);
			Alert("保存成功！");
		}
	}
}
