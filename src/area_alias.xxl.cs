/*
 * Lets the user set an alias for a province, city or district, separately for each logistics
 * company chosen in the #logistics select. OnLoad builds the province and city levels of the
 * region tree once, and district options are fetched only when a city is first selected. Selecting
 * a node or changing the logistics company reloads the alias through LoadAliasName. OnClickSave
 * writes or deletes the alias. Both methods turn the selected node into a province, city and
 * district id triple by walking up the Parent chain. The inherit checkbox clears the node's own
 * alias and then reloads whatever the query returns.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Windows.Forms;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View="setting/strategy/area_alias.html", Title="地区别名设置",
                    Style=Style.WS_CAPTION | Style.WS_SYSMENU,
                    Width=500, Height=420)]
    class AreaAliasWindow : BaseWindow<object>
    {
        public AreaAliasWindow()
        {

        }

        protected override void OnLoad ()
        {
            //设置根节点状态
            var rootO = Q("#region_tree > option:first-child");
            // The root stays collapsed while provinces and cities are appended and is expanded
            // again at the end of OnLoad.
            rootO.SetState(ElementState.STATE_COLLAPSED);

            //添加省级选项
            var provinceRows = LDB.Rows("select province_id,name from province");
            foreach (Row row in provinceRows)
            {
                var o = new Element("option", row["name"]);
                o.SetAttr("value", row["province_id"]);
                // The level attribute (1 province, 2 city, 3 district) is what OnDisplayDistrict,
                // LoadAliasName and OnClickSave branch on.
                o.SetAttr("level", "1");
                o.SetState(ElementState.STATE_COLLAPSED);
                rootO.Append(o);
            }

            //添加市级选项
            var cityRows = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            // Cities come sorted by province_id, so the parent province is looked up only when the
            // id changes. For example, ids 1, 1, 2 cause two lookups, and the second city reuses
            // pEle.
            int last_pid = 0;
            Element pEle = null;
            foreach (Row row in cityRows)
            {
                int pid = (int)row["province_id"];
                int cid = (int)row["city_id"];
                string name = (string)row["name"];

                if (last_pid != pid)
                {
                    // ":root > option" limits the match to direct children of rootO, which are the
                    // province options.
                    pEle = rootO.Q(string.Format(":root > option[value='{0}']", pid));
                    last_pid = pid;
                }

                var o = new Element("option", name);
                o.SetAttr("value", cid);
                o.SetAttr("level", "2");
                o.SetState(ElementState.STATE_COLLAPSED);
                pEle.Append(o);
            }

            rootO.SetState(ElementState.STATE_EXPANDED);
        }

        protected override void OnUnload ()
        {
        }

        [Click("#area_alias_export")]
        private void OnClickImportAreaAlias()
        {
            if (!Confirm("确定要导出区县别名吗？"))
            {
                return;
            }
            ExportBySQL("setting.strategy.LogisticsAreaAlias.aliasExport", false, null, null, null, null);
        }

        [SelectChanged("#logistics")]
        private void OnSelectLogistic ()
        {
            var curOption = Q("#region_tree option:current");
            if (curOption != null)
            {
                LoadAliasName(curOption);
            }
        }

        [SelectChanged("#region_tree")]
        private void OnDisplayDistrict (Element e, BehaviorArguments evt)
        {
            var input = evt.Source;
            Q("#txt_info").SetValue(string.Empty);
            try {
                // Only city nodes load children, so the tree has three levels at most.
                if (input.AttrInt("level", 0) == 2) // is city ?
                {
                    int cityID = input.AttrInt("value", 0);
                    // The loaded flag is set before the query, so selecting the same city again
                    // does not append its districts a second time.
                    if (input.AttrInt("loaded", 0) == 0)
                    {
                        input.SetAttr("loaded", "1");
                        var districtRows = LDB.Rows("select district_id,name from district where city_id=:city_id", cityID);
                        foreach (Row row in districtRows)
                        {
                            Element o = new Element("option", row["name"]);
                            o.SetAttr("value", row["district_id"]);
                            o.SetAttr("level", "3");
                            input.Append(o);
                        }

                        input.SetState(ElementState.STATE_EXPANDED);
                    }

                }
                // Runs for every level, not only for cities, so the alias box always follows the
                // selection.
                LoadAliasName(input);
            }
            catch (Exception)
            {
                // Any failure here, including one raised inside LoadAliasName, is replaced by this
                // alert, and the original exception is dropped.
                throw new AlertException("地区异常");
            }

        }

        /// <summary>
        /// Fills the alias box and the inherit checkbox for a tree option under the current
        /// logistics company, using the same upward walk as OnClickSave.
        /// </summary>
        private void LoadAliasName (Element curOption)
        {
            int logisticsID = Q("#logistics").IntegerValue;
            // With no logistics company selected, the alias fields are left as they are.
            if (logisticsID == 0)
            {
                return;
            }

            int level = curOption.AttrInt("level", 0);

            int last_level = level;
            int provinceID = 0;
            int cityID = 0;
            int districtID = 0;

            int ID = curOption.AttrInt("value", 0);
            // Each branch takes the current id and steps to the parent. For example, district 5
            // under city 3 under province 1 gives (1, 3, 5), and selecting city 3 gives (1, 3, 0).
            if (last_level == 3) // 区县级
            {
                districtID = ID;
                curOption = curOption.Parent;
                ID = curOption.AttrInt("value", 0);
                last_level = 2;
            }

            if (last_level == 2) // 市级
            {
                cityID = ID;
                curOption = curOption.Parent;
                ID = curOption.AttrInt("value", 0);
                last_level = 1;
            }

            if (last_level == 1) // 省级
            {
                provinceID = ID;
            }

            var newRow = (IDictionary<string, object>)DB.Call("setting.strategy.LogisticsAreaAlias.query", logisticsID,
                      provinceID, cityID, districtID);

            Q("#edt_alias").SetValue(newRow != null ? (string)newRow["alias_name"] : string.Empty);
            // A returned row whose level differs from the selected node's level is treated as
            // inherited. The checkbox is ticked and the inputs are disabled, so the value cannot
            // be edited in place.
            Q("#inherit").SetValue(newRow != null && level != (int)newRow["level"]);
            Q("#inputs").ChangeState(newRow != null && level != (int)newRow["level"],
                                     ElementState.STATE_DISABLED);
        }

        [ButtonStateChanged("#inherit")]
        void OnInheritChange (Element e)
        {
            if (e.BoolValue)
            {
                // Declining the prompt unticks the box, so the checkbox state never shows an
                // inherit that was not applied.
                if (!Confirm("确定要使用上一级设置吗？"))
                {
                    e.SetValue(false); return;
                }

                Q("#edt_alias").SetValue(string.Empty);
                // An empty alias sends OnClickSave down its delete path, removing this node's own
                // entry.
                OnClickSave();
                Q("#txt_info").SetValue(string.Empty);
                // Clears the success message that OnClickSave just set, then reloads so the box
                // shows what the query now returns for the node.
                OnSelectLogistic();
            }
            else
            {
                // Unticking only re-enables editing and writes nothing until Save is pressed.
                Q("#inputs").ChangeState(false, ElementState.STATE_DISABLED);
            }

        }


        /// <summary>
        /// Reached from the save button and from OnInheritChange, and in both cases it reads the
        /// current tree selection.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave ()
        {
            var curOption = Q("#region_tree option:current");
            if (curOption == null)
            {
                Alert("请选择地区"); return;
            }

            int logisticsID = Q("#logistics").IntegerValue;
            if (logisticsID == 0)
            {
                Alert("请选择物流公司"); return;
            }

            int level = curOption.AttrInt("level", 0);

            int last_level = level;
            int ID = curOption.AttrInt("value", 0);

            int provinceID = 0;
            int cityID = 0;
            int districtID = 0;


            if (last_level == 3) // 区县级
            {
                districtID = ID;
                curOption = curOption.Parent;
                ID = curOption.AttrInt("value", 0);
                last_level = 2;
            }

            if (last_level == 2) // 市级
            {
                cityID = ID;
                curOption = curOption.Parent;
                ID = curOption.AttrInt("value", 0);
                last_level = 1;
            }

            if (last_level == 1) // 省级
            {
                provinceID = ID;
            }

            string aliasName = Q("#edt_alias").StringValue.Trim();
            // A blank or whitespace-only alias deletes the entry for this node instead of storing
            // an empty string.
            if (aliasName == string.Empty)
            {
                DB.Call("setting.strategy.LogisticsAreaAlias.delete", logisticsID,
                        provinceID, cityID, districtID);
            }
            else
            {
                DB.Call("setting.strategy.LogisticsAreaAlias.insert", new Dictionary<string, object> {
					{"logistics_id", logisticsID},
					{"level", level},
					{"alias_name", aliasName},
					{"province_id", provinceID},
					{"city_id", cityID},
					{"district_id", districtID}
				});
            }

            // After a save the node holds its own value, so the inherit box is cleared.
            Q("#inherit").SetValue(false);
            Q("#txt_info").SetValue("保存成功");
        }
    }
}
