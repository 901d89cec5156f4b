/*
 * Manages display-price logistics fee rules for one distribution level. The level dropdown drives
 * LoadLogistics, which fills the logistics rule list and stores the chosen level in the shared
 * level field. Picking a row shows that logistics type's postage grouped by area and its operation
 * log. The enable and disable buttons send the selected rows' rule ids and codes to the server and
 * show any failures. Editing and adding open FenxiaoDisplayLogisticsPostageNewWindow and reload
 * the list when it returns IDOK.
 */
namespace LorreZo.Control
{
    using System.Collections.Generic;
    using CommonUtil;

    using fastJSON;
    using Htmlayout;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using LorreZo.Model;

    [Window(View = "fenxiao/fenxiao/logistics/display_logistics_match_fee_new.html", Title = "物流资费(展价)", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 950, Height = 600)]
    internal class FenxiaoDisplayLogisticsFeeWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the most recent failure list window opened by the enable or disable handlers.
        /// </summary>
        private Window errorWin;
        private int curMatchMode;
        private int curMatchPattern;

        /// <summary>
        /// Maps the numeric trunc_mode from the server to its label, so trunc_mode must be 0
        /// through 4. Index 0 shows as an empty string.
        /// </summary>
        private string[] truncMode =
        {
            string.Empty, "向上取整", "向下取整", "四舍五入", "按比例",
        };


        /// <summary>
        /// Set by LoadLogistics and read by OnClickLogisticsListTr, so the postage query always
        /// uses the level that was last loaded, not a freshly read one.
        /// </summary>
        int level = 1;

        protected override void OnLoad()
        {
            FxUtils.loadRoleMask();
            // Bit 1 of the role mask gates the whole window. Without it, loading stops with an
            // AlertException before any list is bound.
            if ((FxUtils.roleMask & 1) == 0) { throw new AlertException("未开通供销商模块"); }

            Dictionary<string, object> param = new Dictionary<string, object>();

            // Rule id 0 attaches the log list without selecting any rule's logs. Real ids are
            // bound later, when a row is clicked.
            param.Add("rule_id", 0);
            Q("#logistics_opt_logs_list").Xcall("attach", "fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogByLogistics", param);

            LoadLogistics();
        }

        [SelectChanged("#fenxiao_level_list")]
        private void LoadLogistics()
        {
            // Runs on load and whenever the level dropdown changes, so the list always reflects
            // the current level.
            level = GetLevel();
            IList<Object> logisticsList = (IList<Object>)DB.Call("fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsRule", level);
            Element ctrlLogisticsList = Q("#logistics_list");
            ctrlLogisticsList.ListViewClear();
            if (logisticsList != null && logisticsList.Count > 0)
            {
                foreach (Object obj in logisticsList)
                {
                    IDictionary<string, object> map = (IDictionary<string, object>)obj;
                    object logistics_name = map.GetValue("logistics_name", string.Empty);
                    object logistics_code = map.GetValue("logistics_code", string.Empty);
                    int enabled_type = map.GetValue("enabled_type", 0).ToInteger();
                    // A rule_id of 0 marks a logistics type with no fee set yet. The enable and
                    // disable handlers reject such rows.
                    int rule_id = map.GetValue("rule_id", 0).ToInteger();

                    Element logisticsRow = Q("#logistics_list_template > tr").Clone().AppendTo(Q("#logistics_list"));
                    logisticsRow.SetData("rec_id", rule_id);
                    logisticsRow.SetAttr("logistics_code", logistics_code);
                    logisticsRow.Field("logistics_typename").SetValue(logistics_name);
                    // enabled_type 0 shows as 禁用 and any other value shows as 启用. OnClickChgFee
                    // compares against this text.
                    logisticsRow.Field("logistics_enabled").SetValue(enabled_type == 0 ? "禁用" : "启用");
                }
            }
            // Clearing the fee panel and the log list here stops postage from a previously picked
            // row staying on screen after the list reloads.
            ResetHeader();
        }

