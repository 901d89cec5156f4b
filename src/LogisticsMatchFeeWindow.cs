/*
 * Edits logistics fees per region for the current match target. A province/city/district tree is
 * built from the local database, and selecting a node or changing the warehouse or shop reloads
 * that region's fee entries and operation log. curMatchMode, read from the global setting in
 * OnLoad, decides whether GetTargetID reads the warehouse list or the shop list, and loading,
 * importing, editing and deleting all go through it. After a change, refreshLogisticFee reruns
 * LoadLogisticsMatch on the current tree node. Unless opened with dictionary arguments, the window
 * may hand over to a newer window instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;

using LorreZo.Model;
using CommonUtil;
using LorreZo.Control;
using System.IO;
using fastJSON;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/logistics_match_fee.html", Title = "物流资费", Width = 950, Height = 600,
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    class LogisticsMatchFeeWindow : BaseWindow<Object>
    {
        private int curMatchMode;

        //加载地区树
        protected override void OnLoad()
        {
            // Without dictionary arguments, the new-UI flag (default 1) decides. Nonzero switches
            // to the newer window and skips building this one; zero keeps this view and shows the
            // #switch button. Dictionary arguments always load this view.
            if (!(this.args is IDictionary<string, object>))
            {
                if (LDB.Cfg.Get("logistics_match_fee_ui_new", 1) != 0)
                {
                    OnClickDataDiv();
                    return;
                }
                Q("#switch").SetStyleAttr("display", "block");
            }

            Element regionTree = Q("#region_tree > option:first-child");

            //全国默认展开
            regionTree.SetState(ElementState.STATE_COLLAPSED, 0);
            // Provinces become level-1 options appended under the tree's first option.
            RowSet provinces = LDB.Rows("select province_id,name from province");
            foreach (Row province in provinces)
            {
                Element opt = new Element("option", province["name"]);
                opt.SetAttr("value", province["province_id"]);
                opt.SetAttr("level", "1");
                opt.SetState(ElementState.STATE_COLLAPSED, 0);
                regionTree.Append(opt);
            }

            //获取市
            RowSet rows = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");

            // Cities come sorted by province_id, so the parent province option is looked up only
            // when the id changes; e.g. cities of provinces 3,3,5 cost two lookups. Districts are
            // not loaded here; they are loaded on the first selection of a city.
            int lastPid = 0;
            Element parentElem = null;
            foreach (Row row in rows)
            {
                int province_id = (int)row["province_id"];
                object city_id = row["city_id"];
                object name = row["name"];

                if (lastPid != province_id)
                {
                    parentElem = regionTree.Q(String.Format(":root > option[value='{0}']", province_id));
                    lastPid = province_id;
                }

                Element opt = new Element("option", name);
                opt.SetAttr("value", city_id);
                opt.SetAttr("level", "2");
                opt.SetState(ElementState.STATE_COLLAPSED, 0);
                parentElem.Append(opt);
            }

            //第一项地区定位
            regionTree.SetState(ElementState.STATE_EXPANDED, 0);




            //获取全局策略,根据不同策略进入不同的模式
            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            Q("#header").SetAttr("type", curMatchMode);

            //加载操作记录
            Dictionary<String, Object> condition = new Dictionary<string, object>();
            condition.Add("type", 22);
            Q("#logistics_opt_logs_list").Xcall("attach", "setting.strategy.LogisticsMatch.queryLog", condition);

            Q("#logistics_fee_first_price").SetValue(DB.Cfg.Get("logistics_fee_first_price", false));

            // The last chosen target is restored from the local config that OnTargetChanged
            // writes.
            int targetId = LDB.Cfg.Get("logistics_match_fee_target_id", 0);
            SetTargetID(targetId);
        }

        /// <summary>
        /// Passes the mode and both list values to the trial dialog; an unselected list gives 0.
        /// </summary>
        [Click("#postage_trial")]
        void OnClickPostageTrial()
        {
            PostageTrialParams dialogParams = new PostageTrialParams();
            dialogParams.curMatchMode = curMatchMode;
            dialogParams.warehouseId = Q("#warehouse_list").IntegerValue;
            dialogParams.shopId = Q("#shop_list").IntegerValue;
            this.DoModal<PostageTrialWindows, PostageTrialParams>(null, dialogParams);
        }

        /// <summary>
        /// Stores the checkbox value straight into the global config on each toggle.
        /// </summary>
        [ButtonStateChanged("#logistics_fee_first_price")]
        void OnFeeFirstHeavy(Element e)
        {
            DB.Cfg["logistics_fee_first_price"] = e.Value;
        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Returns the selected warehouse id in mode 1 or shop id in mode 2, and throws an
        /// AlertException when that list's value is 0. In any other mode, such as 0, it returns 0
        /// without checking. Callers rely on the throw to stop before touching data.
        /// </summary>
        private int GetTargetID()
        {
            int targetId = 0;
            if (curMatchMode == 1)
            {
                targetId = Q("#warehouse_list").IntegerValue;
                if (targetId == 0)
                {
                    throw new AlertException("请选择仓库");
                }
            }
            else if (curMatchMode == 2)
            {
                targetId = Q("#shop_list").IntegerValue;
                if (targetId == 0)
                {
                    throw new AlertException("请选择店铺");
                }

            }
            return targetId;
        }

        /// <summary>
        /// Mirrors GetTargetID: writes the id into the list for the current mode and does nothing
        /// in other modes.
        /// </summary>
        private void SetTargetID(int targetId)
        {
            if (curMatchMode == 1)
            {
                Q("#warehouse_list").SetValue(targetId);
            }
            else if (curMatchMode == 2)
            {
                Q("#shop_list").SetValue(targetId);
            }
        }


        /// <summary>
        /// 导出方法
        /// </summary>
        [Click("#btn_export_fee")]
        private void OnClickExportFee()
        {
            ExportBySQL("setting.strategy.LogisticsFee.feeExport", false, null, null, null, null);
            refreshLogisticFee();
        }

        /// <summary>
        ///覆盖全部
        /// </summary>
        [Click("#allCover")]
        private void OnImportPostageAll(Element btn)
        {
            // Replacing everything needs both this confirmation and a result of 1 from the
            // ImplementChecklWindow dialog; any other result cancels. The import then receives 1
            // and target 0.
            bool res = Confirm("将会清除所有物流邮资设置，确定导入？");
            if (!res)
            {
                return;
            }
            //提示权限判断
            int isYes = this.DoModal<ImplementChecklWindow, bool>();
            if (isYes != 1)
            {
                return;
            }
            Q("[import_code=logistics_postage_fee]").Import("setting.strategy.LogisticsFeeConfigImport", 1, 0);
            Alert("处理完毕");
        }

        /// <summary>
        /// 覆盖当前
        /// </summary>
        [Click("#pickCover")]
        private void OnImportPostageCurrent(Element btn)
        {
            // The target is read before confirming, so a missing warehouse or shop aborts through
            // the AlertException without a prompt. The import then receives 2 and that target id.
            int targetId = GetTargetID();
            bool res = Confirm("将先清空当前仓库/店铺的资费设置，确定导入？");
            if (!res)
            {
                return;
            }
            Q("[import_code=logistics_postage_fee_by_warshop]").Import("setting.strategy.LogisticsFeeCurWarShopImport", 2, targetId);
            Alert("处理完毕");
            refreshLogisticFee();
        }

        /// <summary>
        /// 覆盖已有，没有则新增
        /// </summary>
        [Click("#curCover")]
        private void OnImportPostageWare(Element btn)
        {
            bool res = Confirm("导入将覆盖已有的资费设置，确定导入（没有会重新插入）？");
            if (!res)
            {
                return;
            }

            // Receives 3 and target 0; per the confirmation text, existing fees are overwritten
            // and missing ones inserted.
            Q("[import_code=logistics_postage_fee]").Import("setting.strategy.LogisticsFeeConfigImport", 3, 0);
            Alert("处理完毕");
            refreshLogisticFee();
        }

        [SelectChanged("#warehouse_list,#shop_list")]
        private void OnTargetChanged()
        {
            // Saving goes through GetTargetID, so a cleared selection raises the alert and skips
            // both the save and the reload.
            LDB.Cfg["logistics_match_fee_target_id"] = GetTargetID();

            Element curOption = Q("#region_tree option:current");
            if (curOption != null)
            {
                LoadLogisticsMatch(curOption);
            }
        }

        /// <summary>
        /// 选择地区变化
        /// </summary>
        [SelectChanged("#region_tree")]
        private void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {

            Element curOption = evt.Source;

            try
            {
                // A city's districts are fetched once. The loaded attribute marks the city, so
                // later selections only reload fees.
                if (curOption.AttrInt("level", 0) == 2)
                {
                    int city_id = curOption.AttrInt("value", 0);

                    if (curOption.AttrInt("loaded", 0) == 0)
                    {
                        curOption.SetAttr("loaded", "1");

                        RowSet districts = LDB.Rows("select district_id,name from district where city_id=:city_id", city_id);
                        foreach (Row district in districts)
                        {
                            Element opt = new Element("option", district["name"]);
                            opt.SetAttr("value", district["district_id"]);
                            opt.SetAttr("level", "3");
                            curOption.Append(opt);
                        }

                        curOption.SetState(ElementState.STATE_EXPANDED, 0);
                    }

                }

                LoadLogisticsMatch(curOption);
            }
            catch (Exception)
            {
                // Any exception while loading, including an AlertException from GetTargetID, is
                // replaced by a generic region error alert.
                throw new AlertException("地区异常");
            }
        }

        /// <summary>
        /// 加载物流匹配
        /// </summary>
        /// <param name="curOption"></param>
        private void LoadLogisticsMatch(Element curOption)
        {
            // Walks from the selected option up through its parents, filling district, city and
            // province by level. E.g. district 101 in city 10 in province 1 gives province 1, city
            // 10, district 101, level 3; selecting city 10 leaves district 0. A level-0 option
            // sends all zeros.
            int curLevel = curOption.AttrInt("level", 0);
            Dictionary<string, object> pars = new Dictionary<string, object>
            {
                { "target_id", GetTargetID() },
                { "province",0},
                { "city",0},
                { "district",0},
                { "level",curLevel}
            };


            //地区变化
            int curValue = curOption.AttrInt("value", 0);
            if (curLevel == 3)
            {
                pars["district"] = curValue;

                curOption = curOption.Parent;
                curValue = curOption.AttrInt("value", 0);
                curLevel = 2;
            }

            if (curLevel == 2)
            {
                pars["city"] = curValue;

                curOption = curOption.Parent;
                curValue = curOption.AttrInt("value", 0);
                curLevel = 1;
            }


            if (curLevel == 1)
            {
                pars["province"] = curValue;
            }


            LoadLogisticsFee(pars);

            //加载操作记录
            string path = GetPath(Q("#region_tree option:current"), GetTargetID() + "#");
            Dictionary<string, object> condition = new Dictionary<string, object>();
            condition.Add("path", path);
            condition.Add("type", 22);

            Q("#logistics_opt_logs_list").DbPageBind("setting.strategy.LogisticsMatch.queryLog", condition);
        }

        /// <summary>
        /// 加载资费
        /// </summary>
        /// <param name="pars"></param>
        private void LoadLogisticsFee(Dictionary<string, object> pars)
        {
            RowSet rows = DB.Rows("setting.strategy.LogisticsFee.query", pars);

            if (Q("#logistics_fee_list > div") != null)
            {
                // Old entries are removed only when the list holds a div.
                Q("#logistics_fee_list").Clear();
            }

            List<int> set = new List<int>();

            if (rows.Count > 0)
            {
                Element temp_logistics_div = Q("#logistics_fee_temp > div");
                Element temp_postage_fee = Q("#postage_temp > div");

                foreach (Row row in rows)
                {

                    int postage_id = row["postage_id"].ToInteger();

                    // Rows are grouped by postage_id: the first row creates an entry from the
                    // template, and later rows with that id only add items to it. A row with
                    // postage_method 1 still creates or joins the entry but adds no item.
                    Element logistics_fee_div = Q(string.Format(".logistics_fee[data-postage_id={0}]", postage_id));
                    int main_logistics_id = row["main_logistics_id"].ToInteger();


                    if (logistics_fee_div == null)
                    {
                        // A new postage_id whose logistics_id already has an entry is skipped.
                        // E.g. rows (postage 5, logistics 3), (5, 3), (7, 3) give one entry for
                        // postage 5, and the row for postage 7 is dropped.
                        if (set != null && set.Count > 0)
                        {
                            if (set.Contains(row["logistics_id"].ToInteger()))
                            {
                                continue;
                            }
                        }

                        logistics_fee_div = temp_logistics_div.Clone();
                        Q("#logistics_fee_list").Append(logistics_fee_div);
                        logistics_fee_div.Bind(row).SetData("postage_id", postage_id).SetData("main_logistics_id", main_logistics_id);

                        // main_logistics_id -1 marks the main logistics; it shows a tip here and
                        // triggers extra confirmations on delete.
                        if (main_logistics_id == -1)
                        {
                            logistics_fee_div.Q(".main_logistics_tip").SetStyleAttr("display", "block");
                        }

                        set.Add(row["logistics_id"].ToInteger());
                    }

                    //资费重量 计费方式为首重  不创建该div
                    if (row["postage_method"].ToInteger() != 1)
                    {
                        Element logistics_fee_item = temp_postage_fee.Clone();
                        logistics_fee_div.Append(logistics_fee_item);

                        logistics_fee_item.Bind(row);
                    }


                }


            }
        }

        /// <summary>
        /// Collects the option's values from the lowest level up, appends the prefix and reverses,
        /// so the prefix comes first. E.g. prefix "7#" with district 101 under city 10 under
        /// province 1 gives "7#,1,10,101", and a level-0 option gives just "7#".
        /// </summary>
        private string GetPath(Element option, string prefix)
        {

            int curLevel = option.AttrInt("level", 0);
            List<object> paths = new List<object>();


            //地区变化
            int curValue = option.AttrInt("value", 0);
            if (curLevel == 3)
            {
                paths.Add(curValue);

                option = option.Parent;
                curValue = option.AttrInt("value", 0);
                curLevel = 2;
            }

            if (curLevel == 2)
            {
                paths.Add(curValue);

                option = option.Parent;
                curValue = option.AttrInt("value", 0);
                curLevel = 1;
            }


            if (curLevel == 1)
            {
                paths.Add(curValue);
            }


            paths.Add(prefix);
            paths.Reverse();
            return String.Join(",", paths);
        }

        /// <summary>
        /// 新增物流资费
        /// </summary>
        [Click("#btn_add_fee")]
        private void OnClickAddFee()
        {
            // A current tree option is required. Its level goes to the dialog, and the list
            // reloads only when the dialog returns IDOK.
            Element repoTree = Q("#region_tree option:current");
            if (repoTree == null)
            {
                Alert("请选择地址");
                return;
            }

            int targetId = GetTargetID();
            string path = GetPath(repoTree, targetId + "#");
            LogisticsFeeParams dialogParams = new LogisticsFeeParams()
            {
                Path = path,
                TargetId = targetId,
                Level = repoTree.AttrInt("level", 0),
                isQuote = false
            };
            if (this.DoModal<LogisticsFeeWindow, LogisticsFeeParams>(null, dialogParams) == IDOK)
            {
                refreshLogisticFee();
            }
        }

        /// <summary>
        /// 修改资费
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_chg_fee")]
        private void OnClickChgFee(Element e)
        {
            bool isQuote = false;

            // The entry's checkbox is checked while the dialog is open and cleared after it
            // closes; declining the quote prompt returns with it still checked.
            Element logistics_fee = e.SelectParent(".logistics_fee", 0);

            //选中修改的记录
            logistics_fee.Field("is_check").SetState(ElementState.STATE_CHECKED, 0);
            //是引用的
            if (logistics_fee.Field("is_inherit").BoolValue)
            {
                // An inherited entry can be edited only by first quoting it into a local fee,
                // which the dialog learns through isQuote.
                isQuote = Confirm("确定引用上级资费，创建本地资费吗？");

                if (!isQuote)
                {
                    return;
                }

            }


            Element regionTree = Q("#region_tree option:current");
            int targetId = GetTargetID();
            LogisticsFeeParams dialogParams = new LogisticsFeeParams()
            {
                RecId = logistics_fee.GetData("postage_id", 0),
                Path = GetPath(Q("#region_tree option:current"), targetId + "#"),
                TargetId = targetId,
                Level = regionTree.AttrInt("level", 0),
                isQuote = isQuote
            };


            if (this.DoModal<LogisticsFeeWindow, LogisticsFeeParams>(null, dialogParams) == IDOK)
            {
                refreshLogisticFee();
            }

            logistics_fee.Field("is_check").SetState(0, ElementState.STATE_CHECKED);
        }

        /// <summary>
        /// 选择删除事件
        /// </summary>
        [Click("#btn_del_fee")]
        private void OnClickDelFee(Element e)
        {
            // Each checked entry marked as main logistics needs its own confirmation, and
            // declining any one of them cancels the whole deletion.
            List<Element> checkList = A("#logistics_fee_list [field='is_check']:checked");

            if (checkList.Count == 0)
            {
                Alert("请选择资费");
                return;
            }

            //主物流记录提示
            foreach (Element checkEle in checkList)
            {
                Element logistics_fee_divCheck = checkEle.SelectParent(".logistics_fee", 0);

                if (logistics_fee_divCheck.GetData("main_logistics_id", 0).ToInteger() == -1)
                {
                    string mainName = logistics_fee_divCheck.Q("[field=logistics_id] > caption").GetText();

                    if (!Confirm(mainName + " 是主物流，确定要删除物流资费吗？"))
                    {
                        return;
                    }
                }
            }

            List<int> deleteIDs = new List<int>();
            // Checked entries are collected again. An inherited one shows an alert and is left
            // out, while the rest are still gathered for the final confirmation.
            A("#logistics_fee_cnt [field='is_check']:checked").ForEach(element =>
            {
                Element logistics_fee_div = element.SelectParent(".logistics_fee", 0);

                if (logistics_fee_div.Field("is_inherit").BoolValue)
                {
                    Alert("存在继承自上级的，不可修改");
                    return;
                }

                int postage_id = logistics_fee_div.GetData("postage_id", 0);
                deleteIDs.Add(postage_id);
            });

            if (deleteIDs.Count > 0 && Confirm("确定删除选中的资费设置？"))
            {
                int targetId = GetTargetID();
                // GetTargetID runs before the delete, so a missing target aborts before anything
                // is removed.
                DB.Exec("setting.strategy.LogisticsFee.delete", deleteIDs, targetId);
                refreshLogisticFee();
            }
        }

        /// <summary>
        /// 删除某个资费
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_del_one_fee")]
        private void OnClickDelOneFee(Element e)
        {
            // Inherited entries cannot be deleted here. A main logistics entry gets its own named
            // prompt instead of the generic one.
            Element logistics_fee_div = e.SelectParent(".logistics_fee", 0);
            List<int> deleteIDs = new List<int>();

            if (logistics_fee_div.Field("is_inherit").BoolValue)
            {
                Alert("存在继承自上级的，不可修改");
                return;
            }

            int postage_id = logistics_fee_div.GetData("postage_id", 0);
            deleteIDs.Add(postage_id);



            if (deleteIDs.Count > 0)
            {
                if (logistics_fee_div.GetData("main_logistics_id", 0).ToInteger() == -1)
                {
                    string mainName = logistics_fee_div.Q("[field=logistics_id] > caption").GetText();

                    if (!Confirm(mainName + " 是主物流，确定要删除物流资费吗？", "商家管理系统"))
                    {
                        return;
                    }
                }
                else if (!Confirm("确定删除指定的资费设置？", "商家管理系统"))
                {
                    return;
                }


                int targetId = GetTargetID();
                DB.Exec("setting.strategy.LogisticsFee.delete", deleteIDs, targetId);
                refreshLogisticFee();
            }

        }

        /// <summary>
        /// 复制物流资费
        /// </summary>
        [Click("#btn_logistics_copy")]
        private void OnClickLogisticsCopy()
        {
            // Mode 0 is the global strategy, so there are no per-target fees to copy between
            // targets.
            if (curMatchMode == 0)
            {
                Alert("全局策略无需复制");
                return;
            }

            this.DoModal<LogisticsFeeCopy, bool>();
        }

        /// <summary>
        /// 选择全部
        /// </summary>
        [Click(".btn_sel_all")]
        private void selectAll()
        {
            // Acts only when the template holds an is_check field, then checks every is_check
            // element in the window; the reverse-selection handler below uses the same guard.
            if (Q("#logistics_fee_temp [field='is_check']") != null)
            {
                A("[field='is_check']").ForEach(element =>
                {
                    element.SetState(ElementState.STATE_CHECKED, 0);
                });
            }
        }

        /// <summary>
        /// 反选
        /// </summary>
        [Click(".btn_rsel")]
        private void OnSelectAll()
        {
            if (Q("#logistics_fee_temp [field='is_check']") != null)
            {
                A("[field='is_check']").ForEach(element =>
                {
                    // Each checkbox is flipped from its own current state.
                    element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED, true);
                });
            }
        }

        /// <summary>
        /// 修改物流资费后 刷新物流资费列表
        /// </summary>
        private void refreshLogisticFee()
        {
            // With no current tree option, nothing is reloaded.
            Element curOption = Q("#region_tree option:current");
            if (curOption != null)
            {
                LoadLogisticsMatch(curOption);
            }
        }


        #region 切换到新版
        [Click("#switch")]
        private void OnClickDataDiv()
        {
            // The flag is set to 1 so later opens go straight to the new window. Closing and
            // opening run from a timer, after this handler or OnLoad has returned. The new window
            // opens only if MainWindow reports that the close succeeded.
            LDB.Cfg["logistics_match_fee_ui_new"] = 1;
            Htmlayout.Window.SetTimeout(() =>
            {
                object res = Htmlayout.Window.FromName("MainWindow").Xcall("Close", "LogisticsMatchFeeWindow");
                if ((bool)res)
                {
                    Htmlayout.Window.FromName("MainWindow").Xcall("Open", "LogisticsMatchFeeNewWindow");
                }
            }, 1);
        }
        #endregion


    }

}
