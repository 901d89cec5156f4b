/*
 * Shows and edits distribution logistics fees in a window whose behaviour depends on a match mode
 * read from config: 0 global, 1 per warehouse, 2 per shop, or 3 per distributor when
 * fx_logistics_fee_by_fx is set. OnLoad sets up the controls for that mode and then calls
 * LoadLogistics. LoadLogistics fills the left list with a synthetic default row followed by server
 * rows. Clicking a row fills the right-hand fee list, grouped by area, and the operation log. The
 * action buttons first check CheckBaseData, then call server procedures or open modal editors, and
 * reload through LoadLogistics on success. The handlers share curMatchMode, curMatchPattern,
 * fenxiaoType and targetId, and GetTargetID turns the current selection into the target id sent
 * with every query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Control;
using CommonUtil;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// Binds the window to its HTML view with a fixed 950 by 600 size; the style is passed as a raw
    /// flag value cast to Htmlayout.Style.
    /// </summary>
    [WindowAttribute(
   View = "fenxiao/fenxiao/logistics/logistics_match_fee_new.html"
       , Title = "物流资费"
       , Style = (Htmlayout.Style)1375797248u
       , Width = 950,
       Height = 600)]
    internal class FenxiaoLogisticsFeeNewWindow : FenxiaoLogisticsFeeWindow
    {
        #region  页面显示和数据初始化
        #region  界面初始化处理
        /// <summary>
        /// Display text indexed by the numeric trunc_mode of a fee row, so valid values are 0 to 4;
        /// for example trunc_mode 2 shows 向下取整 and 0 shows an empty cell.
        /// </summary>
        private string[] truncMode = { "", "向上取整", "向下取整", "四舍五入", "按比例" };

        /// <summary>
        /// Match mode: 0 global, 1 warehouse, 2 shop, 3 per distributor. It is set once in OnLoad,
        /// and every dispatching handler branches on it.
        /// </summary>
        private int curMatchMode = 0;
        //按分销商的类型
        private int fenxiaoType = 1;
        /// <summary>
        /// Target id from the last load or warehouse choice, where 0 means none. CheckBaseData
        /// reads it in shop mode, and the enable and fee-edit calls pass it to the server.
        /// </summary>
        private int targetId;
        /// <summary>
        /// Local copy of the warehouse pattern (0 none, 1 single warehouse, 2 multi warehouse).
        /// CheckBaseData compares it with config to detect a change made elsewhere, and the pattern
        /// selector reverts to it when the user cancels.
        /// </summary>
        int curMatchPattern = 0;

        protected override void OnLoad()
        {
            // The mode read here is overridden below when the per-distributor setting is on.
            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            var fxLogisticsFeeByFx = DB.Cfg.Get("fx_logistics_fee_by_fx", false); // 是否按分销商设置物流资费
            if (fxLogisticsFeeByFx)
            {
                curMatchMode = 3;
            }
            // Seeds curMatchPattern from the same key that the warehouse branch reads, so both
            // start consistent.
            curMatchPattern = DB.Cfg.Get("fx_logistics_pattern_id", 0);
            Q("#warehouse-shop").SetAttr("type", curMatchMode);
            // Mode 3 falls into the last branch of this label, but the element is hidden later in
            // the mode-3 block.
            Q("#warehouse-shop").Child(0).SetText(curMatchMode == 0 ? "全局" : curMatchMode == 1 ? "仓库" : "店铺");
            //设置仓库或者店铺匹配
            Q("#logistics_match_mode").SetValue(curMatchMode).SetState(ElementState.STATE_DISABLED);
            // The role mask must have bit 1 set. Otherwise the AlertException aborts loading after
            // the mode controls above are already set.
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 1) == 0)
                throw new AlertException("未开通供销商模块");
            if (curMatchMode == 1)
            {
                // This value drives only the selector display here; curMatchPattern already holds
                // it.
                var target_warehouse = DB.Cfg.Get("fx_logistics_pattern_id", 0);
                switch (target_warehouse)
                {
                    case 0:
                        Q("#logistics_match_pattern").SetValue(target_warehouse);
                        break;
                    // Single-warehouse pattern: a saved warehouse locks the list and offers
                    // re-choosing, while no saved warehouse (0) offers the confirm button instead.
                    case 1:
                        Q("#logistics_match_pattern").SetValue(target_warehouse);
                        var warehouseList = DB.Cfg.Get("fx_logistics_source_warehouse_id", 0);
                        targetId = warehouseList;
                        //仓库list控件禁用
                        if (warehouseList != 0)
                        {
                            Q("#warehouse_list").SetValue(warehouseList).SetState(ElementState.STATE_DISABLED);
                            Q("#btn_choose_new_warehouse").SetStyleAttr("display", "block");
                        }
                        else
                            Q("#btn_choose_warehouse").SetStyleAttr("display", "block");
                        break;
                    case 2:
                        Q("#logistics_match_pattern").SetValue(target_warehouse);
                        break;
                    // Any unknown stored pattern is shown as 0, the "not chosen" state.
                    default:
                        Q("#logistics_match_pattern").SetValue(0);
                        break;
                }
                Q("#warehouse-type").SetStyleAttr("display", "block");
                Q("#logistics_menu").Clear();
            }
            else if (curMatchMode == 2)
            {
                // Shop mode: a saved shop id is preselected and becomes targetId, and 0 leaves the
                // list at its empty value. The list is disabled either way.
                var shopRecId = DB.Cfg.Get("fx_shop_id", 0);
                if (shopRecId != 0)
                {
                    Q("#shop_list").SetValue(shopRecId);
                    targetId = shopRecId;
                }
                else
                {
                    Q("#shop_list").SetValue("0");
                }
                Q("#shop_list").SetState(ElementState.STATE_DISABLED);
                Q("#logistics_menu").Clear();
            }
            else if (curMatchMode == 3)
            {
                // Per-distributor mode shows the template add and copy buttons and hides the
                // warehouse, shop, point and set-default controls, which apply only to the
                // per-logistics list.
                A("#fenxiao-type").ForEach(e =>
                {
                    e.SetStyleAttr("display", "block");
                });
                Q("#btn_logistics_add").SetStyleAttr("display", "block");
                Q("#btn_logistics_copy").SetStyleAttr("display", "block");
                Q("#warehouse-type").SetStyleAttr("display", "none");
                Q("#warehouse-shop").SetStyleAttr("display", "none");
                Q("#btn_logistics_point").SetStyleAttr("display", "none");
                Q("#logistics_point_tip").SetStyleAttr("display", "none");
                Q("#btn_set_default").SetStyleAttr("display", "none");
                Q("#tip-msg").SetStyleAttr("display", "block");

                // Read from the local LDB store with default 0, which overrides the field
                // initializer of 1. Value 1 shows the distributor list, and any other value shows
                // the distributor level list.
                fenxiaoType = LDB.Cfg.Get("cfg_fenxiao_logistics_by_type", 0);
                Q($"[name=fenxiao_logistics_by_type][value={fenxiaoType}]").SetState(ElementState.STATE_CHECKED);
                // 切换列表和 按照分销商类型的script
                if (fenxiaoType == 1)
                {
                    Q("#fenxiao_list").SetStyleAttr("display", "block");
                    Q("#fenxiao_level_list").SetStyleAttr("display", "none");
                }
                else
                {
                    Q("#fenxiao_list").SetStyleAttr("display", "none");
                    Q("#fenxiao_level_list").SetStyleAttr("display", "block");
                }
            }
            var isDisplaySwitch = LDB.Cfg.Get("display_fenxiao_logisticsfee_new_switch_old", true);
            if (isDisplaySwitch)
                Q("#switch").SetStyleAttr("display", "block");
            else
                Q("#switch").SetStyleAttr("display", "none");

            LDB.Cfg.Set("display_fenxiao_logisticsfee_new_switch_old", true); //无论点击哪个新版页面本次会话都显示切换旧版
            // Must run last. In warehouse or shop mode it calls GetTargetID, which throws an
            // AlertException when no warehouse or shop is selected.
            LoadLogistics();
        }

        // 页面加载时加载物流公司
        [SelectChanged("#warehouse_list,#shop_list,#fenxiao_level_list,#fenxiao_list")]
        void LoadLogistics()
        {
            // Runs on load and whenever any of the four target selectors changes. Mode 3 uses the
            // template list, and every other mode uses the per-logistics list.
            if (curMatchMode == 3)
            { // 分销商配置
                LoadLogisticsByFx();
                return;
            }
            LoadLogisticsNormal();
        }

        // 按通用模式加载物流
        private void LoadLogisticsNormal()
        {
            // Only one of the two left lists is visible at a time; the other is hidden here.
            Q("#logistics_list_div").SetStyleAttr("display", "block");
            Q("#logistics_list_by_fx_div").SetStyleAttr("display", "none");
            // 初始化界面
            targetId = GetTargetID();   //仓库ID    
            //默认仓库放在局部存储中
            LDB.Cfg["logistics_match_fee_target_id"] = targetId;
            // Resolves the target before querying and stores it in local config under
            // logistics_match_fee_target_id.
            var ret = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryLogistics", targetId);
            var listLogistics = Q("#logistics_list");
            listLogistics.ListViewClear();
            var tempLogistics = Q("#logistics_list_template > tr");
            // The template is cloned once for the synthetic default row, which always comes first
            // with logistics_id "0". Other handlers recognise it by RecId() == 0.
            var baseLogistics = tempLogistics.Clone();
            Dictionary<string, object> defaultLogiRow = new Dictionary<string, object>();
            defaultLogiRow.Add("logistics_name", "默认");
            defaultLogiRow.Add("logistics_typename", "未知");
            defaultLogiRow.Add("logistics_enabled", "已启用");
            defaultLogiRow.Add("logistics_id", "0");
            listLogistics.Append(baseLogistics);
            baseLogistics.Bind(defaultLogiRow);
            baseLogistics.SetAttr("rec_id", defaultLogiRow["logistics_id"]);
            //  ret里面是数据，循环数据生成物流公司数据
            foreach (var row in ret)
            {
                var logistics = tempLogistics.Clone();
                listLogistics.Append(logistics);
                logistics.Bind(row);
                logistics.SetAttr("rec_id", row["logistics_id"]);
                // A main_logistics_id of -1 marks a main logistics company and reveals its .main
                // badge.
                if (row["main_logistics_id"].ToInteger() == -1)
                {
                    logistics.Q(".main").SetStyleAttr("display", "inline-block");
                }
            }
            // Clears the right-hand fee list and log list so nothing from a previously clicked row
            // stays visible.
            ResetHeader();
            //操作日志 filter type
            Dictionary<string, object> filter = new Dictionary<string, object>
            {
                //下面是拼起来的条件    type和物流ID
                { "type", (int)VisitLogType.DISTRIBUTION_LOGISTICS_FEE },
                { "logistics_id", GetTargetID() }
			};
            // Binds the paged log by type and the current target id. GetTargetID is evaluated
            // again here.
            Q("#logistics_opt_logs_list").DbPageBind("fenxiao.logistics.FenxiaoLogisticsFee.queryLogByLogistics", filter);
        }
        private void LoadLogisticsByFx()
        {
            Q("#logistics_list_div").SetStyleAttr("display", "none");
            Q("#logistics_list_by_fx_div").SetStyleAttr("display", "block");
            // 初始化界面
            targetId = GetTargetID();
            LDB.Cfg["logistics_match_fee_target_id"] = targetId;
            // Per-distributor list: each server row is a fee template (model) rather than a single
            // logistics company.
            var ret = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryLogisticsByFx", targetId);
            var listLogistics = Q("#logistics_list_by_fx");
            listLogistics.ListViewClear();
            var tempLogistics = Q("#logistics_list_template_by_fx > tr");
            var baseLogistics = tempLogistics.Clone();
            Dictionary<string, object> defaultLogiRow = new Dictionary<string, object>();
            defaultLogiRow.Add("model_name", "默认");
            defaultLogiRow.Add("logistics_list_name", "默认");
            defaultLogiRow.Add("logistics_typename", "未知");
            defaultLogiRow.Add("logistics_enabled", "已启用");
            // In this list the default row's rec_id is the server's default model id rather than
            // 0. The is_def attribute set below is what marks it as the default.
            var defaultLogiModelId = (int)DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.getDefaultModelId");//后台返回id
            listLogistics.Append(baseLogistics);
            baseLogistics.Bind(defaultLogiRow);
            baseLogistics.SetAttr("rec_id", defaultLogiModelId);
            // logistics_ids holds the template's comma-separated logistics ids, and the click
            // handler uses the first one. The default row gets "0".
            baseLogistics.SetData("logistics_ids", "0");
            baseLogistics.SetAttr("is_def", true);
            foreach (var row in ret)
            {
                var logistics = tempLogistics.Clone();
                listLogistics.Append(logistics);
                logistics.Bind(row);
                logistics.SetAttr("rec_id", row["model_id"]);
                logistics.SetData("logistics_ids", row["logistics_ids"].ToString());
            }
            ResetHeader();
            Dictionary<string, object> filter = new Dictionary<string, object>
            {
                //下面是拼起来的条件    type和目标ID
                { "type", (int)VisitLogType.DISTRIBUTION_LOGISTICS_FEE },
                { "target_id", GetTargetID() }
            };
            // The log filter for this list uses target_id instead of logistics_id and a separate
            // query.
            Q("#logistics_opt_logs_list").DbPageBind("fenxiao.logistics.FenxiaoLogisticsFee.queryLogByLogisticsByFx", filter);
        }

        // 左侧点击物流公司，绑定右侧的资费数据
        #region 左侧公司
        [ClickTR("#logistics_list")]
        private void OnClickLogisticsListTr()
        {
            // Shows the clicked company's point (commission) settings and its fee rules grouped by
            // area.
            var curLogistics = Q("#logistics_list>tr:checked");
            if (curLogistics == null)
            {
                Alert("请选择物流公司");
                return;
            }
            ResetHeader();
            // Point info is looked up only for non-default rows. The default row keeps whatever
            // the point labels showed before.
            if (curLogistics.RecId() != 0 && curMatchMode != 3)
            {  // 不是第一行默认的 根据物流公司ID和目标ID查询提点的资料 
                var rowPointInfo = DB.Row("fenxiao.logistics.FenxiaoLogisticsFee.getFxLogisticsPoint", GetTargetID(), curLogistics.RecId());
                var point_type_str = "无";
                var point_scope_str = "无";
                var point_value_str = "无";
                if (rowPointInfo != null)
                {
                    // Types and scopes outside the listed enum values leave the label at 无.
                    switch ((int)rowPointInfo["point_type"])
                    {
                        case (int)PointType.Discount:
                            point_type_str = "折扣";
                            break;
                        case (int)PointType.AmountFee:
                            point_type_str = "固定金额";
                            break;
                    }

                    switch ((int)rowPointInfo["point_scope"])
                    {
                        case (int)PointScope.First:
                            point_scope_str = "首重";
                            break;
                        case (int)PointScope.Additional:
                            point_scope_str = "续重";
                            break;
                        case (int)PointScope.FirstAndAddition:
                            point_scope_str = "首重+续重金额";
                            break;
                    }
                    // The value is shown only when the type was recognised. For example, an
                    // unknown type gives 无 even if point_value is set.
                    point_value_str = point_type_str.Equals("无") ? "无" : rowPointInfo["point_value"].ToString();
                }
                Q("#point_type").SetText(point_type_str);
                Q("#point_scope").SetText(point_scope_str);
                Q("#point_value").SetText(point_value_str);
            }
            var targetID = GetTargetID(); // 仓库店铺物流策略ID
            if (curLogistics.RecId() == 0)
            {
                // The default row is stored under the fixed target id -99999 and logistics id 0,
                // which OnSetDefaultFee and OnClickChgFee also use.
                targetID = -99999;
            }
            // 根据资费查询下面的预览    data里面是绑定的数据参数
            Dictionary<string, object> param = new Dictionary<string, object>
            {
                { "target_id", targetID },
                { "logistics_id", curLogistics.RecId() }
            };
            var ret = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics", param);
            if (ret.Count <= 0)
            {
                // With no fee rows the right side keeps only the header that ResetHeader added.
                return;
            }

            // The first row alone decides whether the truncation-mode column is shown for all
            // rows.
            bool diffTruncMode = ret[0]["diff_trunc_mode"].ToBool(); // 是否有进制取位
            A(".trunc_mode_wrap").ForEach(e =>
            {
                e.SetStyleAttr("display", diffTruncMode ? "block" : "none");
            });
            var tempFee = Q("#logistics_fee_temp > div");
            var tempPostage = Q("#postage_temp > div");
            // The sentinel "-1" makes the first row always start a new area group.
            string oldArea = "-1";
            foreach (var value in ret)
            {
                // Format "0.####" keeps up to four decimals and drops trailing zeros, so 1.5000
                // becomes "1.5" and 2.0000 becomes "2".
                value["weight_begin"] = string.Format("{0:0.####}", value["weight_begin"]);
                value["weight_end"] = string.Format("{0:0.####}", value["weight_end"]);
                value["first_weight"] = string.Format("{0:0.####}", value["first_weight"]);
                value["first_fee"] = string.Format("{0:0.####}", value["first_fee"]);
                value["additional_weight"] = string.Format("{0:0.####}", value["additional_weight"]);
                value["additional_fee"] = string.Format("{0:0.####}", value["additional_fee"]);
                value["trunc_mode"] = truncMode[value["trunc_mode"].ToInteger()];
                var postageID = value["postage_id"];
                //地区变化时新建一组
                if (oldArea != value["area"].ToString())
                {
                    oldArea = value["area"].ToString();
                    // One server call per area group turns the stored area path into display text.
                    value["area"] = parseArea(oldArea); // 解析地区 // 服务端解析地域
                    var feeRow = tempFee.Clone();
                    Q("#logistics_fee_list").Append(feeRow);
                    feeRow.Bind(value);
                    // The block is tagged with the group's first postage_id, which the selector
                    // below uses to find it.
                    feeRow.SetData("postage_id", postageID);
                }
                var postageRow = tempPostage.Clone();
                // Each postage row is appended to the block whose data-postage_id equals that
                // row's own postage_id.
                var postageContainer = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postageID));
                postageContainer.Append(postageRow);
                postageRow.Bind(value);
            }
            // The detail log key joins target and logistics ids, for example "-99999,0" for the
            // default row or "12,5" for logistics 5 under target 12.
            Dictionary<string, object> filter = new Dictionary<string, object>
            {
                { "type", (int)VisitLogType.LOGISTICS_FEE_DETAIL },
                { "logistics_id", targetID + "," + curLogistics.RecId() }
            };
            Q("#logistics_opt_logs_list").DbPageBind("fenxiao.logistics.FenxiaoLogisticsFee.queryLogByLogistics", filter);
        }

        [ClickTR("#logistics_list_by_fx")]
        private void OnClickLogisticsListByFxTr()
        {
            // Same area-grouped rendering as the per-logistics click, but keyed by template.
            var curLogistics = Q("#logistics_list_by_fx>tr:checked");
            if (curLogistics == null)
            {
                Alert("请选择资费模板");
                return;
            }
            ResetHeader();
            var targetID = GetTargetID();
            // 根据资费查询下面的预览
            if (curLogistics.Attr("is_def") != null)
            {
                // The default template is queried under the fixed target id -99999, like the
                // default row in the other list.
                targetID = -99999;
            }
            if (curLogistics.RecId() == 0)
            {
                // A rec_id of 0 stops here after ResetHeader, leaving an empty right side.
                return;
            }
            Dictionary<string, object> param = new Dictionary<string, object>
            {
                { "target_id", targetID },
                { "logistics_id", curLogistics.GetData("logistics_ids", string.Empty).ToString().Split(',')[0] },
            };
            // Only the first logistics id of the template is queried, since the template's
            // companies share one fee set. For example, "7,9" queries logistics 7.
            var ret = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics", param);
            if (ret.Count <= 0)
            {
                return;
            }

            bool diffTruncMode = ret[0]["diff_trunc_mode"].ToBool(); // 是否有进制取位
            A(".trunc_mode_wrap").ForEach(e =>
            {
                e.SetStyleAttr("display", diffTruncMode ? "block" : "none");
            });

            var tempFee = Q("#logistics_fee_temp > div");
            var tempPostage = Q("#postage_temp > div");
            string oldArea = "-1";
            foreach (var value in ret)
            {
                value["weight_begin"] = string.Format("{0:0.####}", value["weight_begin"]);
                value["weight_end"] = string.Format("{0:0.####}", value["weight_end"]);
                value["first_weight"] = string.Format("{0:0.####}", value["first_weight"]);
                value["first_fee"] = string.Format("{0:0.####}", value["first_fee"]);
                value["additional_weight"] = string.Format("{0:0.####}", value["additional_weight"]);
                value["additional_fee"] = string.Format("{0:0.####}", value["additional_fee"]);
                value["trunc_mode"] = truncMode[value["trunc_mode"].ToInteger()];
                var postageID = value["postage_id"];
                if (oldArea != value["area"].ToString())
                {
                    oldArea = value["area"].ToString();
                    value["area"] = parseArea(oldArea); // 解析地区
                    var feeRow = tempFee.Clone();
                    Q("#logistics_fee_list").Append(feeRow);
                    feeRow.Bind(value);
                    feeRow.SetData("postage_id", postageID);
                }
                var postageRow = tempPostage.Clone();
                var postageContainer = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postageID));
                postageContainer.Append(postageRow);
                postageRow.Bind(value);
            }
            // Template logs are filtered by model id and the effective target id, with -99999 for
            // the default template.
            Dictionary<string, object> filter = new Dictionary<string, object>
            {
                { "type", (int)VisitLogType.LOGISTICS_FEE_DETAIL },
                { "model_id", curLogistics.RecId() },
                { "target_id", targetID }
            };
            Q("#logistics_opt_logs_list").DbPageBind("fenxiao.logistics.FenxiaoLogisticsFee.queryLogByLogisticsByFx", filter);
        }
        #endregion
        #endregion
        // 记录当前的仓库模式
        [Click("#logistics_match_pattern")]
        void OnChangeLogisticsStrategy()
        {

            // Captures the pattern when the selector is clicked, so OnSelectLogisticsStrategy can
            // restore it if the user cancels the switch.
            curMatchPattern = Q("#logistics_match_pattern").Field("logistics_pattern_id").IntegerValue; 
        }
        //点击切换仓库模式
        [SelectChanged("#logistics_match_pattern")]
        void OnSelectLogisticsStrategy(Element e)
        {
            // Every listed pattern first asks for confirmation because the server deletes existing
            // distribution logistics and points. Cancelling restores the previous value and
            // returns without reloading.
            int intValue = e.Field("logistics_pattern_id").IntegerValue;
            switch (intValue)
            {
                case 0:
                    if (!Confirm("切换仓库模式，会删除已建立的分销物流和提点，确定继续吗？"))
                    {
                        Q("#logistics_match_pattern").SetValue(curMatchPattern);
                        return;
                    }
                    // The server change runs before the local config is updated, so the config
                    // only changes after the server call succeeds.
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern", intValue);
                    // Per the existing note, SetState(0, STATE_DISABLED) clears the disabled state
                    // so a warehouse can be picked again.
                    Q("[field='warehouse_id']").SetState(0, ElementState.STATE_DISABLED); //仓库id取消禁用状态
                    Q("#btn_choose_warehouse").SetStyleAttr("display", "none");
                    Q("#btn_choose_new_warehouse").SetStyleAttr("display", "none");
                    DB.Cfg.Set("fx_logistics_pattern_id", 0);
                    break;

                case 1:
                    if (!Confirm("切换到单仓模式，会删除已建立的分销物流和提点，确定继续吗？"))
                    {
                        Q("#logistics_match_pattern").SetValue(curMatchPattern);
                        return;
                    }
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern", intValue);
                    Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
                    // Single-warehouse pattern needs an explicit warehouse confirmation, so the
                    // confirm button is shown.
                    Q("#btn_choose_warehouse").SetStyleAttr("display", "block");
                    DB.Cfg.Set("fx_logistics_pattern_id", 1);
                    break;
                case 2:
                    if (!Confirm("切换到多仓模式，会删除已建立的分销物流和提点，确定继续吗？"))
                    {
                        Q("#logistics_match_pattern").SetValue(curMatchPattern);
                        return;
                    }
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern", intValue);
                    Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
                    Q("#btn_choose_warehouse").SetStyleAttr("display", "none");
                    Q("#btn_choose_new_warehouse").SetStyleAttr("display", "none");
                    DB.Cfg.Set("fx_logistics_pattern_id", 2);
                    break;
                // An unknown value makes no server call, but curMatchPattern is still updated and
                // the list reloads.
                default:
                    break;
            }
            curMatchPattern = intValue;
            LoadLogistics();
        }
        //仓库模式提示语句
        [MouseMove("#logistics_match_pattern_help")]
        void MouseOverHelp()
        {
            // The tooltip text follows the current selector value. Any value other than 0, 1 or 2
            // leaves the previous title in place.
            var cur_pattern = Q("#logistics_match_pattern").Field("logistics_pattern_id").IntegerValue;
            switch (cur_pattern)
            {
                case 0:
                    Q("#logistics_match_pattern_help").SetAttr("title", "未选择仓库模式");
                    break;
                case 1:
                    Q("#logistics_match_pattern_help").SetAttr("title", "单仓模式:所有分销订单都按照选择的这一个仓库的物流资费模板计算出资费");
                    break;
                case 2:
                    Q("#logistics_match_pattern_help").SetAttr("title", "多仓模式:按照分销单选择的仓库物流资费模板计算出资费");
                    break;
            }
        }

        /// <summary>
        /// v9.7.105版 支持快速设置物流，默认显示二选一的tab切换
        /// 分销商设置物流资费配置支持 横纵向 tab切换，key: fenxiao_logistics_by_type
        /// 根据切换的tab获取的物流公司列表，key: cfg_fenxiao_logistics_by_type
        /// </summary>
        #region V9.7.105新需求 快速设置物流

        // 确认单仓模式使用的仓库
        [Click("#btn_choose_warehouse")]
        void chooseWarehouse()
        {
            // Refuses when the saved warehouse differs from the selection, meaning another session
            // changed it since this page loaded.
            if (!CheckWarehouse())
            {
                Alert("已经确认仓库了，请刷新页面");
                return;
            }
            var warehouseId = Q("#warehouse_list").IntegerValue;
            // A selection of 0 skips the server call but the buttons still swap to the re-choose
            // state.
            if (warehouseId != 0)
            {
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehouse", warehouseId);
                Q("#warehouse_list").SetState(ElementState.STATE_DISABLED);
                targetId = warehouseId;
            }

            Q("#btn_choose_warehouse").SetStyleAttr("display", "none");
            Q("#btn_choose_new_warehouse").SetStyleAttr("display", "block");
        }

        [Click("#btn_choose_new_warehouse")]
        void chooseNewWarehouse()
        {
            // Re-choosing clears the saved warehouse on the server (id 0) and unlocks the list.
            // Nothing changes if the selection is 0 or the user cancels, but the list still
            // reloads.
            var warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId != 0)
            {
                if (!Confirm("重选仓库，会删除所有分销资费和提点，确定吗？"))
                {
                    return;
                }
                targetId = 0;
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehouse", 0);
                Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
                Q("#btn_choose_warehouse").SetStyleAttr("display", "block");
                Q("#btn_choose_new_warehouse").SetStyleAttr("display", "none");
            }

            LoadLogistics();
        }

        private bool CheckWarehouse()
        {
            // Returns false only when a warehouse is saved and differs from the current selection.
            // For example, saved 3 with 5 selected gives false, while saved 0 gives true.
            var warehouseId = Q("#warehouse_list").IntegerValue;
            var fxLogisticsSourceWarehouseId = DB.Cfg.Get("fx_logistics_source_warehouse_id", 0);
            if (fxLogisticsSourceWarehouseId != 0 && fxLogisticsSourceWarehouseId != warehouseId)
            { // 此时仓库已经被改过，但是没有刷新页面
                return false;
            }
            return true;
        }

        /// <summary>
        /// 一键启用
        /// 1.from 勾选左侧的资费模板，是否启用
        /// 2.from 勾选右侧的物流公司，是否启用。 2种入口选择是否启用不一样
        /// </summary>
        [Click("#btn_logistics_start")]
        void copyLogisticsFeeToFenxiao()
        {
            // CheckBaseData returns an empty string when everything is valid, or the first failing
            // message otherwise.
            var check_msg = CheckBaseData();
            if (check_msg.Length > 0)
            {
                Alert(check_msg);
                return;
            }
            if (curMatchMode == 3)
            {// 分销商配置
                copyLogisticsFeeToFenxiaoForFx();
                return;
            }
            copyLogisticsFeeToFenxiaoNormal();
        }

        //通用方式
        private void copyLogisticsFeeToFenxiaoNormal()
        {
            // 获取复制的物流
            var rows = Q("#logistics_list").SelectedRowsId();
            // Selected ids come from the checked rows of the per-logistics list.
            if (rows.Count == 0)
            {
                Alert("请选择物流");
                return;
            }
            // The default row (id 0) is only a preview and is never sent for enabling.
            rows.Remove(0); // 把默认预览的0 id 去掉
            if (Confirm("确认启用选中的分销物流"))
            {//提示确认是否启用
                // Logistics ids go in the first argument and the model list is null. The
                // per-distributor variant fills the third argument instead.
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyToFenxiaoLogisticsFee", rows, targetId, null);
                Alert("启用成功");
                LoadLogistics();
            }
        }

        //v9.7.105 按分销商方式 启用,如果点击成功，重新刷新列表
        private void copyLogisticsFeeToFenxiaoForFx()
        {
            // 获取分销模板
            var rows = Q("#logistics_list_by_fx").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择模板");
                return;
            }
            rows.Remove(0); // 把默认预览的0 id 去掉
            if (Confirm("确认启用选中的分销物流模板"))
            {
                // Template ids go in the third argument, with null logistics ids.
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyToFenxiaoLogisticsFee", null, targetId, rows);
                Alert("启用成功");
                LoadLogistics();
            }
        }

        //一键禁用功能
        //1.如果模板左侧勾选，一站禁用功能
        //2.在物流公司右侧勾选，一站禁用功能
        [Click("#btn_logistics_stop")]
        void deleteFenxiaoFee()
        {
            var check_msg = CheckBaseData();
            if (check_msg.Length > 0)
            {
                Alert(check_msg);
                return;
            }
            if (curMatchMode == 3)
            {// 分销商配置
                deleteFenxiaoFeeForFx();
                return;
            }
            deleteFenxiaoFeeNormal();
        }
        //分销商资费禁用功能
        private void deleteFenxiaoFeeForFx()
        {
            // 获取复制的物流
            var rows = Q("#logistics_list_by_fx").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择模板");
                return;
            }
            if (Confirm("确认禁用选中的分销物流模板"))
            {
                // Template ids are sent as selected, together with the freshly resolved target id
                // rather than the field.
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.deleteFenxiaoLogisticsFee", null, GetTargetID(), rows);
                Alert("禁用成功");
                LoadLogistics();
            }
        }
        //通用模式的禁用
        private void deleteFenxiaoFeeNormal()
        {
            // 获取复制的物流
            var rows = Q("#logistics_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择物流");
                return;
            }
            // 如果勾选有默认的0 是不允许禁用的
            bool hasDefault = false;
            // The default row alone is rejected. When it is selected along with other rows, only
            // it is dropped and the others are disabled.
            foreach (var item in rows)
            {
                if (item == 0)
                {
                    hasDefault = true;
                }
            }
            if (hasDefault && rows.Count == 1)
            {
                Alert("默认物流不允许禁用");
                return;
            }
            rows.Remove(0); // 把默认预览的0 id 去掉
            if (Confirm("确认禁用选中的分销物流"))
            {
                // This call passes two arguments, while the per-distributor variant passes three.
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.deleteFenxiaoLogisticsFee", rows, GetTargetID());
                Alert("禁用成功");
                LoadLogistics();
            }
        }
        //配置 右侧的对应分销商  
        [DblClickTR("#logistics_list>tr,#logistics_list_by_fx>tr")]
        [Click("#btn_chg_fee")]
        void OnClickChgFee(Element e)
        {
            // Double-clicking a row or pressing the edit button opens the matching editor for the
            // current mode.
            if (curMatchMode == 3)
            {// 分销商配置模份
                var curLogistics = Q("#logistics_list_by_fx>tr:checked");
                if (curLogistics == null)
                {
                    Alert("请选择资费模板");
                    return;
                }
                // The enabled state is read from the row's displayed text, so a row showing 未启用
                // cannot be edited.
                if (curLogistics.Field("logistics_enabled").StringValue.Equals("未启用"))
                {
                    Alert("选择的资费模板未启用");
                    return;
                }
                LogisticsFeeNewParams param = new LogisticsFeeNewParams
                {
                    TargetId = targetId,
                    ModelId = curLogistics.RecId(),
                    isDef = curLogistics.Attr("is_def") == null ? false : true
                };  //配置对应的分销商模板地址 并传参
                if (DoModal<FenxiaoLogisticsPostageNewByFxWindow, LogisticsFeeNewParams>(null, param) == IDOK)
                {
                    LoadLogistics();
                }
            }
            else
            {
                //按通用模式
                var check_msg = CheckBaseData();
                if (check_msg.Length > 0)
                {
                    Alert(check_msg);
                    return;
                }
                var curLogistics = Q("#logistics_list>tr:checked");
                if (curLogistics == null)
                {
                    Alert("请选择物流公司");
                    return;
                }
                if (curLogistics.Field("logistics_enabled").StringValue.Equals("未启用"))
                {
                    Alert("选择的物流未启用");
                    return;
                }
                var targetID = GetTargetID();
                if (curLogistics.RecId() == 0)
                {
                    // The default row is edited under the fixed target id -99999.
                    targetID = -99999;
                }
                LogisticsFeeNewParams param = new LogisticsFeeNewParams { TargetId = targetID, LogisticsId = curLogistics.RecId() };  //配置对应的分销商模板地址  

                if (DoModal<FenxiaoLogisticsPostageNewWindow, LogisticsFeeNewParams>(null, param) == IDOK)
                {
                    LoadLogistics();
                }
            }
        }

        //为选中的已启用物流设置提点
        [Click("#btn_logistics_point")]
        void setFenxiaoPonits()
        {
            var check_msg = CheckBaseData();
            if (check_msg.Length > 0)
            {
                Alert(check_msg);
                return;
            }
            // Points are set for checked rows of the per-logistics list only.
            var rows = Q("#logistics_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择物流");
                return;
            }
            // 去掉未启用的物流
            bool hasDefault = false;
            // Iterates backwards so that removing an id does not shift the indexes still to be
            // visited. Rows whose displayed status is 未启用 are dropped.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                var logisticsId = rows[i];
                if (logisticsId == 0)
                {
                    hasDefault = true;
                }
                var logisticsRow = Q("#logistics_list").Q(string.Format("tr[rec_id={0}]", logisticsId));
                if (logisticsRow.Field("logistics_enabled").StringValue.Equals("未启用"))
                {
                    rows.Remove(logisticsId);
                }
            }
            // For example, selecting {0, 5} with 5 not enabled leaves {0}, which is refused as
            // default-only.
            if (hasDefault && rows.Count == 1)
            {
                Alert("默认物流不允许设置提点");
                return;
            }
            rows.Remove(0); // 把默认预览的0 id 去掉
            // For example, selecting only a non-enabled row leaves nothing to set.
            if (rows.Count == 0)
            {
                Alert("未启用的物流不允许设置提点");
                return;
            }
            var targetID = GetTargetID();
            LogisticsPointParams param = new LogisticsPointParams { LogisticsIdList = rows, TargetId = targetID };
            if (DoModal<FenxiaoLogsiticsPointNewWindow, LogisticsPointParams>(null, param) == IDOK)
            {
                Alert("提点成功");
            }
            // Reloads whether or not the point window returned IDOK.
            LoadLogistics();
        }

        //设置默认资费
        [Click("#btn_set_default")]
        void OnSetDefaultFee(Element e)
        {
            // Opens the same editor as editing the default row, with target -99999 and logistics
            // 0.
            LogisticsFeeNewParams param = new LogisticsFeeNewParams { TargetId = -99999, LogisticsId = 0 };
            if (DoModal<FenxiaoLogisticsPostageNewWindow, LogisticsFeeNewParams>(null, param) == IDOK)
            {
                LoadLogistics();
            }
        }

        /// <summary>
        /// 新增资费模板
        /// </summary>
        [Click("#btn_logistics_add")]
        void OnAddNewLogisticstFee(Element e)
        {
            // The local targetId hides the field of the same name. GetTargetID throws in warehouse
            // or shop mode when nothing is selected.
            var targetId = GetTargetID();
            // isNewLogistics tells the editor to create a new entry instead of loading an existing
            // one.
            LogisticsFeeNewParams param = new LogisticsFeeNewParams { TargetId = targetId, isNewLogistics = true, isDef = false };
            if (curMatchMode == 3)
            {
                if (DoModal<FenxiaoLogisticsPostageNewByFxWindow, LogisticsFeeNewParams>(null, param) == IDOK)
                {
                    LoadLogistics();
                }
            }
            else
            {
                if (DoModal<FenxiaoLogisticsPostageNewWindow, LogisticsFeeNewParams>(null, param) == IDOK)
                {
                    LoadLogistics();
                }
            }
        }

        /// <summary>
        /// 批量复制，按分销商的模式展示
        /// </summary>
        [Click("#btn_logistics_copy")]
        void OnBtnClickLogisticsCopy()
        {
            // The copy window takes no parameters, and the list reloads only when it returns IDOK.
            if (DoModal<LogisticsPostageCopyWindow, object>(null, new object()) == IDOK)
            {
                LoadLogistics();
            }
        }
        #endregion

        //复制物流资费到右键菜单选中的物流
        [Command("#mnu_copy_to_logistics_list > li")]
        void OnCopyLogistics(Element e)
        {
            // 从右键菜单中获取目标物流
            var containerId = e.AttrInt("value", 0);
            // The source is the checked row, and the target logistics id comes from the menu
            // item's value attribute.
            var curLogistics = Q("#logistics_list>tr:checked");
            if (curLogistics == null)
            {
                Alert("请选择物流公司");
                return;
            }
            // 自己不能复制到自己
            if (curLogistics.RecId() == containerId)
            {
                // Copying onto the same logistics id is refused.
                Alert("自己不能复制物资资费到自己");
                return;
            }
            //是否确认复制
            if (!Confirm("确定要复制物流资费吗？"))
            {
                return;
            }
            //存放数据 复制的目标对象
            Dictionary<string, object> param = new Dictionary<string, object>();
            // Copying from the default row (id 0) is flagged with is_default 1.
            if (curLogistics.RecId() == 0)
            {
                param["is_default"] = 1;
            }
            else
            {
                param["is_default"] = 0;
            }
            param["target_id"] = GetTargetID();
            param["logistics_id"] = curLogistics.RecId();
            // copy_mode 1 copies to the single logistics id taken from the menu item.
            param["copy_mode"] = 1;
            param["to_logistics_id"] = containerId;
            DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFee", param);
            LoadLogistics();
        }

        //增加删除模板按钮。
        [Command("#del_logistics_model")]
        void OnDelLogisticsModel(Element e)
        {
            // Deletes the checked templates on the server. Deletion also removes them on the
            // distributor side.
            var rows = Q("#logistics_list_by_fx").SelectedRowsId();
            if (rows == null)
            {
                Alert("请选择物流资费模板");
                return;
            }
            // At most 200 templates can be deleted in one call.
            if (rows.Count > 200)
            {
                Alert("最多选中200条");
                return;
            }
            if (!Confirm("确定删除资费模板吗？删除后分销商侧也将删除，后续您可以创建一个物流模板包含多个物流类型相同且资费一致的物流公司"))
            {
                return;
            }
            DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.delLogisticsModel", rows);
            LoadLogistics();
        }

        //复制物流资费模板
        [Command("#copy_logistics_model")]
        void OnCopyLogisticsModel(Element e)
        {
            var curLogistics = Q("#logistics_list_by_fx>tr:checked");
            if (curLogistics == null)
            {
                Alert("请选择资费模板");
                return;
            }
            // A template whose rec_id is 0 cannot be copied.
            if (curLogistics.RecId() == 0)
            {
                Alert("未设置默认资费模板");
                return;
            }


            LogisticsCopyParams param = new LogisticsCopyParams();
            param.TargetId = GetTargetID();
            param.ModelId = curLogistics.RecId();
            // is_def presence tells the copy window whether the source is the default template.
            param.isDef = curLogistics.Attr("is_def") == null ? false : true;
            if (DoModal<CopyFenxiaoLogisticsPostageWindow, LogisticsCopyParams>(null, param) != IDOK)
            {
                return;
            }
            LoadLogistics();
        }
        #endregion

        #region  操作或选择物流公司

        /// <summary>
        /// Warehouse and shop modes require a selection and throw an AlertException on 0. Mode 3
        /// may return 0, and global mode always returns 0.
        /// </summary>
        private int GetTargetID()
        {
            var rtnID = 0;
            // 获取选择哪个
            if (curMatchMode == 1)
            {//模式是按照仓库进行分销和资费匹配
                rtnID = Q("#warehouse_list").IntegerValue;
                if (rtnID == 0)
                {
                    throw new AlertException("请选择仓库");
                }
            }
            else if (curMatchMode == 2)
            {
                rtnID = Q("#shop_list").IntegerValue;
                if (rtnID == 0)
                {
                    throw new AlertException("请选择店铺");
                }
            }
            else if (curMatchMode == 3)
            {
                // 获取是分销商还是分销商类型
                var type = this.fenxiaoType;
                // fenxiaoType 1 reads the distributor list, and any other value reads the level
                // list, matching what OnLoad and the radio handler display.
                if (type == 1)
                {
                    rtnID = Q("#fenxiao_list").IntegerValue;
                }
                else
                {
                    rtnID = Q("#fenxiao_level_list").IntegerValue;
                }
            }
            return rtnID;
        }
        #endregion

       

        /// <summary>
        /// 重置表头
        /// </summary>
        #region 表头
        private void ResetHeader()
        {
            // Rebuilds the right side as just the header clone and clears the log list before rows
            // are appended.
            Q("#logistics_fee_list").Clear();
            var header = Q("#table_header > div").Clone();//表头部分
            Q("#logistics_fee_list").Append(header);
            Q("#logistics_opt_logs_list").ListViewClear();
        }
        #endregion

        /// <summary>
        /// 地域解析 调用服务器端  返回解析的地区
        /// </summary>
        /// <param name="pathStr"></param>
        public static string parseArea(string pathStr)
        {
            // The server turns an area path string into display text, and the result is cast
            // straight to string.
            string display = (string)DB.Call("setting.strategy.LogisticsFee.parseArea", pathStr);
            return display;
        }

        #region 检测物流公司启用所需参数
        /// <summary>
        /// Checks run in order and the first failure's message is returned. Global and
        /// per-distributor modes pass whenever targetId is not 0 or the mode is not shop.
        /// </summary>
        public string CheckBaseData()
        {//两种模式下存在差异，默认全局仓库的模式没有要求切换资费
            if (curMatchMode == 1)
            { // 仓库模式
                // Re-reading config detects a pattern change made elsewhere after this page
                // loaded.
                var logistics_pattern_id = DB.Cfg.Get("fx_logistics_pattern_id", 0);
                if (logistics_pattern_id != curMatchPattern)
                {
                    return "仓库模式已被修改，请刷新页面";
                }

                if (curMatchPattern == 0)
                {
                    return "请先选择仓库模式";
                }
                if (curMatchPattern == 1)
                {
                    // Single-warehouse pattern needs a saved warehouse that still matches the
                    // current selection.
                    var wareHouseId = DB.Cfg.Get("fx_logistics_source_warehouse_id", 0);
                    if (wareHouseId == 0)
                    {
                        return "需要先保存仓库";
                    }
                    if (!CheckWarehouse())
                    {
                        return "仓库已被修改，请刷新页面";
                    }
                }
            }

            // Shop mode needs a non-zero targetId, which the last load set from the shop list.
            if (targetId == 0 && curMatchMode == 2)
            { // 需要第一次同意分销商之后才创建分销店铺
                return "需要第一次同意分销商之后才创建分销店铺后，设置资费再提点";
            }
            return string.Empty;
        }

        #endregion

      

        #region 切换屏蔽掉触发局部变量的显示
        //点击切换
        [Click("#switch")]
        void OnClickDataDiv()
        {
            // The per-distributor mode has no old-version page to switch to.
            if (curMatchMode == 3)
            {
                Alert("“按分销商设置物流资费配置”不支持切换旧版页面");
                return;
            }
            // Storing 0 in the local flag makes later opens use the old page.
            LDB.Cfg["fenxiao_logistics_match_fee_ui_new"] = 0; //如果选择按照通用模式就弹出来旧的界面
            // Opens the old window first; the timer runs the close of this window after the
            // current handler returns.
            Window.FromName("MainWindow").Xcall("Open", "FenxiaoLogisticsFeeWindow");
            Window.SetTimeout(() =>
            {
                Window.FromName("MainWindow").Xcall("Close", "FenxiaoLogisticsFeeNewWindow");
            }, 1, false);// 关闭物流模板界面 点击关闭当前界面
        }
        #endregion

        #region 按分销类型设置物流资费逻辑
        /// <summary>
        /// 切换按分销商类型还是按分销商来设置物流资费，隐藏掉不必要的列表
        /// </summary>
        [ButtonStateChanged("widget[name='fenxiao_logistics_by_type']")]
        void OnFenxiaoLogisticsTypeRadioChanged()
        {
            // Reads the checked radio's value, with 0 when none is checked.
            var type = Q("widget[name=fenxiao_logistics_by_type]:checked").AttrInt("value", 0); // 获取当前的value
            if (type == 1)
            {
                Q("#fenxiao_list").SetStyleAttr("display", "block");
                Q("#fenxiao_level_list").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#fenxiao_list").SetStyleAttr("display", "none");
                Q("#fenxiao_level_list").SetStyleAttr("display", "block");
            }
            // Persisted locally so OnLoad restores the same choice next time.
            LDB.Cfg.Set("cfg_fenxiao_logistics_by_type", type);
            // Must be set before LoadLogistics, because GetTargetID reads this field to pick the
            // list.
            this.fenxiaoType = type;
            LoadLogistics();
        }
        #endregion
    }
}
