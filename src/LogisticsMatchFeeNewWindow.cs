/*
 * Drives a popup that edits logistics fee rules under one of three match modes: global, per
 * warehouse or per shop. The mode comes from configuration at load. GetTargetID combines it with
 * the warehouse or shop selector into the target id that queries, imports, copies and deletes pass
 * on. LoadLogistics rebuilds the logistics list for that target, and picking a row fills the fee
 * panel and rebinds the operation log. The add, edit, batch copy and import paths all end in
 * LoadLogistics, so the list reflects their changes.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/logistics_match_fee_new.html", Title = "物流资费新版", Style = Style.WS_POPUP | Style.WS_SYSMENU, Width = 950, Height = 600)]
    class LogisticsMatchFeeNewWindow : BaseWindow<object>
    {
        #region 初始化
        /// <summary>
        /// 当前匹配模式：0：全局，1：分仓，2：分店
        /// </summary>
        int curMatchMode;
        /// <summary>
        /// 取整方式
        /// </summary>
        string[] truncMode = { string.Empty, "向上取整", "向下取整", "四舍五入", "按比例" };

        protected override void OnLoad()
        {
            // The mode is read from the DB configuration, while the last target id below comes
            // from the LDB configuration, which LoadLogistics writes back on each reload.
            curMatchMode = Model.DB.Cfg.Get("logistics_match_mode", 0);
            Q("#warehouse-shop").SetAttr("type", curMatchMode);
            Q("#warehouse-shop").Child(0).SetText(curMatchMode == 0 ? "全局" : (curMatchMode == 1 ? "仓库" : "店铺"));

            //设置日志
            Dictionary<string, object> qPars = new Dictionary<string, object>();
            qPars.Add("type", 22);
            Q("#logistics_opt_logs_list").Xcall("attach", "setting.strategy.LogisticsFee.queryLogByLogistics", qPars);

            //首重计价
            bool feeFirstHeavy = Model.DB.Cfg.Get("logistics_fee_first_price", false);
            if (feeFirstHeavy)
            {
                // The box counts as checked by the mere presence of the check attribute, matching
                // how OnFeeFirstHeavy toggles it.
                Q("#logistics_fee_first_price .box").SetAttr("check", string.Empty);
            }
            int targetId = Model.LDB.Cfg.Get("logistics_match_fee_target_id", 0);
            // Restores the selector before LoadLogistics reads it back through GetTargetID; in
            // mode 0 nothing is set.
            SetTargetID(targetId);


            LoadLogistics();
        }

        /// <summary>
        /// 打开邮费试算
        /// </summary>
        [Click("#postage_trial")]
        void OnClickPostageTrial()
        {
            PostageTrialParams param = new PostageTrialParams();
            param.curMatchMode = curMatchMode;
            param.warehouseId = Q("#warehouse_list").IntegerValue;
            param.shopId = Q("#shop_list").IntegerValue;
            DoModal<PostageTrialWindows, PostageTrialParams>(null, param);
        }
        
        /// <summary>
        /// Runs on load and whenever the warehouse or shop selector changes; GetTargetID throws an
        /// alert exception first if the mode needs a selection that is 0, so nothing is saved or
        /// cleared in that case.
        /// </summary>
        [SelectChanged("#warehouse_list,#shop_list")]
        void LoadLogistics()
        {
            int targetId = GetTargetID();
            Model.LDB.Cfg["logistics_match_fee_target_id"] = targetId;
            var dt = Model.DB.Rows("setting.strategy.LogisticsFee.queryLogistics", targetId);
            Element logistics_list = this.Q("#logistics_list");
            logistics_list.ListViewClear();
            Element tr_tpl = this.Q("#logistics_list_template > tr");
            foreach (var row in dt)
            {
                Element tr = tr_tpl.Clone();
                logistics_list.Append(tr);
                tr.Bind(row);
                // rec_id is what RecId reads when a checked row is later used for showing fees,
                // editing, deleting or copying.
                tr.SetAttr("rec_id", row["logistics_id"]);
                // A main_logistics_id of -1 marks a main logistics company, shown by revealing the
                // row's .main marker.
                if (row["main_logistics_id"].ToInteger() == -1)
                {
                    tr.Q(".main").SetStyleAttr("display", "inline-block");
                }
            }

            // Clears the fee panel back to its header and empties the log list, since any earlier
            // fee display belonged to the previous target.
            ResetHeader();

            Dictionary<string, object> qPars = new Dictionary<string, object>();
            qPars.Add("type", 22);
            qPars.Add("logistics_id", GetTargetID());
            this.Q("#logistics_opt_logs_list").DbPageBind("setting.strategy.LogisticsFee.queryLogByLogistics", qPars);
        }
        #endregion

        #region 物流资费设置
        [ClickTR("#logistics_list")]
        void OnClickLogisticsListTr()
        {
            Element logistics_tr = this.Q("#logistics_list>tr:checked");
            if (logistics_tr == null)
            {
                Alert("请选择物流公司");
                return;
            }
             
            ResetHeader();
            Dictionary<string, object> qPars = new Dictionary<string, object>() {
                { "target_id", GetTargetID()},
                { "logistics_id",logistics_tr.RecId()},
            };
            // The first row's diff_trunc_mode decides whether the rounding columns are shown for
            // the whole panel.
            var data = Model.DB.Rows("setting.strategy.LogisticsFee.queryByLogistics", qPars);

            bool diffTruncMode = data[0]["diff_trunc_mode"].ToBool();
            this.A(".trunc_mode_wrap").ForEach(e => e.SetStyleAttr("display", diffTruncMode ? "block" : "none"));

            //插入模板
            Element fee_tpl = this.Q("#logistics_fee_temp > div");
            Element post_tpl = this.Q("#postage_temp > div");
            // Starting value for the area comparison: the first row opens a block unless its area
            // is the text -1, and each later row opens one only when its area differs from the row
            // before, so rows of one area must arrive next to each other.
            string preArea = "-1";
            foreach (Row row in data)    //资费
            {
                // The {0:0.####} format drops trailing zeros and keeps at most four decimals, so
                // 1.5000 shows as 1.5 and 2.0000 as 2.
                row["weight_begin"] = string.Format("{0:0.####}", row["weight_begin"]);
                row["weight_end"] = string.Format("{0:0.####}", row["weight_end"]);
                row["first_weight"] = string.Format("{0:0.####}", row["first_weight"]);
                row["first_fee"] = string.Format("{0:0.####}", row["first_fee"]);
                row["additional_weight"] = string.Format("{0:0.####}", row["additional_weight"]);
                row["additional_fee"] = string.Format("{0:0.####}", row["additional_fee"]);
                // Replaces the numeric code with its label, so code 3 becomes the round-half-up
                // label.
                row["trunc_mode"] = truncMode[row["trunc_mode"].ToInteger()];
                object postageId = row["postage_id"];
                if (preArea != row["area"].ToString())
                {
                    preArea = row["area"].ToString();
                    // The raw area value is turned into display text by parseArea through a
                    // database call; preArea keeps the raw value for the next comparison.
                    row["area"] = parseArea(preArea);
                    Element fee_tr = fee_tpl.Clone();
                    this.Q("#logistics_fee_list").Append(fee_tr);
                    fee_tr.Bind(row).SetData("postage_id", postageId);
                }
                Element post_tr = post_tpl.Clone();
                // Finds the rule container whose data-postage_id equals this row's id and appends
                // one rule line to it, for every row whether or not it opened a block.
                Element post_td = this.Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postageId)); //定位列表容器
                post_td.Append(post_tr);
                post_tr.Bind(row);
            }

            Dictionary<string, object> qPars2 = new Dictionary<string, object>();
            qPars2.Add("type", 22);
            // The log key joins target and company as a comma pair, so target 5 and company 12
            // give "5,12".
            qPars2.Add("logistics_id", GetTargetID() + "," + logistics_tr.RecId());
            this.Q("#logistics_opt_logs_list").DbPageBind("setting.strategy.LogisticsFee.queryLogByLogistics", qPars2);
        }
        #endregion


        /// <summary>
        /// 处理地区展示
        /// </summary>
        /// <param name="pathStr"></param>
        /// <returns></returns>
        public static string parseArea(string pathStr)
        {
            string rstr = (string)Model.DB.Call("setting.strategy.LogisticsFee.parseArea", pathStr);
            return rstr;
        }
        #region 公共方法

        void ResetHeader()
        {
            this.Q("#logistics_fee_list").Clear();
            Element content_tr = this.Q("#table_header > div").Clone();
            this.Q("#logistics_fee_list").Append(content_tr);
            this.Q("#logistics_opt_logs_list").ListViewClear();
        }

        [Click("#logistics_fee_first_price")]
        void OnFeeFirstHeavy(Element e)
        {
            e = e.Q(".box");
            bool isCheck = false;
            // Toggles by attribute presence: an existing check attribute is removed and the option
            // saved as false; otherwise it is added and saved as true.
            if (e.AttrExists("check"))
            {
                isCheck = false;
                e.RemoveAttr("check");
            }
            else
            {
                isCheck = true;
                e.SetAttr("check", string.Empty);
            }
            Model.DB.Cfg["logistics_fee_first_price"] = isCheck;
        }

        protected override void OnUnload()
        {

        }


        /// <summary>
        /// 获取目标Id
        /// </summary>
        /// <returns></returns>
        int GetTargetID()
        {
            // Mode 0, and any mode other than 1 or 2, falls through with id 0.
            int targetId = 0;
            if (curMatchMode == 1)
            {
                targetId = Q("#warehouse_list").IntegerValue;
                if (targetId == 0)
                {
                    // The AlertException propagates out of the calling handler before any query,
                    // delete or import runs with id 0.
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
        
        void SetTargetID(int targetId)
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

        #endregion

        #region 导入导出
        /// <summary>
        /// 导出物流资费
        /// </summary>
        [Click("#btn_export_fee")]
        void OnClickExportFee()
        {
            this.ExportBySQL("setting.strategy.LogisticsFee.feeExport", false);
            LoadLogistics();
        }

        /// <summary>
        /// 导入--物流资费--清空之前（设置首次导入先清空本地旧数据）
        /// </summary>
        [Click("#allCover")]
        void OnImportPostageAll(Element btn)
        {
            bool confirm = Confirm("将会清除所有物流邮资设置，确定导入？");
            if (!confirm)
            { return; }
            // Besides the confirm, an extra check dialog must return 1 before this clear-all
            // import runs.
            int check = DoModal<ImplementChecklWindow, bool>(null, false);
            if (check != 1)
            { return; }
            // Import mode 1 with target 0 is the clear-all import; OnImportPostageCurrent uses
            // mode 2 with a target, and OnImportPostageWare uses mode 3 to overwrite.
            this.Q("[import_code=logistics_postage_fee]").Import("setting.strategy.LogisticsFeeConfigImport", 1, 0);
            Alert("处理完毕");
            LoadLogistics();//导入后，刷新资费规则中物流名称
        }

        /// <summary>
        /// 导入--当前物流仓库/店铺物流资费--清空当前物流信息
        /// </summary>
        [Click("#pickCover")]
        void OnImportPostageCurrent(Element btn)
        {
            int targetId = GetTargetID();//当前物流仓库/店铺 
            bool confirm = Confirm("将先清空当前仓库/店铺的资费设置，确定导入？");
            if (!confirm)
            { return; }

            this.Q("[import_code=logistics_postage_fee_by_warshop]").Import("setting.strategy.LogisticsFeeCurWarShopImport", 2, targetId);
            Alert("处理完毕");
            LoadLogistics();
        }

        /// <summary>
        /// 导入--物流资费--覆盖
        /// </summary>
        [Click("#curCover")]
        void OnImportPostageWare(Element btn)
        {
            bool confirm = Confirm("导入将覆盖已有的资费设置，确定导入（没有会重新插入）？");
            if (!confirm)
            { return; }
            this.Q("[import_code=logistics_postage_fee]").Import("setting.strategy.LogisticsFeeConfigImport", 3, 0);
            Alert("处理完毕");
            LoadLogistics();
        }

        /// <summary>
        /// Shares its trigger with LoadLogistics; it refreshes the region-based fee view only when
        /// the region tree has a current option.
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

        /// <summary>
        /// 加载物流资费数据
        /// </summary>
        /// <param name="curOption"></param>
        void LoadLogisticsMatch(Element curOption)
        {
            int level = curOption.AttrInt("level");
            Dictionary<string, object> pars = new Dictionary<string, object>() {
                { "target_id",GetTargetID()},
                { "province",0},
                { "city",0},
                { "district",0},
                { "level",level}
            };

            // Walks from the chosen region up through its parents to fill the district, city and
            // province ids. For example, a level 3 option 7 under 4 under 2 sets district 7, city
            // 4 and province 2. pars keeps level 3 because the dictionary was built before the
            // walk.
            int value = curOption.AttrInt("value");
            if (level == 3)
            {
                pars["district"] = value;
                curOption = curOption.Parent;
                value = curOption.AttrInt("value");
                level = 2;
            }

            if (level == 2)
            {
                pars["city"] = value;
                curOption = curOption.Parent;
                value = curOption.AttrInt("value");
                level = 1;
            }

            if (level == 1)
            {
                pars["province"] = value;
            }
            
            // Fills the fee panel from the region filter; the log below is keyed by the region
            // path instead.
            LoadLogisticsFee(pars); //设置资费和四级
            // Re-reads the current option because the walk above has moved curOption up to the
            // province.
            string path = GetPath(Q("#region_tree option:current"), GetTargetID() + "#");
            Dictionary<string, object> qPars = new Dictionary<string, object>();
            qPars.Add("path", path);
            qPars.Add("type", 22);

            this.Q("#logistics_opt_logs_list").DbPageBind("setting.strategy.LogisticsMatch.queryLog", qPars);
        }


        /// <summary>
        /// 加载物流资费数据
        /// </summary>
        /// <param name="pars"></param>
        void LoadLogisticsFee(Dictionary<string, object> pars)
        {
            RowSet dt = Model.DB.Rows("setting.strategy.LogisticsFee.query", pars);
            if (this.Q("#logistics_fee_list > div") != null)
            {
                this.Q("#logistics_fee_list").Clear();
            }
            // Companies that already have a block. A later row for the same company with a new
            // postage_id is skipped entirely, so only the first postage of each company is shown.
            List<int> logisticsIds = new List<int>();

            if (dt.Count > 0)
            {
                {   //插入模板
                    Element fee_tpl = this.Q("#logistics_fee_temp > div");
                    Element post_tpl = this.Q("#postage_temp > div");
                    foreach (Row row in dt)
                    {
                        int postageId = row["postage_id"].ToInteger();

                        Element fee_tr = this.Q(string.Format(".logistics_fee[data-postage_id={0}]", postageId));
                        int mainId = row["main_logistics_id"].ToInteger();
                        if (fee_tr == null)
                        {
                            //先判断重复策略
                            if (logisticsIds != null && logisticsIds.Count > 0)
                                if (logisticsIds.Contains(row["logistics_id"].ToInteger()))
                                {
                                    continue;
                                }

                            fee_tr = fee_tpl.Clone();
                            this.Q("#logistics_fee_list").Append(fee_tr);
                            fee_tr.Bind(row).SetData("postage_id", postageId).SetData("main_logistics_id", mainId);
                            if (mainId == -1)
                            {
                                fee_tr.Q(".main_logistics_tip").SetStyleAttr("display", "block");
                            }
                            logisticsIds.Add(row["logistics_id"].ToInteger());
                        }
                        // Rows with postage_method 1 add no rule line, so such a block shows only
                        // what Bind put into it.
                        if (row["postage_method"].ToInteger() != 1)
                        {
                            Element post_tr = post_tpl.Clone();
                            fee_tr.Append(post_tr);
                            post_tr.Bind(row);
                        }
                    }
                }
            }
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 获取物流匹配路径
        /// </summary>
        /// <param name="option"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        string GetPath(Element option, string prefix)
        {
            // Builds a comma path of the target prefix and region ids, top-down. For example,
            // prefix "5#" and a level 3 option 7 under 4 under 2 collect [7,4,2,"5#"], which after
            // Reverse join to "5#,2,4,7".
            var level = option.AttrInt("level");
            List<object> nums = new List<object>();

            var value = option.AttrInt("value");
            if (level == 3)
            {
                nums.Add(value);
                option = option.Parent;
                value = option.AttrInt("value");
                level = 2;
            }

            if (level == 2)
            {
                nums.Add(value);
                option = option.Parent;
                value = option.AttrInt("value");
                level = 1;
            }

            if (level == 1)
            {
                nums.Add(value);
            }

            nums.Add(prefix);
            // Ids were collected from the leaf upward, so reversing puts the prefix first and the
            // province before city and district.
            nums.Reverse();

            return string.Join(",", nums);
        }

        #endregion

        #region 新增物流资费,修改物流资费,删除物流资费
        //新增物流资费
        [Click("#btn_add_fee")]
        void OnClickAddFee()
        {
            // Mode 0 passes target 0; modes 1 and 2 need a selected warehouse or shop first.
            int targetId = GetTargetID();
            LogisticsFeeNewParams param = new LogisticsFeeNewParams() { TargetId = targetId };
                int check = DoModal<LogisticsPostageNewWindow, LogisticsFeeNewParams>(null, param);
            if (check == 1)
            {
                LoadLogistics();
            }
        }
        //修改物流资费
        [DblClickTR("#logistics_list>tr")]
        [Click("#btn_chg_fee")]
        void OnClickChgFee(Element e)
        {
            Element logistics_tr = this.Q("#logistics_list>tr:checked");
            if (logistics_tr == null)
            {
                Alert("请选择物流公司");
                return;
            }
            int targetId = GetTargetID();

            // Unlike OnClickAddFee, the checked company's id is passed along with the target.
            LogisticsFeeNewParams param = new LogisticsFeeNewParams() { TargetId = targetId ,LogisticsId = logistics_tr.RecId()};
            int check = DoModal<LogisticsPostageNewWindow, LogisticsFeeNewParams>(null, param);
            if (check == 1)
            {
                LoadLogistics();
            }
        }


        //删除物流资费
        [Click("#btn_del_fee")]
        void OnClickDelFee(Element e)
        {
            Element tr = this.Q("#logistics_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择物流公司");
                return;
            }

            bool confirm = Confirm("确定要删除物流资费吗？");
            if (!confirm)
            { return; }

            
            // A main logistics company, marked by main_logistics_id -1 in the row's data, needs a
            // second confirmation.
            if (tr.GetData("main_logistics_id", 0) == -1)
            {
                confirm = Confirm(tr.GetData("logistics_name", string.Empty) + " 是主物流，确定要删除物流资费吗？");
                if (!confirm)
                { return; }
            }
            Dictionary<string, object> qPars = new Dictionary<string, object>();
            qPars["target_id"] = GetTargetID();
            qPars["logistics_id"] = tr.RecId();
            Model.DB.Call("setting.strategy.LogisticsFee.deleteByLogistics", qPars);
            LoadLogistics();
        }

        #endregion

        #region 物流资费复制
        [Click("#btn_logistics_copy")]
        void OnClickLogisticsCopy()
        {
            // In mode 0 every fee shares target 0, so the copy dialog is refused there.
            if (curMatchMode == 0)
            {
                Alert("全局策略无需复制");
                return;
            }
            int check = DoModal<LogisticsFeeCopy, bool>(null,false);
        }
        [Command("#mnu_copy_to_logistics_list > li")]
        void OnCopyLogistics(Element e)
        {
            int toLogisticsId = e.AttrInt("value");
            Element logistics_tr = this.Q("#logistics_list>tr:checked");
            if (logistics_tr == null)
            {
                Alert("请选择物流公司");
                return;
            }
            bool confirm = Confirm("确定要复制物流资费吗？");
            if (!confirm)
            { return; }
            Dictionary<string, object> qPars = new Dictionary<string, object>();
            qPars["target_id"] = GetTargetID();
            qPars["logistics_id"] = logistics_tr.RecId();
            qPars["to_logistics_id"] = toLogisticsId;
            qPars["skip_check"] = false;
            
            // The first call runs with skip_check false. A false result is treated as the
            // destination already having fees, and once the user agrees, the call is repeated with
            // skip_check true.
            bool isReplace = (bool)Model.DB.Call("setting.strategy.LogisticsFee.copyLogisticsFee", qPars);
            if (!isReplace)
            {
                confirm = Confirm("该物流已存在是否覆盖物流资费？");
                if (!confirm)
                { return; }
                qPars["skip_check"] = true;
                Model.DB.Call("setting.strategy.LogisticsFee.copyLogisticsFee", qPars);
            }
            LoadLogistics();
        }
        [Command("#mnu_copy_batch")]
        void OnMnuCopyBatch(Element e)
        {
            Element logistics_tr = this.Q("#logistics_list>tr:checked");
            if (logistics_tr == null)
            {
                Alert("请选择物流公司");
                return;
            }

            // Target and source company are gathered before the dialog, which copies from that
            // source to the company picked inside it.
            int targetId = GetTargetID();
            int fromLogisticsId = logistics_tr.RecId();
            
            //批量复制
            LogisticsBatchCopyParams param = new LogisticsBatchCopyParams() { TargetId = targetId, FromLogisticsId = fromLogisticsId };
            int check = DoModal<LogisticsPostageBatchCopyWindow, LogisticsBatchCopyParams>(null, param);
            if (check == 1)
            {

            }
            LoadLogistics();

        }
        #endregion

        /// <summary>
        /// 如果不展示新版物流，修改此配置
        /// </summary>
        [Click("#switch")]
        void OnClickDataDiv(Element e)
        {
            // Setting the flag to 0 records the choice of the other fee window, which the main
            // window is then asked to open.
            Model.LDB.Cfg["logistics_match_fee_ui_new"] = 0;
            Window root = Window.FromName("MainWindow");
            root.Xcall("Open", "LogisticsMatchFeeWindow");

            // The close is requested through a timer instead of inline, so it runs after this
            // click handler has returned.
            Window.SetTimeout(() =>
            {
                Window root2 = Window.FromName("MainWindow");
                root2.Xcall("Close", "LogisticsMatchFeeNewWindow");
            }, 1, false);
        }
    }

    /// <summary>
    /// 批量复制参数
    /// </summary>
    class LogisticsBatchCopyParams
    {
        /// <summary>
        /// 批量复制目标ID
        /// </summary>
        public int TargetId;
        /// <summary>
        /// 复制来源物流ID
        /// </summary>
        public int FromLogisticsId;
    }

}
