/*
 * Shows a province, city and district tree for one logistics type and history date, and checks the
 * areas the database lists as stopped for delivery. OnLoad fills the history-date select, builds
 * the province and city levels, and pre-checks a row of the logistics list. OnClickSelectLogistics
 * then rebuilds the tree and applies the checked and incomplete states from the getLevel query.
 * Districts are added only when a province or city is selected, and they take their state from the
 * city they sit under. logisticsType and hisDate are shared by all these queries, so both must be
 * set before the tree is marked.
 */
using Htmlayout;
using System;
using System.Linq;
using CommonUtil;
using LorreZo.Model;


namespace LorreZo.Control
{
    [WindowAttribute(
        View = "setting/logistics/logistics_sys_stop_deliver_area.html",
        Title = "系统推荐的停发区域",
        Style = Style.WS_OVERLAPPED,
        Width = 760, Height = 540
        )]
    class LogisticsSysStopDeliverAreaWindow : BaseWindow<object>
    {
        /// <summary>
        /// 0 means no logistics row has been read yet; the copy button refuses to open while it is
        /// 0.
        /// </summary>
        private int logisticsType = 0;
        /// <summary>
        /// Passed to both the getLevel and getDistrict queries, so the tree and lazily loaded
        /// districts always reflect the same history date.
        /// </summary>
        private string hisDate;
        private string logisticsTypeName;

        public LogisticsSysStopDeliverAreaWindow()
        {

        }
        protected override void OnLoad()
        {
            var dateEle = Q("#his_data");
            // The select is bound first, so the read that follows gets the value it shows after
            // binding.
            dateEle.DbBindSelect("setting.strategy.LogisticsSysStopDeliverArea.getHisDate");
            hisDate = Q("#his_data").StringValue;

            LoadArea();

            // The third tr child is marked checked as well as current because
            // OnClickSelectLogistics finds its row by tr:checked; with fewer than three rows
            // nothing is preselected and the tree stays unmarked.
            var selectedRow = Q("#logistics_list > tr:nth-child(3)");
            if (selectedRow != null)
            {
                selectedRow.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0, true);
                OnClickSelectLogistics();
            }
        }

        protected override void OnUnload()
        {
            
        }

        #region 地区加载

        /// <summary>
        /// Rebuilds only the province (level 1) and city (level 2) options under the tree's first
        /// option; districts (level 3) are appended later by OnDisplayDistrict, and removing the
        /// old options also drops their "loaded" attributes so districts load again.
        /// </summary>
        private void LoadArea()
        {
            var treeEle = Q("#area_tree > option:first-child");
            
            treeEle.A(":root > option").ForEach(e => e.Destroy(true, true));

            // Clears the "p" marker and the checked and incomplete states left by a previous
            // logistics type, leaving the root collapsed until the rebuild ends.
            treeEle.RemoveAttr("p");
            treeEle.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_INCOMPLETE | ElementState.STATE_CHECKED, true);

            var provinceSet = LDB.Rows("select province_id,name from province");
            foreach (var item in provinceSet)
            {
                Element ele1 = new Element("option",item["name"]);
                ele1.SetAttr("value", item["province_id"]);
                ele1.SetAttr("level", "1");
                ele1.SetState(ElementState.STATE_COLLAPSED);
                treeEle.Append(ele1);
            }

            // Ordering by province_id lets the loop look up the province option only when the id
            // changes; rows for provinces 11, 11, 12 cause two lookups, not three.
            var citySet = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");

            int provinceId = 0;
            Element provinceEle = null;
            foreach (var row in citySet)
            {
                int province_id = (int)row["province_id"];
                int city_id = (int)row["city_id"];
                string city_name = (string)row["name"];
                if (provinceId != province_id)
                {
                    provinceEle = treeEle.Q(string.Format(":root > option[value='{0}']", province_id));
                    provinceId = province_id;
                }
                Element ele = new Element("option", city_name);
                ele.SetAttr("value", city_id);
                ele.SetAttr("level", "2");
                ele.SetState(ElementState.STATE_COLLAPSED);
                provinceEle.Append(ele);
            }


