/*
 * Shows a three-level province, city and district tree under the first option of #area_tree, lets
 * the user tick regions, and returns the choice through args. OnLoad and OnClickReset both rebuild
 * the provinces and cities from the province and city tables. Districts are fetched per city only
 * when needed, in OnDisplayDistrict or while OnLoad restores a district choice, and a "loaded"
 * attribute on a city records that they are present. Checked and incomplete states on the nodes
 * carry the selection: OnClickSave turns them into AddressNewItem entries, and OnLoad reads the
 * same entries back from args.SelectedArea or args.allArea.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    //加载数据
    [Window(Title = "选择地区", View = "common/area_select_new.html", Style = Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 760, Height = 540)]
    internal class AreaSelectNewWindow : BaseWindow<AreaSelectNewParams>
    {
        /// <summary>
        /// Builds the province and city nodes, then either checks everything (args.allArea) or
        /// replays each entry of args.SelectedArea onto the tree. Districts are created here only
        /// for cities named by a district-level entry.
        /// </summary>
        protected override void OnLoad()
        {
            if (args.Title != null)
                SetTitle(args.Title);
            // The root option's direct option children are the provinces, and each province's
            // direct option children are its cities.
            Element root = Q("#area_tree > option:first-child");
            // Old child nodes are destroyed and checked and incomplete are cleared, so the tree
            // starts empty and unticked. The second SetState argument lists states to clear, as
            // the later SetState(0, STATE_CHECKED) calls show.
            root.A(":root > option").ForEach(e => e.Destroy());
            root.RemoveAttr("p");
            root.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE);
            RowSet provinceRowset = LDB.Rows("select province_id,name from province");
            foreach (Row row in provinceRowset)
            {
                Element e = new Element("option", row["name"]);
                e.SetAttr("value", row["province_id"]);
                e.SetAttr("level", "1");
                e.SetState(ElementState.STATE_COLLAPSED);
                root.Append(e);
            }
            // Cities come sorted by province_id, so the province node only has to be looked up
            // when the id changes. For rows with province ids 11, 11, 12 the selector query runs
            // twice, not three times.
            RowSet cityRowset = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            int provinceId_temp = 0;
            Element provinceElement = null;
            foreach (Row row in cityRowset)
            {
                int provinceId = (int)row["province_id"];
                int cityId = (int)row["city_id"];
                string cityName = (string)row["name"];
                if (provinceId_temp != provinceId)
                {
                    provinceElement = root.Q(string.Format(":root > option[value='{0}']", provinceId));
                    provinceId_temp = provinceId;
                }
                Element e = new Element("option", cityName);
                e.SetAttr("value", cityId);
                e.SetAttr("level", "2");
                e.SetState(ElementState.STATE_COLLAPSED);
                provinceElement.Append(e);
            }
            // Only the root is expanded; provinces and cities stay collapsed until the user opens
            // them.
            root.SetState(ElementState.STATE_EXPANDED);
            // For all areas the root, every province and every city are checked. Districts do not
            // exist yet; when OnDisplayDistrict later loads them under a checked city, it checks
            // them too.
            if (args.allArea)
            {
                root.SetState(ElementState.STATE_CHECKED).SetAttr("p", string.Empty);
                root.ForEach(element =>
                {
                    element.SetState(ElementState.STATE_CHECKED);
                    element.ForEach(element2 => { element2.SetState(ElementState.STATE_CHECKED); }, ":root > option");

                }, ":root > option");
            }
            else
            {
                if (args.SelectedArea != null)
                {

                    // Each entry is applied at its deepest non-zero id. An entry with ProvinceId
                    // 5, CityId 12 and DistrictId 0 skips the district branch and takes the city
                    // branch, so city 12 is checked and province 5 is marked incomplete.
                    foreach (AddressNewItem item in args.SelectedArea)
                    {
                        int districtId = item.DistrictId;
                        int cityId = item.CityId;
                        int provinceId = item.ProvinceId;
                        if (districtId > 0)//选了区县级别
                        {
                            //省份元素
                            Element province = root.Q(string.Format(":root > option[value='{0}']", provinceId));
                            // A province or city id that has no node in the tree makes the dialog
                            // alert, end with result 7 and skip the remaining entries.
                            if (province == null)
                            {
                                Alert("地址加载异常");
                                EndDialog(7);
                                return;
                            }
                            //城市元素
                            Element city = root.Q(string.Format(":root > option > option[value='{0}']", cityId));
                            if (city == null)
                            {
                                Alert("地址加载异常");
                                EndDialog(7);
                                return;
                            }
                            // The first district entry for a city loads all of that city's
                            // districts, checks only the one whose id matches, and sets loaded to
                            // 1. A second entry for the same city then takes the else branch and
                            // finds its district among the nodes already appended.
                            if (city.AttrInt("loaded") == 0)
                            {
                                //数据库获取Disrict
                                RowSet districtRowset = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                                foreach (Row row in districtRowset)
                                {
                                    Element e = new Element("option", row["name"]);
                                    e.SetAttr("value", row["district_id"]);
                                    e.SetAttr("level", "3");
                                    city.Append(e);
                                    if (row["district_id"].ToInteger() == districtId)
                                    {
                                        e.SetState(ElementState.STATE_CHECKED);
                                    }
                                }
                                //已加载
                                city.SetAttr("loaded", 1);
                            }
                            else
                            {
                                Element district = root.Q(string.Format(":root > option > option > option[value='{0}']", districtId));
                                if (district == null)
                                {
                                    Alert("地址加载异常");
                                    EndDialog(7);
                                    return;
                                }
                                district.SetState(ElementState.STATE_CHECKED);
                            }
                            // A city or province that is already checked or incomplete is left
                            // alone, so an earlier entry that checked it is not turned into a
                            // partial state. Otherwise it becomes incomplete because only part of
                            // it is chosen.
                            if (!city.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                            {
                                city.SetState(ElementState.STATE_INCOMPLETE);
                            }
                            if (!province.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                            {
                                province.SetState(ElementState.STATE_INCOMPLETE);
                            }
                            // The root is marked incomplete, never checked, whenever an entry is
                            // applied, even if the entries together would cover everything.
                            root.SetState(ElementState.STATE_INCOMPLETE);
                        }
                        else if (cityId > 0)//选了市级别
                        {
                            // A whole city is checked; its districts are not loaded here and get
                            // checked when OnDisplayDistrict loads them under a checked city.
                            Element city = root.Q(string.Format(":root > option > option[value='{0}']", cityId));
                            if (city != null)
                                city.SetState(ElementState.STATE_CHECKED);
                            Element province = root.Q(string.Format(":root > option[value='{0}']", provinceId));
                            if (!province.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                            {
                                province.SetState(ElementState.STATE_INCOMPLETE);
                            }
                            root.SetState(ElementState.STATE_INCOMPLETE);
                        }
                        else if (provinceId > 0)//选了省份级别
                        {
                            // A whole province checks itself and each of its city nodes; an
                            // unknown province id is passed over silently here, unlike in the
                            // district branch.
                            Element province = root.Q(string.Format(":root > option[value='{0}']", provinceId));
                            if (province != null)
                            {
                                province.SetState(ElementState.STATE_CHECKED);
                                root.SetState(ElementState.STATE_INCOMPLETE);
                                province.ForEach(e =>
                                {
                                    e.SetState(ElementState.STATE_CHECKED);
                                }, ":root > option");
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Repeats OnLoad's tree build without restoring any selection. Destroying the province
        /// nodes also drops any district nodes and loaded flags, so districts are fetched again on
        /// the next expand.
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            Element root = Q("#area_tree > option:first-child");
            root.A(":root > option").ForEach(e => e.Destroy());
            root.RemoveAttr("p");
            root.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE);
            RowSet provinceRowset = LDB.Rows("select province_id,name from province");
            foreach (Row row in provinceRowset)
            {
                Element e = new Element("option", row["name"]);
                e.SetAttr("value", row["province_id"]);
                e.SetAttr("level", "1");
                e.SetState(ElementState.STATE_COLLAPSED);
                root.Append(e);
            }
            RowSet cityRowset = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            int provinceId_temp = 0;
            Element provinceElement = null;
            foreach (Row row in cityRowset)
            {
                int provinceId = (int)row["province_id"];
                int cityId = (int)row["city_id"];
                string cityName = (string)row["name"];
                if (provinceId_temp != provinceId)
                {
                    provinceElement = root.Q(string.Format(":root > option[value='{0}']", provinceId));
                    provinceId_temp = provinceId;
                }
                Element e = new Element("option", cityName);
                e.SetAttr("value", cityId);
                e.SetAttr("level", "2");
                e.SetState(ElementState.STATE_COLLAPSED);
                provinceElement.Append(e);
            }
            root.SetState(ElementState.STATE_EXPANDED);
        }
        [Click("#btn_invert")]
        void OnClickInvert()
        {
            Element root = Q("#area_tree > option:first-child");
            // Neither checked nor incomplete at the root means nothing is chosen, so inverting
            // selects every province and city, the same way OnLoad handles args.allArea.
            if (!root.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
            {
                root.SetState(ElementState.STATE_CHECKED).SetAttr("p", string.Empty);
                root.ForEach(element =>
                {
                    element.SetState(ElementState.STATE_CHECKED);
                    element.ForEach(element2 => { element2.SetState(ElementState.STATE_CHECKED); }, ":root > option");
                }, ":root > option");
            }
            else
            {
                // A fully checked root inverts to nothing, which is done by rebuilding the tree.
                if (root.GetState(ElementState.STATE_CHECKED))//全选状态点反选
                {
                    OnClickReset();
                }
                else
                {
                    //一级级别
                    for (int i = 1; i < root.ChildrenCount; i++)
                    {
                        // Child loops start at 1 because child 0 of an option is its caption
                        // (OnClickSave reads a province name from Child(0)); the option children
                        // follow it.
                        Element provinceOption = root.Child(i);
                        // Each node flips on its own: an unticked node becomes checked, a checked
                        // one is cleared, and an incomplete one keeps its state. For an incomplete
                        // province with city A checked and city B unticked, the province stays
                        // incomplete, A is cleared and B becomes checked.
                        if (!provinceOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                        {
                            provinceOption.SetState(ElementState.STATE_CHECKED);
                        }
                        else
                        {
                            if (provinceOption.GetState(ElementState.STATE_CHECKED))
                            {
                                provinceOption.SetState(0, ElementState.STATE_CHECKED);
                            }
                        }
                        //二级级别
                        for (int j = 1; j < provinceOption.ChildrenCount; j++)
                        {
                            Element cityOption = provinceOption.Child(j);
                            if (!cityOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                            {
                                cityOption.SetState(ElementState.STATE_CHECKED);
                            }
                            else
                            {
                                if (cityOption.GetState(ElementState.STATE_CHECKED))
                                {
                                    cityOption.SetState(0, ElementState.STATE_CHECKED);
                                }
                            }
                            //三级级别
                            for (int z = 1; z < cityOption.ChildrenCount; z++)
                            {
                                // Only districts already loaded under the city are inverted;
                                // unloaded ones have no nodes to change.
                                Element districtOption = cityOption.Child(z);
                                if (!districtOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                                {
                                    districtOption.SetState(ElementState.STATE_CHECKED);
                                }
                                else
                                {
                                    if (districtOption.GetState(ElementState.STATE_CHECKED))
                                    {
                                        districtOption.SetState(0, ElementState.STATE_CHECKED);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 下钻地区元素
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [SelectChanged("#area_tree")]
        void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {
            // The level attribute set when nodes are built tells a province (1) from a city (2);
            // district nodes (3) fall through both checks and do nothing.
            Element source = evt.Source;
            try
            {
                if (source.AttrInt("level") == 1)//选择的省份
                {
                    int provinceId = source.AttrInt("value");
                    // For a province, each of its cities that has no districts yet gets them from
                    // the district table. Cities already marked loaded are skipped, so a repeated
                    // selection does not add duplicates.
                    if (source.AttrInt("loaded") == 0)
                    {
                        RowSet cityRowset = LDB.Rows("select city_id,name from city where province_id = :province_id", provinceId);
                        foreach (Row row in cityRowset)
                        {
                            object cityId = row["city_id"];
                            // The city node is looked up among the province's direct children by
                            // its id; these nodes come from the tree build in OnLoad or
                            // OnClickReset.
                            Element element = source.Q(string.Format(":root > option[value='{0}']", cityId));
                            if (element.AttrInt("loaded") == 0)
                            {
                                RowSet districtRowset = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                                foreach (Row row2 in districtRowset)
                                {
                                    Element districtOption = new Element("option", row2["name"]);
                                    districtOption.SetAttr("value", row2["district_id"]);
                                    districtOption.SetAttr("level", "3");
                                    element.Append(districtOption);
                                }
                                // New districts inherit a checked city's state, so a city ticked
                                // before it was opened shows all its districts ticked.
                                if (element.GetState(ElementState.STATE_CHECKED))
                                {
                                    element.ForEach(element2 =>
                                    {
                                        element2.SetState(ElementState.STATE_CHECKED);
                                    }, ":root > option");
                                }
                                // Stored as the string "1"; AttrInt reads it back as 1, which the
                                // loaded == 0 checks rely on.
                                element.SetAttr("loaded", "1");
                            }
                        }
                    }
                }
                if (source.AttrInt("level") == 2)//选择的城市
                {
                    int cityId = source.AttrInt("value");
                    int districtId = source.P("option").AttrInt("value");
                    if (source.AttrInt("loaded") == 0)
                    {
                        RowSet districtRowset = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                        foreach (Row row2 in districtRowset)
                        {
                            Element districtOption = new Element("option", row2["name"]);
                            districtOption.SetAttr("value", row2["district_id"]);
                            districtOption.SetAttr("level", "3");
                            source.Append(districtOption);
                        }
                        if (source.GetState(ElementState.STATE_CHECKED))
                        {
                            source.ForEach(element2 =>
                            {
                                element2.SetState(ElementState.STATE_CHECKED);
                            }, ":root > option");
                        }
                        source.SetAttr("loaded", "1");
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the queries or element lookups is replaced by an
                // AlertException with a fixed message; the original exception is not kept.
                throw new AlertException("地区异常");
            }
        }
        /// <summary>
        /// Encodes the node's state as 2 for incomplete, 1 for checked and 0 for neither, and
        /// reports a change when that differs from the org attribute. Incomplete wins if both flags
        /// are set. For example, a node now checked whose org is 2 counts as changed.
        /// </summary>
        private bool OptionChanged(Element opt)
        {
            int state = 0;
            if (opt.GetState(ElementState.STATE_INCOMPLETE))
                state = 2;
            else if (opt.GetState(ElementState.STATE_CHECKED))
                state = 1;
            if (state == opt.AttrInt("org"))
                return false;
            else
                return true;
        }
        /// <summary>
        /// Removes the p attribute from each option ancestor in turn, recursing until P("option")
        /// finds no enclosing option.
        /// </summary>
        private void RemoveParentP(Element opt)
        {
            Element parent = opt.P("option");
            if (parent == null)
                return;
            parent.RemoveAttr("p");
            RemoveParentP(parent);
        }
        /// <summary>
        /// Walks the tree top-down and records each selection at the highest level that is fully
        /// checked, the same shape OnLoad replays from args.SelectedArea. args.allArea is reset
        /// first and set only when the root is checked.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            Element root = Q("#area_tree > option:first-child");
            List<AddressNewItem> list = new List<AddressNewItem>();
            args.allArea = false;
            // Nothing chosen gives an empty list, and a checked root is reported through
            // args.allArea rather than as a list of every province.
            if (!root.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
            {
                args.SelectedArea = list;
                EndDialog(1);
            }
            if (root.GetState(ElementState.STATE_CHECKED))
            {
                args.allArea = true;
                EndDialog(1);
            }
            //没有全选 全国有可能是反选
            for (int i = 1; i < root.ChildrenCount; i++)
            {
                // Unticked provinces are skipped; a checked one becomes one item with only the
                // province id and name, and an incomplete one is broken down by city.
                Element provinceOption = root.Child(i);
                if (!provinceOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                    continue;
                int provinceId = provinceOption.AttrInt("value");
                string provinceName = provinceOption.Child(0).StringValue;
                if (provinceOption.GetState(ElementState.STATE_CHECKED))
                {
                    list.Add(new AddressNewItem { ProvinceId = provinceId, ProvinceName = provinceName});
                }
                else
                {
                    for (int j = 1; j < provinceOption.ChildrenCount; j++)
                    {
                        Element cityOption = provinceOption.Child(j);
                        if (!cityOption.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                            continue;
                        int cityId = cityOption.AttrInt("value");
                        string cityName = cityOption.StringValue;
                        // Likewise a checked city gives one city-level item, and an incomplete
                        // city lists each checked district. Districts never loaded have no nodes
                        // and so are never listed.
                        if (cityOption.GetState(ElementState.STATE_CHECKED))
                        {
                            list.Add(new AddressNewItem { ProvinceId = provinceId, CityId = cityId, ProvinceName = provinceName ,CityName=cityName});
                        }
                        else
                        {
                            for (int z = 1; z < cityOption.ChildrenCount; z++)
                            {
                                Element districtOption = cityOption.Child(z);
                                if (districtOption.GetState(ElementState.STATE_CHECKED))
                                {
                                    int districtId = districtOption.AttrInt("value");
                                    string districtName = districtOption.StringValue;
                                    list.Add(new AddressNewItem { ProvinceId = provinceId, CityId = cityId, DistrictId = districtId, ProvinceName = provinceName, CityName = cityName,DistrictName=districtName});
                                }
                            }
                        }
                    }
                }
            }
            // Items appear in tree order: provinces in the order the province query returned them,
            // then cities and districts in the order they were appended.
            args.SelectedArea = list;
            EndDialog(1);
        }
    }
}