        [ClickTR("#logistics_list")]
        private void OnClickLogisticsListTr()
        {
            Element logistics = Q("#logistics_list>tr:checked");
            if (logistics == null)
            {
                Alert("请选择物流模板");
                return;
            }
            ResetHeader();

            int areaState = 0;

            Dictionary<string, object> queryLogisticsParam = new Dictionary<string, object> { { "fx_level", level }, { "logistics_code", logistics.Attr("logistics_code") } };
            RowSet postageInfo = DB.Rows("fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsPostage", queryLogisticsParam);
            // With no postage rows, the panel keeps only the header that ResetHeader left, and the
            // log list stays empty.
            if (postageInfo.Count <= 0)
            {
                return;
            }


            Element templateItem = Q("#logistics_fee_temp > div");
            Element templatePostage = Q("#postage_temp > div");

            string postageArea = "-1";
            foreach (Row newItem in postageInfo)
            {
                // The 0.#### format keeps at most four decimals and drops trailing zeros, so
                // 1.50000 shows as 1.5 and 2.0 shows as 2.
                newItem["first_weight"] = string.Format("{0:0.####}", newItem["first_weight"]);
                newItem["first_fee"] = string.Format("{0:0.####}", newItem["first_fee"]);
                newItem["additional_weight"] = string.Format("{0:0.####}", newItem["additional_weight"]);
                newItem["additional_fee"] = string.Format("{0:0.####}", newItem["additional_fee"]);
                newItem["trunc_mode"] = truncMode[newItem["trunc_mode"].ToInteger()];
                object postage_id = newItem["postage_id"];
                // Every "000000" is removed before comparing, so "12000000" becomes "12". A new
                // area block starts only when this value differs from the previous row's, so rows
                // must arrive ordered by area for each area to form one group.
                if (postageArea != newItem["area"].ToString().Replace("000000", string.Empty))
                {

                    postageArea = newItem["area"].ToString();
                    postageArea = postageArea.Replace("000000", string.Empty);
                    // Only the first row of an area group is sent to the server for a readable
                    // area string. That row's binding sets the group header's area text.
                    newItem["area"] = parseArea(postageArea);
                    Element newlogisticsItem = templateItem.Clone();
                    Q("#logistics_fee_list").Append(newlogisticsItem);
                    newlogisticsItem.Bind(newItem);
                    // The group container is tagged with the postage_id of its first row. The
                    // lookup below finds a container by that id.
                    newlogisticsItem.SetData("postage_id", postage_id);

                }
                Element postage = templatePostage.Clone();

                Element postageDom = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postage_id));
                if (postageDom == null)
                {
                    // A row whose postage_id matches no .content container gets no rule entry, and
                    // the cloned template is dropped.
                    continue;
                }
                postageDom.Append(postage);
                postage.Bind(newItem);
            }

            // The operation log is paged for the clicked row's rule id, stored in rec_id by
            // LoadLogistics.
            ElementExtension.DbPageBind(Q("#logistics_opt_logs_list"), "fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogByLogistics", logistics.GetData("rec_id", 0));

        }

        [Click("#btn_logistics_start")]
        private void copyLogisticsFeeToFenxiao()
        {
            List<Element> elems = Q("#logistics_list").SelectedRows();
            if (elems.Count == 0)
            {
                Alert("请选择物流类型");
                return;
            }
            if (Confirm("确认启用选中的分销物流"))
            {
                Dictionary<int, string> id2Code = new Dictionary<int, string>();
                
                bool isBreak = false;
                // Returning from the lambda only skips the current row, so every selected row is
                // still checked. Each one without a fee raises its own alert, and isBreak then
                // cancels the whole request.
                elems.ForEach(e =>
                    {
                        int rule_id = e.GetData("rec_id", 0).ToInteger();
                        string logistics_code = e.Attr("logistics_code").ToString();
                        object name = e.Field("logistics_typename").GetValue();
                        if (rule_id == 0)
                        {
                            Alert(name + "未设置资费，请先设置资费在启用");
                            isBreak = true;
                            return;
                        }

                        // A repeated rule id overwrites the earlier entry, so each rule is sent
                        // once.
                        id2Code[rule_id] = logistics_code;
                    });
                if (isBreak)
                {
                    return;
                }

                // Status 1 enables the rules. The server returns a list of failures, with fields
                // no and error, shown in an error window.
                IList errorlist = (IList)DB.Call("fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRuleStatus", id2Code, 1);
                if (errorlist != null && errorlist.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "启用失败列表",
                        Key = "id",
                        Head = new TupleList()
                        {
                            { "no", "物流编码" },
                            { "error", "错误原因" },
                        },
                        Rows = errorlist,
                    });
                }
                else
                {
                    Alert("启用成功");
                }
                //刷新页面
                LoadLogistics();
            }
        }

        [Click("#btn_logistics_stop")]
        private void deleteFenxiaoFee()
        {
            List<Element> elems = Q("#logistics_list").SelectedRows();
            if (elems.Count == 0)
            {
                Alert("请选择物流类型");
                return;
            }
            if (Confirm("确认禁用选中的分销物流"))
            {
                Dictionary<int, string> id2Code = new Dictionary<int, string>();

                bool isBreak = false;
                elems.ForEach(e =>
                {
                    int rule_id = e.GetData("rec_id", 0).ToInteger();
                    string logistics_code = e.Attr("logistics_code").ToString();
                    object name = e.Field("logistics_typename").GetValue();
                    if (rule_id == 0)
                    {
                        Alert(name + "未设置资费，请先设置资费在启用");
                        isBreak = true;
                        return;
                    }
                    id2Code[rule_id] = logistics_code;
                });
                if (isBreak)
                {
                    return;
                }

                // Same flow as enabling, with status 0. The fee check above also applies here.
                IList errorlist = (IList)DB.Call("fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRuleStatus", id2Code, 0);
                if (errorlist != null && errorlist.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "禁用失败列表",
                        Key = "id",
                        Head = new TupleList()
                        {
                            { "no", "物流编码" },
                            { "error", "错误原因" },
                        },
                        Rows = errorlist,
                    });
                }
                else
                {
                    Alert("禁用成功");
                }
                //刷新页面
                LoadLogistics();
            }
        }

        [DblClickTR("#logistics_list>tr"), Click("#btn_chg_fee")]
        private void OnClickChgFee(Element e)
        {
            Element logistics = Q("#logistics_list>tr:checked");
            if (logistics == null)
            {
                Alert("请选择物流公司");
                return;
            }
            // The status column shows 启用 or 禁用; disabled rows can't be edited.
            if (logistics.Field("logistics_enabled").StringValue.Equals("禁用"))
            {
                Alert("选择的物流未启用");
                return;
            }
           

            // The level is read fresh from the dropdown here, not from the level field. The new
            // window receives the row's code and rule id.
            int level = GetLevel();
            string logistics_code = logistics.Attr("logistics_code").ToString();
            int rule_id = logistics.GetData("rec_id", 0).ToInteger();
            DisplayLogisticsFeeNewParams args = new DisplayLogisticsFeeNewParams() { Level = level, LogisticsCode = logistics_code, ruleId= rule_id };
           if (DoModal<FenxiaoDisplayLogisticsPostageNewWindow, DisplayLogisticsFeeNewParams>(null, args) == IDOK)
            {
                LoadLogistics();
            }
        }

        private void ResetHeader()
        {
            // Clear drops every child, so the header row is cloned back in from #table_header.
            Q("#logistics_fee_list").Clear();
            Element header = Q("#table_header > div").Clone();
            Q("#logistics_fee_list").Append(header);
            Q("#logistics_opt_logs_list").ListViewClear();
        }

        private int GetLevel()
        {
           
                int fenxiao_level = Q("#fenxiao_level_list").IntegerValue;
                return fenxiao_level;
             
        }

        /// <summary>
        /// 解析area列，转为字符串
        /// </summary>
        /// <param name="pathStr">自定义区域路径字符串</param>
        /// <returns></returns>
        public static String parseArea(string pathStr)
        {
            // The area path string is turned into display text on the server. This method only
            // does the call and the cast.
            String resultStr = (String)DB.Call("setting.strategy.LogisticsFee.parseArea", pathStr);

            return resultStr;

        }

        [Click("#btn_logistics_add")]
        private void OnAddNewLogisticstFee(Element e)
        {
            int level = GetLevel();
            // For a new logistics fee, LogisticsCode stays empty and ruleId stays 0. Only the
            // level and the isNewLogistics flag are set.
            DisplayLogisticsFeeNewParams args = new DisplayLogisticsFeeNewParams() { Level = level, isNewLogistics = true};
            if (DoModal<FenxiaoDisplayLogisticsPostageNewWindow, DisplayLogisticsFeeNewParams>(null, args) == IDOK)
            {
                LoadLogistics();
            }
        }
    }

    /// <summary>
    /// Arguments passed to FenxiaoDisplayLogisticsPostageNewWindow. Editing fills the code and rule
    /// id, and adding sets isNewLogistics instead.
    /// </summary>
    class DisplayLogisticsFeeNewParams
    {
        public int Level;
        public string LogisticsCode = string.Empty;
        public int ruleId;
        public bool isNewLogistics;
    }
}