            // Expanded only after every city is appended, so the provinces show under the root.
            treeEle.SetState(ElementState.STATE_EXPANDED);
        }
        #endregion
        #region 交互事件

        //选择物流类型
        [ClickTR("#logistics_list")]
        private void OnClickSelectLogistics()
        {
            // Uses the checked row rather than a click argument, so OnLoad and OnHisDataChange can
            // call it directly; with no checked row the tree is left as it is.
            var selectedEle = Q("#logistics_list>tr:checked");
            if (selectedEle == null)
            {
                return;
            }
            logisticsType = selectedEle.RecId();
            logisticsTypeName = selectedEle.Field("logistics_name").Text.ToString();

            //先清除所有的状态，然后加载需要选中的地区
            LoadArea();
            Element treeEle = Q("#area_tree > option:first-child");

            // Each row's level says how much is stopped: 3 marks a city incomplete with a "q"
            // attribute, 2 checks a whole city with "p", 1 checks a province and its cities, and 0
            // checks the whole tree; every case except 0 also leaves the province or root
            // incomplete.
            RowSet set = DB.Rows("setting.strategy.LogisticsSysStopDeliverArea.getLevel", logisticsType, hisDate);
            foreach (var row in set)
            {
                int province_Id = row["province_id"].ToInteger();
                int city_Id = row["city_id"].ToInteger();
                int level = row["level"].ToInteger();

                if (level == 3)
                {
                    Element e1 = treeEle.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", province_Id, city_Id));
                    if (e1 != null)
                    {
                        e1.SetState(ElementState.STATE_INCOMPLETE).SetAttr("q"); 
                        e1.P("option", 0).SetState(ElementState.STATE_INCOMPLETE);
                        treeEle.SetState(ElementState.STATE_INCOMPLETE);
                    }
                }else if (level == 2)
                {
                    Element e1 = treeEle.Q(string.Format(":root > option[value='{0}'] > option[value='{1}']", province_Id, city_Id));
                    if (e1 != null)
                    {
                        e1.SetState(ElementState.STATE_CHECKED).SetAttr("p");
                        e1.P("option", 0).SetState(ElementState.STATE_INCOMPLETE);
                        treeEle.SetState(ElementState.STATE_INCOMPLETE);
                    }
                }else if (level == 1)
                {
                    Element e1 = treeEle.Q(string.Format(":root > option[value='{0}']", province_Id));
                    if (e1 != null)
                    {
                        e1.SetState(ElementState.STATE_CHECKED).SetAttr("p");
                        treeEle.SetState(ElementState.STATE_INCOMPLETE);
                        // Cities of a checked province are checked one by one so that, when
                        // OnDisplayDistrict loads their districts later, it sees the city as
                        // checked.
                        e1.ForEach(element => { element.SetState(ElementState.STATE_CHECKED); }, ":root > option");

                    }
                }else if (level == 0)
                {
                    treeEle.SetState(ElementState.STATE_CHECKED).SetAttr("p");
                    treeEle.ForEach(element => { element.SetState(ElementState.STATE_CHECKED); element.ForEach(element2 => {element2.SetState(ElementState.STATE_CHECKED);}, ":root > option"); }, ":root > option");
                    // Once the root and every province and city are checked, any remaining rows
                    // cannot add marks, so the loop stops.
                    break;
                }
            }
        }


        /**
         * 切换省份
         */
        [SelectChanged("#area_tree")]
        private void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {
            //可能展开省份
            Element eSource = evt.Source;

            try
            {
                // A province selection loads districts for each of its cities, while a city
                // selection below loads only that city's districts; the per-city "loaded"
                // attribute stops districts being appended twice.
                if (eSource.AttrInt("level", 0) == 1)
                {
                    int id = eSource.AttrInt("value", 0);

                    if (eSource.AttrInt("loaded", 0) == 0)
                    {
                        var set = LDB.Rows("select city_id,name from city where province_id = :province_id", id);

                        foreach (var rec in set)
                        {
                            object cityId = rec["city_id"];

                            Element et = eSource.Q(string.Format(":root > option[value='{0}']", cityId));
                            if (et.AttrInt("loaded", 0) == 0)
                            {
                                var districtSet = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);

                                foreach (var re in districtSet)
                                {
                                    Element e1 = new Element("option", re["name"]);
                                    e1.SetAttr("value", re["district_id"]);
                                    e1.SetAttr("level", "3");
                                    et.Append(e1);
                                }

                                // A city checked by level 1 or 2 passes the check to all its
                                // districts; a city left incomplete by level 3 asks getDistrict
                                // which single districts are stopped and checks only those.
                                if (et.GetState(ElementState.STATE_CHECKED))
                                {
                                    et.ForEach(element => { element.SetState(ElementState.STATE_CHECKED); }, ":root > option");
                                }
                                else if (et.GetState(ElementState.STATE_INCOMPLETE))
                                {
                                    RowSet stopDistrictSet = DB.Rows("setting.strategy.LogisticsSysStopDeliverArea.getDistrict", logisticsType, id, cityId, hisDate);
                                    foreach (var re in stopDistrictSet)
                                    {
                                        var districtId = (int)re["district_id"];
                                        Element e1 = et.Q(string.Format(":root > option[value='{0}']", districtId));
                                        if (e1 != null)
                                        {
                                            e1.SetState(ElementState.STATE_CHECKED).SetAttr("p");
                                        }
                                    }
                                }
                                et.SetAttr("loaded", "1");
                            }
                        }
                    }
                }

                if (eSource.AttrInt("level", 0) == 2)
                {
                    int id = eSource.AttrInt("value", 0);
                    // The province id comes from the enclosing option, because getDistrict takes
                    // province and city together.
                    int provinceId = eSource.P("option", 0).AttrInt("value", 0);
                    if (eSource.AttrInt("loaded", 0) == 0)
                    {
                        var set = LDB.Rows("select district_id,name from district where city_id=:city_id", id);

                        foreach (var rec in set)
                        {
                            Element e1 = new Element("option", rec["name"]);
                            e1.SetAttr("value", rec["district_id"]);
                            e1.SetAttr("level", "3");
                            eSource.Append(e1);
                        }

                        if (eSource.GetState(ElementState.STATE_CHECKED))
                        {
                            eSource.ForEach(element => { element.SetState(ElementState.STATE_CHECKED); }, ":root > option");
                        }
                        else if (eSource.GetState(ElementState.STATE_INCOMPLETE))
                        {
                            RowSet stopDistrictSet = DB.Rows("setting.strategy.LogisticsSysStopDeliverArea.getDistrict", logisticsType, provinceId, id, hisDate);
                            foreach (var rec in stopDistrictSet)
                            {
                                var districtId = (int)rec["district_id"];
                                Element e1 = eSource.Q(string.Format(":root > option[value='{0}']", districtId));
                                if (e1 != null)
                                {
                                    e1.SetState(ElementState.STATE_CHECKED).SetAttr("p");
                                }
                            }
                        }
                        eSource.SetAttr("loaded", "1");
                    }
                }

            }
            catch(Exception)
            {
                // Any failure while loading or marking districts is replaced by this alert; the
                // original exception is not passed on.
                throw new AlertException("地区异常");
            }
        }

        /// <summary>
        /// 对应历史数据发生改变的时候
        /// </summary>

        [SelectChanged("#his_data")]
        private void OnHisDataChange(Element e)
        {
            // hisDate is read before the redraw, because OnClickSelectLogistics and later district
            // loads pass it to their queries.
            hisDate = Q("#his_data").StringValue;
            OnClickSelectLogistics();
        }

        //引用物流
        [Click("#btn_copy")]
        private void OnClickClear()
        {

            // logisticsType stays 0 until a logistics row has been read, so the copy window is
            // never opened without a source type.
            if (logisticsType == 0)
            {
                Alert("请选择物流类型");
                return;
            }

            // IsSys set to true marks the copy as coming from this system-recommended window; the
            // success alert shows only when the modal ends with IDOK.
            var par = new LogistcsStopDeliverAreaCopyParam
            {
                LogisticsType = logisticsType,
                LogisticsTypeName = logisticsTypeName,
                HisDate = hisDate,
                IsSys = true,
                Title = "引用停发区域"
            };
            if (this.DoModal<LogistcsStopDeliverAreaCopyWindow, LogistcsStopDeliverAreaCopyParam>(null, par) == IDOK)
            {
                Alert("引入成功");
            }
        }

        [Click("#test")]
        private void test()
        {
            // Runs the named statement with no arguments, apart from the current logistics type or
            // date.
            DB.Exec("setting.strategy.LogisticsSysStopDeliverArea.test");
        }

        #endregion
    }
}
