/*
 * Edits named receiver-area options: the list holds one row per option, and the tree shows which
 * provinces, cities and districts the selected option covers. CHECKED means a node is fully
 * covered and INCOMPLETE means partly covered. Selecting a row rebuilds the tree and applies the
 * option's stored rows, while districts are added lazily when a province or city is selected. A
 * "p" attribute marks a node whose own row is stored, and "q" a city restored from district-level
 * rows; OnClickSave compares these markers with check states to choose inserts and deletes. The
 * optionId field ties the edited row to every database call.
 */
using Htmlayout;
using System;
using System.Linq;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = @"setting/strategy/trade_receiver_area.html", Title = "地址选项",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX,
        Width = 760, Height = 540)]
    class OptionTradeReceiverAreaWindow : BaseWindow<object>
    {
        // 当前的选项ID
        private int optionId = 0;

        /// <summary>
        /// Checks and focuses the third row of the option list, if present, and applies it as if
        /// clicked; OnClickSelectOption rebuilds the tree itself before applying that row's stored
        /// areas.
        /// </summary>
        protected override void OnLoad()
        {
            LoadArea();
            Element first = Q("#option_list > tr:nth-child(3)");
            if (first != null)
            {
                first.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0);
                OnClickSelectOption();
            }
        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Rebuilds the tree under the root option: old provinces are destroyed, the root loses its
        /// p marker and check states, then provinces (level 1) and cities (level 2) are added
        /// collapsed; districts are not added here.
        /// </summary>
        private void LoadArea()
        {
            Element areaTree = Q("#area_tree > option:first-child");
            areaTree.A(":root > option").ForEach(e => e.Destroy());
            areaTree.RemoveAttr("p");
            areaTree.SetState(ElementState.STATE_COLLAPSED,
                ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE, true);
            RowSet provinces = LDB.Rows("select province_id,name from province");
            foreach (Row province in provinces)
            {
                Element pe = new Element("option", province["name"]);
                pe.SetAttr("value", province["province_id"]);
                pe.SetAttr("level", "1");
                pe.SetState(ElementState.STATE_COLLAPSED);
                areaTree.Append(pe);
            }
            // Cities come sorted by province, so the parent element is looked up only when
            // province_id changes; for province ids 1, 1, 2 the lookup runs twice.
            RowSet cities = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            int last_id = 0;
            Element pel = null;
            foreach (Row city in cities)
            {
                int pid = (int)city["province_id"];
                int cid = (int)city["city_id"];
                string cname = (string)city["name"];
                if (last_id != pid)
                {
                    pel = areaTree.Q(string.Format(":root > option[value='{0}']", pid));
                    last_id = pid;
                }
                Element cel = new Element("option", cname);
                cel.SetAttr("value", cid);
                cel.SetAttr("level", "2");
                cel.SetState(ElementState.STATE_COLLAPSED);
                pel.Append(cel);
            }
            // Only the root is expanded, so the province list is what shows first.
            areaTree.SetState(ElementState.STATE_EXPANDED);
        }

        #region  地区窗体
        [ClickTR("#option_list")]
        private void OnClickSelectOption()
        {
            // With no checked row the handler returns before optionId or the tree is touched.
            Element selectedRow = Q("#option_list>tr:checked");
            if (selectedRow == null)
                return;
            optionId = selectedRow.RecId();
            // Rebuilding first clears the previous option's marks before this option's rows are
            // applied.
            LoadArea();
            Element areaTree = Q("#area_tree > option:first-child");
            // Each stored row has a level: 0 covers everything, 1 a province, 2 a city, 3 part of
            // a city; parents of a marked node and the root are set INCOMPLETE so the partial
            // state shows higher up.
            RowSet rows = DB.Rows("setting.strategy.TradeReceiverArea.getLevel", optionId);
            foreach (Row row in rows)
            {
                int provinceId = row["province_id"].ToInteger(), cityId = row["city_id"].ToInteger(), level = row["level"].ToInteger();
                // A level-3 row marks its city partial and tags it q; the districts themselves are
                // checked later, when OnDisplayDistrict loads them.
                if (level == 3)
                {
                    Element city = areaTree.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", provinceId, cityId));
                    if (city != null)
                    {
                        city.SetState(ElementState.STATE_INCOMPLETE, 0, true).SetAttr("q", string.Empty, true);
                        city.P("option", 0).SetState(ElementState.STATE_INCOMPLETE, 0, true);
                        areaTree.SetState(ElementState.STATE_INCOMPLETE, 0, true);
                    }
                }
                else if (level == 2)
                {
                    Element city = areaTree.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", provinceId, cityId));
                    if (city != null)
                    {
                        // A fully covered city is checked and gets p, which OnClickSave reads as
                        // already stored.
                        city.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty, true);
                        city.P("option", 0).SetState(ElementState.STATE_INCOMPLETE, 0, true);
                        areaTree.SetState(ElementState.STATE_INCOMPLETE, 0, true);
                    }
                }
                else if (level == 1)
                {
                    Element province = areaTree.Q(string.Format(":root > option[value='{0}']", provinceId));
                    if (province != null)
                    {
                        province.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty, true);
                        areaTree.SetState(ElementState.STATE_INCOMPLETE, 0, true);
                        // The province's cities are checked as well but get no p, so only the
                        // province counts as stored.
                        province.ForEach(element => element.SetState(ElementState.STATE_CHECKED, 0, true), ":root > option");
                    }
                }
                else if (level == 0)
                {
                    areaTree.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty, true);
                    areaTree.ForEach(element =>
                    {
                        element.SetState(ElementState.STATE_CHECKED, 0, true);
                        element.ForEach(childOption => childOption.SetState(ElementState.STATE_CHECKED, 0, true), ":root > option");
                    }, ":root > option");
                    // A level-0 row covers everything, so the remaining rows are not processed.
                    break;
                }
            }
        }

        [SelectChanged("#area_tree")]
        private void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {
            Element src = evt.Source;
            try
            {
                if (src.AttrInt("level", 0) == 1)
                {
                    int provinceId = src.AttrInt("value", 0);
                    // The province never gets loaded set here, so each selection re-reads its
                    // cities, but cities already marked loaded are skipped.
                    if (src.AttrInt("loaded", 0) == 0)
                    {
                        RowSet cities = LDB.Rows("select city_id,name from city where province_id = :province_id", provinceId);
                        foreach (Row city in cities)
                        {
                            object cityId = city["city_id"];
                            Element cityElement = src.Q(string.Format(":root > option[value='{0}']", cityId));
                            if (cityElement.AttrInt("loaded", 0) == 0)
                            {
                                RowSet districts = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                                foreach (Row district in districts)
                                {
                                    Element de = new Element("option", district["name"]);
                                    de.SetAttr("value", district["district_id"], true);
                                    de.SetAttr("level", "3", true);
                                    cityElement.Append(de, true);
                                }
                                // New districts take their city's state: all checked under a
                                // checked city, or, under a partial city, only those stored for
                                // this option, which also get p.
                                if (cityElement.GetState(ElementState.STATE_CHECKED))
                                {
                                    cityElement.ForEach(element => element.SetState(ElementState.STATE_CHECKED, 0, true), ":root > option");
                                }
                                else if (cityElement.GetState(ElementState.STATE_INCOMPLETE))
                                {
                                    RowSet rows = DB.Rows("setting.strategy.TradeReceiverArea.getDistrict", optionId, provinceId, cityId);
                                    foreach (Row row in rows)
                                    {
                                        int districtId = (int)row["district_id"];
                                        Element districtElement = cityElement.Q(string.Format(":root > option[value='{0}']", districtId));
                                        if (districtElement != null)
                                        {
                                            districtElement.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty, true);
                                        }
                                    }
                                }
                                // The loaded marker keeps later selections from appending the same
                                // districts again.
                                cityElement.SetAttr("loaded", "1", true);
                            }
                        }
                    }
                }
                if (src.AttrInt("level", 0) == 2)
                {
                    int cityId = src.AttrInt("value", 0);
                    // The province id comes from the enclosing option and is needed by the
                    // getDistrict query.
                    int provinceId = src.P("option", 0).AttrInt("value", 0);
                    if (src.AttrInt("loaded", 0) == 0)
                    {
                        RowSet districts = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                        foreach (Row district in districts)
                        {
                            Element de = new Element("option", district["name"]);
                            de.SetAttr("value", district["district_id"], true);
                            de.SetAttr("level", "3", true);
                            src.Append(de, true);
                        }
                        if (src.GetState(ElementState.STATE_CHECKED))
                        {
                            src.ForEach(element => element.SetState(ElementState.STATE_CHECKED, 0, true), ":root > option");
                        }
                        else if (src.GetState(ElementState.STATE_INCOMPLETE))
                        {
                            RowSet rows = DB.Rows("setting.strategy.TradeReceiverArea.getDistrict", optionId, provinceId, cityId);
                            foreach (Row row in rows)
                            {
                                int districtId = (int)row["district_id"];
                                Element districtElement = src.Q(string.Format(":root > option[value='{0}']", districtId));
                                if (districtElement != null)
                                {
                                    districtElement.SetState(ElementState.STATE_CHECKED, 0, true).SetAttr("p", string.Empty, true);
                                }
                            }
                        }
                        src.SetAttr("loaded", "1", true);
                    }
                }
			}
            catch (Exception)
            {
                // Any failure while loading becomes an AlertException with a fixed message; the
                // original exception is not passed on.
                throw new AlertException("地区异常");
            }
        }

        private bool OptionChanged(Element opt)
        {
            int state = 0;
            if (opt.GetState(ElementState.STATE_INCOMPLETE))
            {
                state = 2;
            }
            else if (opt.GetState(ElementState.STATE_CHECKED))
            {
                state = 1;
            }
            if (state == opt.AttrInt("org", 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears p on every ancestor option, recursing upward until no enclosing option is found;
        /// used after a node's own row is stored, so ancestors are no longer read as stored.
        /// </summary>
        private void RemoveParentP(Element opt)
        {
            Element p = opt.P("option", 0);
            if (p == null)
            {
                return;
            }
            p.RemoveAttr("p");
            RemoveParentP(p);
        }
        #endregion

        #region 选项确定或者取消
        [DblClickTR("#option_list")]
        private void DblClickOption()
        {
            // Double-click tags the selected row with edit; LostFocusOption removes the tag when
            // focus leaves a row, and nothing is written here.
            Element el = Q("#option_list").SelectedRow();
            if (el == null)
            {
                Alert("请选择要修改的选项", false);
                return;
            }
            el.SetAttr("edit", string.Empty);
        }

        [LostFocus("#option_list > tr")]
        private void LostFocusOption(Element el)
        {
            el.RemoveAttr("edit");
        }
        #endregion

        #region 选项操作
        /// <summary>
        /// 选项删除
        /// </summary>
        [Click("#btn_option_del")]
        private void DeleteOption()
        {
            // Deletes the selected option by rec_id after confirmation, then destroys the checked
            // rows; the tree still shows that option's areas until another row is selected.
            Element selected = Q("#option_list").SelectedRow();
            if (selected == null)
            {
                Alert("请选择选项", false);
                return;
            }
            if (!Confirm("确认删除选项？可能导致其他流程校验收件人地区存在问题"))
            {
                return;
            }
            int rec_id = selected.RecId();
            DB.Exec("setting.strategy.TradeReceiverArea.deleteOption", rec_id);
            Alert("删除成功", false);
            Q("#option_list").A(":root>tr:checked").ForEach(e => e.Destroy());
        }

        /// <summary>
        /// 选项添加
        /// </summary>
        [Click("#btn_option_new")]
        private void OnClickAddSpec()
        {
            // A template row is cloned into the list and its cells have DISABLED cleared; it
            // reaches the database only through OnClickSave.
            Q("#option_list_temp > tr").Clone().AppendTo(Q("#option_list")).
                ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "td");
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Writes the option name, then the difference between the tree and stored rows: a node
            // checked without p gets an insert, a node neither checked nor partial but with p gets
            // a delete, and p is moved to match.
            Element selected = Q("#option_list").SelectedRow();
            if (selected == null)
            {
                Alert("请选择选项", false);
                return;
            }
            // optionId is re-read from the row; a new row gives 0 until one of the inserts below
            // returns an id.
            optionId = selected.RecId();
            Element areaTree = Q("#area_tree > option:first-child");
            string name = selected.Field("option_name").StringValue;
            if (string.IsNullOrEmpty(name))
            {
                Alert("请填写选项名称", false);
                return;
            }
            // Names over 100 characters are rejected before anything is written.
            if (name.Length > 100)
            {
                Alert("名称过长，请修改名称", false);
                return;
            }
            // Only rows tagged changed get their name updated.
            if (selected.AttrExists("changed"))
            {
                DB.Exec("setting.strategy.TradeReceiverArea.updateOption", new { rec_id = optionId, option_name = name });
            }
            // Nothing is selected: if the option-wide row was stored it is deleted and the save
            // ends; otherwise a new option is created first so later calls have an id.
            if (!areaTree.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
            {
                if (areaTree.AttrExists("p"))
                {
                    DB.Exec("setting.strategy.TradeReceiverArea.delete", new { option_id = optionId, province_id = 0, city_id = 0, district_id = 0 });
                    areaTree.RemoveAttr("p");
                    Alert("保存成功", false);
                    return;
                }
                if (optionId == 0)
                {
                    optionId = (int)DB.Call("setting.strategy.TradeReceiverArea.insertOption", new { option_name = name });
                    // The insert stores the name, so the changed tag is dropped and the new id is
                    // written to the row.
                    selected.RemoveAttr("changed");
                    selected.SetAttr("rec_id", optionId);
                }
            }
            // Everything checked and not yet stored as such: one row with province, city and
            // district 0 is inserted, all lower p markers are cleared, the root takes p, and the
            // per-province walk is skipped.
            if (areaTree.GetState(ElementState.STATE_CHECKED) && !areaTree.AttrExists("p"))
            {
                optionId = (int)DB.Call("setting.strategy.TradeReceiverArea.insert", new { option_id = optionId, province_id = 0, city_id = 0, district_id = 0, option_name = name });
                selected.SetAttr("rec_id", optionId);
                areaTree.ForEach(e => e.RemoveAttr("p"), "option[p]");
                areaTree.SetAttr("p", string.Empty);
                Alert("保存成功", false);
                return;
            }
            // Provinces are walked from child index 1, cities also from index 1, districts from
            // index 0.
            for (int i = 1; i < areaTree.ChildrenCount; i++)
            {
                Element province = areaTree.Child(i);
                int provinceId = province.Attr("value").ToInteger();
                // Example: a province stored whole (p) and now unchecked is neither CHECKED nor
                // INCOMPLETE, so its row with city 0 and district 0 is deleted and p removed.
                if ((!province.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                    && province.AttrExists("p"))
                {
                    DB.Exec("setting.strategy.TradeReceiverArea.delete", new { option_id = optionId, province_id = provinceId, city_id = 0, district_id = 0 });
                    province.RemoveAttr("p");
                }
                // A fully checked province needs one row; its cities and districts are not
                // visited, and their p markers and those of its ancestors are cleared.
                if (province.GetState(ElementState.STATE_CHECKED))
                {
                    if (!province.AttrExists("p"))
                    {
                        // The insert returns the option id, which replaces optionId for the rest
                        // of the save.
                        optionId = (int)DB.Call("setting.strategy.TradeReceiverArea.insert", new { option_id = optionId, province_id = provinceId, city_id = 0, district_id = 0, option_name = name });
                        province.ForEach(e => e.RemoveAttr("p"), "option[p]");
                        RemoveParentP(province);
                        province.SetAttr("p", string.Empty);
                    }
                }
                else
                {
                    // A partial or unchecked province is handled city by city with the same rules.
                    for (int j = 1; j < province.ChildrenCount; j++)
                    {
                        Element city = province.Child(j);
                        int cityId = city.Attr("value").ToInteger();
                        if ((!city.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE)) && city.AttrExists("p"))
                        {
                            DB.Exec("setting.strategy.TradeReceiverArea.delete", new { option_id = optionId, province_id = provinceId, city_id = cityId, district_id = 0 });
                            city.RemoveAttr("p");
                        }
                        // A city restored from district rows (q) and now cleared gets the same
                        // city-level delete call, and q is removed.
                        if ((!city.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE)) && city.AttrExists("q"))
                        {
                            DB.Exec("setting.strategy.TradeReceiverArea.delete", new { option_id = optionId, province_id = provinceId, city_id = cityId, district_id = 0 });
                            city.RemoveAttr("q");
                        }
                        if (city.GetState(ElementState.STATE_CHECKED))
                        {
                            if (!city.AttrExists("p"))
                            {
                                optionId = (int)DB.Call("setting.strategy.TradeReceiverArea.insert", new { option_id = optionId, province_id = provinceId, city_id = cityId, district_id = 0, option_name = name });
                                city.ForEach(e => e.RemoveAttr("p"), "option[p]");
                                RemoveParentP(city);
                                city.SetAttr("p", string.Empty);
                            }
                        }
                        else
                        {
                            // Districts exist only for cities already loaded by OnDisplayDistrict;
                            // for any other city this loop does nothing.
                            for (int k = 0; k < city.ChildrenCount; k++)
                            {
                                Element district = city.Child(k);
                                int districtId = district.Attr("value").ToInteger();
                                if ((!district.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                                    && district.AttrExists("p"))
                                {
                                    DB.Exec("setting.strategy.TradeReceiverArea.delete", new { option_id = optionId, province_id = provinceId, city_id = cityId, district_id = districtId });
                                    district.RemoveAttr("p");
                                }
                                // Example: checking one more district under a partial city inserts
                                // a row with that district_id, sets p on the district and clears p
                                // on its city, province and root.
                                if (district.GetState(ElementState.STATE_CHECKED) && !district.AttrExists("p"))
                                {
                                    optionId = (int)DB.Call("setting.strategy.TradeReceiverArea.insert", new { option_id = optionId, province_id = provinceId, city_id = cityId, district_id = districtId, option_name = name });
                                    RemoveParentP(district);
                                    district.SetAttr("p", string.Empty);
                                }
                            }
                        }
                    }
                }
            }
            // Written last so a row that started with rec_id 0 keeps the id returned by the
            // inserts.
            selected.SetAttr("rec_id", optionId);
            Alert("保存成功", false);
        }
        #endregion

        #region 导入导出
        [Click("[import_code='trade_receiver_area'] button")]
		private void OnImport(Element btn)
        {
            // The import overwrites existing data after confirmation, then the option list is
            // reloaded; the tree is not rebuilt.
            if (!Confirm("导入操作将覆盖原有数据，是否继续？"))
                return;
            Q("[import_code='trade_receiver_area']").Import();
            Q("#option_list").DbRefresh();
        }
        [Click("[import_code='trade_receiver_area_update'] button")]
        private void OnUpdateImport(Element btn)
        {
            // The update import runs without a confirmation prompt and also reloads the list.
            Q("[import_code='trade_receiver_area_update']").Import();
            Q("#option_list").DbRefresh();
        }

        #endregion
    }
}
