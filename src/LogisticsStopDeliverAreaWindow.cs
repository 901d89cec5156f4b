/*
 * Builds a window for configuring the areas where a chosen logistics carrier stops delivering,
 * shown as a province/city/district option tree. Selecting a carrier row rebuilds the tree via
 * LoadArea, then checks or partly checks options from the saved levels; districts are appended
 * lazily when a province or city is selected. The tree's checked states plus the "p", "q" and "c"
 * attributes drive OnClickSave, which compares them to issue delete and insert calls, then
 * OnSaveStreets writes street text. streetMap holds street text keyed by city or district id and
 * is shared by loading, editing and saving. Two parameter classes and a copy dialog support
 * copying and update-import.
 */
using Htmlayout;
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
        View = "setting/logistics/logistics_stop_deliver_area.html",
        Title = "物流停发区域",
        Style = Style.WS_OVERLAPPED,
        Width = 900,
        Height = 540
        )]
    class LogisticsStopDeliverAreaWindow : BaseWindow<object>
    {
        /// <summary>
        /// Id of the checked carrier row; 0 means none is selected, which the save, copy, clear and
        /// export handlers reject before touching the database.
        /// </summary>
        private int logisticsId;
        private string logisticsName;
        /// <summary>
        /// Last city or district option selected in the tree; OnCountyChange and streetsProcess use
        /// its level and value, so a city or district must have been selected before the street
        /// field loses focus.
        /// </summary>
        private Element selectOption;
        /// <summary>
        /// Street text keyed by the numeric value of a city or district option. Entries are filled
        /// with Add, which throws on a duplicate key, so callers remove a key first or start from a
        /// fresh dictionary.
        /// </summary>
        private Dictionary<int, string> streetMap = new Dictionary<int, string>();

        public LogisticsStopDeliverAreaWindow()
        {
        }

        /// <summary>
        /// Restores the saved inherit setting, then builds the tree and selects the third row of
        /// the carrier list.
        /// </summary>
        protected override void OnLoad()
        {
            var inhert = DB.Call("setting.SysSetting.get", "logistics_stop_area_use_sys_data");
            if (inhert != null)
            {
                Q("#inherit").SetValue(inhert);
            }
            LoadArea();
            // Marking the row checked and current before calling OnClickSelectLogistics matters,
            // because that handler looks up the checked row to find the carrier.
            Element tr = Q("#logistics_list > tr:nth-child(3)");
            if(tr != null)
            {
                tr.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, ElementState.STATE_NONE, true);
                OnClickSelectLogistics();
            }
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Clears and rebuilds the whole area tree: provinces, then cities under them, with cities
        /// that have saved street text marked. Districts are not built here; OnDisplayDistrict
        /// appends them on demand.
        /// </summary>
        private void LoadArea()
        {
            Element tree_root = Q("#area_tree > option:first-child");
            // Destroys every province option below the root so a second call does not duplicate
            // them.
            tree_root.A(":root > option").ForEach(e =>
            {
                e.Destroy(true, true);
            });
            // Resets the root's saved marker and checked/incomplete state so nothing from the
            // previous carrier carries over.
            tree_root.RemoveAttr("p", true);
            tree_root.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE, true);

            RowSet provinces = LDB.Rows("select province_id,name from province");
            foreach (Row province in provinces)
            {
                Element o = new Element("option", province["name"]);
                o.SetAttr("value", province["province_id"], true);
                o.SetAttr("level", "1", true);
                o.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_NONE, true);
                tree_root.Append(o, true);
            }

            // Street rows are fetched for the current logisticsId, so that field must be set
            // before this runs; streetMap must be empty or Add will throw on a repeated city id.
            RowSet streets = DB.Rows("setting.strategy.LogisticsStopDeliverArea.getAllCityWithStreets", this.logisticsId);
            foreach (Row street in streets)
            {
                int cityId = street["city_id"].ToInteger();
                string sts = (string)street["streets"];
                streetMap.Add(cityId, sts);
            }

            // Cities are ordered by province_id so the parent lookup below runs once per province
            // instead of once per city.
            RowSet cities = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            // Holds the province id whose option is in parent; starting at 0 forces a lookup on
            // the first city. For example, cities with province ids 11, 11, 12 trigger lookups at
            // the first and third rows only.
            int index = 0;
            Element parent = null;
            foreach (Row city in cities)
            {
                int provinceId = (int)city["province_id"];
                int cityId = (int)city["city_id"];
                string name = (string)city["name"];
                if (index != provinceId)
                {
                    parent = tree_root.Q($":root > option[value='{provinceId}']");
                    index = provinceId;
                }
                Element o = new Element("option", name);
                o.SetAttr("value", cityId, true);
                o.SetAttr("level", "2", true);
                o.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_NONE, true);
                if (this.streetMap.ContainsKey(cityId))
                {
                    // Cities with saved streets get "streetcolor" and "c"; OnSaveStreets later
                    // requires "c" to write street rows.
                    o.SetAttr("streetcolor", string.Empty).SetAttr("c", string.Empty);
                }
                parent.Append(o, true);
            }
            tree_root.SetState(ElementState.STATE_EXPANDED, ElementState.STATE_NONE, true);
        }

        /// <summary>
        /// Reloads the tree for the checked carrier and marks options from its saved stop levels: 0
        /// the whole tree, 1 a province, 2 a city, 3 part of a city.
        /// </summary>
        [ClickTR("#logistics_list")]
        private void OnClickSelectLogistics()
        {
            // Disables and clears the street field, since no city or district is selected after a
            // reload.
            Q("#street").SetAttr("disabled");
            Q("#street").SetValue(string.Empty);
            Element current = Q("#logistics_list>tr:checked");
            if (current == null) return;
            logisticsId = current.RecId();
            logisticsName = current.Field("logistics_name").Text;
            // A fresh map is needed before LoadArea, whose Add calls would throw on keys left from
            // the previous carrier.
            streetMap = new Dictionary<int, string>();
            // Provinces already stored as fully stopped; later rows for such a province are
            // skipped. Rows for that province that came before its level 1 row have already been
            // applied.
            List<int> exsitProvince = new List<int>();
            LoadArea();
            Element tree_root = Q("#area_tree > option:first-child");
            RowSet se = DB.Rows("setting.strategy.LogisticsStopDeliverArea.getLevel", logisticsId);
            foreach (Row s in se)
            {
                int provinceId = s["province_id"].ToInteger();
                int cityId = s["city_id"].ToInteger();
                int lev = s["level"].ToInteger();
                if (exsitProvince.Contains(provinceId)) continue;
                if (lev == 1) exsitProvince.Add(provinceId);
                // A level 3 row means only some districts of the city are saved, so the city, its
                // province and the root become incomplete, and "q" records that the city has saved
                // district rows.
                if (lev == 3)
                {
                    Element o = tree_root.Q($":root > option[value='{provinceId}'] > option[value='{cityId}']");
                    if(o != null)
                    {
                        o.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_NONE, true).SetAttr("q");
                        o.P("option", 0).SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_NONE, true);
                        tree_root.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_NONE, true);
                    }
                }
                else if (lev == 2)
                {
                    Element o = tree_root.Q($":root > option[value='{provinceId}'] > option[value='{cityId}']");
                    if(o != null)
                    {
                        o.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("p");
                        o.P("option", 0).SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_NONE, true);
                        tree_root.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_NONE, true);
                    }
                }
                else if (lev == 1)
                {
                    Element o = tree_root.Q($":root > option[value='{provinceId}']");
                    if(o != null)
                    {
                        o.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("p");
                        tree_root.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_NONE, true);
                        o.ForEach(element =>
                        {
                            element.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                        }, ":root > option");
                    }
                }
                else if (lev == 0)
                {
                    tree_root.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("p");
                    tree_root.ForEach(provinceOption =>
                    {
                        provinceOption.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                        provinceOption.ForEach(cityOption =>
                        {
                            cityOption.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                        }, ":root > option");
                    }, ":root > option");
                    break;
                }
            }
        }

        /// <summary>
        /// Handles selection in the area tree by level: provinces and cities lazily get their
        /// district options and saved checks, cities and districts load their street text into the
        /// street field, and clearing a check under a city or district empties its street text.
        /// </summary>
        [SelectChanged("#area_tree")]
        private void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {
            Element opt = evt.Source;
            try
            {
                if (opt.AttrInt("level", 0) == 1)
                {
                    int province_id = opt.AttrInt("value", 0);
                    // The per-city "loaded" flag set below keeps districts from being appended
                    // twice when the same province is selected again.
                    if (opt.AttrInt("loaded", 0) == 0)
                    {
                        RowSet cities = LDB.Rows("select city_id,name from city where province_id = :province_id", province_id);
                        foreach (Row city in cities)
                        {
                            object city_id = city["city_id"];
                            Element ci = opt.Q($":root > option[value='{city_id}']");
                            if (ci.AttrInt("loaded", 0) == 0)
                            {
                                RowSet districts = LDB.Rows("select district_id,name from district where city_id=:city_id", city_id);
                                foreach (Row district in districts)
                                {
                                    Element o = new Element("option", district["name"]);
                                    o.SetAttr("value", district["district_id"]);
                                    o.SetAttr("level", "3");
                                    ci.Append(o, true);
                                }
                                // A fully checked city checks all its new districts, then marks
                                // only those with saved non-empty street text.
                                if (ci.GetState(ElementState.STATE_CHECKED))
                                {
                                    ci.ForEach(element =>
                                    {
                                        element.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                                    }, ":root > option");
                                    RowSet districtLs = DB.Rows("setting.strategy.LogisticsStopDeliverArea.getDistrict", logisticsId, province_id, city_id);
                                    foreach (Row dis in districtLs)
                                    {
                                        int disId = (int)dis["district_id"];
                                        string sts = (string)dis["streets"];
                                        Element d = ci.Q($":root > option[value='{disId}']");
                                        if(d != null && !string.IsNullOrEmpty(sts))
                                        {
                                            d.SetAttr("streetcolor", string.Empty).SetAttr("c", string.Empty);
                                            streetMap.Add(disId, sts);
                                        }
                                    }
                                }
                                else if (ci.GetState(ElementState.STATE_INCOMPLETE))
                                {
                                    RowSet districtLs = DB.Rows("setting.strategy.LogisticsStopDeliverArea.getDistrict", logisticsId, province_id, city_id);
                                    foreach (Row dis in districtLs)
                                    {
                                        int disId = (int)dis["district_id"];
                                        string sts = (string)dis["streets"];
                                        Element d = ci.Q($":root > option[value='{disId}']");
                                        if (d != null)
                                        {
                                            d.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("p");
                                            if (!string.IsNullOrEmpty(sts))
                                            {
                                                d.SetAttr("streetcolor", string.Empty).SetAttr("c", string.Empty);
                                                streetMap.Add(disId, sts);
                                            }
                                        }
                                    }
                                }
                                ci.SetAttr("loaded", "1", true);
                            }
                        }
                    }
                    // A province has no street text of its own, so the street field is disabled.
                    Q("#street").SetAttr("disabled");
                    Q("#street").SetValue(string.Empty);
                }
                if (opt.AttrInt("level", 0) == 2)
                {
                    int city_id = opt.AttrInt("value", 0);
                    // province_id is read from the option above the city and passed with city_id
                    // to getDistrict.
                    int province_id = opt.P("option", 0).AttrInt("value", 0);
                    if (opt.AttrInt("loaded", 0) == 0)
                    {
                        RowSet districts = LDB.Rows("select district_id,name from district where city_id=:city_id", city_id);
                        foreach (Row district in districts)
                        {
                            Element o = new Element("option", district["name"]);
                            o.SetAttr("value", district["district_id"], true);
                            o.SetAttr("level", "3", true);
                            opt.Append(o, true);
                        }
                        if (opt.GetState(ElementState.STATE_CHECKED))
                        {
                            opt.ForEach(element =>
                            {
                                element.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                            }, ":root > option");
                            RowSet districtLs = DB.Rows("setting.strategy.LogisticsStopDeliverArea.getDistrict", logisticsId, province_id, city_id);
                            foreach (Row dis in districtLs)
                            {
                                int disId = (int)dis["district_id"];
                                string sts = (string)dis["streets"];
                                Element d = opt.Q($":root > option[value='{disId}']");
                                if(d != null && !string.IsNullOrEmpty(sts))
                                {
                                    d.SetAttr("streetcolor", string.Empty).SetAttr("c", string.Empty);
                                    streetMap.Add(disId, sts);
                                }
                            }
                        }
                        else if (opt.GetState(ElementState.STATE_INCOMPLETE))
                        {
                            RowSet districtLs = DB.Rows("setting.strategy.LogisticsStopDeliverArea.getDistrict", logisticsId, province_id, city_id);
                            foreach (Row dis in districtLs)
                            {
                                int disId = (int)dis["district_id"];
                                string sts = (string)dis["streets"];
                                Element d = opt.Q($":root > option[value='{disId}']");
                                if (d != null)
                                {
                                    d.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("p");
                                    if (!string.IsNullOrEmpty(sts))
                                    {
                                        d.SetAttr("streetcolor", string.Empty).SetAttr("c", string.Empty);
                                        streetMap.Add(disId, sts);
                                    }
                                }
                            }
                        }
                        opt.SetAttr("loaded", "1", true);
                    }

                    // The street field is editable only while the selected city is checked; its
                    // text comes from streetMap, or "" when the id has no entry.
                    if (opt.GetState(ElementState.STATE_CHECKED))
                    {
                        Q("#street").RemoveAttr("disabled");
                        Q("#street").SetValue(this.streetMap.GetValue(opt.AttrInt("value", 0), string.Empty));
                    }
                    else
                    {
                        Q("#street").SetAttr("disabled");
                        Q("#street").SetValue(string.Empty);
                    }
                    // Remembered so that leaving the street field writes the text to this option.
                    selectOption = opt;
                }
                if (opt.AttrInt("level", 0) == 3)
                {
                    if (opt.GetState(ElementState.STATE_CHECKED))
                    {
                        Q("#street").RemoveAttr("disabled");
                        Q("#street").SetValue(this.streetMap.GetValue(opt.AttrInt("value", 0), string.Empty));
                    }
                    else
                    {
                        Q("#street").SetAttr("disabled");
                        Q("#street").SetValue(string.Empty);
                    }
                    selectOption = opt;
                }
                // Level 0 here means the source has no level attribute. When its parent city or
                // district is not checked, the parent's street text is set to "" (kept as a key,
                // not dropped), and for a city each child district's entry is cleared too.
                if(opt.AttrInt("level", 0) == 0 && opt.Parent.AttrInt("level", 0) != 0 && !opt.Parent.GetState(ElementState.STATE_CHECKED))
                {
                    Q("#street").SetAttr("disabled");
                    Q("#street").SetValue(string.Empty);
                    opt.Parent.RemoveAttr("streetcolor");
                    streetMap.Remove(opt.Parent.AttrInt("value", 0));
                    streetMap.Add(opt.Parent.AttrInt("value", 0), string.Empty);
                    if (opt.Parent.AttrInt("level", 0) == 2)
                    {
                        foreach (Element child in opt.Parent.Children)
                        {
                            child.RemoveAttr("streetcolor");
                            streetMap.Remove(child.AttrInt("value", 0));
                            streetMap.Add(child.AttrInt("value", 0), string.Empty);
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw new AlertException("地区异常");
            }
        }

        /// <summary>
        /// Writes the trimmed text of the street field to the selected option when the field loses
        /// focus.
        /// </summary>
        [LostFocus("#street")]
        private void OnCountyChange(Element e)
        {
            string street = Q("#street").StringValue.Trim();
            Element root = Q("#area_tree > option:first-child");
            int level = selectOption.AttrInt("level", 0);
            root.ForEach(provinceOption =>
            {
                provinceOption.ForEach(cityOption =>
                {
                    // City options are compared only when a city is selected; district options are
                    // always compared.
                    if (level == 2)
                    {
                        // The return leaves only the current lambda, so iteration continues over
                        // the remaining options.
                        if (streetsProcess(cityOption, street)) return;
                    }
                    cityOption.ForEach(districtOption =>
                    {
                        if (streetsProcess(districtOption, street)) return;
                    }, ":root > option");
                }, ":root > option");
            }, ":root > option");
        }

        /// <summary>
        /// Returns true when e has the same numeric value as selectOption, after setting "c" on it
        /// so OnSaveStreets will write it. Non-empty text sets "streetcolor" and replaces the map
        /// entry; empty text removes "streetcolor" and stores "".
        /// </summary>
        private bool streetsProcess(Element e, string street)
        {
            if (e.Attr("value").ToInteger() == selectOption.AttrInt("value", 0))
            {
                e.SetAttr("c", string.Empty);
                if (!string.IsNullOrEmpty(street))
                {
                    e.SetAttr("streetcolor", string.Empty);
                    streetMap.Remove(selectOption.AttrInt("value", 0));
                    streetMap.Add(selectOption.AttrInt("value", 0), street);
                }
                else
                {
                    e.RemoveAttr("streetcolor");
                    streetMap.Remove(selectOption.AttrInt("value", 0));
                    streetMap.Add(selectOption.AttrInt("value", 0), string.Empty);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Encodes the option's state as 0 unchecked, 1 checked or 2 incomplete, with incomplete
        /// taking precedence, and compares it to its "org" attribute. For example, an incomplete
        /// option with org="2" yields false, and a checked one with no org yields true.
        /// </summary>
        private bool OptionChanged(Element opt)
        {
            int checkState = 0;
            if (opt.GetState(ElementState.STATE_INCOMPLETE))
            {
                checkState = 2;
            }
            else if (opt.GetState(ElementState.STATE_CHECKED))
            {
                checkState = 1;
            }
            if (checkState == opt.AttrInt("org", 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recursively clears "p" from each option reached by P("option", 0) until that returns
        /// null, so a saved ancestor marker does not outlive a save made at a lower level.
        /// </summary>
        private void RemoveParentP(Element opt)
        {
            Element parent = opt.P("option", 0);
            if (parent == null) return;
            parent.RemoveAttr("p");
            RemoveParentP(parent);
        }

        /// <summary>
        /// Compares the tree with the "p" saved markers and issues delete and insert calls
        /// top-down, so a level saved as a whole is written once, not per child.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if(logisticsId == 0)
            {
                this.Alert("请选择物流公司");
                return;
            }
            Element tree_root = Q("#area_tree > option:first-child");
            // The root fails the checked/incomplete test yet is marked saved, so the whole-country
            // row (all ids 0) is deleted.
            if (!tree_root.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && tree_root.AttrExists("p"))
            {
                DB.Exec("setting.strategy.LogisticsStopDeliverArea.delete", new { logisticsId = this.logisticsId, province_id = 0, city_id = 0, district_id = 0, logisticsName = logisticsName });
                tree_root.RemoveAttr("p");
                this.Alert("保存成功");
            }
            else if (tree_root.GetState(ElementState.STATE_CHECKED) && !tree_root.AttrExists("p"))
            {
                DB.Exec("setting.strategy.LogisticsStopDeliverArea.insert", new { logisticsId = this.logisticsId, province_id = 0, city_id = 0, district_id = 0, logisticsName }); tree_root.ForEach(e =>
                {
                    e.RemoveAttr("p");
                }, "option[p]");
                tree_root.SetAttr("p");
                this.Alert("保存成功");
            }
            else
            {
                // Starts at index 1, so the root's first child is not visited as a province.
                for (int i = 1; i < tree_root.ChildrenCount; i++)
                {
                    Element province = tree_root.Child(i);
                    int provinceId = province.Attr("value").ToInteger();
                    // A province no longer checked or incomplete but marked saved has its province
                    // row deleted.
                    if (!province.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && province.AttrExists("p"))
                    {
                        DB.Exec("setting.strategy.LogisticsStopDeliverArea.delete", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = 0, district_id = 0, logisticsName = logisticsName });
                        province.RemoveAttr("p");
                    }
                    if (province.GetState(ElementState.STATE_CHECKED))
                    {
                        if (!province.AttrExists("p"))
                        {
                            DB.Exec("setting.strategy.LogisticsStopDeliverArea.insert", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = 0, district_id = 0, logisticsName = logisticsName });
                            province.ForEach(e =>
                            {
                                e.RemoveAttr("p");
                            }, "option[p]");
                            // The new province row replaces finer saved rows below it and clears
                            // "p" on the options above it.
                            RemoveParentP(province);
                            province.SetAttr("p");
                        }
                    }
                    else 
                    {
                        // Starts at index 1, so the province's first child is not visited as a
                        // city.
                        for (int j = 1; j < province.ChildrenCount; j++)
                        {
                            Element city = province.Child(j);
                            int cityId = city.Attr("value").ToInteger();
                            if (!city.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                            {
                                // Deletes the city row if the city was saved as whole ("p"), and
                                // also if it held saved district rows ("q"); both use the same
                                // delete call keyed by the city id.
                                if (city.AttrExists("p"))
                                {
                                    DB.Exec("setting.strategy.LogisticsStopDeliverArea.delete", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = 0, logisticsName = logisticsName });
                                    city.RemoveAttr("p");
                                }
                                if (city.AttrExists("q"))
                                {
                                    DB.Exec("setting.strategy.LogisticsStopDeliverArea.delete", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = 0, logisticsName = logisticsName });
                                    city.RemoveAttr("q");
                                }
                            }
                            if (city.GetState(ElementState.STATE_CHECKED))
                            {
                                // Cities marked "c" are skipped here because OnSaveStreets writes
                                // them with their street text.
                                if (!city.AttrExists("p") && !city.AttrExists("c"))
                                {
                                    DB.Exec("setting.strategy.LogisticsStopDeliverArea.insert", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = 0, logisticsName = logisticsName });
                                    city.ForEach(e =>
                                    {
                                        e.RemoveAttr("p");
                                    }, "option[p]");
                                    RemoveParentP(city);
                                    city.SetAttr("p");
                                }
                            }
                            else
                            {
                                // Districts are visited from index 0, unlike provinces and cities.
                                for (int k = 0; k < city.ChildrenCount; k++)
                                {
                                    Element district = city.Child(k);
                                    int district_id = district.Attr("value").ToInteger();
                                    if (!district.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) && district.AttrExists("p"))
                                    {
                                        DB.Exec("setting.strategy.LogisticsStopDeliverArea.delete", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = district_id, logisticsName = logisticsName });
                                        district.RemoveAttr("p");
                                    }
                                    // Inserts a district row only when newly checked and without
                                    // street text, and clears "p" above it.
                                    if (district.GetState(ElementState.STATE_CHECKED) && !district.AttrExists("p") && !district.AttrExists("c"))
                                    {
                                        DB.Exec("setting.strategy.LogisticsStopDeliverArea.insert", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = district_id, logisticsName = logisticsName });
                                        RemoveParentP(district);
                                        district.SetAttr("p");
                                    }
                                }
                            }
                        }
                    }
                }
                // Street rows are written after the level rows so the "c" markers set during
                // editing are acted on.
                OnSaveStreets();
                this.Alert("保存成功");
            }
        }

        /// <summary>
        /// Writes street rows for each checked city or district that is marked "c" and has a
        /// streetMap entry; is_check is 1 when the option above it is checked.
        /// </summary>
        private void OnSaveStreets()
        {
            Element tree_root = Q("#area_tree > option:first-child");
            for (int i = 1; i < tree_root.ChildrenCount; i++)
            {
                Element province = tree_root.Child(i);
                int provinceId = province.Attr("value").ToInteger();
                // Uses the same starting indexes as OnClickSave: 1 for provinces and cities, 0 for
                // districts.
                for (int j = 1; j < province.ChildrenCount; j++)
                {
                    Element city = province.Child(j);
                    int cityId = city.Attr("value").ToInteger();
                    if (city.GetState(ElementState.STATE_CHECKED) && city.AttrExists("c") && this.streetMap.ContainsKey(cityId))
                    {
                        DB.Exec("setting.strategy.LogisticsStopDeliverArea.insertWithStreet", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = 0, streets = this.streetMap.GetValue(cityId, string.Empty), logisticsName = logisticsName, is_check = city.Parent.GetState(ElementState.STATE_CHECKED) ? 1 : 0 });
                        city.SetAttr("c", string.Empty);
                    }
                    for (int k = 0; k < city.ChildrenCount; k++)
                    {
                        Element district = city.Child(k);
                        int districtId = district.Attr("value").ToInteger();
                        if (district.GetState(ElementState.STATE_CHECKED) && district.AttrExists("c") && this.streetMap.ContainsKey(districtId))
                        {
                            DB.Exec("setting.strategy.LogisticsStopDeliverArea.insertWithStreet", new { logisticsId = this.logisticsId, province_id = provinceId, city_id = cityId, district_id = districtId, streets = this.streetMap.GetValue(districtId, string.Empty), logisticsName = logisticsName, is_check = district.Parent.GetState(ElementState.STATE_CHECKED) ? 1 : 0 });
                            district.SetAttr("c", string.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the copy dialog with IsSys false, so the copy starts from the selected carrier's
        /// own rows.
        /// </summary>
        [Click("#btn_copy")]
        private void OnClickCopy()
        {
            if (logisticsId == 0)
            {
                this.Alert("请选择物流公司");
                return;
            }
            var param = new LogistcsStopDeliverAreaCopyParam { LogisticsId = logisticsId, LogisticsName = logisticsName, IsSys = false };
            var ret = this.DoModal<LogistcsStopDeliverAreaCopyWindow, LogistcsStopDeliverAreaCopyParam>(null, param, null);
            if (ret == IDOK)
            {
                this.Alert("复制成功");
            }
        }

        /// <summary>
        /// After confirmation, clears all rows for the carrier, then reloads the tree so checks and
        /// streetMap reflect the empty state.
        /// </summary>
        [Click("#btn_clear")]
        private void OnClickClear()
        {
            if (logisticsId == 0)
            {
                this.Alert("请选择物流公司");
                return;
            }
            if(!this.Confirm("您将清除" + logisticsName + "已配置的全部数据，是否继续？"))
            {
                return;
            }
            DB.Exec("setting.strategy.LogisticsStopDeliverArea.clear", logisticsId, logisticsName);
            OnClickSelectLogistics();
            this.Alert("清空成功");
        }

        /// <summary>
        /// After confirmation, imports for the current carrier and reloads the tree with the new
        /// data.
        /// </summary>
        [Click("[import_code='logistics_stop_deliver_area'] button")]
        private void OnImport(Element btn)
        {
            if(!Confirm("导入操作将覆盖原有数据，是否继续？"))
            {
                return;
            }
            Q("[import_code='logistics_stop_deliver_area']").Import(logisticsId, logisticsName);
            OnClickSelectLogistics();
        }

        /// <summary>
        /// Reads logisticsList from the same param instance after the dialog closes and imports it
        /// on IDOK; the tree is reloaded whether or not the dialog returned IDOK.
        /// </summary>
        [Click("[import_code='logistics_stop_deliver_area_update'] button")]
        private void OnUpdateImport(Element btn)
        {
            var param = new LogistcsStopDeliverAreaUpdateImportParam { LogisticsId = logisticsId };
            var ret = this.DoModal<LogistcsStopDeliverAreaUpdateImportWindow, LogistcsStopDeliverAreaUpdateImportParam>(null, param, null);
            if (ret == IDOK)
            {
                Q("[import_code='logistics_stop_deliver_area_update']").Import(param.logisticsList);
            }
            OnClickSelectLogistics();
        }

        [Click(".btn_sys_area")]
        private void OnClickSysArea()
        {
            this.DoModal<LogisticsSysStopDeliverAreaWindow, object>(null, null, null);
        }

        /// <summary>
        /// Stores the inherit choice under the same setting key that OnLoad reads.
        /// </summary>
        [SelectChanged("#inherit")]
        private void OnInheritChange(Element e)
        {
            DB.Call("setting.SysSetting.set", "logistics_stop_area_use_sys_data", Q("#inherit").GetValue(), "system");
        }

        /// <summary>
        /// Exports the selected carrier's stop areas; rejects the request when no carrier row is
        /// selected.
        /// </summary>
        [Click("#stop_area_export")]
        private void OnClickStopAreaExport()
        {
            if (logisticsId == 0)
            {
                this.Alert("请选择物流公司");
                return;
            }
            this.ExportBySQL("setting.strategy.LogisticsStopDeliverArea.stopAreaExport",false, logisticsId);
        }
    }

    /// <summary>
    /// Parameters for the copy dialog; LogisticsType, LogisticsTypeName and HisDate are read only
    /// when IsSys is true, and Title overrides the window title when non-empty.
    /// </summary>
    public class LogistcsStopDeliverAreaCopyParam
    {
        public int LogisticsId;
        public string LogisticsName;
        public int LogisticsType;
        public string LogisticsTypeName;
        public string HisDate;
        public bool IsSys;
        public string Title;
    }

    [WindowAttribute(
        View = "setting/logistics/logistics_stop_deliver_area_copy.html",
        Title = "复制到其他物流",
        Width = 300,
        Height = 640
        )]
    class LogistcsStopDeliverAreaCopyWindow : BaseWindow<LogistcsStopDeliverAreaCopyParam>
    {

        public LogistcsStopDeliverAreaCopyWindow()
        {
        }

        protected override void OnLoad()
        {
            if(!string.IsNullOrEmpty(args.Title))
            {
                SetTitle(args.Title);
            }
        }

        /// <summary>
        /// Collects checked rows, skipping the first two children of the list, and copies to them
        /// either the system rows for a carrier type (IsSys) or one carrier's rows, then closes
        /// with IDOK. If no row is checked it returns without closing.
        /// </summary>
        [DblClickTR("#logistics_list")]
        [Click("#btn_save")]
        private void OnClick()
        {
            Element tr1 = Q("#logistics_list");
            int trCount = tr1.ChildrenCount;
            List<int> Ids = new List<int>();
            List<string> logisticsNames = new List<string>();
            for (int i = 2; i < trCount; i++)
            {
                if (tr1.Child(i).Q("widget").BoolValue)
                {
                    Ids.Add(tr1.Child(i).RecId());
                    logisticsNames.Add(tr1.Child(i).Field("logistics_name").Text);
                }
            }

            if (Ids.Count <= 0) return;
            // Target carrier names are joined with "、" into one string passed to the copy call.
            string logisticsName = string.Join("、", logisticsNames.ToArray());
            if (args.IsSys)
            {
                DB.Exec("setting.strategy.LogisticsSysStopDeliverArea.copy", args.LogisticsType, Ids, args.LogisticsTypeName, logisticsName, args.HisDate);
            }
            else
            {
                DB.Exec("setting.strategy.LogisticsStopDeliverArea.copy", args.LogisticsId, Ids, args.LogisticsName, logisticsName);
            }
            EndDialog(IDOK);
        }
    }

    /// <summary>
    /// Parameters for the update-import dialog; after the dialog closes, the main window imports
    /// logisticsList from this instance.
    /// </summary>
    public class LogistcsStopDeliverAreaUpdateImportParam
    {
        public int LogisticsId;
        public System.Collections.IList logisticsList;
    }
}
