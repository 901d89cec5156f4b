/*
 * Builds a three-level province, city and district checkbox tree in a dialog, restores an earlier
 * selection and a set of locked entries, and writes the user's choice back to the dialog
 * parameters as a code string. Provinces and cities are created from the database when the window
 * loads. District lists start empty and are filled on first expansion, or when a restored entry
 * names one of their districts. Each box keeps its state in the attributes check, check-part and
 * disable. The box click handler rewrites those attributes, then RefreshParentBoxStatus recomputes
 * the boxes above it. The code string joins entries with '&'; each entry is a province id,
 * "province,city" or "province,city,district", and an empty entry stands for the whole area.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// The dialog works through ChooseAreaParams: args.area holds the selection to restore and
    /// receives the result, args.disabledArea lists entries to lock, and the value "n" in either
    /// means none.
    /// </summary>
    [Window(View = "setting/logistics/choose-area.html", Title = "地区选择", Style = Style.WS_SYSMENU, Width = 900, Height = 600)]
    class ChooseAreaWindow : BaseWindow<ChooseAreaParams>
    {
        /// <summary>
        /// Provinces are built first so each city row can find its province's city container. The
        /// restore step is queued rather than run inline.
        /// </summary>
        protected override void OnLoad()
        {
            var area = Q("#area");
            // 省
            RowSet provinceRowSet = LDB.Rows("select province_id,name from province");
            foreach (var province in provinceRowSet)
            {
                // Each province becomes div.province holding an item row (arrow, box, title) with
                // its id in the value attribute. That row is followed by a hidden div.city
                // container tagged with the province id, which the city loop below fills.
                var province_div = new Element("div");
                province_div.SetAttr("class", "province");

                var province_item = new Element("div");
                province_item.SetAttr("value", province["province_id"]);
                province_item.SetAttr("class", "item hori");

                var province_arrow = new Element("div").SetAttr("class", "arrow");
                var province_box = new Element("div").SetAttr("class", "box");
                var province_title = new Element("div", province["name"]).SetAttr("class", "title");

                var province_city = new Element("div");
                province_city.SetAttr("class", "city");
                province_city.SetAttr("province", province["province_id"]);
                province_city.SetAttr("hidden", string.Empty);

                province_item.Append(province_arrow).Append(province_box).Append(province_title);
                province_div.Append(province_item).Append(province_city);
                area.Append(province_div);
            }

            // 市
            RowSet cityRowSet = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            // column remembers the previous row's province id. Because rows arrive ordered by
            // province_id, the container lookup runs only when the id changes; rows for provinces
            // 11, 11, 12 cause two lookups.
            int column = 0;
            Element city_container = null;
            foreach (var city in cityRowSet)
            {
                var provinceId = (int)city["province_id"];
                if (column != provinceId)
                {
                    city_container = area.Q($".city[province='{provinceId}']");
                    column = provinceId;
                }

                // A city mirrors the province layout: a div.city with its item row, then an empty
                // hidden div.district tagged with the city id. Both this div and the container it
                // goes into carry class city, and RefreshParentBoxStatus depends on that.
                var city_div = new Element("div");
                city_div.SetAttr("class", "city");

                var city_item = new Element("div");
                city_item.SetAttr("value", city["city_id"]);
                city_item.SetAttr("class", "item hori");

                var city_arrow = new Element("div").SetAttr("class", "arrow");
                var city_box = new Element("div").SetAttr("class", "box");
                var city_title = new Element("div", city["name"]).SetAttr("class", "title");

                // 县
                var district_div = new Element("div");
                district_div.SetAttr("class", "district");
                district_div.SetAttr("city", city["city_id"]);
                district_div.SetAttr("hidden", string.Empty);

                city_item.Append(city_arrow).Append(city_box).Append(city_title);
                city_div.Append(city_item).Append(district_div);
                city_container.Append(city_div);
            }

            // 回显
            Queue(() =>
            {
                // 禁用区域
                if (args.disabledArea != null && args.disabledArea != "n")
                {
                    // The trailing '&' is trimmed so Split does not yield a final empty entry,
                    // which would otherwise be read as the whole-area marker and lock #check-all.
                    string area2 = args.disabledArea;
                    if (area2.Length > 1 && area2[area2.Length - 1] == '&')
                    {
                        area2 = area2.Substring(0, area2.Length - 1);
                    }
                    try
                    {
                        string[] areaSplit = area2.Split('&');
                        areaSplit.ForEach(e =>
                        {
                            // The number of comma parts picks the level. "12" locks the province
                            // box. "12,1201" locks only the city box, ignoring the province part.
                            // "12,1201,120101" locks that district. An empty entry locks
                            // #check-all, and entries with more than three parts are skipped.
                            string[] eSplit = e.Split(',');
                            if (eSplit.Length == 1)
                            {
                                string provinceId = eSplit[0];
                                if (provinceId == string.Empty)
                                {
                                    Q("#check-all").SetAttr("disable", string.Empty);
                                }
                                else
                                {
                                    Element provinceBox = Q($"div[value={provinceId}] .box");
                                    provinceBox.SetAttr("disable", string.Empty);
                                }
                            }
                            else if (eSplit.Length == 2)
                            {
                                string cityId = eSplit[1];
                                Element cityBox = Q($"div[value={cityId}] .box");
                                cityBox.SetAttr("disable", string.Empty);
                            }
                            else if (eSplit.Length == 3)
                            {
                                string cityId = eSplit[1];
                                string districtId = eSplit[2];
                                Element district = Q($".district[city={cityId}]");
                                // The district list may still be empty because districts load
                                // lazily, so it is filled here to give the district box something
                                // to lock. Rows built here are never pre-checked.
                                if (district.ChildrenCount == 0)
                                {
                                    var rowList = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                                    foreach (var rowSet in rowList)
                                    {
                                        var item = new Element("div");
                                        item.SetAttr("value", rowSet["district_id"]);
                                        item.SetAttr("class", "item hori");

                                        var box = new Element("div").SetAttr("class", "box");
                                        var title = new Element("div", rowSet["name"]).SetAttr("class", "title");
                                        item.Append(box).Append(title);

                                        district.Append(item);
                                    }
                                }
                                Q($"div[value={districtId}] .box").SetAttr("disable", string.Empty);
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // Any exception raised while applying the entries is replaced by an
                        // AlertException, and the original exception is dropped.
                        throw new AlertException("地址异常");
                    }
                }

                // 选中区域
                if (args.area != null && args.area != "n")
                {
                    // Same trimming as the locked pass. That pass runs first, so the
                    // :not([disable]) filters below skip boxes it just locked.
                    string area2 = args.area;
                    if (area2.Length > 1 && area2[area2.Length - 1] == '&')
                    {
                        area2 = area2.Substring(0, area2.Length - 1);
                    }
                    try
                    {
                        string[] areaSplit = area2.Split('&');
                        areaSplit.ForEach(e =>
                        {
                            string[] eSplit = e.Split(',');
                            if (eSplit.Length == 1)
                            {
                                string provinceId = eSplit[0];
                                if (provinceId == string.Empty)
                                {
                                    // An empty entry ticks #check-all and every unlocked box in
                                    // the tree, but district boxes only where their lists are
                                    // already loaded.
                                    Q("#check-all").SetAttr("check", string.Empty);
                                    A(".box:not([disable])").ForEach(box => box.SetAttr("check", string.Empty));
                                }
                                else
                                {
                                    Element provinceBox = Q($"div[value={provinceId}] .box");
                                    provinceBox.SetAttr("check", string.Empty);

                                    // SelectParent climbs to div.province, whose first .city
                                    // descendant is the city container. Every unlocked city box
                                    // and loaded district box under it is ticked.
                                    var checkCities = provinceBox.SelectParent(".province").Q(".city").A(".box:not([disable])");
                                    checkCities.ForEach(box => box.SetAttr("check", string.Empty));
                                }
                            }
                            else if (eSplit.Length == 2)
                            {
                                // A city entry marks its province as partly checked unless the
                                // province is locked. It then ticks the city and its already
                                // loaded unlocked districts.
                                string provinceId = eSplit[0];
                                string cityId = eSplit[1];

                                Element provinceBox = Q($"div[value={provinceId}] .box");
                                if (!provinceBox.AttrExists("disable"))
                                {
                                    provinceBox.SetAttr("check-part", string.Empty);
                                }

                                Element cityBox = Q($"div[value={cityId}] .box");
                                cityBox.SetAttr("check", string.Empty);

                                var checkDistricts = cityBox.SelectParent(".city").Q(".district").A(".box:not([disable])");
                                checkDistricts.ForEach(box => box.SetAttr("check", string.Empty));
                            }
                            else if (eSplit.Length == 3)
                            {
                                string provinceId = eSplit[0];
                                string cityId = eSplit[1];
                                string districtId = eSplit[2];

                                Element provinceBox = Q($"div[value={provinceId}] .box");
                                if (!provinceBox.AttrExists("disable"))
                                {
                                    provinceBox.SetAttr("check-part", string.Empty);
                                }

                                Element cityBox = Q($"div[value={cityId}] .box");
                                if (!cityBox.AttrExists("disable"))
                                {
                                    cityBox.SetAttr("check-part", string.Empty);
                                }

                                Element district = Q($".district[city={cityId}]");
                                if (district.ChildrenCount == 0)
                                {
                                    // Districts loaded here inherit the state of the first .box
                                    // under the city div, which is the city's own box. A city
                                    // ticked by an earlier entry passes its check on to the new
                                    // rows.
                                    var parentCheck = district.Parent.Q(".box").AttrExists("check");
                                    var rowList = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                                    foreach (var rowSet in rowList)
                                    {
                                        var item = new Element("div");
                                        item.SetAttr("value", rowSet["district_id"]);
                                        item.SetAttr("class", "item hori");

                                        var box = new Element("div").SetAttr("class", "box");
                                        if (parentCheck)
                                        {
                                            box.SetAttr("check", string.Empty);
                                        }
                                        var title = new Element("div", rowSet["name"]).SetAttr("class", "title");
                                        item.Append(box).Append(title);
                                        district.Append(item);
                                    }
                                }
                                // The ?. lets a district that is locked, and so not matched by
                                // :not([disable]), pass without error.
                                Q($"div[value={districtId}] .box:not([disable])")?.SetAttr("check", string.Empty);
                            }
                        });
                    }
                    catch (Exception)
                    {
                        throw new AlertException("地址异常");
                    }
                }
            });
        }

        /// <summary>
        /// Toggles the container after the clicked arrow's item row: the city container for a
        /// province arrow, the district list for a city arrow. The down attribute on the arrow
        /// records the open state.
        /// </summary>
        [Click(".arrow")]
        void OnClickArrow(Element e)
        {
            try
            {
                // 子集div
                var down = e.Parent.Next();
                if (e.AttrExists("down"))
                {
                    e.RemoveAttr("down");
                    // 收起
                    down.SetAttr("hidden", string.Empty);
                }
                else
                {
                    e.SetAttr("down", string.Empty);
                    // 展开
                    down.RemoveAttr("hidden");
                    // An empty container is filled from the district table on first opening, using
                    // its city attribute. New boxes start checked when the city box is checked, so
                    // a city ticked before being opened still shows its districts ticked.
                    if (down.ChildrenCount == 0)
                    {
                        var cityId = down.Attr("city");
                        var parentCheck = down.Parent.Q(".box").AttrExists("check");
                        var rowList = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                        foreach (var rowSet in rowList)
                        {
                            var item = new Element("div");
                            item.SetAttr("value", rowSet["district_id"]);
                            item.SetAttr("class", "item hori");

                            var box = new Element("div").SetAttr("class", "box");
                            if (parentCheck)
                            {
                                box.SetAttr("check", string.Empty);
                            }
                            var title = new Element("div", rowSet["name"]).SetAttr("class", "title");
                            item.Append(box).Append(title);

                            down.Append(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while loading is replaced by an AlertException.
                throw new AlertException("地区异常");
            }
        }

        [Click("#check-all")]
        void OnClickCheckAll(Element e)
        {
            // Locked boxes keep whatever state they had; every other box becomes fully checked,
            // with any partial mark cleared.
            var boxs = A(".box:not([disable]), .box2:not([disable])");
            boxs.ForEach(box => box.RemoveAttr("check-part").SetAttr("check", string.Empty));
        }

        [Click("#inverse")]
        void OnClickInverse(Element e)
        {
            // The select-all mark is dropped first. Each unlocked box then flips: checked becomes
            // clear, clear becomes checked, and partly checked boxes stay as they are. Parent
            // boxes are not recomputed afterwards.
            Q("#check-all").RemoveAttr("check");
            var boxs = A(".box:not([disable]), .box2:not([disable])");
            boxs.ForEach(box =>
            {
                if (box.AttrExists("check")) box.RemoveAttr("check").RemoveAttr("check-part");
                else if (!box.AttrExists("check-part")) box.RemoveAttr("check-part").SetAttr("check", string.Empty);
            });
        }

        [Click(".box")]
        void OnClickBox(Element e)
        {
            // Locked boxes ignore clicks. Otherwise the box moves through the partial, checked and
            // clear states, cascades to the unlocked boxes in its container, and finally updates
            // the boxes above it.
            if (e.AttrExists("disable"))
            {
                return;
            }
            // A box with a locked box below it stays partly checked; once every other box below
            // it is ticked, a click clears them.
            var below = e.Parent.Next();
            if (e.AttrExists("check-part") && below != null && below.Q(".box[disable]") != null && below.Q(".box:not([disable]):not([check])") == null)
            {
                e.RemoveAttr("check-part").SetAttr("check", string.Empty);
            }
            // Partial becomes checked, and so do the unlocked boxes beneath. If the container
            // holds any locked box, this box falls back to partial, because a locked child keeps
            // it from counting as full.
            if (e.AttrExists("check-part"))
            {
                // 半选变成全选状态
                e.RemoveAttr("check-part");
                e.SetAttr("check", string.Empty);

                var element = e.Parent.Next();
                // With no child container the handler returns here, skipping the #check-all reset
                // and the parent refresh below.
                if (element.Attr("class") != "province" && element.Attr("class") != "city" && element.Attr("class") != "district")
                {
                    return;
                }

                // 子级box变成全选
                var childrenBoxs = element.A(".box:not([disable])");
                childrenBoxs.ForEach(box => box.SetAttr("check", string.Empty).RemoveAttr("check-part"));
                if (element.Q(".box[disable]") != null) e.RemoveAttr("check").SetAttr("check-part", string.Empty);
            }
            else if (e.AttrExists("check"))
            {
                // 全选状态变成不选状态
                e.RemoveAttr("check");

                // Checked becomes clear, removing check and check-part from every unlocked box
                // beneath; locked boxes keep theirs.
                var element = e.Parent.Next();
                if (element != null)
                {
                    if (element.Attr("class") == "province" || element.Attr("class") == "city" || element.Attr("class") == "district")
                    {
                        var childrenBoxs = element.A(".box:not([disable])");
                        childrenBoxs.ForEach(box => box.RemoveAttr("check").RemoveAttr("check-part"));
                    }
                }
            }
            else
            {
                // 不选状态变成全选状态
                e.SetAttr("check", string.Empty);

                // Clear becomes checked, with the same fallback for locked children. For example,
                // clicking a clear city that has three districts, one of them locked, ticks the
                // two unlocked districts and leaves the city partly checked.
                var element = e.Parent.Next();
                if (element != null)
                {
                    if (element.Attr("class") == "province" || element.Attr("class") == "city" || element.Attr("class") == "district")
                    {
                        var childrenBoxs = element.A(".box:not([disable])");
                        childrenBoxs.ForEach(box => box.SetAttr("check", string.Empty));
                        if (element.Q(".box[disable]") != null) e.RemoveAttr("check").SetAttr("check-part", string.Empty);
                    }
                }
            }

            // Any click that reaches here drops the select-all mark, so OnClickSave encodes the
            // individual boxes instead.
            Q("#check-all").RemoveAttr("check");
            // 自动改变上级box状态
            RefreshParentBoxStatus(e);
        }

        void RefreshParentBoxStatus(Element e)
        {
            // Climb from the box: a district box reaches the city div through item and district
            // list. For a city box, the grandparent is already the city div, because its own
            // parent, the city container, is also classed city. A province box lands on the
            // element holding all provinces.
            var containerParent = e.Parent.Parent.Parent;
            if (e.Parent.Parent.Attr("class") == "city")
            {
                containerParent = e.Parent.Parent;
            }
            if (containerParent.Attr("class") == "city")
            {
                var check = false;
                var checkPart = false;
                var noCheck = false;
                var containsDisabled = false;
                // The city box is recomputed only while its district list is open, since a closed
                // list may be unloaded. An open but empty list leaves every flag false, which
                // clears the box.
                if (!containerParent.Q(".district").AttrExists("hidden"))
                {
                    containerParent.A(".district>.item>.box").ForEach(element =>
                    {
                        if (element.AttrExists("check")) check = true;
                        else if (element.AttrExists("check-part")) checkPart = true;
                        else noCheck = true;

                        if (element.AttrExists("disable")) containsDisabled = true;
                    });
                    var providerBox = containerParent.Q(".box");
                    if (!providerBox.AttrExists("disable"))
                    {
                        // A partial child, a mix of checked and clear children, or any locked
                        // child makes the parent partial. All checked makes it checked; otherwise
                        // it is cleared. For example, districts checked, checked and clear give a
                        // partial city. A locked parent is left alone.
                        if (checkPart || (check && noCheck) || containsDisabled) providerBox.RemoveAttr("check").SetAttr("check-part", string.Empty);
                        else if (check) providerBox.RemoveAttr("check-part").SetAttr("check", string.Empty);
                        else providerBox.RemoveAttr("check").RemoveAttr("check-part");
                    }
                }

                // 继续向上
                containerParent = containerParent.SelectParent(".province");
            }

            if (containerParent.Attr("class") == "province")
            {
                bool check = false;
                bool checkPart = false;
                bool noCheck = false;
                bool containsDisabled = false;
                containerParent.A(".city>.item>.box").ForEach(element =>
                {
                    // The province uses the same rule over its city boxes, but check is assigned
                    // rather than only set true. It therefore reflects the last checked city box
                    // seen and is false when that box is locked. Any locked city still forces the
                    // partial state.
                    if (element.AttrExists("check")) check = !element.AttrExists("disable");
                    else if (element.AttrExists("check-part")) checkPart = true;
                    else noCheck = true;

                    if (element.AttrExists("disable")) containsDisabled = true;
                });
                var providerBox = containerParent.Q(".box");
                if (!providerBox.AttrExists("disable"))
                {
                    if (checkPart || (check && noCheck) || containsDisabled) providerBox.RemoveAttr("check").SetAttr("check-part", string.Empty);
                    else if (check) providerBox.RemoveAttr("check-part").SetAttr("check", string.Empty);
                    else providerBox.RemoveAttr("check").RemoveAttr("check-part");
                }
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // 全选
            if (Q("#check-all").AttrExists("check"))
            {
                // Select-all is stored as an empty string, the same value the restore step reads
                // as the whole area.
                args.area = string.Empty;
                EndDialog(1);
                return;
            }

            var area = Q("#area");
            var areaCode = string.Empty;
            // A fully checked province is written as "p&". A partial or locked province is broken
            // down into its cities: a checked city gives "p,c&", and a partial or locked city
            // gives one "p,c,d&" per checked unlocked district. For example, province 11 checked
            // and province 12 partial with city 1201 checked give "11&12,1201&".
            area.A(".province>.item>.box").ForEach(e =>
            {
                // 全选
                if (e.AttrExists("check"))
                {
                    areaCode += e.Parent.Attr("value") + "&";
                }
                else if (e.AttrExists("check-part") || e.AttrExists("disable"))
                {
                    var codeCity = e.Parent.Attr("value") + ",";
                    e.Parent.Parent.A(".city>.item>.box").ForEach(ele =>
                    {
                        // 全选
                        if (ele.AttrExists("check"))
                        {
                            areaCode += (codeCity + ele.Parent.Attr("value"))  + "&";
                        }
                        else if (ele.AttrExists("check-part") || ele.AttrExists("disable"))
                        {
                            var codeDistrict = codeCity + ele.Parent.Attr("value") + ",";
                            ele.Parent.Parent.A(".district>.item>.box:not([disable])").ForEach(element =>
                            {
                                if (element.AttrExists("check"))
                                {
                                    // 全选
                                    areaCode += (codeDistrict + element.Parent.Attr("value"))  + "&";
                                }
                            });
                        }
                    });
                }
            });

            // If nothing was encoded and #check-all is locked, the user is alerted and the dialog
            // stays open. Otherwise an empty result is stored as an empty string, the same value
            // the select-all path stores.
            if (areaCode == string.Empty && Q("#check-all").AttrExists("disable"))
            {
                Alert("请选择地区");
                return;
            }

            // The final '&' is removed, so "11&12,1201&" is stored as "11&12,1201".
            if (areaCode.Length > 0 && areaCode.LastIndexOf("&") == areaCode.Length - 1)
            {
                areaCode = areaCode.Substring(0, areaCode.Length - 1);
            }

            args.area = areaCode;
            EndDialog(1);
        }

        [Click("#btn_cancel")]
        void OnClickCancel()
        {
            // Cancel ends with the same code, 1, as save, and leaves args.area as it was when the
            // dialog opened.
            EndDialog(1);
        }
    }
}
