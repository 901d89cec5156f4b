/*
 * Edits logistics matching rules per region for the global scope, a warehouse or a shop, chosen by
 * a match mode stored in config. OnLoad builds a province and city tree from the local database.
 * Districts are added lazily when a city is selected. Selecting a region or changing the warehouse
 * or shop list calls LoadLogisticsMatch, which queries the rule for that region and fills the rule
 * fields plus two lists of threshold rows, one by paid amount and one by weight. Saving,
 * inheriting, batch overwriting and the log list all key on a path string built by GetPath from
 * the target ID and the region's ancestors.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/logistics_match.html", Title = "物流匹配", Style = Style.WS_CAPTION | Style.WS_DLGFRAME, Width = 800, Height = 600)]
    class LogisticsMatchWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Cached copy of the logistics_match_mode config value. 0 has no target, 1 uses the
        /// warehouse list and 2 uses the shop list. It changes only after OnMatchModeChange has
        /// written the config.
        /// </summary>
        int curMatchMode;
        protected override void OnLoad()
        {
            // The first option is the tree's root. It counts as level 0 unless the view gives it a
            // level attribute. Provinces are appended under it.
            Element regionTree = Q("#region_tree > option:first-child");
            regionTree.SetState(ElementState.STATE_COLLAPSED, 0);

            RowSet provinces = LDB.Rows("select province_id,name from province");

            foreach (Row o in provinces)
            {
                Element province = new Element("option", o["name"]);
                province.SetAttr("value", o["province_id"]);
                province.SetAttr("level", "1");
                province.SetState(Htmlayout.ElementState.STATE_COLLAPSED, 0);
                regionTree.Append(province);
            }
            Element cities = null;
            // Cities are ordered by province, so the parent lookup below runs once per province
            // rather than once per city.
            RowSet cityrows = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");

            int curProvince = 0;

            foreach (Row row in cityrows)
            {
                int province_id = (int)row["province_id"];
                Object city_id = row["city_id"];
                Object city_name = row["name"];

                // For example, cities whose provinces come out as 11, 11, 12 trigger two lookups:
                // one for province 11 and one for province 12.
                if (curProvince != province_id)
                {
                    cities = regionTree.Q(String.Format(":root > option[value='{0}']", province_id));
                    curProvince = province_id;
                }

                Element city = new Element("option", city_name);
                city.SetAttr("value", city_id);
                city.SetAttr("level", "2");
                city.SetState(Htmlayout.ElementState.STATE_COLLAPSED, 0);
                cities.Append(city);
            }

            regionTree.SetState(Htmlayout.ElementState.STATE_EXPANDED, 0);

            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            Q("#logistics_match_mode").SetValue(curMatchMode);

            Q("#header").SetAttr("type", curMatchMode);

            // The amount/weight rule area is enabled only while the by-weight flag is set.
            // SetState's first argument adds states and the second clears them, so SetState(0,
            // DISABLED) enables the area.
            bool calc_logistics_by_weight = DB.Cfg.Get("calc_logistics_by_weight", false);
            Q("#calc_logistics_by_weight").SetValue(calc_logistics_by_weight);
            if (calc_logistics_by_weight)
            {
                Q("#logistics_rule_weightAndPaid").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#logistics_rule_weightAndPaid").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
            }
            // The log list is first attached with type 8 only. LoadLogisticsMatch later rebinds it
            // with a region path filter.
            Q("#logistics_opt_logs_list").Xcall("attach", "setting.strategy.LogisticsMatch.queryLog", new Dictionary<string, Object> {{ "type", 8 } });

            // Starts each list with one empty row that shows its add button instead of delete.
            OnAddPaidRow(0, 0, true);
            OnAddWeightRow(0, 0, string.Empty, true);

        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Returns the warehouse or shop picked for the current mode and throws AlertException when
        /// none is chosen. In mode 0 it returns 0, which becomes the "0#" prefix of paths.
        /// </summary>
        int GetTargetID()
        {
            int targetID = 0;

            if (curMatchMode == 1)
            {
                targetID = Q("#warehouse_list").IntegerValue;

                if (targetID == 0)
                {
                    throw new AlertException("请选择仓库");
                }
    
            }
            else if (curMatchMode == 2)
            {
                targetID = Q("#shop_list").IntegerValue;

                if (targetID == 0)
                {
                    throw new AlertException("请选择店铺");
                }
            }
            return targetID;
        }

        //导出物流匹配配置
        [MouseClick("#btn_export_match")]
        void OnClickExportMatch()
        {
        
            // Export runs the named server query. The matching import handlers below reload the
            // selected region afterwards.
            ExportBySQL("setting.strategy.LogisticsMatch.matchExport"); 
            
        }

        [Click("[import_code='logistics_match'] button")]
        void OnImportLogisticsMatch(Element e)
        {
            if (!Confirm("导入物流匹配将先清空现在设置，确定导入？"))
            {
                return;
            }
            // The check dialog must return IDOK before the import replaces the current settings.
            if (DoModal<ImplementChecklWindow, bool>(null, false, null) != IDOK)
            {
                return;
            }
            // Afterwards OnTargetChanged reloads the selected region so the form shows the
            // imported rules.
            Q("[import_code='logistics_match']").Import(true);//覆盖

            OnTargetChanged();

            Alert("处理完毕");
        }

        [Click("[import_code='logistics_match_update'] button")]
        void OnUpdateImportLogisticsMatch(Element btn)
        {
            // Update imports ask for one confirmation and skip the check dialog, unlike the full
            // imports.
            bool yes = Confirm("'更新导入-自由区间'将覆盖对应地区的物流匹配配置，确定导入（没有会重新插入）？");
            if (!yes)
            {
                return;
            }
            Q("[import_code='logistics_match_update']").Import(true);
            OnTargetChanged();
            Alert("处理完毕");
        }

        //导出物流匹配配置
        [MouseClick("#btn_export_match_fix")]
        void OnClickExportMatchFix()
        {
            ExportBySQL("setting.strategy.LogisticsMatch.matchFixExport");
        }

        [Click("[import_code='logistics_match_fix'] button")]
        void OnImportLogisticsMatchFix(Element e)
        {
            if (!Confirm("导入物流匹配将先清空现在设置，确定导入？"))
            {
                return;
            }
            if (DoModal<ImplementChecklWindow, bool>(null, false, null) != IDOK)
            {
                return;
            }
            Q("[import_code='logistics_match_fix']").Import(true);//覆盖

            OnTargetChanged();

            Alert("处理完毕");
        }

        [Click("[import_code='logistics_match_fix_update'] button")]
        void OnUpdateImportLogisticsMatchFix()
        {
             bool yes = Confirm("'更新导入-固定区间'将覆盖对应地区的物流匹配设置，确定导入（没有会重新插入）?");
             if (!yes)
             {
                 return;
             }
             Q("[import_code='logistics_match_fix_update']").Import(true);
             OnTargetChanged();

             Alert("处理完毕");
        }

        //选择匹配模式
        [SelectChanged("#logistics_match_mode")]
        void OnMatchModeChange(Element e)
        {
            // Changing mode needs two confirmations and the check dialog. Any refusal puts the
            // select back to curMatchMode, so the field, the config and the cached mode stay in
            // step.
            if (!Confirm("改变匹配模式将清除原有的设置，确定改变物流匹配模式吗？"))
            {
               e.SetValue(curMatchMode);
                return;
            }
            if (!Confirm("改变匹配模式将清除原有的设置，请再次确认！"))
            {
                e.SetValue(curMatchMode);
                return;
            }
            if (DoModal<ImplementChecklWindow, bool>(null, false, null) != IDOK)
            {
                e.SetValue(curMatchMode);
                return;
            }
            Int32 logisticsMatchMode = e.IntegerValue;

            // The config is written before curMatchMode is updated. The rules already on the form
            // are not reloaded here.
            DB.Cfg["logistics_match_mode"] = logisticsMatchMode;

            Q("#header").SetAttr("type", logisticsMatchMode);

            curMatchMode = logisticsMatchMode;
        }

        [ButtonStateChanged("#calc_logistics_by_weight")]
        void OnCalcLogisticsChange(Element e)
        {
            // When the current region inherits its parent's rule, the global toggle is refused.
            // The handler reverts the checkbox by setting the opposite value, and the config is
            // left unchanged.
            bool inherit = Q("#logistics_rule_inhert").BoolValue;
            
            if (!inherit)
            {
                if (e.BoolValue)
                {
                    if (!Confirm("确定启用按金额/重量匹配物流吗？"))
                    {
                        e.SetValue(false);
                        return;
                    }
                    if (!Confirm("再次确定启用按金额/重量匹配物流吗？"))
                    {
                        e.SetValue(false);
                        return;
                    }
                    Q("#logistics_rule_weightAndPaid").SetState(0, ElementState.STATE_DISABLED);
                    // Enabling is saved only after two confirmations, while disabling below is
                    // saved at once. Either way the raw checkbox value is stored.
                    DB.Cfg["calc_logistics_by_weight"] = e.Value;
                }
                else
                {
                    Q("#logistics_rule_weightAndPaid").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                    DB.Cfg["calc_logistics_by_weight"] = e.Value;
                }
            }
            else
            {
                Alert("继承自上级 全局启用按金额/重量匹配物流无效");
                if (e.BoolValue)
                {
                    Q("#calc_logistics_by_weight").SetValue(false);
                }
                else
                {
                    Q("#calc_logistics_by_weight").SetValue(true);
                }
            }
        }


        /// <summary>
        /// Fires for either target list. Nothing loads until a region option is current.
        /// </summary>
        [SelectChanged("#warehouse_list,#shop_list")]
        void OnTargetChanged()
        {
            Element curOption = Q("#region_tree option:current");

            if (curOption != null)
            {
                LoadLogisticsMatch(curOption);
            }
        }

        //选择地区
        [SelectChanged("#region_tree")]
        void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {
            Element source = evt.Source;
            
            try
            {
                // Level 2 is a city. Its districts are read from the local database only on the
                // first selection, which the loaded attribute guards, and are appended as level 3
                // children.
                if (source.AttrInt("level",0) == 2)
                {
                    int city = source.AttrInt("value", 0);
                    if (source.AttrInt("loaded",0) == 0)
                    {
                        source.SetAttr("loaded", "1");
                        RowSet districts = LDB.Rows("select district_id,name from district where city_id=:city_id", city);
                        foreach (Row row in districts)
                        {
                            Element district = new Element("option", row["name"]);
                            district.SetAttr("value", row["district_id"]);
                            district.SetAttr("level", "3");
                            source.Append(district);
                        }
                        source.SetState(Htmlayout.ElementState.STATE_EXPANDED, 0);
                    }
                }
               
                LoadLogisticsMatch(source);
            }
            catch (Exception)
            {
                // Any failure while loading districts or the rule, including the AlertException
                // thrown by GetTargetID, is replaced by a single region alert.
                throw new AlertException("地区异常");
            }
        }

        /// <summary>
        /// Queries the rule for a region and fills the form. The first returned row supplies the
        /// shared rule fields, and every row becomes a paid or weight threshold row.
        /// </summary>
        void LoadLogisticsMatch(Element curOption)
        {
            int level = curOption.AttrInt("level", 0);
            Dictionary<String, Object> where = new Dictionary<String, Object> { { "target_id", GetTargetID() }, { "province", 0 }, { "city", 0 }, { "district", 0 }, { "level", level } };

            int regionId = curOption.AttrInt("value", 0);//获取地区ID

            //获取路径path
            if (level == 3)
            {
                where["district"] = regionId;
                // Walks up one parent per step. For example, district 501 under city 50 under
                // province 5 gives district=501, city=50 and province=5. The national root leaves
                // all three at 0.
                curOption = curOption.Parent;
                regionId = curOption.AttrInt("value", 0);
                level = 2;
            }
            if (level == 2)
            {
                where["city"] = regionId;
                curOption = curOption.Parent;
                regionId = curOption.AttrInt("value", 0);
                level = 1;
            }
            if (level == 1)
            {
                where["province"] = regionId;
            }

            // Old rows and values are cleared first, so every branch below only appends.
            CleanLines();

            RowSet rowset = DB.Rows("setting.strategy.LogisticsMatch.query", where);



            if (rowset.Count > 0)
            {
                var Field = new string[]{"logistics_id","except_logistics_id",
                                "except_words",
                                "except_logistics_id2",
                                "except_words2"};
                Q("#logistics_rule_cnt").Bind(rowset[0], Field);
                Q("#logistics_rule").Bind(rowset[0], "remark");
               

                //是否生成一条初始化
                int paidCreate = 0;
                int weightCreate = 0;
                //两种类型
                for (int i = 0; i < rowset.Count; i++)
                {
                    Row row = rowset[i];
                    // Type 0 rows are paid-amount thresholds, and any other type is a weight row.
                    // The first row of each list gets the add button instead of delete.
                    int type = row["type"].ToInteger();
                    //按金额
                    if (type == 0)
                    {
                        // A paid row gets the first-row flag only at index 0 of the whole result,
                        // and only that case counts in paidCreate.
                        if (i == 0)
                        {                    
                            paidCreate++;
                            OnAddPaidRow(row["paid_weight"].ToDecimal(0), row["logistics_id_ex"].ToInteger(), true);
                        }
                        else
                        {
                            OnAddPaidRow(row["paid_weight"].ToDecimal(0), row["logistics_id_ex"].ToInteger(), false);
                        }
                    }
                    else
                    {
                       if (weightCreate == 0)
                       {
                           OnAddWeightRow(row["paid_weight"].ToDecimal(0), row["logistics_id_ex"].ToInteger(), row["except_words_ex"].ToString(), true);
                           weightCreate++;
                       }
                       else
                       {
                           OnAddWeightRow(row["paid_weight"].ToDecimal(0), row["logistics_id_ex"].ToInteger(), row["except_words_ex"].ToString(), false);
                       }
                    }
                }

                // If no row of a type received the add button, an empty one is appended, so each
                // list has a row with an add button.
                if (paidCreate == 0)
                {
                    OnAddPaidRow(0, 0, true);
                }
                if (weightCreate == 0)
                {
                    OnAddWeightRow(0, 0, string.Empty, true);
                }

                if (Q("#calc_logistics_by_weight").BoolValue)
                {
                    Q("#logistics_rule_weightAndPaid").SetState(0, ElementState.STATE_DISABLED);
                }
                else
                {
                    Q("#logistics_rule_weightAndPaid").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                }
            }
            else
            {
                OnAddPaidRow(0, 0, true);
                OnAddWeightRow(0, 0, string.Empty, true);
            }

            // where["level"] still holds the selected level, although the local level was lowered
            // while walking up. For example, selecting a city (level 2) and receiving a level 1
            // row marks the rule as inherited and disables its fields.
            Q("#logistics_rule_inhert").SetValue(rowset.Count > 0 && ((Int32)where["level"] != (Int32)rowset[0]["level"]));
         
            Q("#logistics_rule_cnt").ChangeState(rowset.Count > 0 && ((Int32)where["level"] != (Int32)rowset[0]["level"]), ElementState.STATE_DISABLED);
            Q("#logistics_rule").Field("remark").ChangeState(rowset.Count > 0 && ((Int32)where["level"] != (Int32)rowset[0]["level"]), ElementState.STATE_DISABLED);
          
            // Rebinds the log list filtered by this region's path and type 8.
            String path = GetPath(Q("#region_tree option:current"), GetTargetID() + "#");
            Q("#logistics_opt_logs_list").DbPageBind("setting.strategy.LogisticsMatch.queryLog", new Dictionary<string, Object>() {{"path", path},{"type", 8}});

        }

        //清空所有
        void CleanLines()
        {
            //clear the old value
            Q("#paid_div").Clear(true);
            Q("#weight_div").Clear(true);
            //原因关键字 整单关键字
            ForEach(e => e.SetValue(string.Empty), "#logistics_rule_cnt [field]");
            Q("#logistics_rule").Field("remark").SetValue(string.Empty);
        }

        //继承上级的匹配
        [ButtonStateChanged("#logistics_rule_inhert")]
        void OnInheritMatchChange(Element e)
        {
            // Checking the box deletes this region's own rule at its path, then reloads so the
            // query can return an ancestor's rule. The national root at level 0 has no parent and
            // is refused.
            Element curOption = Q("#region_tree option:current");

            if (curOption == null)
            {
                return;
            }

            if (e.BoolValue)
            {
                int level = curOption.AttrInt("level", 0);
                if (level == 0)
                {
                    Alert("全国没有上一级");
                    e.SetValue(false);
                    return;
                }
                if (!Confirm("确定要使用上一级设置吗？"))
                {
                    e.SetValue(false);
                    return;
                }
                String path = GetPath(curOption, GetTargetID()+"#");
                DB.Call("setting.strategy.LogisticsMatch.delete", path);
                LoadLogisticsMatch(curOption);
            }
            else
            {
                // Unchecking only re-enables the fields. Nothing is written until the region is
                // saved.
                Q("#logistics_rule_cnt").ChangeState(false, ElementState.STATE_DISABLED);
                Q("#logistics_rule").Field("remark").ChangeState(false, ElementState.STATE_DISABLED);
                //不继承上级策略
                if (!Q("#calc_logistics_by_weight").BoolValue)
                {
                    Q("#logistics_rule_weightAndPaid").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                }
                else
                {
                    Q("#logistics_rule_weightAndPaid").SetState(0, ElementState.STATE_DISABLED);
                }
            }
        }

        //获取所有上级选项ID，包括自身
        String GetPath(Element option, string prefix)
        {
            // Builds the path as the prefix followed by IDs from province down. For example,
            // target 7 with district 501 in city 50 in province 5 gives "7#,5,50,501". A level 0
            // option yields just "7#".
            int level = option.AttrInt("level", 0);
            List<object> list = new List<object>();
            
            int value = option.AttrInt("value", 0);
            //获取路径path
            if (level == 3)
            {
                list.Add(value);
                option = option.Parent;
                value = option.AttrInt("value", 0);
                level = 2;
            }
            if (level == 2)
            {
                list.Add(value);
                option = option.Parent;
                value = option.AttrInt("value", 0);
                level = 1;
            }
            if (level == 1)
            {
                list.Add(value);
            }
            list.Add(prefix);
            list.Reverse();
            return String.Join(",", list);
        }

        //隐藏关键词
        [Click("#except_keyword_show")]
        void OnExpandExcept(Element e)
        {
            // Toggles the deleted attribute on the keyword area of the clicked row. The local
            // variable treats the attribute's presence as hidden.
            Element exceptKeywordDiv = e.SelectParent("#onetr",0).Q("#except_keyword_weight");
            bool isHidden = false;
            isHidden = exceptKeywordDiv.AttrExists("deleted");
            if (isHidden)
            {
                exceptKeywordDiv.SetAttr("deleted", null);
            }
            else
            {
                exceptKeywordDiv.SetAttr("deleted", string.Empty);
            }
        }



        //保存运费规则
        [Click("#btn_save_region")]
        void OnClickSaveRegion()
        {
            Element curOption = Q("#region_tree option:current");
            //判断是否选择
            if (curOption == null)
            {
                Alert("请选择地区");
                return;
            }

            int level = curOption.AttrInt("level", 0);

            int targetID = GetTargetID();

            String path = GetPath(curOption, targetID + "#");

            List<Dictionary<string, object>> paidList = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> weightList = new List<Dictionary<string, object>>();

            // Every child div of each list is collected, including rows marked deleted by
            // OnDelete. Inputs marked not_update or not_insert are left out.
            Q("#logistics_rule_weightAndPaid").A("#paid_div>div").ForEach(e => paidList.Add(e.Inputs("[field]:not([not_update]):not([not_insert])")));

            Q("#logistics_rule_weightAndPaid").A("#weight_div>div").ForEach(e => weightList.Add(e.Inputs("[field]:not([not_update]):not([not_insert])")));


            //对行进行验证
            if (!validateInputs(paidList, "应收金额"))
            {
                return;
            }
            if (!validateInputs(weightList, "重量"))
            {
                return;
            }

            // Rule fields come from the by-weight container. cur_mode becomes "0-", "1-" or "2-",
            // and any mode other than 0 or 1 maps to "2-".
            Dictionary<String, Object> rule = Q("#logistics_rule_by_weight").Fields(false,
                new string[]{"logistics_id",
                                "except_words",
                                "except_logistics_id",
                                "except_words2",
                                "except_logistics_id2","remark"});
            //这里保存运费规则
            rule["cur_mode"] = curMatchMode == 0 ? "0-" : (curMatchMode == 1 ? "1-" : "2-");
            rule["path"] = path;
            rule["level"] = level;
            rule["target_id"] = targetID;
            rule["remark"] = Q("#logistics_rule").Field("remark").Value;

            // The rule and both row lists go to the server in one call, and only after both lists
            // pass validation.
            DB.Call("setting.strategy.LogisticsMatch.insertOrUpdate", rule, paidList, weightList);

            Alert("保存成功");
        }

        //批量覆盖
        [Click("#btn_batch_copy")]
        void OnClickBatchCopy()
        {
            Element curOption = Q("#region_tree option:current");
            //判断是否选择
            if (curOption == null)
            {
                Alert("请选择地区");
                return;
            }
            if (!Confirm("确定要覆盖所有下级地址的物流匹配设置吗？"))
            {
                return;
            }
            int level = curOption.AttrInt("level", 0);

            int targetID = GetTargetID();

            String path = GetPath(curOption, targetID + "#");
            Dictionary<String, Object> rule = new Dictionary<String, Object>();
            rule["cur_mode"] = curMatchMode == 0 ? "0-" : (curMatchMode == 1 ? "1-" : "2-");
            rule["path"] = path;
            rule["level"] = level;
            rule["target_id"] = targetID;
            // Only the region key is sent here: mode, path, level and target. No rule fields or
            // rows are included.
            DB.Call("setting.strategy.LogisticsMatch.cleanRulesBelow", rule);
            Alert("覆盖成功");
        }

        //对行进行验证
        bool validateInputs(List<Dictionary<string, object>> detailList, string paidOrWeight)
        {
            // Each row must have a non-empty paid_weight, and a positive threshold needs a
            // logistics choice. Thresholds must strictly increase: 0, 5, 10 passes, while 0, 5, 5
            // fails on the third row. The first failing row shows an alert and the method returns
            // false.
            for (int i = 0; i < detailList.Count; i++)
            {
                Dictionary<String, Object> listOnes = detailList[i];
                // Empty input is rejected outright, while 0 is accepted even without a logistics
                // choice.
                if ((string)listOnes["paid_weight"] == string.Empty)
                {
                    Alert("不能空格填写！");
                    return false;
                }
                if (listOnes["paid_weight"].ToDecimal(0) > 0  && listOnes["logistics_id_ex"].ToInteger() == 0)
                {
                    Alert("存在一行" + paidOrWeight + "已设置，对应物流未设置,请将此行" + paidOrWeight + "填写为0");
                    return false;
                }
                if (i != 0)
                {
                    if (listOnes["paid_weight"].ToDecimal(0).CompareTo(detailList[i - 1]["paid_weight"].ToDecimal(0)) <= 0)
                    {
                        Alert(paidOrWeight + "必须大于上一条!");
                        return false;
                    }
                }
            }
            return true;
        }

        //复制物流匹配
        [Click("#btn_logistics_copy")]
        void OnClickLogisticsCopy()
        {
            // Mode 0 has no warehouse or shop to copy between. The copy dialog's result is
            // ignored, and the form is not reloaded afterwards.
            if (curMatchMode == 0)
            {
                Alert("全局策略无需复制");
                return;
            }
            DoModal<LogisticsMatchCopy, bool>(null, false, null);
        }

        //删除行
        [Click("#btn_delete2")]
        void OnDelete(Element e)
        {
            Element one = e.SelectParent("#onetr", 0);
            // Rows with a nonzero record ID stay on the page, marked deleted with the checked
            // state cleared. Rows without one are destroyed.
            if (one.RecId() != 0)
            {
                one.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
            }
            else
            {
                one.Destroy();
            }
        }

        //添加按金额/数量行
        [Click("#btn_add_paid")]
        void OnAddPaid()
        {
            OnAddPaidRow(0, 0, false);
        }

        //添加按重量/体积行
        [Click("#btn_add_weight")]
        void OnAddWeight()
        {
            OnAddWeightRow(0, 0, string.Empty, false);
        }

        /// <summary>
        /// Clones the template row, appends it to the weight list and then fills it. isHidden swaps
        /// the delete button for the add button, which is used for the first row of a list.
        /// </summary>
        void OnAddWeightRow(Decimal weight, int logisticsId, string exWords, bool isHidden)
        {
            Element temp = Q("#weight_temp > div");
            Element one = temp.Clone();
            Q("#weight_div").Append(one);

            // The threshold is shown as formatted by ModelUtils.ToAmount.
            one.Field("paid_weight").SetValue(ModelUtils.ToAmount(weight));

            one.Field("logistics_id_ex").SetValue(logisticsId.ToInteger());
            one.Field("except_words_ex").SetValue(exWords.ToString());

            if (isHidden)
            {
                one.Q("#add_div2").SetStyleAttr("display", "block");
                one.Q("#delete_div2").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Works like OnAddWeightRow but has no keyword field, and uses the paid template with
        /// add_div1 and delete_div1.
        /// </summary>
        void OnAddPaidRow(Decimal paid, int logisticsId, bool isHidden)
        {
            Element temp = Q("#paid_temp > div");
            Element one = temp.Clone();
            Q("#paid_div").Append(one);

            one.Field("paid_weight").SetValue(ModelUtils.ToAmount(paid));
            one.Field("logistics_id_ex").SetValue(logisticsId.ToInteger());

            if (isHidden)
            {
                one.Q("#add_div1").SetStyleAttr("display", "block");
                one.Q("#delete_div1").SetStyleAttr("display", "none");
            }
        }
    }
}
