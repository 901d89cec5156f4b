/*
 * Edits which receiver areas (provinces, cities and districts) are selected for one strategy type,
 * shown as a three-level check tree under a root option. Loading rebuilds the tree from local
 * province and city tables, then reads saved selections from the server and applies them as
 * checked or partial states. Districts are loaded only when a city is selected. An empty "p"
 * attribute marks an option whose selection is already stored. Saving walks the tree top-down,
 * deleting rows for stored options that were cleared and inserting rows for newly checked ones,
 * then moves the marks to match.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CommonUtil;

using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
	[Window(View = "setting/strategy/trade_receiver_area.html", Title = "收件人地区", Style = (Style)268500992u, Width = 760, Height = 540)]
	internal class TradeReceiverAreaWindow : BaseWindow<object>
	{
		/// <summary>
		/// Strategy type passed to the server queries and to the root, province and city save
		/// calls.
		/// </summary>
		private int type = 1;

		public TradeReceiverAreaWindow()
		{
		}

		protected override void OnLoad()
		{
			// Order matters: saved selections are applied by looking up options that LoadArea must
			// have built first.
			LoadArea();
			OnLoadTradeReceiverArea();
		}

		protected override void OnUnload()
		{
		}

		private void LoadArea()
		{
			// The root's child options are destroyed so a reload starts from an empty tree, and
			// the root's stored mark and check states are cleared.
			Element q = Q("#area_tree > option:first-child");
			q.A(":root > option").ForEach(delegate(Element e)
			{
				e.Destroy(true, true);
			});
			q.RemoveAttr("p");
			q.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE, true);
			RowSet rowSet = LDB.Rows("select province_id,name from province");
			foreach (Row item in rowSet)
			{
				Element element = new Element("option", item["name"]);
				element.SetAttr("value", item["province_id"]);
				element.SetAttr("level", "1");
				element.SetState(ElementState.STATE_COLLAPSED, 0, true);
				q.Append(element);
			}
			// Cities come sorted by province, so each province option is looked up once per run of
			// its cities; for example, cities of provinces 1, 1, 2 trigger two lookups.
			RowSet cityRows = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
			int lastProvinceId = 0;
			Element provinceOption = null;
			foreach (Row cityRow in cityRows)
			{
				int provinceId = (int)cityRow["province_id"];
				int cityId = (int)cityRow["city_id"];
				string cityName = (string)cityRow["name"];
				if (lastProvinceId != provinceId)
				{
					provinceOption = q.Q(string.Format(":root > option[value='{0}']", provinceId));
					lastProvinceId = provinceId;
				}
				Element cityOption = new Element("option", cityName);
				cityOption.SetAttr("value", cityId);
				cityOption.SetAttr("level", "2");
				cityOption.SetState(ElementState.STATE_COLLAPSED, 0, true);
				// Assumes every city's province was added in the loop above.
				provinceOption.Append(cityOption);
			}
			q.SetState(ElementState.STATE_EXPANDED, 0, true);
		}

		private void OnLoadTradeReceiverArea()
		{
			Element q = Q("#area_tree > option:first-child");
			// Each saved row names a level: 0 is the whole root, 1 a province, 2 a city and 3 a
			// district inside a city.
			RowSet rowSet = DB.Rows("setting.strategy.TradeReceiverAreaHandle.getLevel", this.type);
			foreach (Row row in rowSet)
			{
				int provinceId = row["province_id"].ToInteger();
				int cityId = row["city_id"].ToInteger();
				int level = row["level"].ToInteger();
				// A saved district only marks its city, its province and the root as partial,
				// because district options are built later, when their city is selected.
				if (level == 3)
				{
					Element element = q.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", provinceId, cityId));
					if (element != null)
					{
						element.SetState(ElementState.STATE_INCOMPLETE, 0, true);
						element.P("option").SetState(ElementState.STATE_INCOMPLETE, 0, true);
						q.SetState(ElementState.STATE_INCOMPLETE, 0, true);
					}
				}
				else if (level == 2)
				{
					Element cityOption = q.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", provinceId, cityId));
					if (cityOption != null)
					{
						// The empty p attribute records that this option has a stored row, so
						// saving knows whether to delete or insert.
						cityOption.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty);
						cityOption.P("option").SetState(ElementState.STATE_INCOMPLETE, 0, true);
						q.SetState(ElementState.STATE_INCOMPLETE, 0, true);
					}
				}
				else if (level == 1)
				{
					Element provinceOption = q.Q(string.Format(":root > option[value='{0}']", provinceId));
					if (provinceOption != null)
					{
						provinceOption.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty);
						q.SetState(ElementState.STATE_INCOMPLETE, 0, true);
						provinceOption.ForEach(delegate(Element cityOption)
						{
							cityOption.SetState(ElementState.STATE_CHECKED, 0, true);
						}, ":root > option");
					}
				}
				else if (level == 0)
				{
					// Level 0 means everything is selected, so all provinces and cities are
					// checked and no further rows are read.
					q.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty);
					q.ForEach(delegate(Element provinceOption)
					{
						provinceOption.SetState(ElementState.STATE_CHECKED, 0, true);
						provinceOption.ForEach(delegate(Element cityOption)
						{
							cityOption.SetState(ElementState.STATE_CHECKED, 0, true);
						}, ":root > option");
					}, ":root > option");
					break;
				}
			}
		}

		[SelectChanged("#area_tree")]
		private void OnDisplayDistrict(Element e, BehaviorArguments evt)
		{
			Element source = evt.Source;
			// Only city options load children, and districts are fetched once per city, guarded by
			// the loaded attribute.
			if (source.AttrInt("level") == 2)
			{
				int cityId = source.AttrInt("value");
				int provinceId = source.P("option").AttrInt("value");
				if (source.AttrInt("loaded") == 0)
				{
					RowSet rowSet = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
					foreach (Row item in rowSet)
					{
						Element element = new Element("option", item["name"]);
						element.SetAttr("value", item["district_id"]);
						element.SetAttr("level", "3");
						source.Append(element);
					}
					// A fully checked city checks all its new districts; a partial city instead
					// asks the server which districts were saved and marks only those as checked
					// and stored.
					if (source.GetState(ElementState.STATE_CHECKED))
					{
						source.ForEach(delegate(Element element)
						{
							element.SetState(ElementState.STATE_CHECKED, 0, true);
						}, ":root > option");
					}
					else if (source.GetState(ElementState.STATE_INCOMPLETE))
					{
						RowSet savedDistrictRows = DB.Rows("setting.strategy.TradeReceiverAreaHandle.getDistrict", type, provinceId, cityId);
						foreach (Row savedRow in savedDistrictRows)
						{
							int districtId = (int)savedRow["district_id"];
							Element districtOption = source.Q(string.Format(":root > option[value='{0}']", districtId));
							if (districtOption != null)
							{
								districtOption.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty);
							}
						}
					}
					source.SetState(ElementState.STATE_EXPANDED, 0, true).SetAttr("loaded", "1");
				}
			}
		}

		private bool OptionChanged(Element opt)
		{
			// The state code is 2 for partial, 1 for checked and 0 otherwise; a code that differs
			// from the org attribute means the option changed. For example, a checked option with
			// org 0 returns true.
			int optionState = 0;
			if (opt.GetState(ElementState.STATE_INCOMPLETE))
			{
				optionState = 2;
			}
			else if (opt.GetState(ElementState.STATE_CHECKED))
			{
				optionState = 1;
			}
			if (optionState == opt.AttrInt("org"))
			{
				return false;
			}
			return true;
		}

		private void RemoveParentP(Element opt)
		{
			// Recurses upward, clearing the stored mark on every ancestor option, and stops when
			// no parent option is found.
			Element element = opt.P("option");
			if (element == null)
			{
				return;
			}
			element.RemoveAttr("p");
			RemoveParentP(element);
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			Element q = Q("#area_tree > option:first-child");
			// If the root is cleared but stored, one delete with zeros for province, city and
			// district clears the whole type, and the save ends there.
			if (!q.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && q.AttrExists("p"))
			{
				DB.Exec("setting.strategy.TradeReceiverAreaHandle.delete", new Tuple<int, int, int, int>(this.type, 0, 0, 0));
				q.RemoveAttr("p");
				Alert("保存成功", false, "旺店通ERP旗舰版");
				return;
			}
			// If the root is checked but not yet stored, one insert covers the whole type, and
			// every stored mark below it is dropped.
			if (q.GetState(ElementState.STATE_CHECKED) && !q.AttrExists("p"))
			{
				DB.Exec("setting.strategy.TradeReceiverAreaHandle.insert", new Tuple<int, int, int, int>(this.type, 0, 0, 0));
				q.ForEach(delegate(Element e)
				{
					e.RemoveAttr("p");
				}, "option[p]");
				q.SetAttr("p", string.Empty);
				Alert("保存成功", false, "旺店通ERP旗舰版");
				return;
			}
			// Children are read from index 1, so child 0 is never visited at any level.
			for (int i = 1; i < q.ChildrenCount; i++)
			{
				Element element = q.Child(i);
				int provinceId = element.Attr("value").ToInteger();
				if (!element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && element.AttrExists("p"))
				{
					DB.Exec("setting.strategy.TradeReceiverAreaHandle.delete", new Tuple<int, int, int, int>(this.type, provinceId, 0, 0));
					element.RemoveAttr("p");
				}
				// A checked province is stored as one row and its cities are not visited; a
				// partial province falls through to its cities.
				if (element.GetState(ElementState.STATE_CHECKED))
				{
					if (!element.AttrExists("p"))
					{
						DB.Exec("setting.strategy.TradeReceiverAreaHandle.insert", new Tuple<int, int, int, int>(this.type, provinceId, 0, 0));
						element.ForEach(delegate(Element e)
						{
							e.RemoveAttr("p");
						}, "option[p]");
						RemoveParentP(element);
						element.SetAttr("p", string.Empty);
					}
					continue;
				}
				// Cities follow the province rule: delete when cleared but stored, insert when
				// checked and not stored, and otherwise descend to districts.
				for (int j = 1; j < element.ChildrenCount; j++)
				{
					Element cityOption = element.Child(j);
					int cityId = cityOption.Attr("value").ToInteger();
					if (!cityOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && cityOption.AttrExists("p"))
					{
						DB.Exec("setting.strategy.TradeReceiverAreaHandle.delete", new Tuple<int, int, int, int>(this.type, provinceId, cityId, 0));
						cityOption.RemoveAttr("p");
					}
					if (cityOption.GetState(ElementState.STATE_CHECKED))
					{
						if (!cityOption.AttrExists("p"))
						{
							DB.Exec("setting.strategy.TradeReceiverAreaHandle.insert", new Tuple<int, int, int, int>(this.type, provinceId, cityId, 0));
							cityOption.ForEach(delegate(Element e)
							{
								e.RemoveAttr("p");
							}, "option[p]");
							RemoveParentP(cityOption);
							cityOption.SetAttr("p", string.Empty);
						}
						continue;
					}
					// Districts are leaves, so they are only deleted or inserted.
					for (int k = 1; k < cityOption.ChildrenCount; k++)
					{
						Element districtOption = cityOption.Child(k);
						int districtId = districtOption.Attr("value").ToInteger();
						if (!districtOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && districtOption.AttrExists("p"))
						{
							DB.Exec("setting.strategy.TradeReceiverAreaHandle.delete", new Tuple<int, int, int, int>(1, provinceId, cityId, districtId));
							districtOption.RemoveAttr("p");
						}
						if (districtOption.GetState(ElementState.STATE_CHECKED) && !districtOption.AttrExists("p"))
						{
							DB.Exec("setting.strategy.TradeReceiverAreaHandle.insert", new Tuple<int, int, int, int>(1, provinceId, cityId, districtId));
							RemoveParentP(districtOption);
							districtOption.SetAttr("p", string.Empty);
						}
					}
				}
			}
			// Only this path closes the dialog with result 1; the two root-only paths above return
			// after the alert without closing it.
			Alert("保存成功", false, "旺店通ERP旗舰版");
			EndDialog(1);
		}
	}
}
